/*
 * Bootstraps a Java-based launcher on Windows by showing a splash form and, on a background task,
 * running fixed steps in order: replace this executable if a differently sized copy is published,
 * find or install a Java runtime of major version 21 or later, sync Launcher.jar into a folder
 * under the roaming application data, and start that jar with javaw.exe. Each step moves the
 * splash progress within its own band: 5–15 for self-update, 15–45 for Java, 50–95 for the jar,
 * and 100 at launch. Self-update starts the downloaded copy with --replace-and-start and the old
 * path, so the copy overwrites the original and restarts it. Any exception reaching the background
 * task's handler is shown in a message box, and then the application exits.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FenneVan
{
    static class Program
    {
        // The three addresses are read from FenneVan.exe.config (src/App.config).
        private static readonly string LAUNCHER_EXE_URL = ConfigurationManager.AppSettings["LAUNCHER_EXE_URL"];
        private static readonly string LAUNCHER_JAR_URL = ConfigurationManager.AppSettings["LAUNCHER_JAR_URL"];
        private static readonly string ADOPTIUM_JRE21_URL = ConfigurationManager.AppSettings["ADOPTIUM_JRE21_URL"];
        /// <summary>
        /// Folder name combined with the roaming ApplicationData path in Main to hold Launcher.jar
        /// and the cached jre folder.
        /// </summary>
        private const string APP_FOLDER_NAME = ".fennevan";

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Sets the process-wide protocol for HttpWebRequest and HttpClient before any request,
            // so every HEAD and download below negotiates TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // 1. Handle self-update replacement
            if (args != null && args.Length >= 2 && args[0] == "--replace-and-start")
            {
                // In replace mode this process is the freshly downloaded temporary copy, and
                // args[1] is the path of the executable it must overwrite.
                string oldPath = args[1];
                try
                {
                    // The 600 ms pause gives the original process time to exit and release its
                    // file; if the copy or start still fails, the empty catch falls through and
                    // this copy runs the normal startup itself.
                    Thread.Sleep(600);
                    File.Copy(Application.ExecutablePath, oldPath, true);
                    Process.Start(oldPath);
                    return;
                }
                catch { }
            }

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string launcherDir = Path.Combine(appData, APP_FOLDER_NAME);
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // the same cache.
            Directory.CreateDirectory(launcherDir);
            
            string jarPath = Path.Combine(launcherDir, "Launcher.jar");
            string jreDir = Path.Combine(launcherDir, "jre");

            // The splash is shown and painted before the message loop starts, so it is visible
            // while the background task begins its checks.
            var splash = new SplashForm();
            splash.Show();
            Application.DoEvents();

            // All network and disk work runs on a thread-pool task; Close and Application.Exit go
            // through splash.Invoke because the form belongs to the UI thread.
            Task.Run(async () =>
            {
                try
                {
                    // 2. Check self update
                    splash.SetStatus("Checking for launcher updates...", 5);
                    // True means a replacement process was started; this instance exits at once so
                    // that process can overwrite its file.
                    if (await CheckSelfUpdateAsync(splash))
                    {
                        splash.Invoke(new Action(() => { splash.Close(); Application.Exit(); }));
                        return;
                    }

                    // 3. Process Java 21
                    splash.SetStatus("Checking Java Runtime...", 15);
                    string javaPath = await EnsureJava21Async(jreDir, splash);

                    // 4. Process Jar Update
                    splash.SetStatus("Syncing launcher core...", 50);
                    await EnsureLauncherJarAsync(jarPath, splash);

                    // 5. Launch Jar!
                    splash.SetStatus("Starting CreateContentSMP...", 100);
                    await Task.Delay(250);

                    // Runs javaw.exe directly without the shell, with the jar path quoted so
                    // folders containing spaces still work and the app folder as working
                    // directory.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = javaPath,
                        Arguments = $"-jar \"{jarPath}\"",
                        WorkingDirectory = launcherDir,
                        UseShellExecute = false
                    };
                    Process.Start(startInfo);

                    splash.Invoke(new Action(() => { splash.Close(); Application.Exit(); }));
                }
                catch (Exception ex)
                {
                    splash.Invoke(new Action(() =>
                    {
                        MessageBox.Show(splash, "Failed to start launcher: " + ex.Message, "Launcher Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        splash.Close();
                        Application.Exit();
                    }));
                }
            });

            // Blocks on the splash's message loop until the background task closes the form and
            // calls Application.Exit.
            Application.Run(splash);
        }

        /// <summary>
        /// Compares sizes rather than contents: a 4 s HEAD request gives the remote length, and
        /// every failure (timeout, HTTP error, file access) is swallowed so startup continues with
        /// the current executable.
        /// </summary>
        private static async Task<bool> CheckSelfUpdateAsync(SplashForm splash)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(LAUNCHER_EXE_URL);
                request.Method = "HEAD";
                request.Timeout = 4000;
                long remoteSize = -1;
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    remoteSize = response.ContentLength;
                }

                string localPath = Application.ExecutablePath;
                var localFile = new FileInfo(localPath);
                // ContentLength is -1 when the header is absent, which skips the update; otherwise
                // small differences are tolerated, e.g. local 1,200,000 against remote 1,200,800
                // differs by 800 and is kept, while remote 1,202,000 differs by 2,000 and triggers
                // a download.
                if (remoteSize > 0 && Math.Abs(localFile.Length - remoteSize) > 1024)
                {
                    splash.SetStatus("Updating launcher executable...", 10);
                    // A GUID in "N" format makes each temp name unique, so an earlier leftover
                    // download is never reused or clashed with.
                    string tempDownloadPath = Path.Combine(Path.GetTempPath(), "Launcher_Update_" + Guid.NewGuid().ToString("N") + ".exe");
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.Timeout = TimeSpan.FromMinutes(2);
                        using (var res = await httpClient.GetAsync(LAUNCHER_EXE_URL))
                        {
                            res.EnsureSuccessStatusCode();
                            // The whole executable is buffered in memory and then written in one
                            // call, with no progress reporting.
                            byte[] binaryData = await res.Content.ReadAsByteArrayAsync();
                            File.WriteAllBytes(tempDownloadPath, binaryData);
                        }
                    }

                    if (File.Exists(tempDownloadPath))
                    {
                        var copyInfo = new ProcessStartInfo
                        {
                            FileName = tempDownloadPath,
                            Arguments = $"--replace-and-start \"{localPath}\"",
                            UseShellExecute = false
                        };
                        Process.Start(copyInfo);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Tries three sources in order, and the first working one wins: the cached JRE under
        /// localJreDir, any system Java 21+, then a fresh download extracted into the cache.
        /// </summary>
        private static async Task<string> EnsureJava21Async(string localJreDir, SplashForm splash)
        {
            // Local cached JRE
            string localJavaw = Path.Combine(localJreDir, "bin", "javaw.exe");
            // The version is read by actually running the runtime; GetJavaVersion returns 0 on any
            // failure, so a broken cached runtime falls through to the next source.
            if (File.Exists(localJavaw) && GetJavaVersion(localJavaw) >= 21)
            {
                return localJavaw;
            }

            // System installed Java 21
            string sysJava = FindSystemJava21();
            if (!string.IsNullOrEmpty(sysJava))
            {
                return sysJava;
            }

            // Download and extract Java 21
            splash.SetStatus("Downloading Java 21 Runtime (One-time setup)...", 15);
            string tempZip = Path.Combine(Path.GetTempPath(), "adoptium_jre21_" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(10);
                    using (var res = await httpClient.GetAsync(ADOPTIUM_JRE21_URL, HttpCompletionOption.ResponseHeadersRead))
                    {
                        res.EnsureSuccessStatusCode();
                        // Without a Content-Length header, 50 MiB is assumed purely for progress
                        // display; e.g. 25 MiB read gives 15 + 25·30/50 = 30.
                        var totalBytes = res.Content.Headers.ContentLength ?? 50 * 1024 * 1024;
                        using (var stream = await res.Content.ReadAsStreamAsync())
                        using (var fs = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            var buffer = new byte[8192];
                            long bytesRead = 0;
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fs.WriteAsync(buffer, 0, read);
                                bytesRead += read;
                                // Multiplying before dividing keeps the long arithmetic exact, and
                                // Math.Min caps the bar at 45 if the real size exceeds the assumed
                                // one.
                                int percent = 15 + (int)((bytesRead * 30) / totalBytes);
                                splash.SetStatus($"Downloading Java 21 ({(bytesRead / 1048576.0):F1} MB / {(totalBytes / 1048576.0):F1} MB)...", Math.Min(45, percent));
                            }
                        }
                    }
                }

                splash.SetStatus("Extracting Java 21...", 45);
                string tempExtractDir = Path.Combine(Path.GetTempPath(), "jre_extract_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempExtractDir);

                // ExtractToDirectory throws if a target file already exists, which the fresh
                // GUID-named folder avoids.
                System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempExtractDir);

                // Adoptium JRE zip structure: jdk-21.0.x+y-jre/bin/javaw.exe
                // We need to copy the contents of that inner folder to our cached JRE folder.
                if (Directory.Exists(localJreDir))
                {
                    // Removing the old cache is best-effort; if it fails, CopyDirectory still
                    // overwrites files of the same name.
                    try { Directory.Delete(localJreDir, true); } catch { }
                }
                Directory.CreateDirectory(localJreDir);

                string[] directories = Directory.GetDirectories(tempExtractDir);
                // When the archive holds exactly one top-level folder, its contents become the JRE
                // root so bin lands directly under localJreDir; loose top-level files are not
                // counted by GetDirectories, so a single folder is still chosen even if such files
                // exist.
                string sourceRoot = directories.Length == 1 ? directories[0] : tempExtractDir;

                CopyDirectory(sourceRoot, localJreDir);

                try { Directory.Delete(tempExtractDir, true); } catch { }

                // Only the presence of javaw.exe is verified here; the version is not checked
                // again.
                if (File.Exists(localJavaw))
                {
                    return localJavaw;
                }
                throw new Exception("Java installation verification failed.");
            }
            finally
            {
                // The finally block deletes the downloaded zip whether installation succeeded or
                // threw.
                if (File.Exists(tempZip))
                {
                    try { File.Delete(tempZip); } catch { }
                }
            }
        }

        /// <summary>
        /// Downloads Launcher.jar when it is missing or when the remote size is known and differs
        /// in any way; unlike the executable check, there is no 1024-byte tolerance.
        /// </summary>
        private static async Task EnsureLauncherJarAsync(string localJarPath, SplashForm splash)
        {
            bool needsDownload = false;
            long remoteJarSize = -1;

            // A failed HEAD leaves remoteJarSize at -1, so an existing jar is kept as-is, while a
            // missing jar still goes to the download, where a network failure throws up to Main's
            // handler.
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(LAUNCHER_JAR_URL);
                request.Method = "HEAD";
                request.Timeout = 4000;
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    remoteJarSize = response.ContentLength;
                }
            }
            catch { }

            if (!File.Exists(localJarPath))
            {
                needsDownload = true;
            }
            else if (remoteJarSize > 0)
            {
                var localFile = new FileInfo(localJarPath);
                if (localFile.Length != remoteJarSize)
                {
                    needsDownload = true;
                }
            }

            if (needsDownload)
            {
                splash.SetStatus("Updating Launcher Core...", 50);
                // Downloading to a .tmp file beside the target leaves the current jar intact if
                // the transfer fails; FileMode.Create truncates any leftover .tmp.
                string tempJarPath = localJarPath + ".tmp";
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(10);
                    using (var res = await httpClient.GetAsync(LAUNCHER_JAR_URL, HttpCompletionOption.ResponseHeadersRead))
                    {
                        res.EnsureSuccessStatusCode();
                        // The progress total falls back from the GET Content-Length to the HEAD
                        // size, then to an assumed 150 MiB.
                        var totalBytes = res.Content.Headers.ContentLength ?? (remoteJarSize > 0 ? remoteJarSize : 150 * 1024 * 1024);
                        using (var stream = await res.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(tempJarPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            var buffer = new byte[8192];
                            long bytesRead = 0;
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                bytesRead += read;
                                // Maps bytes into the 50–95 band, e.g. 20 of 40 MiB gives 50 +
                                // 20·45/40 = 72, capped at 95 when the total is underestimated.
                                int percent = 50 + (int)((bytesRead * 45) / totalBytes);
                                splash.SetStatus($"Updating Launcher ({(bytesRead / 1048576.0):F1} MB / {(totalBytes / 1048576.0):F1} MB)...", Math.Min(95, percent));
                            }
                        }
                    }
                }

                // Replace the launcher jar
                if (File.Exists(localJarPath))
                {
                    // File.Move throws when the destination already exists, so the old jar is
                    // deleted first.
                    File.Delete(localJarPath);
                }
                File.Move(tempJarPath, localJarPath);
            }
        }

        /// <summary>
        /// Searches JAVA_HOME, then every immediate subfolder of several vendor folders under
        /// Program Files, then each javaw.exe that where.exe finds on PATH; it returns the first
        /// whose reported major version is at least 21, or null when none qualify.
        /// </summary>
        private static string FindSystemJava21()
        {
            string javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(javaHome))
            {
                string javaw = Path.Combine(javaHome, "bin", "javaw.exe");
                if (File.Exists(javaw) && GetJavaVersion(javaw) >= 21)
                {
                    return javaw;
                }
            }

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] searchRoots = new string[]
            {
                Path.Combine(programFiles, "Eclipse Adoptium"),
                Path.Combine(programFiles, "Java"),
                Path.Combine(programFiles, "BellSoft"),
                Path.Combine(programFiles, "Zulu"),
                Path.Combine(programFiles, "Microsoft")
            };

            foreach (string root in searchRoots)
            {
                if (Directory.Exists(root))
                {
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        string javaw = Path.Combine(dir, "bin", "javaw.exe");
                        if (File.Exists(javaw) && GetJavaVersion(javaw) >= 21)
                        {
                            return javaw;
                        }
                    }
                }
            }

            try
            {
                var whereInfo = new ProcessStartInfo
                {
                    FileName = "where.exe",
                    Arguments = "javaw.exe",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var whereProc = Process.Start(whereInfo))
                {
                    // Standard output is read to the end before waiting, so a full pipe buffer
                    // cannot block where.exe from exiting.
                    string output = whereProc.StandardOutput.ReadToEnd();
                    whereProc.WaitForExit();
                    // where.exe prints one match per line, so splitting on CR and LF and dropping
                    // empty entries yields candidate paths in PATH order.
                    foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string path = line.Trim();
                        if (File.Exists(path) && GetJavaVersion(path) >= 21)
                        {
                            return path;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Runs java.exe from the same folder when present, otherwise the given file, with
        /// -version, and parses the leading digits after version " on stderr, e.g. openjdk version
        /// "21.0.2" gives 21, while java version "1.8.0_392" gives 1 and fails the &gt;= 21 checks.
        /// </summary>
        private static int GetJavaVersion(string javawPath)
        {
            try
            {
                string javaPath = Path.Combine(Path.GetDirectoryName(javawPath), "java.exe");
                if (!File.Exists(javaPath)) javaPath = javawPath;

                var info = new ProcessStartInfo
                {
                    FileName = javaPath,
                    Arguments = "-version",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(info))
                {
                    string errorOut = proc.StandardError.ReadToEnd();
                    // Waits at most 3 s after the stream closes, and any exception or unmatched
                    // output yields 0.
                    proc.WaitForExit(3000);
                    var match = Regex.Match(errorOut, @"version ""([0-9]+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int v))
                    {
                        return v;
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Recursively copies files and subfolders, creating target folders and overwriting
        /// same-named files; files already in the target that are absent from the source are left
        /// in place.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(subDir, Path.Combine(targetDir, Path.GetFileName(subDir)));
            }
        }
    }
}
