/*
 * Turns one camera's XML analytics metadata into AICameraMetadata events and hands them to queues
 * the owner supplies. OnTakeMeta loads a document and sorts each Object of its first Frame into
 * one of six cases, by whether it has ReID, ImageRef or CandidateImageRef. Objects with an image
 * reference are registered in the per-camera VideoAnalyticsMetaBuffer, which also receives raw
 * images from PushRawImage. Both halves come back together in OnTakeXmlObjEventImage. Other
 * objects become events at once or go to the hitmap queue. A separate entry point pulls barcodes
 * out by regex when the XML will not load.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using System.Linq;
using System.Collections.Concurrent;
using System.Xml.Linq;
using PriviTec.Models;
using NLog;
using OneOf;
using PriviTec.LiveEventMonitor;
using System.Diagnostics;
using PriviTec.Utils;
using System.Text.RegularExpressions;
using System.Drawing;
using PriviTec.Contracts;
using PriviTec.Log;

namespace PriviTec.MetadataModule
{
    /// <summary>
    /// One instance serves a single camera. The constructor binds the pair repository and the meta
    /// buffer to cameraInfo.Address, and every event built here carries cameraInfo.Guid as its
    /// CameraName. Events leave only through m_modifyEventQ, plus the optional live-event and
    /// analytics senders.
    /// </summary>
    public class VideoAnalyticsMetaRepo
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        // Compiled regexes for the fallback barcode parsing
        private static readonly Regex s_frameRegex = new Regex(
            @"<tt:Frame\s+UtcTime=""([^""]+)""[^>]*>(.*?)</tt:Frame>",
            RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Group 1 captures the digits of ObjectId, which must be the first attribute after the tag
        /// name. With Singleline, the lazy .*? ends the match at the first closing
        /// &lt;/tt:Object&gt;, so a nested Object would cut the outer one short. The whole match,
        /// not a group, is later searched for barcode data.
        /// </summary>
        private static readonly Regex s_objectRegex = new Regex(
            @"<tt:Object\s+ObjectId=""(\d+)""[^>]*>.*?</tt:Object>",
            RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches only barcode text wrapped in a CDATA section inside &lt;tt:Data&gt;, so plain
        /// text in Data is not found by the regex fallback. The XDocument path reads the element's
        /// value either way.
        /// </summary>
        private static readonly Regex s_dataRegex = new Regex(
            @"<tt:Data><!\[CDATA\[(.*?)\]\]></tt:Data>",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Obtained per camera address with the constructor's capacity. ParseXmlObjWithReID saves
        /// an object here when it has no partner yet, and later takes the stored pair back out to
        /// build one combined event.
        /// </summary>
        private readonly ParentChildPairRepo m_vehicleLicensePlatePairRepo;
        /// <summary>
        /// The hitmap queue itself is never held here. This delegate receives a lambda and applies
        /// it to the owner's queue, so the owner decides how access to the queue is guarded.
        /// </summary>
        private readonly Action<Action<ConcurrentQueue<List<XmlObjectEnv>>>> m_modifyHitmapQ;
        /// <summary>
        /// Every finished AICameraMetadata leaves this class through this delegate, whether it
        /// comes from the barcode paths, the image-less GoodShot path or the image-paired path.
        /// </summary>
        private readonly Action<Action<ConcurrentQueue<AICameraMetadata>>> m_modifyEventQ;
        /// <summary>
        /// Called with a function that turns the owner's bounding-box list into a hitmap.
        /// GetHitmap32FromBoundingBox passes a function that also removes the boxes it consumed
        /// from that list.
        /// </summary>
        private readonly Func<Func<List<ObjBoundingBox>, ObjHitmap>, ObjHitmap> m_getHitmapFromBoundingBox;

        /// <summary>
        /// The width and height limits are read only by ResizeBestshot, where 400 / 300 ≈ 1.333 is
        /// the aspect ratio that decides which side limits the resize.
        /// </summary>
        private float m_maxSaveWidth = 400;
        private float m_maxSaveHeight = 300;
        private bool m_useResize = true;
        /// <summary>
        /// Supplies the Guid stamped into every event's CameraName, and the UseFisheyeRotation
        /// value that chooses between RotateCropImage and CropImage.
        /// </summary>
        private CameraInfo m_cameraInfo;
        /// <summary>
        /// Filled once by GetFFPath, sorted by the enum key. parseXmlObjFFVehicleInfo walks it in
        /// that order to build a semicolon-separated tag.
        /// </summary>
        private List<KeyValuePair<ffVehicle_v1.AttributeOrder, string>> m_lstFFMetaPath;
        /// <summary>
        /// Each entry pairs a path, relative to an Appearance or Extension node, with the name of
        /// the source it is read from: "Vehicle", "LicensePlate" or "AccessLabel".
        /// ParseXmlOnvifObjListFFVehicleInfo dispatches on that name.
        /// </summary>
        private List<KeyValuePair<ffVehicle_v1.AttributeOrder, Tuple<string, string>>> m_lstOnvifMetaPath;

        /// <summary>
        /// Keyed store where XML object entries and raw images meet. PushRawImage and the
        /// image-bearing classification cases both register OnTakeXmlObjEventImage with it, each
        /// supplying only its own half.
        /// </summary>
        private VideoAnalyticsMetaBuffer m_videoAnalyticsMetaBuffer;
        /// <summary>
        /// May be null. In that case PushLiveEvent returns null without building a live event.
        /// </summary>
        private ILiveEventSender m_liveEventSender;
        /// <summary>
        /// May be null. Every call site uses ?., so a null sender only skips analytics publishing
        /// and the event is still queued.
        /// </summary>
        private IAnalyticsEventSender m_analyticsEventSender;

        // BarcodeResult class for fallback regex parsing
        private class BarcodeResult
        {
            public long ObjectId { get; set; }
            public string Barcode { get; set; }
            public DateTime UtcTime { get; set; }

            public BarcodeResult(long objectId, string barcode, DateTime utcTime)
            {
                ObjectId = objectId;
                Barcode = barcode;
                UtcTime = utcTime;
            }
        }

        /// <summary>
        /// Empty marker returned by ParseXmlObjWithReID when an object was saved in the pair
        /// repository to wait for its partner. Every caller ignores it, so no event is produced for
        /// that call.
        /// </summary>
        private class OnvifModeRoadAIMetadata
        {
        }

        /// <summary>
        /// Empty marker for any failure inside ParseXmlObjWithReID. Callers drop it without further
        /// logging; the reason was already logged where it was returned.
        /// </summary>
        private class ParseError
        {
        }

        /// <summary>
        /// GetFFPath runs first so both path lists exist before any parsing can happen. Each
        /// factory delegate is called once with cameraInfo.Address, so the pair repository (sized
        /// by capacity) and the meta buffer come from the owner per camera.
        /// </summary>
        public VideoAnalyticsMetaRepo
        (
            Func<string, int, ParentChildPairRepo> getVehicleLicensePlatePairRepo,
            Action<Action<ConcurrentQueue<List<XmlObjectEnv>>>> modifyHitmapQ,
            Action<Action<ConcurrentQueue<AICameraMetadata>>> modifyEventQ,
            Func<Func<List<ObjBoundingBox>, ObjHitmap>, ObjHitmap> getHitmapFromBoundingBox,
            Func<string, VideoAnalyticsMetaBuffer> videoAnalyticsMetaBuffer,
            CameraInfo cameraInfo,
            int capacity,
            ILiveEventSender liveEventSender,
            IAnalyticsEventSender analyticsEventSender
        )
        {
            GetFFPath();

            m_vehicleLicensePlatePairRepo = getVehicleLicensePlatePairRepo.Invoke(cameraInfo.Address, capacity);
            m_modifyHitmapQ = modifyHitmapQ;
            m_modifyEventQ = modifyEventQ;
            m_getHitmapFromBoundingBox = getHitmapFromBoundingBox;
            m_videoAnalyticsMetaBuffer = videoAnalyticsMetaBuffer.Invoke(cameraInfo.Address);
            m_cameraInfo = cameraInfo;

            m_liveEventSender = liveEventSender;
            m_analyticsEventSender = analyticsEventSender;
        }

        /// <summary>
        /// Empties both per-camera stores. This drops any unpaired vehicle or plate objects, and
        /// any XML entries or images still waiting for their other half under a key.
        /// </summary>
        public void Clear()
        {
            m_vehicleLicensePlatePairRepo.Clear();
            m_videoAnalyticsMetaBuffer.Clear();
        }

        /// <summary>
        /// 넘어온 데이터를 처리 큐에 넣는다.
        /// </summary>
        /// <param name="metaImageInfo"></param>
        public void PushRawImage(MetaImageInfo metaImageInfo)
        {
            // Only the image half is given here, with a null XML entry. The XML half reaches the
            // buffer from ProcessReIDWithImageRef, ProcessReIDWithCandidateImageRef or
            // ProcessNoReIDWithImageRef. Those calls use keys holding just the ObjectId, and the
            // shared callback takes both halves as one tuple.
            m_videoAnalyticsMetaBuffer.GetOrAddMeta(metaImageInfo.Key, null, metaImageInfo, OnTakeXmlObjEventImage);
        }

        /// <summary>
        /// 태스크가 처리 큐에서 데이터를 꺼내온다.
        /// Coarse Classification → Refined Classification → Event Creation 파이프라인
        /// </summary>
        /// <param name="metaInfo"></param>
        public void OnTakeMeta(MetaInfo metaInfo)
        {
            // STEP 1: Coarse Classification - 객체 분류
            var classifiedObjects = ClassifyObjects(metaInfo);
            // An empty list also comes back when the XML does not load, the root namespaces cannot
            // be registered, or no VideoAnalytics, Frame or Object node exists. All of these end
            // here. A list of only InvalidObject entries is not empty and goes on to be logged per
            // object.
            if (classifiedObjects.Count == 0)
            {
                return; // 분류된 객체가 없으면 조기 종료
            }

            // STEP 2 & 3: Refined Classification & Event Creation
            ProcessClassifiedObjects(classifiedObjects);
        }

        /// <summary>
        /// If the parser is interrupted by XML parsing exceptions due to Video Analytics composition restrictions,
        /// use regular expressions to collect only the barcode information to prevent event loss and pass it to the message queue.
        /// </summary>
        /// <param name="metaInfo"></param>
        public void ParseBarcodeUsingRegexWhenException(MetaInfo metaInfo)
        {
            // Declared before the try for two reasons. The regex fallback can replace it, and
            // results gathered before an unexpected exception are still enqueued below.
            var barcodeResults = new List<BarcodeResult>();

            // XDocument is tried first, and only an XmlException switches to the regex scan.
            // XDocument matches elements by namespace URI whatever prefix the camera used, whereas
            // the regex needs the literal "tt:" prefix.
            try
            {
                // Load XML document
                var xmlDoc = XDocument.Parse(metaInfo.Meta);

                // If namespace is defined, i.e. if there is a prefix in the XML
                XNamespace ns = "http://www.onvif.org/ver10/schema";

                // Find all Frame elements
                var frames = xmlDoc.Descendants(ns + "VideoAnalytics")
                                    .Descendants(ns + "Frame");

                // Each Frame contributes the barcodes of all its Object descendants. Every one of
                // them is stamped with that frame's UtcTime.
                foreach (var frame in frames)
                {
                    var results = ParseBarcodeFromFrame(frame, ns);
                    barcodeResults.AddRange(results);
                }
            }
            catch (System.Xml.XmlException ex)
            {
                // XDocument.Parse reads the whole document before returning, so this exception
                // always comes from it. It is raised before any frame is examined, and the list is
                // still empty at that point.
                m_logger.WriteError($"Failed to parse XML, use Regex method: {ex.Message}");
                // The regex scan works on the raw text and needs no well-formed XML. A document
                // that is malformed only outside its Frame elements can still yield every barcode
                // here.
                barcodeResults = ParseWithRegexOnly(metaInfo.Meta);
            }
            catch (Exception ex)
            {
                // Unexpected exception
                m_logger.WriteError($"Unexpected error during XML parsing {ex}");
            }

            // Enqueue a barcode event for each parsed result
            foreach (var result in barcodeResults)
            {
                // Each barcode becomes a standalone event: empty Guid, no snapshot or hitmap,
                // IsBestshot 1 and FrontalScore −1, the same shape ParseXmlBarcodeObj builds.
                // EventTime comes from the frame's UtcTime rather than from the current clock.
                var aiCameraEvent = new AICameraMetadata
                {
                    Guid = Guid.Empty,
                    CameraName = m_cameraInfo.Guid,
                    EventTime = result.UtcTime,
                    EventType = "Barcode",
                    ObjectId = result.ObjectId,
                    CustomTag = result.Barcode,
                    Hitmap = "",  // Hitmap is not required for Barcode object
                    Snapshot = "",
                    ReIDFeatures = null,
                    ChildGuid = Guid.Empty,
                    ParentObjectId = 0,
                    FrontalScore = -1,
                    VectorVersion = "",
                    ParentGuid = Guid.Empty,
                    IsBestshot = 1,
                };

                // The event is created inside the loop and captured by the lambda, so each enqueue
                // carries its own instance. One event is queued per barcode found, including
                // duplicates of the same ObjectId across frames.
                m_modifyEventQ.Invoke(queueEvent => queueEvent.Enqueue(aiCameraEvent));
            }
        }

        /// <summary>
        /// Parse barcodes from a single Frame element.
        /// </summary>
        private List<BarcodeResult> ParseBarcodeFromFrame(XElement frame, XNamespace ns)
        {
            var results = new List<BarcodeResult>();

            // A frame without a UtcTime attribute yields no barcodes at all, even if its objects
            // carry data.
            var utcTimeAttr = frame.Attribute("UtcTime");
            if (utcTimeAttr == null)
            {
                m_logger.WriteError("Frame element missing UtcTime attribute");
                return results;
            }

            // TryParse keeps a malformed UtcTime from throwing
            if (!DateTime.TryParse(utcTimeAttr.Value, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime utcTime))
            {
                // With AssumeUniversal, a time without an offset is read as UTC. AdjustToUniversal
                // converts one that has an offset, e.g. +09:00 shifts the value back nine hours.
                // The parsed time therefore always has Kind Utc.
                m_logger.WriteError($"Invalid UtcTime format: '{utcTimeAttr.Value}'");
                return results;
            }

            // Find all Object elements
            var objects = frame.Descendants(ns + "Object");

            // Descendants finds Object elements at any depth under the frame, not only its direct
            // children.
            foreach (var obj in objects)
            {
                var result = ParseBarcodeFromObject(obj, ns, utcTime);
                if (result != null)
                {
                    results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// Parse barcode from a single Object element.
        /// </summary>
        private BarcodeResult ParseBarcodeFromObject(XElement obj, XNamespace ns, DateTime utcTime)
        {
            // TryParse keeps a malformed ObjectId from throwing
            var objectIdAttr = obj.Attribute("ObjectId");
            if (objectIdAttr == null)
            {
                m_logger.WriteError("Object element missing ObjectId attribute");
                return null;
            }

            // ObjectId is parsed as a long on this path, unlike the uint used during
            // classification. A value such as 5000000000 is accepted here.
            if (!long.TryParse(objectIdAttr.Value, out long objectId))
            {
                m_logger.WriteError($"Failed to parse ObjectId value: '{objectIdAttr.Value}'");
                return null;
            }

            // Only the first Data element under any BarcodeInfo descendant is used, and later ones
            // are ignored.
            var barcodeData = obj.Descendants(ns + "BarcodeInfo")
                                .Elements(ns + "Data")
                                .FirstOrDefault();

            if (barcodeData == null)
            {
                m_logger.WriteError($"BarcodeInfo/Data element not found");
                return null;
            }

            // Value joins the text of the element and all its descendants, and includes CDATA
            // content as ordinary text.
            var barcode = barcodeData.Value;
            // Whitespace-only data counts as no barcode. It is logged at trace level, not as an
            // error.
            if (string.IsNullOrWhiteSpace(barcode))
            {
                m_logger.WriteTrace("Barcode data is null or empty");
                return null;
            }

            return new BarcodeResult(objectId, barcode, utcTime);
        }

        /// <summary>
        /// Parse barcodes using only regex (fallback method when XML parsing fails).
        /// </summary>
        private List<BarcodeResult> ParseWithRegexOnly(string xmlString)
        {
            var results = new List<BarcodeResult>();

            // s_frameRegex needs the literal "<tt:Frame" tag with UtcTime as its first attribute.
            // Group 1 is the time, and group 2 is the lazy body up to the first closing
            // </tt:Frame>. Frames with another prefix or attribute order are skipped without a log
            // entry.
            var frameMatches = s_frameRegex.Matches(xmlString);

            // Each frame match is handled on its own, so a frame with a bad UtcTime drops only its
            // own barcodes.
            foreach (Match frameMatch in frameMatches)
            {
                var barcodeResults = ParseBarcodeFromFrameRegex(frameMatch);
                results.AddRange(barcodeResults);
            }

            return results;
        }

        /// <summary>
        /// Parse barcodes from a single Frame element using regex.
        /// </summary>
        private List<BarcodeResult> ParseBarcodeFromFrameRegex(Match frameMatch)
        {
            var results = new List<BarcodeResult>();

            // The pattern's [^"]+ keeps group 1 from being empty. It is still raw attribute text,
            // so TryParse checks its format.
            var utcTimeStr = frameMatch.Groups[1].Value;

            // TryParse in regex fallback path as well
            if (!DateTime.TryParse(utcTimeStr, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime utcTime))
            {
                m_logger.WriteError($"Invalid UtcTime format: '{utcTimeStr}'");
                return results;
            }

            // Objects are searched only inside this frame's body, so each barcode keeps the time
            // of the frame it was found in.
            var frameContent = frameMatch.Groups[2].Value;

            // Find all Object elements
            var objectMatches = s_objectRegex.Matches(frameContent);

            foreach (Match objMatch in objectMatches)
            {
                var result = ParseBarcodeFromObjectRegex(objMatch, utcTime);
                if (result != null)
                {
                    results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// Parse barcode from a single Object element using regex.
        /// </summary>
        private BarcodeResult ParseBarcodeFromObjectRegex(Match objMatch, DateTime utcTime)
        {
            var objectIdStr = objMatch.Groups[1].Value;
            // The pattern already limits group 1 to digits, so this fails only on overflow. For
            // example, 20 digits exceed long.MaxValue.
            if (!long.TryParse(objectIdStr, out long objectId))
            {
                m_logger.WriteError($"Failed to parse ObjectId value: '{objectIdStr}'");
                return null;
            }

            // The whole object match is searched, because s_objectRegex captures only the ObjectId
            // and not the element body.
            var objectContent = objMatch.Value;

            // Extract Barcode Data
            var barcodeMatch = s_dataRegex.Match(objectContent);
            // Only the first CDATA Data block in the object is taken. When there is none, an error
            // is logged and the object yields nothing.
            if (barcodeMatch.Success)
            {
                if (string.IsNullOrWhiteSpace(barcodeMatch.Groups[1].Value))
                {
                    m_logger.WriteTrace("Barcode data is null or empty");
                    return null;
                }
                return new BarcodeResult(objectId, barcodeMatch.Groups[1].Value, utcTime);
            }
            else
            {
                m_logger.WriteError($"Barcode data regex match failed");
            }

            return null;
        }

        /// <summary>
        /// 현재까지 만들어진 메타 개수 반환.
        /// </summary>
        /// <returns></returns>
        public int GetCountVideoAnalyticsMetaBuffer()
        {
            // Returns whatever count the per-camera buffer reports through GetBufferCount.
            return m_videoAnalyticsMetaBuffer.GetBufferCount();
        }

        #region private 함수들

        /// <summary>
        /// Admin 에서 받은 설정 메타데이터 Path 정의 및 속성 설정.
        /// </summary>
        private void GetFFPath()
        {
            // The paths are stored in absolute form. parseXmlObjFFVehicleInfo strips the shared
            // "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/" prefix to evaluate them
            // against an Appearance node. The two empty entries still hold a slot and add only a
            // bare ";" to the tag.
            var ffPath = new Dictionary<ffVehicle_v1.AttributeOrder, string>
            {
                {ffVehicle_v1.AttributeOrder.PlateNumber, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:LicensePlateInfo/tt:PlateNumber"},
                {ffVehicle_v1.AttributeOrder.CountryCode, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:LicensePlateInfo/tt:CountryCode"},
                {ffVehicle_v1.AttributeOrder.RegionCode, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:LicensePlateInfo/tt:RegionCode"},
                {ffVehicle_v1.AttributeOrder.VehicleColor, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:Color/tt:ColorCluster/tt:ColorString"},
                {ffVehicle_v1.AttributeOrder.Type, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:VehicleInfo/tt:Type"},
                {ffVehicle_v1.AttributeOrder.Brand, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:VehicleInfo/tt:Brand"},
                {ffVehicle_v1.AttributeOrder.Model, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:VehicleInfo/tt:Model"},
                {ffVehicle_v1.AttributeOrder.PlateColor, ""},
                {ffVehicle_v1.AttributeOrder.WhiteBlackList, ""},
            };

            // Sorting by the enum key fixes the field order of the output tag, whatever order the
            // dictionary enumerates in. With nine entries, every tag built from this list has
            // exactly nine semicolons.
            m_lstFFMetaPath = ffPath.OrderBy(x => x.Key).ToList();

            // Item1 is a path relative to the node that Item2 names. VehicleColor reads the
            // vehicle object's colour and PlateColor the plate object's. WhiteBlackList reads
            // tt:AccessLabel under the plate object's Extension rather than its Appearance.
            var onvifPath = new Dictionary<ffVehicle_v1.AttributeOrder, Tuple<string, string>>
            {
                {ffVehicle_v1.AttributeOrder.PlateNumber, Tuple.Create("tt:LicensePlateInfo/tt:PlateNumber", "LicensePlate")},
                {ffVehicle_v1.AttributeOrder.CountryCode, Tuple.Create("tt:LicensePlateInfo/tt:CountryCode", "LicensePlate")},
                {ffVehicle_v1.AttributeOrder.RegionCode, Tuple.Create("tt:LicensePlateInfo/tt:RegionCode", "LicensePlate")},
                {ffVehicle_v1.AttributeOrder.VehicleColor, Tuple.Create("tt:Color/tt:ColorCluster/tt:ColorString", "Vehicle")},
                {ffVehicle_v1.AttributeOrder.Type, Tuple.Create("tt:VehicleInfo/tt:Type", "Vehicle")},
                {ffVehicle_v1.AttributeOrder.Brand, Tuple.Create("tt:VehicleInfo/tt:Brand", "Vehicle")},
                {ffVehicle_v1.AttributeOrder.Model, Tuple.Create("tt:VehicleInfo/tt:Model", "Vehicle")},
                {ffVehicle_v1.AttributeOrder.PlateColor, Tuple.Create("tt:Color/tt:ColorCluster/tt:ColorString", "LicensePlate")},
                {ffVehicle_v1.AttributeOrder.WhiteBlackList, Tuple.Create("tt:AccessLabel", "AccessLabel")},
            };

            // Sorted the same way as the list above, so ParseXmlOnvifObjListFFVehicleInfo emits
            // its fields in enum order with one ";" after each of the nine.
            m_lstOnvifMetaPath = onvifPath.OrderBy(x => x.Key).ToList();
        }

        /// <summary>
        /// STEP 1: Coarse Classification - 넓은 범위 분류
        /// </summary>
        private List<ObjectClassificationResult> ClassifyObjects(MetaInfo metaInfo)
        {
            // Returned as it stands on every early exit and from both catch blocks. A failure
            // partway through therefore still hands back the objects classified before it.
            var classifiedObjects = new List<ObjectClassificationResult>();

            try
            {
                // 빠른 분류: XML에서 객체 타입만 확인
                XmlDocument xmlDoc = new XmlDocument();
                // LoadXml throws XmlException on malformed metadata. The general catch below
                // handles it and returns the still-empty list.
                xmlDoc.LoadXml(metaInfo.Meta);
                XmlNode root = xmlDoc.DocumentElement;

                // XML 문서 스키마 정의. ex : xmlns:tt="http://www.onvif.org/ver10/schema"
                if (root == null)
                {
                    m_logger.WriteError("Root is null");
                    return classifiedObjects;
                }
                // The manager shares the document's name table. It is stored in each XmlObjectEnv,
                // so later stages run their XPath queries on the same nodes with the same
                // prefixes.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                // Only namespaces declared on the root element are registered. A prefix declared
                // deeper in the document is unknown to nsmgr, and any XPath query using it throws
                // XPathException.
                var attrCollection = root.Attributes;
                if (attrCollection == null)
                {
                    m_logger.WriteError("AttrCollection is null");
                    return classifiedObjects;
                }

                try
                {
                    foreach (XmlAttribute attr in attrCollection)
                    {
                        // The default-namespace attribute has local name "xmlns" and no prefix to
                        // register. AddNamespace throws for the reserved "xml" and "xmlns"
                        // prefixes. Every other root attribute, e.g. xmlns:tt, is added under its
                        // local name, here "tt".
                        if (attr.LocalName == "xmlns" || attr.LocalName == "xml")
                        {
                            continue;
                        }

                        // A plain root attribute that is not a namespace declaration is added too,
                        // as a prefix mapped to its value. No query in this class uses such a
                        // prefix.
                        nsmgr.AddNamespace(attr.LocalName, attr.Value);
                    }
                }
                catch (Exception e)
                {
                    m_logger.WriteError($"AddNamespace exception {e}");
                    return classifiedObjects;
                }

                // Video Analytics에 있는 데이터만 검증하며 가져온다.
                XmlNode videoAnalyticsNode = root.SelectSingleNode("//tt:VideoAnalytics", nsmgr);
                // The query's leading // searches the whole document, so this finds the first
                // VideoAnalytics element anywhere.
                if (videoAnalyticsNode == null)
                    return classifiedObjects;

                // Also rooted with //, so this returns the first Frame in the whole document, not
                // one relative to videoAnalyticsNode. Objects in any later frame of the same
                // document are not classified.
                XmlNode frameNode = videoAnalyticsNode.SelectSingleNode("//tt:Frame", nsmgr);
                if (frameNode == null)
                    return classifiedObjects;

                // A relative path, so only Object elements directly under the chosen frame are
                // taken.
                XmlNodeList objectNodes = frameNode.SelectNodes("tt:Object", nsmgr);
                if (objectNodes.Count == 0)
                    return classifiedObjects;

                // 메타 객체별로 분류
                classifiedObjects = new List<ObjectClassificationResult>(objectNodes.Count);
                foreach (XmlNode objNode in objectNodes)
                {
                    if (objNode == null)
                        continue;

                    // ObjectId 검증
                    if (objNode.Attributes == null || objNode.Attributes["ObjectId"] == null)
                    {
                        m_logger.WriteError("ObjectId not found, skipping object");
                        continue;
                    }

                    // uint with the invariant culture. Negative values, values above 4294967295
                    // and non-digit text skip the object. Later stages parse the same attribute as
                    // a long.
                    if (!uint.TryParse(objNode.Attributes["ObjectId"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint objectId))
                    {
                        m_logger.WriteError($"Failed to parse ObjectId, skipping object");
                        continue;
                    }

                    // MetaImageKey 생성
                    MetaImageKey tmpMetaImageKey = new MetaImageKey();
                    // The key for the XmlObjectEnv carries only the ObjectId, the same shape as
                    // the image-reference keys built by the two checks below.
                    tmpMetaImageKey.ObjectId = objectId;

                    // ReID 정보 확인
                    bool tmpIsReID = CheckHasReID(objNode, nsmgr);

                    // MetaImage 확인 (ImageRef) - Primary check
                    MetaImageKey imageRefKey;
                    // imageRefKey is non-null whenever the object has attributes and a parseable
                    // ObjectId, even when ImageRef is absent. Only the returned bool says whether
                    // an ImageRef element exists.
                    bool isHasMetaImg = CheckHasMetaImage(nsmgr, objNode, out imageRefKey);

                    // Fallback check: CandidateImageRef (riskier, might arrive before final snapshot)
                    MetaImageKey candidateImgKey = null;
                    bool tmpIsBestshot = false;
                    // CandidateImageRef is checked only when ImageRef is absent. An object
                    // carrying both is therefore treated as an ImageRef object.
                    if (!isHasMetaImg)
                    {
                        candidateImgKey = CheckHasCandidateImageRef(objNode, nsmgr);
                        // Here tmpIsBestshot only means a candidate key was found. Its sole use is
                        // in hasAnyImageRef below.
                        tmpIsBestshot = (candidateImgKey != null);
                    }

                    // 객체 타입 확인
                    string tmpObjectType = GetObjectType(objNode, nsmgr);
                    // An object with no Class/Type is recorded as an InvalidObject rather than
                    // dropped, so ProcessClassifiedObjects logs it once more by its reason.
                    if (string.IsNullOrEmpty(tmpObjectType))
                    {
                        m_logger.WriteError($"ObjectType not found for ObjectId {objectId}, skipping");
                        classifiedObjects.Add(new InvalidObject
                        {
                            Reason = $"ObjectType not found for ObjectId {objectId}"
                        });
                        continue;
                    }

                    // 최종 IF-ELSE 알고리즘 (명확한 케이스)
                    // Has ImageRef OR Has CandidateImageRef = Has image reference (Bestshot or Goodshot)
                    bool hasAnyImageRef = isHasMetaImg || tmpIsBestshot;
                    // IsGoodShot marks ReID objects without ImageRef, whether or not they carry
                    // CandidateImageRef. OnTakeXmlObjEventImage uses it to withhold live events,
                    // and ParseXmlObjWithReID uses it to set IsBestshot to 0.
                    bool tmpIsGoodShot = tmpIsReID && !isHasMetaImg;
                    // The entry keeps the namespace manager, the object node and the frame node,
                    // so the loaded XmlDocument stays referenced until every later stage has
                    // finished with it. MetaImageType takes the camera's image type only when some
                    // image reference exists; otherwise it is Default, and the DetectionShot crop
                    // cannot run.
                    var tmpXmlObjEnv = new XmlObjectEnv
                    {
                        Key=tmpMetaImageKey,
                        HasMetaImage = hasAnyImageRef,  // True for both Bestshot (ImageRef) and GoodShot (CandidateImageRef)
                        MetaImageType = hasAnyImageRef ? metaInfo.CameraType.MetaImageType : MetaImageType.Default,
                        DetectionShotInfo = null,  // DetectionShot은 hitmap 계산에만 사용
                        Nsmgr = nsmgr,
                        ObjectNode = objNode,
                        FrameNode = frameNode,
                        DateTimeStamp = metaInfo.DateTimeStamp,
                        IsGoodShot = tmpIsGoodShot,  // ReID && !ImageRef (true GoodShot only)
                    };

                    // DetectionShot 정보 확인 (ReID 여부와 무관하게 필요할 수 있음)
                    if (hasAnyImageRef && metaInfo.CameraType.MetaImageType == MetaImageType.DetectionShot)
                    {
                        // On a DetectionShot camera, an object with an image reference needs its
                        // crop geometry. If that cannot be read, the object becomes an
                        // InvalidObject and none of the five cases below is tried for it.
                        var tmpDetectionShotInfo = GetDetectionShotInfo(objNode, frameNode, nsmgr);
                        if (tmpDetectionShotInfo == null)
                        {
                            m_logger.WriteError($"Failed to get DetectionShotInfo for ObjectId {objectId}");
                            classifiedObjects.Add(new InvalidObject
                            {
                                Reason = $"Failed to get DetectionShotInfo for ObjectId {objectId}"
                            });
                            continue;
                        }
                        tmpXmlObjEnv.DetectionShotInfo = tmpDetectionShotInfo;
                    }

                    // 명확한 케이스로 분류
                    if (tmpIsReID)
                    {
                        // Cases 1 to 3 all have ReID. ImageRef takes priority over
                        // CandidateImageRef. ReID with no image reference at all still yields an
                        // event that carries only the feature vector.
                        if (isHasMetaImg)
                        {
                            // Case 1: BestShot with ReID (ImageRef 있음)
                            m_logger.WriteDebug($"ObjectId {objectId}, Type {tmpObjectType} -> ReIDWithImageRef (BestShot with ReID)");
                            classifiedObjects.Add(new ReIDWithImageRef
                            {
                                XmlObjectEnv = tmpXmlObjEnv,
                                ImageRefKey = imageRefKey,
                                ObjectType = tmpObjectType
                            });
                        }
                        else if (candidateImgKey != null)
                        {
                            // Case 2: GoodShot with ReID and CandidateImageRef (will be processed for DB storage)
                            m_logger.WriteDebug($"ObjectId {objectId}, Type {tmpObjectType} -> ReIDWithCandidateImageRef (GoodShot)");
                            classifiedObjects.Add(new ReIDWithCandidateImageRef
                            {
                                XmlObjectEnv = tmpXmlObjEnv,
                                CandidateImageRefKey = candidateImgKey,
                                ObjectType = tmpObjectType
                            });
                        }
                        else
                        {
                            // Case 3: GoodShot with ReID but no image reference (will be stored to DB only)
                            m_logger.WriteDebug($"ObjectId {objectId}, Type {tmpObjectType} -> ReIDWithoutCandidateImageRef (GoodShot no image)");
                            classifiedObjects.Add(new ReIDWithoutCandidateImageRef
                            {
                                XmlObjectEnv = tmpXmlObjEnv,
                                ObjectType = tmpObjectType,
                                Reason = "No image reference found"
                            });
                        }
                    }
                    else
                    {
                        // Cases 4 and 5 have no ReID. An object with only CandidateImageRef lands
                        // in case 5, although its entry has HasMetaImage set to true.
                        if (isHasMetaImg)
                        {
                            // Case 4: BestShot without ReID (Live event O)
                            m_logger.WriteDebug($"ObjectId {objectId}, Type {tmpObjectType} -> NoReIDWithImageRef (BestShot without ReID)");
                            classifiedObjects.Add(new NoReIDWithImageRef
                            {
                                XmlObjectEnv = tmpXmlObjEnv,
                                ImageRefKey = imageRefKey,
                                ObjectType = tmpObjectType
                            });
                        }
                        else
                        {
                            // Case 5: LicensePlate, Vehicle 등 일반 객체 (Live event O)
                            m_logger.WriteDebug($"ObjectId {objectId}, Type {tmpObjectType} -> NoReIDWithoutImage (General object)");
                            classifiedObjects.Add(new NoReIDWithoutImage
                            {
                                XmlObjectEnv = tmpXmlObjEnv,
                                ObjectType = tmpObjectType
                            });
                        }
                    }
                }
            }
            catch (XPathException e)
            {
                // An undefined prefix in any XPath query above throws XPathException. The objects
                // classified before it are still returned and processed.
                m_logger.WriteError($"XPath exception {e}");
                return classifiedObjects;
            }
            catch (Exception e)
            {
                // Exceptions from nested calls also land here, such as a bounding-box value that
                // fails to parse inside GetDetectionShotInfo. They return the partial list the
                // same way.
                m_logger.WriteError($"Exception {e}");
                return classifiedObjects;
            }

            // The count includes InvalidObject entries, not only objects that will produce events.
            m_logger.WriteDebug($"Total {classifiedObjects.Count} objects classified");
            return classifiedObjects;
        }

        /// <summary>
        /// meta 객체에 metaimage(thumbnail)가 있는지 체크한다.
        /// ex: <!--ImageRef=/snapshot/View1/recognition_image_1788_16_1730964590450_s0.jpg--> tag가 있는지 체크.
        /// </summary>
        /// <param name="nsmgr"></param>
        /// <param name="xmlObj"></param>
        /// <param name="metaImageKey"></param>
        /// <returns></returns>
        private bool CheckHasMetaImage(XmlNamespaceManager nsmgr, XmlNode xmlObj,out MetaImageKey metaImageKey)
        {
            // Set to null first so that every early return leaves the out value defined.
            metaImageKey = null;
            try
            {
                if (xmlObj.Attributes == null)
                {
                    m_logger.WriteDebug("Attributes null");
                    return false;
                }

                metaImageKey = new MetaImageKey();
                // ObjectId must already exist. ClassifyObjects checks it before calling; otherwise
                // uint.Parse throws and the catch returns false.
                metaImageKey.ObjectId = uint.Parse(xmlObj.Attributes["ObjectId"].Value, CultureInfo.InvariantCulture);

                // Only the presence of the ImageRef element matters here. Its text is read later
                // by ParseXmlObjWithReID to get the event time.
                var appearanceNode = xmlObj.SelectSingleNode("tt:Appearance/tt:ImageRef", nsmgr);
                if (appearanceNode != null)
                    return true;
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
                return false;
            }

            return false;
        }

        /// <summary>
        /// meta 객체에 ReID가 있는지 체크한다.
        /// </summary>
        /// <param name="xmlObj"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private bool CheckHasReID(XmlNode xmlObj, XmlNamespaceManager nsmgr)
        {
            try
            {
                // Presence of the element alone counts. Whether its attributes and text form a
                // usable vector is checked only when the vector is decoded.
                var reidNode = xmlObj.SelectSingleNode("tt:Appearance/tt:ReID", nsmgr);
                return reidNode != null;
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
                return false;
            }
        }

        /// <summary>
        /// 객체의 타입을 가져온다 (Person, Vehicle, Face 등)
        /// </summary>
        /// <param name="xmlObj"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private string GetObjectType(XmlNode xmlObj, XmlNamespaceManager nsmgr)
        {
            try
            {
                var typeNode = xmlObj.SelectSingleNode("tt:Appearance/tt:Class/tt:Type", nsmgr);
                if (typeNode == null)
                    return null;

                // The Type text is taken as it stands. Apart from "Human" becoming "Person", its
                // case and spelling pass straight into the event type.
                string objectType = typeNode.InnerText;

                // "Human" 타입을 "Person"으로 정규화
                if (objectType == "Human")
                    objectType = "Person";

                return objectType;
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
                return null;
            }
        }

        /// <summary>
        /// meta 객체에 CandidateImageRef가 있는지 체크 (fallback for camera latency)
        /// </summary>
        private MetaImageKey CheckHasCandidateImageRef(XmlNode xmlObj, XmlNamespaceManager nsmgr)
        {
            try
            {
                if (xmlObj.Attributes == null)
                    return null;

                var candidateNode = xmlObj.SelectSingleNode("tt:Appearance/tt:CandidateImageRef", nsmgr);
                if (candidateNode == null)
                    return null;

                // Only ObjectId is set on the key, matching the key shape that CheckHasMetaImage
                // builds.
                var key = new MetaImageKey();
                key.ObjectId = uint.Parse(xmlObj.Attributes["ObjectId"].Value, CultureInfo.InvariantCulture);
                return key;
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
                return null;
            }
        }

        /// <summary>
        /// GoodShot 이벤트 생성 (이미지 참조 없이 메타데이터만)
        /// DB/MQTT에만 저장되며 Liveland에는 모니터링되지 않음
        /// </summary>
        private AICameraMetadata CreateGoodShotEventWithoutImage(XmlObjectEnv xmlObjectEnv)
        {
            // Any exception in the steps below ends in the catch and returns null, which the
            // caller logs as a failed GoodShot. This includes an undefined namespace prefix in the
            // appearance paths and invalid Base64 in the ReID text.
            try
            {
                var xmlObj = xmlObjectEnv.ObjectNode;
                var nsmgr = xmlObjectEnv.Nsmgr;

                // ObjectId 추출
                if (xmlObj.Attributes == null || xmlObj.Attributes["ObjectId"] == null)
                {
                    m_logger.WriteError($"ObjectId not found");
                    return null;
                }
                // Parsed as a long with the invariant culture. ClassifyObjects already accepted
                // this value as a uint, so it always fits.
                long objectId = long.Parse(xmlObj.Attributes["ObjectId"].Value, CultureInfo.InvariantCulture);

                // 객체 타입 추출
                string objectType = GetObjectType(xmlObj, nsmgr);
                if (string.IsNullOrEmpty(objectType))
                {
                    m_logger.WriteError($"Type not found for ObjectId {objectId}");
                    return null;
                }

                // ReID 정보 파싱
                XmlNode reidNode = xmlObj.SelectSingleNode("tt:Appearance/tt:ReID", nsmgr);
                if (reidNode == null)
                {
                    m_logger.WriteError($"ReID not found for ObjectId {objectId}, Type {objectType}");
                    return null;
                }

                // If ParseXmlObjReIDInfo reports Success false, GetReIdVector returns false and
                // the whole GoodShot is dropped. ParseXmlObjWithReID, by contrast, keeps its event
                // without features.
                var reidResult = ParseXmlObjReIDInfo(reidNode, nsmgr);
                Tuple<bool, float[], int> reidTuple = GetReIdVector(reidResult);
                if (!reidTuple.Item1)
                {
                    m_logger.WriteError($"Failed to parse ReID vector for ObjectId {objectId}");
                    return null;
                }

                float[] reidVector = reidTuple.Item2;
                // FrontalScore is −1 for Person. For Face it is decoded from the last two bytes of
                // the vector, as GetReIdVector does.
                int frontalScore = reidTuple.Item3;
                // Version is always non-empty once this line is reached. A missing Version makes
                // Success false, and the method has already returned in that case.
                string vectorVersion = reidResult?.Version ?? "";

                // Object 특성 정보 - ff 속성 (LP, WD, BCR, WisePack 제외)
                string customTag = "";
                // Only Face sets a parent. Other types keep 0, and a Face Parent attribute that
                // fails to parse is logged and also leaves 0.
                long parentObjectIdValue = 0;

                XmlNode appearanceNode = xmlObj.SelectSingleNode("tt:Appearance", nsmgr);
                if (appearanceNode != null)
                {
                    if (objectType == "Person")
                    {
                        ulong personFfInfo = ParseXmlObjPersonInfo(appearanceNode, nsmgr);
                        // The packed value is written as uppercase hex without leading zeros, e.g.
                        // 0x1A2B becomes "1A2B".
                        customTag = personFfInfo.ToString("X");
                    }
                    else if (objectType == "Face")
                    {
                        ulong faceFfInfo = ParseXmlObjFaceInfo(appearanceNode, nsmgr);
                        customTag = faceFfInfo.ToString("X");

                        // Face도 유일하게 Parent 정보를 가짐
                        if (xmlObj.Attributes != null && xmlObj.Attributes["Parent"] != null)
                        {
                            try
                            {
                                parentObjectIdValue = long.Parse(xmlObj.Attributes["Parent"].Value, CultureInfo.InvariantCulture);
                                m_logger.WriteDebug($"Face ObjectId {objectId} has Parent {parentObjectIdValue}");
                            }
                            catch (Exception ex)
                            {
                                m_logger.WriteError($"Failed to parse ParentObjectId for Face {objectId}: {ex.Message}");
                            }
                        }
                    }
                }

                // 타임스탬프
                DateTime eventTime = DateTime.UtcNow;
                // There is no image file name to take a time from, so the frame's UtcTime is used
                // instead. If that attribute is missing or does not parse, the current UTC time
                // set above stays.
                XmlNode frameNode = xmlObjectEnv.FrameNode;
                if (frameNode?.Attributes?["UtcTime"] != null)
                {
                    if (DateTime.TryParse(frameNode.Attributes["UtcTime"].Value, null,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedTime))
                    {
                        eventTime = parsedTime;
                    }
                }

                // AICameraMetadata 생성 (이미지 참조 없음)
                var aiCameraEvent = new AICameraMetadata
                {
                    Guid = Guid.Empty,
                    CameraName = m_cameraInfo.Guid,
                    EventTime = eventTime,
                    EventType = objectType,
                    ObjectId = objectId,
                    CustomTag = customTag,
                    Hitmap = null,  // GoodShot doesn't require hitmap
                    FrontalScore = frontalScore,
                    ReIDFeatures = reidVector,
                    VectorVersion = vectorVersion,
                    ChildGuid = Guid.Empty,
                    ParentObjectId = parentObjectIdValue,
                    ParentGuid = Guid.Empty,
                    IsBestshot = 0,  // GoodShot = 0 (not bestshot)
                    Snapshot = null  // No snapshot image for GoodShot
                };

                m_logger.WriteDebug($"Created GoodShot event for ObjectId {objectId}, Type {objectType}, CustomTag {customTag}");
                return aiCameraEvent;
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
                return null;
            }
        }

        /// <summary>
        /// DetectionShot에 필요한 정보를 가져온다.
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="frameNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private DetectionShotInfo GetDetectionShotInfo(XmlNode objNode, XmlNode frameNode, XmlNamespaceManager nsmgr)
        {
            // The Scale and Translate queries start with //, so they read the first Transformation
            // anywhere in the document, not only under frameNode.
            XmlNode scaleNode = null;
            try
            {

                scaleNode = frameNode.SelectSingleNode("//tt:Transformation/tt:Scale", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Transformation/tt:Scale exception " + e.ToString());
                return null;
            }


            // A missing Scale node or attribute leaves both factors at 0. A parse failure is
            // logged and leaves 0 for whatever was not yet parsed, and processing continues.
            string sx = "";
            string sy = "";
            double s_x = 0;
            double s_y = 0;
            try
            {

                // Attributes?["x"] yields null when the attribute is absent, so .Value throws
                // NullReferenceException, which the catch below absorbs.
                sx = scaleNode?.Attributes?["x"].Value;
                sy = scaleNode?.Attributes?["y"].Value;

                if (!String.IsNullOrEmpty(sx))
                {
                    s_x = double.Parse(sx, CultureInfo.InvariantCulture);
                }

                if (!String.IsNullOrEmpty(sy))
                {
                    s_y = double.Parse(sy, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError("scaleNode Parse exception " + e.ToString());
            }


            XmlNode transNode = null;
            try
            {
                transNode = frameNode.SelectSingleNode("//tt:Transformation/tt:Translate", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Transformation/tt:Translate exception " + e.ToString());
                return null;
            }

            // Translation follows the same rules as Scale: absent or unparseable values stay 0 and
            // processing continues.
            string tx = "";
            string ty = "";
            double t_x = 0;
            double t_y = 0;
            try
            {
                tx = transNode?.Attributes?["x"].Value;
                ty = transNode?.Attributes?["y"].Value;

                if (!String.IsNullOrEmpty(tx))
                {
                    t_x = double.Parse(tx, CultureInfo.InvariantCulture);
                }

                if (!String.IsNullOrEmpty(ty))
                {
                    t_y = double.Parse(ty, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError("transNode Parse exception " + e.ToString());
            }

            XmlNode objBoundingBoxNode = null;
            try
            {
                // Without a BoundingBox there is no rectangle to crop, so the object is rejected
                // by returning null.
                objBoundingBoxNode = objNode.SelectSingleNode("tt:Appearance/tt:Shape/tt:BoundingBox", nsmgr);
                if (objBoundingBoxNode == null)
                {
                    m_logger.WriteDebug($"SelectSingleNode tt:Appearance/tt:Shape/tt:BoundingBox return null");
                    return null;
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance/tt:Shape/tt:BoundingBox exception " + e.ToString());
                return null;
            }

            // Check for extended crop data (Left/Top/Right/Bottom attributes)
            bool useCroppedOrigin = false;
            // The crop offsets stay 0 and useCroppedOrigin stays false unless a CroppedOffset
            // element is found and every one of its attributes parses.
            int cropLeft = 0, cropTop = 0, cropRight = 0, cropBottom = 0;

            try
            {
                // The extension prefix must be declared on the root element. Otherwise the query
                // throws XPathException, and the catch keeps the plain Transformation-based
                // mapping that CropImage uses.
                XmlNode sceneImageNode = frameNode.SelectSingleNode("tt:Extension/tnssamsung:SceneImageInformation/tt:Object", nsmgr);
                if (sceneImageNode != null)
                {
                    XmlNode croppedOffsetNode = sceneImageNode.SelectSingleNode("tt:Appearance/tt:Shape/tt:Extension/tnssamsung:CroppedOffset", nsmgr);

                    if (croppedOffsetNode != null)
                    {
                        string leftStr = croppedOffsetNode.Attributes?["left"].Value;
                        if (!String.IsNullOrEmpty(leftStr))
                        {
                            // Each value is parsed as a double and truncated toward zero, so
                            // "12.7" becomes 12.
                            cropLeft = (int)double.Parse(leftStr, CultureInfo.InvariantCulture);
                        }

                        string topStr = croppedOffsetNode.Attributes?["top"].Value;
                        if (!String.IsNullOrEmpty(topStr))
                        {
                            cropTop = (int)double.Parse(topStr, CultureInfo.InvariantCulture);
                        }

                        string rightStr = croppedOffsetNode.Attributes?["right"].Value;
                        if (!String.IsNullOrEmpty(rightStr))
                        {
                            cropRight = (int)double.Parse(rightStr, CultureInfo.InvariantCulture);
                        }

                        string bottomStr = croppedOffsetNode.Attributes?["bottom"].Value;
                        if (!String.IsNullOrEmpty(bottomStr))
                        {
                            cropBottom = (int)double.Parse(bottomStr, CultureInfo.InvariantCulture);
                        }

                        // Set only after all four values have been read. A partially read offset
                        // therefore never switches CropImage to crop-relative coordinates.
                        useCroppedOrigin = true;
                    }
                }
            }
            catch (Exception)
            {
                // SceneImageInformation not found, will use legacy calculation
                useCroppedOrigin = false;
            }

            double left = 0;
            double top = 0;
            double right = 0;
            double bottom = 0;
            // Each attribute that is present is parsed with the invariant culture, so "12.5" reads
            // as 12.5 on any locale. A failure here is not caught locally; it surfaces in
            // ClassifyObjects' general catch.
            string left_str = objBoundingBoxNode.Attributes?["left"].Value;
            if (!String.IsNullOrEmpty(left_str))
            {
                left = double.Parse(left_str, CultureInfo.InvariantCulture);
            }
            string top_str = objBoundingBoxNode.Attributes?["top"].Value;
            if (!String.IsNullOrEmpty(top_str))
            {
                top = double.Parse(top_str, CultureInfo.InvariantCulture);
            }
            string right_str = objBoundingBoxNode.Attributes?["right"].Value;
            if (!String.IsNullOrEmpty(right_str))
            {
                right = double.Parse(right_str, CultureInfo.InvariantCulture);
            }
            string bottom_str = objBoundingBoxNode.Attributes?["bottom"].Value;
            if (!String.IsNullOrEmpty(bottom_str))
            {
                bottom = double.Parse(bottom_str, CultureInfo.InvariantCulture);
            }

            // Width and height are truncated to int before the test. A box from 10.2 to 10.9 has a
            // width of 0, counts as empty and takes the fallback.
            if (((int)(right - left) > 0) && ((int)(bottom - top) > 0))
            {
                return new DetectionShotInfo
                {
                    Scale = new Float2 { X = (float)s_x, Y = (float)s_y },
                    Translation = new Float2 { X = (float)t_x, Y = (float)t_y },
                    ObjectRectLeft = (int)left,
                    ObjectRectTop = (int)top,
                    ObjectRectRight = (int)right,
                    ObjectRectBottom = (int)bottom,
                    UseCroppedOrigin = useCroppedOrigin,
                    CroppedLeft = cropLeft,
                    CroppedTop = cropTop,
                    CroppedRight = cropRight,
                    CroppedBottom = cropBottom,
                };
            }
            else // empty object box: use thumbnail bounding box
            {
                XmlNode imgBoundingBoxNode = null;
                try
                {
                    // The ImageRefShape box is tried first. If it is absent or its query throws,
                    // the object's BoundingBox is read again, which can give the same empty
                    // rectangle.
                    imgBoundingBoxNode = objNode.SelectSingleNode("tt:Appearance/tt:ImageRefShape/tt:BoundingBox", nsmgr);
                    if (imgBoundingBoxNode == null)
                    {
                        imgBoundingBoxNode = objBoundingBoxNode;
                    }
                }
                catch (Exception e)
                {
                    m_logger.WriteError("tt:Appearance/tt:Shape/tt:ImageRefShape exception " + e.ToString());
                    imgBoundingBoxNode = objBoundingBoxNode;
                }

                left = 0;
                top = 0;
                right = 0;
                bottom = 0;
                left_str = imgBoundingBoxNode.Attributes?["left"].Value;
                if (!String.IsNullOrEmpty(left_str))
                {
                    left = double.Parse(left_str, CultureInfo.InvariantCulture);
                }
                top_str = imgBoundingBoxNode.Attributes?["top"].Value;
                if (!String.IsNullOrEmpty(top_str))
                {
                    top = double.Parse(top_str, CultureInfo.InvariantCulture);
                }
                right_str = imgBoundingBoxNode.Attributes?["right"].Value;
                if (!String.IsNullOrEmpty(right_str))
                {
                    right = double.Parse(right_str, CultureInfo.InvariantCulture);
                }
                bottom_str = imgBoundingBoxNode.Attributes?["bottom"].Value;
                if (!String.IsNullOrEmpty(bottom_str))
                {
                    bottom = double.Parse(bottom_str, CultureInfo.InvariantCulture);
                }

                // This branch returns a result even when the fallback box is empty too. CropImage
                // and RotateCropImage return the input image unchanged when their crop rectangle
                // has zero size.
                return new DetectionShotInfo
                {
                    Scale = new Float2 { X = (float)s_x, Y = (float)s_y },
                    Translation = new Float2 { X = (float)t_x, Y = (float)t_y },
                    ObjectRectLeft = (int)left,
                    ObjectRectTop = (int)top,
                    ObjectRectRight = (int)right,
                    ObjectRectBottom = (int)bottom,
                    UseCroppedOrigin = useCroppedOrigin,
                    CroppedLeft = cropLeft,
                    CroppedTop = cropTop,
                    CroppedRight = cropRight,
                    CroppedBottom = cropBottom,
                };
            }
        }

        /// <summary>
        /// 분류된 객체들을 Refined Classification 분류별로 처리
        /// </summary>
        private void ProcessClassifiedObjects(List<ObjectClassificationResult> classifiedObjects)
        {
            // Objects are handled one by one in the order ClassifyObjects produced them.
            foreach (var classifiedObj in classifiedObjects)
            {
                // Switch calls the lambda matching the runtime case, by position in the union's
                // declared order. Adding a classification case needs a lambda in the matching
                // position.
                classifiedObj.Switch(
                    reidWithImageRef =>
                    {
                        // BestShot with ReID: ImageRef present -> Liveland monitoring
                        ProcessReIDWithImageRef(reidWithImageRef);
                    },
                    reidWithCandidateImageRef =>
                    {
                        // GoodShot with ReID and CandidateImageRef: Store to DB only
                        ProcessReIDWithCandidateImageRef(reidWithCandidateImageRef);
                    },
                    reidWithoutCandidateImageRef =>
                    {
                        // GoodShot with ReID but no image reference: Store to DB only
                        ProcessReIDWithoutCandidateImageRef(reidWithoutCandidateImageRef);
                    },
                    noReidWithImageRef =>
                    {
                        // BestShot without ReID: ImageRef present
                        ProcessNoReIDWithImageRef(noReidWithImageRef);
                    },
                    noReIDWithoutImage =>
                    {
                        // General objects: LicensePlate, Vehicle, etc.
                        ProcessNoReIDWithoutImage(noReIDWithoutImage);
                    },
                    invalidObject =>
                    {
                        // Invalid or parse error
                        m_logger.WriteError($"Invalid object - {invalidObject.Reason}");
                    }
                );
            }
        }

        /// <summary>
        /// ReID가 있는 객체 처리
        /// </summary>
        private void ProcessReIDWithImageRef(ReIDWithImageRef obj)
        {
            // The XML half is registered under the ImageRef key. The event is built only in
            // OnTakeXmlObjEventImage once the image half is there, and IsGoodShot is false, so a
            // live event follows.
            m_logger.WriteDebug($"ObjectId {obj.XmlObjectEnv.Key.ObjectId}, Type {obj.ObjectType} (BestShot with ReID - LiveEvent enabled)");
            // Handle hitmap calculation and image processing for all objects with ReID
            m_videoAnalyticsMetaBuffer.GetOrAddMeta(obj.ImageRefKey, obj.XmlObjectEnv, null, OnTakeXmlObjEventImage);
        }

        /// <summary>
        /// GoodShot with ReID and CandidateImageRef 처리
        /// Next BestShot (with hitmap) will trigger the Liveland event
        /// </summary>
        private void ProcessReIDWithCandidateImageRef(ReIDWithCandidateImageRef obj)
        {
            // Registered like a BestShot but under the candidate key. IsGoodShot is true, so
            // OnTakeXmlObjEventImage queues the event with no live or analytics notification.
            // ParseXmlObjWithReID skips the hitmap because only CandidateImageRef is present.
            m_logger.WriteDebug($"ObjectId {obj.XmlObjectEnv.Key.ObjectId}, Type {obj.ObjectType} (GoodShot with CandidateImageRef - DB storage only)");
            // Process as a regular object with image, but IsGoodShot=true prevents GoodShot event
            // DB storage happens when next BestShot meta arrives with actual image
            m_videoAnalyticsMetaBuffer.GetOrAddMeta(obj.CandidateImageRefKey, obj.XmlObjectEnv, null, OnTakeXmlObjEventImage);
        }

        /// <summary>
        /// GoodShot with ReID but no image reference 처리
        /// DB/MQTT에만 저장되고 Liveland에는 모니터링되지 않음
        /// </summary>
        private void ProcessReIDWithoutCandidateImageRef(ReIDWithoutCandidateImageRef obj)
        {
            m_logger.WriteDebug($"ObjectId {obj.XmlObjectEnv.Key.ObjectId}, Type {obj.ObjectType} (GoodShot no image - DB storage only)");

            // GoodShot 이벤트 생성 (이미지 없이)
            var aiCameraEvent = CreateGoodShotEventWithoutImage(obj.XmlObjectEnv);
            // The event is built entirely from the XML, with no wait for an image. A null result
            // is only logged, and the GoodShot is dropped.
            if (aiCameraEvent != null)
            {
                // 큐에 저장 - WorkerTask에서 처리됨
                m_modifyEventQ.Invoke(queueEvent => queueEvent.Enqueue(aiCameraEvent));
                m_logger.WriteDebug($"GoodShot saved to queueEvent (ObjectId {obj.XmlObjectEnv.Key.ObjectId})");
            }
            else
            {
                m_logger.WriteError($"Failed to create GoodShot event for ObjectId {obj.XmlObjectEnv.Key.ObjectId}");
            }
        }

        /// <summary>
        /// ReID가 없지만 ImageRef가 있는 객체 처리
        /// </summary>
        private void ProcessNoReIDWithImageRef(NoReIDWithImageRef obj)
        {
            // Same route as case 1. Objects without ReID always have IsGoodShot false, so a live
            // event follows once the image arrives.
            m_logger.WriteDebug($"ObjectId {obj.XmlObjectEnv.Key.ObjectId}, Type {obj.ObjectType} (BestShot without ReID - LiveEvent enabled)");
            // Handle hitmap calculation and image processing
            m_videoAnalyticsMetaBuffer.GetOrAddMeta(obj.ImageRefKey, obj.XmlObjectEnv, null, OnTakeXmlObjEventImage);
        }

        /// <summary>
        /// LicensePlate, Vehicle 등 일반 객체 처리
        /// </summary>
        private void ProcessNoReIDWithoutImage(NoReIDWithoutImage obj)
        {
            m_logger.WriteDebug($"ObjectId {obj.XmlObjectEnv.Key.ObjectId}, Type {obj.ObjectType}");

            // Barcode 객체 먼저 확인 (hitmap 불필요, 바로 AICameraEvent 생성)
            var barcodeCheck = IsBarcodeObj(obj.XmlObjectEnv);
            // Barcode is checked first, with an exact, case-sensitive comparison. The event is
            // enqueued inside ParseXmlBarcodeObj, so its return value is not needed here.
            if (barcodeCheck.Item1)
            {
                ParseXmlBarcodeObj(barcodeCheck.Item2);
                return;
            }

            // 지정된 ONVIF만 ParkWatch 객체 확인 (hitmap 불필요, 바로 AICameraEvent 생성)
            var parkWatchCheck = IsParkWatchOnvifObj(obj.XmlObjectEnv);
            // Only frames whose Source attribute equals the enum name tested in
            // IsParkWatchOnvifObj take this route, with no image passed in. ParseXmlObjWithReID
            // still needs an ImageRef or CandidateImageRef element and returns ParseError
            // otherwise.
            if (parkWatchCheck.Item1)
            {
                var oneOfIsNoReIDWithImageRef = ParseXmlObjWithReID(parkWatchCheck.Item2, null);
                oneOfIsNoReIDWithImageRef.Switch(eventMetadata =>
                {
                    // No IsGoodShot test is needed here, because objects in this case have no ReID
                    // and so never carry IsGoodShot.
                    PushLiveEvent(eventMetadata);
                    m_analyticsEventSender?.TriggerAnalyticsEvent(eventMetadata);
                },
                    _ => { },   // OnvifModeRoadAIMetadata case
                    _ => { }); // ParseError case

                return;
            }

            // 모든 객체에 hitmap 필요 - Hitmap 큐에 추가
            if (RequiresHitmap(obj.ObjectType))
            {
                // Each object goes to the hitmap queue as its own one-element list.
                m_modifyHitmapQ.Invoke(hitmapQ => hitmapQ.Enqueue(new List<XmlObjectEnv> { obj.XmlObjectEnv }));
            }
            else
            {
                // Reached only for types RequiresHitmap rejects. Since exact "Barcode" was handled
                // above, that means "Barcode" in a different letter case, and such an object
                // produces nothing.
                m_logger.WriteDebug($"ObjectId {obj.XmlObjectEnv.Key.ObjectId}, Type {obj.ObjectType} - No hitmap needed, skipping");
            }
        }

        /// <summary>
        /// 객체 타입이 hitmap을 필요로 하는가?
        /// </summary>
        private bool RequiresHitmap(string objectType)
        {
            // Null or empty counts as needing no hitmap. ClassifyObjects never passes such a type,
            // because it turns objects without a type into InvalidObject.
            if (string.IsNullOrEmpty(objectType))
                return false;

            // Barcode만 hitmap 불필요, 나머지는 모두 hitmap 필요
            if (objectType.Equals("Barcode", StringComparison.OrdinalIgnoreCase))
                return false;

            // Every other type, including ones this class does not know, gets a hitmap.
            return true;
        }

        private void OnTakeXmlObjEventImage((XmlObjectEnv, MetaImageInfo) metaEvent)
        {
            // Item1 is the XML entry and Item2 the image from the buffer. ParseXmlObjWithReID
            // enqueues the event itself, so the IsGoodShot test below only decides the live and
            // analytics notifications.
            var oneOfIsNoReIDWithImageRef = ParseXmlObjWithReID(metaEvent.Item1, metaEvent.Item2);
            oneOfIsNoReIDWithImageRef.Switch(eventMetadata =>
            {
                // Only push LiveEvent for non-GoodShot objects
                if (!metaEvent.Item1.IsGoodShot)
                {
                    // IsGoodShot is read from the entry passed in, even when ParseXmlObjWithReID
                    // switched to a paired entry internally.
                    PushLiveEvent(eventMetadata);  // Active monitoring
                    m_analyticsEventSender?.TriggerAnalyticsEvent(eventMetadata);  // MQTT publish
                    m_logger.WriteDebug($"BestShot - LiveEvent generated for ObjectId {metaEvent.Item1.Key.ObjectId}");
                }
                else
                {
                    m_logger.WriteDebug($"GoodShot - No LiveEvent for ObjectId {metaEvent.Item1.Key.ObjectId} (DB storage only)");
                }
            },
             _ => { },    // OnvifModeRoadAIMetadata
             _ => { });   // ParseError
        }

        /// <summary>
        /// 바코드 타입의 메타객체만 리스트로 리턴한다.
        /// </summary>
        /// <param name="noHasMetaImageList"></param>
        /// <returns></returns>
        private (List<XmlObjectEnv>, List<XmlObjectEnv>) GetListOfBarcodeObj(List<XmlObjectEnv> noHasMetaImageList)
        {
            // Aggregate carries one tuple of two lists through every element. Barcode objects go
            // to Item1 and all others to Item2, each in input order. An empty input returns two
            // empty lists.
            return noHasMetaImageList.Aggregate((new List<XmlObjectEnv>(), new List<XmlObjectEnv>()), (acc, xmlObjectEnv) =>
            {
                var (isBarcodeObj, _) = IsBarcodeObj(xmlObjectEnv);
                if (isBarcodeObj)
                {
                    acc.Item1.Add(xmlObjectEnv);
                }
                else
                {
                    acc.Item2.Add(xmlObjectEnv);
                }

                return acc;
            });
        }

        /// <summary>
        /// 메타 오브젝트 타입이 Barcode인지 확인한다.
        /// </summary>
        /// <param name="xmlObjectEnv"></param>
        /// <returns></returns>
        private Tuple<bool, XmlObjectEnv> IsBarcodeObj(XmlObjectEnv xmlObjectEnv)
        {
            // The same failure tuple is returned on every negative path, so callers only look at
            // Item1.
            Tuple<bool, XmlObjectEnv> tFail = Tuple.Create(false, (XmlObjectEnv)null);
            var nsmgr = xmlObjectEnv.Nsmgr;
            var xmlObj = xmlObjectEnv.ObjectNode;

            XmlNode typeNode = null;
            try
            {
                typeNode = xmlObj.SelectSingleNode("tt:Appearance/tt:Class/tt:Type", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance/tt:Class/tt:Type exception " + e.ToString());
                return tFail;
            }

            if (typeNode == null)
            {
                m_logger.WriteDebug("typeNode null");
                return tFail;
            }

            var tObjectType = typeNode.InnerText;
            // This is an exact ordinal match, so "barcode" is not a barcode here, while
            // RequiresHitmap still treats it as one.
            if (tObjectType != null && tObjectType.Equals("Barcode"))
            {
                return Tuple.Create(true, xmlObjectEnv);
            }

            return tFail;
        }

        /// <summary>
        /// onvif의 LP, VD, 짝으로 이루어진듯한 메타 객체만 리스트로 리턴한다.
        /// </summary>
        /// <param name="noHasMetaImageList"></param>
        /// <returns></returns>
        private (List<XmlObjectEnv>, List<XmlObjectEnv>) GetListOfParkWatchOnvifObj(List<XmlObjectEnv> noHasMetaImageList)
        {
            // Same partitioning as GetListOfBarcodeObj: objects whose frame Source matches go to
            // Item1 and the rest to Item2, in input order.
            return noHasMetaImageList.Aggregate((new List<XmlObjectEnv>(), new List<XmlObjectEnv>()), (acc, xmlObjectEnv) =>
            {
                var (isParkWatchOnvifObj, _) = IsParkWatchOnvifObj(xmlObjectEnv);
                if (isParkWatchOnvifObj)
                {
                    acc.Item1.Add(xmlObjectEnv);
                }
                else
                {
                    acc.Item2.Add(xmlObjectEnv);
                }

                return acc;
            });
        }

        /// <summary>
        /// Onvif ParkWatch 추출 메타 객체인지 확인한다.
        /// </summary>
        /// <param name="xmlObjectEnv"></param>
        /// <returns></returns>
        private Tuple<bool, XmlObjectEnv> IsParkWatchOnvifObj(XmlObjectEnv xmlObjectEnv)
        {
            var frameNode = xmlObjectEnv.FrameNode;
            // A missing Source attribute becomes "", which never equals an enum name.
            var frameSource = frameNode.Attributes?["Source"]?.Value ?? "";

            if (frameSource == AIEngineType.ParkWatch.ToString())
            {
                return Tuple.Create(true, xmlObjectEnv);
            }

            return Tuple.Create(false, (XmlObjectEnv)null);
        }

        /// <summary>
        /// 바코드 메타객체를 해석한다.
        /// </summary>
        /// <param name="xmlObjectEnv"></param>
        private AICameraMetadata ParseXmlBarcodeObj(XmlObjectEnv xmlObjectEnv)
        {
            var nsmgr = xmlObjectEnv.Nsmgr;
            var xmlObj = xmlObjectEnv.ObjectNode;

            string tCustomTag = "";
            XmlNode tAppearanceNode = null;

            try
            {
                tAppearanceNode = xmlObj.SelectSingleNode("tt:Appearance", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance exception " + e.ToString());
                return null;
            }

            //WiseBcr..
            try
            {
                // Empty barcode data means no event: null is returned and nothing is enqueued.
                tCustomTag = ParseXmlObjWiseBcrInfo(tAppearanceNode, nsmgr);
                if (string.IsNullOrEmpty(tCustomTag))
                {
                    return null;
                }

            }
            catch (Exception e)
            {
                m_logger.WriteError("ParseXmlObjWiseBcrInfo exception " + e.ToString());
                return null;
            }

            // The event time on this path is the current clock, not the frame's UtcTime.
            DateTime tUtcTime = DateTime.UtcNow;
            var tObjId = xmlObj.Attributes != null && xmlObj.Attributes["ObjectId"] != null ?
                            xmlObj.Attributes["ObjectId"].Value : null;

            if (tObjId == null)
            {
                return null;
            }

            long tObjectIdVal = 0;

            try
            {
                // Null was ruled out above, so only an empty attribute skips parsing and leaves
                // the ObjectId at 0.
                if (!string.IsNullOrEmpty(tObjId))
                {
                    tObjectIdVal = long.Parse(tObjId, CultureInfo.InvariantCulture);
                }

            }
            catch (Exception e)
            {
                m_logger.WriteError("Attributes ObjectId fail " + e.ToString());
                return null;
            }


            // Same event shape as the one ParseBarcodeUsingRegexWhenException builds, with no
            // snapshot, hitmap or ReID and IsBestshot 1.
            var aiCameraEvent = new AICameraMetadata
            {
                Guid = Guid.Empty,
                CameraName = m_cameraInfo.Guid,
                EventTime = tUtcTime,
                EventType = "Barcode",
                ObjectId = tObjectIdVal,
                CustomTag = tCustomTag,
                Hitmap = "",  //Barcode는 히트맵 계산 불필요.
                Snapshot = "",
                ReIDFeatures = null,
                ChildGuid = Guid.Empty,
                ParentObjectId = 0,
                FrontalScore = -1,
                VectorVersion = "",
                ParentGuid = Guid.Empty,
                IsBestshot = 1,
            };
            m_modifyEventQ.Invoke(queueEvent => queueEvent.Enqueue(aiCameraEvent));

            return aiCameraEvent;
        }

        /// <summary>
        /// Builds one AICameraMetadata from an XML entry and its image, if any, then enqueues it
        /// and returns it. The other two union cases mean the object was saved for pairing or could
        /// not be parsed. CustomTag depends on the type or frame source. EventTime comes from the
        /// image reference's file name, the hitmap comes only from ImageRef, and DetectionShot
        /// entries have their image cropped.
        /// </summary>
        private OneOf<AICameraMetadata, OnvifModeRoadAIMetadata, ParseError> ParseXmlObjWithReID(XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo)
        {
            var nsmgr = xmlObjectEnv.Nsmgr;
            var xmlObj = xmlObjectEnv.ObjectNode;

            XmlNode typeNode = null;
            try
            {
                typeNode = xmlObj.SelectSingleNode("tt:Appearance/tt:Class/tt:Type", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance/tt:Class/tt:Type exception " + e.ToString());
                return new ParseError();
            }

            if (typeNode == null)
            {
                m_logger.WriteDebug($"parseXmlObj: typeNode null");
                return new ParseError();
            }

            // Normalised the same way as in GetObjectType, so the type comparisons below see
            // "Person".
            var tObjectType = typeNode.InnerText;

            // "Human" 타입을 "Person"으로 정규화
            if (tObjectType == "Human")
                tObjectType = "Person";

            XmlNode tAppearanceNode = null;
            try
            {
                tAppearanceNode = xmlObj.SelectSingleNode("tt:Appearance", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance exception " + e.ToString());
                return new ParseError();
            }

            var tObjId = xmlObj.Attributes != null && xmlObj.Attributes["ObjectId"] != null ?
                            xmlObj.Attributes["ObjectId"].Value : null;

            if (tObjId == null)
            {
                return new ParseError();
            }

            long tObjectIdVal = 0;

            try
            {
                if (!string.IsNullOrEmpty(tObjId))
                {
                    tObjectIdVal = long.Parse(tObjId, CultureInfo.InvariantCulture);
                }

            }
            catch (Exception e)
            {
                m_logger.WriteError("Attributes ObjectId fail " + e.ToString());
                return new ParseError();
            }

            //FF..
            string tFFInfo = string.Empty;
            long tParentObjIdVal = 0;

            float[] tReIDFeatures = null;
            int tFrontalScore = -1;

            string tVectorVersion = null;
            try
            {
                // The road-AI vehicle event name from AIMetaEventType is checked first. Its tag is
                // built from the paths in m_lstFFMetaPath, relative to this object's Appearance
                // node.
                if (tObjectType == AIMetaEventType.WisenetRoadAIVehicle.GetAIMetaEventName())
                {
                    tFFInfo = parseXmlObjFFVehicleInfo(tAppearanceNode, nsmgr);
                }
                else if (xmlObjectEnv.FrameNode.Attributes?["Source"]?.Value == AIEngineType.WisenetRoadAI.ToString() ||
                         xmlObjectEnv.FrameNode.Attributes?["Source"]?.Value == AIEngineType.ParkWatch.ToString())
                {
                    // Other objects from the two named frame sources need a partner. If the
                    // repository holds one, Item1's Appearance serves the "Vehicle" paths and
                    // Item2's the "LicensePlate" and "AccessLabel" ones. Otherwise this object is
                    // saved with its image, and no event is produced on this call.
                    var tryParent_ChildTuple = m_vehicleLicensePlatePairRepo.GetParentChildTuple(xmlObjectEnv, out var tpXmlObjectEnv, out var tpMetaImageInfo);
                    if (tryParent_ChildTuple)
                    {
                        tFFInfo = ParseXmlOnvifObjListFFVehicleInfo(tpXmlObjectEnv.Item1.ObjectNode, tpXmlObjectEnv.Item2.ObjectNode, nsmgr);
                        if (tFFInfo == null)
                        {
                            return new ParseError();
                        }

                        // The image saved with the stored entry replaces the one passed in. A pair
                        // completed from a call without an image can still carry a snapshot this
                        // way.
                        if (tpMetaImageInfo != null)
                        {
                            metaImageInfo = tpMetaImageInfo;
                        }

                        //Replace ChildObjXmlObjectEnv
                        xmlObjectEnv = tpXmlObjectEnv.Item1;
                        // The ObjectId was parsed before this swap and stays the current object's.
                        // The image reference, IsBestshot, MetaImageType and crop geometry below
                        // are read from Item1's entry.
                        nsmgr = xmlObjectEnv.Nsmgr;
                        xmlObj = xmlObjectEnv.ObjectNode;
                        // The paired event is always reported under the road-AI vehicle event
                        // name, whatever the two source objects' own types were.
                        tObjectType = AIMetaEventType.WisenetRoadAIVehicle.GetAIMetaEventName();
                    }
                    else
                    {
                        m_vehicleLicensePlatePairRepo.Save(xmlObjectEnv, metaImageInfo);
                        return new OnvifModeRoadAIMetadata();
                    }

                }
                else
                {
                    // tFFInfo2 holds a packed value for types that have one. isReturnNow marks
                    // types whose string tag is already final, and isPass marks types that fall
                    // back to their Class/Type text.
                    ulong tFFInfo2 = 0;
                    bool isPass = false;
                    bool isReturnNow = false;

                    if (tObjectType == AIMetaEventType.Person.ToString())
                    {
                        //ReID 정보 파싱
                        XmlNode reidNode = null;
                        try
                        {
                            reidNode = xmlObj.SelectSingleNode("tt:Appearance/tt:ReID", nsmgr);
                        }
                        catch (Exception e)
                        {
                            m_logger.WriteError("tt:Appearance/tt:ReID exception " + e.ToString());
                            return new ParseError();
                        }


                        // Person vectors fill only ReIDFeatures. tFrontalScore stays −1, which is
                        // also what GetReIdVector returns for Person.
                        if (reidNode != null)
                        {
                            var reidInfoResult = ParseXmlObjReIDInfo(reidNode, nsmgr);

                            if (reidInfoResult != null && reidInfoResult.Success)
                            {
                                tVectorVersion = reidInfoResult.Version;

                                Tuple<bool, float[], int> tReIdTuple = GetReIdVector(reidInfoResult);
                                if (tReIdTuple.Item1)
                                {
                                    tReIDFeatures = tReIdTuple.Item2;
                                }
                            }

                        }

                        tFFInfo2 = ParseXmlObjPersonInfo(tAppearanceNode, nsmgr);
                    }
                    else if (tObjectType == AIMetaEventType.Face.ToString())
                    {
                        // Parent is read only for Face. A value that does not parse throws, and
                        // the outer catch returns ParseError.
                        if (xmlObj.Attributes["Parent"] != null)
                        {
                            tParentObjIdVal = long.Parse(xmlObj.Attributes["Parent"].Value, CultureInfo.InvariantCulture);
                        }

                        //ReID정보 파싱
                        XmlNode reidNode = null;
                        try
                        {
                            reidNode = xmlObj.SelectSingleNode("tt:Appearance/tt:ReID", nsmgr);
                        }
                        catch (Exception e)
                        {
                            m_logger.WriteError("tt:Appearance/tt:ReID exception " + e.ToString());
                            return new ParseError();
                        }

                        if (reidNode != null)
                        {
                            var reidInfoResult = ParseXmlObjReIDInfo(reidNode, nsmgr);

                            if (reidInfoResult != null && reidInfoResult.Success)
                            {
                                tVectorVersion = reidInfoResult.Version;

                                Tuple<bool, float[], int> tReIdTuple = GetReIdVector(reidInfoResult);
                                if (tReIdTuple.Item1)
                                {
                                    tReIDFeatures = tReIdTuple.Item2;
                                    // Only Face sets a frontal score, taken from the last two
                                    // bytes of its ReID vector.
                                    tFrontalScore = tReIdTuple.Item3;
                                }
                            }
                        }

                        tFFInfo2 = ParseXmlObjFaceInfo(tAppearanceNode, nsmgr);
                    }
                    else if (tObjectType == AIMetaEventType.Vehicle.ToString())
                    {
                        tFFInfo2 = ParseXmlObjVehicleInfo(tAppearanceNode, nsmgr);
                    }
                    else if (tObjectType == AIMetaEventType.LicensePlate.ToString())
                    {
                        tFFInfo2 = ParseXmlObjLicensePlateInfo(tAppearanceNode, nsmgr);
                    }
                    else if (tObjectType == AIMetaEventType.ShoppingCart.ToString() ||
                             tObjectType == AIMetaEventType.Forklift.ToString())
                    {
                        tFFInfo = ParseXmlObjWisePackInfo(tAppearanceNode, nsmgr);
                        // ShoppingCart and Forklift are both reported under one shared event type.
                        // The tag keeps the Class/Type text, e.g. "Forklift;".
                        tObjectType = AIMetaEventType.WisePack.ToString();
                        isReturnNow = true;
                    }
                    else if (tObjectType == AIMetaEventType.Barcode.ToString())
                    {
                        // The barcode tag is the raw Data text. It may be "", since this path does
                        // not require a non-empty barcode the way ParseXmlBarcodeObj does.
                        tFFInfo = ParseXmlObjWiseBcrInfo(tAppearanceNode, nsmgr);
                        isReturnNow = true;
                    }
                    else
                    {
                        // Any other type keeps its own event type. Its tag becomes the Class/Type
                        // text followed by ";".
                        isPass = true;
                    }

                    if (!isReturnNow)
                    {
                        if (isPass)
                        {
                            tFFInfo = ParseXmlObjWDInfo(tAppearanceNode, nsmgr);
                        }
                        else
                        {
                            // Packed values become uppercase hex without leading zeros, as in
                            // CreateGoodShotEventWithoutImage.
                            tFFInfo = tFFInfo2.ToString("X");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An undefined prefix in the person or face paths, invalid Base64 in a ReID
                // vector, a bad Parent value or a failing repository call all land here as
                // ParseError.
                m_logger.WriteError("parseXmlObjInfo exception " + e.ToString());
                return new ParseError();
            }

            XmlNode tThumbImgRefNode = null;
            string imageRefType = "ImageRef";

            try
            {
                // ImageRef takes priority. Whether it was found also decides below whether a
                // hitmap is computed.
                tThumbImgRefNode = xmlObj.SelectSingleNode("tt:Appearance/tt:ImageRef", nsmgr);

                // Fallback: Use CandidateImageRef if ImageRef not available (camera latency)
                if (tThumbImgRefNode == null)
                {
                    tThumbImgRefNode = xmlObj.SelectSingleNode("tt:Appearance/tt:CandidateImageRef", nsmgr);
                    if (tThumbImgRefNode != null)
                    {
                        imageRefType = "CandidateImageRef";
                        m_logger.WriteDebug($"ObjectId {tObjectIdVal}: Using CandidateImageRef for GoodShot");
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError($"ObjectId {tObjectIdVal}: tt:Appearance image reference exception {e.ToString()}");
                return new ParseError();
            }

            // With neither reference there is no file name to take a time from, so the object is
            // dropped as a ParseError.
            if (tThumbImgRefNode == null)
            {
                m_logger.WriteError($"ObjectId {tObjectIdVal}: Neither ImageRef nor CandidateImageRef found");
                return new ParseError();
            }

            // InnerText of an empty element is "", which passes this test. GetUtcDateTime then
            // receives an empty string and returns the current time.
            if (tThumbImgRefNode.InnerText == null)
            {
                m_logger.WriteDebug($"ObjectId {tObjectIdVal}: {imageRefType} InnerText is null");
                return new ParseError();
            }

            m_logger.WriteDebug($"ObjectId {tObjectIdVal}: Using {imageRefType} - {tThumbImgRefNode.InnerText}");

            // The time is read from the file name in the reference text. If that cannot be parsed,
            // GetUtcDateTime falls back to the current UTC time.
            DateTime tUtcTime = GetUtcDateTime(tThumbImgRefNode.InnerText);

            ObjHitmap objHitmap;

            // Calculate hitmap for BestShot (ImageRef) only, not for GoodShot (CandidateImageRef)
            if (imageRefType == "ImageRef")
            {
                // Boxes are looked up by the ObjectId parsed above and removed from the owner's
                // list as they are used.
                objHitmap = GetHitmap32FromBoundingBox(tObjectIdVal);
                m_logger.WriteDebug($"ObjectId {tObjectIdVal}: Hitmap calculated for BestShot");
            }
            else
            {
                objHitmap = new ObjHitmap();  // Empty hitmap for GoodShot
                m_logger.WriteDebug($"ObjectId {tObjectIdVal}: Skipping hitmap for GoodShot (CandidateImageRef)");
            }

            //non-IFrame 처리
            var aiCameraEvent = new AICameraMetadata();
            // A fresh Guid per event also names the snapshot file below.
            aiCameraEvent.Guid = Guid.NewGuid();
            aiCameraEvent.CameraName = m_cameraInfo.Guid;
            aiCameraEvent.EventTime = tUtcTime;
            aiCameraEvent.EventType = tObjectType;
            aiCameraEvent.ObjectId = tObjectIdVal;
            aiCameraEvent.CustomTag = tFFInfo;
            // The hitmap is serialised before Dispose, so only the string outlives it. GoodShot
            // events get whatever an empty hitmap serialises to, rather than null.
            aiCameraEvent.Hitmap = objHitmap.GetBase64();
            aiCameraEvent.FrontalScore = tFrontalScore;
            aiCameraEvent.ReIDFeatures = tReIDFeatures;
            aiCameraEvent.ChildGuid = Guid.Empty;
            aiCameraEvent.ParentObjectId = tParentObjIdVal;
            aiCameraEvent.VectorVersion = tVectorVersion;
            aiCameraEvent.ParentGuid = Guid.Empty;

            // IsBestshot 설정: GoodShot = false (0), BestShot = true (1)
            aiCameraEvent.IsBestshot = xmlObjectEnv.IsGoodShot ? 0 : 1;

            // Hitmap Cleanup: ObjHitmap의 명시적 메모리 정리
            objHitmap.Dispose();

            //썸네일 query
            // Use metaImageInfo from parameter (added to dictionary immediately for fast processing)
            MetaImageInfo tQueryImageInfo = metaImageInfo;

            // Check if DetectionShot crop is needed
            if (xmlObjectEnv.MetaImageType == MetaImageType.DetectionShot)
            {
                // Only DetectionShot entries are cropped. UseFisheyeRotation == 1 selects the
                // rotating crop and any other value the plain crop; both return the input image
                // when their crop rectangle is empty.
                tQueryImageInfo = m_cameraInfo.UseFisheyeRotation == 1 ?
                    RotateCropImage(xmlObjectEnv, metaImageInfo) :
                    CropImage(xmlObjectEnv, metaImageInfo);
            }

            // Snapshot holds a relative path built from the Guid with a backslash separator. The
            // JPEG bytes travel alongside it in SnapshotData.
            aiCameraEvent.Snapshot = $"snapshot\\{aiCameraEvent.Guid.ToString()}.jpg";
            aiCameraEvent.SnapshotData = tQueryImageInfo.MetaImage;
            m_modifyEventQ.Invoke(queueEvent => queueEvent.Enqueue(aiCameraEvent));

            return aiCameraEvent;
        }

        /// <summary>
        /// 현재는 Person, Face에서만 ReI정보 가져오기.
        /// </summary>
        /// <param name="reidInfoResult"></param>
        /// <returns></returns>
        private Tuple<bool, float[], int> GetReIdVector(ReIDInfoResult reidInfoResult)
        {
            // Returned on every failure. Callers test only Item1 and leave their own defaults in
            // place.
            Tuple<bool, float[], int> tFail = Tuple.Create(
                false,
                (float[])null,
                -1);

            if (reidInfoResult == null || !reidInfoResult.Success)
            {
                return tFail;
            }

            int Samples = reidInfoResult.Samples;
            int BytesPerSample = reidInfoResult.BytesPerSample;
            // Endianness is compared case-insensitively, so "little" and "LITTLE" both count. Any
            // other value is treated as big-endian.
            bool LittleEndian = string.Equals(reidInfoResult.Endianness, "Little", StringComparison.OrdinalIgnoreCase);
            string Type = reidInfoResult.Type;

            // Only 16-bit half floats are decoded. The stride of the loop below and its i / 2
            // index both depend on this.
            if (BytesPerSample != 2)
            {
                m_logger.WriteError($"Only 2 bytes per sample (Half precision float) is supported for ReID feature vector. Actual: {BytesPerSample}");
                return tFail;
            }

            int iDataCnt = 0;
            int iByteEndIndex = 0;
            // For Person, all Samples values are features. For Face, the last sample is the
            // frontal score, so there are Samples − 1 features. Any other Type fails.
            if (Type == "Person")
            {
                iDataCnt = Samples;
                iByteEndIndex = Samples * BytesPerSample;
            }
            else if (Type == "Face")
            {
                iDataCnt = Samples - 1;
                iByteEndIndex = (Samples - 1) * BytesPerSample;
            }
            else
            {
                return tFail;
            }

            // Invalid Base64 throws FormatException, which is not caught here and reaches the
            // caller's catch.
            byte[] bytItem = Convert.FromBase64String(reidInfoResult.ReIdFeatureVector);

            // The buffer must hold at least Samples × 2 bytes, e.g. Samples 256 needs 512 bytes.
            // iDataCnt < 0 rejects a Face whose Samples is 0.
            if (iDataCnt < 0 || Samples > bytItem.Length / BytesPerSample)
            {
                m_logger.WriteError($"ReID feature vector length mismatch. Samples: {Samples}, Bytes: {bytItem.Length}");
                return tFail;
            }

            float[] reidVector = new float[iDataCnt];

            // LittleEndian Type과 시스템 아키택처 타입이 다를 때에 byte 순서를 스왑하여 변환한다.
            bool doSwap = !LittleEndian || !BitConverter.IsLittleEndian;

            // BitConverter is used only when both the data and the host are little-endian.
            // Otherwise the two bytes are combined by hand in the data's order, which also gives
            // the right value on a big-endian host. For example, little-endian bytes 0x00, 0x3C
            // give 0x3C00, which is 1.0 as a half float.
            for (int i = 0; i < iByteEndIndex; i += BytesPerSample)
            {
                ushort half;
                if (doSwap)
                {
                    half = (ushort)(LittleEndian ? (bytItem[i + 1] << 8) | bytItem[i] : (bytItem[i] << 8) | bytItem[i + 1]);
                }
                else
                {
                    half = BitConverter.ToUInt16(bytItem, i);
                }
                // i advances two bytes at a time, so i / 2 is the sample index.
                reidVector[i / 2] = HalfConverter.HalfToFloat(half);
            }

            int frontalScore = -1;
            // The score is read from the last two bytes of the whole buffer and truncated to int,
            // so a half value of 87.5 becomes 87.
            if (Type == "Face")
            {
                ushort half;
                if (doSwap)
                {
                    half = (ushort)(LittleEndian ? (bytItem[bytItem.Length - 1] << 8) | bytItem[bytItem.Length - 2] : (bytItem[bytItem.Length - 2] << 8) | bytItem[bytItem.Length - 1]);
                }
                else
                {
                    half = BitConverter.ToUInt16(bytItem, bytItem.Length - 2);
                }
                frontalScore = (int)HalfConverter.HalfToFloat(half);
            }

            return Tuple.Create(true, reidVector, frontalScore);
        }

        /// <summary>
        /// Face에 대한 ReID가 있는지 확인한다..
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="parentObjId"></param>
        /// <param name="nsmgr"></param>
        private Tuple<bool, string> CheckForFaceReIDExist(XmlNode objNode, string parentObjId, XmlNamespaceManager nsmgr)
        {
            // Returns (true, ObjectId text) only for an object that meets all of these conditions.
            // Its Parent must equal parentObjId, its Class/Type must be exactly "Face", and it
            // must have both ImageRef and ReID. Any missing piece gives (false, null).
            Tuple<bool, string> t_false = Tuple.Create(false, (string)null);

            String tStrObjType = AIMetaEventType.Face.ToString();
            if (objNode.Attributes == null || objNode.Attributes["Parent"] == null)
                return t_false;

            var tStrParentObjId = objNode.Attributes["Parent"].Value;
            // This is a plain string comparison, so "07" and "7" do not match.
            if (parentObjId != tStrParentObjId)
                return t_false;

            XmlNode typeNode = null;
            try
            {
                typeNode = objNode.SelectSingleNode("tt:Appearance/tt:Class/tt:Type", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance/tt:Class/tt:Type exception " + e.ToString());
                return t_false;
            }

            if (typeNode == null)
                return t_false;

            if (typeNode.InnerText != tStrObjType)
                return t_false;


            XmlNode faceRefNode = null;
            try
            {
                faceRefNode = objNode.SelectSingleNode("tt:Appearance/tt:ImageRef", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance/tt:ImageRef exception " + e.ToString());
                return t_false;
            }

            if (faceRefNode == null)
                return t_false;

            XmlNode reidNode = null;

            try
            {
                reidNode = objNode.SelectSingleNode("tt:Appearance/tt:ReID", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance/tt:ReID exception " + e.ToString());
                return t_false;
            }

            if (reidNode == null)
                return t_false;

            //ReID 정보 파싱

            if (objNode.Attributes == null || objNode.Attributes["ObjectId"] == null)
                return t_false;


            var tObjIdValue = objNode.Attributes["ObjectId"].Value;

            if (string.IsNullOrEmpty(tObjIdValue))
            {
                return t_false;
            }

            return Tuple.Create(true, tObjIdValue);
        }

        /// <summary>
        /// Active monitoring을 위한 LiveEvent 생성 및 Queue에 추가
        /// </summary>
        private LiveEvent PushLiveEvent(AICameraMetadata aiCameraMetadata)
        {
            // Three guards return null: no metadata, no sender, or a sender that builds no event.
            // Otherwise the event is pushed and also returned.
            if (aiCameraMetadata == null)
            {
                return null;
            }

            if (m_liveEventSender == null)
            {
                return null;
            }

            var liveEvent = m_liveEventSender.CreateLiveEvent(aiCameraMetadata);
            if (liveEvent == null)
            {
                return null;
            }

            m_liveEventSender.PushEvent(liveEvent);

            return liveEvent;
        }


        /// <summary>
        /// bbox 큐에서 Hitmap 생성에 필요한 BoundingBox 정보를 가져와 이벤트를 처리한다.
        /// </summary>
        /// <returns></returns>
        private ObjHitmap GetHitmap32FromBoundingBox(long objId)
        {
            // Runs on the list the owner passes in, so it must go through
            // m_getHitmapFromBoundingBox. All boxes with this ObjectId are merged into one hitmap.
            // With no matching box the hitmap is empty.
            ObjHitmap GetHitmap(List<ObjBoundingBox> lstObjBoundingBox)
            {
                ObjHitmap objHitmap = new ObjHitmap();
                foreach (var hitBox in lstObjBoundingBox.Where(hitBox => hitBox.ObjectId == objId))
                {
                    objHitmap.SetBox(hitBox.left, hitBox.top, hitBox.right, hitBox.bottom);
                }

                // The owner's list is changed in place, so the boxes are consumed. A later call
                // for the same id finds none until new boxes are added.
                lstObjBoundingBox.RemoveAll(x => x.ObjectId == objId);
                return objHitmap;
            }

            // The hitmap returned is the one built by GetHitmap; the caller must Dispose it, as
            // ParseXmlObjWithReID does.
            var hitmap = m_getHitmapFromBoundingBox(GetHitmap);
            return hitmap;
        }

        private string parseXmlObjFFVehicleInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            // Null only before GetFFPath has run, and the constructor runs it before anything
            // else.
            if (m_lstFFMetaPath == null)
            {
                return "";
            }

            return m_lstFFMetaPath.Aggregate("", (accumulator, nextKv) =>
            {
                // Empty path entries add only the separator, which keeps the later fields in their
                // positions.
                if (nextKv.Value == "")
                {
                    return accumulator += ";";
                }

                // Stripping the absolute prefix makes each path relative to objNode, which callers
                // pass as the Appearance node.
                XmlNode vehicleTypeNode = objNode.SelectSingleNode(nextKv.Value.Replace("//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/", ""), nsmgr);
                if (vehicleTypeNode != null)
                {
                    var xmlInnerText = vehicleTypeNode.InnerText;
                    accumulator += xmlInnerText;
                }
                // Every entry ends with ";" whether or not its node was found. If only one field
                // is found, the result is its text among nine semicolons.
                return accumulator += ";";
            });
        }

        private string ParseXmlOnvifObjListFFVehicleInfo(XmlNode vehicleObjNode, XmlNode licenseObjNode, XmlNamespaceManager nsmgr)
        {
            if (m_lstOnvifMetaPath == null)
            {
                return "";
            }

            XmlNode vehicleNode = null;
            XmlNode licenseNode = null;
            XmlNode AccessLabelNode = null;

            try
            {
                vehicleNode = vehicleObjNode.SelectSingleNode("tt:Appearance", nsmgr);
                licenseNode = licenseObjNode.SelectSingleNode("tt:Appearance", nsmgr);
                // AccessLabel is looked up under the plate object's Extension, not under its
                // Appearance.
                AccessLabelNode = licenseObjNode.SelectSingleNode("tt:Extension", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteError("tt:Appearance exception " + e.ToString());
                // null here, rather than "", tells ParseXmlObjWithReID to return ParseError.
                return null;
            }

            return m_lstOnvifMetaPath.Aggregate("", (accumulator, nextKv) =>
            {
                var (key, (xPath, dstNodeStr)) = nextKv;
                // When a source node was not found, its lookups give null, and that entry adds
                // only ";". An unknown source name gives null the same way.
                XmlNode searchObj = dstNodeStr switch
                {
                    "Vehicle" => vehicleNode?.SelectSingleNode(xPath, nsmgr),
                    "LicensePlate" => licenseNode?.SelectSingleNode(xPath, nsmgr),
                    "AccessLabel" => AccessLabelNode?.SelectSingleNode(xPath, nsmgr),
                    _ => null
                };
                if (searchObj != null)
                {
                    var xmlInnerText = searchObj.InnerText;
                    accumulator += xmlInnerText;
                }
                return accumulator + ";";
            });
        }

        /// <summary>
        /// value|gender|Bag|Top1|Top2|Low1|Low2
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private ulong ParseXmlObjPersonInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            // Packs gender, bag, two top colours and two bottom colours into a person_v1 and
            // returns its GetUInt64 value. Attributes that are not found keep person_v1's
            // defaults.
            var tPerson = new person_v1();

            // Each attribute is tried under several bd/tt prefix combinations, and the first match
            // wins. Both prefixes must be declared on the root, or the query throws and the
            // caller's catch ends the parse.
            XmlNode tTmpNode = objNode.SelectSingleNode("bd:HumanBody/bd:Gender", nsmgr);
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("tt:HumanBody/bd:Gender", nsmgr);
            }

            if (tTmpNode != null)
            {
                var tTmpStr = tTmpNode.InnerText;
                m_logger.WriteTrace("person gender: " + tTmpStr);
                tPerson.Gender = tPerson.GetGenderIdx(tTmpStr);
            }

            tTmpNode = objNode.SelectSingleNode("bd:HumanBody/bd:Belonging/bd:Bag/bd:Category", nsmgr);//기존:tt:BagCategory
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("tt:HumanBody/bd:Belonging/bd:Bag/bd:Category", nsmgr);
            }
            if (tTmpNode != null)
            {
                var tTmpStr = tTmpNode.InnerText;
                m_logger.WriteTrace("person bag wear: " + tTmpStr);
                // A bag category sets Bag to 1 whatever its text says.
                tPerson.Bag = 1;
            }

            tTmpNode = objNode.SelectSingleNode("tt:HumanBody/bd:Clothing/bd:Tops/bd:Color", nsmgr);

            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("bd:HumanBody/bd:Clothing/bd:Tops/tt:Color", nsmgr);
            }

            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("tt:HumanBody/bd:Clothing/bd:Tops/tt:Color", nsmgr);
            }
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("bd:HumanBody/bd:Clothing/bd:Tops/bd:Color", nsmgr);
            }
            if (tTmpNode != null)
            {
                var tTmpColorIdx = 0;
                // The first ColorString fills UpColor1, and every later one overwrites UpColor2.
                // With three clusters, the third one wins.
                foreach (XmlNode tTopColorNode in tTmpNode.SelectNodes("tt:ColorCluster", nsmgr))
                {

                    var colorStrNode = tTopColorNode.SelectSingleNode("tt:ColorString", nsmgr);
                    if(colorStrNode != null)
                    {
                        var tTmpStr = colorStrNode.InnerText;
                        m_logger.WriteTrace("person top color: " + tTmpStr);
                        if (tTmpColorIdx == 0)
                        {
                            tPerson.UpColor1 = tPerson.GetColorIdx(tTmpStr);
                            ++tTmpColorIdx;
                        }
                        else
                        {
                            tPerson.UpColor2 = tPerson.GetColorIdx(tTmpStr);
                        }
                    }
                }
            }

            tTmpNode = objNode.SelectSingleNode("tt:HumanBody/bd:Clothing/bd:Bottoms/bd:Color", nsmgr);
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("bd:HumanBody/bd:Clothing/bd:Bottoms/tt:Color", nsmgr);
            }

            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("tt:HumanBody/bd:Clothing/bd:Bottoms/tt:Color", nsmgr);
            }
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("bd:HumanBody/bd:Clothing/bd:Bottoms/bd:Color", nsmgr);
            }
            if (tTmpNode != null)
            {
                var tTmpColorIdx = 0;
                // Bottom colours follow the same rule: the first fills LowColor1 and the last
                // later one fills LowColor2.
                foreach (XmlNode tBottomColorNode in tTmpNode.SelectNodes("tt:ColorCluster", nsmgr))
                {
                    var colorStrNode = tBottomColorNode.SelectSingleNode("tt:ColorString",nsmgr);
					if(colorStrNode != null)
					{
                        var tTmpStr = colorStrNode.InnerText;
                        m_logger.WriteTrace("person bottom color: " + tTmpStr);
                        if (tTmpColorIdx == 0)
                        {
                            tPerson.LowColor1 = tPerson.GetColorIdx(tTmpStr);
                            ++tTmpColorIdx;
                        }
                        else
                        {
                            tPerson.LowColor2 = tPerson.GetColorIdx(tTmpStr);
                        }
                        
                    }

                }
            }

            return tPerson.GetUInt64();
        }

        /// <summary>
        /// value|Type|Color1|Color2
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private ulong ParseXmlObjVehicleInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            var tVehicle = new vehicle_v1();

            // Paths are relative to the Appearance node the caller passes. A missing VehicleInfo
            // leaves vehicle_v1's defaults.
            XmlNode tTmpNode = objNode.SelectSingleNode("tt:VehicleInfo/tt:Type", nsmgr);
            if (tTmpNode != null)
            {
                var tTmpStr = tTmpNode.InnerText;
                m_logger.WriteTrace("vehicle type: " + tTmpStr);
                tVehicle.Type = tVehicle.GetVehicleTypeIdx(tTmpStr);
            }

            tTmpNode = objNode.SelectSingleNode("tt:VehicleInfo/tt:Color", nsmgr);
            if (tTmpNode != null)
            {
                var tTmpColorIdx = 0;
                // The first ColorString fills Color1, and each later one overwrites Color2.
                foreach (XmlNode tVColorNode in tTmpNode.SelectNodes("tt:ColorCluster", nsmgr))
                {
                    var colorStrNode = tVColorNode.SelectSingleNode("tt:ColorString",nsmgr);
                    if(colorStrNode != null)
                    {
                        var tTmpStr = colorStrNode.InnerText;
                        m_logger.WriteTrace("vehicle color: " + tTmpStr);
                        if (tTmpColorIdx == 0)
                        {
                            tVehicle.Color1 = tVehicle.GetColorIdx(tTmpStr);
                            ++tTmpColorIdx;
                        }
                        else
                        {
                            tVehicle.Color2 = tVehicle.GetColorIdx(tTmpStr);
                        }
                    }

                }
            }

            return tVehicle.GetUInt64();
        }

        /// <summary>
        /// value|gender|Age|Glass|Mask
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private ulong ParseXmlObjFaceInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            var tFace = new face_v1();

            // The fc prefix is tried first, then tt for the HumanFace container. This is the same
            // first-match order used for the other face attributes.
            XmlNode tTmpNode = objNode.SelectSingleNode("fc:HumanFace/fc:Gender", nsmgr);
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("tt:HumanFace/fc:Gender", nsmgr);
            }
            if (tTmpNode != null)
            {
                var tTmpStr = tTmpNode.InnerText;
                m_logger.WriteTrace("face gender: " + tTmpStr);
                tFace.Gender = tFace.GetGenderIdx(tTmpStr);
            }

            tTmpNode = objNode.SelectSingleNode("fc:HumanFace/fc:AgeType", nsmgr);
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("tt:HumanFace/fc:AgeType", nsmgr);
            }
            if (tTmpNode != null)
            {
                var tTmpStr = tTmpNode.InnerText;
                m_logger.WriteTrace("face age: " + tTmpStr);
                tFace.Age = tFace.GetAgeIdx(tTmpStr);
            }

            tTmpNode = objNode.SelectSingleNode("fc:HumanFace/fc:Accessory/fc:Opticals/fc:Wear", nsmgr);
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("tt:HumanFace/fc:Accessory/fc:Opticals/fc:Wear", nsmgr);
            }
            if (tTmpNode != null)
            {
                var tTmpStr = tTmpNode.InnerText;
                m_logger.WriteTrace("face optical wear: " + tTmpStr);
                // Only "True" or "true" count as worn and set 1. Any other text found, e.g. "TRUE"
                // or "false", sets 2, and a missing element leaves the default.
                if (tTmpStr == "True" || tTmpStr == "true")
                    tFace.Glass = 1;
                else
                    tFace.Glass = 2;
            }

            tTmpNode = objNode.SelectSingleNode("fc:HumanFace/fc:Accessory/fc:Mask/fc:Wear", nsmgr);
            if (tTmpNode == null)
            {
                tTmpNode = objNode.SelectSingleNode("tt:HumanFace/fc:Accessory/fc:Mask/fc:Wear", nsmgr);
            }
            if (tTmpNode != null)
            {
                var tTmpStr = tTmpNode.InnerText;
                m_logger.WriteTrace("face mask wear: " + tTmpStr);
                // Mask uses the same rule: "True" or "true" sets 1, any other text sets 2, and an
                // absent element keeps the default.
                if (tTmpStr == "True" || tTmpStr == "true")
                    tFace.Mask = 1;
                else
                    tFace.Mask = 2;
            }

            return tFace.GetUInt64();
        }


        /// <summary>
        /// value
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private ulong ParseXmlObjLicensePlateInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            // No attributes are read. The result is whatever an empty licenseplate_v1 packs to, so
            // every plate gets the same tag.
            var tLP = new licenseplate_v1();

            m_logger.WriteTrace("LicensePlate");

            return tLP.GetUInt64();
        }

        /// <summary>
        /// value|Type
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private string ParseXmlObjWisePackInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {

            string tTagStr;
            // The type text is followed by ";". Without a Class/Type the tag is "", with no
            // separator.
            XmlNode tTmpNode = objNode.SelectSingleNode("tt:Class/tt:Type", nsmgr);
            if (tTmpNode != null)
            {
                tTagStr = tTmpNode.InnerText + ";";
            } else
            {
                tTagStr = "";
            }

            return tTagStr;
        }

        /// <summary>
        /// value|Type
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private string ParseXmlObjWDInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {

            string tTagStr;
            // Same form as the WisePack tag: the Class/Type text plus ";", or "" when the node is
            // absent.
            XmlNode tTmpNode = objNode.SelectSingleNode("tt:Class/tt:Type", nsmgr);
            if (tTmpNode != null)
            {
                tTagStr = tTmpNode.InnerText + ";";
            } else
            {
                tTagStr = "";
            }

            return tTagStr;
        }

        /// <summary>
        /// value|Barcode
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private string ParseXmlObjWiseBcrInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {

            string tTagStr = "";
            // Reads the first BarcodeInfo/Data pair. When either is missing it returns "", which
            // ParseXmlBarcodeObj treats as no barcode.
            XmlNode tBarcodeInfoNode = objNode.SelectSingleNode("tt:BarcodeInfo", nsmgr);
            if (tBarcodeInfoNode != null)
            {
                XmlNode tDataNode = tBarcodeInfoNode.SelectSingleNode("tt:Data", nsmgr);
                if (tDataNode != null)
                {
                    tTagStr = tDataNode.InnerText ?? "";
                }

            }

            return tTagStr;
        }

        /// <summary>
        /// ReID관련 정보(Version, Samples, Type, BytesPerSample, Endianness, ReID Feature Vector)
        /// </summary>
        /// <param name="objNode"></param>
        /// <param name="nsmgr"></param>
        /// <returns></returns>
        private ReIDInfoResult ParseXmlObjReIDInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            var reidInfoResult = new ReIDInfoResult();

            int iSamples;
            // int.TryParse of a null attribute returns false, so a missing Samples fails the same
            // way as unparseable text. Each later check also returns early with Success false,
            // leaving the fields after it unset.
            if (!int.TryParse(objNode.Attributes?["Samples"]?.Value, out iSamples))
            {
                reidInfoResult.Success = false;
                return reidInfoResult;
            }
            reidInfoResult.Samples = iSamples;

            string Type = objNode.Attributes?["Type"]?.Value;
            if (String.IsNullOrEmpty(Type))
            {
                reidInfoResult.Success = false;
                return reidInfoResult;
            }
            reidInfoResult.Type = Type;


            int iBytesPerSample;
            if (!int.TryParse(objNode.Attributes?["BytesPerSample"]?.Value, out iBytesPerSample))
            {
                reidInfoResult.Success = false;
                return reidInfoResult;
            }
            reidInfoResult.BytesPerSample = iBytesPerSample;


            string Endianness = objNode.Attributes?["Endianness"]?.Value;
            if (String.IsNullOrEmpty(Endianness))
            {
                reidInfoResult.Success = false;
                return reidInfoResult;
            }
            reidInfoResult.Endianness = Endianness;

            var tStrVersion = objNode.Attributes?["Version"]?.Value;
            if (string.IsNullOrEmpty(tStrVersion))
            {
                reidInfoResult.Success = false;
                return reidInfoResult;
            }

            reidInfoResult.Version = tStrVersion;

            // The element text is kept as the raw Base64 string. Decoding and the length check
            // happen in GetReIdVector.
            reidInfoResult.ReIdFeatureVector = objNode.InnerText;

            reidInfoResult.Success = true;

            return reidInfoResult;
        }

        /// <summary>
        /// Produces a padded crop around the object and rotates it about its centre. The angle
        /// comes from where the object sits relative to the image centre. Returns the input
        /// unchanged when the crop rectangle is empty.
        /// </summary>
        private MetaImageInfo RotateCropImage(XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo)
        {
            int width = metaImageInfo.Width;
            int height = metaImageInfo.Height;
            float translationX = xmlObjectEnv.DetectionShotInfo.Translation.X;
            float translationY = xmlObjectEnv.DetectionShotInfo.Translation.Y;
            float scaleX = xmlObjectEnv.DetectionShotInfo.Scale.X;
            float scaleY = xmlObjectEnv.DetectionShotInfo.Scale.Y;

            /*************************
             * Object Crop 정보 만들기
             * 
             * ***********************/
            //DetectionShot 이미지 좌표 계산
            float scaleFactorX = width / (float)Math.Ceiling((1 - translationX) / scaleX);
            // Each factor divides the image size by the coordinate at which the transform reaches
            // 1 for x or −1 for y. With tx −1 and sx 0.001 that coordinate is 2000; with ty 1 and
            // sy −0.002 it is 1000.
            float scaleFactorY = height / (float)Math.Ceiling((-1 - translationY) / scaleY);

            // iRectPadding is fixed at 160, so the padded factors always replace the ones above.
            // The extent shrinks by 320, and the box is shifted 160 left and up before scaling.
            // For example, width 1920 over 2000 − 320 gives about 1.143.
            float iRectPadding = 160f;
            if (iRectPadding > 0)
            {
                scaleFactorX = width / (float)Math.Ceiling((1 - translationX) / scaleX - iRectPadding * 2);
                scaleFactorY = height / (float)Math.Ceiling((-1 - translationY) / scaleY - iRectPadding * 2);
            }

            // The rectangle is now in image pixels; all four edges are shifted by the same padding
            // and scaled by the axis factor.
            float nLeft = ((float)xmlObjectEnv.DetectionShotInfo.ObjectRectLeft - iRectPadding) * scaleFactorX;
            float nTop = ((float)xmlObjectEnv.DetectionShotInfo.ObjectRectTop - iRectPadding) * scaleFactorY;
            float nRight = ((float)xmlObjectEnv.DetectionShotInfo.ObjectRectRight - iRectPadding) * scaleFactorX;
            float nBottom = ((float)xmlObjectEnv.DetectionShotInfo.ObjectRectBottom - iRectPadding) * scaleFactorY;

            float nWidth = nRight - nLeft;
            float nHeight = nBottom - nTop;

            // The crop grows by the hypotenuse minus half of each side. For a 30 × 40 box the
            // hypotenuse is 50, adding 35 horizontally and 30 vertically, split evenly, for a 65 ×
            // 70 crop.
            float nHypotenuse = (float)Math.Sqrt(Math.Pow(nWidth, 2) + Math.Pow(nHeight, 2)); //피타고라스 : 빗변 길이

            float nCropWidth = nHypotenuse - nWidth / 2;
            float nCropHeight = nHypotenuse - nHeight / 2;

            float nCropLeft = nLeft - nCropWidth / 2;
            float nCropRight = nRight + nCropWidth / 2;
            float nCropTop = nTop - nCropHeight / 2;
            float nCropBottom = nBottom + nCropHeight / 2;

            // rectangleCrop keeps the unpadded object size. It supplies only the Width and Height
            // in the result, while the JPEG has the expanded crop's size.
            Rectangle rectangleCrop = new Rectangle(
                (int)nLeft,
                (int)nTop,
                Math.Abs((int)(nRight - nLeft)),
                Math.Abs((int)(nBottom - nTop)));

            Rectangle rectangleRotateNCrop = new Rectangle(
                    (int)nCropLeft,
                    (int)nCropTop,
                    Math.Abs((int)(nCropRight - nCropLeft)),
                    Math.Abs((int)(nCropBottom - nCropTop)));

            // An empty expanded crop returns the input image and its dimensions as they are.
            if (rectangleRotateNCrop.Width == 0 || rectangleRotateNCrop.Height == 0)
            {
                return metaImageInfo;

            }

            byte[] tMetaImage = null;
            // Image.FromStream throws ArgumentException for bytes that are not an image. No catch
            // surrounds this crop.
            using (var tMemoryStream = new MemoryStream(metaImageInfo.MetaImage, 0, metaImageInfo.MetaImage.Length))
            using (Image tImg = Image.FromStream(tMemoryStream))
            using (var tcanvasBitmap = new Bitmap(rectangleRotateNCrop.Width, rectangleRotateNCrop.Height))
            using (var gCanvas = Graphics.FromImage(tcanvasBitmap))
            using (var tResizedImageStream = new MemoryStream())
            {
                //원본 이미지에서 rectangle만큼 찾아서 canvas 크기에 그린다
                gCanvas.DrawImage(
                    tImg,
                    new Rectangle(0, 0, tcanvasBitmap.Width, tcanvasBitmap.Height),
                    rectangleRotateNCrop,
                    GraphicsUnit.Pixel);

                //Object로서 정면에 오게끔 영상 회전
                /* Center 기준이 x가 오른쪽으로 증가, y가 위로 증가. (Cartesian coordinate system)
                 * 좌표평면 기준, y=-ax에 대하여, x>0의 우하향에서 x<0의 우상향이 될 때까지 반시계 방향 회전이라 각도
                 * y=-ax , a enhance means area decrease increase ==> right to left
                 * y=ax , a enhance means area increase, decrease ==> left to right
                 * x축에 평행한 y=random
                 */
                int startDegree = (int)(Math.Atan2(-1 * ((nCropTop + (nCropBottom - nCropTop) / 2) - height / 2), (nCropLeft + (nCropRight - nCropLeft) / 2) - width / 2) * (180 / Math.PI));

                // startDegree is the angle of the crop centre seen from the image centre, with y
                // flipped so up is positive. Straight right gives 0 and straight up gives 90.
                // Rotating by startDegree − 90 leaves an object above the centre unturned and
                // turns one on the right by −90.
                using var tCopiedBitmap = new Bitmap(tcanvasBitmap);
                // cropOffset is half the larger expansion, truncated. For the 35 × 30 expansion
                // above it is 17, and RotateImage enlarges the drawing by that much on every side.
                using var rotatedImagebitmap = RotateImage(tCopiedBitmap, startDegree - 90, (int)(nCropHeight > nCropWidth ? nCropHeight / 2 : nCropWidth / 2));

                rotatedImagebitmap.Save(tResizedImageStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                tResizedImageStream.Position = 0;
                tMetaImage = tResizedImageStream.ToArray();
            }

            // Key is carried over so the result stays matched to the same object.
            return new MetaImageInfo
            {
                Key = metaImageInfo.Key,
                Width = rectangleCrop.Width,
                Height = rectangleCrop.Height,
                MetaImage = tMetaImage
            };
        }

        /// <summary>
        /// Cuts the object's box out of the image after mapping box coordinates to pixels. The
        /// mapping uses the frame Transformation, or the crop offsets when CroppedOffset was read.
        /// The result is a JPEG of exactly the crop size.
        /// </summary>
        private MetaImageInfo CropImage(XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo)
        {
            int width = metaImageInfo.Width;
            int height = metaImageInfo.Height;
            float translationX = xmlObjectEnv.DetectionShotInfo.Translation.X;
            float translationY = xmlObjectEnv.DetectionShotInfo.Translation.Y;
            float scaleX = xmlObjectEnv.DetectionShotInfo.Scale.X;
            float scaleY = xmlObjectEnv.DetectionShotInfo.Scale.Y;

            // Extended crop data (if available)
            bool useCroppedOrigin = xmlObjectEnv.DetectionShotInfo.UseCroppedOrigin;
            int cropLeft = xmlObjectEnv.DetectionShotInfo.CroppedLeft;
            int cropTop = xmlObjectEnv.DetectionShotInfo.CroppedTop;
            int cropRight = xmlObjectEnv.DetectionShotInfo.CroppedRight;
            int cropBottom = xmlObjectEnv.DetectionShotInfo.CroppedBottom;

            /*************************
             * DetectionShot 이미지 좌표 계산
             * ***********************/
            float scaleFactorX = width / (float)Math.Ceiling((1 - translationX) / scaleX);
            // For example, width 1920 with extent 2000 gives 0.96, and height 1080 with extent
            // 1000 gives 1.08. A zero scale gives an infinite extent and a factor of 0, so the
            // crop is empty and the image is returned uncropped.
            float scaleFactorY = height / (float)Math.Ceiling((-1 - translationY) / scaleY);

            float nLeft = (float)xmlObjectEnv.DetectionShotInfo.ObjectRectLeft;
            float nTop = (float)xmlObjectEnv.DetectionShotInfo.ObjectRectTop;
            float nRight = (float)xmlObjectEnv.DetectionShotInfo.ObjectRectRight;
            float nBottom = (float)xmlObjectEnv.DetectionShotInfo.ObjectRectBottom;

            // If extended crop data is available, use the cropped dimensions and origin
            if (useCroppedOrigin)
            {
                // Adjust scale factors based on the cropped offset
                scaleFactorX = (float)width / (float)cropRight;
                // With crop data, CroppedRight and CroppedBottom serve as the extents. For
                // example, width 640 and CroppedRight 1280 give a factor of 0.5.
                scaleFactorY = (float)height / (float)cropBottom;

                // Translate object coordinates to crop-relative coordinates
                nLeft -= cropLeft;
                // Coordinates become relative to the crop's top-left corner: left 500 with
                // CroppedLeft 200 becomes 300, or 150 pixels at a factor of 0.5.
                nTop -= cropTop;
                nRight -= cropLeft;
                nBottom -= cropTop;
            }

            float nLeft_Crop = nLeft * scaleFactorX;
            float nTop_Crop = nTop * scaleFactorY;
            float nRight_Crop = nRight * scaleFactorX;
            float nBottom_Crop = nBottom * scaleFactorY;

            Rectangle rectangleCrop = new Rectangle(
                (int)nLeft_Crop,
                (int)nTop_Crop,
                Math.Abs((int)(nRight_Crop - nLeft_Crop)),
                Math.Abs((int)(nBottom_Crop - nTop_Crop)));

            // A zero-width or zero-height rectangle returns the input image unchanged.
            if (rectangleCrop.Width == 0 || rectangleCrop.Height == 0)
            {
                return metaImageInfo;
            }

            byte[] tMetaImage = null;
            using (var tMemoryStream = new MemoryStream(metaImageInfo.MetaImage, 0, metaImageInfo.MetaImage.Length))
            using (Image tImg = Image.FromStream(tMemoryStream))
            using (var tcanvasBitmap = new Bitmap(rectangleCrop.Width, rectangleCrop.Height))
            using (var gCanvas = Graphics.FromImage(tcanvasBitmap))
            using (var tResizedImageStream = new MemoryStream())
            {
                // The source rectangle is drawn into a canvas of the same size, so the region is
                // copied 1:1 with no scaling.
                gCanvas.DrawImage(
                    tImg,
                    new Rectangle(0, 0, tcanvasBitmap.Width, tcanvasBitmap.Height),
                    rectangleCrop,
                    GraphicsUnit.Pixel);
                tcanvasBitmap.Save(tResizedImageStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                tResizedImageStream.Position = 0;
                tMetaImage = tResizedImageStream.ToArray();
            }

            return new MetaImageInfo
            {
                Key = metaImageInfo.Key,
                Width = rectangleCrop.Width,
                Height = rectangleCrop.Height,
                MetaImage = tMetaImage
            };
        }

        /// <summary>
        /// 이미지를 중심 기준으로 회전하여 그린다.
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="angle"></param>
        /// <param name="cropOffset"></param>
        /// <returns></returns>
        private Bitmap RotateImage(Bitmap bmp, float angle, int cropOffset)
        {
            // The output keeps the input's size and resolution, so corners turned outside the
            // canvas are cut off.
            Bitmap rotatedImage = new Bitmap(bmp.Width, bmp.Height);
            rotatedImage.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);

            using (Graphics g = Graphics.FromImage(rotatedImage))
            {
                // The transforms move the origin to the centre, rotate by angle degrees (clockwise
                // on screen in GDI+), and move back. The centre uses integer division, so a
                // 65-pixel width pivots at 32.
                g.TranslateTransform(bmp.Width / 2, bmp.Height / 2);
                g.RotateTransform(angle);
                g.TranslateTransform(-bmp.Width / 2, -bmp.Height / 2);
                // The source is drawn cropOffset larger on each side, which scales it up. A 65 ×
                // 70 canvas with offset 17 is drawn into 99 × 104.
                g.DrawImage(bmp, new Rectangle(-cropOffset, -cropOffset, bmp.Width + cropOffset * 2, bmp.Height + cropOffset * 2));
            }

            return rotatedImage;
        }

        private DateTime GetUtcDateTime(string strImgRef)
        {
            DateTime tDtTime;
            try
            {
                // An empty reference returns the current time, logged at debug level rather than
                // as an error.
                if (strImgRef == "")
                {
                    m_logger.WriteDebug("strImgRef empty");
                    return DateTime.UtcNow;
                }

                // Takes the last path segment, splits it on '_', keeps the third part and strips
                // non-digits. The result is read as milliseconds since the Unix epoch, so
                // "/a/x_y_1500z_q.jpg" yields 1.5 seconds after the epoch.
                String[] tmpPaths = strImgRef.Split('/');
                String tStrImgRefName = tmpPaths[tmpPaths.Length - 1];
                String[] tNameSplits = tStrImgRefName.Split('_');
                long tStrMs = long.Parse(Regex.Replace(tNameSplits[2], @"\D", ""), CultureInfo.InvariantCulture);
                Array.Clear(tmpPaths, 0, tmpPaths.Length);
                Array.Clear(tNameSplits, 0, tNameSplits.Length);
                tDtTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(tStrMs);
            }
            catch (Exception e)
            {
                m_logger.WriteError("Exception " + e.ToString());
                // Fewer than three parts, a part with no digits, or an overflowing number all
                // throw and fall back to the current UTC time.
                tDtTime = DateTime.UtcNow;
            }

            return tDtTime;
        }

        /// <summary>
        /// Scales an image to fit within 400 × 300 while keeping its aspect ratio. The input comes
        /// back unchanged when its limiting side is already smaller than the limit. It returns null
        /// if decoding or encoding fails.
        /// </summary>
        private byte[] ResizeBestshot(int imageWidth, int imageHeight, byte[] imgArray)
        {
            float tMaxResizeRatio = m_maxSaveWidth / m_maxSaveHeight;
            try
            {
                float tInputImgWidth = imageWidth;
                float tInputImgHeight = imageHeight;
                float tImgRatio = tInputImgWidth / tInputImgHeight;
                int tResizedMaxWidth = 0;
                int tResizedMaxHeight = 0;
                // Images wider than 4:3 are limited by width: 1600 × 900 (ratio about 1.78)
                // becomes 400 × 225. 1000 × 333 becomes 400 × 133 after truncation.
                if (tImgRatio > tMaxResizeRatio)
                {
                    // A narrower input, e.g. 200 × 100, is returned as is. An input exactly 400
                    // wide still goes through re-encoding.
                    if (m_maxSaveWidth > tInputImgWidth)
                        return imgArray;

                    tResizedMaxWidth = (int)(m_maxSaveWidth);
                    tResizedMaxHeight = (int)(m_maxSaveWidth / tImgRatio);
                }
                else if (tImgRatio < tMaxResizeRatio)
                {
                    // Images taller than 4:3 are limited by height: 600 × 900 becomes 200 × 300,
                    // and one under 300 high is returned as is.
                    if (m_maxSaveHeight > tInputImgHeight)
                        return imgArray;

                    tResizedMaxHeight = (int)(m_maxSaveHeight);
                    tResizedMaxWidth = (int)(m_maxSaveHeight * tImgRatio);
                }
                else
                {
                    // An exact 4:3 ratio targets 400 × 300 but keeps any side that is already
                    // smaller. For example, 200 × 150 stays 200 × 150 and is still re-encoded.
                    tResizedMaxWidth = (int)m_maxSaveWidth;
                    tResizedMaxHeight = (int)m_maxSaveHeight;

                    if (m_maxSaveWidth > tInputImgWidth)
                    {
                        tResizedMaxWidth = imageWidth;
                    }

                    if (m_maxSaveHeight > tInputImgHeight)
                    {
                        tResizedMaxHeight = imageHeight;
                    }
                }

                // GetThumbnailImage scales the decoded image to the target size, and the result is
                // re-encoded as JPEG.
                using (MemoryStream tImgMemoryStream = new MemoryStream(imgArray))
                using (Image tOutputImg = Image.FromStream(tImgMemoryStream))
                using (Image tResizedImage = tOutputImg.GetThumbnailImage(tResizedMaxWidth, tResizedMaxHeight, null, System.IntPtr.Zero))
                using (MemoryStream tResizedImageStream = new MemoryStream())
                {
                    tResizedImage.Save(tResizedImageStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return tResizedImageStream.ToArray();
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError("ResizeBestshot exception " + e.ToString());
                // Any failure returns null rather than the input bytes, so a caller must handle a
                // result with no image.
                return null;
            }
        }
        #endregion
    }
}
