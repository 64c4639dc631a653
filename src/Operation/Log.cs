/*
 * A single shared Log instance builds each entry's directory and file name from the kind, folder
 * and name it is given, then appends one time-stamped line under a lock. WriteReadmeLog writes one
 * line per element of the list. WriteErrorLog writes one line holding the exception's source and
 * text.
 */
using System;
using System.Collections;
using System.IO;

namespace Operation
{
    /// <summary>
    /// Appends time-stamped lines to Log/[folder]/[name]/ beside the assembly, one Readme and one
    /// Error file a day. Called from worker and timer threads at once.
    /// </summary>
    public class Log
    {
        public enum LogType { Standard, High }

        private static readonly Log ins = new Log();
        private static readonly string root = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "Log");
        private readonly object lockLog = new object();

        public static Log GetIns()
        {
            return ins;
        }

        public void WriteReadmeLog(ArrayList info, LogType logType, string folder = "", string name = "")
        {
            foreach (object line in info)
            {
                Write("Readme", logType, folder, name, line.ToString());
            }
        }

        public void WriteErrorLog(Exception ex, LogType logType, string folder = "", string name = "")
        {
            Write("Error", logType, folder, name, ex.Source + " " + ex);
        }

        private void Write(string kind, LogType logType, string folder, string name, string text)
        {
            // A null folder or name counts as empty, so a call that gives neither puts its file
            // straight into Log.
            string dir = Path.Combine(root, folder ?? "", name ?? "");
            DateTime now = DateTime.Now;
            // The lock stops concurrent callers from interleaving the directory creation and the
            // append.
            lock (lockLog)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, string.Format("{0}_{1:yyyyMMdd}.txt", kind, now)),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", now, logType, text, Environment.NewLine));
            }
        }
    }
}
