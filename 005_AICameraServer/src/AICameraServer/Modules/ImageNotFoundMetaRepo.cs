/*
 * Tracks objects whose images were reported as not found and periodically forwards them to a
 * MetaRepo. Callers queue not-found and found reports into two pending lists at any time. A
 * one-second timer then drains both lists into a dictionary that counts not-found reports per
 * object and drops objects that are later reported found. Every object still in the dictionary is
 * pushed to the MetaRepo. Init must be called to start the cycle, and Clear stops it and empties
 * all state.
 */
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AICameraServer
{
    public class ImageNotFoundMetaRepo
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// An entry is counted once per not-found report, so 30 reports take it from 1 to 30, and
        /// the 31st report removes it.
        /// </summary>
        private const int m_deleteThreshold = 30;

        private readonly string m_ipAddress = string.Empty;
        private readonly MetaRepo m_metaRepo;
        /// <summary>
        /// Maps each tracked object to its not-found report count. Its keys are exactly what each
        /// tick pushes to the MetaRepo.
        /// </summary>
        private readonly Dictionary<XmlObjectEnv, int> m_notFoundDict;
        /// <summary>
        /// Holds reports that arrive between ticks. The tick copies and clears this list under its
        /// lock, so callers never wait on the dictionary.
        /// </summary>
        private readonly List<XmlObjectEnv> m_notFoundList;
        private readonly List<XmlObjectEnv> m_foundList;
        private System.Timers.Timer m_timer;
        private bool m_isRunning;


        /// <summary>
        /// Each collection has its own lock, and the tick takes them one after another rather than
        /// nested.
        /// </summary>
        private readonly object m_notFoundDictLock = new object();
        private readonly object m_notFoundListlock = new object();
        private readonly object m_foundListLock = new object();
        private readonly object m_timerLock = new object();

        public ImageNotFoundMetaRepo(string ipAddress, MetaRepo metaRepo, int capacity)
        {
            m_ipAddress = ipAddress;
            m_metaRepo = metaRepo;
            m_notFoundDict = new Dictionary<XmlObjectEnv, int>(capacity);
            m_notFoundList = new List<XmlObjectEnv>(capacity);
            m_foundList = new List<XmlObjectEnv>(capacity);
        }

        /// <summary>
        /// Clear sets m_isRunning to false, so the flag must be set back to true after Clear and
        /// before the timer starts.
        /// </summary>
        public void Init()
        {
            Clear();
            lock (m_timerLock)
            {
                m_isRunning = true;
            }
            StartOldMetaTaskTimer();
        }

        /// <summary>
        /// m_isRunning is cleared under m_timerLock, so a tick that is already running sees false
        /// in its finally block and does not restart the timer.
        /// </summary>
        public void Clear()
        {
            lock (m_timerLock)
            {
                m_isRunning = false;
                ClearTimer();
            }

            lock (m_notFoundDictLock)
            {
                m_notFoundDict?.Clear();
            }

            lock (m_notFoundListlock)
            {
                m_notFoundList?.Clear();
            }

            lock (m_foundListLock)
            {
                m_foundList?.Clear();
            }
        }

        public void AddNotFoundMeta(XmlObjectEnv notFoundMeta)
        {
            lock (m_notFoundListlock)
            {
                m_notFoundList.Add(notFoundMeta);
            }
        }

        public void AddFoundMeta(XmlObjectEnv foundMeta)
        {
            lock (m_foundListLock)
            {
                m_foundList.Add(foundMeta);
            }
        }

        public int GetCountSavedMeta()
        {
            lock (m_notFoundDictLock)
            {
                return m_notFoundDict.Count;
            }
        }

        /// <summary>
        /// Callers hold m_timerLock, so the timer is never swapped concurrently.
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

        private void StartOldMetaTaskTimer()
        {
            lock (m_timerLock)
            {
                ClearTimer();

                // The interval is 1000 ms. Because each tick disposes this timer and creates a new
                // one, the next tick starts one second after the previous tick finishes.
                m_timer = new System.Timers.Timer(1000);
                m_timer.Elapsed += DoOldMetaTask;
                m_timer.Start();
            }
        }

        private void DoOldMetaTask(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Stopping the timer first keeps ticks from overlapping while this one does its
                // work.
                lock (m_timerLock)
                {
                    ClearTimer();
                }

                List<XmlObjectEnv> notFoundList = null;
                List<XmlObjectEnv> foundList = null;
                lock (m_notFoundListlock)
                {
                    notFoundList = new List<XmlObjectEnv>(m_notFoundList);  // 얕은 복사
                    m_notFoundList.Clear();
                }
                lock (m_foundListLock)
                {
                    foundList = new List<XmlObjectEnv>(m_foundList); // 얕은 복사
                    m_foundList.Clear();
                }

                XmlObjectEnvLists objectEnvLists = null;
                lock (m_notFoundDictLock)
                {
                    // The same object reported twice in one batch is counted twice.
                    foreach (var xmlObjectEnv in notFoundList)
                    {
                        if (m_notFoundDict.ContainsKey(xmlObjectEnv))
                        {
                            if (m_notFoundDict[xmlObjectEnv] >= m_deleteThreshold)
                            {
                                m_notFoundDict.Remove(xmlObjectEnv);
                                m_logger.WriteDebug("Remove Meta as exceeding threshold " +
                                    $"Ip : {m_ipAddress}, ObjectId : {xmlObjectEnv.Key.ObjectId}");
                                continue;
                            }

                            m_notFoundDict[xmlObjectEnv] += 1;
                            continue;
                        }

                        m_notFoundDict[xmlObjectEnv] = 1;
                    }

                    // Found reports are applied after not-found reports. An object reported both
                    // ways in the same tick is therefore removed.
                    foreach (var xmlObjectEnv in foundList)
                    {
                        if (m_notFoundDict.ContainsKey(xmlObjectEnv))
                        {
                            m_notFoundDict.Remove(xmlObjectEnv);
                        }
                    }
                    // HasMetaImageList contains every tracked object, including one seen only
                    // once. NoHasMetaImageList is always empty here.
                    objectEnvLists = 
                        new XmlObjectEnvLists() 
                        {
                            NoHasMetaImageList = new List<XmlObjectEnv>(),
                            HasMetaImageList = m_notFoundDict.Keys.ToList()
                        };
                }

                // The push happens outside the dictionary lock and is skipped when nothing is
                // tracked.
                if (objectEnvLists.HasMetaImageList.Count > 0)
                {
                    m_metaRepo.Push(objectEnvLists);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug("Exception " + $"{ex}");
            }
            finally
            {
                // The timer is restarted even after an exception, but only while the repo is
                // running.
                lock (m_timerLock)
                {
                    if (m_isRunning)
                    {
                        StartOldMetaTaskTimer();
                    }
                }
            }

        }

    }
}
