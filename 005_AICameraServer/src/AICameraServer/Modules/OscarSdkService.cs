/*
 * Keeps one OscarSdkCore per SDK media id and supervises them. OpenRtsp initialises a core,
 * registers it under its new id, and opens the stream only if the camera-type check passes. The id
 * is returned either way, so a rejected camera stays registered but unopened. A 30-second
 * repeating timer started in the constructor asks each registered core that is not connected to
 * reconnect. Every map access, including the timer handler, goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using NLog;
using PriviTec.Log;

namespace AICameraServer
{
    public class OscarSdkService
    {
        static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps media id to core; read and written only under m_lock.
        /// </summary>
        readonly Dictionary<uint, OscarSdkCore> m_idCoreMap = null;
        object m_lock = null;
        System.Timers.Timer m_timer = null;

        /// <summary>
        /// oscar-sdk 1.2.0 wrapper
        /// </summary>
        public OscarSdkService()
        {
            m_idCoreMap = new Dictionary<uint, OscarSdkCore>();
            m_lock = new object();
            m_timer = new System.Timers.Timer();
            // Sets 30 s between reconnect sweeps; the timer runs from construction onward.
            m_timer.Interval = 30 * 1000;
            m_timer.Elapsed += new ElapsedEventHandler(OnElapsed);
            m_timer.AutoReset = true;
            m_timer.Start();
        }

        /// <summary>
        /// 초기화해서 미디어 ID를 얻어내는 함수
        /// </summary>
        /// <param name="initInfo"></param>
        /// <returns></returns>
        public async Task<uint> OpenRtsp(OscarCoreInitInfo initInfo)
        {
            OscarSdkCore core = new OscarSdkCore();
            uint mediaId = core.Init(initInfo);

            lock (m_lock)
            {
                // Registered before the camera check so the id can be polled or closed even if the
                // stream never opens; an entry with the same id is replaced.
                m_idCoreMap[mediaId] = core;
            }
            // A rejected or failed lookup returns the id without opening; since Connected stays
            // false, the timer will keep calling Reconnect for it.
            if (await core.CheckCameraType() == false)
                return mediaId;

            core.OpenRtsp();
            return mediaId;
        }

        /// <summary>
        /// media id를 이용하여 RTSP 연결을 닫는 함수
        /// </summary>
        /// <param name="mediaId">해제할 미디어 ID</param>
        public void CloseRtsp(uint mediaId)
        {
            lock (m_lock)
            {
                // Unknown ids are logged and ignored.
                if (!m_idCoreMap.ContainsKey(mediaId))
                {
                    m_logger.WriteDebug($"key(${mediaId}) not found!");
                    return;
                }
                // Closes before removing so the SDK media is released for each entry that leaves
                // the map.
                m_idCoreMap[mediaId].CloseRtsp();
                m_idCoreMap.Remove(mediaId);
            }
        }

        public void CloseAllRtsp()
        {
            lock (m_lock)
            {
                foreach (var idCoreMap in m_idCoreMap)
                {
                    idCoreMap.Value.CloseRtsp();
                }
                m_idCoreMap.Clear();
            }
        }

        /// <summary>
        /// 입력된 RTSP URL에 대하여 연결 상태를 확인하는 함수
        /// </summary>
        /// <param name="mediaId">연결을 확인하고자 하는 미디어 ID</param>
        /// <returns>true - 연결상태, false - 연결 해제 혹은 RTSP 주소 정보 누락</returns>
        public bool IsConnected(uint mediaId)
        {
            lock (m_lock)
            {
                // IsConnected_ expects the lock to be held. OnElapsed reaches this while already
                // holding m_lock, and Monitor lets the same thread enter it again.
                return IsConnected_(mediaId);
            }
        }

        public StatusInfo GetStatusInfo(uint mediaId)
        {
            lock (m_lock)
            {
                if (!m_idCoreMap.ContainsKey(mediaId))
                {
                    return null;
                }
                // Each call resets that core's interval counters, so the result covers only the
                // time since the previous call for the same id.
                return m_idCoreMap[mediaId].StatusInfo;
            }
        }
        
        private bool IsConnected_(uint mediaId)
        {
            if (!m_idCoreMap.ContainsKey(mediaId))
            {
                return false;
            }

            return m_idCoreMap[mediaId].Connected;
        }

        private void OnElapsed(object sender, ElapsedEventArgs e)
        {
            lock (m_lock)
            {
                // Elapsed can still be raised after the timer is disabled, so the handler checks
                // Enabled itself.
                if (!m_timer.Enabled)
                {
                    return;
                }

                foreach (var idCore in m_idCoreMap)
                {
                    if (!IsConnected(idCore.Key))
                    {
                        // Reconnect hands its work to a background task, so the lock is not held
                        // during the camera check or reopen.
                        idCore.Value.Reconnect();
                    }
                }
            }
        }
    }
}
