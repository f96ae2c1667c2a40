using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO;

namespace pelrerex.chat.core.util
{
    public class Logger
    {
        #region Private data

        /// <summary>
        /// Created by the private constructor, which runs through the static field initialiser
        /// before any static method can take the lock.
        /// </summary>
        private static object m_lock;
        private static string WorkingPath;
        private static string LogFileName;
        private static string FullPath;
        private static FileStream m_file;
        /// <summary>
        /// Building this instance rotates the old log and writes the start header.
        /// </summary>
        private static Logger m_me = new Logger();
        private static bool m_auto_close = false;

        #endregion

        #region Static Methods

        /// <summary>
        /// When enabled, the file is closed after every entry, so each write reopens it in append
        /// mode.
        /// </summary>
        public static bool IsAutoCloseEnabled
        {
            get { return m_auto_close; }
            set { m_auto_close = value; }
        }

        /// <summary>
        /// Returns an empty string when the file cannot be read.
        /// </summary>
        public static string GetLogSnapshot()
        {
            // Entries still buffered by an open log file are written out first.
            LogFlush();
            try
            {
                // Shares writing, since the log itself may hold the file open.
                using (StreamReader reader = new StreamReader(new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
            catch
            {
                return String.Empty;
            }
        }

        public static void LogStart()
        {
            // no operation, this will call the static constructor
            // which is required for all logging
            Log("");
        }

        public static void LogExit()
        {
            LogTimeStamp("*** STANDARD EXIT - END OF FILE ***");
            _Close();
        }

        /// <summary>
        /// Formats into memory first, so the file lock is held only to open the file, copy the
        /// bytes and, with auto-close, close it again.
        /// </summary>
        public static void Log(string str, params Object[] args)
        {
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            _Log(sw, str, args);
            lock (m_lock)
            {
                _Open();
                _Write(sw, ms);
                if (m_auto_close) _Close();
            }
        }

        public static void LogTimeStamp(string str, params Object[] args)
        {
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            _LogTimeStamp(sw, str, args);
            lock (m_lock)
            {
                _Open();
                _Write(sw, ms);
                if (m_auto_close) _Close();
            }
        }

        public static void LogFlush()
        {
            lock (m_lock)
            {
                if (m_file == null)
                    return;

                try
                {
                    m_file.Flush();
                }
                catch { }
            }
        }

        /// <summary>
        /// This method shows the exception specified
        /// </summary>
        /// <param name="exception">Exception to show</param>
        public static void ReleaseException(Exception exception)
        {
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            SocketException socket_exception = exception as SocketException;
            if (socket_exception == null)
                _LogTimeStamp(sw, "RELEASE EXCEPTION");
            else
                _LogTimeStamp(sw, "RELEASE SOCKET EXCEPTION CODE " + socket_exception.SocketErrorCode);
            if (exception.Message != null)
            {
                _Log(sw, "*** Message");
                // Passed as an argument, so braces in the message are not read as a format.
                _Log(sw, "  {0}", exception.Message);
            }
            if (exception.Source != null)
            {
                _Log(sw, "*** Source");
                _Log(sw, "  " + exception.Source);
            }
            if (exception.StackTrace != null)
            {
                _Log(sw, "*** Trace");
                _Log(sw, "  " + exception.StackTrace);
            }
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner.StackTrace != null)
                {
                    _Log(sw, "*** INNER: " + inner.StackTrace);
                }
            }
            lock (m_lock)
            {
                _Open();
                _Write(sw, ms);
                if (m_auto_close) _Close();
            }
        }

        /// <summary>
        /// Writes the exception to the log in debug builds only.
        /// </summary>
        public static void DebugException(Exception exception)
        {
#if DEBUG
            ReleaseException(exception);
#endif
        }

        #endregion

        #region Private Constructor

        private Logger()
        {
            m_lock = new object();
            // The log goes in a "log" folder under the application folder, named after the
            // process.
            WorkingPath = Path.Combine(Application.StartupPath, "log");
            LogFileName = Process.GetCurrentProcess().ProcessName + ".log";
            FullPath = Path.Combine(WorkingPath, LogFileName);

            // keep only two logs: the new and the old
            try
            {
                Directory.CreateDirectory(WorkingPath);
                File.Delete(FullPath + ".bak");
                File.Move(FullPath, FullPath + ".bak");
            }
            catch (Exception) { }

            // run new
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            _LogTimeStamp(sw, "START");
            _Log(sw, "*** Dependencies:");
            Process current = Process.GetCurrentProcess();
            // Lists every loaded module with its file version at start-up.
            foreach (ProcessModule module in current.Modules)
                _Log(sw, "  " + module.ModuleName + "=" + module.FileVersionInfo.FileVersion);
            _Log(sw, "***************************************************");
            _Open();
            _Write(sw, ms);
            _Close();
        }

        #endregion

        #region Base Methods

        /// <summary>
        /// Leaves the stream null when the file cannot be opened, and every later write is then
        /// silently dropped.
        /// </summary>
        public static void _Open()
        {
            lock (m_lock)
            {
                if (m_file != null)
                    return;

                try
                {
                    m_file = new FileStream(FullPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                catch
                {
                    m_file = null;
                }
            }
        }

        public static void _Close()
        {
            lock (m_lock)
            {
                if (m_file == null)
                    return;

                try
                {
                    m_file.Close();
                    m_file.Dispose();
                }
                catch { }
                finally
                {
                    m_file = null;
                }
            }
        }

        public static void _Log(StreamWriter writer, string str, params Object[] args)
        {
            writer.WriteLine(str, args);
        }

        /// <summary>
        /// The format arguments apply to the whole bracketed line, so the date text itself can
        /// carry braces into the format string.
        /// </summary>
        public static void _LogTimeStamp(StreamWriter writer, string str, params Object[] args)
        {
            string dt = DateTime.Now.ToString();
            writer.WriteLine("[" + dt + 
                ": " + str + "]", args);
        }

        /// <summary>
        /// The writer must be flushed before the buffer is read, or the last text stays in the
        /// writer. Only Length bytes are written, because GetBuffer can return unused capacity
        /// beyond them.
        /// </summary>
        public static void _Write(StreamWriter writer, MemoryStream stream)
        {
            writer.Flush();

            lock (m_lock)
            {
                if (m_file == null)
                    return;

                try
                {
                    m_file.Write(stream.GetBuffer(), 0, (Int32)stream.Length);
                }
                catch { }
            }
        }


        #endregion

    }
}
