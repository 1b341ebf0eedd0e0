/*
 * Pairs XML object metadata with images for each object id. Each arrival is queued, and as soon as
 * both queues of an object hold an item, the oldest XML and the oldest image are handed together
 * to the caller's callback. Each queue keeps at most ten items and drops the oldest when full. A
 * 10-second timer removes items queued more than 10 seconds earlier. Work on one object id is
 * serialized by a lock object that stays in m_locks only for one operation, and empty entries
 * leave m_buffer, so it holds only objects still waiting for a counterpart.
 */
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace PriviTec.MetadataModule
{
    public class VideoAnalyticsMetaBuffer
    {
        static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// With 10 XMLs queued and no image yet, the eleventh XML evicts the first one.
        /// </summary>
        private const int MAX_QUEUE_SIZE = 10;

        public class MetaBufferEntry
        {
            /// <summary>
            /// Timestamp is the local time of enqueueing and is used only for ageing, not the
            /// metadata's own DateTimeStamp.
            /// </summary>
            public Queue<(MetaImageInfo Value, DateTime Timestamp)> ImageQueue { get; set; } = new Queue<(MetaImageInfo Value, DateTime Timestamp)>();
            public Queue<(XmlObjectEnv Value, DateTime Timestamp)> XmlQueue { get; set; } = new Queue<(XmlObjectEnv Value, DateTime Timestamp)>();
        }

        private readonly ConcurrentDictionary<uint, MetaBufferEntry> m_buffer;
        /// <summary>
        /// One lock object per object id. It is removed in each operation's finally block, so this
        /// dictionary holds only ids currently being worked on.
        /// </summary>
        private readonly ConcurrentDictionary<uint, object> m_locks = new ConcurrentDictionary<uint, object>();
        private System.Timers.Timer m_timer;
        private readonly string m_ipAddress;
        private readonly object m_timerLock = new object();

        public VideoAnalyticsMetaBuffer(string ipAddress)
        {
            m_ipAddress = ipAddress;
            // The concurrency level is the processor count and 1024 is the initial capacity;
            // neither is a limit.
            m_buffer = new ConcurrentDictionary<uint, MetaBufferEntry>(Environment.ProcessorCount, capacity: 1024);
            // The deletion timer runs from construction on.
            StartOldDeletionTimer();
        }

        /// <summary>
        /// Counts object ids that have unpaired items, not the items themselves.
        /// </summary>
        public int GetBufferCount()
        {
            return m_buffer.Count;
        }

        public void Clear()
        {
            ClearTimer();
            m_buffer.Clear();
        }

        /// <summary>
        /// Either the XML or the image may be null, so only the other one is added. The callback
        /// runs synchronously while this object's lock is held, once per pair formed, which can be
        /// zero or several times per call.
        /// </summary>
        public void GetOrAddMeta(MetaImageKey key, XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo, Action<(XmlObjectEnv Value, MetaImageInfo ValueOfImage)> OnTakeXmlObjEventImage)
        {
            while (true)
            {
                var bufferLock = m_locks.GetOrAdd(key.ObjectId, _ => new object());
                lock (bufferLock)
                {
                    // Another thread may have removed this lock from m_locks after this thread
                    // fetched it but before it entered. A third thread may then have created a new
                    // lock object. Continue retries with the current one; without this check, two
                    // threads could change one entry under different locks.
                    if (!m_locks.TryGetValue(key.ObjectId, out var currentLock) || currentLock != bufferLock)
                        continue;
                    try
                    {
                        // The entry is created on the first arrival for the id and removed below
                        // once both queues are empty.
                        var entry = m_buffer.GetOrAdd(key.ObjectId, _ => new MetaBufferEntry());

                        if (xmlObjectEnv != null)
                        {
                            if (entry.XmlQueue.Count >= MAX_QUEUE_SIZE)
                            {
                                var dropped = entry.XmlQueue.Dequeue();
                                m_logger.WriteDebug($"Dropped oldest XML for ObjectId {key.ObjectId} (queue full), DT: {dropped.Value.DateTimeStamp}");
                            }

                            entry.XmlQueue.Enqueue((xmlObjectEnv, DateTime.Now));
                            m_logger.WriteDebug($"Enqueued XML for ObjectId {key.ObjectId}, Queue size: {entry.XmlQueue.Count}");
                        }

                        if (metaImageInfo != null)
                        {
                            if (entry.ImageQueue.Count >= MAX_QUEUE_SIZE)
                            {
                                var dropped = entry.ImageQueue.Dequeue();
                                m_logger.WriteError($"Dropped oldest Image for ObjectId {key.ObjectId} (queue full), DT: {dropped.Value.DateTimeStamp}");
                            }

                            entry.ImageQueue.Enqueue((metaImageInfo, DateTime.Now));
                            m_logger.WriteDebug($"Enqueued Image for ObjectId {key.ObjectId}, Queue size: {entry.ImageQueue.Count}");
                        }

                        // Pairs strictly in arrival order, not by timestamps. If the XML queue
                        // holds x1 and x2 and image i1 arrives, x1 is paired with i1 and x2 keeps
                        // waiting.
                        while (entry.XmlQueue.Count > 0 && entry.ImageQueue.Count > 0)
                        {
                            var xmlItem = entry.XmlQueue.Dequeue();
                            var imageItem = entry.ImageQueue.Dequeue();
                            m_logger.WriteDebug($"Paired ObjectId {key.ObjectId}: XML DT={xmlItem.Value.DateTimeStamp}, Image DT={imageItem.Value.DateTimeStamp}");
                            OnTakeXmlObjEventImage((xmlItem.Value, imageItem.Value));
                        }

                        // Dropping the empty entry keeps m_buffer limited to waiting objects. The
                        // next arrival for this id creates a new entry.
                        if (entry.XmlQueue.Count == 0 && entry.ImageQueue.Count == 0)
                        {
                            m_buffer.TryRemove(key.ObjectId, out _);
                        }
                    }
                    finally
                    {
                        // The lock is removed from m_locks even if the callback throws, and the
                        // exception then goes on to the caller.
                        m_locks.TryRemove(key.ObjectId, out _);
                    }
                }
                return;
            }
        }

        private void DeleteOldMeta(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (m_timerLock)
                {
                    // Pauses the timer so a slow pass does not overlap the next tick. The finally
                    // block restarts it.
                    PauseTimer();
                }

                var now = DateTime.Now;
                // If a tick fires at t=20 s, items enqueued before t=10 s are removed. An item
                // enqueued at t=11 s survives until about t=30 s, so an item can wait up to about
                // 20 s.
                var thresholdTime = now.AddSeconds(-10);

                // Works on a snapshot of the entries, so entries added during the pass are checked
                // on the next tick.
                foreach (var entry in m_buffer.ToList())
                {
                    while (true)
                    {
                        var bufferLock = m_locks.GetOrAdd(entry.Key, _ => new object());
                        lock (bufferLock)
                        {
                            // The same re-check as in GetOrAddMeta. Continue retries with the
                            // current lock, and the break below ends the loop after one completed
                            // pass.
                            if (!m_locks.TryGetValue(entry.Key, out var currentLock) || currentLock != bufferLock)
                                continue;
                            try
                            {
                                var value = entry.Value;

                                int removedXmlCount = 0;
                                // Items sit in enqueue order, so the scan stops at the first item
                                // that is new enough.
                                while (value.XmlQueue.Count > 0 && value.XmlQueue.Peek().Timestamp < thresholdTime)
                                {
                                    var removedItem = value.XmlQueue.Dequeue();
                                    removedXmlCount++;
                                    m_logger.WriteError($"Removed stale XML for ObjectId {entry.Key}, DT: {removedItem.Value.DateTimeStamp}");
                                }

                                int removedImageCount = 0;
                                while (value.ImageQueue.Count > 0 && value.ImageQueue.Peek().Timestamp < thresholdTime)
                                {
                                    var removedItem = value.ImageQueue.Dequeue();
                                    removedImageCount++;
                                    m_logger.WriteError($"Removed stale Image for ObjectId {entry.Key}, DT: {removedItem.Value.DateTimeStamp}");
                                }

                                if (removedXmlCount > 0 || removedImageCount > 0)
                                {
                                    m_logger.WriteError($"ObjectId {entry.Key}: Removed {removedXmlCount} XML, {removedImageCount} Images due to timeout");
                                }

                                if (value.XmlQueue.Count == 0 && value.ImageQueue.Count == 0)
                                {
                                    m_buffer.TryRemove(entry.Key, out _ );
                                }
                            }
                            finally
                            {
                                m_locks.TryRemove(entry.Key, out _);
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError("Exception " + ex.ToString());
            }
            finally
            {
                // Restarts the timer even after an exception, so stale items keep being purged.
                StartOldDeletionTimer();
            }
        }

        private void StartOldDeletionTimer()
        {
            lock (m_timerLock)
            {
                if (m_timer == null)
                {
                    // Fires every 10 seconds, the same length as the age limit used in
                    // DeleteOldMeta.
                    m_timer = new System.Timers.Timer(1000 * 10) { AutoReset = true };

                    m_timer.Elapsed += DeleteOldMeta;
                }

                if (!m_timer.Enabled)
                {
                    m_timer.Start();
                }
            }
        }

        /// <summary>
        /// Unhooks the handler and disposes the timer. Setting m_timer to null makes the next
        /// StartOldDeletionTimer build a new one.
        /// </summary>
        private void ClearTimer()
        {
            if (m_timer == null) { return; }

            m_timer.Stop();
            m_timer.Elapsed -= DeleteOldMeta;
            m_timer.Dispose();
            m_timer = null;
        }

        private void PauseTimer()
        {
            lock (m_timerLock)
            {
                if (m_timer != null && m_timer.Enabled)
                {
                    m_timer.Stop();
                }
            }
        }
    }
}
