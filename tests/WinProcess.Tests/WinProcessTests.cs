/*
 * Runs the built WinProcess.exe end to end as a child process and checks its exit code and what it
 * writes to logs/output.log, tasklogs/<title> and logs/debug.log. writeTask lays out the settings
 * file one value a line, and run starts mono with the temporary home as the current folder, so the
 * program's relative tasks, tasklogs and logs folders all land inside that home. xUnit creates a
 * new instance for each test, so each test gets a fresh home, and Dispose deletes it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WinProcess.Tests
{
    // Each test is a scheduler home of its own: it writes tasks/<title>, runs WinProcess.exe under
    // mono there, and reads the exit code and the logs.
    public class WinProcessTests : IDisposable
    {
        /// <summary>
        /// A new, uniquely named folder for each test instance, so tests never share settings or
        /// logs.
        /// </summary>
        readonly String home = Directory.CreateTempSubdirectory("winprocess").FullName;

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        void writeSettings(String title, params String[] values)
        {
            Directory.CreateDirectory(Path.Combine(home, "tasks"));
            File.WriteAllLines(Path.Combine(home, "tasks", title), values);
        }

        void writeTask(String title, String executable, String arguments, String maxruntime)
        {
            // Seven values in the order the program reads them: kind, executable, arguments,
            // working directory, max runtime, domain and username.
            writeSettings(title, "Windows Process", executable, arguments, home, maxruntime, "WORKGROUP", "backup");
        }

        int run(params String[] args)
        {
            // bin/<configuration>/net10.0 of the tests, to src/bin/<configuration>/net48
            DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory);
            // From bin/<configuration>/net10.0 of the test project, five parents reach the
            // repository root: configuration, bin, WinProcess.Tests, tests and then the root.
            String root = output.Parent.Parent.Parent.Parent.Parent.FullName;
            ProcessStartInfo start = new ProcessStartInfo("mono") { WorkingDirectory = home };
            start.ArgumentList.Add(Path.Combine(root, "src", "bin", output.Parent.Name, "net48", "WinProcess.exe"));
            foreach (String arg in args)
            {
                // ArgumentList hands over each value as it stands, so arguments with spaces need
                // no quoting here.
                start.ArgumentList.Add(arg);
            }
            using (Process proc = Process.Start(start))
            {
                // Has no timeout of its own; the sleep 30 case relies on the program's max runtime
                // to end.
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        String read(String file)
        {
            return File.ReadAllText(Path.Combine(home, file));
        }

        [Fact]
        public void RunsTheProgramAndLogsItsOutput()
        {
            // Exit code 3 shows the child's code is passed back, and both the stdout and stderr
            // lines are expected in each log.
            writeTask("nightly", "/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", "1");

            Assert.Equal(3, run("nightly"));
            foreach (String log in new[] { read("logs/output.log"), read("tasklogs/nightly") })
            {
                Assert.Contains(" - Windows Process - nightly" + Environment.NewLine + "Process: /bin/sh", log);
                Assert.Contains("Arguments: -c \"echo out; echo err >&2; exit 3\"", log);
                Assert.Contains("Working directory: " + home, log);
                Assert.Contains(Environment.NewLine + "out" + Environment.NewLine, log);
                Assert.Contains(Environment.NewLine + "err" + Environment.NewLine, log);
            }
        }

        [Theory]
        [InlineData("/bin/sleep", "30", "0", 1, "Task still running after max wait time.  Task will be stopped")]
        [InlineData("/bin/sh", "-c \"exit 5\"", "abc", 5, "Invalid max runtime set, using max runtime = 60 minutes")]
        [InlineData("/bin/sh", "-c \"sleep 1; echo done; exit 4\"", "40000", 4, "done")]
        public void MaxRuntime(String executable, String arguments, String maxruntime, int exitCode, String logged)
        {
            writeTask("limited", executable, arguments, maxruntime);

            Assert.Equal(exitCode, run("limited"));
            Assert.Contains(logged + Environment.NewLine, read("tasklogs/limited"));
        }

        [Fact]
        public void PasswordLogsTheAccountAndRuns()
        {
            writeTask("account", "/bin/sh", "-c \"echo ran\"", "1");

            // A second argument is taken as the password, and the run then logs the domain and
            // username.
            Assert.Equal(0, run("account", "secret"));
            String log = read("tasklogs/account");
            Assert.Contains("Domain: WORKGROUP", log);
            Assert.Contains("Username: backup", log);
            Assert.Contains(Environment.NewLine + "ran" + Environment.NewLine, log);
        }

        [Fact]
        public void FailuresEndWithExitCodeOne()
        {
            Assert.Equal(1, run("missing"));
            Assert.Contains("Task settings file not found for : missing", read("logs/output.log"));

            // Only five values, so reading the sixth throws IndexOutOfRangeException, which goes
            // to debug.log and ends with exit code 1.
            writeSettings("short", "Windows Process", "/bin/true", "", home);
            Assert.Equal(1, run("short"));
            Assert.Contains("IndexOutOfRangeException", read("logs/debug.log"));

            // The executable is written escaped, and the log shows it unescaped as
            // C:\Tools\backup.exe, which cannot start.
            writeTask("escaped", @"C\:\\\\Tools\\\\backup.exe", "", "1");
            Assert.Equal(1, run("escaped"));
            String[] lines = read("tasklogs/escaped").TrimEnd().Split(Environment.NewLine);
            Assert.Contains(@"Process: C:\Tools\backup.exe", lines);
            // The task log's last line must match the Win32Exception message that debug.log
            // records.
            Assert.Contains("Win32Exception (0x80004005): " + lines[lines.Length - 1], read("logs/debug.log"));
        }
    }
}
