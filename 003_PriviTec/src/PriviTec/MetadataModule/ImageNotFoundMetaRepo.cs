/*
 * Tracks metadata entries whose image has not been found yet and re-offers them for a limited
 * number of one-second ticks. Callers report entries through AddNotFoundMeta and AddFoundMeta,
 * which only add them to two sets. On each tick DoOldMetaTask drains both sets, counts in
 * m_notFoundDict how many ticks each not-found entry has appeared in, and drops entries that
 * reached the threshold or were reported found. Entries still under the threshold are handed as
 * one batch to the callback given to the constructor. Init must be called to start the ticks, and
 * Clear stops them and empties every collection.
 */
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Timers;

namespace PriviTec.MetadataModule
{
    public class ImageNotFoundMetaRepo
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used only in log messages.
        /// </summary>
        private readonly string m_ipAddress = string.Empty;
        /// <summary>
        /// Each collection and the timer have their own lock, and DoOldMetaTask takes the
        /// collection locks one after another rather than nested.
        /// </summary>
        private readonly object m_notFoundDictLock = new object();
        private readonly object m_notFoundListlock = new object();
        private readonly object m_foundListLock = new object();
        private readonly object m_timerLock = new object();

        /// <summary>
        /// An entry is forwarded on its first ten appearances; when it appears again with its count
        /// at 10, it is removed and not forwarded.
        /// </summary>
        private const int m_deleteThreshold = 10;
        /// <summary>
        /// Persists across ticks, unlike the two sets, which are emptied on every tick.
        /// </summary>
        private readonly Dictionary<XmlObjectEnv, int> m_notFoundDict;
        /// <summary>
        /// Because this is a set, reporting the same entry several times between two ticks counts
        /// as a single appearance.
        /// </summary>
        private readonly HashSet<XmlObjectEnv> m_notFoundList;
        private readonly HashSet<XmlObjectEnv> m_foundList;
        private System.Timers.Timer m_timer;

        private readonly Action<XmlObjectEnvLists> m_pushObjEnvListsQ;

        public ImageNotFoundMetaRepo(string ipAddress, int capacity, Action<XmlObjectEnvLists> pushObjEnvListsQ)
        {
            m_ipAddress = ipAddress;
            // All three collections share the same comparer type, so an entry reported as found
            // matches the counted not-found entry.
            m_notFoundDict = new Dictionary<XmlObjectEnv, int>(capacity, new XmlObjectEnvEqualityComparer());
            m_notFoundList = new HashSet<XmlObjectEnv>(capacity, new XmlObjectEnvEqualityComparer());
            m_foundList = new HashSet<XmlObjectEnv>(capacity, new XmlObjectEnvEqualityComparer());

            m_pushObjEnvListsQ = pushObjEnvListsQ;
        }

        /// <summary>
        /// Clear runs first, so calling Init again also resets all counts.
        /// </summary>
        public void Init()
        {
            Clear();
            StartOldMetaTaskTimer();
        }

        /// <summary>
        /// The timer is disposed here, and only Init creates and starts a new one.
        /// </summary>
        public void Clear()
        {
            lock (m_timerLock)
            {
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

        /// <summary>
        /// Only queues the entry; counting and forwarding happen on the next tick.
        /// </summary>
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

        private void ClearTimer()
        {
            if (m_timer == null)
            {
                return;
            }

            m_timer.Stop();
            // Unsubscribing and setting the field to null let StartOldMetaTaskTimer build a fresh
            // timer later.
            m_timer.Elapsed -= DoOldMetaTask;
            m_timer.Dispose();
            m_timer = null;
        }

        private void StartOldMetaTaskTimer()
        {
            lock (m_timerLock)
            {
                if (m_timer == null)
                {
                    m_timer = new System.Timers.Timer(1000);
                    m_timer.Elapsed += new ElapsedEventHandler(DoOldMetaTask);
                }

                // Starts the timer only if it is stopped, so this can be called after every tick.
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

        private void DoOldMetaTask(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Monitor locks are re-entrant, so the lock taken again inside PauseTimer does not
                // block this thread.
                lock (m_timerLock)
                {
                    PauseTimer();
                }

                List<XmlObjectEnv> notFoundList = null;
                List<XmlObjectEnv> foundList = null;

                // The set is copied and emptied under its lock so callers can keep adding entries
                // while the tick works on the copy.
                lock (m_notFoundListlock)
                {
                    notFoundList = new List<XmlObjectEnv>(m_notFoundList);
                    m_notFoundList.Clear();
                }

                lock (m_foundListLock)
                {
                    foundList = new List<XmlObjectEnv>(m_foundList);
                    m_foundList.Clear();
                }

                XmlObjectEnvLists xmlObjectEnvLists = null;

                lock (m_notFoundDictLock)
                {
                    List<XmlObjectEnv> hasMetaImageList = new List<XmlObjectEnv>();
                    foreach (var notFoundMeta in notFoundList)
                    {
                        // Example: a new entry gets count 1 and is forwarded, and each later tick
                        // raises the count by one up to 10. On its eleventh appearance it is
                        // removed instead of being forwarded.
                        if (m_notFoundDict.ContainsKey(notFoundMeta) == true)
                        {
                            if (m_notFoundDict[notFoundMeta] >= m_deleteThreshold)
                            {
                                m_notFoundDict.Remove(notFoundMeta);
                                m_logger.WriteDebug($"Remove Meta as exceeding threshold " +
                                    $@"Ip : {m_ipAddress}, ObjectId : {notFoundMeta.Key.ObjectId}, DT : {notFoundMeta.DateTimeStamp}");
                            }
                            else
                            {
                                m_notFoundDict[notFoundMeta] += 1;
                                hasMetaImageList.Add(notFoundMeta);
                            }
                        }
                        else
                        {
                            m_notFoundDict[notFoundMeta] = 1;
                            hasMetaImageList.Add(notFoundMeta);
                        }
                    }

                    // Found entries are processed after the not-found ones, so an entry in both
                    // sets on the same tick is still forwarded, but its count is dropped.
                    foreach (var foundMeta in foundList)
                    {
                        if (m_notFoundDict.ContainsKey(foundMeta) == true)
                        {
                            m_notFoundDict.Remove(foundMeta);
                        }
                    }

                    // Only HasMetaImageList is filled here; the other list is always empty.
                    xmlObjectEnvLists = new XmlObjectEnvLists()
                    {
                        NoHasMetaImageList = new List<XmlObjectEnv>(0),
                        HasMetaImageList = hasMetaImageList
                    };
                }

                // The callback is not called on a tick that has nothing to forward.
                if (xmlObjectEnvLists.HasMetaImageList.Count > 0)
                {
                    m_pushObjEnvListsQ(xmlObjectEnvLists);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, and the finally block still restarts
                // the timer.
                m_logger.WriteError($"Exception " + ex.ToString());
            }
            finally
            {
                StartOldMetaTaskTimer();
            }
        }
    }
}
