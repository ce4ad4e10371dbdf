/*
 * Starts a program from the current directory, writes its process id to scrappier.pid and captures
 * its standard output and error into console.log there, while scrappier.log in the tool's base
 * directory records the launch. The two output handlers append lines to a shared buffer under a
 * lock. The main loop flushes that buffer to console.log once a second until the process exits,
 * then flushes it once more.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace scrappier
{
    internal class Scrappier
    {
        private string _cwd;
        /// <summary>
        /// Guards _output, which the output handlers fill on their own threads while the polling
        /// loop in startScrappier empties it.
        /// </summary>
        private readonly object _outputLock = new object();
        public void startScrappier(ref string[] args)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string currentDirectory = Environment.CurrentDirectory;
            log(baseDirectory, "CWD:  " + currentDirectory + " | Base dir:  " + baseDirectory);
            log(baseDirectory, "Executable to launch:  " + args[0]);
            Process process = new Process();
            process.StartInfo.WorkingDirectory = currentDirectory;
            process.StartInfo.FileName = args[0];
            // Path.Combine returns FileName unchanged when it is rooted, so either an absolute
            // path or one relative to the current directory passes; a bare name found only on the
            // PATH does not.
            if (!File.Exists(Path.Combine(process.StartInfo.WorkingDirectory, process.StartInfo.FileName)))
            {
                log(baseDirectory, "Executable not found, exiting!");
                clearPid(currentDirectory);
                Environment.Exit(1);
            }
            else
            {
                // writePid appends, so the old pid file must be removed first or the new id would
                // follow the old one.
                clearPid(currentDirectory);
                string arguments = "";
                if (args.Length > 1)
                {
                    // Each argument is handed on as it is, so it reaches the program whole; the
                    // log shows them rejoined with single spaces, one that contains a space in
                    // double quotes.
                    for (int index = 1; index < args.Length; ++index)
                    {
                        process.StartInfo.ArgumentList.Add(args[index]);
                        arguments += (args[index].Contains(" ") ? "\"" + args[index] + "\"" : args[index]) + " ";
                    }
                }
                arguments = arguments.Trim();
                if (arguments.Length > 0)
                    log(baseDirectory, "Executable arguments:  " + arguments);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.ErrorDataReceived += P_ErrorDataReceived;
                process.OutputDataReceived += P_OutputDataReceived;
                // Runs before Start so this run's output goes into a new console.log, and an
                // earlier run's file is kept under a random name.
                moveLog(currentDirectory);
                process.Start();
                writePid(currentDirectory, process.Id);
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                Console.WriteLine("Logging console output to " + currentDirectory + " until process exits");
                // Each flush writes and resets the buffer inside one lock, so a line a handler
                // adds cannot fall between the write and the reset.
                while (!process.HasExited)
                {
                    System.Threading.Thread.Sleep(1000);
                    if (_output != "")
                    {
                        lock (_outputLock)
                        {
                            consoleLog(currentDirectory, _output);
                            _output = "";
                        }
                    }
                }
                // With output read asynchronously, this wait also lets the remaining output events
                // finish, so the final flush gets the last lines.
                process.WaitForExit();
                if (_output == "")
                    return;
                consoleLog(currentDirectory, _output);
                _output = "";
            }
        }

        private string _output = "";

        private void P_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream.
            if (e.Data == null)
                return;
            // Output lines lose trailing whitespace, while error lines keep it and get an Error
            // prefix; both end in CRLF.
            lock (_outputLock)
                _output = _output + e.Data.TrimEnd() + "\r\n";
        }

        private void P_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;
            lock (_outputLock)
                _output += "Error:  " + e.Data + "\r\n";
        }

        private void log(string path, string text)
        {
            // AppendText creates the file if needed, and each entry is the local time, two tabs
            // and the text.
            using (TextWriter textWriter = File.AppendText(Path.Combine(path, "scrappier.log")))
                textWriter.WriteLine(DateTime.Now.ToString() + "\t\t" + text);
        }

        private void consoleLog(string path, string text)
        {
            using (TextWriter textWriter = File.AppendText(Path.Combine(path, "console.log")))
                textWriter.Write(text);
        }

        private void moveLog(string path)
        {
            string consoleLogPath = Path.Combine(path, "console.log");
            string renamedLogPath = Path.Combine(path, "console-" + Path.GetRandomFileName() + ".log");
            if (!File.Exists(consoleLogPath))
                return;
            File.Move(consoleLogPath, renamedLogPath);
        }

        private void clearPid(string path)
        {
            string pidPath = Path.Combine(path, "scrappier.pid");
            if (!File.Exists(pidPath))
                return;
            File.Delete(pidPath);
        }

        private void writePid(string path, int pid)
        {
            using (TextWriter textWriter = File.AppendText(Path.Combine(path, "scrappier.pid")))
                textWriter.Write(pid);
        }
    }
}
