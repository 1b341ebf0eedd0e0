/*
 * Keeps one OscarSdkCore per media id returned by its Init, and opens, closes and reconnects RTSP
 * streams through those cores. OpenRtsp puts the core in the map before the asynchronous
 * camera-type check, so the 30-second timer can retry it while that check is pending or after it
 * failed. A core leaves the map when the camera answered but may not connect, when a caller closes
 * it, or when the core reports removal through the OnRemoveFromRetryMap callback. Every read and
 * write of the map happens under m_lock, and IsConnected_ expects its caller to hold that lock.
 */
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;

namespace PriviTec.MetadataModule
{
    public class OscarSdkService
    {
        static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        // key: AddRtsp sdk의 반환 값, 이후 AI SDK 사용할 때는 해당 값을 기준으로 처리한다.
        private readonly Dictionary<uint, OscarSdkCore> m_idCoreMap;
        /// <summary>
        /// Guards m_idCoreMap. Monitor locks are reentrant, and OnElapsed relies on that when it
        /// calls the public IsConnected while already holding this lock.
        /// </summary>
        private object m_lock;
        private System.Timers.Timer m_timer;

        public OscarSdkService()
        {
            m_idCoreMap = new Dictionary<uint, OscarSdkCore>();
            m_lock = new object();

            // timer for reconnect
            m_timer = new System.Timers.Timer();
            // 30000 ms, so a disconnected stream gets at most one reconnect attempt every 30
            // seconds.
            m_timer.Interval = 30000;
            m_timer.Elapsed += OnElapsed;
            m_timer.AutoReset = true; // repeating elapsed event
            m_timer.Start();
        }

        public async Task<uint> OpenRtsp(OscarCoreInitInfo initInfo, bool useAISearch)
        {
            if (initInfo == null) { throw new ArgumentNullException(nameof(initInfo)); }

            OscarSdkCore core = new OscarSdkCore();

            // The callback is set before Init so the core has it from the start. It closes and
            // removes the core under m_lock, and does nothing if the id is already gone, for
            // example after CloseRtsp or CloseAllRtsp.
            initInfo.OnRemoveFromRetryMap = (uint mediaIdToRemove) =>
            {
                lock (m_lock)
                {
                    if (m_idCoreMap.TryGetValue(mediaIdToRemove, out OscarSdkCore existingCore))
                    {
                        existingCore.CloseRtsp();
                        m_idCoreMap.Remove(mediaIdToRemove);
                        m_logger.WriteDebug($"[RTSP] Removed from retry map and released resources - mediaId: {mediaIdToRemove}");
                    }
                }
            };

            // Init returns the media id used as the map key. Storing below with the indexer
            // overwrites any entry already held under that id.
            uint mediaId = core.Init(initInfo, useAISearch);

            m_logger.WriteDebug($"[RTSP] OpenRtsp - Url: {initInfo.RtspInfo?.RtspUrl}, UseAISearch: {useAISearch}");

            lock (m_lock)
            {
                // The core is registered before the await, so the reconnect timer already sees it
                // if the camera-type check never succeeds.
                m_idCoreMap[mediaId] = core;
            }

            // The await runs without m_lock, so CloseRtsp, CloseAllRtsp or the removal callback
            // may drop this entry meanwhile.
            var result = await core.CheckCameraType(useAISearch);

            if (!result.okToConnect)
            {
                // Success false means the camera query itself failed, so the entry stays for
                // OnElapsed to reconnect. Success true with okToConnect false means the camera
                // answered but is not usable, so the core is closed and dropped.
                if (!result.cameraType.Success)
                {
                    // CGI failed (camera not ready) — keep in retry map, reconnect timer will retry
                    m_logger.WriteDebug($"[RTSP] OpenRtsp skipped - CGI failed, will retry via reconnect timer - Url: {initInfo.RtspInfo?.RtspUrl}");
                }
                else
                {
                    // remove from the map
                    m_logger.WriteDebug($"[RTSP] OpenRtsp skipped - not an AI camera, removing from retry map - Url: {initInfo.RtspInfo?.RtspUrl}");
                    lock (m_lock)
                    {
                        core.CloseRtsp();
                        m_idCoreMap.Remove(mediaId);
                    }
                }

                return mediaId;
            }

            lock (m_lock)
            {
                // Re-checks after the await. If the entry was removed, or replaced by another core
                // under the same id, the stream is not opened, but the id is still returned.
                if (!m_idCoreMap.TryGetValue(mediaId, out OscarSdkCore currentCore) || currentCore != core) { return mediaId; }

                core.OpenRtsp();
            }

            return mediaId;
        }

        /// <summary>
        /// An unknown id only logs and returns. A known one is closed before it is removed, both
        /// under the lock.
        /// </summary>
        public void CloseRtsp(uint mediaId)
        {
            lock (m_lock)
            {
                if (!m_idCoreMap.ContainsKey(mediaId))
                {
                    m_logger.WriteDebug($"key(${mediaId}) not found!");
                    return;
                }

                m_idCoreMap[mediaId].CloseRtsp();
                m_idCoreMap.Remove(mediaId);
            }
        }

        public void CloseAllRtsp()
        {
            lock (m_lock)
            {
                foreach (var pair in m_idCoreMap)
                {
                    pair.Value.CloseRtsp();
                }

                m_idCoreMap.Clear();
            }
        }

        public bool IsConnected(uint mediaId)
        {
            lock (m_lock)
            {
                return IsConnected_(mediaId);
            }
        }

        /// <summary>
        /// Returns null for an unknown id. Otherwise it returns the core's StatusInfo as read under
        /// the lock.
        /// </summary>
        public StatusInfo GetStatusInfo(uint mediaId)
        {
            lock (m_lock)
            {
                if (!m_idCoreMap.ContainsKey(mediaId)) { return null; }

                return m_idCoreMap[mediaId].StatusInfo;
            }
        }

        /// <summary>
        /// Takes no lock, so callers must already hold m_lock. An id not in the map counts as not
        /// connected.
        /// </summary>
        private bool IsConnected_(uint mediaId)
        {
            if (!m_idCoreMap.ContainsKey(mediaId)) { return false; }

            return m_idCoreMap[mediaId].Connected;
        }


        private void OnElapsed(object sender, ElapsedEventArgs e)
        {
            lock (m_lock)
            {
                # region logic
                // System.Timers.Timer can still raise Elapsed after Stop, so a pass is skipped
                // once the timer is disabled.
                if (!m_timer.Enabled) { return; }

                foreach (var pair in m_idCoreMap)
                {
                    if (IsConnected(pair.Key)) { continue; }

                    m_logger.WriteDebug($"[RTSP] Timer triggered reconnect - Url: {pair.Value.RtspInfo?.RtspUrl}");
                    // Reconnect runs while m_lock is held, so OpenRtsp, CloseRtsp and the status
                    // calls wait until every disconnected core has been handled.
                    pair.Value.Reconnect();
                }

                # endregion logic
            }
        }
    }
}
