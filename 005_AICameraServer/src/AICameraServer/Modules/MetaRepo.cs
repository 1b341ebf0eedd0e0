/*
 * Turns metadata XML strings into per-object lists and hands them to a callback through two
 * bounded queues. Each queue is drained by its own consumer thread. PushRawMeta feeds the first
 * queue, whose thread runs OnTakeMeta: it parses the XML with CheckHasObjects and pushes the
 * resulting pair of lists into the second queue. That queue's thread passes each pair to the
 * delegate given to Init, so parsing and callback delivery run on separate threads, and pairs from
 * OnTakeMeta reach the callback one at a time in arrival order. Init must run before any push, and
 * Clear stops both threads.
 */
using NLog;
using PriviTec.Log;
using PriviTec;
using PriviTec.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Timers;
using System.Xml;
using System.Xml.XPath;

namespace AICameraServer
{
    public class MetaRepo
    {
        /// <summary>
        /// For pairs produced by OnTakeMeta, both lists come from one parsed message and at least
        /// one of them is non-empty.
        /// </summary>
        public delegate void OnMeta(
            List<XmlObjectEnv> noHasMetaImageList,
            List<XmlObjectEnv> hasMetaImageList);

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private OnMeta m_onMetaDele;
        /// <summary>
        /// OSCAR에서 수신한 메타데이타 큐
        /// </summary>
        private AicsConcurrentQueue<MetaInfo> m_metaQueue;
        /// <summary>
        /// 이미지가 있는 메타 데이타와 이미지가 없는 메타 정보를 가지는 큐
        /// </summary>
        private AicsConcurrentQueue<XmlObjectEnvLists> m_xmlObjEnvListsQueue;

        /// <summary>
        /// Calling Init again first stops any earlier consumer threads through Clear, then builds
        /// fresh queues. Capacity bounds both queues, so a slow callback fills the second queue,
        /// blocks the parse thread in Push, and then makes PushRawMeta block once the first queue
        /// is full too.
        /// </summary>
        public void Init(OnMeta metaDele, int capacity)
        {
            Clear();
            m_onMetaDele = metaDele;
            m_metaQueue = new AicsConcurrentQueue<MetaInfo>();
            // OnTakeMeta runs on this queue's consumer thread, and OnTakeXmlObjectEnvLists runs on
            // the second queue's thread.
            m_metaQueue.Init(OnTakeMeta, capacity);
            m_xmlObjEnvListsQueue = new AicsConcurrentQueue<XmlObjectEnvLists>();
            m_xmlObjEnvListsQueue.Init(OnTakeXmlObjectEnvLists, capacity);
        }

        /// <summary>
        /// Stops the parse queue before the delivery queue, so no new list pairs are produced while
        /// the delivery thread is being joined. Each inner Clear blocks until that thread's current
        /// item finishes.
        /// </summary>
        public void Clear()
        {
            if (m_metaQueue != null)
            {
                m_metaQueue.Clear();
            }

            if (m_xmlObjEnvListsQueue != null)
            {
                m_xmlObjEnvListsQueue.Clear();
            }
        }

        /// <summary>
        /// 메타 큐에 넣습니다.
        /// </summary>
        public void PushRawMeta(MetaInfo metaInfo)
        {
            // Blocks while the raw queue is at capacity, and throws if Init has not been called
            // yet, because the queue field is still null.
            m_metaQueue.Push(metaInfo);
        }

        /// <summary>
        /// 메타 큐에 넣습니다.
        /// </summary>
        public void Push(XmlObjectEnvLists xmlObjectEnvLists)
        {
            m_xmlObjEnvListsQueue.Push(xmlObjectEnvLists);
        }

        /// <summary>
        /// 메타 수를 가져옵니다.
        /// </summary>
        public int GetCountSavedMeta()
        {
            if (m_xmlObjEnvListsQueue == null)
            {
                return 0;
            }

            // Counts parsed list pairs still waiting for the callback, not raw messages still
            // waiting to be parsed.
            return m_xmlObjEnvListsQueue.Count();
        }

        /// <summary>
        /// 큐에서 메타 정보를 파싱하기 위한 메서드
        /// </summary>
        private void OnTakeMeta(MetaInfo metaInfo)
        {
            List<XmlObjectEnv> noHasMetaImageList;
            List<XmlObjectEnv> hasMetaImageList;
            // A message that fails to parse, lacks a VideoAnalytics or Frame element, or yields no
            // usable object produces nothing downstream.
            if (!CheckHasObjects(metaInfo, out noHasMetaImageList, out hasMetaImageList))
            {
                return;
            }

            // Queues the pair instead of calling the delegate here, so the callback never runs on
            // the parse thread. This call blocks if the second queue is full.
            Push(new XmlObjectEnvLists()
            {
                NoHasMetaImageList = noHasMetaImageList,
                HasMetaImageList = hasMetaImageList
            });
        }

        /// <summary>
        /// 큐에서 이미지가 있는 메타 정보와 이미지가 없는 메타 정보를 플러그인에 전달하기 위한 메서드
        /// </summary>
        private void OnTakeXmlObjectEnvLists(XmlObjectEnvLists xmlObjectEnvLists)
        {
            // If Init was given a null delegate, the pair is discarded after being dequeued.
            m_onMetaDele?.Invoke(xmlObjectEnvLists.NoHasMetaImageList, xmlObjectEnvLists.HasMetaImageList);
        }

        /// <summary>
        /// Meta에 Object가 있는지 확인할 함수
        /// </summary>
        private bool CheckHasObjects(MetaInfo metaInfo, out List<XmlObjectEnv> noHasMetaImageList, out List<XmlObjectEnv> hasMetaImageList)
        {
            // The language requires both outs to be assigned on every path. A false return before
            // the object loop leaves them empty, while an exception inside the loop may leave them
            // partly filled, which OnTakeMeta ignores because the result is false.
            noHasMetaImageList = new List<XmlObjectEnv>();
            hasMetaImageList = new List<XmlObjectEnv>();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(metaInfo.Meta);
                XmlNode root = doc.DocumentElement;
                if (root == null)
                {
                    m_logger.WriteDebug("root null");
                    return false;
                }

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                XmlAttributeCollection attrCollection = root.Attributes;
                if (attrCollection == null)
                {
                    m_logger.WriteDebug("attrCollection null");
                    return false;
                }

                // namespace 추가
                try
                {
                    // Each root attribute is registered as a prefix named by its local name, so
                    // xmlns:tt="..." makes the tt prefix usable in the XPath queries below. The
                    // default namespace declaration, whose local name is xmlns, is skipped because
                    // it carries no prefix.
                    foreach (XmlAttribute attr in attrCollection)
                    {
                        if (attr.LocalName == "xmlns" || attr.LocalName == "xml")
                        {
                            continue;
                        }

                        nsmgr.AddNamespace(attr.LocalName, attr.Value);
                    }
                }
                catch (Exception ex)
                {
                    string exStr = string.Format("{0}::{1}", MethodInfo.GetCurrentMethod(), ex);
                    m_logger.WriteDebug("AddNamespace exception " + exStr);
                    return false;
                }

                XmlNode videoAnalyticsNode = null;
                // The leading // searches the whole document, so VideoAnalytics may sit at any
                // depth. If no tt prefix was registered, these queries throw XPathException, which
                // the outer catch turns into false.
                videoAnalyticsNode = root.SelectSingleNode("//tt:" + "VideoAnalytics", nsmgr);
                if (videoAnalyticsNode == null)
                {
                    return false;
                }

                XmlNode frameNode = null;
                // Because the expression starts with //, it is evaluated from the document root
                // rather than from videoAnalyticsNode, and returns the first tt:Frame in document
                // order.
                frameNode = videoAnalyticsNode.SelectSingleNode("//tt:" + "Frame", nsmgr);
                if (frameNode == null)
                {
                    return false;
                }

                // Only direct tt:Object children of the frame are taken.
                XmlNodeList xmlObjList = frameNode.SelectNodes("tt:" + "Object", nsmgr);
                if (xmlObjList.Count == 0)
                {
                    return false;
                }

                // The lists are re-created with capacity equal to the object count, so neither
                // list grows during the loop.
                noHasMetaImageList = new List<XmlObjectEnv>(xmlObjList.Count);
                hasMetaImageList = new List<XmlObjectEnv>(xmlObjList.Count);

                foreach (XmlNode xmlObj in xmlObjList)
                {
                    if (xmlObj == null)
                    {
                        continue;
                    }

                    MetaImageKey metaImageKey;

                    // A false result with a key means the object has an ObjectId but no
                    // tt:Appearance/tt:ImageRef. A null key means the id could not be read, and
                    // that object is left out of both lists.
                    if (!CheckHasMetaImage(nsmgr, xmlObj, out metaImageKey))
                    {
                        if (metaImageKey != null)
                        {
                            noHasMetaImageList.Add(new XmlObjectEnv()
                            {
                                Key = metaImageKey,
                                HasMetaImage = false,
                                MetaImageType = MetaImageType.NoExistImageData,
                                // Command Post가 Basic Shot에 Image를 혼합해서 보내주기 때문에 영상에 표시하지 않고 별도 윈도우에서 표시합니다. Basic Shot 이미지도 별도 윈도도에만 표시합니다.
                                DetectionShotInfo = null,
                                Nsmgr = nsmgr,
                                ObjectNode = xmlObj,
                                FrameNode = frameNode,
                                Source = metaInfo.Meta
                            });
                        }

                        continue;
                    }

                    DetectionShotInfo detectionShotInfo = null;
                    // AI Noti Draw Shot에서는 붙여진 이미지를 이미지만 분리해서 사용합니다.
                    if (metaInfo.CameraType.MetaImageType == MetaImageType.AINotiDrawShot)
                    {
                        // For AINotiDrawShot cameras, an object with an image is kept only if its
                        // box can be extracted, and a null result drops it from both lists. A
                        // BoundingBox value that fails to parse throws out of GetDetectionShotInfo
                        // and abandons the whole message.
                        detectionShotInfo = GetDetectionShotInfo(xmlObj, frameNode, nsmgr);
                        if (detectionShotInfo == null)
                        {
                            continue;
                        }
                    }

                    // For other camera types DetectionShotInfo stays null. Every entry from one
                    // message shares the same namespace manager, frame node and source XML string.
                    hasMetaImageList.Add(new XmlObjectEnv()
                    {
                        Key = metaImageKey,
                        HasMetaImage = true,
                        MetaImageType = metaInfo.CameraType.MetaImageType,
                        // Command Post가 Basic Shot에 Image를 혼합해서 보내주기 때문에 영상에 표시하지 않고 별도 윈도우에서 표시합니다. Basic Shot 이미지도 별도 윈도도에만 표시합니다.
                        DetectionShotInfo = detectionShotInfo,
                        Nsmgr = nsmgr,
                        ObjectNode = xmlObj,
                        FrameNode = frameNode,
                        Source = metaInfo.Meta
                    });
                }
            }
            catch (XPathException)
            {
                // An XPath error, such as a tt prefix the root never declared, rejects the message
                // without logging.
                return false;
            }
            catch (Exception ex)
            {
                string exStr = string.Format("{0}::{1}", MethodInfo.GetCurrentMethod(), ex);
                // Other failures are logged and reject the message. These include malformed XML in
                // LoadXml and a number parse error thrown from GetDetectionShotInfo.
                m_logger.WriteDebug(string.Format("Exception {0}", ex));
                return false;
            }

            // For example, three objects whose ObjectId values cannot be parsed leave both lists
            // empty, so the method returns false and OnTakeMeta queues nothing.
            if (noHasMetaImageList.Count > 0 || hasMetaImageList.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// meta 데이타에 img 정보를 포함하는지 확인. id를 반환함.
        /// </summary>
        private bool CheckHasMetaImage(XmlNamespaceManager nsmgr, XmlNode xmlObj, out MetaImageKey metaImageKey)
        {
            // The key is built before the ImageRef test, so callers can tell an object without an
            // image (key set, false) from an unusable one (key null, false). A missing ObjectId
            // makes the indexer return null and .Value throw, and a non-numeric or negative id
            // makes uint.Parse throw; both cases leave the key null. An exception from the
            // ImageRef query after the key is set still returns false with the key, so that object
            // is listed as having no image.
            metaImageKey = null;

            try
            {
                if (xmlObj.Attributes == null)
                {
                    m_logger.WriteDebug("Attributes null");
                    return false;
                }

                metaImageKey = new MetaImageKey()
                {
                    ObjectId = uint.Parse(xmlObj.Attributes["ObjectId"].Value, CultureInfo.InvariantCulture)
                };

                if (xmlObj.SelectSingleNode("tt:Appearance/tt:ImageRef", nsmgr) != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                string exStr = string.Format("{0}::{1}", MethodInfo.GetCurrentMethod(), ex);
                m_logger.WriteDebug(string.Format("Exception {0}", ex));
                return false;
            }

            return false;
        }

        /// <summary>
        /// Gathers the frame's scale and translation, the object's box and any crop offset into one
        /// DetectionShotInfo. Scale and translation default to 0 when absent. Only a failing scale,
        /// translate or Shape box query, or a missing Shape box, returns null; a parse error in the
        /// box values throws to the caller.
        /// </summary>
        private DetectionShotInfo GetDetectionShotInfo(XmlNode objNode, XmlNode frameNode, XmlNamespaceManager nsmgr)
        {
            //디텍션 샷 이미지가 있을 경우 일반 이미지는 무시
            XmlNode scaleNode = null;
            try
            {
                // A // path from a context node still searches the whole document, so the first
                // Transformation/Scale anywhere is used.
                scaleNode = frameNode.SelectSingleNode("//tt:Transformation/tt:Scale", nsmgr);
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug("tt:Transformation/tt:Scale exception " + ex.ToString());
                return null;
            }

            var xScale = "";
            var yScale = "";
            double scaleX = 0;
            double scaleY = 0;
            try
            {
                // If the node exists but lacks an x or y attribute, the indexer yields null and
                // .Value throws. Both reads come before either parse, so for example x="2" with y
                // missing leaves both scaleX and scaleY at 0.
                xScale = scaleNode?.Attributes?["x"].Value;
                yScale = scaleNode?.Attributes?["y"].Value;

                if (!string.IsNullOrEmpty(xScale))
                {
                    scaleX = double.Parse(xScale, CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrEmpty(yScale))
                {
                    scaleY = double.Parse(yScale, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug("scaleNode Parse exception " + ex.ToString());
            }

            XmlNode transNode = null;
            try
            {
                transNode = frameNode.SelectSingleNode("//tt:Transformation/tt:Translate", nsmgr);
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug("tt:Transformation/tt:Translate exception " + ex.ToString());
                return null;
            }

            var xTranse = "";
            var yTranse = "";
            double translateX = 0;
            double translateY = 0;
            try
            {
                // A missing node gives 0, 0. A missing attribute throws before either parse and
                // leaves both values at 0 after logging.
                xTranse = transNode?.Attributes?["x"].Value;
                yTranse = transNode?.Attributes?["y"].Value;

                if (!string.IsNullOrEmpty(xTranse))
                {
                    translateX = double.Parse(xTranse, CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrEmpty(yTranse))
                {
                    translateY = double.Parse(yTranse, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug("transNode Parse exception " + ex.ToString());
            }

            /* object node */
            XmlNode detailRecongize = null;
            try
            {
                // This box is required: without it the object yields no DetectionShotInfo, and
                // CheckHasObjects drops the object.
                detailRecongize = objNode.SelectSingleNode("tt:Appearance/tt:Shape/tt:BoundingBox", nsmgr);
                if (detailRecongize == null)
                {
                    m_logger.WriteDebug("SelectSingleNode tt:Appearance/tt:Shape/tt:BoundingBox return null");
                    return null;
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug("tt:Appearance/tt:Shape/tt:BoundingBox exception " + ex.ToString());
                return null;
            }

            // 두번째 Meta를 선택해서 보낼 때 위치 정보 보정 확인합니다.

            var useCroppedOrigin = false;
            var croppedLeft = 0;
            var croppedTop = 0;
            var croppedRight = 0;
            var croppedBottom = 0;

            try
            {
                // The crop offset is read from the frame's own Extension, not from the object. Any
                // failure here, including an undeclared extension prefix, only clears
                // useCroppedOrigin and does not reject the object.
                XmlNode offsetNode = frameNode.SelectSingleNode("tt:Extension/tnssamsung:SceneImageInformation/tt:Object", nsmgr);
                if (offsetNode != null)
                {
                    XmlNode cropNode = offsetNode.SelectSingleNode("tt:Appearance/tt:Shape/tt:Extension/tnssamsung:CroppedOffset", nsmgr);
                    if (cropNode != null)
                    {
                        var sLeft = cropNode.Attributes?["left"].Value;
                        if (!string.IsNullOrEmpty(sLeft))
                        {
                            // The int cast truncates toward zero, so "12.7" becomes 12 and "-3.5"
                            // becomes -3.
                            croppedLeft = (int)double.Parse(sLeft, CultureInfo.InvariantCulture);
                        }

                        var sTop = cropNode.Attributes?["top"].Value;
                        if (!string.IsNullOrEmpty(sTop))
                        {
                            croppedTop = (int)double.Parse(sTop, CultureInfo.InvariantCulture);
                        }

                        var sRight = cropNode.Attributes?["right"].Value;
                        if (!string.IsNullOrEmpty(sRight))
                        {
                            croppedRight = (int)double.Parse(sRight, CultureInfo.InvariantCulture);
                        }

                        var sBottom = cropNode.Attributes?["bottom"].Value;
                        if (!string.IsNullOrEmpty(sBottom))
                        {
                            croppedBottom = (int)double.Parse(sBottom, CultureInfo.InvariantCulture);
                        }

                        useCroppedOrigin = true;
                    }
                }
            }
            catch (Exception)
            {
                // Offsets parsed before the failure keep their values. For example, left 10 with
                // top missing leaves croppedLeft at 10 but useCroppedOrigin false.
                useCroppedOrigin = false;
            }

            /* object node Bounding Box */
            double objectRectLeft = 0;
            double objectRectTop = 0;
            double objectRectRight = 0;
            double objectRectBottom = 0;

            /* 보낼 때 위치 정보 보정이 있으면 적용하지 않습니다. */
            var left_ = detailRecongize.Attributes?["left"].Value;
            // These parses sit outside any try. A malformed value, or a missing attribute whose
            // .Value access throws, propagates to CheckHasObjects and rejects the whole message.
            if (!string.IsNullOrEmpty(left_))
            {
                objectRectLeft = double.Parse(left_, CultureInfo.InvariantCulture);
            }

            var top_ = detailRecongize.Attributes?["top"].Value;
            if (!string.IsNullOrEmpty(top_))
            {
                objectRectTop = double.Parse(top_, CultureInfo.InvariantCulture);
            }

            var right_ = detailRecongize.Attributes?["right"].Value;
            if (!string.IsNullOrEmpty(right_))
            {
                objectRectRight = double.Parse(right_, CultureInfo.InvariantCulture);
            }

            var bottom_ = detailRecongize.Attributes?["bottom"].Value;
            if (!string.IsNullOrEmpty(bottom_))
            {
                objectRectBottom = double.Parse(bottom_, CultureInfo.InvariantCulture);
            }

            // Width and height are tested after truncation. A box from left 10.2 to right 10.9
            // counts as zero wide and falls to the else branch, while left 10, top 5, right 50,
            // bottom 40 gives 40 by 35 and is returned as 10, 5, 50, 40.
            if ((int)(objectRectRight - objectRectLeft) > 0 && (int)(objectRectBottom - objectRectTop) > 0)
            {
                return new DetectionShotInfo()
                {
                    Scale = new Float2() { X = (float)scaleX, Y = (float)scaleY },
                    Translation = new Float2() { X = (float)translateX, Y = (float)translateY },
                    ObjectRectLeft = (int)objectRectLeft,
                    ObjectRectTop = (int)objectRectTop,
                    ObjectRectRight = (int)objectRectRight,
                    ObjectRectBottom = (int)objectRectBottom,
                    UseCroppedOrigin = useCroppedOrigin,
                    CroppedLeft = croppedLeft,
                    CroppedTop = croppedTop,
                    CroppedRight = croppedRight,
                    CroppedBottom = croppedBottom
                };
            }
            else
            {
                XmlNode standardObjectBoundingBox = null;

                try
                {
                    // The fallback prefers the ImageRefShape box and reuses the Shape box when
                    // that node is missing or the query fails.
                    standardObjectBoundingBox = objNode.SelectSingleNode("tt:Appearance/tt:ImageRefShape/tt:BoundingBox", nsmgr);

                    if (standardObjectBoundingBox == null)
                    {
                        standardObjectBoundingBox = detailRecongize;
                    }
                }
                catch (Exception ex)
                {
                    m_logger.WriteDebug("tt:Appearance/tt:Shape/tt:ImageRefShape exception " + ex.ToString());
                    standardObjectBoundingBox = detailRecongize;
                }

                // The values are reset so that empty attributes on the fallback box read as 0
                // instead of keeping the first box's values. No size check follows, so a zero or
                // inverted box is returned as it is.
                objectRectLeft = 0;
                objectRectTop = 0;
                objectRectRight = 0;
                objectRectBottom = 0;

                left_ = standardObjectBoundingBox.Attributes?["left"].Value;
                if (!string.IsNullOrEmpty(left_))
                {
                    objectRectLeft = double.Parse(left_, CultureInfo.InvariantCulture);
                }

                top_ = standardObjectBoundingBox.Attributes?["top"].Value;
                if (!string.IsNullOrEmpty(top_))
                {
                    objectRectTop = double.Parse(top_, CultureInfo.InvariantCulture);
                }

                right_ = standardObjectBoundingBox.Attributes?["right"].Value;
                if (!string.IsNullOrEmpty(right_))
                {
                    objectRectRight = double.Parse(right_, CultureInfo.InvariantCulture);
                }

                bottom_ = standardObjectBoundingBox.Attributes?["bottom"].Value;
                if (!string.IsNullOrEmpty(bottom_))
                {
                    objectRectBottom = double.Parse(bottom_, CultureInfo.InvariantCulture);
                }

                // Scale, translation and crop fields match the first branch; only the box differs.
                // The crop offsets are stored alongside the box rather than subtracted from it.
                return new DetectionShotInfo()
                {
                    Scale = new Float2() { X = (float)scaleX, Y = (float)scaleY },
                    Translation = new Float2() { X = (float)translateX, Y = (float)translateY },
                    ObjectRectLeft = (int)objectRectLeft,
                    ObjectRectTop = (int)objectRectTop,
                    ObjectRectRight = (int)objectRectRight,
                    ObjectRectBottom = (int)objectRectBottom,
                    UseCroppedOrigin = useCroppedOrigin,
                    CroppedLeft = croppedLeft,
                    CroppedTop = croppedTop,
                    CroppedRight = croppedRight,
                    CroppedBottom = croppedBottom
                };
            }
        }

    }

}
