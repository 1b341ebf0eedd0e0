/*
 * Builds the AI metadata modules when the server starts. It queries every camera and keeps those
 * in a snapshot of the plugin configuration's activated list that are both an AI channel and use
 * AI search. For each kept camera it creates a module with a live event sender, adds it to the
 * shared module list under its lock, and opens its RTSP stream when stream info is available. A
 * power-saving state preload runs in the background, and non-AI camera features are refreshed
 * last. Any exception is logged and ends the method, and modules already added stay in the list.
 */
using AICameraCommon;
using PriviTec.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using AICameraServer.LiveEventMonitor;
using AICameraServer.Services;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Queries;
using PriviTec.LiveEventMonitor;
using PriviTec.MetadataModule;
using PriviTec.Models;

namespace AICameraServer
{
    /*
     * This class encapsulates the entire AI Camera plugin entity.
     *
     * It's responsible with:
     *  - plugin settings/configuration
     *  - camera access, and components instantiation
     */
    public partial class PluginModule : Plugin, ILiveEventMonitorModule, IDbOperationStatusProvider
    {
        private async Task InitCameraList()
        {
            try
            {
                var query = Engine.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
                if (query != null)
                {
                    PluginConfig pluginConfigTmp = null;
                    lock (m_lockPluginConfig)
                    {
                        // The configuration is copied under the lock so that later changes to it
                        // do not affect this pass.
                        pluginConfigTmp = new PluginConfig(m_pluginConfig);
                    }

                    // This task is not awaited, so it runs alongside the camera loop, and its
                    // exceptions never reach the catch below.
                    Task.Run(() => PreloadPowerSavingStateFromDb(pluginConfigTmp.lstActivateCamera.Select(c => c.Guid)));

                    query.EntityTypeFilter.Add(EntityType.Camera, Array.Empty<byte>());
                    var reportData = query.Query();
                    // A null anywhere along the result chain gives an empty sequence, so no
                    // modules are built but the final refresh still runs.
                    var rows = reportData?.Data?.Rows?.Cast<DataRow>() ?? Enumerable.Empty<DataRow>();

                    foreach (DataRow row in rows)
                    {
                        // The cell is unboxed straight to a Guid; a non-camera entity would throw
                        // on the cast and stop the whole loop through the outer catch.
                        var cam = (Camera)Engine.GetEntity((Guid)row[0]);

                        if (cam == null)
                        {
                            m_logger.WriteError("cam null");
                            continue;
                        }

                        //카메라 info   
                        CameraInfo cameraInfo = pluginConfigTmp.lstActivateCamera.Find(item => item.Guid == cam.Guid);
                        if (cameraInfo == null)
                        {
                            continue;
                        }

                        //라이브 이벤트 연결 설정
                        ILiveEventSender _liveEventSender = null;
                        // Both flags must be true, for example an AI channel with UseAISearch
                        // false is skipped.
                        if ((cameraInfo.IsAIChannel == false) || (cameraInfo.UseAISearch == false))
                        {
                            continue;
                        }
                        _liveEventSender = m_liveEventMonitorHelperModule.CreateLiveEventSender(cameraInfo.Guid);

                        AICameraMetadataModule AICameraMetadataModule = new AICameraMetadataModule(cameraInfo, RefreshSingleCameraAttributesAsync, _liveEventSender, m_dbLocationManagerSound, null, true)
                        {
                            OscarSdkService = m_oscarService
                        };
                        m_logger.WriteDebug($"[Fisheye] InitCameraList - Camera={cameraInfo.CameraName}, initialDegree={cameraInfo.FisheyeRotateDegree}");

                        // The module is listed before its stream is opened, so it stays in the
                        // list even when no RTSP info is found.
                        lock (m_lockLstAICameraMetadataModule)
                        {
                            lstAICameraMetadataModule.Add(AICameraMetadataModule);
                        }

                        var cameraEntity = Engine.GetEntity(cam.Unit) as VideoUnit;

                        // cameraEntity may be null if the unit cannot be resolved; it is passed
                        // through as is.
                        var rtspInfo = GetRtspInfo(cameraEntity, cameraInfo);
                        if (rtspInfo != null)
                        {
                            m_logger.WriteDebug($"[OpenRtsp] Reason: ServerStart, Camera: {cameraInfo.CameraName}, Url: {rtspInfo.RtspUrl}, UseAISearch: {cameraInfo.UseAISearch}");
                            // Each open is awaited in turn, so cameras connect one after another,
                            // and a throw here skips every remaining camera.
                            await AICameraMetadataModule.OpenRtsp(rtspInfo, cameraInfo.UseAISearch);
                        }

                        m_logger.WriteDebug("Init Cam List - " + cam.Name);
                    }

                    lock (m_lockLstAICameraMetadataModule)
                    {
                        m_logger.WriteDebug($"InitCameraList done - modules={lstAICameraMetadataModule.Count}");
                    }
                    List<string> camNames;
                    // Names are copied under the lock and joined outside it so that the lock is
                    // held only briefly.
                    lock (m_lockLstAICameraMetadataModule)
                    {
                        camNames = lstAICameraMetadataModule.Select(m => m.CameraConfigInfo.CameraName).ToList();
                    }
                    m_logger.WriteDebug($"[InitCameraList] Done - Connected cameras ({camNames.Count}): [{string.Join(", ", camNames)}]");

                    // This runs only when the loop finishes without an exception.
                    await RefreshNonAICameraFeatures(pluginConfigTmp);
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }
    }
}
