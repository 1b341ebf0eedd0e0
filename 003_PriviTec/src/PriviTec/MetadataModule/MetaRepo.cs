/*
 * Routes each raw metadata string for one camera to one of two sub-repositories, which are built
 * by the factory delegates passed to Init. PushRawMeta first classifies the text. Any text
 * containing "<tt:BarcodeInfo" goes to barcode regex parsing on the video analytics repo. Other
 * text is read as XML: the root's namespace declarations are read, then the next element, and a
 * "tt"-prefixed VideoAnalytics or Event element selects the target repo. Anything classified as
 * None matches no case and is dropped. Init must run before any push or count call, because those
 * calls dereference the sub-repos without a null check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using PriviTec.Contracts;
using PriviTec.LiveEventMonitor;
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using OneOf;

namespace PriviTec.MetadataModule
{
    /// <summary>
    /// Meta 데이터의 파싱 및 관리를 담당하는 Repository
    /// 싱글톤으로 존재하는 것과 달리... 이 Repostitory는 CamInfo를 가지고 객체가 생성되게 함.
    /// </summary>
    public class MetaRepo
    {
        private static readonly NLog.Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both sub-repos stay null until Init, and Clear leaves them assigned, so they are
        /// replaced only by the next Init.
        /// </summary>
        private VideoAnalyticsMetaRepo m_videoAnalyticsMetaRepo;
        private EventMetaRepo m_eventMetaRepo;
        /// <summary>
        /// Metadata를 분석하여 <Area>, <Rule>, <Event> 카운트 및 타입을 저장하는 repo를 초기화한다.
        /// </summary>
        /// <param name="getVideoAnalyticsMetaRepo"></param>
        /// <param name="getEventMetaRepo"></param>
        /// <param name="capacity"></param>
        public void Init(Func<CameraInfo, int, ILiveEventSender, IAnalyticsEventSender, VideoAnalyticsMetaRepo> getVideoAnalyticsMetaRepo,
                         Func<CameraInfo, int, ILiveEventSender, IDBLocationManagerSound, EventMetaRepo> getEventMetaRepo,
                         CameraInfo cameraInfo,
                         int capacity,
                         ILiveEventSender liveEventSender,
                         IDBLocationManagerSound dbLocationManagerSound,
                         IAnalyticsEventSender analyticsEventSender)
        {
            // Releases the previous pair of sub-repos, if any, before the factories replace them,
            // so calling Init again does not leave old queues running.
            Clear();
            m_videoAnalyticsMetaRepo = getVideoAnalyticsMetaRepo.Invoke(cameraInfo, capacity, liveEventSender, analyticsEventSender);
            m_eventMetaRepo = getEventMetaRepo.Invoke(cameraInfo, capacity, liveEventSender, dbLocationManagerSound);
        }

        /// <summary>
        /// 모든 리소스를 정리한다.
        /// </summary>
        public void Clear()
        {
            // The null checks let Clear run safely before the first Init.
            if (m_videoAnalyticsMetaRepo != null)
            {
                m_videoAnalyticsMetaRepo.Clear();
            }
            if (m_eventMetaRepo != null)
            {
                m_eventMetaRepo.Clear();
            }
        }

        public void PushRawMeta(MetaInfo metaInfo)
        {
            // Classification and dispatch run synchronously on the caller's thread, which for the
            // SDK core is its metadata callback.
            OnTakeMeta(metaInfo);
        }

        public void PushRawImage(MetaImageInfo metaImageInfo)
        {
            // Images skip classification and always go to the video analytics repo.
            m_videoAnalyticsMetaRepo.PushRawImage(metaImageInfo);
        }

        public int GetCountVideoAnalyticsMetaBuffer()
        {
            return m_videoAnalyticsMetaRepo.GetCountVideoAnalyticsMetaBuffer();
        }

        public int EventMetaGetCountQ()
        {
            return m_eventMetaRepo.GetCountQ();
        }
        public int EventMetaGetCountEventEnvQ()
        {
            return m_eventMetaRepo.GetCountEventEnvQ();
        }
        /// <summary>
        /// sdk 등 메타데이터를 받는 외부로부터 받은 데이터의 처리를 담당한다.
        /// ...<EventMessage time="2023-03-09 09:53:18"> 등 비디오어낼리틱스나 이벤트라면 은 정상적으로 캡쳐된 것이라 가능하지만,
        /// ...<tt:BarcodeInfo status="end" type="QR"><![CDATA[5985-5683]]></tt:BarcodeInfo> 같이 바코드 정보가 오는 경우가 있다. (바코드 캡쳐 실패 시)
        /// </summary>
        /// <param name="metaInfo"></param>
        private void OnTakeMeta(MetaInfo metaInfo)
        {
            try
            {
                // Match calls exactly one of the two lambdas, depending on which case
                // CheckMetadataType returned.
                CheckMetadataType(metaInfo).Switch(
                    normal =>
                    {
                        // MetadataTypes.None has no case here, so unparseable or unrecognised
                        // metadata is silently ignored.
                        switch (normal.MetadataType)
                        {
                            case MetadataTypes.VideoAnalytics:
                                m_videoAnalyticsMetaRepo.OnTakeMeta(metaInfo);
                                break;
                            case MetadataTypes.Event:
                                m_eventMetaRepo.OnTakeMeta(metaInfo);
                                break;
                        }
                    },
                    barcode =>
                    {
                        m_videoAnalyticsMetaRepo.ParseBarcodeUsingRegexWhenException(metaInfo);
                    });
            }
            catch (Exception exception)
            {
                // This catch also covers exceptions thrown inside either sub-repo, so one bad
                // message never propagates back into the SDK callback.
                m_logger.WriteError($"OnTakeMeta failed. cameraType={metaInfo.CameraType}, dateTimeStamp={metaInfo.DateTimeStamp}, meta={metaInfo.Meta ?? "(null)"}, exception {exception}");
            }
        }

        /// <summary>
        /// NormalType and BarcodeType form the two-case result of CheckMetadataType; BarcodeType
        /// carries no data because the barcode path reparses the raw text itself.
        /// </summary>
        private class NormalType
        {
            public MetadataTypes MetadataType { get; }

            public NormalType(MetadataTypes metadataType)
            {
                MetadataType = metadataType;
            }
        }

        private class BarcodeType
        {
        }

        /// <summary>
        /// 받게된 metaInfo가 어떤 타입인지 확인한다.
        /// </summary>
        /// <param name="metaInfo"></param>
        /// <returns></returns>
        private OneOf<NormalType, BarcodeType> CheckMetadataType(MetaInfo metaInfo)
        {
            /* Meta 로그 예시
             <tt:VideoAnalytics xmlns:tt="http://www.onvif.org/ver10/schema" UtcTime="2023-07-11T02:10:53.180158Z">...</tt:VideoAnalytics>
              - ... 의 경우는 애초에 받아지지 않는데 일단 받아진다고 가정하기에 처리 필요
             <tt:Event xmlns:tt="http://www.onvif.org/ver10/schema">...</tt:Event>
             <tt:BarcodeInfo status="end" type="QR"><![CDATA[5985-5683]]></tt:BarcodeInfo>
            */
            try
            {
                //0-1. 정규식에 의존해야하는 바코드인지 여부 체크
                if (metaInfo.Meta.IndexOf("<tt:BarcodeInfo", StringComparison.Ordinal) >= 0)
                {
                    // The check is an ordinal substring search over the whole string, so it wins
                    // over XML parsing even when the tag is not the root. A null Meta throws here,
                    // and the catch turns that into None.
                    return new BarcodeType();
                }

                //1. 네임 스페이스 찾기
                using (var reader = XmlReader.Create(new StringReader(metaInfo.Meta)))
                {
                    // Leaves the reader on the root element's last attribute, or on the root
                    // itself when it has no attributes.
                    var namespaces = ReadNamespaces(reader);

                    var nsmgr = new XmlNamespaceManager(reader.NameTable);
                    foreach (var pair in namespaces)
                    {
                        nsmgr.AddNamespace(pair.Key, pair.Value);
                    }

                    //2. 네임 스페이스와 맞춰서 엘리먼트 찾기
                    var elementType = FindFirstElementType(reader);

                    //3. 그리고 리턴 날리기 
                    return new NormalType(elementType);
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
                // Malformed XML lands here as None, which OnTakeMeta then ignores.
                return new NormalType(MetadataTypes.None);
            }
        }

        /// <summary>
        /// Xml를 Reader가 읽어들인 이후 재생하기 위해 Namespace를 읽는다.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private Dictionary<string, string> ReadNamespaces(XmlReader reader)
        {
            // Skips the declaration, whitespace and comments so that the attributes read next
            // belong to the root element.
            reader.MoveToContent();

            return Enumerable.Range(0, int.MaxValue)
                .TakeWhile(_ => reader.MoveToNextAttribute())
                .Where(_ => reader.Prefix == "xmlns")
                .ToDictionary(_ => reader.LocalName, _ => reader.Value);
        }

        private MetadataTypes FindFirstElementType(XmlReader reader)
        {
            // A one-item pipeline. If no element is found, ReadUntilElement returns null, the
            // Where clause removes it, and DefaultIfEmpty yields None.
            return Enumerable.Range(0, 1)
                .Select(_ => ReadUntilElement(reader))
                .Where(element => element != null)
                .Select(ParseElement)
                .DefaultIfEmpty(MetadataTypes.None)
                .First();
        }

        private Tuple<string, string> ReadUntilElement(XmlReader reader)
        {
            // Advances from wherever the reader currently stands and stops at the first start or
            // empty element tag. Text, comments and end tags are passed over.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    return Tuple.Create(reader.Prefix, reader.LocalName);
                }
            }

            // Null means the input ended without any further element.
            return null;
        }

        private MetadataTypes ParseElement(Tuple<string, string> element)
        {
            // Compares the literal prefix "tt" rather than the namespace URI, so the same schema
            // bound to another prefix is classified as None.
            if (element.Item1 != "tt")
            {
                return MetadataTypes.None;
            }

            // Only the local name is compared, case-insensitively, so "tt:event" and "tt:Event"
            // both map to Event.
            switch (element.Item2.ToLowerInvariant())
            {
                case "videoanalytics":
                    return MetadataTypes.VideoAnalytics;
                case "event":
                    return MetadataTypes.Event;
                default:
                    return MetadataTypes.None;
            }
        }
    }
}
