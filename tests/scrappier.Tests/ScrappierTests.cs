/*
 * Runs the built scrappier.dll through dotnet as a separate process, each test in its own random
 * temp folder used as the working directory. RunScrappier returns the exit code and captured
 * standard output. Afterwards the tests read the files the tool left in that folder and the shared
 * scrappier.log beside the test binaries.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace scrappier.Tests
{
    // Each test runs the built scrappier.dll as a user would, in a fresh temp folder.
    public class ScrappierTests
    {
        /// <summary>
        /// Every run and every test writes to this one log, so checks must pick out the entries of
        /// a single run.
        /// </summary>
        private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "scrappier.log");

        private static string NewFolder()
        {
            // GetRandomFileName gives a new name on each call, so tests never see each other's
            // console.log or pid file.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static (int code, string output) RunScrappier(string folder, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "scrappier.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                // Reading stdout to the end before WaitForExit keeps the child from blocking on a
                // full pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            (int code, string output) = RunScrappier(NewFolder());
            Assert.Equal(0, code);
            Assert.Contains("Scrappier V1.00", output);
            Assert.Contains("scrappier <exe to run> <arguments>", output);
        }

        [Fact]
        public void RunCapturesOutputAndWritesPidAndLogs()
        {
            string folder = NewFolder();
            // A console.log from an earlier run must end up renamed to exactly one console-*.log
            // with its content intact.
            File.WriteAllText(Path.Combine(folder, "console.log"), "earlier run\r\n");
            string script = Path.Combine(folder, "child.sh");
            // The script sends one line to stderr, which should appear with an "Error:  " prefix.
            // It also echoes its arguments to show that the spaced and quoted arguments arrive
            // unsplit.
            File.WriteAllText(script, "#!/bin/sh\necho out line\necho err line >&2\necho \"1=$1 2=$2 3=$3\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.Equal(0, RunScrappier(folder, "./child.sh", "a", "b c", "say \"hi\"").code);

            string console = File.ReadAllText(Path.Combine(folder, "console.log"));
            Assert.Contains("out line\r\n", console);
            Assert.Contains("Error:  err line\r\n", console);
            Assert.Contains("1=a 2=b c 3=say \"hi\"\r\n", console);
            string renamed = Assert.Single(Directory.GetFiles(folder, "console-*.log"));
            Assert.Equal("earlier run\r\n", File.ReadAllText(renamed));
            Assert.True(int.TryParse(File.ReadAllText(Path.Combine(folder, "scrappier.pid")), out _));
            string log = File.ReadAllText(LogPath);
            // Starting at the last CWD entry for this folder limits the checks to this run's log
            // lines.
            string thisRun = log.Substring(log.LastIndexOf("CWD:  " + folder + " "));
            Assert.Contains("Executable to launch:  ./child.sh", thisRun);
            Assert.Contains("Executable arguments:  a \"b c\"", thisRun);
        }

        [Fact]
        public void MissingProgramExitsWithOneAndClearsPid()
        {
            string folder = NewFolder();
            // A stale pid file must be removed even when the launch fails.
            File.WriteAllText(Path.Combine(folder, "scrappier.pid"), "12345");

            Assert.Equal(1, RunScrappier(folder, "./missing.sh").code);

            Assert.False(File.Exists(Path.Combine(folder, "scrappier.pid")));
            Assert.EndsWith("Executable not found, exiting!", File.ReadAllText(LogPath).TrimEnd());
        }
    }
}
