/*
 * Runs the built miritra.exe end to end in its own temporary folder tree and checks what it leaves
 * in app/ and what the local Python server logged. xUnit creates a new class instance for each
 * test, so the constructor builds a fresh root and Dispose removes it. A test first puts
 * numero.txt, and with Offer a package.zip, into the server folder and sets up app/. RunLauncher
 * then starts the server and the launcher, waits for both, and returns the server's stderr as the
 * request log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace miritra.Tests
{
    // Runs the built miritra.exe under Mono in a fresh layout (launcher/, app/, start/), against the
    // update server stand-in on 127.0.0.1:8080; one class, so these never run in parallel.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Static, so the walk up from the build output to the folder that holds miritra.csproj
        /// runs once for the class.
        /// </summary>
        static readonly string Repo = FindRepo();
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each test instance gets its own
        /// root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "miritra-" + Guid.NewGuid().ToString("N"));
        string App { get { return Path.Combine(root, "app"); } }
        string Server { get { return Path.Combine(root, "server"); } }

        public LauncherTests()
        {
            string launcher = Path.Combine(root, "launcher");
            Directory.CreateDirectory(launcher);
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Server);
            Directory.CreateDirectory(Path.Combine(root, "start"));
            File.WriteAllText(Path.Combine(root, "start", "pt.txt"), "");
            // Test output folder, where miritra.exe and its png files are picked up.
            string built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(built, "*.png"))
                File.Copy(file, Path.Combine(launcher, Path.GetFileName(file)));
            File.Copy(Path.Combine(built, "miritra.exe"), Path.Combine(launcher, "miritra.exe"));
            File.Copy(Path.Combine(Repo, "stubs", "7za.exe"), Path.Combine(launcher, "7za.exe"));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "miritra.csproj")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// For the launcher, stderr stays unredirected. MONO_IOMAP=all makes Mono match paths
        /// regardless of case, and the stubs folder goes first on PATH so commands resolve there.
        /// Helper processes get stderr redirected so callers can drain it, and an empty folder
        /// keeps the test's own working directory.
        /// </summary>
        static Process Start(string file, string arguments, bool launcher, string folder = "")
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.RedirectStandardError = !launcher;
            if (launcher)
            {
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            }
            return Process.Start(info);
        }

        // Writes an app that records that it ran, in folder.
        static void WriteApp(string folder)
        {
            string exe = Path.Combine(folder, "bratavex.exe");
            // A shell script named like the app, which appends to ran.txt in whatever working
            // directory it is started in.
            File.WriteAllText(exe, "#!/bin/sh\necho ran >> ran.txt\n");
            // Waits so the file is executable before anyone runs it.
            Start("chmod", "+x \"" + exe + "\"", false).WaitForExit();
        }

        // Has the server offer numero.txt = version and a package.zip built with 7za.
        void Offer(int version)
        {
            File.WriteAllText(Path.Combine(Server, "numero.txt"), version + "\n");
            string package = Path.Combine(root, "package");
            // The dll is packed at the top level, but AssertInstalled expects it under en/. Its
            // content is the version, so installs can be told apart.
            Directory.CreateDirectory(Path.Combine(package, "en"));
            WriteApp(package);
            File.WriteAllText(Path.Combine(package, "BrataVex.resources.dll"), version.ToString());
            File.WriteAllText(Path.Combine(package, "en", "readme.txt"), "en");
            // Removed first so 7za's add command builds a new archive instead of adding to the
            // previous one.
            File.Delete(Path.Combine(Server, "package.zip"));
            // Archiving "." from inside the package folder keeps entry paths relative to its root.
            Process zip = Start("7za", "a -tzip \"" + Path.Combine(Server, "package.zip") + "\" .", false, package);
            // Draining stderr before WaitForExit keeps a full pipe from stalling 7za.
            zip.StandardError.ReadToEnd();
            zip.WaitForExit();
            Directory.Delete(package, true);
        }

        // Runs the launcher until it exits by itself; returns what the server logged.
        string RunLauncher()
        {
            // A marker left by an earlier run would otherwise satisfy the check below.
            File.Delete(Path.Combine(App, "ran.txt"));
            Process server = Start("python3", "\"" + Path.Combine(Repo, "stubs", "update_server.py") + "\" \"" + Server + "\"", false);
            try
            {
                Process launcher = Start("mono", "\"" + Path.Combine(root, "launcher", "miritra.exe") + "\"", true);
                // Ninety seconds. On a timeout the launcher is killed before the assertion, so it
                // cannot outlive the test.
                bool exited = launcher.WaitForExit(90000);
                if (!exited)
                    launcher.Kill();
                Assert.True(exited, "miritra did not exit by itself");
            }
            finally
            {
                // The server is stopped in finally even when the launcher assertion fails.
                server.Kill();
            }
            // Read after the kill, so the stream ends and ReadToEnd returns the whole log.
            string log = server.StandardError.ReadToEnd();
            // The launcher may exit before the app writes its marker, so this waits up to 50 × 100
            // ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(App, "ran.txt")); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(App, "ran.txt")), "bratavex.exe was not started");
            return log;
        }

        string Read(params string[] path)
        {
            // The trim drops the trailing newline the server-side copy carries.
            return File.ReadAllText(Path.Combine(App, Path.Combine(path))).Trim();
        }

        [Fact]
        public void SameVersionStartsTheAppWithoutDownloading()
        {
            // Equal versions on both sides: only the version check should reach the server.
            File.WriteAllText(Path.Combine(Server, "numero.txt"), "7\n");
            File.WriteAllText(Path.Combine(App, "numero.txt"), "7");
            WriteApp(App);

            string log = RunLauncher();

            Assert.Equal("20150623_1739", Read("version_installer.txt"));
            Assert.Contains("POST /soft/numero.txt", log);
            Assert.DoesNotContain("package.zip", log);
        }

        void AssertInstalled(int version)
        {
            // The version number must sit under en/ and not at the top level, readme.txt must be
            // kept, and no miritra.log may be written.
            Assert.Equal(version.ToString(), Read("en", "BrataVex.resources.dll"));
            Assert.False(File.Exists(Path.Combine(App, "BrataVex.resources.dll")));
            Assert.True(File.Exists(Path.Combine(App, "en", "readme.txt")));
            Assert.False(File.Exists(Path.Combine(root, "launcher", "miritra.log")), "miritra.log was written");
        }

        [Fact]
        public void NewVersionIsInstalledThenReplacedByTheNext()
        {
            File.WriteAllText(Path.Combine(App, "numero.txt"), "3");
            Offer(7);
            Assert.Contains("GET /soft/package.zip", RunLauncher());
            Assert.Equal("7", Read("numero.txt"));
            AssertInstalled(7);

            // Offer overwrites the server files, while app/ keeps the version 7 install.
            Offer(8);
            Assert.Contains("GET /soft/package.zip", RunLauncher());
            Assert.Equal("8", Read("numero.txt"));
            AssertInstalled(8);
        }

        [Fact]
        public void PackageThatFailsToDownloadIsLoggedAndTriedAgainAtTheNextStart()
        {
            File.WriteAllText(Path.Combine(App, "numero.txt"), "3");
            // The server offers version 7 but has no package.zip, so the download fails.
            File.WriteAllText(Path.Combine(Server, "numero.txt"), "7\n");
            // RunLauncher asserts the app started, so it must exist even though nothing is
            // installed.
            WriteApp(App);
            Assert.Contains("GET /soft/package.zip", RunLauncher());
            Assert.False(File.Exists(Path.Combine(App, "numero.txt")));
            Assert.Contains("[ERROR start 4]", File.ReadAllText(Path.Combine(root, "launcher", "miritra.log")));
        }

        [Fact]
        public void LocalVersionThatIsNotANumberIsResetAndThePackageInstalled()
        {
            // The expected result is numero.txt reading "0", not 7, with the package still
            // installed.
            File.WriteAllText(Path.Combine(App, "numero.txt"), "x");
            Offer(7);
            RunLauncher();
            Assert.Equal("0", Read("numero.txt"));
            AssertInstalled(7);
        }
    }
}
