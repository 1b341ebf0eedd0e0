using NLog;
using PriviTec.Log;
using PriviTec.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Timers;
using MetaInfo = PriviTec.Models.MetaInfo;

namespace AICameraServer
{

    /// <summary>
    /// Holds received meta images by key until Search takes them out. Images never fetched are
    /// dropped by a 30-second timer.
    /// </summary>
    public class MetaImageRepo
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// IP에 해당하는 메타 이미지
        /// </summary>
        private ConcurrentDictionary<MetaImageKey, MetaImageInfo> m_metaImageDictionary;
        /// <summary>
        /// OSCAR에서 수신한 이미지 큐
        /// </summary>
        private AicsConcurrentQueue<MetaImageInfo> m_metaQueue;
        /// <summary>
        /// 이미지 저장소 초기화용 타이머
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// 오래된 이미지 삭제시 declare를 줄이기 위함
        /// </summary>
        private List<MetaImageKey> m_oldList;
        /// <summary>
        /// ip 주소
        /// </summary>
        private string m_ipAddress = string.Empty;
        /// <summary>
        /// meta image 저장소 초기화용 타이머 락
        /// </summary>
        private readonly object m_timerLock = new object();

        public void Init(string ipAddress, int capacity)
        {
            Clear();
            m_ipAddress = ipAddress;
            m_metaImageDictionary = new ConcurrentDictionary<MetaImageKey, MetaImageInfo>(3, capacity);
            m_metaQueue = new AicsConcurrentQueue<MetaImageInfo>();
            // Queue capacity 3: Push blocks while three images are waiting to be stored.
            m_metaQueue.Init(OnTakeItem, 3);
            // Reused by every timer run instead of allocating a new list each time.
            m_oldList = new List<MetaImageKey>(capacity);
            StartOldImageDeletionTimer();
        }

        public void Clear()
        {
            if (m_metaQueue != null)
            {
                // The consumer is joined first, so nothing is added to the dictionary after it is
                // cleared.
                m_metaQueue.Clear();
            }

            if (m_metaImageDictionary != null)
            {
                m_metaImageDictionary.Clear();
            }

            lock (m_timerLock)
            {
                ClearTimer();
            }
        }

        /// <summary>
        /// 큐에 meta image 정보 저장
        /// </summary>
        public void Push(MetaImageInfo metaImageInfo)
        {
            m_metaQueue.Push(metaImageInfo);
        }

        /// <summary>
        /// 저장된 image정보를 검색
        /// </summary>
        public MetaImageInfo Search(MetaImageKey key)
        {
            // Search removes the entry, so each image is returned only once. A second call with
            // the same key gets null.
            if (m_metaImageDictionary.ContainsKey(key))
            {
                MetaImageInfo metaImageInfo = null;
                m_metaImageDictionary.TryRemove(key, out metaImageInfo);
                return metaImageInfo;
            }

            return null;
        }

        /// <summary>
        /// 이미지 수를 가져옵니다.
        /// </summary>
        public int GetCountSavedImage()
        {
            if (m_metaImageDictionary == null)
            {
                return 0;
            }

            return m_metaImageDictionary.Count;
        }

        /// <summary>
        /// 큐에서 이미지 정보를 저장하기 위한 메서드
        /// </summary>
        private void OnTakeItem(MetaImageInfo metaImageInfo)
        {
            // If the key already exists, the new image is discarded and the stored one is kept.
            m_metaImageDictionary.TryAdd(metaImageInfo.Key, metaImageInfo);
        }

        /// <summary>
        /// 타이머 삭제
        /// </summary>
        private void ClearTimer()
        {
            if (m_timer == null)
            {
                return;
            }
            m_timer.Stop();
            m_timer.Dispose();
            m_timer = null;
        }

        /// <summary>
        /// meta image, 오래된 이미지를 삭제하기 위한 타이머 시작
        /// </summary>
        private void StartOldImageDeletionTimer()
        {
            lock (m_timerLock)
            {
                ClearTimer();
                // 30000 ms = 30 seconds between runs.
                m_timer = new Timer(30000);
                m_timer.Elapsed += DeleteOldImages;
                m_timer.Start();
            }
        }

        /// <summary>
        /// 타이머 핸들러 30초 마다 동작, 오래된 이미지가 계속 쌓이지 않도록 하기 위함
        /// </summary>
        private void DeleteOldImages(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (m_timerLock)
                {
                    // The timer is stopped while the handler runs and restarted in finally, even
                    // after an exception, so runs never overlap.
                    ClearTimer();
                }

                if (m_oldList == null)
                {
                    return;
                }

                // Two-pass aging: only keys recorded at the previous run are removed. An unread
                // image therefore stays for about 30 to 60 seconds.
                foreach (var key in m_oldList)
                {
                    if(m_metaImageDictionary.ContainsKey(key))
                    {
                        MetaImageInfo metaImageInfo;
                        m_metaImageDictionary.TryRemove(key, out metaImageInfo);
                        m_logger.WriteDebug(string.Format("Remove old image Ip : {0}, Id : {1}", m_ipAddress, key.ObjectId));
                    }
                }

                m_oldList.Clear();
                // Snapshot of the current keys. Any still present at the next run are removed.
                m_oldList.AddRange(m_metaImageDictionary.Keys);
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug("Exception " + ex.ToString());
            }
            finally
            {
                StartOldImageDeletionTimer();
            }
        }
    }

}
