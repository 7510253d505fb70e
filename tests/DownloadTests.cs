/*
 * Runs the launcher's first-run download path end to end against a local HTTP server process that
 * is started once for this test class. The fixture picks a free loopback port, lays out a server
 * folder, starts update_server.py on that port and polls until it accepts connections. It then
 * points this process's environment at a fresh home and at the server as proxy. Both tests share
 * the fixture's Folder and Game, so each one rebuilds the game folder with Layout before it calls
 * the launcher's Main in this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// First-run installs through the stand-in update server. The launcher runs in this process, so the
// proxy, the trusted certificate and the default folder are set here, before its first request.
public class DownloadTests : IClassFixture<DownloadTests.UpdateServer> {
    /// <summary>
    /// xUnit builds this once for the class and disposes it after the class's last test, so the
    /// server process and the environment it sets outlive any single test.
    /// </summary>
    public sealed class UpdateServer : IDisposable {
        internal readonly string Folder = LauncherTests.Temp();
        internal readonly string Game;
        private readonly Process server;

        public UpdateServer() {
            // Binding port 0 lets the operating system choose a free port; the listener is stopped
            // again so the server process can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            LauncherTests.Layout("server", Folder);
            server = Process.Start(new ProcessStartInfo("python3", Path.Combine(LauncherTests.Stubs, "update_server.py") + " " + port + " " + Folder + " 7") { UseShellExecute = false });
            // The exception filter catches only while tries is below 100, so after about ten
            // seconds of refused connections the 101st SocketException escapes and fails the
            // fixture.
            for (int tries = 0; ; tries++) {
                try {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                } catch (SocketException) when (tries < 100) {
                    Thread.Sleep(100);
                }
            }
            string home = LauncherTests.Temp();
            // cert-sync runs as a child process whose HOME is the fresh home, with the cert.pem
            // from the stubs folder under --user; a nonzero exit fails the fixture.
            Assert.Equal(0, LauncherTests.Run("cert-sync", "--user " + Path.Combine(LauncherTests.Stubs, "cert.pem"), home));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home + "/.config");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home + "/.local/share");
            // The launcher runs in this process, so its requests go through this proxy to the
            // server port.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            Game = LauncherTests.Install(home);
        }

        public void Dispose() {
            server.Kill();
            server.Dispose();
        }
    }

    private readonly UpdateServer update;

    public DownloadTests(UpdateServer update) {
        this.update = update;
    }

    [Fact]
    public void FirstRunDownloadsThePackageOfTheManifestsBuildAndStartsIt() {
        // The server's pack is the single line "0", so the downloaded pack makes the engine exit 0
        // after one run.
        File.WriteAllText(Path.Combine(update.Folder, "game.pck"), "0\n");
        LauncherTests.Layout("game", update.Game);
        Assert.Contains("Скачиваем игру… 100%", LauncherTests.Main());
        Assert.Equal(new[] { "0" }, LauncherTests.Lines(update.Game, "game.pck"));
        Assert.Single(LauncherTests.Lines(update.Game, "engine.log"));
        // With the pack gone from both folders, the second run's download fails, and the folder
        // listing shows that no partial game.pck was left behind.
        File.Delete(Path.Combine(update.Folder, "game.pck"));
        File.Delete(Path.Combine(update.Game, "game.pck"));
        Assert.Contains(LauncherTests.Main(), text => text.StartsWith("Не удалось скачать игру. ", StringComparison.Ordinal));
        Assert.Equal(new[] { "engine.exe", "engine.log" }, LauncherTests.Files(update.Game));
    }

    [Fact]
    public void FirstRunRefusesAnEngineThatIsNotTheRelease() {
        // The game folder has a pack but no engine, so the launcher downloads the engine; the
        // expected message reports it as rejected, and only game.pck remains, so the rejected
        // engine is not kept.
        LauncherTests.Layout("game", update.Game, "0");
        File.Delete(Path.Combine(update.Game, "engine.exe"));
        List<string> texts = LauncherTests.Main();
        Assert.Contains("Скачиваем движок… 100%", texts);
        Assert.Contains("Не удалось скачать игру. Скачанный движок повреждён. Запустите лаунчер ещё раз.", texts);
        Assert.Equal(new[] { "game.pck" }, LauncherTests.Files(update.Game));
    }
}
