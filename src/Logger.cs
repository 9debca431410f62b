/*
 * Appends timestamped text entries to a per-day log file on disk and swallows every failure. One
 * lazily created Logger instance is reached through getInstance. Each LogMessage call resolves the
 * file name, opens the file in append mode, writes one entry followed by a dashed separator line,
 * and closes it.
 */
using System;
using System.IO;

namespace PosInterface
{
    internal class Logger
    {
        private static Logger instance = null;

        private Logger()
        {
        }

        public static Logger getInstance()
        {
            if (instance == null)
                instance = new Logger();

            return instance;
        }

        /// <summary>
        /// Appends bin\ErrorLog to the given root with no separator, so the root must end in a
        /// backslash. C:\ gives the folder C:\bin\ErrorLog, and the file name is ErrorLog_ plus the
        /// yyMMdd date plus .txt, so each day gets a new file. Any directory or path error returns
        /// an empty name.
        /// </summary>
        private string GetLogFileName(string FullPath)
        {
            string fName = "";
            try
            {
                string dirName = FullPath + "bin\\ErrorLog";
                if (!Directory.Exists(dirName))
                    Directory.CreateDirectory(dirName);
                fName = dirName + @"\ErrorLog_" + DateTime.Now.ToString("yyMMdd") + ".txt";
            }
            catch (Exception ex)
            {
                fName = "";
            }
            return fName;
        }

        public void LogMessage(string message)
        {
            string path = @"C:\";
            try
            {
                string filename = GetLogFileName(path);

                // An empty name means the folder could not be prepared, so nothing is written.
                if (!string.IsNullOrEmpty(filename))
                {
                    using (StreamWriter w = new StreamWriter(filename, true))
                    {
                        w.WriteLine(DateTime.Now.ToString() + "   " + message);
                        w.WriteLine("------------------------------------------------------------------------");
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {

            }
        }



        public void LogMessage(Exception EX, string message)
        {
            
            string path = @"C:\";
            try
            {
                string filename = GetLogFileName(path);

                if (!string.IsNullOrEmpty(filename))
                {
                    string outStr;
                    // Only the first inner exception's message is included. A null EX throws here,
                    // and the catch drops the entry.
                    if (EX.InnerException != null)
                        outStr = "User:" + message + "- EX Message : " + EX.Message + "-StackTrace :" + EX.StackTrace + "-InnerExep:" + EX.InnerException.Message;
                    else
                        outStr = "User:" + message + "- EX Message : " + EX.Message + "-StackTrace :" + EX.StackTrace;

                    using (StreamWriter w = new StreamWriter(filename, true))
                    {
                        w.WriteLine(DateTime.Now.ToString() + "   " + outStr);
                        w.WriteLine("------------------------------------------------------------------------");
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
