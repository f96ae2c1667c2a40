/*
 * Collects Control and delegate pairs from any thread and, on one background thread, posts them in
 * batches to each control's own UI thread with BeginInvoke. Queue adds to a locking queue; every
 * delay interval the worker wakes, takes as many entries as were queued at that moment, and
 * invokes them in order. Reset drops pending entries, and Dispose ends the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using pelrerex.chat.core.data;
using pelrerex.chat.core.diag;
using pelrerex.chat.core.util;

namespace pelrerex.chat.core.ui
{
    /// <summary>
    /// Class that handles invokations
    /// since invokations must occur from the
    /// same thread as where the call is required
    /// </summary>
    public class DelayedInvokationThread : IDisposable
    {
        /// <summary>
        /// Built and started when the class is first used, so merely touching the class starts a
        /// background thread, which does not keep the process alive.
        /// </summary>
        public static DelayedInvokationThread Instance = new DelayedInvokationThread();

        private LockingQueue<InvokationObject> m_invokation_queue = new LockingQueue<InvokationObject>();
        private ThreadStart m_thread_start;
        private Thread m_thread;
        private bool m_is_disposing = false;
        /// <summary>
        /// The pause between batches in milliseconds, about three batches per second by default; a
        /// change takes effect at the next sleep.
        /// </summary>
        private int m_ms_delay_between_invokations = 333;

        public DelayedInvokationThread()
        {
            m_thread_start = new ThreadStart(EntryPoint);
            m_thread = new Thread(m_thread_start);
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        public void Dispose()
        {
            m_is_disposing = true;
            // The flag alone would stop the loop only after the next sleep; aborting breaks out of
            // the sleep at once.
            m_thread.Abort();
        }

        public int DelayBetweenInvokationsInMilliseconds
        {
            set { m_ms_delay_between_invokations = value; }
            get { return m_ms_delay_between_invokations; }
        }

        public void Reset()
        {
            m_invokation_queue.Clear();
        }

        public void Queue(Control ctrl, Delegate call)
        {
            m_invokation_queue.Enqueue(new InvokationObject(ctrl, call, null));
        }

        public void Queue(Control ctrl, Delegate call, object[] args)
        {
            m_invokation_queue.Enqueue(new InvokationObject(ctrl, call, args));
        }

        private void EntryPoint()
        {
            while (!m_is_disposing)
            {
                try
                {
                    Thread.Sleep(m_ms_delay_between_invokations);

                    // Only the entries present now are handled, so ones added during the batch
                    // wait for the next cycle; a null from an emptied queue ends the batch early.
                    int n = m_invokation_queue.Count;
                    while (n-- > 0)
                    {
                        InvokationObject obj = m_invokation_queue.Dequeue();
                        if (obj == null)
                            break;
                        // Arguments are passed only when given, matching the two Queue overloads.
                        if (obj.InvokeArgs != null)
                            obj.InvokeControl.BeginInvoke(
                                    obj.InvokeDelegate, obj.InvokeArgs);
                        else
                            obj.InvokeControl.BeginInvoke(
                                    obj.InvokeDelegate);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Abort ends the loop here; any other error is logged and the entries still
                    // queued are handled at the next cycle.
                    break;
                }
                catch (Exception e)
                {
                    Logger.ReleaseException(e);
                }
            }
        }
    }

    /// <summary>
    /// Holds one pending call: the control whose thread runs it, the delegate, and optional
    /// arguments.
    /// </summary>
    internal class InvokationObject
    {
        internal Control InvokeControl;
        internal Delegate InvokeDelegate;
        internal object[] InvokeArgs;

        internal InvokationObject(Control ctrl, Delegate call, object[] args)
        {
            InvokeControl = ctrl;
            InvokeDelegate = call;
            InvokeArgs = args;
        }
    }
}
