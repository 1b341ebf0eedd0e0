/*
 * Wraps one SsmSdkWrapper media session for a single RTSP camera stream. Init stores the caller's
 * handlers and RTSP details, creates the wrapper with six callbacks bound to this instance, and
 * gets the media id that every later SDK call uses. The SDK then reports back through
 * OnEventFromMedia, which sets Connected, and OnResponse, which can replace the RTSP URL. OnMeta
 * and OnMetaImage count each record and forward it to the caller's handlers. m_cameraType is set
 * only by a successful CheckCameraType, so metadata that arrives before that carries the field's
 * default value. Counts build up in a live StatusInfo, and each read of StatusInfo moves them into
 * a snapshot and resets them.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using NLog;
using SdkWrapper;
using PriviTec.Log;
using PriviTec.Models;

namespace AICameraServer
{
    public class OscarSdkCore
    {
        static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Handler types for forwarded metadata; OnMeta and OnMetaImage pass each decoded record on
        /// through them.
        /// </summary>
        public delegate void OnRawMeta(MetaInfo metaInfo);
        public delegate void OnRawMetaImage(MetaImageInfo metaImageInfo);

        private SsmSdkWrapper m_ssmSdkWrapper = null;
        private uint m_mediaId = 0;
        private OnRawMeta m_onRawMeta = null;
        private OnRawMetaImage m_onRawMetaImage = null;
        /// <summary>
        /// Supplied by Init; CheckCameraType awaits it directly, so Init must have set it first.
        /// </summary>
        private OnCheckCameraType m_onCheckCameraType = null;

        /// <summary>
        /// Attached to every MetaInfo sent from OnMeta; only a lookup that reports an AI camera
        /// writes it.
        /// </summary>
        private CameraType m_cameraType;

        /// <summary>
        /// Set from Init; OpenRtsp reads it on every open and OnResponse overwrites its RtspUrl
        /// when a GetRtspUrl response arrives.
        /// </summary>
        public RtspInfo RtspInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// Only the SDK's Connected event sets this true; the failure and disconnect events and the
        /// start of Reconnect clear it, and the service's timer polls it to decide whether to
        /// reconnect.
        /// </summary>
        public bool Connected
        {
            get;
            private set;
        }

        private StatusInfo m_lastStatusInfo = null;
        /// <summary>
        /// Reading has a side effect: the counts gathered since the previous read move into the
        /// snapshot and the live counters reset. For example, 12 metas since the last read return
        /// 12, and an immediate second read returns 0. The same instance is returned on every read.
        /// </summary>
        public StatusInfo StatusInfo
        {
            get
            {
                UpdateStatus();
                return m_lastStatusInfo;
            }
        }
        /// <summary>
        /// Live counters incremented by the meta callbacks; Init creates it before the wrapper, so
        /// it exists by the time any callback can fire.
        /// </summary>
        private StatusInfo m_currentStatusInfo = null;

        /// <summary>
        /// SsmSdk wrapper
        /// </summary>
        public OscarSdkCore()
        {
            this.RtspInfo = null;
            this.Connected = false;
            m_ssmSdkWrapper = null;
            m_mediaId = 0;
            m_onRawMeta = null;
            m_onRawMetaImage = null;
            m_lastStatusInfo = null;
            m_currentStatusInfo = null;
        }

        /// <summary>
        /// SsmSdkWrapper 초기화 및 미디어생성 함수
        /// </summary>
        /// <param name="initInfo">초기화 정보</param>
        /// <returns>미디어 ID</returns>
        public uint Init(OscarCoreInitInfo initInfo)
        {
            this.m_onRawMeta = initInfo.OnRawMeta;
            this.m_onRawMetaImage = initInfo.OnRawMetaImage;
            this.RtspInfo = initInfo.RtspInfo;
            this.m_onCheckCameraType = initInfo.OnCheckCameraType;

            // Created before the wrapper so the meta callbacks never find these null.
            m_lastStatusInfo = new StatusInfo(0, 0);
            m_currentStatusInfo = new StatusInfo(0, 0);

            // Video and audio callbacks are only traced, while meta and meta-image callbacks feed
            // the counters and the caller's handlers.
            m_ssmSdkWrapper = new SsmSdkWrapper(
                new Dele_OnResponse_(OnResponse),
                new Dele_OnEventFromMedia_(OnEventFromMedia),
                new Dele_OnVideo_(OnVideo),
                new Dele_OnAudio_(OnAudio),
                new Dele_OnMeta_(OnMeta),
                new Dele_OnMetaImage_(OnMetaImage)
            );

            // Uses forwarding mode with a null handle; the SDK writes the new id into m_mediaId,
            // which OpenRtsp, CloseRtsp and Reconnect all reuse.
            m_ssmSdkWrapper.InitializeMedia(IntPtr.Zero, (int)MediaProcessingMode.Forwarding, ref m_mediaId);

            return m_mediaId;
        }

        /// <summary>
        /// Starts a live open with the current RtspInfo; the outcome arrives later through
        /// OnEventFromMedia, so Connected stays false until the Connected event.
        /// </summary>
        public void OpenRtsp()
        {
            m_ssmSdkWrapper.MediaOpen(
                m_mediaId,
                RtspInfo.RtspUrl,
                RtspInfo.Id,
                RtspInfo.Password,
                RtspInfo.Title,
                (int)MediaType.Live,
                "0",
                false
                );
        }

        /// <summary>
        /// Closes the stream before releasing the media id; the service removes this core from its
        /// map right afterwards.
        /// </summary>
        public void CloseRtsp()
        {
            m_logger.WriteDebug("Enter");
            m_ssmSdkWrapper.MediaClose(m_mediaId);
            m_ssmSdkWrapper.ReleaseMedia(m_mediaId);
            m_logger.WriteDebug("Leave");
        }

        /// <summary>
        /// Looks up the type using the RTSP credentials. It returns false when the lookup fails or
        /// the camera is not an AI camera, and m_cameraType stays unchanged in both cases. An
        /// exception from the lookup propagates to the awaiting caller.
        /// </summary>
        public async Task<bool> CheckCameraType()
        {
            var cameraTypeGetResult = await m_onCheckCameraType(RtspInfo.Id, RtspInfo.Password);
            if (cameraTypeGetResult.Success == false)
                return false;
            var cameraType = cameraTypeGetResult.CameraType;
            if (cameraType.IsAICamera == AiCameraType.No)
                return false;

            this.m_cameraType = cameraType;
            return true;
        }

        /// <summary>
        /// Returns immediately; the work runs on a task that is not awaited.
        /// </summary>
        public void Reconnect()
        {
            var task = Task.Run(async () =>
            {
                // A failed or non-AI lookup leaves the stream as it is and Connected false, so the
                // service timer calls this again on its next tick.
                if (await CheckCameraType() == false)
                    return;
                
                m_logger.WriteDebug("Start reconnect");
                // Closes, clears Connected, then reopens on the same media id; the new session's
                // Connected event sets the flag true again.
                m_ssmSdkWrapper.MediaClose(m_mediaId);
                Connected = false;
                OpenRtsp();
                m_logger.WriteDebug("End reconnect");
            });
        }

        #region wrapper callback

        /// <summary>
        /// The one response the handler acts on; every other command ID is only traced.
        /// </summary>
        private enum CommandID : uint
        {
            GetRtspUrl = 10003,
        }

        private void OnResponse(
            uint commandID,
            uint errorCode,
            uint sequenceID,
            string info)
        {
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace($"Command ID= {commandID} Result= {errorCode}"
                    + $" Sequence ID= {sequenceID} Info= {info}");
            }

            // For this command, info carries the URL, which replaces RtspInfo.RtspUrl for later
            // opens and log prefixes.
            if (commandID == (uint)CommandID.GetRtspUrl)
            {
                RtspInfo.RtspUrl = info;
                return;
            }
        }

        /// <summary>
        /// Declaration order gives the values 0 to 3, and the raw SDK event ids are compared
        /// against them.
        /// </summary>
        private enum EventID : uint
        {
            Connected,
            ConnectFailed,
            LoginFailed,
            Disconnected,
        }

        private void OnEventFromMedia(uint eventId)
        {
            m_logger.WriteDebug($"Event ID = {eventId}");

            var rtspLogHeader = $"{RtspInfo.RtspUrl} - ";

            // Ids outside 0 to 3 are logged and ignored, leaving Connected unchanged.
            if (!Enum.IsDefined(typeof(EventID), eventId))
            {
                m_logger.WriteDebug($"{rtspLogHeader} EventId not defined.");
                return;
            }

            // Only Connected sets the flag; each of the three failure events clears it, which
            // makes the service reconnect on its next sweep.
            switch ((EventID)eventId)
            {
                case EventID.Connected:
                    m_logger.WriteDebug($"{rtspLogHeader} Connected");
                    Connected = true;
                    break;
                case EventID.ConnectFailed:
                    m_logger.WriteDebug($"{rtspLogHeader} ConnectFailed");
                    Connected = false;
                    break;
                case EventID.LoginFailed:
                    m_logger.WriteDebug($"{rtspLogHeader} LoginFailed");
                    Connected = false;
                    break;
                case EventID.Disconnected:
                    m_logger.WriteDebug($"{rtspLogHeader} Disconnected");
                    Connected = false;
                    break;
            }
        }

        /// <summary>
        /// Raw values passed to the SDK: the media type for MediaOpen and the processing mode for
        /// InitializeMedia.
        /// </summary>
        private enum MediaType : uint
        {
            Live = 1,
        }
        private enum MediaProcessingMode : int
        {
            Forwarding = 1,
        }

        private enum VideoCodecType : uint
        {
            UNKNOWN_VIDEO_CODEC = 0,
            H265 = 1,
            H264,
            MJPEG,
            MPEG4,
            VP8,
        }

        /// <summary>
        /// Video frames are only traced; no data is kept or forwarded.
        /// </summary>
        private void OnVideo(
            uint mediaID,
            uint codecType,
            ushort frameType,
            ushort sequence,
            string recTime,
            uint utcTime,
            bool useDst,
            uint timeStamp,
            uint width,
            uint height,
            uint videoSize,
            byte[] videoData)
        {
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace($"Video MediaID : {mediaID}, CodecType : {codecType}, "
                    + $"FrameType : {frameType}, Sequence : {sequence}, RecTime : {recTime}, UtcTime : {utcTime},"
                    + $" UseDst : {useDst}, TimeStamp : {timeStamp}, Width : {width}, Height : {height},"
                    + $" VideoSize : {videoSize}");
            }
        }

        /// <summary>
        /// Audio, like video, is only traced.
        /// </summary>
        private void OnAudio(
            uint mediaID,
            uint codecType,
            uint timeStamp,
            int bitPerSample,
            int bitrate,
            int channel,
            int sampleRate,
            uint audioSize,
            byte[] audioData)
        {
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace($"Audio MediaID : {mediaID}, CodecType : {codecType}, "
                    + $"TimeStamp : {timeStamp}, BitPerSample : {bitPerSample}, Bitrate : {bitrate}, "
                    + $"Channel : {channel}, SampleRate : {sampleRate}, audioSize : {audioSize}");
            }
        }

        private void OnMeta(
            uint mediaID,
            uint streamID,
            ushort sequence,
            string recTime,
            uint utcTime,
            uint timeStamp,
            uint metaSize,
            byte[] meta)
        {
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace($"Meta MediaID : {mediaID}, StreamID : {streamID}, "
                    + $"Sequnce : {sequence}, RecTime : {recTime}, UtcTime : {utcTime}, "
                    + $"TimeStamp : {timeStamp}, MetaSize : {metaSize}");
            }

            // Counted before decoding and forwarding.
            m_currentStatusInfo.AddMetaCount();

            // The whole byte array is decoded as UTF-8 text.
            string strMeta = Encoding.UTF8.GetString(meta);

            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace($"meta content :\n" + strMeta);
            }

            // This call has no null guard, so Init must have been given an OnRawMeta handler; the
            // current camera type travels with each record.
            m_onRawMeta(new MetaInfo
            {
                Meta = strMeta,
                CameraType = this.m_cameraType,
            });
        }

        private void OnMetaImage(
            uint mediaID,
            uint codecType,
            ushort frameType,
            uint objectId,
            string recTime,
            uint utcTimeMillisec,
            uint width,
            uint height,
            uint imageSize,
            byte[] image)
        {
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace($"MetaImage MediaID : {mediaID}, CodecType : {codecType}, "
                    + $"FrameType : {frameType}, ObjectId : {objectId}, RecTime : {recTime}, "
                    + $"UtcTimeMillisec : {utcTimeMillisec}, Width : {width}, Height : {height} "
                    + $"ImageSize : {imageSize}");
                // Codec 3 is MJPEG in VideoCodecType, so it gets a jpg extension. For example,
                // object 7 at 1500 ms traces objectid_7_1500.jpg.
                var ext = "Unknown Codec Type";
                if (codecType == 3)
                {
                    ext = "jpg";
                }
                var img = $"objectid_{objectId}_{utcTimeMillisec}.{ext}";
                m_logger.WriteTrace(img);
            }

            m_currentStatusInfo.AddMetaImageCount();

            // Skipped when no handler is set; only the object id, size and bytes are passed on,
            // and the timestamp and codec are dropped.
            m_onRawMetaImage?.Invoke(new MetaImageInfo
            {
                Key = new MetaImageKey
                {
                    ObjectId = objectId,
                },
                Width = (int)width,
                Height = (int)height,
                MetaImage = image
            });
        }

        #endregion

        /// <summary>
        /// Called only from the StatusInfo getter. It copies the live counts into the snapshot,
        /// then sets them to zero, so each snapshot covers the time since the previous read.
        /// </summary>
        private void UpdateStatus()
        {
            m_lastStatusInfo.Update(
                m_currentStatusInfo.MetaReceiveCount,
                    m_currentStatusInfo.MetaImageReceiveCount
                );
            m_currentStatusInfo.Update(0, 0);
        }
    }
}
