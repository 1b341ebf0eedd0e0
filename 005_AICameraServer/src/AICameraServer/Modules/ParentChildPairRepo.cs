/*
 * Holds metadata objects, each an XML node with an optional image, until the matching parent or
 * child arrives so the two can be paired. Save files each object under its ObjectId, as a parent
 * when it has no Parent attribute and as a child otherwise, and records the latest child for each
 * parent. GetParentChildTuple pairs an incoming object with a stored counterpart and removes that
 * counterpart. A 3-second timer ages stored entries and drops any still unpaired after five ticks;
 * Init must be called to start it. One lock guards the three maps and the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using NLog;
using PriviTec.Log;
using System.Timers;
using PriviTec.Models;

namespace AICameraServer
{
    public class ParentChildPairRepo
    {
        /// <summary>
        /// Stored payload: the XML object and its image, handed back when a pair is formed.
        /// </summary>
        class XmlWithImage
        {
            public XmlObjectEnv Xml { get; set; }
            public MetaImageInfo Image { get; set; }
        }
        /// <summary>
        /// Threshold counts timer ticks since the entry was saved.
        /// </summary>
        class ParentContext
        {
            public XmlWithImage Content { get; set; }
            public int Threshold { get; set; }
        }
        /// <summary>
        /// ParentId lets expiry find and remove the index entry that points at this child.
        /// </summary>
        class ChildContext
        {
            public XmlWithImage Content { get; set; }
            public string ParentId { get; set; }
            public int Threshold { get; set; }
        }

        static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Ticks before an unpaired entry is dropped. A saved entry ages 1, 2, 3, 4, and on the
        /// fifth tick reaches 5 and is removed, about 15 s later with the 3 s timer.
        /// </summary>
        const int m_deleteThreshold = 5;
        private readonly string m_ipAddress = string.Empty;
        readonly Dictionary<string, ParentContext> m_parent;
        readonly Dictionary<string, ChildContext> m_child;
        /// <summary>
        /// Maps a parent ObjectId to a child ObjectId, one per parent; a later child of the same
        /// parent replaces the mapping.
        /// </summary>
        readonly Dictionary<string, string> m_childIdjByParentId;
        private readonly object m_lock = new object();
        private System.Timers.Timer m_timer;
        
        /// <summary>
        /// Capacity only presizes the three maps; no timer runs until Init.
        /// </summary>
        public ParentChildPairRepo(string ipAddress, int capacity)
        {
            m_ipAddress = ipAddress;
            m_parent = new Dictionary<string, ParentContext>(capacity);
            m_child = new Dictionary<string, ChildContext>(capacity);
            m_childIdjByParentId = 
                new Dictionary<string, string>(capacity);
        }

        /// <summary>
        /// Empties the maps and disposes any running timer, then starts a new one.
        /// </summary>
        public void Init()
        {
            Clear();
            StartTimer();
        }

        /// <summary>
        /// Also stops and disposes the timer.
        /// </summary>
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
                // Attributes are read null-tolerantly; a node without ObjectId yields a null key,
                // and Dictionary throws ArgumentNullException for it.
                var objectId = xmlObjectEnv.ObjectNode.Attributes?["ObjectId"]?.Value;
                var parentObjectId = xmlObjectEnv.ObjectNode.Attributes?["Parent"]?.Value;
                // No Parent attribute means a parent. A repeated ObjectId overwrites the stored
                // entry and restarts its age at 0.
                if (parentObjectId == null)
                {
                    m_parent[objectId] = new ParentContext
                    {
                        Content = new XmlWithImage
                        {
                            Xml = xmlObjectEnv,
                            Image = metaImageInfo,
                        },
                        Threshold = 0,
                    };
                }
                else
                {
                    m_child[objectId] = new ChildContext
                    {
                        Content = new XmlWithImage
                        {
                            Xml = xmlObjectEnv,
                            Image = metaImageInfo,
                        },
                        Threshold = 0,
                        ParentId = parentObjectId,
                    };
                    // Lets a parent that arrives later find this child through its own ObjectId.
                    m_childIdjByParentId[parentObjectId] = objectId;
                }
            }
        }

        /// <summary>
        /// Returns false with both outputs null when no counterpart is stored. The pair is always
        /// ordered parent first, child second. The stored counterpart is removed, but the incoming
        /// object is not saved.
        /// </summary>
        public bool GetParentChildTuple(XmlObjectEnv xmlObjectEnv, out Tuple<XmlObjectEnv, XmlObjectEnv> parentChildPair, out MetaImageInfo parentImage)
        {
            lock (m_lock)
            {
                parentChildPair = null;
                parentImage = null;

                var objectId = xmlObjectEnv.ObjectNode.Attributes?["ObjectId"]?.Value;
                var parentObjectId = xmlObjectEnv.ObjectNode.Attributes?["Parent"]?.Value;
                if (parentObjectId == null)
                {
                    // For an incoming parent, the child is found through the index, and
                    // parentImage stays null on this path.
                    if (!m_childIdjByParentId.ContainsKey(objectId))
                        return false;
                    var childObjectId = m_childIdjByParentId[objectId];
                    parentChildPair = new Tuple<XmlObjectEnv, XmlObjectEnv>(xmlObjectEnv, m_child[childObjectId].Content.Xml);
                    parentImage = null;
                    // Removes the child and its index entry; any parent entry stored under this id
                    // stays until the timer expires it.
                    m_child.Remove(childObjectId);
                    m_childIdjByParentId.Remove(objectId);
                }
                else
                {
                    // For an incoming child, it pairs with the stored parent and returns that
                    // parent's image. Removing the parent means a second child of the same parent
                    // finds nothing.
                    if (!m_parent.ContainsKey(parentObjectId))
                        return false;
                    parentChildPair = new Tuple<XmlObjectEnv, XmlObjectEnv>(m_parent[parentObjectId].Content.Xml, xmlObjectEnv);
                    parentImage = m_parent[parentObjectId].Content.Image;
                    m_parent.Remove(parentObjectId);
                }
                return true;
            }
        }

        /// <summary>
        /// Does nothing when no timer exists; every caller holds m_lock.
        /// </summary>
        private void ClearTimer()
        {
            if (m_timer == null)
                return;

            m_timer.Stop();
            m_timer.Dispose();
            m_timer = null;
        }

        /// <summary>
        /// ManageSavedInfo disposes and recreates the timer on every tick, so each 3 s interval
        /// counts from the end of the previous sweep.
        /// </summary>
        private void StartTimer()
        {
            lock (m_lock)
            {
                ClearTimer();
                m_timer = new System.Timers.Timer(1000 * 3); // 3초 간격으로 확인.
                m_timer.Elapsed += new System.Timers.ElapsedEventHandler(ManageSavedInfo);
                m_timer.Start();
            }
        }

        /// <summary>
        /// Ages every stored entry by one tick and removes those that reach m_deleteThreshold.
        /// </summary>
        private void ManageSavedInfo(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                List<XmlWithImage> overThresholdList;
                lock (m_lock)
                {
                    // Timer 초기화
                    ClearTimer();
                    // Keys are copied with ToList so entries can be removed during the loop.
                    overThresholdList = new List<XmlWithImage>(m_parent.Count + m_child.Count);
                    foreach (var key in m_parent.Keys.ToList())
                    {
                        var newThreshold = m_parent[key].Threshold + 1;
                        if (newThreshold >= m_deleteThreshold)
                        {
                            overThresholdList.Add(m_parent[key].Content);
                            m_parent.Remove(key);
                            continue;
                        }
                        m_parent[key].Threshold = newThreshold;
                            
                    }
                    foreach (var key in m_child.Keys.ToList())
                    {
                        var newThreshold = m_child[key].Threshold + 1;
                        if (newThreshold >= m_deleteThreshold)
                        {
                            var parentId = m_child[key].ParentId;
                            overThresholdList.Add(m_child[key].Content);
                            m_child.Remove(key);
                            // Removes the index entry only if it still points at this child, so a
                            // newer child saved for the same parent keeps its mapping.
                            if (parentId != null && m_childIdjByParentId.TryGetValue(parentId, out var mappedChildId) && mappedChildId == key)
                                m_childIdjByParentId.Remove(parentId);
                            continue;
                        }
                        m_child[key].Threshold = newThreshold;
                    }
                }
                // Expired entries are only logged by count; their content is not passed on.
                if (overThresholdList.Count > 0)
                {
                    m_logger.WriteDebug($"overThresholdList count : {overThresholdList.Count}");
                }
                return;
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug($"Exception " + ex.ToString());
                return;
            }
            finally
            {
                // Runs after the normal return and after a caught exception, so a new timer is
                // created after every tick.
                StartTimer();
            }
        }
    }
}
