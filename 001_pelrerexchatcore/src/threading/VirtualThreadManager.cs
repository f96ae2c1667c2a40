/*
 * Runs one dedicated polling thread per manager that, every quiet time, hands work from registered
 * virtual threads to the .NET thread pool. Managers are kept in a static registry by id so other
 * code can find them with GetManager; constructing registers, and Dispose stops the thread, clears
 * the virtual threads and unregisters. Each pass asks every registered virtual thread whether it
 * is busy and, if not, queues the callback it returns. The static methods only adjust the
 * process-wide thread pool limits.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using pelrerex.chat.core.diag;

namespace pelrerex.chat.core.threading
{
    #region Special threading class

    // custom threadpooling

    public sealed class VirtualThreadManager : IDisposable
    {
        private static int DefaultQuietTime = 100;

        /// <summary>
        /// Shared by all managers and guarded by locking the dictionary itself; a manager built
        /// with an id already present takes over that id's entry.
        /// </summary>
        private static Dictionary<int, VirtualThreadManager> m_manager = new Dictionary<int, VirtualThreadManager>();
        private int m_manager_id = -1;

        private bool m_thread_running = false;
        private Thread m_thread = null;
        /// <summary>
        /// Used as a set: each virtual thread is its own key, so registering it again changes
        /// nothing.
        /// </summary>
        private Dictionary<IVirtualThread, IVirtualThread> m_threads = new Dictionary<IVirtualThread, IVirtualThread>();

        private int m_quiet_time = 0;

        public VirtualThreadManager(int manager_id) : this(manager_id, DefaultQuietTime, false)
        {
        }

        public VirtualThreadManager(int manager_id, int quiet_time) : this(manager_id, quiet_time, false)
        {
        }

        public VirtualThreadManager(int manager_id, bool auto_start) : this(manager_id, DefaultQuietTime, auto_start)
        {
        }

        public VirtualThreadManager(int manager_id, int quiet_time, bool auto_start)
        {
            m_manager_id = manager_id;
            m_quiet_time = quiet_time;
            RegisterManager();
            if (auto_start) Start();
        }

        public static VirtualThreadManager GetManager(int manager_id)
        {
            VirtualThreadManager manager;
            lock (m_manager)
            {
                if (!m_manager.TryGetValue(manager_id, out manager))
                    throw new Exception("Manager does not exist");
            }
            return manager;
        }

        public void Dispose()
        {
            Stop();
            Reset();
            UnregisterManager();
        }

        public int QuietTime
        {
            set { m_quiet_time = value; }
            get { return m_quiet_time; }
        }

        public void Start()
        {
            // Calling Start again while running does nothing, so only one polling thread exists
            // per manager.
            if (m_thread_running)
                return;

            m_thread_running = true;
            m_thread = new Thread(ThreadEntryPoint);
            m_thread.Start();
        }

        public void Stop()
        {
            m_thread_running = false;

            // stop this thread
            if (m_thread == null)
                return;

            // Join waits for the loop to see the cleared flag, which can take up to one quiet time
            // plus the pass in progress.
            if (m_thread.IsAlive)
                m_thread.Join();

            m_thread = null;
        }

        public void Register(IVirtualThread thread)
        {
            lock (m_threads)
                m_threads[thread] = thread;
        }

        public void Unregister(IVirtualThread thread)
        {
            lock (m_threads)
                m_threads.Remove(thread);
        }

        public void Reset()
        {
            lock (m_threads)
                m_threads.Clear();
        }

        public static void SetPerProcessorThreadCount(int min_per_processor, int max_per_processor)
        {
            int min_io, max_io;

            int min_worker;
            ThreadPool.GetMinThreads(out min_worker, out min_io);

            int max_worker;
            ThreadPool.GetMaxThreads(out max_worker, out max_io);

            // Example: on 4 processors with 2 and 8 this sets 8 and 32 worker threads; the I/O
            // thread limits are written back unchanged.
            ThreadPool.SetMinThreads(Environment.ProcessorCount * min_per_processor, min_io);
            ThreadPool.SetMaxThreads(Environment.ProcessorCount * max_per_processor, max_io);
        }

        public static void SetThreadCount(int min_threads, int max_threads)
        {
            int min_io, max_io;

            int min_worker;
            ThreadPool.GetMinThreads(out min_worker, out min_io);

            int max_worker;
            ThreadPool.GetMaxThreads(out max_worker, out max_io);

            ThreadPool.SetMinThreads(min_threads, min_io);
            ThreadPool.SetMaxThreads(max_threads, max_io);
        }

        public static void GetThreadCount(out int min_threads, out int max_threads)
        {
            int min_io, max_io;

            ThreadPool.GetMinThreads(out min_threads, out min_io);
            ThreadPool.GetMaxThreads(out max_threads, out max_io);
        }

        private void RegisterManager()
        {
            lock (m_manager)
                m_manager[m_manager_id] = this;
        }

        private void UnregisterManager()
        {
            lock (m_manager)
                m_manager.Remove(m_manager_id);
        }

        private void ThreadEntryPoint()
        {
            PerformanceTracker tracker = new PerformanceTracker("VirtualThreadManager.ThreadEntryPoint", 100L);
            // A do-while runs at least one pass even if Stop was called before the thread got
            // here.
            do
            {
                tracker.Start();
                try
                {
                    foreach (IVirtualThread thread in m_threads.Values)
                    {
                        // Skipping busy threads keeps a virtual thread from getting a new work
                        // item while it reports itself busy.
                        if (thread.IsThreadBusy())
                            continue;

                        // A null callback means no work this pass; otherwise the callback is
                        // queued with this manager as its state argument.
                        WaitCallback wc = thread.GetThreadHandler();
                        if (wc != null)
                            ThreadPool.QueueUserWorkItem(wc, this);
                    }
                }
                catch { }
                finally
                {
                    tracker.Stop();
                }
                // Any exception ends only the current pass; the quiet time is read fresh each
                // time, so a new QuietTime applies at the next sleep.
                Thread.Sleep(m_quiet_time);
            }
            while (m_thread_running);
        }
    }

    #endregion
}
