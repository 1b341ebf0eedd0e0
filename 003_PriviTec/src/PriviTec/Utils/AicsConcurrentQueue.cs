/*
 * A bounded producer/consumer queue that passes each pushed item to a callback on one dedicated
 * background thread. Init must run before Push, because Push uses the collection and token that
 * Init creates. Init calls Clear first, so re-initializing stops the old consumer before a new one
 * starts. Clear cancels and waits for the thread to exit, leaving any still-queued items
 * unprocessed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PriviTec.Utils
{
    public class AicsConcurrentQueue<T> where T : class
    {
        public delegate void OnTakeItem(T item);

        private OnTakeItem m_onTakeItem;
        private BlockingCollection<T> m_queue = null;
        private Thread m_consumer;
        private CancellationTokenSource m_cancelSource;

        /// <summary>
        /// Capacity bounds the collection, so Push blocks once that many items are waiting.
        /// </summary>
        public void Init(OnTakeItem onTakeItem, int capacity)
        {
            Clear();
            m_onTakeItem = onTakeItem;
            m_queue = new BlockingCollection<T>(new ConcurrentQueue<T>(), capacity);
            m_cancelSource = new CancellationTokenSource();
            m_consumer = new Thread(ConsumeJob);
            m_consumer.Start();
        }

        public void Clear()
        {
            if (m_cancelSource != null)
            {
                m_cancelSource.Cancel();
            }

            if (m_consumer != null && m_consumer.IsAlive)
            {
                m_consumer.Join();
            }
        }

        public void Push(T item)
        {
            try
            {
                // A timeout of -1 waits indefinitely for space. If cancellation arrives first, the
                // exception is swallowed and the item is silently dropped.
                m_queue.TryAdd(item, -1, m_cancelSource.Token);
            }
            catch (OperationCanceledException)
            {

            }

        }

        public int Count()
        {
            if (m_queue == null)
                return 0;

            return m_queue.Count;
        }

        /// <summary>
        /// The consuming enumeration blocks between items and throws on cancellation, which ends
        /// the loop. Because the callback runs on this thread, a slow callback delays later items
        /// and can make Push block.
        /// </summary>
        private void ConsumeJob()
        {
            while (!m_cancelSource.IsCancellationRequested)
            {
                try
                {
                    foreach (var item in m_queue.GetConsumingEnumerable(m_cancelSource.Token))
                    {
                        m_onTakeItem?.Invoke(item);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
