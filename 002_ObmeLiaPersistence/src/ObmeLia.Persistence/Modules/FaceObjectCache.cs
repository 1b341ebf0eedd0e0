/*
 * Tracks, per camera and parent object id, whether a face bestshot has been recorded, how many
 * goodshots (up to three) have been accepted, and the highest frontal score among them. Callers
 * use TryRecordBestshot and TryRecordGoodshot and proceed only on true; once a bestshot exists,
 * every later goodshot is refused. Entries sit in a concurrent dictionary, each guarded by its own
 * lock. A one-shot timer sweeps out entries not touched within the expiry and rearms itself after
 * each sweep.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using PriviTec.Log;
using System.Timers;

namespace ObmeLia.Persistence.Modules
{
    /// <summary>
    /// Mutable per-object state. Every read and write of its properties in the cache happens while
    /// holding Lock.
    /// </summary>
    internal class FaceObjectCacheEntry
    {
        public readonly object Lock = new object();
        public bool HasBestshot { get; set; }
        public int GoodshotCount { get; set; }
        /// <summary>
        /// Null until the first accepted goodshot, so "no score yet" is distinct from a score of
        /// zero.
        /// </summary>
        public int? MaxGoodshotFrontalScore { get; set; }

        // Timestamp to track the last update time
        public DateTime LastUpdatedAt { get; set; } = DateTime.UtcNow;
    }
    internal class FaceObjectCache
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ConcurrentDictionary<(Guid cameraName, long parentObjectId), FaceObjectCacheEntry> m_cache = new ConcurrentDictionary<(Guid, long), FaceObjectCacheEntry>();
        /// <summary>
        /// The number of goodshots accepted per key before TryRecordGoodshot starts returning
        /// false.
        /// </summary>
        private const int MaxGoodshotCount = 3;
        private readonly TimeSpan m_expiry;
        private readonly System.Timers.Timer m_timer;

        public FaceObjectCache(TimeSpan expiry)
        {
            m_expiry = expiry;
            // Sweeps run every half expiry, so an idle entry is removed between one and one and a
            // half expiry periods after its last update. For example, a 10 minute expiry sweeps
            // every 5 minutes and drops entries after 10 to 15 idle minutes. A zero expiry gives a
            // zero interval, which the Timer constructor rejects.
            m_timer = new System.Timers.Timer(expiry.TotalMilliseconds / 2);
            // One-shot timer, rearmed in the finally block of RemoveExpiredEntries, so a slow
            // sweep never overlaps the next.
            m_timer.AutoReset = false;
            m_timer.Elapsed += RemoveExpiredEntries;
            m_timer.Start();
        }
        public bool TryRecordBestshot(Guid cameraName, long parentObjectId)
        {
            var key = (cameraName, parentObjectId);
            var entry = m_cache.GetOrAdd(key, _ => new FaceObjectCacheEntry());
            lock (entry.Lock)
            {
                // The timestamp is refreshed even when the call is refused, so repeated calls keep
                // the entry alive.
                entry.LastUpdatedAt = DateTime.UtcNow; // Update the timestamp
                if (entry.HasBestshot)
                {
                    return false; // Already has a bestshot
                }
                entry.HasBestshot = true;
                return true;
            }
        }

        /// <summary>
        /// Read-only lookup: it neither creates an entry nor refreshes its timestamp, so it does
        /// not delay expiry.
        /// </summary>
        public int? TryGetMaxGoodshotFrontalScore(Guid cameraName, long parentObjectId)
        {
            var key = (cameraName, parentObjectId);
            if (m_cache.TryGetValue(key, out var entry))
            {
                lock (entry.Lock)
                {
                    return entry.MaxGoodshotFrontalScore;
                }
            }
            return null; // No entry found
        }
        public bool TryRecordGoodshot(Guid cameraName, long parentObjectId, int frontalScore)
        {
            var key = (cameraName, parentObjectId);
            var entry = m_cache.GetOrAdd(key, _ => new FaceObjectCacheEntry());
            lock (entry.Lock)
            {
                entry.LastUpdatedAt = DateTime.UtcNow; // Update the timestamp
                if (entry.HasBestshot || entry.GoodshotCount >= MaxGoodshotCount)
                {
                    return false; // Already has a bestshot or max goodshots
                }
                // Keeps the running maximum. Scores 40, 70 and 55 leave 70 with a count of 3, and
                // a fourth call is refused before reaching here.
                entry.MaxGoodshotFrontalScore = entry.MaxGoodshotFrontalScore.HasValue
                    ? Math.Max(entry.MaxGoodshotFrontalScore.Value, frontalScore)
                    : frontalScore;
                entry.GoodshotCount++;

                return true;
            }
        }
        private void RemoveExpiredEntries(Object source, ElapsedEventArgs e)
        {
            m_timer.Stop();
            try
            {
                var now = DateTime.UtcNow;
                // ConcurrentDictionary allows removal during enumeration, so entries can be
                // dropped inside this loop.
                foreach (var entry in m_cache)
                {
                    lock (entry.Value.Lock)
                    {
                        if (now - entry.Value.LastUpdatedAt >= m_expiry)
                        {
                            m_cache.TryRemove(entry.Key, out _);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the finally block still rearms the timer.
                m_logger.WriteError($"FaceObjectCache.RemoveExpiredEntries Exception {ex}");
            }
            finally
            {
                m_timer.Start();
            }
        }
    }
}
