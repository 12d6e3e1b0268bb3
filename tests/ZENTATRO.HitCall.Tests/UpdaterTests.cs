/*
 * Runs the built updater through dotnet against a temporary folder holding two shell scripts: the
 * app script touches a marker file and the installer script writes its arguments to a file. Each
 * test gives the updater a process id, then uses those files to check whether the updater ended
 * that process, ran the installer with /S, deleted it and started the app again. xUnit makes a new
 * instance for each test, so every test gets its own folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZENTATRO.HitCall.Tests
{
    public class UpdaterTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"))).FullName;
        string App => Path.Combine(dir, "app.sh");
        string Installer => Path.Combine(dir, "installer.sh");

        public UpdaterTests()
        {
            WriteScript(App, "touch \"" + Path.Combine(dir, "app-started") + "\"");
            WriteScript(Installer, "echo \"$@\" > \"" + Path.Combine(dir, "installer-args") + "\"");
        }

        static void WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // The scripts need the execute bit so the updater can start them directly;
            // SetUnixFileMode works only on Unix.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        void RunUpdater(int processId)
        {
            // The updater must already be built in the same configuration as the tests.
            var updater = Path.Combine(TestEnvironment.RepositoryRoot, "ZENTATRO.HitCall.Updater", "bin",
                TestEnvironment.Configuration, "net10.0", "ZENTATRO.HitCall.Updater.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true };
            foreach (var arg in new[] { updater, processId.ToString(), App, Installer })
                start.ArgumentList.Add(arg);
            // stdin stays open: the updater waits on Console.ReadLine until it ends itself
            using (var process = Process.Start(start))
            {
                // A 30 s limit keeps an updater that never exits from hanging the test.
                Assert.True(process.WaitForExit(30000), "the updater did not end itself");
            }
            // The app may start after the updater exits, so this polls for up to 10 s for the
            // marker file; it never fails by itself and leaves the checks to the tests.
            var started = DateTime.Now;
            while (!File.Exists(Path.Combine(dir, "app-started")) && DateTime.Now - started < TimeSpan.FromSeconds(10))
                System.Threading.Thread.Sleep(50);
        }

        [Fact]
        public void EndsTheAppRunsTheInstallerSilentlyAndStartsTheAppAgain()
        {
            // A sleeping process gives the updater a live process id to end.
            using (var running = Process.Start("sleep", "60"))
            {
                RunUpdater(running.Id);

                Assert.True(running.WaitForExit(5000));
                Assert.Equal("/S", File.ReadAllText(Path.Combine(dir, "installer-args")).Trim());
                // The installer is expected to be deleted once it has run.
                Assert.False(File.Exists(Installer));
                Assert.True(File.Exists(Path.Combine(dir, "app-started")));
            }
        }

        [Fact]
        public void AnInstallerThatCannotStartStillStartsTheAppAgain()
        {
            // With the script gone, the installer cannot be started.
            File.Delete(Installer);
            using (var running = Process.Start("sleep", "60"))
            {
                RunUpdater(running.Id);

                Assert.True(running.WaitForExit(5000));
                Assert.True(File.Exists(Path.Combine(dir, "app-started")));
            }
        }

        [Fact]
        public void AProcessIdThatNoLongerExistsDeletesTheInstallerAndStartsTheApp()
        {
            int gone;
            // "true" exits at once, so after WaitForExit its id refers to a process that has
            // ended.
            using (var ended = Process.Start("true"))
            {
                ended.WaitForExit();
                gone = ended.Id;
            }

            RunUpdater(gone);

            // No arguments file means the installer was never run.
            Assert.False(File.Exists(Path.Combine(dir, "installer-args")));
            Assert.False(File.Exists(Installer));
            Assert.True(File.Exists(Path.Combine(dir, "app-started")));
        }

        public void Dispose()
        {
            // Deletes the folder recursively, together with the scripts and marker files.
            Directory.Delete(dir, true);
        }
    }
}
