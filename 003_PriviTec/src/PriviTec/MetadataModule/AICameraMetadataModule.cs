/*
 * Connects one camera's RTSP metadata session to a MetaRepo and keeps the shared queues and
 * bounding-box list that other code drains. The constructor gives MetaRepo factory methods for its
 * video-analytics and event repositories. Those repositories in turn get callbacks (ModifyHitmapQ,
 * ModifyEventQ, GetHitmap32FromBoundingBox) that reach this object's state. OpenRtsp records the
 * session id that Dispose, IsRtspSessionConnected and GetRtspStatusInfo depend on, and it routes
 * raw metadata and images into the repo. ParseXmlObjForHitmap drains the hitmap queue, turns each
 * object's box into normalized coordinates, and trims boxes older than ten seconds.
 */
using PriviTec.Contracts;
using PriviTec.Utils;
using PriviTec.Models;
using PriviTec.LiveEventMonitor;
using PriviTec.Network;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml;
using NLog;
using PriviTec.Log;

namespace PriviTec.MetadataModule
{
    public class AICameraMetadataModule
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backing flag for IsEventSaveProcessing; read and write it through the property so every
        /// access stays under m_lockEventSave.
        /// </summary>
        private bool m_IsEventSaveProcessing = false;
        private readonly FullCameraAttributeRefreshDelegate m_fullCameraAttributeRefresh;
        /// <summary>
        /// -1 means no session has been opened. OpenRtsp stores the SDK's unsigned id here, and
        /// each session-dependent method checks for a non-negative value before casting back to
        /// uint.
        /// </summary>
        private int m_rtspSessionId = -1;
        private readonly MetaRepo m_metaRepo;
        private readonly bool m_useHitmap;
        private readonly Object m_lockEventSave = new object();
        /// <summary>
        /// Filled by the video-analytics repo through ModifyHitmapQ, which only happens when
        /// useHitmap is true, and emptied by ParseXmlObjForHitmap.
        /// </summary>
        public ConcurrentQueue<List<XmlObjectEnv>> QueueXmlForHitmap = new ConcurrentQueue<List<XmlObjectEnv>>();
        /// <summary>
        /// Handed to both the event repo and the video-analytics repo through ModifyEventQ, so
        /// either one can enqueue here.
        /// </summary>
        public ConcurrentQueue<AICameraMetadata> QueueEvent = new ConcurrentQueue<AICameraMetadata>();
        /// <summary>
        /// Shared between ParseXmlObjForHitmap and GetHitmap32FromBoundingBox; every access in this
        /// class locks on the list instance itself.
        /// </summary>
        private List<ObjBoundingBox> m_lstObjBoundingBox = new List<ObjBoundingBox>(2048);
        private CameraCgiService m_cameraCgiService = new CameraCgiService();
        /// <summary>
        /// Dereferenced without a null check by OpenRtsp, IsRtspSessionConnected, GetRtspStatusInfo
        /// and Dispose, so it must be assigned before any of these runs.
        /// </summary>
        public OscarSdkService OscarSdkService { get; set; }
        public CameraInfo CameraConfigInfo { get; private set; }

        /// <summary>
        /// When supplied to the constructor, OpenRtsp uses this for the camera-type check instead
        /// of CheckCameraType.
        /// </summary>
        public delegate Task<CameraTypeGetResult> FullCameraAttributeRefreshDelegate(CameraInfo cameraInfo);

        /// <summary>
        /// MetaRepo receives method groups rather than ready-made repositories, so it builds its
        /// sub-repos itself, each with capacity 1024 and the senders passed here.
        /// </summary>
        public AICameraMetadataModule(CameraInfo camConfig, FullCameraAttributeRefreshDelegate fullCameraAttributeRefresh, ILiveEventSender liveEventSender, IDBLocationManagerSound dbLocationManagerSound, IAnalyticsEventSender analyticsEventSender = null, bool useHitmap = true)
        {
            this.CameraConfigInfo = camConfig;
            this.m_fullCameraAttributeRefresh = fullCameraAttributeRefresh;
            this.m_useHitmap = useHitmap;

            m_metaRepo = new MetaRepo();

            // 함수포인터 전달
            m_metaRepo.Init(GetVideoAnalyticsMetaRepo, GetEventMetaRepo, CameraConfigInfo, 1024, liveEventSender, dbLocationManagerSound, analyticsEventSender);
        }

        /// <summary>
        /// Passes this module's callbacks so the video-analytics repo can touch the shared queues
        /// and box list without holding direct references to them.
        /// </summary>
        private VideoAnalyticsMetaRepo GetVideoAnalyticsMetaRepo(CameraInfo cameraInfo, int capacity, 
            ILiveEventSender liveEventSender, IAnalyticsEventSender analyticsEventSender)
        {
            return new VideoAnalyticsMetaRepo(GetParentChildPairRepo, ModifyHitmapQ, ModifyEventQ, GetHitmap32FromBoundingBox, GetVideoAnalyticsMetaBuffer,
                    cameraInfo, capacity, liveEventSender, analyticsEventSender);
        }


        public bool IsEventSaveProcessing
        {
            get
            {
                lock (m_lockEventSave)
                {
                    return m_IsEventSaveProcessing;
                }
            }
            set
            {
                lock (m_lockEventSave)
                {
                    m_IsEventSaveProcessing = value;
                }
            }
        }

        /// <summary>
        /// Only replaces the reference held here. MetaRepo keeps the CameraInfo it received at
        /// construction, while CheckCameraType and the OpenRtsp refresh lambda read this property
        /// when they run and so see newInfo.
        /// </summary>
        public void UpdateCamInfo(CameraInfo newInfo)
        {
            this.CameraConfigInfo = newInfo;
        }

        private EventMetaRepo GetEventMetaRepo(CameraInfo cameraInfo, int capacity, 
            ILiveEventSender liveEventSender, IDBLocationManagerSound dbLocationManagerSound)
        {
            return new EventMetaRepo(ModifyEventQ, 
                cameraInfo, capacity, liveEventSender, dbLocationManagerSound);
        }

        private VideoAnalyticsMetaBuffer GetVideoAnalyticsMetaBuffer(string address)
        {
            return new VideoAnalyticsMetaBuffer(address);
        }

        private ParentChildPairRepo GetParentChildPairRepo(string address, int capacity)
        {
            return new ParentChildPairRepo(address, capacity);
        }

        /// <summary>
        /// With hitmaps disabled the caller's action is dropped, so nothing reaches
        /// QueueXmlForHitmap and ParseXmlObjForHitmap finds it empty.
        /// </summary>
        private void ModifyHitmapQ(Action<ConcurrentQueue<List<XmlObjectEnv>>> modifyHitmapQ)
        {
            if (!m_useHitmap)
                return;

            modifyHitmapQ.Invoke(QueueXmlForHitmap);
        }
        private void ModifyEventQ(Action<ConcurrentQueue<AICameraMetadata>> modifyEventQ)
        {
            modifyEventQ.Invoke(QueueEvent);
        }
        /// <summary>
        /// Runs the caller's function while holding the list lock, so it sees a stable list while
        /// ParseXmlObjForHitmap adds and removes boxes.
        /// </summary>
        private ObjHitmap GetHitmap32FromBoundingBox(Func<List<ObjBoundingBox>, ObjHitmap> func)
        {
            lock (m_lstObjBoundingBox)
            {
                return func.Invoke(m_lstObjBoundingBox);
            }
        }

        /// <summary>
        /// The session id is stored only after the SDK call completes, and until then the module
        /// counts as unopened. If a refresh delegate was given, the camera-type check ignores the
        /// SDK's id and pw and passes the current CameraConfigInfo to that delegate; otherwise
        /// CheckCameraType uses those credentials.
        /// </summary>
        public async Task OpenRtsp(RtspInfo rtspInfo, bool useAISearch)
        {
            m_logger.WriteDebug($"[OpenRtsp] Camera: {CameraConfigInfo?.CameraName}, Url: {rtspInfo?.RtspUrl}");

            uint sessionId = await OscarSdkService.OpenRtsp(new OscarCoreInitInfo()
            {
                OnRawMeta = OnRawMeta,
                OnRawMetaImage = OnRawMetaImage,
                RtspInfo = rtspInfo,
                OnCheckCameraType = m_fullCameraAttributeRefresh != null ? new OnCheckCameraType(async (id, pw) => {
                    return await m_fullCameraAttributeRefresh(CameraConfigInfo);
                }) : new OnCheckCameraType(CheckCameraType),
            }, useAISearch) ;

            m_rtspSessionId = (int)sessionId;
            m_logger.WriteDebug($"[OpenRtsp] Done - Camera: {CameraConfigInfo?.CameraName}, SessionId: {m_rtspSessionId}");
        }

        /// <summary>
        /// SDK callback; forwards the raw metadata straight to the repo.
        /// </summary>
        private void OnRawMeta(MetaInfo metaInfo)
        {
            m_metaRepo.PushRawMeta(metaInfo);
        }

        private void OnRawMetaImage(MetaImageInfo metaImageInfo)
        {
            m_metaRepo.PushRawImage(metaImageInfo);
        }

        /// <summary>
        /// Closes the SDK session only if OpenRtsp stored an id, then clears the repo. Exceptions
        /// are logged rather than propagated.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (m_rtspSessionId > -1)
                {
                    OscarSdkService.CloseRtsp((uint)m_rtspSessionId);
                }

                m_metaRepo.Clear();
            }
            catch (Exception ex)
            {
                m_logger.WriteError("Exception " + ex.ToString());
            }
        }

        public void ParseXmlObjForHitmap()
        {
            // Starts at wall-clock time but is overwritten by each frame's UtcTime, so the
            // ten-second expiry below is measured from the last frame parsed.
            DateTime utcNow = DateTime.UtcNow;
            // The count only sizes the list; the loop keeps dequeuing until empty, so items
            // enqueued meanwhile are taken too.
            int countQueueXml = QueueXmlForHitmap.Count;
            List<List<XmlObjectEnv>> lstXmlObj = new List<List<XmlObjectEnv>>(countQueueXml > 0 ? countQueueXml : 16);
            while(QueueXmlForHitmap.TryDequeue(out List<XmlObjectEnv> xmlObjEnv))
            {
                if (xmlObjEnv != null)
                    lstXmlObj.Add(xmlObjEnv);
            }

            foreach (List<XmlObjectEnv> lstObjEnv in lstXmlObj)
            {
                foreach (XmlObjectEnv xmlObjectEnv in lstObjEnv)
                {
                    ObjBoundingBox obbox = new ObjBoundingBox();

                    try
                    {
                        // Objects without an ObjectId are skipped. Any exception in this block
                        // returns from the method, so lists already dequeued but not yet processed
                        // are not handled.
                        if (xmlObjectEnv.ObjectNode.Attributes == null || xmlObjectEnv.ObjectNode.Attributes["ObjectId"] == null)
                            continue;

                        string strObjectId = xmlObjectEnv.ObjectNode.Attributes["ObjectId"].Value;
                        if (!string.IsNullOrEmpty(strObjectId))
                        {
                            obbox.ObjectId = long.Parse(strObjectId, CultureInfo.InvariantCulture);
                        }
                        else
                            continue;

                        // UtcTime is parsed with the current culture and converted to UTC; its
                        // ticks timestamp the box for expiry.
                        DateTime dtUtcTime = DateTime.Parse(xmlObjectEnv.FrameNode.Attributes["UtcTime"].Value);
                        utcNow = dtUtcTime.ToUniversalTime();
                        obbox.Ticks = utcNow.Ticks;
                    }
                    catch (Exception ex)
                    {
                        m_logger.WriteError("Attributes ObjectId exception " + ex.ToString());
                        return;
                    }

                    XmlNode boundingBox = null;
                    try
                    {
                        boundingBox = xmlObjectEnv.ObjectNode.SelectSingleNode("tt:Appearance/tt:Shape/tt:BoundingBox", xmlObjectEnv.Nsmgr);
                        
                    }
                    catch (Exception ex)
                    {
                        m_logger.WriteError("tt:Appearance/tt:Shape/tt:BoundingBox exception " + ex.ToString());
                        return;
                    }
                    // A box missing any of its four edges is skipped, but a present edge that
                    // fails double.Parse throws out of the method.
                    if (boundingBox == null || boundingBox.Attributes == null || boundingBox.Attributes["left"] == null || boundingBox.Attributes["top"] == null
                        || boundingBox.Attributes["right"] == null || boundingBox.Attributes["bottom"] == null)
                        continue;
                    string leftStr = boundingBox.Attributes["left"].Value;
                    obbox.left = double.Parse(leftStr, CultureInfo.InvariantCulture);
                    string topStr = boundingBox.Attributes["top"].Value;
                    obbox.top = double.Parse(topStr, CultureInfo.InvariantCulture);
                    string rightStr = boundingBox.Attributes["right"].Value;
                    obbox.right = double.Parse(rightStr, CultureInfo.InvariantCulture);
                    string bottomStr = boundingBox.Attributes["bottom"].Value;
                    obbox.bottom = double.Parse(bottomStr, CultureInfo.InvariantCulture);

                    XmlNode scaleNode = null;
                    try
                    {
                        // The leading // makes XPath search from the document root, not just below
                        // FrameNode.
                        scaleNode = xmlObjectEnv.FrameNode.SelectSingleNode("//tt:Transformation/tt:Scale", xmlObjectEnv.Nsmgr);
                    }
                    catch (Exception ex)
                    {
                        m_logger.WriteError("tt:Transformation/tt:Scale exception " + ex.ToString());
                        return;
                    }
                    string xScaleStr = "";
                    double xScale = 0;
                    double yScale = 0;
                    // A missing Scale node throws NullReferenceException here. It is logged, and
                    // both scales stay 0, so the box collapses to the translation values.
                    try
                    {
                        xScaleStr = scaleNode.Attributes["x"].Value;
                        string yScaleStr = scaleNode.Attributes["y"].Value;

                        xScale = double.Parse(xScaleStr, CultureInfo.InvariantCulture);
                        yScale = double.Parse(yScaleStr, CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        m_logger.WriteError("scaleNode Parse exception " + ex.ToString());
                    }

                    XmlNode transNode = null;
                    try
                    {
                        transNode = xmlObjectEnv.FrameNode.SelectSingleNode("//tt:Transformation/tt:Translate", xmlObjectEnv.Nsmgr);
                    }
                    catch (Exception ex)
                    {
                        m_logger.WriteError("tt:Transformation/tt:Translate exception " + ex.ToString());
                        return;
                    }
                    string xTransStr = "";
                    double xTrans = 0;
                    double yTrans = 0;
                    // As with scale, a missing or unparsable Translate leaves both offsets at 0
                    // after logging.
                    try
                    {
                       xTransStr = transNode.Attributes["x"].Value;
                       string yTransStr = transNode.Attributes["y"].Value;
                   
                        xTrans = double.Parse(xTransStr, CultureInfo.InvariantCulture);
                        yTrans = double.Parse(yTransStr, CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        m_logger.WriteError("transNode Parse exception " + ex.ToString());
                    }


                    // Scale and translate map frame coordinates into a -1..1 space, and /2 then
                    // +0.5 map that to 0..1. Example: a top of 0 with y scale -0.01 and y
                    // translate 1 gives 1, then 0.5, then 1.0, which the flip below turns into 0.
                    obbox.left *= xScale;
                    obbox.top *= yScale;
                    obbox.right *= xScale;
                    obbox.bottom *= yScale;

                    obbox.left += xTrans;
                    obbox.top += yTrans;
                    obbox.right += xTrans;
                    obbox.bottom += yTrans;

                    obbox.left /= 2.0;
                    obbox.top /= 2.0;
                    obbox.right /= 2.0;
                    obbox.bottom /= 2.0;

                    obbox.left += 0.5;
                    obbox.top += 0.5;
                    obbox.right += 0.5;
                    obbox.bottom += 0.5;

                    // 1 - y flips the vertical axis so values grow downward from the top edge.
                    obbox.top = 1 - obbox.top ;
                    obbox.bottom = 1- obbox.bottom;

                    lock (m_lstObjBoundingBox)
                    {
                        m_lstObjBoundingBox.Add(obbox);
                    }
                    // Drops the XML references once the box is extracted, so the nodes are not
                    // kept alive through this entry.
                    xmlObjectEnv.ObjectNode = null;
                    xmlObjectEnv.FrameNode = null;
                    xmlObjectEnv.Nsmgr = null;
                }

                // Runs after each inner list. With a last frame time T, it removes boxes stamped
                // earlier than T minus ten seconds.
                lock (m_lstObjBoundingBox)
                {
                    DateTime expireTime = utcNow.AddSeconds(-10);
                    long expireTicks = expireTime.Ticks;
                    m_lstObjBoundingBox.RemoveAll(x => x.Ticks < expireTicks);
                }
            }
        }

        /// <summary>
        /// Builds the determiner from the current config plus the credentials the SDK passes to the
        /// callback.
        /// </summary>
        private async Task<CameraTypeGetResult> CheckCameraType(string id, string pw)
        {
            var camTypeCheckHelper = new AICameraDeterminer(
                    CameraConfigInfo.Address,
                    CameraConfigInfo.Channel,
                    CameraConfigInfo.Port,
                    id,
                    pw,
                    CameraConfigInfo.REIDPersonMode,
                    CameraConfigInfo.REIDFaceMode);


            return await camTypeCheckHelper.CheckCameraType(CameraConfigInfo.CameraSupportFeatureCollection);
        }

        public int GetCountVideoAnalyticsMetaBuffer()
        {
            return m_metaRepo.GetCountVideoAnalyticsMetaBuffer();
        }

        public int GetCountHitmapBoundingBox()
        {
            // Locked so the count is not read during an Add or RemoveAll.
            lock(m_lstObjBoundingBox)
                return m_lstObjBoundingBox.Count;
        }

        public int GetEventToSendQ()
        {
            // Returns 0 rather than throwing when there is no repo; the value is a queue depth
            // meant for monitoring.
            if (m_metaRepo == null)
                return 0;
            return m_metaRepo.EventMetaGetCountQ();
        }

        public int EventMetaGetCountEventEnvQ()
        {
            if (m_metaRepo == null)
                return 0;
            return m_metaRepo.EventMetaGetCountEventEnvQ();
        }

        public bool IsRtspSessionConnected()
        {
           // With no stored id the SDK is not queried, and the session counts as disconnected.
           if (m_rtspSessionId < 0)
                return false;

           return OscarSdkService.IsConnected((uint)m_rtspSessionId);
        }

        public StatusInfo GetRtspStatusInfo()
        {
            // Returns null rather than querying the SDK when no session exists, so callers must
            // handle null.
            if (m_rtspSessionId < 0)
                return null;

            return OscarSdkService.GetStatusInfo((uint)m_rtspSessionId);
        }
    }
}
