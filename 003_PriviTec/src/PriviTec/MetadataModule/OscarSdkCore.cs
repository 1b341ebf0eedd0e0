/*
 * Manages one camera's media session through SsmSdkWrapper. Init stores the callbacks and RTSP
 * settings, creates the wrapper with six callbacks and obtains a media id. CheckCameraType must
 * return okToConnect before OpenRtsp, because OpenRtsp reads the camera type that only a
 * successful check stores. Once open, the wrapper's metadata and object-image callbacks decode
 * each payload, count it in the current StatusInfo and forward it to the delegates given at Init.
 * Connection events toggle Connected, and Reconnect repeats the type check on a background task
 * before reopening the stream. Reading StatusInfo returns the counts since the previous read and
 * restarts counting.
 */
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using SdkWrapper;
using System;
using System.Text;
using System.Threading.Tasks;

namespace PriviTec.MetadataModule
{
    public class OscarSdkCore
    {
        private static readonly NLog.Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Signatures of the consumers that receive each decoded metadata string and each object
        /// image.
        /// </summary>
        public delegate void OnRawMeta(MetaInfo metaInfo);
        public delegate void OnRawMetaImage(MetaImageInfo metaImageInfo);

        #region enum

        /// <summary>
        /// GetRtspUrl : 카메라로부터 미디어를 수신하는 RTSP를 요청.
        /// </summary>
        private enum CommandID : uint
        {
            /// <summary>
            /// OnResponse compares incoming command ids against this value to recognise the RTSP
            /// URL reply.
            /// </summary>
            GetRtspUrl = 10003
        };

        /// <summary>
        /// MediaType : Live
        /// MediaProcessingMode : 현재는 Forwarding만 지원
        /// </summary>
        private enum MediaType : uint
        {
            Live = 1
        };

        private enum MediaProcessingMode : int
        {
            Forwarding = 0x00000001
        };

        /// <summary> 
        /// CODEC Type
        /// </summary>
        private enum VideoCodecType : uint { UNKNOWN_VIDEO_CODEC = 0, H265 = 1, H264 = 2, MJPEG = 3, MPEG4 = 4, VP8 = 5 };    
    
        /// <summary>
        /// 카메라로부터 수신한 Event
        /// </summary>
        private enum EventID : uint
        {
            Connected     = 0, 
            ConnectFailed = 1, 
            LoginFailed   = 2, 
            Disconnected  = 3
        }
        #endregion

        private SsmSdkWrapper m_ssmSdkWrapper        = null;
        /// <summary>
        /// Filled by InitializeMedia and then passed to every wrapper call. It is also the id
        /// handed to the retry-map removal callback.
        /// </summary>
        private uint          m_mediaId              = 0;

        private OnRawMeta      m_onRawMeta;
        private OnRawMetaImage m_onRawMetaImage;

        public RtspInfo        RtspInfo { get; private set; } = null;
        private OnCheckCameraType m_onCheckCameraType = null;
        /// <summary>
        /// Stays null until CheckCameraType returns okToConnect; OpenRtsp dereferences it, and
        /// OnMeta stamps it on every MetaInfo.
        /// </summary>
        private CameraType m_cameraType = null;
        private OnRemoveFromRetryMap m_onRemoveFromRetryMap = null;
        private bool m_useAISearch = false;
        /// <summary>
        /// Counts consecutive 401 answers from the camera-type query. It is reset by Init, by any
        /// other status code, and by a Connected event.
        /// </summary>
        private int m_consecutiveUnauthorizedCount = 0;

        public bool Connected    { get; private set; } = false;
        private StatusInfo m_lastStatusInfo    = null;
        /// <summary>
        /// Reading this property has a side effect. If 5 metadata messages arrived since the last
        /// read, it returns 5 and the running count restarts at 0, so a second read right away
        /// returns 0.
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
        /// Accumulates counts from the SDK callbacks between reads of StatusInfo.
        /// </summary>
        private StatusInfo m_currentStatusInfo = null;

        public OscarSdkCore()
        {
            RtspInfo = null;
            Connected = false;
            m_ssmSdkWrapper = null;
            m_mediaId = 0;
            m_onRawMeta = null;
            m_onRawMetaImage = null;

            m_lastStatusInfo = null;
            m_currentStatusInfo = null;
        }

        public uint Init(OscarCoreInitInfo initInfo, bool useAISearch)
        {
            m_onRawMeta = initInfo.OnRawMeta;
            m_onRawMetaImage = initInfo.OnRawMetaImage;
            RtspInfo = initInfo.RtspInfo;
            m_onCheckCameraType = initInfo.OnCheckCameraType;
            m_onRemoveFromRetryMap = initInfo.OnRemoveFromRetryMap;
            m_useAISearch = useAISearch;
            m_consecutiveUnauthorizedCount = 0;
            
            // Both counters are created before the wrapper exists, so the callbacks that increment
            // them never see null.
            m_lastStatusInfo    = new StatusInfo(0, 0);
            m_currentStatusInfo = new StatusInfo(0, 0);

            m_ssmSdkWrapper = new SsmSdkWrapper(OnResponse, OnEventFromMedia, OnVideo, OnAudio, OnMeta, OnMetaImage);

            // The wrapper writes the new session id into m_mediaId through the ref argument, and
            // Init returns it to the caller.
            m_ssmSdkWrapper.InitializeMedia(IntPtr.Zero, 1, ref m_mediaId);
            return m_mediaId;
        }


        public void OpenRtsp()
        {
            // The stream mode flag works as follows: 0 when the camera lacks REID support or
            // person mode is off, 1 when person mode is on without consented face mode, and 2 when
            // face mode is Consented_On as well.
            uint flag = 0;

            if(m_cameraType.REIDSupport == REIDSupport.Yes && 
               RtspInfo.ReIDPersonMode == REIDPersonMode.On)
            {
                if (RtspInfo.ReIDFaceMode == REIDFaceMode.Consented_On)
                {
                    // face + objectid
                    flag = 2;
                }
                else
                {
                    // objectid
                    flag = 1;
                }
            }

            m_ssmSdkWrapper.MediaOpen(m_mediaId, RtspInfo.RtspUrl, RtspInfo.Id, RtspInfo.Password, RtspInfo.Title, (uint) MediaType.Live, "0", false, flag);
        }

        public void CloseRtsp()
        {
            m_logger.WriteDebug("Enter");
            // The stream is closed before the media session is released. Connected is left as it
            // was.
            m_ssmSdkWrapper.MediaClose(m_mediaId);
            m_ssmSdkWrapper.ReleaseMedia(m_mediaId);
            m_logger.WriteDebug("Leave");
        }

        public async Task<(CameraTypeGetResult cameraType, bool okToConnect)> CheckCameraType(bool useAISearch)
        {
            // The delegate queries the camera with the stored credentials.
            var cameraType = await m_onCheckCameraType(RtspInfo.Id, RtspInfo.Password);

            // Detect unauthorized responses (IP lockout prevention)
            if (cameraType.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                m_consecutiveUnauthorizedCount++;
                m_logger.WriteDebug($"[RTSP] Unauthorized response #{m_consecutiveUnauthorizedCount} - Url: {RtspInfo?.RtspUrl}");
                // Uses >= so that the third consecutive 401 and every one after it request
                // removal. For example, 401, 401, 401 triggers removal on the third call, while
                // 401, 200, 401 never reaches 3.
                if (m_consecutiveUnauthorizedCount >= 3)
                {
                    m_logger.WriteDebug($"[RTSP] 3 consecutive Unauthorized responses - removing from retry map to prevent IP lockout - Url: {RtspInfo?.RtspUrl}");
                    m_onRemoveFromRetryMap?.Invoke(m_mediaId);
                }
            }
            else
            {
                m_consecutiveUnauthorizedCount = 0;
            }

            var okToConnect = IsOkayToConnectRTSP(cameraType, useAISearch);

            m_logger.WriteDebug($"[CheckCameraType] Url={RtspInfo?.RtspUrl}, IsAICamera={cameraType.CameraType?.IsAICamera}, REIDSupport={cameraType.CameraType?.REIDSupport}, okToConnect={okToConnect}");

            // A rejected check keeps the previously stored camera type.
            if (okToConnect)
            {
                m_cameraType = cameraType.CameraType;
            }

            return (cameraType, okToConnect);
        }

        /// <summary>
        /// Returns true only when the query succeeded, the camera reports IsAICamera Yes, and AI
        /// search is enabled.
        /// </summary>
        private bool IsOkayToConnectRTSP(CameraTypeGetResult cameraType, bool useAISearch)
        {
            if(cameraType.Success == false)
            {
                return false;
            }

            if (cameraType.CameraType?.IsAICamera == AiCameraType.Yes)
            {
                if(useAISearch)
                {
                    return true;
                }
            }

            return false;
        }
        
        public void Reconnect()
        {
            // Fire-and-forget: Reconnect returns at once, and exceptions inside the task are not
            // observed by the caller.
            Task.Run(async () =>
            {
                m_logger.WriteDebug($"[Reconnect] Start - Url: {RtspInfo?.RtspUrl}");

                var cameraType = await CheckCameraType(m_useAISearch);

                if (cameraType.okToConnect == false)
                {
                    // A failed query leaves the entry for another attempt. An answered query that
                    // is still rejected, including when AI search is disabled, asks for removal.
                    if (cameraType.cameraType.Success == false)
                    {
                        // Camera did not respond - keep in retry map for next attempt
                        m_logger.WriteDebug($"[Reconnect] CGI failed (no response), will retry - Url: {RtspInfo?.RtspUrl}");
                    }
                    else
                    {
                        // Camera responded but is not an AI camera - remove from retry map
                        m_logger.WriteDebug($"[Reconnect] Not an AI camera, requesting removal from retry map - Url: {RtspInfo?.RtspUrl}");
                        m_onRemoveFromRetryMap?.Invoke(m_mediaId);
                    }
                    return;
                }
                
                // Only closes the stream, without ReleaseMedia, so the same media id is reused by
                // OpenRtsp. Connected stays false until the SDK raises the Connected event.
                m_ssmSdkWrapper.MediaClose(m_mediaId);
                Connected = false;
                OpenRtsp();
                m_logger.WriteDebug($"[Reconnect] Done - Url: {RtspInfo?.RtspUrl}");
                return;
            });
        }

        /// <summary>
        /// Set해주기
        /// </summary>
        private void OnResponse(uint commandID, uint errorCode, uint sequenceID, string info)
        {
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace("Command ID= " + commandID.ToString() + " Result= " + errorCode.ToString() + " Sequence ID= " + sequenceID.ToString() + " Info= " + info);
            }

            if (commandID == (uint) CommandID.GetRtspUrl)
            {
                // The reply text replaces the stored RTSP URL, which later opens and log lines
                // use.
                RtspInfo.RtspUrl = info;
            }
        }

        private void OnEventFromMedia(uint eventId)
        {
            m_logger.WriteDebug($"Event ID = {eventId}");
            string commonLogString = RtspInfo.RtspUrl + " - ";
            // Event ids outside the four known values are logged and otherwise ignored.
            if (Enum.IsDefined(typeof(EventID), eventId) is false)
            {
                m_logger.WriteDebug(commonLogString + " EventId not defined.");
                return;
            }

            switch ((EventID)eventId)
            {
                case EventID.Connected:
                    m_logger.WriteDebug(commonLogString + " Connected");
                    Connected = true;
                    // A successful connection also clears the unauthorized streak counted in
                    // CheckCameraType.
                    m_consecutiveUnauthorizedCount = 0;
                    break;

                case EventID.ConnectFailed:
                    m_logger.WriteDebug(commonLogString + " ConnectFailed");
                    Connected = false;
                    break;

                case EventID.LoginFailed:
                    m_logger.WriteDebug(commonLogString + " LoginFailed");
                    Connected = false;
                    break;

                case EventID.Disconnected:
                    m_logger.WriteDebug(commonLogString + " Disconnected");
                    Connected = false;
                    break;
            }
        }

        private void OnVideo(uint mediaID, uint codecType, ushort frameType, 
                             ushort sequence, string recTime, uint utcTime, bool useDst, uint timeStamp, 
                             uint width, uint height, uint videoSize, Byte[] videoData)
        {
            // Video frames are only trace-logged; the frame data is not used.
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace("Video MediaID : " + mediaID + ", CodecType : " + codecType +
                    ", FrameType : " + frameType + ", Sequence : " + sequence + ", RecTime : " + recTime + ", UtcTime : " + utcTime +
                    ", UseDst : " + useDst + ", TimeStamp : " + timeStamp + ", Width : " + width + ", Height : " + height +
                    ", VideoSize : " + videoSize);
            }
        }
        
        private void OnAudio(uint mediaID, uint codecType, uint timeStamp, int bitPerSample, 
                             int bitrate, int channel, int sampleRate, uint audioSize, Byte[] audioData)
        {
            if (m_logger.IsTraceEnabled)
            {
                // Audio samples are likewise only trace-logged.
                m_logger.WriteTrace("Audio MediaID : " + mediaID + ", CodecType : " + codecType +
                    ", TimeStamp : " + timeStamp + ", BitPerSample : " + bitPerSample + ", Bitrate : " + bitrate +
                    ", Channel : " + channel + ", SampleRate : " + sampleRate + ", audioSize : " + audioSize);
            }
        }

        private void OnMeta(uint mediaID, uint streamID, ushort sequence, string recTime, uint utcTime, uint timeStamp, uint metaSize,
                            Byte[] meta)
        {
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace("Meta MediaID : " + mediaID + ", StreamID : " + streamID +
                    ", Sequnce : " + sequence + ", RecTime : " + recTime + ", UtcTime : " + utcTime +
                    ", TimeStamp : " + timeStamp + ", MetaSize : " + metaSize);
            }

            // The count is taken before decoding, so a message that later fails downstream is
            // still counted.
            m_currentStatusInfo.AddMetaCount();

            var representation = Encoding.UTF8.GetString(meta);
            if(m_logger.IsTraceEnabled)
            m_logger.WriteTrace("meta content :\n" + representation);

            // This invoke has no null check, so Init must have supplied OnRawMeta. DateTimeStamp
            // is the local receive time, not the camera's utcTime.
            m_onRawMeta.Invoke(new MetaInfo
            {
                Meta = representation,
                CameraType = this.m_cameraType,
                DateTimeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
            });
        }
        
        private void OnMetaImage(uint mediaID, uint codecType, ushort frameType, uint objectId, string recTime, uint utcTimeMillisec, uint width, uint height, uint imageSize, Byte[] image)
        {
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace("MetaImage MediaID : " + mediaID + ", CodecType : " + codecType + ", " + 
                                         "FrameType : " + frameType + ", ObjectId : " + objectId + ", RecTime : " + recTime + ", " +
                                         "UtcTimeMillisec : " + utcTimeMillisec + ", Width : " + width + ", Height : " + height + " " + 
                                         "ImageSize : " + imageSize);

                string fileExtension = "Unknown Codec Type";
                // Codec 3 matches MJPEG in VideoCodecType, so the trace file name gets a jpg
                // extension. The name is only logged; no file is written.
                if(codecType == 3)
                {
                    fileExtension = "jpg";
                }

                var filePath = $"objectid_{objectId}_{utcTimeMillisec}.{fileExtension}";
                m_logger.WriteTrace(filePath);
            }

            m_currentStatusInfo.AddMetaImageCount();

            // Width and height arrive as uint and are cast to int.
            m_onRawMetaImage?.Invoke(new MetaImageInfo
            {
                Key = new MetaImageKey
                {
                    ObjectId = objectId
                },
                Width = (int)width,
                Height = (int)height,
                DateTimeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                MetaImage = image
            });
        }

        private void UpdateStatus()
        {
            // Copies the running counts into the snapshot, then zeroes them, so each snapshot
            // covers exactly one interval between reads.
            m_lastStatusInfo.Update(
                m_currentStatusInfo.MetaReceiveCount,
                m_currentStatusInfo.MetaImageReceiveCount);
            m_currentStatusInfo.Update(0, 0);
        }
    }
}
