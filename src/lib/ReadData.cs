using System;
using System.IO;

namespace lib
{
    class ReadData
    {
        // The task's settings file, or "" where there is none.
        public static String getTaskFilepath(String taskTitle)
        {
            String path = Paths.TASKS_FOLDER + Path.DirectorySeparatorChar + taskTitle;
            return File.Exists(path) ? path : "";
        }

        // One value a line, as written; null where the file can't be read.
        public static String[] getTaskParameters(String path)
        {
            try
            {
                return File.ReadAllLines(path);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
