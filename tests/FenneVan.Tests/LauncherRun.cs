/*
 * Gives each test its own throwaway install of the built FenneVan.exe, whose config sends all
 * three download addresses to a local Python HTTP server on a free loopback port. Tests arrange
 * what is served and where Java lives, start the launcher under mono with HOME, XDG_CONFIG_HOME
 * and TMPDIR redirected into Root, then poll with WaitFor. launched.log, written by the test
 * javaw.exe on `-jar`, shows that a jar was started. The captured server log shows which files
 * were requested. Dispose kills matching processes before removing Root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FenneVan.Tests
{
    /// <summary>
    /// One install of the built FenneVan.exe in a temporary folder, its addresses pointed at
    /// `python3 -m http.server` serving Served, with HOME, XDG_CONFIG_HOME and TMPDIR inside that
    /// folder. Dispose ends every process whose command line names the folder.
    /// </summary>
    sealed class LauncherRun : IDisposable
    {
        /// <summary>
        /// The test output folder; FenneVan.exe and javaw.exe are copied from here, so both must be
        /// built next to the tests.
        /// </summary>
        public static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A GUID keeps Root unique, so the pkill pattern in Dispose matches only this run's server
        /// and launcher.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fennevan-test-" + Guid.NewGuid().ToString("N"));
        public string Served => Path.Combine(Root, "served");
        public string InstalledExe => Path.Combine(Root, "install", "FenneVan.exe");
        public string AppFolder => Path.Combine(Root, "config", ".fennevan");
        public string LaunchedLog => Path.Combine(AppFolder, "launched.log");
        /// <summary>
        /// When null, StartLauncher leaves JAVA_HOME unset rather than inheriting the machine's
        /// value.
        /// </summary>
        public string JavaHome;
        private readonly Process server;
        private readonly StringBuilder serverLog = new StringBuilder();

        public LauncherRun()
        {
            foreach (var dir in new[] { "served", "install", "home", "tmp", "config" })
                Directory.CreateDirectory(Path.Combine(Root, dir));
            File.Copy(Path.Combine(Built, "FenneVan.exe"), InstalledExe);

            // Binding port 0 lets the OS pick an unused port; the listener is stopped at once so
            // Python can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string url = "http://127.0.0.1:" + port;
            // Writes the exe's .config appSettings, so the launcher fetches Launcher.exe,
            // Launcher.jar and jre21.zip from the local server.
            File.WriteAllText(InstalledExe + ".config", $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""LAUNCHER_EXE_URL"" value=""{url}/Launcher.exe"" />
    <add key=""LAUNCHER_JAR_URL"" value=""{url}/Launcher.jar"" />
    <add key=""ADOPTIUM_JRE21_URL"" value=""{url}/jre21.zip"" />
  </appSettings>
</configuration>");

            // `-u` turns off Python's output buffering, so the "Serving HTTP" banner and request
            // lines reach the redirected pipes promptly.
            server = Start("python3", $"-u -m http.server {port} --bind 127.0.0.1 --directory \"{Served}\"");
            // These handlers run on pool threads, so they and ServerLog share the serverLog lock.
            server.OutputDataReceived += (s, e) => { lock (serverLog) serverLog.AppendLine(e.Data); };
            server.ErrorDataReceived += (s, e) => { lock (serverLog) serverLog.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Blocks until the server has announced itself, so the first request cannot reach an
            // unbound port.
            WaitFor(() => ServerLog.Contains("Serving HTTP"));
        }

        public string ServerLog { get { lock (serverLog) return serverLog.ToString(); } }

        /// <summary>Serves a zip laid out as the Java download: one top folder holding bin/javaw.exe.</summary>
        public void ServeJava21()
        {
            // With includeBaseDirectory true, the zip holds jdk-21.0.5+11-jre/bin/javaw.exe under
            // a single top folder.
            string top = PutJava21(Path.Combine(Root, "jdk", "jdk-21.0.5+11-jre"));
            ZipFile.CreateFromDirectory(top, Path.Combine(Served, "jre21.zip"), CompressionLevel.Fastest, true);
        }

        /// <summary>Serves a Launcher.jar of random bytes and returns them.</summary>
        public byte[] ServeJar(int size)
        {
            var bytes = new byte[size];
            // Random content makes a downloaded jar distinguishable from a zero-filled one already
            // on disk.
            new Random().NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(Served, "Launcher.jar"), bytes);
            return bytes;
        }

        /// <summary>Puts the Java 21 stand-in at home/bin/javaw.exe and returns home.</summary>
        public static string PutJava21(string home)
        {
            Directory.CreateDirectory(Path.Combine(home, "bin"));
            File.Copy(Path.Combine(Built, "javaw.exe"), Path.Combine(home, "bin", "javaw.exe"));
            return home;
        }

        public Process StartLauncher()
        {
            var info = new ProcessStartInfo("mono", $"\"{InstalledExe}\"")
            {
                WorkingDirectory = Path.GetDirectoryName(InstalledExe),
                UseShellExecute = false
            };
            info.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Root, "config");
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(Root, "tmp");
            // Removed first so that, with JavaHome null, the launcher finds no Java through the
            // environment.
            info.EnvironmentVariables.Remove("JAVA_HOME");
            if (JavaHome != null) info.EnvironmentVariables["JAVA_HOME"] = JavaHome;
            return Process.Start(info);
        }

        /// <summary>Starts the launcher and waits until it has started a jar.</summary>
        public void LaunchAndWait()
        {
            StartLauncher();
            // The file appears only after javaw.exe ran with `-jar`, and it appears in that
            // process's working directory, which is AppFolder. The server log is added to the
            // failure message.
            Assert.True(WaitFor(() => File.Exists(LaunchedLog)), "no jar was started; server log:\n" + ServerLog);
        }

        public static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
        }

        /// <summary>Runs a command to its end (60 s at most) and returns what it wrote.</summary>
        public static string Run(string file, string args)
        {
            using (var proc = Start(file, args))
            {
                // Reading starts before the wait so a full stdout pipe cannot stall the child.
                // Stderr is redirected but never read.
                var output = proc.StandardOutput.ReadToEndAsync();
                // After 60 s the process is killed; Result then returns whatever had been written.
                if (!proc.WaitForExit(60000)) proc.Kill();
                return output.Result;
            }
        }

        /// <summary>
        /// Polls every 100 ms and returns false once the deadline passes; the condition is always
        /// checked at least once.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // `-f` matches full command lines, which catches the Python server (its --directory
            // names Root) and the mono launcher (its exe path is under Root).
            Run("pkill", $"-f \"{Root}\"");
            server.WaitForExit(10000);
            // Errors are swallowed, so files left locked do not fail the test.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
