/*
 * Holds metadata images keyed by MetaImageKey until a caller takes them with Search or they age
 * out. Push adds an image, and only the first image stored under a given key is kept. A ten-second
 * timer runs DeleteOldImages, which removes every key recorded on the previous tick and then
 * records the current keys. An image nobody takes is therefore removed after one to two ticks,
 * about 10 to 20 seconds. Init must run before Push or Search because it creates the dictionary.
 */
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Timers;

namespace PriviTec.MetadataModule
{
    public class MetaImageRepo
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private string m_ipAddress = string.Empty;
        private ConcurrentDictionary<MetaImageKey, MetaImageInfo> m_metaImageDictionary;
        readonly object m_timerLock = new object();
        private System.Timers.Timer m_timer;
        /// <summary>
        /// Keys seen on the previous tick. Only DeleteOldImages reads or changes it after Init.
        /// </summary>
        private List<MetaImageKey> m_oldList;

        public void Init(string ipAddress, int capacity)
        {
            // Stops any running timer and empties the current dictionary before new collections
            // replace the old ones.
            Clear();

            m_ipAddress = ipAddress;
            m_metaImageDictionary = new ConcurrentDictionary<MetaImageKey, MetaImageInfo>(concurrencyLevel: 3, capacity: capacity);
            m_oldList = new List<MetaImageKey>(capacity);

            StartOldImageDeletionTimer();
        }

        public void Clear()
        {
            if (m_metaImageDictionary != null)
            {
                m_metaImageDictionary.Clear();
            }

            lock (m_timerLock)
            {
                ClearTimer();
            }
        }

        public void Push(MetaImageInfo metaImageInfo)
        {
            OnTakeItem(metaImageInfo);
        }

        /// <summary>
        /// A successful lookup also removes the entry, so each image can be taken only once. If the
        /// key is missing, the result is null.
        /// </summary>
        public MetaImageInfo Search(MetaImageKey key)
        {
            if (m_metaImageDictionary.ContainsKey(key) == true)
            {
                MetaImageInfo metaImageInfo = null;
                // If another thread removed the key after ContainsKey, TryRemove fails and sets
                // metaImageInfo to null, so null is returned.
                if (m_metaImageDictionary.TryRemove(key, out metaImageInfo) == true)
                {
                    return metaImageInfo;
                }

                m_logger.WriteDebug($"TryRemove failed while find value : {metaImageInfo}");
                return metaImageInfo;
            }

            return null;
        }

        public int GetCountMetaQ()
        {
            // Always returns 0; this class keeps no queue.
            return 0;
        }

        public int GetCountSavedImage()
        {
            if (m_metaImageDictionary == null)
            {
                return 0;
            }

            return m_metaImageDictionary.Count;
        }

        private void OnTakeItem(MetaImageInfo metaImageInfo)
        {
            // TryAdd returns false when the key already exists, so the stored image stays and the
            // new one is only logged.
            if (m_metaImageDictionary.TryAdd(metaImageInfo.Key, metaImageInfo) == false)
            {
                m_logger.WriteDebug($"[JORDAN] Failed to Add Image : {metaImageInfo.Key.ObjectId}");
            }
        }

        private void ClearTimer()
        {
            if (m_timer == null)
            {
                return;
            }

            m_timer.Stop();
            m_timer.Elapsed -= DeleteOldImages;
            m_timer.Dispose();
            m_timer = null;
        }

        private void StartOldImageDeletionTimer()
        {
            lock (m_timerLock)
            {
                if (m_timer == null)
                {
                    // The 10000 ms interval sets how long unclaimed images live.
                    m_timer = new System.Timers.Timer(10000);
                    m_timer.Elapsed += new ElapsedEventHandler(DeleteOldImages);
                }

                if (m_timer.Enabled == false)
                {
                    m_timer.Start();
                }
            }
        }

        private void PauseTimer()
        {
            lock (m_timerLock)
            {
                if (m_timer != null && m_timer.Enabled == true)
                {
                    m_timer.Stop();
                }
            }
        }

        /// <summary>
        /// Example: an image pushed just after a tick is recorded on the next tick, about 10 s
        /// later, and removed on the tick after that, about 20 s after the push. If Search takes it
        /// first, ContainsKey is false and nothing is logged.
        /// </summary>
        private void DeleteOldImages(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (m_timerLock)
                {
                    PauseTimer();
                }

                // This is true before Init has run; the finally block still runs.
                if (m_oldList == null)
                {
                    return;
                }

                foreach (var oldValue in m_oldList)
                {
                    if (m_metaImageDictionary.ContainsKey(oldValue) == true)
                    {
                        MetaImageInfo metaImageInfo = null;
                        m_metaImageDictionary.TryRemove(oldValue, out metaImageInfo);

                        m_logger.WriteDebug($"Remove old image " +
                            $"Ip : {m_ipAddress}, ObjectId : {oldValue.ObjectId}, DT : {metaImageInfo.DateTimeStamp}");
                    }
                }

                m_oldList.Clear();
                // Keys returns a snapshot of the keys, so images pushed after this line are
                // recorded on the next tick.
                m_oldList.AddRange(m_metaImageDictionary.Keys);
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception " + ex.ToString());
            }
            finally
            {
                // Restarting in finally resumes the ticks after an exception or the early return.
                StartOldImageDeletionTimer();
            }
        }
    }
}
