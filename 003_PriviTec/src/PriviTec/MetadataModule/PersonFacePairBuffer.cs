/*
 * Pairs person and face detections that arrive separately in camera metadata, and hands each one
 * to a caller-supplied callback as a GenerateAICameraMetadataParam. Pairs are keyed by the
 * person's object id; a face finds its person through its Parent attribute. SaveOrMatch_Person and
 * SaveOrMatch_Face take a per-key lock and look for the other half. If it is buffered, they emit
 * the face first and then the person, which carries the face's Guid and frontal score; if not,
 * they store their own half with a timestamp. A timer emits entries older than ten seconds without
 * a partner. XML parsing and ReID vector extraction are done by functions passed to the
 * constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Timers;
using static NLog.LogManager;
using static PriviTec.Log.PluginLoggerExtension;
using PriviTec.Models;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
namespace PriviTec.MetadataModule
{
    /// <summary>
    /// Each buffer value holds one pending half and the time it was stored. Every add in this class
    /// sets either a ParentContext (person) or a ChildContext (face), and leaves the other null.
    /// </summary>
    public class PersonFacePairBuffer
    {
        private static readonly NLog.Logger m_logger = GetCurrentClassLogger();

        // Within the range of a key, ensure thread safety for operations involving both check-then-act and contains-and-removal.
        private readonly ConcurrentDictionary<long, (ParentContext parentContext, ChildContext childContext, DateTime dt)> m_buffer;
        /// <summary>
        /// Holds one lock object per key. It is created on demand and removed in the finally block
        /// of each operation, so an entry exists only while some thread is working on that key.
        /// </summary>
        private readonly ConcurrentDictionary<long, object> m_bufferLocks;

        /// <summary>
        /// Receives every emitted parameter. When a pair matches, it is called for the face before
        /// the person.
        /// </summary>
        private readonly Action<GenerateAICameraMetadataParam> m_savePersonFaceEvent;
        /// <summary>
        /// Turns a person appearance node into the numeric id that
        /// CreateGenerateAICameraMetadataParam renders as hex.
        /// </summary>
        private readonly Func<XmlNode, XmlNamespaceManager , ulong> m_parseXmlObjPersonInfo;
        private readonly Func<XmlNode, XmlNamespaceManager , ulong> m_parseXmlObjFaceInfo;
        private readonly Func<XmlNode, XmlNamespaceManager , ReIDInfoResult> m_parseXmlObjReIDInfo;
        /// <summary>
        /// Returns (ok, vector, frontal score). The vector and score are used only when ok is true.
        /// </summary>
        private readonly Func<ReIDInfoResult, Tuple<bool, float[], int>> m_getReIdVector;

        /// <summary>
        /// A System.Timers.Timer, so Elapsed runs on a thread-pool thread. StartOldDeletionTimer
        /// creates it lazily.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// Guards the creation, starting and stopping of m_timer.
        /// </summary>
        private readonly object m_timerLock = new object();
        private Stopwatch m_stopwatch = new Stopwatch();

        /// <summary>
        /// Used only in log messages.
        /// </summary>
        private string m_ipAddress;

        /// <summary>
        /// Keeps what is needed to build the metadata parameter later, when the matching half
        /// arrives or the entry expires.
        /// </summary>
        private class XmlWithImage
        {
            public XmlObjectEnv Xml { get; }
            public MetaImageInfo Image { get; }
            public long ObjectId { get; }
            public XmlNode AppearanceNode { get; }

            public XmlWithImage(XmlObjectEnv xml, MetaImageInfo image, long objectId, XmlNode appearanceNode)
            {
                Xml = xml;
                Image = image;
                ObjectId = objectId;
                AppearanceNode = appearanceNode;
            }
        }

        /// <summary>
        /// The buffered person half. Its Guid becomes the person's guid when it is emitted, whether
        /// paired or expired.
        /// </summary>
        private class ParentContext
        {
            public Guid Guid { get; }
            public XmlWithImage Content { get; }

            public ParentContext(Guid guid, XmlWithImage content)
            {
                Guid = guid;
                Content = content;
            }
        }

        /// <summary>
        /// The buffered face half, stored under ParentId. When paired, its Guid is passed to the
        /// person as childGuid.
        /// </summary>
        private class ChildContext
        {
            public Guid Guid { get; }
            public XmlWithImage Content { get; }
            public long ParentId { get; }

            public ChildContext(Guid guid, XmlWithImage content, long parentId)
            {
                Guid = guid;
                Content = content;
                ParentId = parentId;
            }
        }

        /// <summary>
        /// capacity sets the initial size of both dictionaries. The expiry timer starts here, so
        /// sweeping begins as soon as the buffer exists.
        /// </summary>
        public PersonFacePairBuffer(
            string ipAddress,
            int capacity,
            Action<GenerateAICameraMetadataParam> savePersonFaceEvent,
            Func<XmlNode, XmlNamespaceManager , ulong> parseXmlObjPersonInfo,
            Func<XmlNode, XmlNamespaceManager , ulong> parseXmlObjFaceInfo,
            Func<XmlNode, XmlNamespaceManager , ReIDInfoResult> parseXmlObjReIDInfo,
            Func<ReIDInfoResult, Tuple<bool, float[], int>> getReIdVector)
        {
            m_ipAddress = ipAddress;
            m_buffer = new ConcurrentDictionary<long, (ParentContext, ChildContext, DateTime)>(concurrencyLevel: 3, capacity);
            m_bufferLocks = new ConcurrentDictionary<long, object>(concurrencyLevel: 3, capacity);
            m_savePersonFaceEvent = savePersonFaceEvent;
            m_parseXmlObjPersonInfo = parseXmlObjPersonInfo;
            m_parseXmlObjFaceInfo = parseXmlObjFaceInfo;
            m_parseXmlObjReIDInfo = parseXmlObjReIDInfo;
            m_getReIdVector = getReIdVector;

            StartOldDeletionTimer();
        }

        /// <summary>
        /// Counts pending halves, not pairs.
        /// </summary>
        public int GetBufferCount() => m_buffer.Count;

        /// <summary>
        /// Buffered halves are dropped without being emitted. The timer is disposed, so expiry
        /// sweeps stop unless StartOldDeletionTimer runs again.
        /// </summary>
        public void Clear()
        {
            ClearTimer();
            m_buffer.Clear();
        }

        /// <summary>
        /// Emits a person-face pair if a face is already waiting under this person id. Otherwise it
        /// buffers the person until a face arrives or the sweep expires it.
        /// </summary>
        public void SaveOrMatch_Person(long personObjectId, XmlObjectEnv personObjectEnv, MetaImageInfo personImageInfo, XmlNode personAppearanceNode)
        {
            // The loop repeats only through the continue below, after a stale lock object was
            // taken.
            while (true)
            {
                var bufferLock = m_bufferLocks.GetOrAdd(personObjectId, _ => new object());
                lock (bufferLock)
                {
                    // Between GetOrAdd and acquiring the lock, the previous holder's finally may
                    // have removed this object, and another thread may have added a fresh one.
                    // Holding a stale object would not exclude that thread, so the lock is
                    // released and fetched again.
                    if (!m_bufferLocks.TryGetValue(personObjectId, out var currentLock) || currentLock != bufferLock)
                        continue;
                    try
                    {
                        // TryRemove takes the entry out first, so any branch that does not add it
                        // back leaves the key empty.
                        if (m_buffer.TryRemove(personObjectId, out var bufferedData))
                        {
                            // On this error the removed entry is discarded and the incoming person
                            // is not stored.
                            if (bufferedData.parentContext == null && bufferedData.childContext == null)
                            {
                                m_logger.WriteError("Both parent and child context cannot be null at the same time");
                                return;
                            }

                            if (bufferedData.childContext != null) // Face
                            {
                                var faceGenerateAICameraMetadataParam = CreateGenerateAICameraMetadataParam("Face", bufferedData.childContext.Content.Xml, bufferedData.childContext.Content.Image, 
                                    bufferedData.childContext.Guid, Guid.Empty, 
                                    bufferedData.childContext.Content.ObjectId, personObjectId, bufferedData.childContext.Content.AppearanceNode, -1);
                                m_savePersonFaceEvent(faceGenerateAICameraMetadataParam);

                                // The person gets a new Guid, links to the face through childGuid
                                // and takes the face's frontal score, or -1 if the face parameter
                                // is null.
                                var personGenerateAICameraMetadataParam = CreateGenerateAICameraMetadataParam("Person", personObjectEnv, personImageInfo, 
                                    Guid.NewGuid(), bufferedData.childContext.Guid, 
                                    personObjectId, 0, personAppearanceNode, faceGenerateAICameraMetadataParam?.FrontalScore ?? -1);
                                m_savePersonFaceEvent(personGenerateAICameraMetadataParam);

                                m_logger.WriteDebug($"Matched using Person: {m_ipAddress}, PersonObjectId: {personGenerateAICameraMetadataParam?.ObjId}, FaceObjectId: {faceGenerateAICameraMetadataParam?.ObjId}");
                                return;
                            }
                            else // Person -> update data only
                            {
                                // Another person with the same id is still buffered. It is
                                // replaced by this one, with a new Guid and a fresh timestamp, and
                                // the earlier person is not emitted.
                                var content = new XmlWithImage(personObjectEnv, personImageInfo, personObjectId, personAppearanceNode);
                                var newPerson = (new ParentContext(Guid.NewGuid(), content), (ChildContext)null, DateTime.Now);
                                m_buffer.AddOrUpdate(personObjectId, newPerson, (k, v) => newPerson);
                            }

                            m_logger.WriteDebug($"Person updated, {m_ipAddress}, ObjectId: {personObjectId}");
                        }
                        else
                        {
                            // Nothing is waiting under this id, so the person is stored to wait
                            // for its face.
                            var content = new XmlWithImage(personObjectEnv, personImageInfo, personObjectId, personAppearanceNode);
                            var newPerson = (new ParentContext(Guid.NewGuid(), content), (ChildContext)null, DateTime.Now);
                            m_buffer.TryAdd(personObjectId, newPerson);

                            m_logger.WriteDebug($"Person added, {m_ipAddress}, ObjectId: {personObjectId}");
                        }
                    }
                    finally
                    {
                        // Removing the lock entry makes threads already waiting on this object
                        // fail the check above and retry with a new one.
                        m_bufferLocks.TryRemove(personObjectId, out _);
                    }
                }
                // Normal exit after the locked section; only the continue goes back to the loop.
                return;
            }
        }

        /// <summary>
        /// Mirror of SaveOrMatch_Person for faces, keyed by the face's Parent attribute rather than
        /// its own object id.
        /// </summary>
        public void SaveOrMatch_Face(long faceObjectId, XmlObjectEnv faceObjectEnv, MetaImageInfo faceImageInfo, XmlNode faceAppearanceNode)
        {
            // A face without a Parent attribute cannot be paired, so it is emitted at once with
            // parentId 0 and frontal score -1.
            var parentAttr = faceObjectEnv.ObjectNode.Attributes?["Parent"]?.Value;
            if (parentAttr == null)
            {
                var faceGenerateAICameraMetadataParam = CreateGenerateAICameraMetadataParam("Face", faceObjectEnv, faceImageInfo, 
                    Guid.NewGuid(), Guid.Empty, 
                    faceObjectId, 0, faceAppearanceNode, -1);
                m_savePersonFaceEvent(faceGenerateAICameraMetadataParam);
                return;
            }

            // Convert.ToInt64 throws on a non-numeric or out-of-range value, and the exception
            // reaches the caller before any lock is taken. For example, Parent="42" gives key 42.
            var parentId = Convert.ToInt64(parentAttr);
            while (true)
            {
                var bufferLock = m_bufferLocks.GetOrAdd(parentId, _ => new object());
                lock (bufferLock)
                {
                    if (!m_bufferLocks.TryGetValue(parentId, out var currentLock) || currentLock != bufferLock)
                        continue;
                    try
                    {
                        // No coordinates for faces, so expect that a frontal score will always arrive and operate based on that
                        if (m_buffer.TryRemove(parentId, out var bufferedData))
                        {
                            if (bufferedData.parentContext == null && bufferedData.childContext == null)
                            {
                                m_logger.WriteError("Both parent and child context cannot be null at the same time");
                                return;
                            }

                            // The face is emitted with a fresh Guid. The buffered person follows,
                            // keeping its own Guid, with childGuid set to the face's Guid and the
                            // face's frontal score.
                            if (bufferedData.parentContext != null) // When the person arrives first.
                            {
                                var thisGuid = Guid.NewGuid();
                                var faceGenerateAICameraMetadataParam = CreateGenerateAICameraMetadataParam("Face", faceObjectEnv, faceImageInfo, 
                                    thisGuid, Guid.Empty, 
                                    faceObjectId, parentId, faceAppearanceNode, -1);
                                m_savePersonFaceEvent(faceGenerateAICameraMetadataParam);

                                var personGenerateAICameraMetadataParam = CreateGenerateAICameraMetadataParam("Person", bufferedData.parentContext.Content.Xml, bufferedData.parentContext.Content.Image, 
                                    bufferedData.parentContext.Guid, thisGuid, 
                                    bufferedData.parentContext.Content.ObjectId, 0, bufferedData.parentContext.Content.AppearanceNode, faceGenerateAICameraMetadataParam.FrontalScore);
                                m_savePersonFaceEvent(personGenerateAICameraMetadataParam);

                                m_logger.WriteDebug($"Match using Face: {m_ipAddress}, PersonObjectId: {personGenerateAICameraMetadataParam.ObjId}, FaceObjectId: {faceGenerateAICameraMetadataParam.ObjId}");
                                return;
                            }
                            else // Face only
                            {
                                // An earlier face for the same parent is replaced by this one and
                                // is not emitted.
                                var content = new XmlWithImage(faceObjectEnv, faceImageInfo, faceObjectId, faceAppearanceNode);
                                var newFace = ((ParentContext)null, new ChildContext(Guid.NewGuid(), content, parentId), DateTime.Now);
                                m_buffer.AddOrUpdate(parentId, newFace, (k, v) => newFace);
                            }

                            m_logger.WriteDebug($"Face updated, {m_ipAddress}, ObjectId: {faceObjectId}");
                        }
                        else
                        {
                            // The face is stored under the parent id so that SaveOrMatch_Person
                            // can find it by its own object id.
                            var content = new XmlWithImage(faceObjectEnv, faceImageInfo, faceObjectId, faceAppearanceNode);
                            var newFace = ((ParentContext)null, new ChildContext(Guid.NewGuid(), content, parentId), DateTime.Now);
                            m_buffer.TryAdd(parentId, newFace);

                            m_logger.WriteDebug($"Face added, {m_ipAddress}, ObjectId: {faceObjectId}");
                        }
                    }
                    finally
                    {
                        m_bufferLocks.TryRemove(parentId, out _);
                    }
                }
                return;
            }
        }


        /// <summary>
        /// Builds one output parameter. ReID data comes from the object node, while the appearance
        /// id comes from appearanceNode. parentId and childGuid are passed through unchanged.
        /// </summary>
        private GenerateAICameraMetadataParam CreateGenerateAICameraMetadataParam(
            string type, XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo, Guid guid, Guid childGuid, long objectId, long parentId,
            XmlNode appearanceNode, int frontalScoreFromFace)
        {

            XmlNode reIDNode = null;

            try
            {
                // The tt prefix is resolved through Nsmgr. If the XPath throws, for example
                // because the prefix is undefined, the method returns null instead of a parameter.
                reIDNode = xmlObjectEnv.ObjectNode.SelectSingleNode("tt:Appearance/tt:ReID", xmlObjectEnv.Nsmgr);
            }
            catch (Exception ex)
            {
                m_logger.WriteError("tt:Appearance/tt:ReID exception " + ex.ToString());
                return null;
            }
            
            ulong appearanceId = 0;
            float[] reIdVec = null;
            int frontalScore = -1;
            string reIdVersion = null; // possible ""

            // ReID
            if (reIDNode != null)
            {
                // The vector and frontal score are set only when parsing succeeds and the vector
                // getter reports ok; otherwise they stay null and -1. The version is kept as soon
                // as parsing succeeds.
                var res = m_parseXmlObjReIDInfo(reIDNode, xmlObjectEnv.Nsmgr);
                if (res != null && res.Success == true)
                {
                    reIdVersion = res.Version;
                    var reidTuple = m_getReIdVector(res);
                    if (reidTuple.Item1)
                    {
                        reIdVec = reidTuple.Item2;
                        frontalScore = reidTuple.Item3;
                    }
                }
            }

            // Person/Face info
            if (type == "Person")
            {
                // For persons, the score from the face replaces any score from the person's own
                // ReID, so an unpaired person always gets -1.
                appearanceId = m_parseXmlObjPersonInfo(appearanceNode, xmlObjectEnv.Nsmgr);
                frontalScore = frontalScoreFromFace;
            }
            else if (type == "Face")
            {
                // Faces keep the frontal score from their own ReID vector.
                appearanceId = m_parseXmlObjFaceInfo(appearanceNode, xmlObjectEnv.Nsmgr);
            }

            // The appearance id becomes uppercase hex without a prefix, for example 255 gives
            // "FF". A type other than Person or Face leaves it at 0, which gives "0".
            var identification = appearanceId.ToString("X");

            return new GenerateAICameraMetadataParam(
                xmlObjectEnv, metaImageInfo, guid, childGuid, type, objectId, identification, parentId, reIdVec, frontalScore, reIdVersion);

        }

        /// <summary>
        /// Timer handler that emits entries too old to expect a partner, without pairing them, and
        /// then restarts the timer.
        /// </summary>
        private void DeleteOldMeta(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (m_timerLock)
                {
                    // The timer auto-resets every 10 s. Stopping it here keeps a slow sweep from
                    // overlapping with the next tick.
                    PauseTimer();
                }

                // Combined with the 10 s interval, an entry can wait almost 20 s. An entry stored
                // 1 s after a sweep is 9 s old at the next tick and is skipped; it goes at the
                // tick after that.
                var dtThreshold = DateTime.Now.AddSeconds(-10);
                // ToList takes a snapshot. If an entry is matched in the meantime, TryRemove fails
                // below and the entry is skipped.
                foreach (var item in m_buffer.Where(x => x.Value.dt < dtThreshold).ToList())
                {
                    while (true)
                    {
                        var bufferLock = m_bufferLocks.GetOrAdd(item.Key, _ => new object());
                        lock (bufferLock)
                        {
                            // continue retries the same key with a fresh lock object, as in
                            // SaveOrMatch_Person.
                            if (!m_bufferLocks.TryGetValue(item.Key, out var currentLock) || currentLock != bufferLock)
                                continue;
                            try
                            {
                                if (m_buffer.TryRemove(item.Key, out var bufferedData))
                                {
                                    if (bufferedData.parentContext == null && bufferedData.childContext == null)
                                    {
                                        m_logger.WriteError("Both parent and child context cannot be null at the same time");
                                        // This return leaves the whole sweep, so the remaining old
                                        // entries wait for the next tick. The outer finally still
                                        // restarts the timer.
                                        return;
                                    }

                                    // An expired person is emitted with Guid.Empty as childGuid
                                    // and frontal score -1.
                                    if (bufferedData.parentContext != null)
                                    {
                                        GenerateAICameraMetadataParam personGenerateAICameraMetadataParam = CreateGenerateAICameraMetadataParam("Person", bufferedData.parentContext.Content.Xml, bufferedData.parentContext.Content.Image, 
                                            bufferedData.parentContext.Guid, Guid.Empty, 
                                            bufferedData.parentContext.Content.ObjectId, 0, bufferedData.parentContext.Content.AppearanceNode, -1);
                                        m_savePersonFaceEvent(personGenerateAICameraMetadataParam);

                                        m_logger.WriteDebug($"Remove old Person data : {m_ipAddress}, ObjectId : {item.Key}, DT : {bufferedData.dt}");
                                    }
                                    else if (bufferedData.childContext != null)
                                    {
                                        // An expired face keeps its ParentId, so the link to its
                                        // person id is still reported.
                                        GenerateAICameraMetadataParam faceGenerateAICameraMetadataParam = CreateGenerateAICameraMetadataParam("Face", bufferedData.childContext.Content.Xml, bufferedData.childContext.Content.Image, 
                                            bufferedData.childContext.Guid, Guid.Empty, 
                                            bufferedData.childContext.Content.ObjectId, bufferedData.childContext.ParentId, bufferedData.childContext.Content.AppearanceNode, -1);
                                        m_savePersonFaceEvent(faceGenerateAICameraMetadataParam);

                                        m_logger.WriteDebug($"Remove old Face data : {m_ipAddress}, ObjectId : {item.Key}, DT : {bufferedData.dt}");
                                    }
                                }
                            }
                            finally
                            {
                                m_bufferLocks.TryRemove(item.Key, out _);
                            }
                        }
                        // Moves on to the next snapshot item once the key has been handled.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, since nothing handles exceptions from
                // this timer callback.
                m_logger.WriteError("Exception " + ex.ToString());
            }
            finally
            {
                // Runs on every exit path, including the error return above, so sweeping
                // continues.
                StartOldDeletionTimer();
            }
        }

        /// <summary>
        /// Creates the 10000 ms timer on first use and starts it only if it is stopped, so repeated
        /// calls are harmless.
        /// </summary>
        private void StartOldDeletionTimer()
        {
            lock (m_timerLock)
            {
                if (m_timer == null)
                {
                    m_timer = new Timer(10000);
                    m_timer.Elapsed += DeleteOldMeta;
                }

                if (!m_timer.Enabled)
                {
                    m_timer.Start();
                }
            }
        }

        /// <summary>
        /// Unsubscribes and disposes the timer and nulls it, so a later StartOldDeletionTimer
        /// builds a new one.
        /// </summary>
        private void ClearTimer()
        {
            if (m_timer == null)
                return;

            m_timer.Stop();
            m_timer.Elapsed -= DeleteOldMeta;
            m_timer.Dispose();
            m_timer = null;
        }

        /// <summary>
        /// Called inside DeleteOldMeta's own lock on m_timerLock. Monitor locks are re-entrant, so
        /// taking it again here does not block.
        /// </summary>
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
