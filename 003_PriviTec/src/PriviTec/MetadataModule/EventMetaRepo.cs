/*
 * Turns camera metadata XML into sound-classification records. OnTakeMeta parses the XML,
 * registers the root's namespaces and checks the notification topic. Only sound-classification
 * events whose Data holds a SimpleItem named State with value true go on from there. Their data
 * items are joined into a semicolon tag, the referenced audio clip is downloaded from the camera,
 * its length is measured and the file is saved under a per-camera Sounds folder. The record is
 * then enqueued through the supplied queue callback and handed to the live event sender, with
 * object ids drawn from one lock-guarded counter per instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using PriviTec.Contracts;
using PriviTec.Log;
using PriviTec.LiveEventMonitor;
using PriviTec.Models;
using static PriviTec.Models.SoundClassification_v1;
using PriviTec.Network;
using NLog;
using NAudio.Wave;
using PriviTec.CommandExecutor;

namespace PriviTec.MetadataModule
{
    public class EventMetaRepo
    {
        private static readonly NLog.Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Receives an action to run against the event queue, so this class never holds the queue
        /// itself and enqueues only through this callback.
        /// </summary>
        private readonly Action<Action<ConcurrentQueue<AICameraMetadata>>> m_modifyEventQ;
        private readonly CameraInfo m_cameraInfo;
        private readonly CameraCgiService m_cameraCgiService = new CameraCgiService();
        private readonly object m_objectIdLock = new object();
        private readonly ILiveEventSender m_liveEventSender;
        /// <summary>
        /// Pairs of attribute order and XPath, sorted by the enum value; this order fixes the field
        /// order inside CustomTag.
        /// </summary>
        private List<KeyValuePair<AttributeOrder, string>> m_lstSoundClassifcationMetaPath;
        /// <summary>
        /// Next object id, starting at 0 for each instance and only advanced under m_objectIdLock.
        /// </summary>
        private long m_objectCount;
        private IDBLocationManagerSound m_dbLocationManagerSound;

        /// <summary>
        /// The path table is built first so it exists before any metadata arrives; liveEventSender
        /// may be null, which GetCountQ and PushSoundClassificationLiveEvent both check for.
        /// </summary>
        public EventMetaRepo(Action<Action<ConcurrentQueue<AICameraMetadata>>> modifyEventQ,
            CameraInfo cameraInfo,
            int capacity,
            ILiveEventSender liveEventSender,
            IDBLocationManagerSound dbLocationManagerSound)
        {
            GetSoundClassificationPath();

            m_modifyEventQ = modifyEventQ;
            m_cameraInfo = cameraInfo;
            m_liveEventSender = liveEventSender;
            m_dbLocationManagerSound = dbLocationManagerSound;
        }

        /// <summary>
        /// Reports the live event sender's queue count, or 0 when no sender was supplied.
        /// </summary>
        public int GetCountQ()
        {
            if(m_liveEventSender == null)
            {
                return 0;
            }

            return m_liveEventSender.GetCountQ();
        }

        public int GetCountEventEnvQ()
        {
            return 0;
        }

        public void Clear()
        {
        }

        /// <summary>
        /// XDocument.Parse throws on malformed XML and nothing here catches it, so that exception
        /// reaches the caller. The root's namespace declarations are registered so the tt and wsnt
        /// prefixes in later XPath queries resolve.
        /// </summary>
        public void OnTakeMeta(MetaInfo metaInfo)
        {
            var xdoc = XDocument.Parse(metaInfo.Meta);
            var nsmgr = new XmlNamespaceManager(new NameTable());
            var tempNamespaces = ReadNamespaces(xdoc);
            foreach (var item in tempNamespaces)
            {
                nsmgr.AddNamespace(item.Key, item.Value);
            }

            var eventType = CheckEventType(xdoc, nsmgr);
            if (eventType == EventXmlEnv.Types.SoundClassification)
            {
                // Push builds the envelope synchronously, but the download and enqueue run
                // asynchronously, so OnTakeMeta returns before the record exists.
                Push(() => CreateSoundClassificationEvent(xdoc, nsmgr, metaInfo.Meta));
            }
        }

        private void GetSoundClassificationPath()
        {
            var order2path = new Dictionary<AttributeOrder, string>
            {
                { AttributeOrder.ClassTypes, "./tt:SimpleItem[@Name='ClassTypes']"},
                { AttributeOrder.AudioURI, "./tt:SimpleItem[@Name='AudioURI']"},
                { AttributeOrder.Score, "./tt:SimpleItem[@Name='Score']"},
                { AttributeOrder.Loudness, "./tt:SimpleItem[@Name='Loudness']"},
                { AttributeOrder.DirectionAsRPY, "./tt:SimpleItem[@Name='DirectionAsRPY']"},
            };

            // OrderBy sorts by the enum's numeric value, not by the order the entries are written
            // above.
            m_lstSoundClassifcationMetaPath = order2path.OrderBy(x => x.Key).ToList();
        }

        private Dictionary<string, string> ReadNamespaces(XDocument xdoc)
        {
            if (xdoc?.Root == null)
            {
                return new Dictionary<string, string>();
            }

            // Only declarations on the root element are read. The default xmlns is stored under
            // the empty prefix, and First keeps one URI per prefix.
            return xdoc.Root.Attributes()
                .Where(a => a.IsNamespaceDeclaration)
                .GroupBy(a => a.Name.Namespace == XNamespace.None ? string.Empty : a.Name.LocalName,
                         a => XNamespace.Get(a.Value))
                .ToDictionary(g => g.Key,
                              g => g.First().NamespaceName);
        }

        private EventXmlEnv.Types CheckEventType(XDocument xdoc, XmlNamespaceManager nsmgr)
        {
            try
            {
                // The topic is lowercased and matched by substring, so any topic text containing
                // SoundClassification in any letter case is accepted.
                var topic = xdoc.XPathSelectElement("./tt:MetadataStream/tt:Event/wsnt:NotificationMessage/wsnt:Topic", nsmgr)?.Value?.ToLowerInvariant();
                if (topic == null)
                {
                    return EventXmlEnv.Types.None;
                }

                if (topic.Contains("SoundClassification".ToLowerInvariant()))
                {
                    return EventXmlEnv.Types.SoundClassification;
                }

                return EventXmlEnv.Types.None;
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
            }

            return EventXmlEnv.Types.None;
        }

        private void Push(Func<EventXmlEnv> createEventXmlEnv)
        {
            OnTakeEventXmlEnv(createEventXmlEnv.Invoke());
        }

        private EventXmlEnv CreateSoundClassificationEvent(XDocument xdoc, XmlNamespaceManager nsmgr, string source)
        {
            var utcTime = GetUtcTime(xdoc, nsmgr);
            // GetUtcTime returns default(DateTime) on any failure, and a null envelope here makes
            // OnTakeEventXmlEnv drop the event.
            if (utcTime == default)
            {
                return default;
            }

            var dataElement = GetDataElement(xdoc, nsmgr);
            if (dataElement == null)
            {
                return null;
            }

            return new EventXmlEnv()
            {
                Type = EventXmlEnv.Types.SoundClassification,
                Nsmgr = nsmgr,
                UtcTime = utcTime,
                Data = dataElement,
                Source = source
            };
        }

        private DateTime GetUtcTime(XDocument xdoc, XmlNamespaceManager nsmgr)
        {
            try
            {
                var utcTimeAttribute = xdoc.XPathSelectElement("./tt:MetadataStream/tt:Event/wsnt:NotificationMessage/wsnt:Message/tt:Message", nsmgr)?.Attribute("UtcTime")?.Value;
                if (utcTimeAttribute == null || utcTimeAttribute == "")
                {
                    m_logger.WriteError("Failed to find UtcTime");
                    return default;
                }

                // ParseExact needs exactly three fractional digits and a trailing Z. A timestamp
                // without milliseconds therefore throws, is logged, and yields default.
                return DateTime.SpecifyKind(DateTime.ParseExact(
                    utcTimeAttribute,
                    "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                    CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
            }

            return default;
        }

        private XElement GetDataElement(XDocument xdoc, XmlNamespaceManager nsmgr)
        {
            try
            {
                var dataElement = xdoc.XPathSelectElement("./tt:MetadataStream/tt:Event/wsnt:NotificationMessage/wsnt:Message/tt:Message/tt:Data", nsmgr);
                if (dataElement == null)
                {
                    m_logger.WriteError("Failed to find Data element");
                    return null;
                }

                return dataElement;
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
            }

            return null;
        }

        private void OnTakeEventXmlEnv(EventXmlEnv env)
        {
            if (env == null)
            {
                return;
            }
            
            // Only items whose State is true produce a record; a missing State counts as false.
            if (!IsStateTrue(env.Data))
            {
                return;
            }

            if (env.Type == EventXmlEnv.Types.SoundClassification)
            {
                // The continuation runs only after the metadata task completes, so the live event
                // always follows the enqueue. The returned task is not awaited, and
                // OnTakeEventXmlEnv returns at once.
                PushSoundClassificationMetadata(env)
                    .ContinueWith(async soundClassification =>
                    {
                        var res = await soundClassification;
                        return PushSoundClassificationLiveEvent(res);
                    });
            }
        }

        private bool IsStateTrue(XElement data)
        {
            // SimpleItem is matched by local name, so its namespace prefix does not matter; the
            // Value comparison ignores case.
            return data.Elements()
                .Where(x => x.Name.LocalName == "SimpleItem" && x.HasAttributes)
                .Where(x => x.Attribute("Name")?.Value == "State")
                .Where(x => x.Attribute("Value")?.Value?.ToLowerInvariant() == "true")
                .Any();
        }

        private async Task<AICameraMetadata> PushSoundClassificationMetadata(EventXmlEnv env)
        {
            var scm = await CreateSoundClassificationMetadata(env);
            if (scm == null)
            {
                return null;
            }

            // The record is enqueued before it is returned, which is what lets the live event
            // follow the enqueue.
            m_modifyEventQ(queueEvent =>
            {
                queueEvent.Enqueue(scm);
            });
            return scm;
        }

        /// <summary>
        /// Returns null when there is no record, no sender, or the sender declines to build an
        /// event; otherwise it pushes the event and returns it.
        /// </summary>
        private LiveEvent PushSoundClassificationLiveEvent(AICameraMetadata soundClassification)
        {
            if (soundClassification == null)
            {
                return null;
            }
            if(m_liveEventSender == null)
            {
                return null;
            }

            var liveEvent = m_liveEventSender.CreateLiveEvent(soundClassification);
            if (liveEvent == null)
            {
                return null;
            }

            m_liveEventSender.PushEvent(liveEvent);
            return liveEvent;
        }
        private async Task<AICameraMetadata> CreateSoundClassificationMetadata(EventXmlEnv env)
        {
            // Each path appends its value, or nothing when the item is absent, then a semicolon,
            // so five paths always give five fields. For example, values a, missing, c, d, e give
            // "a;;c;d;e;".
            var customTag = m_lstSoundClassifcationMetaPath.Aggregate("", (accumulator, pathByOrders) =>
            {
                var path = pathByOrders.Value;
                var targetValue = env.Data.XPathSelectElement(path, env.Nsmgr)?.Attribute("Value")?.Value;

                if(targetValue != null)
                {
                    accumulator += targetValue;
                }

                return accumulator += ";";
            });

            var audioFileUriPath = GetAudioFileUriPath();
            if(audioFileUriPath == null)
            {
                return null;
            }
            // The AudioURI value is read again here, because it is both a tag field and the
            // download location.
            var audioFileUri = env.Data.XPathSelectElement(audioFileUriPath, env.Nsmgr)?.Attribute("Value")?.Value;
            if (audioFileUri == null)
            {
                m_logger.WriteError("Couldn't find an audio uri");
                return null;
            }

            var audioFile = await DownloadAudioFile(audioFileUri);
            // A failed or empty download still yields a record. The leading ";" stands in for the
            // missing length so the tag keeps the same field layout.
            if (audioFile == null || !audioFile.Any())
            {
                m_logger.WriteError("Failed to download an audio file");
                customTag = ";" + customTag;

                return new AICameraMetadata()
                {
                    Guid = Guid.Empty,
                    ObjectId = CreateObjectId(env),
                    CameraName = m_cameraInfo.Guid,
                    EventType = "SoundClassification",
                    EventTime = env.UtcTime,
                    CustomTag = customTag,
                    Snapshot = null,
                    Hitmap = null,
                    ReIDFeatures = null,
                    ChildGuid = Guid.Empty,
                    ParentObjectId = 0,
                    FrontalScore = -1,
                    VectorVersion = "",
                    ParentGuid = Guid.Empty,
                    IsBestshot = 1,
                };
            }

            // MinValue marks a length that could not be read.
            var audioLength = TimeSpan.MinValue;
            try
            {
                using (var ms = new MemoryStream(audioFile))
                using (var reader = new WaveFileReader(ms))
                {
                    audioLength = reader.TotalTime;
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
            }

            
            if (audioLength != TimeSpan.MinValue)
            {
                // The mm:ss format prints only the minutes and seconds parts, so 75 seconds gives
                // "01:15" and any hour component is not shown.
                var strAudioLength = audioLength.ToString(@"mm\:ss");
                customTag = strAudioLength + ";" + customTag;
            }
            else
            {
                customTag = ";" + customTag;
            }

            try
            {
                string fileName = Path.GetFileName(audioFileUri);
                // The folder is chosen by camera guid, event time and the "Sounds" category, and
                // the file name is the last segment of the URI.
                var fullPathName = m_dbLocationManagerSound.GetDBPathName(m_cameraInfo.Guid, env.UtcTime, "Sounds");
                if(Directory.Exists(fullPathName) == false)
                {
                    Directory.CreateDirectory(fullPathName);
                }

                // WriteAllBytes overwrites any existing file with the same name. A write failure
                // is logged and the record is still returned.
                File.WriteAllBytes(Path.Combine(fullPathName, fileName), audioFile);
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception while writing an audio file: {e}");
            }

            return new AICameraMetadata()
            {
                Guid = Guid.Empty,
                ObjectId = CreateObjectId(env),
                CameraName = m_cameraInfo.Guid,
                EventType = "SoundClassification",
                EventTime = env.UtcTime,
                CustomTag = customTag,
                Snapshot = null,
                Hitmap = null,
                ReIDFeatures = null,
                ChildGuid = Guid.Empty,
                ParentObjectId = 0,
                FrontalScore = -1,
                VectorVersion = "",
                ParentGuid = Guid.Empty,
                IsBestshot = 1,
            };
        }

        private async Task<byte[]> DownloadAudioFile(string audioFileUri)
        {
            var request = CameraCGIRequestHelper.GetCgiRequestOfDownloadAudioFile(m_cameraInfo.Address, m_cameraInfo.UserId, m_cameraInfo.Password, audioFileUri);
            var response = await m_cameraCgiService.GetCgiString(request);
            // BinaryContents may be null or empty; the caller treats both as a failed download.
            return response.BinaryContents;
        }

        private string ConvertToBase64(byte[] audioFile)
        {
            return Convert.ToBase64String(audioFile);
        }

        /// <summary>
        /// The lock keeps ids unique across concurrent continuations. Post-increment hands out the
        /// old value, so the first id is 0.
        /// </summary>
        private long CreateObjectId(EventXmlEnv env)
        {
            long objID = 0;
            lock (m_objectIdLock)
            {
                objID = m_objectCount++;
            }

            return objID;
        }

        /// <summary>
        /// Returns the XPath registered for AudioURI, or null if the table has no such entry; the
        /// table built in GetSoundClassificationPath includes it.
        /// </summary>
        private string GetAudioFileUriPath()
        {
            var orders = m_lstSoundClassifcationMetaPath.Where(x => x.Key == AttributeOrder.AudioURI);
            if (orders.Any() == false)
            {
                m_logger.WriteError("No audio uri path defined");
                return null;
            }

            return orders.First().Value;
        }
    }
}
