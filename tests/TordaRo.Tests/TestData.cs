/*
 * Gives each caller its own temporary data folder through XDG_DATA_HOME, and lets only one caller
 * at a time hold it through a monitor, because environment variables are shared by the whole
 * process. Disposing the returned object restores the old value, deletes the folder and releases
 * the monitor. The monitor belongs to the thread that called UseDataFolder, so Dispose must run on
 * that same thread.
 */
using System;
using System.IO;

namespace TordaRo.Tests
{
    /// <summary>Points the program's data folder (LocalApplicationData → XDG_DATA_HOME under Mono) at a fresh temporary folder.</summary>
    internal static class TestData
    {
        private static readonly object Gate = new object();

        public static IDisposable UseDataFolder()
        {
            // The lock is taken before the variable is read, so the value restored later is the
            // one from before any other test changed it.
            System.Threading.Monitor.Enter(Gate);
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string dir = Path.Combine(Path.GetTempPath(), "tordaro-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            return new Restore(() =>
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
                // Only IOException is swallowed, so a folder that is still in use does not fail
                // the test.
                try { Directory.Delete(dir, true); } catch (IOException) { }
                System.Threading.Monitor.Exit(Gate);
            });
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;
            public Restore(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }
    }
}
