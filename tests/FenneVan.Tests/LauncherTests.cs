/*
 * Runs each launcher job end to end through LauncherRun: arrange served files and local Java,
 * launch, then assert on the server's request log and on files in the install and app folders.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FenneVan.Tests
{
    /// <summary>The launcher's jobs, each run as its users run it: `mono FenneVan.exe`.</summary>
    public class LauncherTests
    {
        [Fact]
        public void FirstStart_RefusesJava17_UnpacksTheServedJava21_DownloadsAndStartsTheJar()
        {
            using (var run = new LauncherRun())
            {
                // Builds a JAVA_HOME whose javaw.exe is a link to the system Java 17; [0] throws
                // if no java-17-openjdk is installed under /usr/lib/jvm.
                run.JavaHome = Path.Combine(run.Root, "java17");
                Directory.CreateDirectory(Path.Combine(run.JavaHome, "bin"));
                string java17 = Directory.GetDirectories("/usr/lib/jvm", "java-17-openjdk-*")[0] + "/bin/java";
                LauncherRun.Run("ln", $"-s \"{java17}\" \"{run.JavaHome}/bin/javaw.exe\"");
                run.ServeJava21();
                byte[] jar = run.ServeJar(4096);

                run.LaunchAndWait();

                Assert.Contains("GET /jre21.zip", run.ServerLog);
                // The zip's top folder is dropped: jdk-21.0.5+11-jre/bin/javaw.exe ends up as
                // AppFolder/jre/bin/javaw.exe.
                Assert.True(File.Exists(Path.Combine(run.AppFolder, "jre", "bin", "javaw.exe")));
                string jarPath = Path.Combine(run.AppFolder, "Launcher.jar");
                Assert.Equal(jar, File.ReadAllBytes(jarPath));
                // launched.log holds "full jar path, space, working directory", so this also
                // checks that the jar ran from AppFolder.
                Assert.Equal(jarPath + " " + run.AppFolder, File.ReadAllText(run.LaunchedLog).Trim());
            }
        }

        [Fact]
        public void NextStart_UsesTheCachedJavaAndKeepsASameSizeJar_DownloadsAChangedOne()
        {
            using (var run = new LauncherRun())
            {
                LauncherRun.PutJava21(Path.Combine(run.AppFolder, "jre"));
                string jarPath = Path.Combine(run.AppFolder, "Launcher.jar");
                // A zero-filled local jar the same size as the served random one, so keeping it
                // shows that only size is compared.
                File.WriteAllBytes(jarPath, new byte[4096]);
                run.ServeJar(4096);

                run.LaunchAndWait();
                // No GET at all: neither the jar nor Java is fetched, nor the unserved
                // Launcher.exe.
                Assert.DoesNotContain("GET", run.ServerLog);
                Assert.Equal(new byte[4096], File.ReadAllBytes(jarPath));

                // Without this, the next LaunchAndWait would find the old log and return at once.
                File.Delete(run.LaunchedLog);
                // 5000 bytes against the local 4096 is a size change, so the jar is downloaded
                // again.
                byte[] changed = run.ServeJar(5000);
                run.LaunchAndWait();
                Assert.Equal(changed, File.ReadAllBytes(jarPath));
            }
        }

        [Fact]
        public void JavaHome_HoldingJava21_IsStarted_AndNoJavaIsDownloaded()
        {
            using (var run = new LauncherRun())
            {
                run.JavaHome = LauncherRun.PutJava21(Path.Combine(run.Root, "java21"));
                run.ServeJar(4096);

                run.LaunchAndWait();

                Assert.DoesNotContain("jre21.zip", run.ServerLog);
                // No jre folder shows that nothing was unpacked.
                Assert.False(Directory.Exists(Path.Combine(run.AppFolder, "jre")));
            }
        }

        [Fact]
        public void SelfUpdate_ReplacesTheExeWithAServedOneMoreThan1KBOff_ButNotWithin1KB()
        {
            using (var run = new LauncherRun())
            {
                run.JavaHome = LauncherRun.PutJava21(Path.Combine(run.Root, "java21"));
                run.ServeJar(4096);
                byte[] built = File.ReadAllBytes(run.InstalledExe);
                string servedExe = Path.Combine(run.Served, "Launcher.exe");

                // Exactly 1024 bytes larger than the installed exe, which must not trigger a
                // download.
                File.WriteAllBytes(servedExe, built.Concat(new byte[1024]).ToArray());
                run.LaunchAndWait();
                Assert.DoesNotContain("GET /Launcher.exe", run.ServerLog);
                Assert.Equal(built, File.ReadAllBytes(run.InstalledExe));

                File.Delete(run.LaunchedLog);
                // 1025 bytes larger, one past the threshold, so the exe is fetched and replaced.
                byte[] newer = built.Concat(new byte[1025]).ToArray();
                File.WriteAllBytes(servedExe, newer);
                run.LaunchAndWait();
                Assert.Contains("GET /Launcher.exe", run.ServerLog);
                Assert.Equal(newer, File.ReadAllBytes(run.InstalledExe));
            }
        }

        [Fact]
        public void Failure_ShowsLauncherError_StartsNothing_AndEndsWhenDismissed()
        {
            using (var run = new LauncherRun())
            {
                // No JavaHome and no jre21.zip served, so the Java download gets a 404 and the
                // launcher fails.
                run.ServeJar(4096);
                var launcher = run.StartLauncher();

                string window = "";
                // Retries until xdotool returns a window id for a window titled exactly "Launcher
                // Error"; only the first id is kept.
                Assert.True(LauncherRun.WaitFor(() =>
                    (window = LauncherRun.Run("xdotool", "search --name \"^Launcher Error$\"").Split('\n')[0].Trim()) != ""));
                // The launcher stays running while its error box is open.
                Assert.False(launcher.HasExited);
                Assert.Contains("GET /jre21.zip", run.ServerLog);

                // The box may take keys only a moment after it is found: press OK until it is gone.
                Assert.True(LauncherRun.WaitFor(() =>
                {
                    LauncherRun.Run("xdotool", $"windowfocus {window} key Return");
                    // Gives each Return press one second to end the launcher, for up to 30 seconds
                    // in all.
                    return launcher.WaitForExit(1000);
                }, 30));
                Assert.False(File.Exists(run.LaunchedLog));
            }
        }
    }
}
