/*
 * A thread-safe first-in first-out queue whose Dequeue blocks until an item arrives. Enqueue
 * pulses the lock after adding, and Dequeue waits in a loop while the queue is empty.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace pelrerex.chat.core.data {
	public class BlockingQueue<T> {
		private Queue<T> m_queue = new Queue<T>();
		private object m_sync = new object();

		public void Enqueue( T v ) {
			lock( m_sync ) {
				m_queue.Enqueue( v );
				Monitor.Pulse( m_sync );
			}
		}

		public T Dequeue() {
			T v;

			lock( m_sync ) {
				while( m_queue.Count < 1 ) Monitor.Wait( m_sync );
				v = m_queue.Dequeue();
			}

			return v;
		}

		public int Count { get { lock( m_sync ) { return m_queue.Count; } } }
		public void Clear() { lock( m_sync ) m_queue.Clear(); }
	}
}
