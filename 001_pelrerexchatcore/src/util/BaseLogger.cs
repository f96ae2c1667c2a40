/*
 * Appends formatted text lines to a log file at a settable path, opening the file lazily on the
 * first write and keeping it open until closed or the path changes. Each Log call formats into a
 * memory buffer without the lock, then opens the file if needed and copies the bytes under a
 * shared lock. Subclasses can change the timestamp text and react to opening and closing through
 * the virtual hooks. A file that cannot be opened leaves the stream null, and writes are then
 * dropped.
 */
using System;
using System.IO;

namespace pelrerex.chat.core.util
{
    /// <summary>
    /// Internal such as log class,
    /// supports virtual methods
    /// </summary>
    public class BaseLogger : IDisposable
    {
        #region Private data

        /// <summary>
        /// Guards the stream for open, write, flush and close; only the public constructor creates
        /// it.
        /// </summary>
        private object m_lock;
        private string m_full_path = String.Empty;
        /// <summary>
        /// When set, an existing log is moved to a .bak file, replacing any older one, before the
        /// file is opened.
        /// </summary>
        private bool m_backup_previous = false;
        private FileStream m_file = null;

        #endregion

        public BaseLogger(string full_path, bool backup_previous)
        {
            m_lock = new object();
            m_full_path = full_path;
            m_backup_previous = backup_previous;
        }

        private BaseLogger()
        {
        }

        #region Methods

        public void Dispose()
        {
            _Close();
        }

        /// <summary>
        /// Changes FullPath property, which flushes the file out entirely
        /// so make sure that you close everything out from this
        /// before continuing, if you're doing a method like forced logging
        /// or waiting on a flush
        /// 
        /// this doesnt reopen the "file" stream, you need to call one of the
        /// Log methods or Flush to do that
        /// </summary>
        public string FullPath
        {
            get 
            {
                return m_full_path;
            }
            set
            {
                _Close();
                m_full_path = value;
            }
        }

        /// <summary>
        /// Reads the whole file on a separate stream, so data still buffered in the open log stream
        /// may be missing; any failure returns an empty string.
        /// </summary>
        public string GetSnapshot()
        {
            try
            {
                // Shares writing, since the log itself may hold the file open.
                using (StreamReader reader = new StreamReader(new FileStream(m_full_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
            catch
            {
                return String.Empty;
            }
        }

        public virtual void Log(string str, params Object[] args)
        {
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            _Log(sw, str, args);
            // Formatting happens before the open, so the lock is not held while the text is built;
            // _Write returns quietly if the open failed.
            _Open();
            _Write(sw, ms);
        }

        public virtual void LogTimeStamp(string str, params Object[] args)
        {
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            _LogTimeStamp(sw, str, args);
            _Open();
            _Write(sw, ms);
        }

        public virtual void Flush()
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

        #endregion

        #region Virtual Methods

        protected virtual string GetFormattedDateTime(DateTime dt)
        {
            return dt.ToString();
        }

        protected virtual void OnOpened() { }

        protected virtual void OnClosing() { }

        protected virtual void OnClosed() { }

        #endregion

        #region Private Methods

        private void _Open()
        {
            lock (m_lock)
            {
                // An open stream is reused, and returning here also skips OnOpened, so the hook
                // runs only after a fresh open.
                if (m_file != null)
                    return;
                string dir = Path.GetDirectoryName(m_full_path);
                try
                {
                    // Directory and backup failures are ignored so that opening is still
                    // attempted; a missing old file simply leaves nothing to back up.
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    if (m_backup_previous)
                    {
                        File.Delete(m_full_path + ".bak");
                        File.Move(m_full_path, m_full_path + ".bak");
                    }
                }
                catch(Exception) { }

                try
                {
                    // Append mode keeps existing text, and FileShare.Read lets readers such as
                    // GetSnapshot open the file meanwhile.
                    m_file = new FileStream(m_full_path, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                catch
                {
                    m_file = null;
                }
            }
            if (m_file != null) OnOpened();
        }

        private void _Close()
        {
            // This unlocked check avoids calling OnClosing when nothing is open; it is repeated
            // under the lock because another thread may close first.
            if (m_file == null)
                return;

            OnClosing();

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
            OnClosed();
        }

        private void _Log(StreamWriter writer, string str, params Object[] args)
        {
            writer.WriteLine(str, args);
        }

        private void _LogTimeStamp(StreamWriter writer, string str, params Object[] args)
        {
            string dt = GetFormattedDateTime(DateTime.Now);
            // Produces "[date] text"; the arguments apply to the whole line, so the date text is
            // also read as part of the format.
            writer.WriteLine("[" + dt +
                "] " + str, args);
        }

        private void _Write(StreamWriter writer, MemoryStream stream)
        {
            // Flushing first moves the writer's text into the memory stream; writing just Length
            // bytes leaves out the spare capacity GetBuffer also returns.
            writer.Flush();

            lock (m_lock)
            {
                if (m_file == null)
                    return;

                try
                {
                    m_file.Write(stream.GetBuffer(), 0, (int)stream.Length);
                }
                catch { }
            }
        }

        #endregion
    }
}
