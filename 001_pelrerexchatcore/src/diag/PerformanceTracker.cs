using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using pelrerex.chat.core.util;

namespace pelrerex.chat.core.diag
{
    /// <summary>
    /// Times a named code section and reports runs that meet or exceed a timeout. Instances with
    /// the same name share one TrackerItem, so their elapsed times add up in a single total.
    /// </summary>
    public class PerformanceTracker
    {
        private string m_name;
        private TrackerItem m_tracker;

        #region Constructor
        public PerformanceTracker(string monitor_name) : this(monitor_name, -1, false)
        {

        }

        public PerformanceTracker(string tracker_name, long ms_timeout) : this(tracker_name,ms_timeout,false)
        {
        }

        public PerformanceTracker(string tracker_name, long ms_timeout, bool generate_unique_id)
        {
            if (generate_unique_id)
            {
                // Generate another unique name 
                Random rnd = new Random(GetHashCode());
                // The random generator is seeded from GetHashCode, so the suffix depends on the
                // object hash and two trackers can still end up with the same name; they would
                // then share a TrackerItem.
                m_name = tracker_name + "_" + rnd.Next(0,9999999);
            }
            else
            {
                m_name = tracker_name;
            }

            m_timeout = ms_timeout;

            // When we create an instance of the tracker we also add it to our
            // static list of performance trackers. This is so that we can print
            // out a list of all the running trackers at any time from any thread.
            lock (m_items)
            {
                // Reuses an existing item with this name, so the accumulated time survives after
                // this tracker instance is gone.
                if (!m_items.TryGetValue(m_name,out m_tracker))
                {
                    m_tracker = new TrackerItem(m_name);
                    m_items[m_name] = m_tracker;
                }
            }
        }
        #endregion

        #region Static Properties
        public static long DefaultMSTimeout
        {
            get { return PerformanceTracker.m_default_timeout; }
            set { PerformanceTracker.m_default_timeout = value; }
        }

        public static TrackerOutput DefaultOutput
        {
            get { return PerformanceTracker.m_default_output; }
            set { PerformanceTracker.m_default_output = value; }
        }
        #endregion

        #region Static Member
        private static Dictionary<string, TrackerItem> m_items = new Dictionary<string,TrackerItem>();
        private static long m_default_timeout = 100;
        private static TrackerOutput m_default_output = TrackerOutput.Console;

        /// <summary>
        /// Copies the items while holding the lock so callers can enumerate them without blocking
        /// constructors on other threads. The items themselves are still live and keep accumulating
        /// time.
        /// </summary>
        public static List<TrackerItem> GetTrackerItemSnapshot()
        {
            List<TrackerItem> ret = new List<PerformanceTracker.TrackerItem>();

            lock (m_items)
            {
                foreach (TrackerItem item in m_items.Values)
                {
                    ret.Add(item);
                }
            }

            return ret;
        }
        #endregion

        #region Public Tracker Interface
        public class TrackerItem
        {
            public string m_name;
            public  long m_elapsed_time;

            public TrackerItem(string tracker_name)
            {
                m_name = tracker_name;
                m_elapsed_time = 0;
            }
        }

        public enum TrackerOutput { None, Console, Log };
        #endregion
        
        #region Tracker Member

        private Stopwatch m_watch = new Stopwatch();
        private long m_timeout = -1;

        public long ElapsedMilliseconds
        {
            // Interlocked.Read gives an untorn 64-bit read even on 32-bit processes, because other
            // trackers with the same name may be adding to this value at the same time.
            get { return Interlocked.Read(ref m_tracker.m_elapsed_time); }
        }

        public void Start()
        {
            // Reset before Start means the watch measures only this run. The running total is kept
            // in the shared item, not in the watch.
            this.m_watch.Reset();
            this.m_watch.Start();
        }

        /// A timer can be restarted several times and will always accumulate elapsed
        /// time in our tracker object
        public long Stop()
        {
            this.m_watch.Stop();

            // Sum the total time the executed code took
            Interlocked.Add(ref m_tracker.m_elapsed_time, m_watch.ElapsedMilliseconds);

            // A timeout of zero or less, including the -1 from the one-argument constructor, falls
            // back to the static default, which starts at 100 ms.
            long timeout = m_timeout <=0 ? PerformanceTracker.m_default_timeout : m_timeout;

            // Check if this timer should output an alert according to the defined defines
            if (m_watch.ElapsedMilliseconds >= timeout)
            {
                TrackerOutput output = PerformanceTracker.m_default_output;

                // Console writes the report to the console, Log to the log; None writes nothing.
                string report = String.Format("[PT->{0}] took {1}ms ({2}ms accumulated)", m_name, m_watch.ElapsedMilliseconds, Interlocked.Read(ref m_tracker.m_elapsed_time));
                switch (output)
                {
                    case TrackerOutput.Console:
                        Console.WriteLine(report);
                        break;
                    case TrackerOutput.Log:
                        Logger.LogTimeStamp(report);
                        break;
                }
            }

            return m_watch.ElapsedMilliseconds;
        }
        #endregion
    }
}
