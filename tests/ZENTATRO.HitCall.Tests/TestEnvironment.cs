using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// Every test shares the one data folder and database file of the program, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENTATRO.HitCall.Tests
{
    static class TestEnvironment
    {
        /// <summary>
        /// Each call opens a NAudio WaveOut, whose finalizer calls WinMM; off Windows that throws
        /// on the finalizer thread and ends the test run. Holding the finalizer thread from the
        /// start keeps every finalizer from running in the tests; the initializer waits until it holds.
        /// </summary>
        [ModuleInitializer]
        internal static void HoldFinalizers()
        {
            var held = new ManualResetEventSlim();
            LeaveFinalizerHold(held);
            while (!held.IsSet)
            {
                GC.Collect();
                held.Wait(100);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void LeaveFinalizerHold(ManualResetEventSlim held)
        {
            new FinalizerHold(held);
        }

        sealed class FinalizerHold
        {
            readonly ManualResetEventSlim held;

            public FinalizerHold(ManualResetEventSlim held) { this.held = held; }

            ~FinalizerHold()
            {
                held.Set();
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// FolderManager's ACL code throws on Linux when it creates the data folder itself,
        /// so the tests create it first.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HitCall\";
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string RepositoryRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "ZENTATRO.HitCall.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>The build configuration the tests were built in (bin/&lt;Configuration&gt;/net10.0).</summary>
        public static string Configuration
        {
            get { return new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name; }
        }
    }
}
