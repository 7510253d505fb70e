/*
 * Shared helpers and tests for the launcher, which run it in one of two ways. Launch starts it as
 * a child mono process with HOME set. Call and Main invoke the Launcher type's non-public static
 * methods through reflection in this process. In-process calls that may open windows go through
 * Dialogs, which queues them onto one long-lived background thread. A WinForms timer there closes
 * each message box and collects its text along with the launcher's label texts. Tests steer the
 * engine by the text they write into game.pck and observe it through engine.log.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The launcher's windows and the process environment are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests {
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four levels up from the test binaries' folder; Portable is the "game" folder directly beside
    /// Launcher.exe.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
    private static readonly string Portable = Path.Combine(Bin, "game");

    internal static string Temp() {
        // Each call makes a new, empty folder with a random name; nothing removes it afterwards.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    internal static string Install(string home) {
        return Path.Combine(home, ".local/share/BehindTheTrenches/game");
    }

    internal static int Run(string file, string arguments, string home = null) {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        // With a home given, the child also loses XDG_DATA_HOME, so it resolves its folders from
        // HOME and not from a value the download fixture set in this process.
        if (home != null) {
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        }
        using (Process process = Process.Start(start)) {
            // A child that runs longer than 60 seconds is killed, and the TimeoutException names
            // the command that hung.
            if (!process.WaitForExit(60000)) {
                process.Kill();
                throw new TimeoutException(file + " " + arguments);
            }
            return process.ExitCode;
        }
    }

    // Launcher.exe as a user starts it, with its default folder under home.
    internal static int Launch(string home, string arguments = "") {
        return Run("mono", Path.Combine(Bin, "Launcher.exe") + " " + arguments, home);
    }

    // A fresh folder laid out by stubs/layout.sh (game or server) and, when given, a game.pck of
    // that text.
    internal static string Layout(string kind, string folder, string pack = null) {
        // Deleting first means that leftover engine.log or pack files from an earlier test cannot
        // affect this test's assertions; layout.sh must then exit 0.
        if (Directory.Exists(folder)) {
            Directory.Delete(folder, true);
        }
        Assert.Equal(0, Run("bash", Path.Combine(Stubs, "layout.sh") + " " + kind + " " + folder));
        if (pack != null) {
            // The text is written as given, without an added newline, so "0" and "47\n0" give one
            // and two lines.
            File.WriteAllText(Path.Combine(folder, "game.pck"), pack);
        }
        return folder;
    }

    internal static string[] Lines(string folder, string file) {
        return File.ReadAllLines(Path.Combine(folder, file));
    }

    internal static string[] Files(string folder) {
        // Only bare names, sorted ordinally, so assertions compare the exact set of files in the
        // folder.
        return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name).ToArray();
    }

    internal static object Call(string name, params object[] arguments) {
        try {
            // Looks up the "Launcher" type in the Launcher assembly; unwrapping
            // TargetInvocationException lets Assert.Throws see the launcher's own exception type.
            return Type.GetType("Launcher, Launcher").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        } catch (TargetInvocationException ex) {
            throw ex.InnerException;
        }
    }

    internal static List<string> Main(params string[] args) {
        // The args array is wrapped in an object[] so that reflection passes it as Main's single
        // parameter instead of spreading its elements as separate arguments.
        return Dialogs(() => Call("Main", new object[] { args }));
    }

    // Mono's WinForms posts every async continuation to the thread that made its first control, so
    // whatever may open a window runs on one thread that lives as long as the tests.
    private static readonly BlockingCollection<Action> WindowWork = new BlockingCollection<Action>();

    static LauncherTests() {
        // Marked as a background thread, so this endless consumer does not keep the test process
        // alive.
        new Thread(delegate() {
            foreach (Action work in WindowWork.GetConsumingEnumerable()) {
                work();
            }
        }) { IsBackground = true }.Start();
    }

    // Runs the action while a timer closes each message box; returns the messages and every text
    // that the labels of the launcher's own window showed.
    internal static List<string> Dialogs(Action action, Action onMessage = null) {
        // The task is created cold and run synchronously on the window thread; Result blocks the
        // calling test until it finishes and rethrows any failure wrapped in an
        // AggregateException.
        Task<List<string>> run = new Task<List<string>>(() => Watch(action, onMessage));
        WindowWork.Add(run.RunSynchronously);
        return run.Result;
    }

    private static List<string> Watch(Action action, Action onMessage) {
        List<string> texts = new List<string>();
        // Holds both forms and labels, so each message box is recorded only once and each label
        // gets only one TextChanged handler.
        HashSet<object> seen = new HashSet<object>();
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 10 }) {
            timer.Tick += delegate {
                // Copied first, because closing a form changes Application.OpenForms while it is
                // being enumerated.
                foreach (Form form in new ArrayList(Application.OpenForms)) {
                    // Forms with a non-public msgbox_text field are treated as message boxes; all
                    // other forms are scanned only for labels.
                    FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (message != null && seen.Add(form)) {
                        texts.Add((string)message.GetValue(form));
                        // Runs before Close, while the box is still open, so a test can change
                        // files at that moment, as FailedUpdatesFallBackToAPackageThatStarts does.
                        onMessage?.Invoke();
                        form.Close();
                    }
                    // Where(seen.Add) both filters out and registers labels, so each new label
                    // records its current text and then every later change.
                    foreach (Label label in form.Controls.OfType<Label>().Where(seen.Add)) {
                        texts.Add(label.Text);
                        label.TextChanged += delegate { texts.Add(label.Text); };
                    }
                }
            };
            // WinForms timer ticks are delivered by this thread's message loop, so they fire only
            // while the action is running one, such as a shown window or dialog.
            timer.Start();
            action();
        }
        return texts;
    }

    private static void RunGame(string folder) {
        Call("RunGame", Path.Combine(folder, "engine.exe"), Path.Combine(folder, "game.pck"), false, null, 0);
    }

    [Fact]
    public void PlayStartsTheEngineWithItsPackageAndReportsAFailingExit() {
        string home = Temp();
        string game = Layout("game", Install(home), "0");
        Assert.Equal(0, Launch(home));
        Assert.Equal(new[] { "--main-pack " + game + "/game.pck BHT_LAUNCHER_PROTOCOL=1" }, Lines(game, "engine.log"));
        File.WriteAllText(Path.Combine(game, "game.pck"), "5");
        Assert.StartsWith("Игра завершилась с кодом 5. ", Assert.Single(Dialogs(() => RunGame(game))));
    }

    [Fact]
    public void PortableUsesTheGameFolderBesideTheLauncherAndDownloadsNothing() {
        Layout("game", Portable, "0");
        Assert.Equal(0, Launch(Temp(), "--portable"));
        Assert.StartsWith("--main-pack " + Portable + "/game.pck ", Lines(Portable, "engine.log").Single());
        File.Delete(Path.Combine(Portable, "engine.exe"));
        Assert.Equal(new[] { "В папке локальной сборки не найден движок или пакет игры." }, Main("--portable"));
        Assert.Equal(new[] { "engine.log", "game.pck" }, Files(Portable));
    }

    [Fact]
    public void SandboxIsHandedToTheGame() {
        string home = Temp();
        string game = Layout("game", Install(home), "0");
        Assert.Equal(0, Launch(home, "--sandbox"));
        // The sandbox option reaches the engine after a "--" that follows the pack path.
        Assert.EndsWith("game.pck -- --sandbox BHT_LAUNCHER_PROTOCOL=1", Lines(game, "engine.log").Single());
    }

    [Fact]
    public void CaptureHandsTheMovieOptionsToTheEngine() {
        string home = Temp();
        string game = Layout("game", Install(home), "0");
        string movie = Path.Combine(home, "clips/first.avi");
        Assert.Equal(0, Launch(home, "--capture " + movie + " --capture-seconds 2"));
        // Two seconds become --quit-after 120 frames at the fixed 60 fps; the engine creates the
        // file named after --write-movie, which is why it now exists.
        Assert.Contains(" --write-movie " + movie + " --fixed-fps 60 --max-fps 60 --quit-after 120 ", Lines(game, "engine.log").Single());
        Assert.True(File.Exists(movie));
    }

    [Fact]
    public void EachCaptureMistakeEndsInItsMessageWithoutStartingTheEngine() {
        Layout("game", Portable, "0");
        string taken = Path.Combine(Temp(), "taken.avi");
        File.WriteAllText(taken, "");
        const string NoPath = "После --capture укажите путь к AVI.";
        const string BadSeconds = "Укажите положительное целое число секунд записи.";
        string[][] mistakes = {
            new[] { NoPath, "--capture" },
            new[] { NoPath, "--capture", "--sandbox" },
            new[] { "Путь для записи уже занят. Укажите новое имя файла.", "--capture", taken },
            new[] { BadSeconds, "--capture", "x.avi", "--capture-seconds" },
            new[] { BadSeconds, "--capture", "x.avi", "--capture-seconds", "+5" },
            new[] { BadSeconds, "--capture", "x.avi", "--capture-seconds", "0" },
            new[] { BadSeconds, "--capture", "x.avi", "--capture-seconds", "35791395" },
            new[] { "Для --capture-seconds укажите --capture и путь к AVI.", "--capture-seconds", "5" },
        };
        foreach (string[] mistake in mistakes) {
            Assert.Equal(new[] { mistake[0] }, Main(mistake.Skip(1).Concat(new[] { "--portable" }).ToArray()));
        }
        Assert.EndsWith(" .avi.", Assert.Single(Main("--capture", "x.mp4", "--portable")));
        Assert.False(File.Exists(Path.Combine(Portable, "engine.log")));
        object[] largest = { new[] { "--capture", Path.Combine(Temp(), "long.avi"), "--capture-seconds", "35791394" }, 0 };
        // Reflection writes ReadCapturePath's by-reference second argument back into largest[1],
        // which the next line reads.
        Call("ReadCapturePath", largest);
        Assert.Equal(int.MaxValue - 7, largest[1]);
    }

    [Fact]
    public void AStagedUpdateIsSwappedInAndItsStartVerified() {
        string home = Temp();
        // The first run exits 47 and stages "0" as game.next.pck; two log lines, a pack of "0" and
        // no leftover staged or previous file show that the staged pack was swapped in and started
        // again.
        string game = Layout("game", Install(home), "47\n0");
        Assert.Equal(0, Launch(home));
        Assert.Equal(2, Lines(game, "engine.log").Length);
        Assert.Equal(new[] { "0" }, Lines(game, "game.pck"));
        Assert.Equal(new[] { "engine.exe", "engine.log", "game.pck" }, Files(game));
    }

    [Fact]
    public void FailedUpdatesFallBackToAPackageThatStarts() {
        // Pack "3" exits nonzero, so game.pck.previous ("0") is restored in its place and removed.
        string game = Layout("game", Temp(), "3");
        File.WriteAllText(Path.Combine(game, "game.pck.previous"), "0");
        Assert.Equal(new[] { "Новая версия не запустилась. Восстановлена предыдущая версия." }, Dialogs(() => RunGame(game)));
        Assert.Equal(new[] { "0" }, Lines(game, "game.pck"));
        Assert.Equal(new[] { "engine.exe", "engine.log", "game.pck" }, Files(game));
        File.WriteAllText(Path.Combine(game, "game.pck"), "47");
        // The callback rewrites game.pck to "0" while the failure message is still open; two
        // engine runs per RunGame call make four log lines in all.
        List<string> messages = Dialogs(() => RunGame(game), () => File.WriteAllText(Path.Combine(game, "game.pck"), "0"));
        Assert.StartsWith("Не удалось применить обновление. ", Assert.Single(messages));
        Assert.Equal(4, Lines(game, "engine.log").Length);
    }

    [Fact]
    public void ASecondLauncherForTheSameFolderReturnsSilently() {
        string home = Temp();
        string game = Layout("game", Install(home), "0");
        // Set in this process, so the in-process launcher resolves the same folder that
        // Install(home) returns.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home + "/.local/share");
        string name = "Local\\BHT-" + Call("PathKey", game);
        using (ManualResetEvent held = new ManualResetEvent(false))
        using (ManualResetEvent done = new ManualResetEvent(false)) {
            Thread holder = new Thread(delegate() {
                using (Mutex mutex = new Mutex(false, name)) {
                    mutex.WaitOne();
                    held.Set();
                    done.WaitOne();
                    mutex.ReleaseMutex();
                }
            });
            holder.Start();
            held.WaitOne();
            Assert.Empty(Main());
            Assert.False(File.Exists(Path.Combine(game, "engine.log")));
            done.Set();
            holder.Join();
        }
        Assert.Empty(Main());
        Assert.Single(Lines(game, "engine.log"));
    }

    [Fact]
    public void DownloadsAreCutOffAtTheirMaximum() {
        MemoryStream output = new MemoryStream();
        // Exactly 65536 bytes copies in full and returns the count; one byte more throws
        // InvalidDataException, and output still holds the first 65536 bytes.
        Assert.Equal(65536L, Call("CopyWithLimit", new MemoryStream(new byte[65536]), output, 65536, 65536L, null));
        output = new MemoryStream();
        Assert.Throws<InvalidDataException>(() => Call("CopyWithLimit", new MemoryStream(new byte[65537]), output, 65536, 65536L, null));
        Assert.Equal(65536, output.Length);
    }
}
