/*
 * Holds XML object records until their parent or child counterpart arrives, so that both can be
 * returned as one pair. Save stores a record without a Parent attribute as a parent under its
 * ObjectId. A record with one is stored as a child, and its id is noted under that parent id.
 * GetParentChildTuple looks up the counterpart for an incoming record and removes what it matched.
 * Init must be called to start the 3-second timer that ages entries and drops those left unmatched
 * for five ticks. All three dictionaries are touched only under m_lock.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using PriviTec.Models;

using NLog;
using PriviTec.Log;

namespace PriviTec.MetadataModule
{
    public class ParentChildPairRepo
    {
        static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private class XmlWithImage
        {
            public XmlObjectEnv Xml { get; set; }
            public MetaImageInfo Image { get; set; }
        }

        /// <summary>
        /// Threshold counts timer ticks since the record was saved; it is an age, not a limit.
        /// </summary>
        private class ParentContext
        {
            public XmlWithImage Content { get; set; }
            public int Threshold { get; set; }
        }

        private class ChildContext
        {
            public XmlWithImage Content { get; set; }
            public string ParentId { get; set; }
            public int Threshold { get; set; }
        }

        /// <summary>
        /// Age in 3-second ticks at which an entry is dropped. An entry saved with Threshold 0
        /// reaches 5 on the fifth tick, so it lives roughly 12 to 15 seconds, depending on where in
        /// the interval it was saved.
        /// </summary>
        private const int m_deleteThreshold = 5;
        private readonly Dictionary<string, ParentContext> m_parent;
        private readonly Dictionary<string, ChildContext> m_child;
        /// <summary>
        /// Maps a parent id to the id of the latest child saved for it, so only one child per
        /// parent can be matched.
        /// </summary>
        private readonly Dictionary<string, string> m_childIdjByParentId;

        private System.Timers.Timer m_timer;

        private readonly string m_ipAddress = string.Empty;
        private readonly object m_lock = new object();

        /// <summary>
        /// Capacity only sizes the dictionaries at the start. No timer runs until Init is called.
        /// </summary>
        public ParentChildPairRepo(string ipAddress, int capacity)
        {
            m_ipAddress = ipAddress;
            m_parent = new Dictionary<string, ParentContext>(capacity);
            m_child = new Dictionary<string, ChildContext>(capacity);
            m_childIdjByParentId = new Dictionary<string, string>(capacity);
        }

        /// <summary>
        /// Clear disposes any earlier timer first, so calling Init again leaves one fresh timer and
        /// empty maps.
        /// </summary>
        public void Init()
        {
            Clear();
            StartTimer();
        }

        public void Clear()
        {
            lock (m_lock)
            {
                ClearTimer();

                m_parent.Clear();
                m_child.Clear();
                m_childIdjByParentId.Clear();
            }
        }

        public void Save(XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo)
        {
            lock (m_lock)
            {
                // A record without an ObjectId attribute gives a null key, and the dictionary
                // indexers below throw ArgumentNullException for it.
                var objectId = xmlObjectEnv.ObjectNode.Attributes?["ObjectId"]?.Value;
                var parentId = xmlObjectEnv.ObjectNode.Attributes?["Parent"]?.Value;
                var isParent = parentId == null;

                if (isParent)
                {
                    // Saving the same parent id again replaces the stored record and resets its
                    // age to 0.
                    m_parent[objectId] = new ParentContext
                    {
                        Content = new XmlWithImage
                        {
                            Xml = xmlObjectEnv,
                            Image = metaImageInfo
                        },
                        Threshold = 0
                    };
                }
                else
                {
                    m_child[objectId] = new ChildContext
                    {
                        Content = new XmlWithImage
                        {
                            Xml = xmlObjectEnv,
                            Image = metaImageInfo
                        },
                        Threshold = 0,
                        ParentId = parentId
                    };
                    // A second child for the same parent overwrites this mapping. The earlier
                    // child stays in m_child until it ages out.
                    m_childIdjByParentId[parentId] = objectId;
                }
            }
        }

        /// <summary>
        /// Returns false, with both outputs null, when no counterpart is stored. On success the
        /// pair is always ordered (parent, child).
        /// </summary>
        public bool GetParentChildTuple(XmlObjectEnv xmlObjectEnv, out Tuple<XmlObjectEnv, XmlObjectEnv> parentChildPair, out MetaImageInfo parentImage)
        {
            lock (m_lock)
            {
                parentChildPair = null;
                parentImage = null;

                var objectId = xmlObjectEnv.ObjectNode.Attributes?["ObjectId"]?.Value;
                var parentId = xmlObjectEnv.ObjectNode.Attributes?["Parent"]?.Value;
                var isParent = parentId == null;

                if (isParent) /// 새로 시작된 ObejctId로 생긴 XmlObjectEnv가 parent 일 때
                {
                    if (!m_childIdjByParentId.ContainsKey(objectId))
                    {
                        return false;
                    }

                    string childId = m_childIdjByParentId[objectId];
                    parentChildPair = Tuple.Create(xmlObjectEnv, m_child[childId].Content.Xml);
                    // The stored child's image is not handed out. In this branch parentImage stays
                    // null.
                    parentImage = null;

                    // The matched child and its mapping are removed so the child cannot pair
                    // twice. The incoming parent is not stored.
                    m_child.Remove(childId);
                    m_childIdjByParentId.Remove(objectId);
                }
                else /// 새로 시작된 ObejctId로 생긴 XmlObjectEnv가 child 일 때
                {
                    if (!m_parent.ContainsKey(parentId))
                    {
                        return false;
                    }

                    parentChildPair = Tuple.Create(m_parent[parentId].Content.Xml, xmlObjectEnv);
                    parentImage = m_parent[parentId].Content.Image;

                    // Only the parent is removed. Any mapping from this parent id to a child stays
                    // until that child ages out or a parent record with this id arrives.
                    m_parent.Remove(parentId);
                }

                return true;
            }
        }

        /// <summary>
        /// Unhooks the handler and disposes the timer. Setting m_timer to null makes the next
        /// StartTimer build a new one.
        /// </summary>
        private void ClearTimer()
        {
            if (m_timer == null) { return; }

            m_timer.Stop();
            m_timer.Elapsed -= ManageSavedInfo;
            m_timer.Dispose();
            m_timer = null;
        }

        private void StartTimer()
        {
            lock (m_lock)
            {
                if (m_timer == null)
                {
                    // AutoReset is on, but ManageSavedInfo pauses the timer on each tick and
                    // restarts it in its finally block, so ticks do not overlap.
                    m_timer = new System.Timers.Timer(3 * 1000) { AutoReset = true };
                    m_timer.Elapsed += ManageSavedInfo;
                }

                if (!m_timer.Enabled)
                {
                    m_timer.Start();
                }
            }
        }

        private void PauseTimer()
        {
            lock (m_lock)
            {
                if (m_timer != null && m_timer.Enabled)
                {
                    m_timer.Stop();
                }
            }
        }

        private void ManageSavedInfo(object sender, ElapsedEventArgs e)
        {
            try
            {
                List<XmlWithImage> overThresholdList;

                lock (m_lock)
                {
                    // PauseTimer takes m_lock again, which works because Monitor locks are
                    // reentrant.
                    PauseTimer();

                    overThresholdList = new List<XmlWithImage>(m_parent.Count + m_child.Count);

                    // Iterates a copy of the keys, so entries can be removed during the loop.
                    foreach (var pId in new List<string>(m_parent.Keys))
                    {
                        // An entry at 4 becomes 5 and is dropped. An entry at 2 becomes 3 and is
                        // stored back.
                        var threshold = m_parent[pId].Threshold + 1;
                        if (threshold >= m_deleteThreshold)
                        {
                            overThresholdList.Add(m_parent[pId].Content);
                            m_parent.Remove(pId);
                        }
                        else
                        {
                            m_parent[pId].Threshold = threshold;
                        }
                    }

                    foreach (var cId in new List<string>(m_child.Keys))
                    {
                        var threshold = m_child[cId].Threshold + 1;
                        if (threshold >= m_deleteThreshold)
                        {
                            overThresholdList.Add(m_child[cId].Content);
                            var childParentId = m_child[cId].ParentId;

                            m_child.Remove(cId);
                            // The mapping is removed only while it still points at this child. If
                            // a later child for the same parent replaced it, the mapping belongs
                            // to that newer child and stays.
                            if (childParentId != null && m_childIdjByParentId.TryGetValue(childParentId, out var mappedChildId) && mappedChildId == cId)
                            {
                                m_childIdjByParentId.Remove(childParentId);
                            }
                        }
                        else
                        {
                            m_child[cId].Threshold = threshold;
                        }
                    }
                }

                // Expired records are only counted in the log; they are not passed on anywhere.
                if (overThresholdList.Count > 0)
                {
                    m_logger.WriteDebug($"overThresholdList count : {overThresholdList.Count}");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError("Exception " + ex.ToString());
            }
            finally
            {
                // Restarts the timer even after an exception, so ageing continues.
                StartTimer();
            }
        }
    }
}
