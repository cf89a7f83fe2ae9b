using System;
using System.IO;

namespace lib
{
    class Log
    {
        public static FileInfo outputLogFileInfo = new FileInfo(Paths.LOGS_FOLDER + Path.DirectorySeparatorChar + "output.log");
        static FileInfo debugLogFileInfo = new FileInfo(Paths.LOGS_FOLDER + Path.DirectorySeparatorChar + "debug.log");
        static readonly Object writeLock = new Object();

        // Appends the text as one line; the stdout and stderr readers call this at the same time,
        // so writes are serialized. A null file is skipped and a failed write never stops the run.
        public static void log(FileInfo file, String text)
        {
            if (file == null)
            {
                return;
            }
            lock (writeLock)
            {
                try
                {
                    Directory.CreateDirectory(file.DirectoryName);
                    File.AppendAllText(file.FullName, text + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void debug(Exception e)
        {
            log(debugLogFileInfo, e.ToString());
        }
    }
}
