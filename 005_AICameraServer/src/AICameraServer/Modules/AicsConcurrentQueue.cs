using System;
using System.Collections.Concurrent;
using System.Threading;

namespace AICameraServer
{
    /// <summary>
    /// Bounded producer/consumer queue. One dedicated thread hands each item to the callback in
    /// FIFO order.
    /// </summary>
    public class AicsConcurrentQueue<T> where T : class
    {
        public delegate void OnTakeItem(T item);
        private OnTakeItem m_onTakeItem;
        /// <summary>
        /// 이미지 저장을 위해 동기로 동작하는 큐
        /// OSCAR에서 수신한 이미지 큐
        /// </summary>
        private BlockingCollection<T> m_queue;
        /// <summary>
        /// 큐에서 데이타를 가져와 저장할 스레드
        /// </summary>
        private Thread m_consumer;
        /// <summary>
        /// 스레드 종료를 위한 토큰
        /// </summary>
        private CancellationTokenSource m_cancelSource;

        public void Init(OnTakeItem onTakeItem, int capacity)
        {
            // Stops any consumer thread left by an earlier Init before its fields are replaced.
            Clear();
            m_onTakeItem = onTakeItem;
            // Push blocks once capacity items are waiting.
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
                // Waits for a callback in progress to finish. Calling Clear from inside the
                // callback would make the thread join itself and never return.
                m_consumer.Join();
            }
        }

        /// <summary>
        /// 큐에 저장
        /// </summary>
        public void Push(T item)
        {
            try
            {
                // Blocks with no timeout while the queue is full. After cancellation the item is
                // dropped without an error. Init must have run first.
                m_queue.TryAdd(item, -1, m_cancelSource.Token);
            }
            catch (OperationCanceledException)
            { }
        }

        /// <summary>
        /// 큐 수를 체크합니다.
        /// </summary>
        public int Count()
        {
            if (m_queue == null)
            {
                return 0;
            }

            return m_queue.Count;
        }

        /// <summary>
        /// m_consumer에서 동작하는 큐에서 이미지 저장
        /// </summary>
        private void ConsumeJob()
        {
            while(!m_cancelSource.IsCancellationRequested)
            {
                try
                {
                    T item;
                    // Cancellation throws here, which ends the loop.
                    m_queue.TryTake(out item, -1, m_cancelSource.Token); //TimeOut은 무한(-1)
                    //스레드에서 큐가 비었을 때 계속 루프를 돌며 acquire를 요청하면 共有 리소스 타임 때문에 CPU에 큰 영향을 미치므로 이벤트에 걸도록 사용함
                    m_onTakeItem?.Invoke(item);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }
}
