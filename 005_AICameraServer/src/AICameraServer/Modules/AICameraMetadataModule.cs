/*
 * Turns camera analytics metadata into event records, each with a cropped snapshot and a hitmap of
 * where the object was seen. RTSP callbacks push raw metadata and images into repositories, and
 * the metadata repository calls back into OnMeta with two lists. Frames that carry no image become
 * bounding boxes in a shared list, through QueueXmlForHitmap and ParseXmlObjForHitmap. Frames that
 * carry an image are matched to it, classified, cropped and encoded into an AICameraMetadata. When
 * that event is built, the boxes gathered for the same ObjectId are taken out of the list to form
 * its hitmap. Finished events are placed on QueueEvent, which code outside this class dequeues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using AICameraCommon;
using AICameraCommon.Enums;
using AICameraCommon.Models;
using AICameraCommon.Repositories;
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Network;
using PriviTec.Utils;
using AICameraServer.Persistence.Repositories;
using ffVehicle_v1;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using NLog;
using SDKHelper;

namespace AICameraServer
{
    /// <summary>
    /// Handles one camera and its single RTSP session. OscarSdkService must be assigned before
    /// OpenRtsp, Dispose, IsRtspSessionConnected or GetRtspStatusInfo is called, because the
    /// constructor leaves it unset.
    /// </summary>
    public class AICameraMetadataModule
    {
        /// <summary>
        /// Normalized boxes keyed by ObjectId and frame ticks, shared between ParseXmlObjForHitmap
        /// and parseXmlObj. Every read or write takes a lock on the list itself, because the two
        /// methods may run on different threads.
        /// </summary>
        private List<ObjBoundingBox> m_lstObjBoundingBox = new List<ObjBoundingBox>();

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly IEngine m_engine;
        /// <summary>
        /// Called by the camera-type check to refresh the plugin configuration for this camera. A
        /// true return means the update succeeded and stops the retry loop.
        /// </summary>
        private readonly UpdatePluginConfigIfNeededDelegate m_updatePluginConfigIfNeeded;
        private CameraCgiService m_cameraCgiService = new CameraCgiService();

        /// <summary>
        /// Holds -1 until OpenRtsp finishes. Every session call checks for a value of zero or more
        /// before it casts back to uint.
        /// </summary>
        private int m_rtspSessionId;
        public CameraInfo CameraConfigInfo { get; private set; }

        public readonly Camera Camera;
        public OscarSdkService OscarSdkService { get; set; }
        /// <summary>
        /// XPath per AttributeOrder, filled by GetFFPath, used only by parseXmlObjFFVehicleInfo.
        /// </summary>
        private Dictionary<AttributeOrder, string> m_lstFFMetaPath;
        
        /// <summary>
        /// The metadata repository groups raw metadata and reports it through OnMeta. The image
        /// repository holds best-shot images for lookup by object key.
        /// </summary>
        private MetaRepo m_metaRepo;
        private MetaImageRepo m_metaImageRepo;
        /// <summary>
        /// Keeps metadata whose image had not arrived yet. It is given m_metaRepo so it can work
        /// with the metadata repository.
        /// </summary>
        private ImageNotFoundMetaRepo m_imgNotFoundMetaRepo;
        /// <summary>
        /// Holds a half of a vehicle and license-plate pair until the matching half arrives, for
        /// the event-subscription source.
        /// </summary>
        private ParentChildPairRepo m_vehicleLicensePlatePairRepo;

        /// <summary>
        /// Overwritten in the constructor from DebugLog. The height is copied from the width, so
        /// the bound is square.
        /// </summary>
        private float m_maxSaveWidth = 350;
        private float m_maxSaveHeight = 350;
        /// <summary>
        /// When true, parseXmlObj sends the snapshot through ResizeBestshot instead of using the
        /// cropped bytes as they are.
        /// </summary>
        private bool m_useResize = false;

        /// <summary>
        /// Each item is the list of image-less objects from one OnMeta call, queued for
        /// ParseXmlObjForHitmap to turn into boxes.
        /// </summary>
        public ConcurrentQueue<List<XmlObjectEnv>> QueueXmlForHitmap = new ConcurrentQueue<List<XmlObjectEnv>>();
        /// <summary>
        /// Finished events, filled only by parseXmlObj. Nothing in this class dequeues them.
        /// </summary>
        public ConcurrentQueue<AICameraMetadata> QueueEvent = new ConcurrentQueue<AICameraMetadata>();

        public delegate bool UpdatePluginConfigIfNeededDelegate(Camera camera);

        /// <summary>
        /// Builds the repositories in a fixed order. m_metaRepo must exist before
        /// ImageNotFoundMetaRepo, which takes a reference to it. If the camera's unit is not a
        /// VideoUnit, the IP passed to the repositories is an empty string.
        /// </summary>
        public AICameraMetadataModule(IEngine engine, Camera camera, CameraInfo camConfig, UpdatePluginConfigIfNeededDelegate updatePluginConfigIfNeeded)
        {
            this.m_engine = engine;
            this.Camera = camera;
            this.m_rtspSessionId = -1;
            this.CameraConfigInfo = camConfig;
            m_updatePluginConfigIfNeeded = updatePluginConfigIfNeeded;

            // Fills the vehicle attribute paths before any metadata can arrive.
            this.GetFFPath();

            m_maxSaveWidth = DebugLog.GetImageSize();
            m_maxSaveHeight = m_maxSaveWidth;
            m_useResize = DebugLog.GetUseResize();
            
            var ip = this.GetIpAddressFromCamera(camera);
            this.m_metaRepo = new MetaRepo();
            // Registers OnMeta as the callback, so grouped metadata re-enters this class there.
            this.m_metaRepo.Init(OnMeta, 10);

            this.m_metaImageRepo = new MetaImageRepo();
            this.m_metaImageRepo.Init(ip, 10);

            this.m_imgNotFoundMetaRepo = new ImageNotFoundMetaRepo(ip, m_metaRepo, 10);
            this.m_imgNotFoundMetaRepo.Init();

            this.m_vehicleLicensePlatePairRepo = new ParentChildPairRepo(ip, 10);
        }

        /// <summary>
        /// Opens the stream with four callbacks: raw metadata goes to m_metaRepo, raw images go to
        /// m_metaImageRepo, and CheckCameraType is used when the SDK asks for the camera type. The
        /// session id is stored only after the await completes, so the session calls report "not
        /// open" until then.
        /// </summary>
        public async Task OpenRtsp(RtspInfo rtspInfo)
        {
            uint sessionId = await this.OscarSdkService.OpenRtsp(new OscarCoreInitInfo()
            {
                OnRawMeta = this.OnRawMeta,
                OnRawMetaImage = this.OnRawMetaImage,
                RtspInfo = rtspInfo,
                OnCheckCameraType = this.CheckCameraType
            });

            this.m_rtspSessionId = (int) sessionId;
        }

        /// <summary>
        /// Closes the RTSP session only if one was opened, then empties all four repositories.
        /// </summary>
        public void Dispose()
        {
            if (this.m_rtspSessionId > -1)
            {
                this.OscarSdkService.CloseRtsp((uint) this.m_rtspSessionId);
            }

            // The not-found and pairing repositories are cleared before the metadata and image
            // repositories they work alongside.
            this.m_imgNotFoundMetaRepo.Clear();
            this.m_vehicleLicensePlatePairRepo.Clear();
            this.m_metaRepo.Clear();
            this.m_metaImageRepo.Clear();
        }

        /// <summary>
        /// Takes at most one batch from QueueXmlForHitmap on each call and turns every object in it
        /// into a normalized box. After the batch, it drops any box older than 10 seconds before
        /// the last parsed frame time. If no frame time was parsed, the cut-off comes from local
        /// DateTime.Now. An error while reading ObjectId, the frame time or a transform node ends
        /// the whole batch early, and the expiry step is skipped.
        /// </summary>
        public void ParseXmlObjForHitmap()
        {
            DateTime now = DateTime.Now;
            // If the queue is empty, the call does nothing, so the caller can poll.
            if (!QueueXmlForHitmap.TryDequeue(out List<XmlObjectEnv> outXmlEnvList))
            {
                return;
            }

            // read meta and save the bounding box
            foreach (XmlObjectEnv xmlObjectEnv in outXmlEnvList)
            {
                ObjBoundingBox objBoundingBox = new ObjBoundingBox();
                try
                {
                    // Objects without an ObjectId, or with an empty one, are skipped, because
                    // boxes are matched to events only by that id.
                    if (xmlObjectEnv.ObjectNode.Attributes == null
                        || xmlObjectEnv.ObjectNode.Attributes["ObjectId"] == null)
                    {
                        continue;
                    }

                    string objId = xmlObjectEnv.ObjectNode.Attributes["ObjectId"].Value;
                    if (!string.IsNullOrEmpty(objId))
                    {
                        objBoundingBox.ObjectId = long.Parse(objId, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        continue;
                    }

                    // The frame's UtcTime is converted to UTC and stored as ticks. That value ages
                    // the box and also sets `now` for the expiry cut-off.
                    DateTime frameTime = DateTime.Parse(xmlObjectEnv.FrameNode.Attributes["UtcTime"].Value);
                    now = frameTime.ToUniversalTime(); 
                    objBoundingBox.Ticks = now.Ticks;
                }
                catch (Exception e)
                {
                    m_logger.WriteDebug("Attributes ObjectId exception " + e);
                    return;
                }

                XmlNode boxNode = null;
                try
                {
                    // The box edges are read relative to the object node. The scale and translate
                    // nodes are searched document-wide with '//' from the frame node.
                    boxNode = xmlObjectEnv.ObjectNode.SelectSingleNode("tt:Appearance/tt:Shape/tt:BoundingBox", xmlObjectEnv.Nsmgr);
                }
                catch (Exception e)
                {
                    m_logger.WriteDebug("tt:Appearance/tt:Shape/tt:BoundingBox exception " + e);
                    return;
                }

                string left = boxNode.Attributes["left"].Value;
                objBoundingBox.left = double.Parse(left, CultureInfo.InvariantCulture);
                string top = boxNode.Attributes["top"].Value;
                objBoundingBox.top = double.Parse(top, CultureInfo.InvariantCulture);
                string right = boxNode.Attributes["right"].Value;
                objBoundingBox.right = double.Parse(right, CultureInfo.InvariantCulture);
                string bottom = boxNode.Attributes["bottom"].Value;
                objBoundingBox.bottom = double.Parse(bottom, CultureInfo.InvariantCulture);

                XmlNode scaleNode = null;
                try
                {
                    scaleNode = xmlObjectEnv.FrameNode.SelectSingleNode("//tt:Transformation/tt:Scale", xmlObjectEnv.Nsmgr);
                }
                catch (Exception e)
                {
                    m_logger.WriteDebug("tt:Transformation/tt:Scale exception " + e);
                    return;
                }

                string sScale_x;
                string sScale_y;
                // Scale and translation default to 0 when their attributes fail to parse. The
                // error is logged and processing goes on.
                double scale_x = 0;
                double scale_y = 0;
                sScale_x = "";
                sScale_y = "";
                try
                {
                    sScale_x = scaleNode.Attributes["x"].Value;
                    sScale_y = scaleNode.Attributes["y"].Value;

                    scale_x = double.Parse(sScale_x, CultureInfo.InvariantCulture);
                    scale_y = double.Parse(sScale_y, CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    m_logger.WriteDebug("scaleNode Parse exception " + e);
                }

                XmlNode transNode = null;
                try
                {
                    transNode = xmlObjectEnv.FrameNode.SelectSingleNode("//tt:Transformation/tt:Translate", xmlObjectEnv.Nsmgr);
                }
                catch (Exception e)
                {
                    m_logger.WriteDebug("tt:Transformation/tt:Translate exception " + e);
                    return;
                }

                string sTrans_x;
                string sTrans_y;
                double trans_x = 0;
                double trans_y = 0;
                sTrans_x = "";
                sTrans_y = "";
                try
                {
                    sTrans_x = transNode.Attributes["x"].Value;
                    sTrans_y = transNode.Attributes["y"].Value;

                    trans_x = double.Parse(sTrans_x, CultureInfo.InvariantCulture);
                    trans_y = double.Parse(sTrans_y, CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    m_logger.WriteDebug("transNode Parse exception " + e);
                }

                // Applies the frame transformation as scale and then translate, giving coordinates
                // in the -1..1 range with y pointing up.
                objBoundingBox.left *= scale_x;
                objBoundingBox.top *= scale_y;
                objBoundingBox.right *= scale_x;
                objBoundingBox.bottom *= scale_y;

                objBoundingBox.left += trans_x;
                objBoundingBox.top += trans_y;
                objBoundingBox.right += trans_x;
                objBoundingBox.bottom += trans_y;

                // Maps -1..1 to 0..1 and flips y so the origin is top-left. For example, left=-1
                // gives -1/2+0.5=0. top=1 gives 1/2+0.5=1, then 1-1=0. bottom=-1 gives 0, then
                // 1-0=1.
                objBoundingBox.left = objBoundingBox.left / 2;
                objBoundingBox.top = objBoundingBox.top / 2;
                objBoundingBox.right = objBoundingBox.right / 2;
                objBoundingBox.bottom = objBoundingBox.bottom / 2;

                objBoundingBox.left = objBoundingBox.left + 0.5;
                objBoundingBox.top = objBoundingBox.top + 0.5;
                objBoundingBox.right = objBoundingBox.right + 0.5;
                objBoundingBox.bottom = objBoundingBox.bottom + 0.5;
                objBoundingBox.top = 1.0 - objBoundingBox.top;
                objBoundingBox.bottom = 1.0 - objBoundingBox.bottom;

                // Boxes are added one by one under the lock so that parseXmlObj can read the list
                // safely between additions.
                lock (m_lstObjBoundingBox)
                {
                    m_lstObjBoundingBox.Add(objBoundingBox);
                }
            }

            lock (m_lstObjBoundingBox)
            {
                // Expiry is measured against the last frame time, not the wall clock, so slow
                // processing does not throw away boxes early.
                DateTime expireDateTime = now.AddSeconds(-10);
                long expireTicks = expireDateTime.Ticks;
                m_lstObjBoundingBox.RemoveAll(x => x.Ticks < expireTicks);
            }
        }

        /// <summary>
        /// These counters return 0 when the repository was never created instead of throwing.
        /// </summary>
        public int GetCountMetaRepo()
        {
            if (this.m_metaRepo == null)
            {
                return 0;
            }

            return this.m_metaRepo.GetCountSavedMeta();
        }

        public int GetCountMetaImageRepo()
        {
            if (this.m_metaImageRepo == null)
            {
                return 0;
            }

            return this.m_metaImageRepo.GetCountSavedImage();
        }

        public int GetCountImageNotFoundMeteRepo()
        {
            if (this.m_imgNotFoundMetaRepo == null)
            {
                return 0;
            }

            return this.m_imgNotFoundMetaRepo.GetCountSavedMeta();
        }

        /// <summary>
        /// Reports not connected without calling the SDK when no session id was stored.
        /// </summary>
        public bool IsRtspSessionConnected()
        {
            if (this.m_rtspSessionId < 0)
            {
                return false;
            }

            return this.OscarSdkService.IsConnected((uint) this.m_rtspSessionId);
        }

        /// <summary>
        /// Returns null when no session was opened, so callers must check for null.
        /// </summary>
        public StatusInfo GetRtspStatusInfo()
        {
            if (this.m_rtspSessionId < 0)
            {
                return null;
            }

            return this.OscarSdkService.GetStatusInfo((uint) this.m_rtspSessionId);
        }

        /// <summary>
        /// Callback from m_metaRepo. Objects without an image only feed the hitmap. Each object
        /// that has an image is looked up in the image repository. On a miss it is handed to the
        /// not-found repository; on a hit it is marked as found and turned into an event.
        /// </summary>
        private void OnMeta(List<XmlObjectEnv> noHasMetaImageList, List<XmlObjectEnv> hasMetaImageList)
        {
            // The whole list is queued even when it is empty. ParseXmlObjForHitmap then simply
            // adds no boxes for it.
            this.QueueXmlForHitmap.Enqueue(noHasMetaImageList);

            foreach (XmlObjectEnv xmlObjectEnv in hasMetaImageList)
            {
                MetaImageInfo metaImageInfo = this.m_metaImageRepo.Search(xmlObjectEnv.Key);
                if (metaImageInfo == null)
                {
                    // The not-found repository keeps the metadata so it can be processed again
                    // when its image arrives.
                    this.m_imgNotFoundMetaRepo.AddNotFoundMeta(xmlObjectEnv);
                    m_logger.WriteDebug("No meta Image " + string.Format("Ip : {0}, ObjectId : {1}", GetIpAddressFromCamera(this.Camera), xmlObjectEnv.Key.ObjectId));
                    continue;
                }

                this.m_imgNotFoundMetaRepo.AddFoundMeta(xmlObjectEnv);

                parseXmlObj(xmlObjectEnv, metaImageInfo);
            }
        }

        private void OnRawMeta(MetaInfo metaInfo)
        {
            this.m_metaRepo.PushRawMeta(metaInfo);
        }

        private void OnRawMetaImage(MetaImageInfo metaImageInfo)
        {
            this.m_metaImageRepo.Push(metaImageInfo);
        }

        /// <summary>
        /// Builds one AICameraMetadata from an object node and its image, then enqueues it on
        /// QueueEvent. The path first sets eventType and a custom tag, then reads the time from the
        /// ImageRef file name, collects hitmap boxes by ObjectId, and crops and encodes the
        /// snapshot. Any early return means no event is produced for this object.
        /// </summary>
        private void parseXmlObj(XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo)
        {
            XmlNamespaceManager nsmgr = xmlObjectEnv.Nsmgr;
            XmlNode objectNode = xmlObjectEnv.ObjectNode;
            XmlNode typeNode = null;
            try
            {
                typeNode = objectNode.SelectSingleNode("tt:Appearance/tt:Class/tt:Type", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteDebug("tt:Appearance/tt:Class/tt:Type exception " + e);
                return;
            }

            if (typeNode == null)
            {
                return;
            }

            string eventType = typeNode.InnerText;
            // "Human" is renamed to "Person" so that it reaches the person attribute parser below.
            if (eventType == "Human")
            {
                eventType = "Person";
            }

            string strcustomtag = "";
            XmlNode appearanceNode = null;
            try
            {
                appearanceNode = objectNode.SelectSingleNode("tt:Appearance", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteDebug("tt:Appearance exception " + e);
                return;
            }

            try
            {
                if (eventType == "FensafenRoadAI Vehicle")
                {
                    strcustomtag = parseXmlObjFFVehicleInfo(appearanceNode, nsmgr);
                }
                else if (xmlObjectEnv.FrameNode.Attributes?["Source"]?.Value == "FensafenRoadAI") // event subscription
                {
                    // For the event-subscription source, vehicle and plate arrive as separate
                    // objects. If the partner of this object is not stored yet, this one is saved
                    // and no event is produced. When a pair is completed, the tag is built from
                    // both nodes and the event continues as the vehicle object.
                    if (this.m_vehicleLicensePlatePairRepo.GetParentChildTuple(xmlObjectEnv, out var tp, out var licensePlateMetaImageInfo))
                    {
                        strcustomtag = parseXmlOnvifObjListFFVehicleInfo(tp.Item1.ObjectNode, tp.Item2.ObjectNode, nsmgr);
                        // A null tag means one of the Appearance lookups threw, so the pair yields
                        // no event.
                        if (strcustomtag == null)
                        {
                            return;
                        }

                        // When the pair repository has an image from the plate side, that image
                        // replaces this object's image for the snapshot.
                        if (licensePlateMetaImageInfo != null)
                        {
                            metaImageInfo = licensePlateMetaImageInfo;
                        }

                        // From here on, ObjectId, ImageRef, MetaImageType and the crop geometry
                        // all come from the vehicle half of the pair.
                        xmlObjectEnv = tp.Item1;
                        nsmgr = xmlObjectEnv.Nsmgr;
                        objectNode = xmlObjectEnv.ObjectNode;
                        eventType = "FensafenRoadAI Vehicle";
                    }
                    else
                    {
                        // The object is stored with its image, so the later partner can supply
                        // licensePlateMetaImageInfo through GetParentChildTuple.
                        this.m_vehicleLicensePlatePairRepo.Save(xmlObjectEnv, metaImageInfo);
                        return;
                    }
                }
                else
                {
                    // Known classes pack their attributes into a ulong that is sent as uppercase
                    // hex. For example, a packed value of 255 becomes "FF". Classes not listed use
                    // their own type name as the tag.
                    ulong customtag = 0;
                    bool isNotSupportedClass = false;
                    bool isWisePack = false;

                    if (eventType == "Person")
                    {
                        customtag = this.parseXmlObjPersonInfo(appearanceNode, nsmgr);
                    }
                    else if (eventType == "Vehicle")
                    {
                        customtag = parseXmlObjVehicleInfo(appearanceNode, nsmgr);
                    }
                    else if (eventType == "Face")
                    {
                        customtag = parseXmlObjFaceInfo(appearanceNode, nsmgr);
                    }
                    else if (eventType == "LicensePlate")
                    {
                        customtag = parseXmlObjLicensePlateInfo(appearanceNode, nsmgr);
                    }
                    else if (eventType == "ShoppingCart" || eventType == "Forklift")
                    {
                        // Both the shopping-cart and forklift classes are reported under the
                        // single event type "WisePack", with a "type;likelihood" tag.
                        strcustomtag = this.parseXmlObjWisePackInfo(appearanceNode, nsmgr);
                        eventType = "WisePack";
                        isWisePack = true;
                    }
                    else
                    {
                        isNotSupportedClass = true;
                    }

                    if (!isWisePack)
                    {
                        strcustomtag = isNotSupportedClass ? eventType : customtag.ToString("X");
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.WriteDebug("parseXmlObjInfo exception " + e);
                return;
            }

            XmlNode bestshotNode = null;
            try
            {
                // An object without an ImageRef produces no event, because both the event time and
                // the snapshot depend on it.
                bestshotNode = objectNode.SelectSingleNode("tt:Appearance/tt:ImageRef", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteDebug("tt:Appearance/tt:ImageRef exception " + e);
                return;
            }

            if (bestshotNode == null)
            {
                return;
            }

            if (bestshotNode.InnerText == null)
            {
                return;
            }

            // imgRef Time
            DateTime utcDateTime = this.GetUtcDateTime(bestshotNode.InnerText);
            // This ObjectId check comes after the best-shot checks. An empty id is not rejected
            // here: objId stays 0.
            if (objectNode.Attributes == null
                || objectNode.Attributes["ObjectId"] == null)
            {
                return;
            }

            string sobjIDnode = objectNode.Attributes["ObjectId"].Value;
            long objId = 0;
            if (!string.IsNullOrEmpty(sobjIDnode))
            {
                objId = long.Parse(sobjIDnode, CultureInfo.InvariantCulture);
            }

            ObjHitmap objHitmap = new ObjHitmap();
            // Every stored box for this object goes into the hitmap, and then all of them are
            // removed, so each box feeds at most one event.
            lock (m_lstObjBoundingBox)
            {
                foreach (ObjBoundingBox hitBox in m_lstObjBoundingBox.Where(hitBox => hitBox.ObjectId == objId))
                {
                    objHitmap.SetBox(hitBox.left, hitBox.top, hitBox.right, hitBox.bottom);
                }
                m_lstObjBoundingBox.RemoveAll(x => x.ObjectId == objId);
            }

            var metaData = new AICameraMetadata();
            metaData.CameraName = this.Camera.Guid;
            metaData.EventTime = utcDateTime;
            metaData.EventType = eventType;
            metaData.ObjectId = objId;
            metaData.CustomTag = strcustomtag;
            metaData.Hitmap = objHitmap.GetBase64();
            var metaImgInfo = metaImageInfo;
            // Only detection shots are cropped to the object. Other image types are sent as the
            // full image. The fisheye setting chooses the rotating crop over the plain one.
            if (xmlObjectEnv.MetaImageType == MetaImageType.DetectionShot)
            {
                if (CameraConfigInfo.UseFisheyeRotation == 1)
                {
                    metaImgInfo = this.RotateCropImage(xmlObjectEnv, metaImageInfo);
                }
                else
                {
                    metaImgInfo = this.CropImage(xmlObjectEnv, metaImageInfo);
                }
            }

             /////////// image set //////////////
            string encodedImage = null;
            // If ResizeBestshot returns null, or MetaImage is null when resizing is off, the event
            // is still enqueued, with Snapshot left unset.
            if (m_useResize)
            {
                var resizedBestshotImg = this.ResizeBestshot(metaImgInfo.Width, metaImgInfo.Height, metaImgInfo.MetaImage);
                if (resizedBestshotImg != null)
                {
                    encodedImage = Convert.ToBase64String(resizedBestshotImg);
                    metaData.Snapshot = encodedImage;
                }
            }
            else
            { 
                if (metaImgInfo.MetaImage != null)
                {
                    encodedImage = Convert.ToBase64String(metaImgInfo.MetaImage);
                    metaData.Snapshot = encodedImage;
                }
            }
            this.QueueEvent.Enqueue(metaData); 
        }

        /// <summary>
        /// Rotates a bitmap about its centre by `angle` degrees. It draws the source cropOffset
        /// pixels larger on every side, which zooms in by that margin. The output keeps the input's
        /// size and resolution.
        /// </summary>
        private System.Drawing.Bitmap RotateImage(System.Drawing.Bitmap bmp, float angle, int cropOffset)
        {
            var rotated_img = new System.Drawing.Bitmap(bmp.Width, bmp.Height);
            rotated_img.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);

            using (var gfx = System.Drawing.Graphics.FromImage(rotated_img))
            {

                // Moving the origin to the centre, rotating, and moving it back makes the rotation
                // happen around the image centre instead of the top-left corner.
                gfx.TranslateTransform(bmp.Width / 2, bmp.Height / 2);
                gfx.RotateTransform(angle);
                gfx.TranslateTransform((-bmp.Width / 2), -bmp.Height / 2);
                gfx.DrawImage(bmp, new System.Drawing.Rectangle(-cropOffset, -cropOffset, bmp.Width+ cropOffset*2, bmp.Height + cropOffset*2));
            }
            return rotated_img;
        }

        /// <summary>
        /// Crops a fisheye detection shot around the object and rotates the crop so the object
        /// stands upright. Coordinates are scaled from detection space to image pixels using a
        /// fixed margin of 160 subtracted on each side. The crop is widened by about the box
        /// diagonal so the rotation has room. If the widened rectangle comes out with zero width or
        /// height, the original image is returned unchanged.
        /// </summary>
        private MetaImageInfo RotateCropImage(XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo)
        {
            int width = metaImageInfo.Width;
            int height = metaImageInfo.Height;
            // The translation and scale describe how detection coordinates map onto the full
            // frame. They are used to find how many detection units span the image.
            float originX = xmlObjectEnv.DetectionShotInfo.Translation.X;
            float originY = xmlObjectEnv.DetectionShotInfo.Translation.Y;
            float scaleX = xmlObjectEnv.DetectionShotInfo.Scale.X;
            float scaleY = xmlObjectEnv.DetectionShotInfo.Scale.Y;

            //원본 사이즈에서 실제 이미지를 가진 사이즈의 실제 비율 찾기
            float realRatioX = width / (float)Math.Ceiling((1.0f - originX) / scaleX);
            // The y span uses -1 minus the origin because the vertical scale runs the opposite
            // way. For example, originY=1 and scaleY=-2/1080 give ceil(1080)=1080, so a
            // 540-pixel-high image has a ratio of 0.5.
            float realRatioY = height / (float)Math.Ceiling((-1.0f - originY) / scaleY);

            // 이미지 크롭 offset
            float cropOffset = 160;

            //크롭 되어진 이미지의 실제 비율 
            if (cropOffset > 0)
            {
                // Taking 2*160 off the span means the image is treated as the frame minus the
                // margin on both sides. Box coordinates below then have the margin subtracted
                // before scaling.
                realRatioX = width / (float)Math.Ceiling((1.0f - originX) / scaleX - (cropOffset * 2));
                realRatioY = height / (float)Math.Ceiling((-1.0f - originY) / scaleY - (cropOffset * 2));
            }


            // 비율에 맞게 x,y축 조절
            float boxLeft = ((xmlObjectEnv.DetectionShotInfo.ObjectRectLeft - cropOffset) * realRatioX);
            float boxTop = ((xmlObjectEnv.DetectionShotInfo.ObjectRectTop - cropOffset) * realRatioY);
            float boxRight = ((xmlObjectEnv.DetectionShotInfo.ObjectRectRight - cropOffset) * realRatioX);
            float boxBottom = ((xmlObjectEnv.DetectionShotInfo.ObjectRectBottom - cropOffset) * realRatioY);

            //box 너비,높이
            float boxWidth = boxRight - boxLeft;
            float boxHeight = boxBottom - boxTop;

            //너비와 높이를 더해서 대각선 길이 구하기
            float boxSquare = (float)Math.Sqrt(Math.Pow(boxWidth, 2) + Math.Pow(boxHeight, 2));

            //box 너비,높이와 전체 대각선 길이 차이 구하기 (대각선 길이가 너무 크면 이미지 잘림)
            float boxSideWidth = boxSquare - boxWidth / 2;
            // Grows the crop from the box diagonal. For example, a 30x40 box has a diagonal of 50,
            // so the side widths are 50-15=35 and 50-20=30. That gives a 65x70 crop around the
            // box.
            float boxSideHeight = boxSquare - boxHeight / 2;

            //새로운 대각선 길이에 맞게 box 좌표 조정
            float imgLeft = boxLeft - boxSideWidth / 2;
            float imgRight = boxRight + boxSideWidth / 2;
            float imgTop = boxTop - boxSideHeight / 2;
            float imgBottom = boxBottom + boxSideHeight / 2;

            // boxRec is the unpadded box. Its size, not the rotated bitmap's, becomes the returned
            // Width and Height.
            System.Drawing.Rectangle boxRec = new System.Drawing.Rectangle((int)boxLeft, (int)boxTop, Math.Abs((int)(boxRight - boxLeft)), Math.Abs((int)(boxBottom - boxTop)));

            //실제 잘라내는 이미지 부분
            System.Drawing.Rectangle imgRec = new System.Drawing.Rectangle((int)imgLeft, (int)imgTop, Math.Abs((int)(imgRight - imgLeft)), Math.Abs((int)(imgBottom - imgTop)));

            // The Math.Abs of truncated sizes means reversed edges still give a positive size. A
            // size under one pixel truncates to 0 and skips the crop.
            if (imgRec.Width == 0 || imgRec.Height == 0)
                return metaImageInfo;

            byte[] imgBytes = null;

            // Decodes the source bytes, copies the widened rectangle into a new bitmap of the same
            // size, rotates it, and re-encodes it as JPEG.
            using (MemoryStream ms = new MemoryStream(metaImageInfo.MetaImage, 0, metaImageInfo.MetaImage.Length))
            using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
            using (System.Drawing.Bitmap newbit = new System.Drawing.Bitmap(imgRec.Width, imgRec.Height))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newbit))
            using (var newms = new MemoryStream())
            {
                g.DrawImage(img, new System.Drawing.Rectangle(0, 0, newbit.Width, newbit.Height), imgRec, System.Drawing.GraphicsUnit.Pixel);

                // Finds the angle in degrees of a point derived from the crop rectangle, measured
                // from the image centre. atan2 uses a negated y because image y grows downward.
                // Subtracting 90 in the next step turns the radial direction into an upright one.
                int angel = (int)(Math.Atan2(-1 * ((imgBottom) + ((imgBottom - imgTop) / 2) - height / 2), (imgLeft + ((imgRight - imgLeft) / 2)) - width / 2) * (180 / Math.PI));
                // The zoom margin is half of the larger side width. In the 30x40 example above,
                // that is 35/2, truncated to 17 pixels.
                System.Drawing.Bitmap rotatedImage = RotateImage(new System.Drawing.Bitmap(newbit), angel-90, (int)(boxSideWidth > boxSideHeight ? boxSideWidth / 2 : boxSideHeight / 2));
                rotatedImage.Save(newms, System.Drawing.Imaging.ImageFormat.Jpeg);

                newms.Position = 0;
                imgBytes = (newms as MemoryStream).ToArray();
            }
            return new MetaImageInfo()
            {
                Key = metaImageInfo.Key,
                Width = boxRec.Width,
                Height = boxRec.Height,
                MetaImage = imgBytes
            };
        }

        /// <summary>
        /// Crops a detection shot to the object's box with no padding. It scales detection
        /// coordinates by image size over detection span, for example 640/1920 gives 1/3, so a left
        /// edge at 960 maps to 320. When UseCroppedOrigin is set, coordinates are first shifted by
        /// the crop's top-left corner and scaled by the crop's right and bottom values instead.
        /// </summary>
        private MetaImageInfo CropImage(XmlObjectEnv xmlObjectEnv, MetaImageInfo metaImageInfo)
        {
            int width = metaImageInfo.Width;
            int height = metaImageInfo.Height;
            float originX = xmlObjectEnv.DetectionShotInfo.Translation.X;
            float originY = xmlObjectEnv.DetectionShotInfo.Translation.Y;
            float scaleX = xmlObjectEnv.DetectionShotInfo.Scale.X;
            float scaleY = xmlObjectEnv.DetectionShotInfo.Scale.Y;
            float realRatioX = width / (float)Math.Ceiling((1.0f - originX) / scaleX);
            float realRatioY = height / (float)Math.Ceiling((-1.0f - originY) / scaleY);
            float left = xmlObjectEnv.DetectionShotInfo.ObjectRectLeft;
            float top = xmlObjectEnv.DetectionShotInfo.ObjectRectTop;
            float right = xmlObjectEnv.DetectionShotInfo.ObjectRectRight;
            float bottom = xmlObjectEnv.DetectionShotInfo.ObjectRectBottom;

            // In cropped-origin mode the ratio is image size over CroppedRight and CroppedBottom.
            // For example, width 640 and CroppedRight 1280 give 0.5, applied after left has
            // CroppedLeft subtracted.
            if (xmlObjectEnv.DetectionShotInfo.UseCroppedOrigin)
            {
                int croppedLeft = xmlObjectEnv.DetectionShotInfo.CroppedLeft;
                int croppedTop = xmlObjectEnv.DetectionShotInfo.CroppedTop;
                int croppedRight = xmlObjectEnv.DetectionShotInfo.CroppedRight;
                int croppedBottom = xmlObjectEnv.DetectionShotInfo.CroppedBottom;

                realRatioX = (float) width / croppedRight;
                realRatioY = (float) height / croppedBottom;

                left = left - croppedLeft;
                top = top - croppedTop;
                right = right - croppedLeft;
                bottom = bottom - croppedTop;
            }

            float boxLeft = left * realRatioX;
            float boxTop = top * realRatioY;
            float boxRight = right * realRatioX;
            float boxBottom = bottom * realRatioY;

            //박스 좌표
            System.Drawing.Rectangle boxRec = new System.Drawing.Rectangle((int)boxLeft, (int)boxTop, Math.Abs((int)(boxRight - boxLeft)), Math.Abs((int)(boxBottom - boxTop)));

            //이미지 좌표
            System.Drawing.Rectangle imgRec = boxRec;
            // A box that truncates to zero width or height returns the original image instead of
            // an empty crop.
            if (imgRec.Width == 0 || imgRec.Height == 0)
                return metaImageInfo;

            byte[] imgBytes = null;

            // The output bitmap is exactly the box size. DrawImage copies the source rectangle 1:1
            // in pixel units and the result is saved as JPEG.
            using (MemoryStream ms = new MemoryStream(metaImageInfo.MetaImage, 0, metaImageInfo.MetaImage.Length))
            using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
            using (System.Drawing.Bitmap newbit = new System.Drawing.Bitmap(imgRec.Width, imgRec.Height))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newbit))
            using (var newms = new MemoryStream())
            {
                g.DrawImage(img, new System.Drawing.Rectangle(0, 0, newbit.Width, newbit.Height), imgRec, System.Drawing.GraphicsUnit.Pixel);
                newbit.Save(newms, System.Drawing.Imaging.ImageFormat.Jpeg);
                newms.Position = 0;
                imgBytes = (newms as MemoryStream).ToArray();
            }
            return new MetaImageInfo()
            {
                Key = metaImageInfo.Key,
                Width = imgRec.Width,
                Height = imgRec.Height,
                MetaImage = imgBytes
            };
        }

        /// <summary>
        /// Reads the event time from the ImageRef path. It takes the last '/' segment, splits it on
        /// '_', strips non-digits from the third part, and reads that as milliseconds since the
        /// Unix epoch. For example, "a/b_c_1234567.jpg" gives 1234567 ms after 1970-01-01 UTC. An
        /// empty string or any parse error falls back to the current UTC time.
        /// </summary>
        private DateTime GetUtcDateTime(string strImgRef)
        {
            DateTime dt;
            try
            {
                if (strImgRef == "")
                {
                    m_logger.WriteDebug("strImgRef empty");
                    return DateTime.UtcNow;
                }

                string[] fileArrStr = strImgRef.Split('/');

                // A file name with fewer than three '_' parts throws at arrStr[2], and the catch
                // turns that into DateTime.UtcNow.
                string[] arrStr = fileArrStr[fileArrStr.Length - 1].Split('_');

                long nUnixTime = Int64.Parse(System.Text.RegularExpressions.Regex.Replace(arrStr[2],
                    @"\D", ""), CultureInfo.InvariantCulture);


                Array.Clear(fileArrStr, 0, fileArrStr.Length);
                Array.Clear(arrStr, 0, arrStr.Length);

                DateTime startUnixTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                dt = startUnixTime.AddMilliseconds(nUnixTime);
            }
            catch (Exception e)
            {
                m_logger.WriteDebug("Exception " + e);
                dt = DateTime.UtcNow;
            }

            return dt;
        }

        /// <summary>
        /// Packs person attributes into person_v1 and returns its 64-bit value. Likelihood is
        /// multiplied by 10 and truncated, so "0.87" becomes 8. Each attribute is looked up under
        /// the bd and tt prefixes in turn, and the first match wins. Missing nodes leave that field
        /// at its default.
        /// </summary>
        private ulong parseXmlObjPersonInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            person_v1 objTyinfo = new person_v1();

            XmlNode classNode = objNode.SelectSingleNode("tt:Class/tt:Type", nsmgr);
            if (classNode != null)
            {
                if (classNode.Attributes != null && classNode.Attributes["Likelihood"] != null)
                {
                    string preValue = classNode.Attributes["Likelihood"].Value;
                    if (!string.IsNullOrEmpty(preValue))
                    {
                        objTyinfo.Likelihood = (ulong)(float.Parse(preValue, CultureInfo.InvariantCulture) * 10);
                    }
                }
            }

            //Gender
            XmlNode genderNode = objNode.SelectSingleNode("bd:HumanBody/bd:Gender", nsmgr);
            if (genderNode == null)
            {
                genderNode = objNode.SelectSingleNode("tt:HumanBody/bd:Gender", nsmgr);
            }

            if (genderNode != null)
            {
                string strGender = genderNode.InnerText;
                m_logger.WriteTrace("person gender: " + strGender);
                objTyinfo.Gender = objTyinfo.GetGenderIdx(strGender);
            }

            //Bag
            XmlNode bagNode = objNode.SelectSingleNode("bd:HumanBody/bd:Belonging/bd:Bag/bd:Category", nsmgr);
            if (bagNode == null)
            {
                bagNode = objNode.SelectSingleNode("tt:HumanBody/bd:Belonging/bd:Bag/bd:Category", nsmgr);
            }

            if (bagNode != null)
            {
                string strBag = bagNode.InnerText;
                m_logger.WriteTrace("person bag wear: " + strBag);
                // Only the presence of a bag category sets Bag to 1. The category text is logged
                // but not encoded.
                objTyinfo.Bag = 1;
            }

            // up color
            XmlNode clothesTopsNode = objNode.SelectSingleNode("tt:HumanBody/bd:Clothing/bd:Tops/bd:Color", nsmgr);
            // Four prefix combinations are tried for the top colour, because Color may appear
            // under either namespace.
            if (clothesTopsNode == null)
            {
                clothesTopsNode = objNode.SelectSingleNode("bd:HumanBody/bd:Clothing/bd:Tops/tt:Color", nsmgr);
            }

            if (clothesTopsNode == null)
            {
                clothesTopsNode = objNode.SelectSingleNode("tt:HumanBody/bd:Clothing/bd:Tops/tt:Color", nsmgr);
            }

            if (clothesTopsNode == null)
            {
                clothesTopsNode = objNode.SelectSingleNode("bd:HumanBody/bd:Clothing/bd:Tops/bd:Color", nsmgr);
            }

            if (clothesTopsNode != null)
            {
                int colorCluster = 0;
                foreach (XmlNode clothesTopsColorNode in clothesTopsNode.SelectNodes("tt:ColorCluster", nsmgr))
                {
                    XmlNode clothesTopsColorStrNode = clothesTopsColorNode.SelectSingleNode("tt:ColorString", nsmgr);
                    if (clothesTopsColorStrNode != null)
                    {
                        string strUpColor = clothesTopsColorStrNode.InnerText;
                        m_logger.WriteTrace("person top color: " + strUpColor);
                        // The first colour cluster with a ColorString goes to UpColor1. Every
                        // later one overwrites UpColor2, so with three clusters the third one is
                        // kept in UpColor2.
                        if (colorCluster == 0)
                        {
                            objTyinfo.UpColor1 = objTyinfo.GetColorIdx(strUpColor);
                            colorCluster++;
                        }
                        else
                        {
                            objTyinfo.UpColor2 = objTyinfo.GetColorIdx(strUpColor);
                        }
                    }
                }
            }

            //low color
            XmlNode clothesBottomsNode = objNode.SelectSingleNode("tt:HumanBody/bd:Clothing/bd:Bottoms/bd:Color", nsmgr);
            // Bottom colours follow the same four-path search and the same first-then-last cluster
            // rule, into LowColor1 and LowColor2.
            if (clothesBottomsNode == null)
            {
                clothesBottomsNode = objNode.SelectSingleNode("bd:HumanBody/bd:Clothing/bd:Bottoms/tt:Color", nsmgr);
            }
            if (clothesBottomsNode == null)
            {
                clothesBottomsNode = objNode.SelectSingleNode("tt:HumanBody/bd:Clothing/bd:Bottoms/tt:Color", nsmgr);
            }
            if (clothesBottomsNode == null)
            {
                clothesBottomsNode = objNode.SelectSingleNode("bd:HumanBody/bd:Clothing/bd:Bottoms/bd:Color", nsmgr);
            }

            if (clothesBottomsNode != null)
            {
                int colorCluster = 0;
                foreach (XmlNode clothesBottomsColorNode in clothesBottomsNode.SelectNodes("tt:ColorCluster", nsmgr))
                {
                    XmlNode clothesBottomsColorStrNode = clothesBottomsColorNode.SelectSingleNode("tt:ColorString", nsmgr);
                    if (clothesBottomsColorStrNode != null)
                    {
                        string strLowColor = clothesBottomsColorStrNode.InnerText;
                        m_logger.WriteTrace("person bottom color: " + strLowColor);
                        if (colorCluster == 0)
                        {
                            objTyinfo.LowColor1 = objTyinfo.GetColorIdx(strLowColor);
                            colorCluster++;
                        }
                        else
                        {
                            objTyinfo.LowColor2 = objTyinfo.GetColorIdx(strLowColor);
                        }
                    }
                }
            }

            ulong rtnInfo = objTyinfo.GetUInt64();
            return rtnInfo;
        }

        /// <summary>
        /// Packs vehicle likelihood (times 10, truncated), type and up to two colour indices into
        /// vehicle_v1. The colours follow the same first-then-last cluster rule as the person
        /// parser.
        /// </summary>
        private ulong parseXmlObjVehicleInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            // VehicleInfo
            vehicle_v1 objTyinfo = new vehicle_v1();

            XmlNode classNode = objNode.SelectSingleNode("tt:Class/tt:Type", nsmgr);
            if (classNode != null)
            {
                if (classNode.Attributes != null && classNode.Attributes["Likelihood"] != null)
                {
                    string preValue = classNode.Attributes["Likelihood"].Value;
                    if (!string.IsNullOrEmpty(preValue))
                    {
                        objTyinfo.Likelihood = (ulong)(float.Parse(preValue, CultureInfo.InvariantCulture) * 10);
                    }
                }
            }

            XmlNode vehicleInfoTypeNode = objNode.SelectSingleNode("tt:VehicleInfo/tt:Type", nsmgr);
            if (vehicleInfoTypeNode != null)
            {
                string strType = vehicleInfoTypeNode.InnerText;
                m_logger.WriteTrace("vehicle type: " + strType);
                objTyinfo.Type = objTyinfo.GetVehicleTypeIdx(strType);
            }

            // vehicle color
            XmlNode vehicleInfoColorNode = objNode.SelectSingleNode("tt:VehicleInfo/tt:Color", nsmgr);
            if (vehicleInfoColorNode != null)
            {
                int colorCluster = 0;
                foreach (XmlNode vehicleColorNode in vehicleInfoColorNode.SelectNodes("tt:ColorCluster", nsmgr))
                {
                    XmlNode vehicleColorStrNode = vehicleColorNode.SelectSingleNode("tt:ColorString", nsmgr);
                    if (vehicleColorStrNode != null)
                    {
                        string strColor = vehicleColorStrNode.InnerText;
                        m_logger.WriteTrace("vehicle color: " + strColor);
                        if (colorCluster == 0)
                        {
                            objTyinfo.Color1 = objTyinfo.GetColorIdx(strColor);
                            colorCluster++;
                        }
                        else
                        {
                            objTyinfo.Color2 = objTyinfo.GetColorIdx(strColor);
                        }
                    }
                }
            }

            ulong rtnInfo = objTyinfo.GetUInt64();
            return rtnInfo;
        }

        /// <summary>
        /// Packs face likelihood, gender, age, glasses and mask into face_v1. Unlike the other
        /// parsers, an empty Likelihood attribute is passed straight to float.Parse. The
        /// FormatException reaches the catch in parseXmlObj, and no event is produced.
        /// </summary>
        private ulong parseXmlObjFaceInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            face_v1 objTyinfo = new face_v1();

            XmlNode classNode = objNode.SelectSingleNode("tt:Class/tt:Type", nsmgr);
            if (classNode != null)
            {
                if (classNode.Attributes != null && classNode.Attributes["Likelihood"] != null)
                {
                    string preValue = classNode.Attributes["Likelihood"].Value;

                    objTyinfo.Likelihood = (ulong)(float.Parse(preValue, CultureInfo.InvariantCulture) * 10);
                }
            }

            XmlNode genderNode = objNode.SelectSingleNode("fc:HumanFace/fc:Gender", nsmgr);
            if (genderNode == null)
            {
                genderNode = objNode.SelectSingleNode("tt:HumanFace/fc:Gender", nsmgr);
            }

            if (genderNode != null)
            {
                string strGender = genderNode.InnerText;
                m_logger.WriteTrace("face gender: " + strGender);
                objTyinfo.Gender = objTyinfo.GetGenderIdx(strGender);
            }

            XmlNode ageNode = objNode.SelectSingleNode("fc:HumanFace/fc:AgeType", nsmgr);
            if (ageNode == null)
            {
                ageNode = objNode.SelectSingleNode("tt:HumanFace/fc:AgeType", nsmgr);
            }

            if (ageNode != null)
            {
                string strAge = ageNode.InnerText;
                m_logger.WriteTrace("face age: " + strAge);
                objTyinfo.Age = objTyinfo.GetAgeIdx(strAge);
            }

            XmlNode glassNode = objNode.SelectSingleNode("fc:HumanFace/fc:Accessory/fc:Opticals/fc:Wear", nsmgr);
            if (glassNode == null)
            {
                glassNode = objNode.SelectSingleNode("tt:HumanFace/fc:Accessory/fc:Opticals/fc:Wear", nsmgr);
            }

            if (glassNode != null)
            {
                string strWear = glassNode.InnerText;
                m_logger.WriteTrace("face optical wear: " + strWear);
                // Only the exact text "True" or "true" counts as 1. Any other text present in the
                // node, including "false", stores 2.
                if (strWear == "True" || strWear == "true")
                {
                    objTyinfo.Glass = 1; //wear glass
                }
                else
                {
                    objTyinfo.Glass = 2; //wear sun glass
                }
            }

            XmlNode maskNode = objNode.SelectSingleNode("fc:HumanFace/fc:Accessory/fc:Mask/fc:Wear", nsmgr);
            if (maskNode == null)
            {
                maskNode = objNode.SelectSingleNode("tt:HumanFace/fc:Accessory/fc:Mask/fc:Wear", nsmgr);
            }

            if (maskNode != null)
            {
                string strWear = maskNode.InnerText;
                m_logger.WriteTrace("face mask wear: " + strWear);

                // Mask uses the same rule: 1 for "True" or "true", and 2 for any other text
                // present in the node.
                if (strWear == "True" || strWear == "true")
                {
                    objTyinfo.Mask = 1;
                }
                else
                {
                    objTyinfo.Mask = 2;
                }
            }

            ulong rtnInfo = objTyinfo.GetUInt64();
            return rtnInfo;
        }

        /// <summary>
        /// Only the likelihood is encoded for license plates. The plate text itself is not part of
        /// this tag.
        /// </summary>
        private ulong parseXmlObjLicensePlateInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            // LicensePlateInfo
            licenseplate_v1 objTyinfo = new licenseplate_v1();

            XmlNode classNode = objNode.SelectSingleNode("tt:Class/tt:Type", nsmgr);
            if (classNode != null)
            {
                if (classNode.Attributes != null && classNode.Attributes["Likelihood"] != null)
                {
                    string preValue = classNode.Attributes["Likelihood"].Value;
                    if (!string.IsNullOrEmpty(preValue))
                    {
                        objTyinfo.Likelihood = (ulong)(float.Parse(preValue, CultureInfo.InvariantCulture) * 10);
                    }
                }
            }

            m_logger.WriteTrace("LicensePlate");
            ulong rtnInfo = objTyinfo.GetUInt64();
            return rtnInfo;
        }

        /// <summary>
        /// Builds a ';'-terminated string with one field per path in m_lstFFMetaPath, in
        /// AttributeOrder order. A missing node leaves the field empty, so the field positions stay
        /// fixed. For example, with only a plate number found, the result is that number followed
        /// by seven ';'.
        /// </summary>
        private string parseXmlObjFFVehicleInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            if (m_lstFFMetaPath == null)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            sb.Clear();
            // The loop casts i to AttributeOrder, which relies on the dictionary keys being the
            // values 0 to Count-1. A gap would throw KeyNotFoundException, which parseXmlObj
            // catches.
            for (int i = 0; i < m_lstFFMetaPath.Count; i++)
            {
                AttributeOrder order = (AttributeOrder)i;
                string xmlPath = m_lstFFMetaPath[order];

                XmlNode node = objNode.SelectSingleNode(xmlPath, nsmgr);
                if (node != null)
                {
                    string val = node.InnerText;
                    sb.Append(val);
                }

                sb.Append(";");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the same ';'-separated field list from a vehicle node and a plate node. Each path
        /// is tagged with which node to search. Plate number, codes and plate colour come from the
        /// plate Appearance; colour, type, brand and model come from the vehicle Appearance. It
        /// returns null only when an Appearance lookup throws.
        /// </summary>
        private string parseXmlOnvifObjListFFVehicleInfo(XmlNode vehicleObjNode, XmlNode licenseObjNode, XmlNamespaceManager nsmgr)
        {
            XmlNode vehicleAppearanceNode = null;
            XmlNode licenseAppearanceNode = null;

            try
            {
                vehicleAppearanceNode = vehicleObjNode.SelectSingleNode("tt:Appearance", nsmgr);
                licenseAppearanceNode = licenseObjNode.SelectSingleNode("tt:Appearance", nsmgr);
            }
            catch (Exception e)
            {
                m_logger.WriteDebug("tt:Appearance exception " + e);
                return null;
            }
            
            // The first tuple item is the XPath relative to Appearance. The second item chooses
            // the node, "Vehicle" or anything else for the plate. The colour XPath is the same for
            // both and is told apart only by that choice.
            var ffMetaPaths = new Dictionary<AttributeOrder, Tuple<string, string>>
            { //Vehicle OR LicensePlate
                { AttributeOrder.PlateNumber, Tuple.Create("tt:LicensePlateInfo/tt:PlateNumber", "LicensePlate") },
                { AttributeOrder.CountryCode, Tuple.Create("tt:LicensePlateInfo/tt:CountryCode", "LicensePlate") },
                { AttributeOrder.RegionCode, Tuple.Create("tt:LicensePlateInfo/tt:RegionCode", "LicensePlate") },
                { AttributeOrder.VehicleColor, Tuple.Create("tt:Color/tt:ColorCluster/tt:ColorString", "Vehicle") },
                { AttributeOrder.Type, Tuple.Create("tt:VehicleInfo/tt:Type", "Vehicle") },
                { AttributeOrder.Brand, Tuple.Create("tt:VehicleInfo/tt:Brand", "Vehicle") },
                { AttributeOrder.Model, Tuple.Create("tt:VehicleInfo/tt:Model", "Vehicle") },
                { AttributeOrder.PlateColor, Tuple.Create("tt:Color/tt:ColorCluster/tt:ColorString", "LicensePlate") }
            };
            
            StringBuilder sb = new StringBuilder();
            sb.Clear();
            for (int i = 0; i < ffMetaPaths.Count; i++)
            {
                AttributeOrder order = (AttributeOrder)i;
                Tuple<string, string> xmlPath = ffMetaPaths[order];

                XmlNode node;
                // If an Appearance node is missing, the null-conditional gives a null node and the
                // field is left empty.
                if (xmlPath.Item2 == "Vehicle")
                {
                    node = vehicleAppearanceNode?.SelectSingleNode(xmlPath.Item1, nsmgr);
                }
                else
                {
                    node = licenseAppearanceNode?.SelectSingleNode(xmlPath.Item1, nsmgr);
                }

                if (node != null)
                {
                    string val = node.InnerText;
                    sb.Append(val);
                }

                sb.Append(";");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The paths start with '//', so SelectSingleNode searches from the document root, not just
        /// inside the object node it is given.
        /// </summary>
        private void GetFFPath()
        {
            m_lstFFMetaPath = new Dictionary<AttributeOrder, string>
            {
                {AttributeOrder.PlateNumber, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:LicensePlateInfo/tt:PlateNumber"},
                {AttributeOrder.CountryCode, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:LicensePlateInfo/tt:CountryCode"},
                {AttributeOrder.RegionCode, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:LicensePlateInfo/tt:RegionCode"},
                {AttributeOrder.VehicleColor, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:Color/tt:ColorCluster/tt:ColorString"},
                {AttributeOrder.Type, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:VehicleInfo/tt:Type"},
                {AttributeOrder.Brand, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:VehicleInfo/tt:Brand"},
                {AttributeOrder.Model, "//tt:VideoAnalytics/tt:Frame/tt:Object/tt:Appearance/tt:VehicleInfo/tt:Model "},
            };
        }

        /// <summary>
        /// Returns "type;likelihood" from the class node. The likelihood defaults to "0" when the
        /// attribute is missing, and an empty string is returned when there is no class node.
        /// </summary>
        private string parseXmlObjWisePackInfo(XmlNode objNode, XmlNamespaceManager nsmgr)
        {
            XmlNode classNode = objNode.SelectSingleNode("tt:Class/tt:Type", nsmgr);

            if (classNode == null)
            {
                return "";
            }

            string attVal = classNode.Attributes?["Likelihood"]?.Value ?? "0";
            return $"{classNode.InnerText};{attVal}";
        }

        /// <summary>
        /// Called by the SDK with credentials to decide the camera type. It fails at once if the
        /// camera's IP is empty or its command port is -1. Otherwise AICameraDeterminer runs the
        /// check and is given a callback that retries the plugin-config update.
        /// </summary>
        private async Task<CameraTypeGetResult> CheckCameraType(string id, string pw)
        {
            string strHost = this.GetIpAddressFromCamera(this.Camera);
            int cmdPort = this.GetPortFromCamera(this.Camera);
            int channel = this.GetChannelFromCamera(this.Camera);
            if (strHost == string.Empty)
            {
                m_logger.WriteDebug("IpAddress is empty");
                return new CameraTypeGetResult()
                {
                    Success = false
                };
            }

            if (cmdPort == -1)
            {
                m_logger.WriteDebug("Can not get port normally");
                return new CameraTypeGetResult()
                {
                    Success = false
                };
            }

            AICameraDeterminer aiCameraDeterminer = new AICameraDeterminer(strHost, channel, cmdPort, id, pw, async () =>
            {
                await Task.Run(async () =>
                {
                    // Tries the update up to 10 times, 3 seconds apart, stopping at the first
                    // success. If every try fails, it waits about 30 seconds in total and logs the
                    // failure.
                    for (int i = 0; i < 10; i++)
                    {
                        if (m_updatePluginConfigIfNeeded.Invoke(this.Camera))
                        {
                            return;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(3));
                    }
                    m_logger.WriteDebug("Failed to update PluginConfig");
                });
            });
            return await aiCameraDeterminer.CheckCameraType();
        }

        /// <summary>
        /// Resolves the camera's unit through the engine. It returns an empty string when the
        /// camera is null or the unit is not a VideoUnit, and CheckCameraType treats that as a
        /// failure.
        /// </summary>
        private string GetIpAddressFromCamera(Camera camera)
        {
            if (camera == null)
            {
                m_logger.WriteDebug("camera is null");
                return string.Empty;
            }
            VideoUnit video = this.m_engine.GetEntity(camera.Unit) as VideoUnit;
            if (video == null)
            {
                m_logger.WriteDebug("video is null");
                return string.Empty;
            }

            return video.IPAddress;
        }

        /// <summary>
        /// Returns -1 for a null camera or a unit that is not a VideoUnit. CheckCameraType rejects
        /// that value.
        /// </summary>
        private int GetPortFromCamera(Camera camera)
        {
            if (camera == null)
            {
                m_logger.WriteDebug("camera is null");
                return -1;
            }
            VideoUnit videoUnit = this.m_engine.GetEntity(camera.Unit) as VideoUnit;
            if (videoUnit == null)
            {
                m_logger.WriteDebug("video is null");
                return -1;
            }

            return videoUnit.CommandPort;
        }

        /// <summary>
        /// The channel comes from camera.Guid through GetChannel. The -1 value appears only when
        /// the camera is null.
        /// </summary>
        private int GetChannelFromCamera(Camera camera)
        {
            if (camera == null)
            {
                m_logger.WriteDebug("camera is null");
                return -1;
            }

            return (int) (camera.Guid).GetChannel();
        }
    }
}
