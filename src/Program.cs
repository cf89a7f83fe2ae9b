/*
 * Runs one configured task as a Windows process and records what happens in two logs. Main takes
 * the task title and an optional password from the command line, reads the task's settings array
 * through ReadData, and loadTaskData copies its entries into static fields. runTask starts the
 * executable from those fields, optionally under other credentials. It sends the process's output
 * and error lines to the logs through the capture handlers and waits up to the configured number
 * of minutes. The child's exit code becomes this program's exit code, while settings that fail to
 * load, a timeout or a start failure give 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Security;
using lib;

namespace WinProcess
{
    class WinProcess
    {
        static String message;
        static String taskType;
        static String taskTitle;

        static FileInfo taskLogFile;
        static DateTime current;

        /// <summary>
        /// Settings entries for the task: loadTaskData reads indices 1 to 6 as executable path,
        /// arguments, working directory, max runtime in minutes, domain and username, and a shorter
        /// array makes it return false.
        /// </summary>
        static String[] par;

        static private String executablePath;
        static private String arguments;
        static private String workingDirectory;
        static private String domain;
        static private String username;
        static private String password;
        /// <summary>
        /// Held in minutes, not milliseconds; runTask scales it when waiting.
        /// </summary>
        static int maxruntime;
        /// <summary>
        /// Starts at 0 and is passed to Environment.Exit; runTask sets it to the child's exit code,
        /// or to 1 on timeout or exception.
        /// </summary>
        static private int exitCode;

        static void Main(string[] args)
        {
            // The task title is required, and with no arguments this indexing throws before
            // anything is logged.
            taskTitle = args[0];
            if (args.Length > 1)
            {
                // An empty password makes runTask start the process under the current account and
                // ignore domain and username.
                password = args[1];
            }
            else
            {
                password = "";
            }
            String taskFilePath = ReadData.getTaskFilepath(taskTitle);
            if(taskFilePath.Length == 0)
            {
                logResponseData("Task settings file not found for : " + taskTitle);
            }
            par = ReadData.getTaskParameters(taskFilePath);
            if(par == null)
            {
                logResponseData("Task settings file could not be read : " + taskTitle);
            }

            

            exitCode = 0;
            current = DateTime.Now;
            taskType = "Windows Process";
            message = lib.Paths.line + current.ToString() + " - " + taskType + " - " + taskTitle;


            // logResponseData writes to this file as well, so it is assigned before the header
            // message is logged.
            taskLogFile = new FileInfo(lib.Paths.TASKLOGS_FOLDER + Path.DirectorySeparatorChar + taskTitle);
            logResponseData(message);

            if (!loadTaskData(par))
            {
                Environment.Exit(1);
            }

            runTask();

            Environment.Exit(exitCode);
        }

        static private bool loadTaskData(String[] par)
        {
            try
            {
                executablePath = par[1];
                // Undoes escaped paths: C\:\\\\dir becomes C:\\dir after the first Replace, then
                // C:\dir; running the double-backslash Replace twice collapses runs of up to four
                // backslashes to one.
                executablePath = executablePath.Replace("\\:\\\\", ":\\");
                executablePath = executablePath.Replace("\\\\", "\\");
                executablePath = executablePath.Replace("\\\\", "\\");
                arguments = par[2];
                workingDirectory = par[3];
                workingDirectory = workingDirectory.Replace("\\:\\\\", ":\\");
                workingDirectory = workingDirectory.Replace("\\\\", "\\");
                workingDirectory = workingDirectory.Replace("\\\\", "\\");
                try
                {
                    // Text that is not a number makes Convert throw, which falls back to 60
                    // minutes; the fallback is only logged, and loading still succeeds.
                    maxruntime = Convert.ToInt32(par[4]);
                }
                catch (Exception)
                {
                    maxruntime = 60;
                    logResponseData("Invalid max runtime set, using max runtime = 60 minutes");
                }
                domain = par[5];
                username = par[6];
            }
            catch (Exception e)
            {
                lib.Log.debug(e);
                logResponseData(e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Every message goes both to the shared output log and to the per-task file.
        /// </summary>
        static private void logResponseData(String str)
        {
            lib.Log.log(lib.Log.outputLogFileInfo, str);
            lib.Log.log(taskLogFile, str);
        }
        static private void runTask()
        {
            try
            {
                Process proc = new Process();
                proc.StartInfo.FileName = executablePath;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.WorkingDirectory = workingDirectory;
                if (password.Length > 0)
                {
                    proc.StartInfo.Domain = domain;
                    proc.StartInfo.UserName = username;
                    // ProcessStartInfo.Password takes a SecureString, so the password is copied in
                    // one character at a time; only domain and username are logged.
                    SecureString ss = new SecureString();
                    foreach (char c in password)
                    {
                      ss.AppendChar(c);
                    }
                    proc.StartInfo.Password = ss;
                    logResponseData("Domain: " + domain);
                    logResponseData("Username: " + username);
                }
                // Redirecting output requires UseShellExecute to be false, and both handlers are
                // attached before reading begins.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.OutputDataReceived += new DataReceivedEventHandler(CaptureOutput);
                proc.ErrorDataReceived += new DataReceivedEventHandler(CaptureError);

                logResponseData("Process: " + executablePath);
                logResponseData("Arguments: " + proc.StartInfo.Arguments);
                logResponseData("Working directory: " + proc.StartInfo.WorkingDirectory);
                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // WaitForExit takes milliseconds, so minutes are scaled by 60000; e.g. 60 minutes
                // gives 3600000. The product is taken in long and capped at int.MaxValue (about
                // 24.8 days); a negative value other than -1 makes WaitForExit throw.
                proc.WaitForExit((int)Math.Min((long)maxruntime * 60 * 1000, int.MaxValue));
                // HasExited is false here only when the wait ran out of time.
                if (proc.HasExited)
                {
                    exitCode = proc.ExitCode;
                }
                else
                {
                    logResponseData("Task still running after max wait time.  Task will be stopped");
                    proc.Kill();
                    exitCode = 1;
                }
                Thread.Sleep(5000);  //sleep for five second to let processs outputs capture output
            }
            catch (Exception e)
            {
                lib.Log.debug(e);
                logResponseData(e.Message);
                exitCode = 1;
            }
        }
        static private void CaptureOutput(object sender, DataReceivedEventArgs e)
        {
            // Data is null once the stream ends, so this check skips that final event; output and
            // error lines go to the same logs with no marker.
            if (e.Data != null)
            {
                logResponseData(e.Data);
            }
        }
        static private void CaptureError(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                logResponseData(e.Data);
            }
        }
    }
}
