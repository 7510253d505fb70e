/*
 * Installs, starts and updates a Godot game from a small Windows launcher. Main picks the install
 * folder and takes a mutex keyed to that folder, so a second launcher for the same install exits
 * at once. It downloads a missing or wrong-sized engine, or a missing package, behind a progress
 * dialog, then passes control to RunGame. RunGame restarts the engine each time the game exits
 * with the update code, swapping in a staged package and keeping the old one until the new one
 * survives its first seconds. Each download goes through CopyDownload and CopyWithLimit, which cap
 * its size, and its SHA-256 is checked before it replaces an installed file.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Launcher {
    private const string ManifestUrl = "https://game-updates.example/sunbreak/version.json";
    private const string PackageUrl = "https://game-updates.example/sunbreak/game.pck";
    /// <summary>
    /// Exit code the game uses to ask for its staged package (game.next.pck) to be swapped in and
    /// the engine restarted.
    /// </summary>
    private const int UpdateExit = 47;
    private const int CaptureFps = 60;
    /// <summary>
    /// Upper bounds for the manifest-declared package size and the runtime zip download, in bytes
    /// (512 MiB and 128 MiB).
    /// </summary>
    private const int MaxPackageBytes = 512 * 1024 * 1024;
    private const int MaxRuntimeArchiveBytes = 128 * 1024 * 1024;
    private const string Title = "Behind The Trenches";

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool sandbox = Array.IndexOf(args, "--sandbox") >= 0;
        bool portable = Array.IndexOf(args, "--portable") >= 0;
        // Portable mode uses a "game" folder beside the launcher and never downloads; otherwise
        // the game lives under the user's local application data.
        string installDirectory = portable ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BehindTheTrenches", "game");
        try {
            int captureFrames;
            string capturePath = ReadCapturePath(args, out captureFrames);
            // The "Local\" prefix makes the mutex per login session, and PathKey makes its name
            // the same for any spelling of the same folder.
            using (Mutex gameLock = new Mutex(false, "Local\\BHT-" + PathKey(installDirectory))) {
                try {
                    // WaitOne(0) does not block: if another launcher holds this install, this one
                    // returns without a message.
                    if (!gameLock.WaitOne(0)) {
                        return;
                    }
                } catch (AbandonedMutexException) {
                }
                string engine = Path.Combine(installDirectory, "engine.exe");
                string package = Path.Combine(installDirectory, "game.pck");
                // The engine is judged only by its file size here; its hash is checked only when
                // it is freshly installed.
                bool needsEngine = !File.Exists(engine) || new FileInfo(engine).Length != RuntimeRelease.EngineSize;
                if (needsEngine || !File.Exists(package)) {
                    if (portable) {
                        throw new FileNotFoundException("В папке локальной сборки не найден движок или пакет игры.");
                    }
                    Directory.CreateDirectory(installDirectory);
                    if (!DownloadInstallation(engine, package, needsEngine)) {
                        return;
                    }
                }
                RunGame(engine, package, sandbox, capturePath, captureFrames);
            }
        } catch (Exception ex) {
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Parses "--capture &lt;path.avi&gt;" and the optional "--capture-seconds &lt;n&gt;",
    /// returning the full recording path or null when no capture is asked for. For example,
    /// "--capture-seconds 10" gives 10 × 60 = 600 frames.
    /// </summary>
    private static string ReadCapturePath(string[] args, out int captureFrames) {
        captureFrames = 0;
        int captureIndex = Array.IndexOf(args, "--capture");
        int secondsIndex = Array.IndexOf(args, "--capture-seconds");
        if (captureIndex < 0) {
            if (secondsIndex >= 0) {
                throw new ArgumentException("Для --capture-seconds укажите --capture и путь к AVI.");
            }
            return null;
        }
        // The path must be present, non-blank and not another "--" switch.
        if (captureIndex + 1 >= args.Length || string.IsNullOrWhiteSpace(args[captureIndex + 1]) || args[captureIndex + 1].StartsWith("--", StringComparison.Ordinal)) {
            throw new ArgumentException("После --capture укажите путь к AVI.");
        }
        if (secondsIndex >= 0) {
            int seconds;
            // NumberStyles.None accepts digits only, with no sign or spaces. The upper bound keeps
            // seconds × CaptureFps from overflowing int.
            if (secondsIndex + 1 >= args.Length || !int.TryParse(args[secondsIndex + 1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds) || seconds <= 0 || seconds > (int.MaxValue / CaptureFps)) {
                throw new ArgumentException("Укажите положительное целое число секунд записи.");
            }
            captureFrames = seconds * CaptureFps;
        }
        string capturePath = Path.GetFullPath(args[captureIndex + 1]);
        if (!string.Equals(Path.GetExtension(capturePath), ".avi", StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("Запись Godot сохраняется в файл с расширением .avi.");
        }
        // An existing file or folder at that path is rejected, so a recording is never written
        // over one.
        if (File.Exists(capturePath) || Directory.Exists(capturePath)) {
            throw new IOException("Путь для записи уже занят. Укажите новое имя файла.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(capturePath));
        return capturePath;
    }

    /// <summary>
    /// Runs the engine in a loop: it returns on any exit code other than UpdateExit, and applies a
    /// staged update and relaunches on UpdateExit. The ".previous" file is the backup of the last
    /// swapped-out package; while it exists, the next launch is on trial.
    /// </summary>
    private static void RunGame(string engine, string package, bool openSandbox, string capturePath, int captureFrames) {
        string incoming = Path.Combine(Path.GetDirectoryName(package), "game.next.pck");
        string previous = package + ".previous";
        // A leftover backup means the last swap was never confirmed, so the first launch here is
        // treated as a trial too.
        bool verifyNextLaunch = File.Exists(previous);
        while (true) {
            int exitCode;
            try {
                string arguments = "--main-pack \"" + package + "\"";
                if (capturePath != null) {
                    string fps = CaptureFps.ToString(CultureInfo.InvariantCulture);
                    arguments += " --write-movie \"" + capturePath + "\" --fixed-fps " + fps + " --max-fps " + fps;
                    if (captureFrames > 0) {
                        arguments += " --quit-after " + captureFrames.ToString(CultureInfo.InvariantCulture);
                    }
                }
                if (openSandbox) {
                    // Arguments after "--" go to the game itself rather than the engine.
                    arguments += " -- --sandbox";
                }
                ProcessStartInfo startInfo = new ProcessStartInfo(engine, arguments);
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = Path.GetDirectoryName(engine);
                startInfo.EnvironmentVariables["BHT_LAUNCHER_PROTOCOL"] = "1";
                using (Process process = Process.Start(startInfo)) {
                    if (verifyNextLaunch) {
                        // The trial fails only if the engine exits within 4 seconds with a code
                        // other than 0 or UpdateExit. If it is still running after 4 seconds, the
                        // new package is accepted and the backup deleted.
                        if (process.WaitForExit(4000) && process.ExitCode != 0 && process.ExitCode != UpdateExit) {
                            throw new InvalidOperationException("Игра завершилась при запуске новой версии.");
                        }
                        TryDelete(previous);
                        verifyNextLaunch = false;
                    }
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            } catch (Exception) {
                // Outside a trial launch, the exception goes to Main, which shows it.
                if (!verifyNextLaunch) {
                    throw;
                }
                // Rolls back by moving the backup over the failed package. The recording is
                // dropped so the retry with the old package does not record.
                File.Replace(previous, package, null, true);
                verifyNextLaunch = false;
                capturePath = null;
                ShowError("Новая версия не запустилась. Восстановлена предыдущая версия.");
                continue;
            }
            if (exitCode != UpdateExit) {
                if (exitCode != 0) {
                    ShowError("Игра завершилась с кодом " + exitCode + ". Журнал: %APPDATA%\\Godot\\app_userdata\\Behind The Trenches\\logs\\godot.log");
                }
                return;
            }
            try {
                // Recording applies only to the first run, not to restarts after an update.
                capturePath = null;
                // Moves the staged package into place and keeps the current one as ".previous",
                // then marks the next launch as a trial.
                File.Replace(incoming, package, previous, true);
                verifyNextLaunch = true;
            } catch (Exception ex) {
                // On failure the staged file is removed so it is not retried, and the loop
                // relaunches the unchanged package.
                TryDelete(incoming);
                ShowError("Не удалось применить обновление. " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Shows a modal progress window with no close box and returns true only if every needed
    /// download finished. The work starts in the Shown handler. The Progress objects are created
    /// there on the UI thread, so their callbacks update the bar and label on that thread while
    /// Task.Run does the downloads in the background.
    /// </summary>
    private static bool DownloadInstallation(string engine, string package, bool needsEngine) {
        using (Form window = new Form())
        using (Label message = new Label())
        using (ProgressBar bar = new ProgressBar()) {
            window.Text = Title;
            window.ClientSize = new Size(390, 93);
            window.StartPosition = FormStartPosition.CenterScreen;
            window.FormBorderStyle = FormBorderStyle.FixedDialog;
            window.ControlBox = false;
            message.Text = "Готовим игру к первому запуску…";
            message.SetBounds(18, 15, 355, 28);
            bar.SetBounds(18, 48, 355, 20);
            window.Controls.Add(message);
            window.Controls.Add(bar);
            window.Shown += async delegate {
                try {
                    Progress<int> runtimeProgress = new Progress<int>(delegate(int percent) {
                        bar.Value = percent;
                        message.Text = "Скачиваем движок… " + percent + "%";
                    });
                    Progress<int> packageProgress = new Progress<int>(delegate(int percent) {
                        bar.Value = percent;
                        message.Text = "Скачиваем игру… " + percent + "%";
                    });
                    await Task.Run(delegate {
                        if (needsEngine) {
                            InstallEngine(engine, runtimeProgress);
                        }
                        if (!File.Exists(package)) {
                            DownloadPackage(package, packageProgress);
                        }
                    });
                    // Setting DialogResult on a modal form closes it and becomes the return value
                    // of ShowDialog.
                    window.DialogResult = DialogResult.OK;
                } catch (Exception ex) {
                    MessageBox.Show(window, "Не удалось скачать игру. " + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    window.DialogResult = DialogResult.Abort;
                }
            };
            return window.ShowDialog() == DialogResult.OK;
        }
    }

    /// <summary>
    /// Downloads the runtime zip to a temp file and extracts "game/engine.exe" to a second temp
    /// file. It checks that file's size and SHA-256 against RuntimeRelease before it replaces the
    /// engine. The finally block removes both temp files whether the install succeeds or fails.
    /// </summary>
    private static void InstallEngine(string engine, IProgress<int> progress) {
        string archive = engine + ".zip.download";
        string incoming = engine + ".download";
        try {
            using (FileStream output = File.Create(archive)) {
                CopyDownload(RuntimeRelease.ArchiveUrl, output, MaxRuntimeArchiveBytes, progress);
            }
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                ZipArchiveEntry entry = zip.GetEntry("game/engine.exe");
                if (entry == null || entry.Length != RuntimeRelease.EngineSize) {
                    throw new InvalidDataException("Сервер вернул неподходящую сборку движка.");
                }
                using (Stream input = entry.Open())
                using (FileStream output = File.Create(incoming)) {
                    // The entry is copied with both its limit and expected size set to EngineSize,
                    // so a stream longer than the declared length still fails.
                    CopyWithLimit(input, output, RuntimeRelease.EngineSize, RuntimeRelease.EngineSize, null);
                }
            }
            if (new FileInfo(incoming).Length != RuntimeRelease.EngineSize || !ChecksumMatches(incoming, RuntimeRelease.EngineSha256)) {
                throw new InvalidDataException("Скачанный движок повреждён. Запустите лаунчер ещё раз.");
            }
            if (File.Exists(engine)) {
                File.Replace(incoming, engine, null, true);
            } else {
                File.Move(incoming, engine);
            }
        } finally {
            TryDelete(incoming);
            TryDelete(archive);
        }
    }

    /// <summary>
    /// Reads a JSON manifest of at most 4096 bytes. It needs a positive int "build", a positive int
    /// "windows_package_size" no larger than MaxPackageBytes, and a 64-character
    /// "windows_package_sha256". It then downloads that build's package to a temp file, checks its
    /// exact length and hash, and moves it into place.
    /// </summary>
    private static void DownloadPackage(string package, IProgress<int> progress) {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> manifest;
        using (MemoryStream output = new MemoryStream()) {
            CopyDownload(ManifestUrl, output, 4096, null);
            manifest = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(output.ToArray()));
        }
        object buildValue;
        object sizeValue;
        object checksumValue;
        if (manifest == null || !manifest.TryGetValue("build", out buildValue) || !(buildValue is int) || (int)buildValue <= 0 || !manifest.TryGetValue("windows_package_size", out sizeValue) || !(sizeValue is int) || (int)sizeValue <= 0 || (int)sizeValue > MaxPackageBytes || !manifest.TryGetValue("windows_package_sha256", out checksumValue) || !(checksumValue is string) || ((string)checksumValue).Length != 64) {
            throw new InvalidDataException("Сервер не предоставил пакет для Windows.");
        }
        string incoming = package + ".download";
        try {
            using (FileStream output = File.Create(incoming)) {
                long length = CopyDownload(PackageUrl + "?build=" + (int)buildValue, output, (int)sizeValue, progress);
                // The download must be exactly the declared size; CopyWithLimit already rejects
                // anything longer, so this catches a short one.
                if (length != (int)sizeValue) {
                    throw new InvalidDataException("Получен неполный пакет.");
                }
            }
            if (!ChecksumMatches(incoming, (string)checksumValue)) {
                throw new InvalidDataException("Пакет изменился или повреждён. Запустите лаунчер ещё раз.");
            }
            File.Move(incoming, package);
        } finally {
            TryDelete(incoming);
        }
    }

    /// <summary>
    /// Fetches one URL into output and returns the byte count. Only a direct 200 response is
    /// accepted, because with redirects turned off a 3xx response comes back here and fails the
    /// status check. A declared Content-Length above maximum is rejected before any body is read.
    /// </summary>
    private static long CopyDownload(string url, Stream output, int maximum, IProgress<int> progress) {
        // This sets the TLS version for the whole process, not only for this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.AllowAutoRedirect = false;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 15000;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream()) {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum) {
                throw new InvalidDataException("Сервер вернул неожиданный ответ.");
            }
            // When the server sends no length, ContentLength is -1 and progress is measured
            // against the maximum instead.
            long expected = response.ContentLength > 0 ? response.ContentLength : maximum;
            return CopyWithLimit(input, output, maximum, expected, progress);
        }
    }

    /// <summary>
    /// Copies in 64 KiB chunks and throws as soon as the running total passes maximum. Progress is
    /// reported only when the whole percent changes. For example, 32768 of an expected 65536 bytes
    /// reports 50, and the value is capped at 100 if more bytes arrive than expected.
    /// </summary>
    private static long CopyWithLimit(Stream input, Stream output, int maximum, long expected, IProgress<int> progress) {
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        int previousPercent = -1;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
            total += read;
            if (total > maximum) {
                throw new InvalidDataException("Загружаемый файл превышает ожидаемый размер.");
            }
            output.Write(buffer, 0, read);
            int percent = (int)Math.Min(100, total * 100 / expected);
            if (progress != null && percent != previousPercent) {
                progress.Report(percent);
            }
            previousPercent = percent;
        }
        return total;
    }

    private static bool ChecksumMatches(string path, string expected) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            // Hex gives uppercase digits, so the comparison ignores case to accept a lowercase
            // checksum from the manifest.
            return string.Equals(Hex(sha.ComputeHash(stream)), expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string PathKey(string directory) {
        using (SHA256 sha = SHA256.Create()) {
            // The full path is uppercased before hashing, so paths that differ only in case map to
            // the same key.
            return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(directory).ToUpperInvariant())));
        }
    }

    private static string Hex(byte[] bytes) {
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    /// <summary>
    /// Errors from a locked or protected file are ignored so that cleanup never hides the original
    /// exception.
    /// </summary>
    private static void TryDelete(string path) {
        try {
            File.Delete(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    private static void ShowError(string message) {
        MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
