using System;

namespace lib
{
    // Folders of the scheduler's home, relative to the folder the program is started from.
    class Paths
    {
        public static String line = Environment.NewLine;
        public static String TASKS_FOLDER = "tasks";
        public static String TASKLOGS_FOLDER = "tasklogs";
        public static String LOGS_FOLDER = "logs";
    }
}
