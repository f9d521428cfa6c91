/*
 * Appends timestamped text lines and error reports to a log file in a chosen folder. SetPath runs
 * first and sets the shared static path that the one-argument WriteLine, and so every WriteError
 * overload, appends to. Each line opens the file in append mode, writes one "[HH:mm:ss] text" line
 * and closes it again, under the csLog lock. Exception reports are built by logerror from several
 * such lines under a second lock.
 */
using System;

namespace eswrapper
{
    public class Logger
    {
        /// <summary>
        /// Lock object for logerror, so that two exception reports do not interleave their blocks
        /// of lines.
        /// </summary>
        private static string synch = "synch";
        private static string _filePath = null;

        private static string lofFileName = "eswlog.log";
        /// <summary>
        /// Size limit in bytes checked by SetPath: 200 * 1024 * 1024 = 209715200, so a log file
        /// larger than 200 MiB is deleted and started afresh.
        /// </summary>
        private static int logSize = 209715200;

        /// <summary>
        /// On any exception, such as a bad path, the exception is only traced and _filePath keeps
        /// its previous value.
        /// </summary>
        public static void SetPath(string path)
        {
            try
            {
                string p = System.IO.Path.Combine(path, lofFileName);
                System.IO.FileInfo inf = new System.IO.FileInfo(p);
                //if file exists and more than allowed size, delete it...
                if (inf.Exists && inf.Length > logSize)
                {
                    System.IO.File.Delete(p);
                }

                _filePath = p;
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }

        }

        /// <summary>
        /// Guards each open, write and close of the file. Monitor locks are reentrant, so the
        /// WriteError overloads can hold the lock across their several WriteLine calls and keep
        /// their block together.
        /// </summary>
        private static object csLog = new object();
        public static void WriteError(System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(ex);
            // Passes an empty session id, so logerror skips the session line.
            logerror(ex, _filePath, "");
        }

        public static void WriteError(ExchangeWebServices.ItemType item, string msg)
        {
            lock (csLog)
            {
                WriteLine("---------------------------------[ERROR]------------------------------------------------------");
                WriteLine("Item Name: " + item.Subject);
                WriteLine("Creation Time: " + item.DateTimeCreated.ToString());
                WriteLine("Message: " + msg);
                WriteLine("----------------------------------------------------------------------------------------------");
            }
        }

        public static void WriteError(ExchangeWebServices.FolderType item, string msg)
        {
            lock (csLog)
            {
                WriteLine("Folder Name: " + item.DisplayName);
                WriteLine(msg);
            }
        }

        /// <summary>
        /// Writes to the given file instead of _filePath, with the same lock and line format.
        /// </summary>
        public static void WriteLine(string str, string filepath)
        {
            System.IO.StreamWriter m_log;
            lock (csLog)
            {
                m_log = new System.IO.StreamWriter(filepath, true);
                WriteLine(m_log, str);
            }
        }

        public static void WriteLine(string str)
        {
            System.IO.StreamWriter m_log;
            lock (csLog)
            {
                m_log = new System.IO.StreamWriter(_filePath, true);
                WriteLine(m_log, str);
            }
        }

        /// <summary>
        /// Writes a framed block: the current date and time, the session id when it is non-empty,
        /// then the exception's type, source, message, target site and full ToString text. Any
        /// exception while writing is swallowed, leaving the block partly written.
        /// </summary>
        private static void logerror(System.Exception ex, string file_path, string sess_id)
        {
            lock (synch)
            {
                try
                {
                    WriteLine("---------------------------------[ERROR INFO]-------------------------------------------------");
                    WriteLine(DateTime.Now.ToString());
                    if (sess_id.Length > 0)
                    {
                        WriteLine("Session id: " + sess_id);
                    }

                    string info;
                    info = "Exception Type: " + ex.GetType().ToString();
                    WriteLine(info);

                    info = "Source: " + ex.Source.ToString();
                    WriteLine(info);

                    info = "Message: " + ex.Message;
                    WriteLine(info);

                    info = "Target Site: " + ex.TargetSite;
                    WriteLine(info);
                    WriteLine(ex.ToString());

                    WriteLine("----------------------------------------------------------------------------------------------");
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Stamps the line with the 24-hour time, for example "[14:05:09] Message: x". The finally
        /// block flushes and closes the writer even when the write throws, so the writer passed in
        /// cannot be used again.
        /// </summary>
        private static void WriteLine(System.IO.StreamWriter m_log, string str)
        {
            try
            {
                m_log.WriteLine(string.Format("[{0}] {1}", DateTime.Now.ToString("HH:mm:ss"), str));
            }
            catch (System.Exception)
            {
            }
            finally
            {
                m_log.Flush();
                m_log.Close();
            }
        }
    }
}
