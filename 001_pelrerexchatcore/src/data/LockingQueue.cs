/*
 * Wraps a Queue<T> so every operation runs under one private lock, letting several threads enqueue
 * and dequeue the same instance.
 */
using System;
using System.Collections.Generic;

namespace pelrerex.chat.core.data
{
    #region Data Storage Classes: LockingQueue

    public class LockingQueue<T>
    {
        private Queue<T> m_queue = new Queue<T>();
        private Object m_sync = new Object();

        public void Enqueue(T v)
        {
            lock (m_sync)
            {
                m_queue.Enqueue(v);
            }
        }

        public T Dequeue()
        {
            lock (m_sync)
            {
                // An empty queue yields default(T) instead of throwing, so for reference types a
                // null result means empty, and a stored null looks the same.
                if (m_queue.Count < 1)
                    return default(T);
                
                return m_queue.Dequeue();
            }
        }

        public T Peek()
        {
            lock (m_sync)
            {
                if (m_queue.Count < 1)
                    return default(T);

                return m_queue.Peek();
            }
        }

        /// <summary>
        /// The count is a snapshot; another thread can change it right after the lock is released.
        /// </summary>
        public int Count
        {
            get
            {
                lock (m_sync)
                {
                    return m_queue.Count;
                }
            }
        }

        public void Clear()
        {
            lock (m_sync)
            {
                m_queue.Clear();
            }
        }
    }

    #endregion
}
