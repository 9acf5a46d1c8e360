/*
 * Starts the built UpdateHelper.exe with mono on the test's display, as an application would, with
 * scripts that the tests write standing in for the installers and the parent application. Each
 * script appends its name and arguments to one log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Lanlara.UpdateHelper.Tests
{
    public class UpdateDialogTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public UpdateDialogTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Log
        {
            get { return Path.Combine(dir, "log"); }
        }

        private string[] LogLines()
        {
            // Lines are trimmed because a script run without arguments echoes a trailing space,
            // e.g. "parent " becomes "parent". A missing log means no script ran.
            return File.Exists(Log) ? File.ReadAllLines(Log).Select(l => l.Trim()).ToArray() : new string[0];
        }

        private string Script(string name, int exitCode)
        {
            string path = Path.Combine(dir, name);
            // The script logs its name and arguments to the shared log, then exits with the given
            // code.
            File.WriteAllText(path, string.Format("#!/bin/sh\necho \"{0} $*\" >> \"{1}\"\nexit {2}\n", name, Log, exitCode));
            // The wait ensures the script is executable before the helper can start it.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// Runs the helper with stubs/ first on PATH, calls whileRunning as soon as it started, and
        /// asserts that it exits 0 by itself; returns its standard output.
        /// </summary>
        private static string RunHelper(Action<Process> whileRunning, params string[] args)
        {
            // Walks up from the test's base directory until it reaches a directory that holds a
            // stubs folder.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            // Each argument is quoted so a value with spaces, such as "-q now", reaches the helper
            // as one argument.
            var startInfo = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateHelper.exe") + "\" " +
                string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + startInfo.EnvironmentVariables["PATH"];
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process helper = Process.Start(startInfo))
            {
                // Output is read asynchronously before any waiting, so a full pipe cannot block
                // the helper while the test waits on it.
                var output = helper.StandardOutput.ReadToEndAsync();
                if (whileRunning != null)
                    whileRunning(helper);
                bool exited = helper.WaitForExit(30000);
                // A helper still running after 30 seconds is killed before the assertion, so it
                // does not outlive the test.
                if (!exited)
                    helper.Kill();
                Assert.True(exited, "UpdateHelper did not close by itself");
                Assert.Equal(0, helper.ExitCode);
                return output.Result;
            }
        }

        [Fact]
        public void RunsTheInstallersInOrderThenStartsTheParent()
        {
            // setup1 exits 3 and an empty /path: sits between the installers. The expected log
            // shows that neither stops setup2 or the parent, and that only the installers receive
            // the update arguments.
            RunHelper(null, "/path:" + Script("setup1", 3), "/path:", "/path:" + Script("setup2", 0),
                "/updatecmdargs:-q now", "/parentexecname:" + Script("parent", 0));
            Assert.Equal(new[] { "setup1 -q now", "setup2 -q now", "parent" }, LogLines());
        }

        [Fact]
        public void BadSwitchValuesDoNotStopTheUpdate()
        {
            RunHelper(null, "/pid:zz", "/language:Klingon", "/parentexecname:" + Script("parent", 0));
            Assert.Equal(new[] { "parent" }, LogLines());
        }

        [Fact]
        public void SilentKeepsTheDialogHidden()
        {
            string mapStates = "";
            RunHelper(helper =>
            {
                // Polls every 100 ms for up to about 30 seconds and stops as soon as the helper
                // has exited.
                for (int i = 0; i < 300 && !helper.WaitForExit(100); i++)
                {
                    // Finds the dialog by its English caption and prints its Map State.
                    var xwininfo = new ProcessStartInfo("xwininfo", "-name Updating")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using (Process p = Process.Start(xwininfo))
                    {
                        mapStates += p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                    }
                }
            }, "/silent", "/parentexecname:" + Script("parent", 0));
            // The dialog window must have existed while unmapped and must never have been seen as
            // viewable.
            Assert.Contains("IsUnMapped", mapStates);
            Assert.DoesNotContain("IsViewable", mapStates);
            Assert.Equal(new[] { "parent" }, LogLines());
        }

        [Fact]
        public void ServiceStartsTheParentThroughNet()
        {
            // The parent name contains a space, and the expected output shows it arriving as one
            // name.
            string output = RunHelper(null, "/service", "/parentexecname:My Host");
            Assert.Contains("My Host service was started", output);
        }
    }
}
