/*
 * Runs as a Genetec SDK plugin role that keeps one AICameraMetadataModule per configured camera,
 * opens an RTSP stream for each one, and stores its own vehicle settings in its role's
 * SpecificConfiguration. The camera list does not come from this role: it is merged from every
 * AI-camera plugin role and held in m_pluginConfig. OnPluginLoaded must run before OnPluginStart,
 * because it creates the logger, broadcast manager, helper module and query manager, loads both
 * configs and subscribes to entity changes. OnPluginStart then builds the modules and starts a
 * polling thread. Entity changes reload the config and set bModifiedPluginSetting, and the thread
 * answers that flag by rebuilding the module list. Two lock objects guard the shared config fields
 * and the module list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AICameraCommon;
using AICameraCommon.Models;
using AICameraServer.AudioClip;
using AICameraServer.LiveEventMonitor;
using AICameraServer.Modules;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.LiveEventMonitor;
using PriviTec.MetadataModule;
using PriviTec.Models;
using PriviTec.Utils;
using NLog;
using SDKHelper;
using Role = Genetec.Sdk.Entities.Role;
using Language = PriviTec.Localization.Language;

namespace AICameraServer;

/// <summary>
/// Binds this plugin class to HVVehicleManagementPluginDescriptor, which the SDK reads to describe
/// the role.
/// </summary>
[PluginProperty(typeof(HVVehicleManagementPluginDescriptor))]
public class PluginModuleVehicle : Plugin
{
    #region Private Members
    /// <summary>
    /// Guards m_pluginConfig and m_pluginVehicleConfig. LoadPluginConfiguration replaces both
    /// inside it, and SavePluginConfiguration does its version check and replacement inside it, so
    /// a reader holding the lock never sees one config updated and the other not.
    /// </summary>
    private readonly object m_lockPluginConfig = new();//동기 이슈 해결을 위해
    /// <summary>
    /// Guards lstAICameraMetadataModule. Loops that remove items iterate over a ToArray copy, so
    /// Remove inside the loop does not break the enumeration.
    /// </summary>
    private readonly object m_lockLstAICameraMetadataModule = new();//동기 이슈 해결을 위해
    /// <summary>
    /// Loop condition for RunUpdate. Dispose sets it to true and RunWorkerThreads clears it before
    /// starting the thread.
    /// </summary>
    private bool _stop = false;
    /// <summary>
    /// Modules are matched to cameras by CameraConfigInfo.Guid. Every removal path disposes the
    /// module and removes its live event sender together.
    /// </summary>
    private List<AICameraMetadataModule> lstAICameraMetadataModule = [];
    /// <summary>
    /// Handed to QueryManager for report queries and disposed in Dispose.
    /// </summary>
    private readonly ObmeLia.Persistence.Modules.DbManager m_pluginDbManager =
        new(Modules.DBLocationManager.Instance, Migration.DatabaseVersion.Instance);

    /// <summary>
    /// License plate store at the default path, used only through QueryManager.
    /// </summary>
    private readonly ObmeLia.Persistence.Modules.LicensePlateDbManager m_licensePlateDbManager =
        new(LicensePlateDBSettingsModel.GetDefaultDBPath());

    /// <summary>
    /// Created in RegisterDependencies; OnQueryReceived forwards every report query to it.
    /// </summary>
    private QueryManager m_queryManager;

    /// <summary>
    /// Static and null until OnPluginLoaded assigns it, so every member that logs depends on
    /// OnPluginLoaded having run first.
    /// </summary>
    private static Logger m_logger;
    /// <summary>
    /// Merged camera list taken from all AI-camera plugin roles, not from this role's own
    /// SpecificConfiguration.
    /// </summary>
    private PluginConfig m_pluginConfig;
    /// <summary>
    /// One shared instance, passed to every AICameraMetadataModule that is created.
    /// </summary>
    private readonly DBLocationManagerSound m_dbLocationManagerSound = new DBLocationManagerSound();
    /// <summary>
    /// This role's own settings, deserialized from its SpecificConfiguration. Its InternalVersion
    /// is the value that save requests are checked against.
    /// </summary>
    private PluginVehicleConfig m_pluginVehicleConfig;

    /// <summary>
    /// Constructed in RegisterDependencies; Initialize is called only at the end of OnPluginStart,
    /// after the camera modules exist.
    /// </summary>
    private BroadcastManager m_broadcastManager; //객체 생성은 생성자에서 하며, 초기화는 초기화 메소드에서 진행한다.

    /// <summary>
    /// Public so that other code can also request a rebuild. RunUpdate clears it before calling
    /// UpdateCameraList, so a change that arrives during a rebuild sets it again and causes one
    /// more pass.
    /// </summary>
    public bool bModifiedPluginSetting = false; //Plugin setting 변경 여부(변경시 카메라 리스트 업데이트 시작)

    /// <summary>
    /// One instance shared by all modules through their OscarSdkService property; Dispose closes
    /// every RTSP stream through it.
    /// </summary>
    private PriviTec.MetadataModule.OscarSdkService m_oscarService;

    /// <summary>
    /// Holds the polling thread started by RunThreadUpdate.
    /// </summary>
    private Thread _threadUpdate;


    /// <summary>
    /// Creates and removes the LiveEventSender for each camera Guid. The same instance is given to
    /// QueryManager, so both sides see the same senders.
    /// </summary>
    private HelperModule m_liveEventMonitorHelperModule;

    /// <summary>
    /// Win32 INI reader binding: it returns the number of characters written into retVal, or the
    /// given default when the key is missing.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
    private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

    #endregion

    #region Lifetime Management

    /// <inheritdoc />
    public PluginModuleVehicle()
    {
        // Lets dependency DLLs that sit next to this plugin assembly resolve at runtime; Dispose
        // unsubscribes the handler.
        AppDomain.CurrentDomain.AssemblyResolve += OnCurrentDomainAssemblyResolve;
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Streams are closed before _stop is set, so the polling loop may still see _stop false
        // for up to one 500 ms sleep after this.
        m_oscarService.CloseAllRtsp();

        _stop = true;

        // Reads the group items from m_pluginVehicleConfig, so it runs before anything else is
        // released.
        RemoveAnalyticsEvent();

        Engine.EntitiesInvalidated -= EngineOnEntitiesInvalidated;

        AppDomain.CurrentDomain.AssemblyResolve -= OnCurrentDomainAssemblyResolve;

        //Plugin DB Dispose
        m_pluginDbManager?.Dispose();

        // Ensure any buffered log messages are written
        LogManager.Flush();
    }

    /// <summary>
    /// Called when the plugin is started.
    /// </summary>
    protected override async void OnPluginStart()
    {
        // Inform the Config Tool the entity initialized properly
        ModifyPluginState(new PluginStateEntry("RoleLoaded", "Vehicle Plugin is up and running"));

        // Must come before InitCameraList, because every module created there receives
        // m_oscarService.
        InitOscarSDKService();             

        // Awaited before RunWorkerThreads, so the startup build and the first UpdateCameraList
        // never overlap. A change flagged during startup is picked up once the thread starts.
        await InitCameraList();

        RunWorkerThreads();
        
        // Broadcasting Initialization
        m_broadcastManager.Initialize();
    }

    /// <summary>
    /// Replaces the field on every call; it is called only once, from OnPluginStart.
    /// </summary>
    private void InitOscarSDKService()
    {
        m_oscarService = new PriviTec.MetadataModule.OscarSdkService();
    }

    /// <summary>
    /// Needs m_broadcastManager to exist already, which is why RegisterDependencies calls it right
    /// after creating that manager.
    /// </summary>
    private void CreateLiveEventSenderManager()
    {
        // for LiveEventSender
        m_liveEventMonitorHelperModule = new HelperModule(Engine, m_broadcastManager);                
    }

    /// <summary>
    /// Startup build: it queries every camera entity and creates a module for each camera listed in
    /// the merged config, then opens its RTSP stream one camera at a time. Unlike UpdateCameraList,
    /// it creates a module even when UseAISearch is false; such a module simply gets no live event
    /// sender. An exception is logged, and modules added before it stay in the list.
    /// </summary>
    private async Task InitCameraList()
    {
        try
        {
            // If the report query is not an EntityConfigurationQuery, no modules are built and
            // only the summary line is logged.
            if (Engine.ReportManager.CreateReportQuery(ReportType.ConfigurationEntityV2) is EntityConfigurationQuery
                entityConfigQuery)
            {
                PluginConfig pluginConfigTmp;
                //동기 이슈 해결을 위해takeNew 사용
                lock (m_lockPluginConfig)
                {
                    // Builds a separate PluginConfig under the lock, so the camera lookups below
                    // are not affected if LoadPluginConfiguration swaps m_pluginConfig meanwhile.
                    pluginConfigTmp = new PluginConfig(m_pluginConfig);
                }

                entityConfigQuery.EntityTypeFilter.Add(EntityType.Camera);
                // Synchronous query restricted to camera entities by the filter added above.
                var queryCompletedEventArgs = entityConfigQuery.Query();

                // A null result, null Data or null Rows all become an empty array, so the loop
                // simply does nothing.
                var rows = (queryCompletedEventArgs?.Data?.Rows?.Cast<DataRow>() ?? Enumerable.Empty<DataRow>()).ToArray();

                foreach (var dataRow in rows)
                {
                    // Column 0 of each row is read as the entity Guid.
                    var cam = (Camera)Engine.GetEntity((Guid)dataRow[0]);

                    if (cam == null)
                    {
                        m_logger.WriteError("cam null");
                        continue;
                    }

                    //카메라 정보
                    CameraInfo camInfo = pluginConfigTmp.lstActivateCamera.Find(s => s.Guid == cam.Guid);

                    // Cameras that no AI-camera role lists are skipped.
                    if (camInfo == null)
                    {
                        continue;
                    }

                    //LiveEventSender 생성
                    LiveEventSender<Guid> liveEventSenderTmp = null;
                    // Only cameras with AI search get a live event sender; the others pass null to
                    // the module.
                    if (camInfo.UseAISearch)
                    {
                        liveEventSenderTmp = m_liveEventMonitorHelperModule.CreateLiveEventSender(camInfo.Guid);
                    }

                    LicensePlateAnalyticsEventSender
                        analyticsEventSender =
                            new LicensePlateAnalyticsEventSender(camInfo.CameraName, Engine, m_broadcastManager);

                    // 캡처 스냅샷 - race condition 방지 (GetCameraInfos 이후 설정이 변경되어도 안전)
                    var capturedCamInfo = camInfo;

                    // The callback ignores its argument and reloads the config on every call. It
                    // then looks up the camera by the captured Guid and reports IsAICamera from
                    // IsAIChannel. Success is false once no role lists the camera any more, and in
                    // that case the type is reported as No.
                    AICameraMetadataModule aiModule = new AICameraMetadataModule(camInfo,
                        _ =>
                        {
                            // Re-reads every role and replaces both config fields each time a
                            // module asks for its camera type.
                            LoadPluginConfiguration();
                            CameraInfo currentCamInfo;
                            lock (m_lockPluginConfig)
                            {
                                currentCamInfo = m_pluginConfig?.lstActivateCamera?.Find(c => c.Guid == capturedCamInfo.Guid);
                            }
                            bool isAIChannel = currentCamInfo?.IsAIChannel ?? false;
                            return Task.FromResult(new CameraTypeGetResult
                            {
                                Success = currentCamInfo != null,
                                CameraType = new CameraType{IsAICamera = isAIChannel ? AiCameraType.Yes : AiCameraType.No} 
                            });
                        },
                        liveEventSenderTmp,
                        m_dbLocationManagerSound,
                        analyticsEventSender,
                        false) // VehiclePlugin은 라이선스 체크 없이 항상 활성화
                    { OscarSdkService = m_oscarService };

                    // Added before the stream is opened, so the module stays listed even when
                    // GetRtspInfo returns null and no stream opens.
                    lock (m_lockLstAICameraMetadataModule)
                    {
                        lstAICameraMetadataModule.Add(aiModule);
                    }

                    // OpenRtsp
                    var videoUnit = Engine.GetEntity(cam.Unit) as VideoUnit;
                    // Null when the unit is missing, has no IP address, or the channel cannot be
                    // read from the camera Guid.
                    var rtspInfo  = GetRtspInfo(videoUnit, camInfo); //rtsp 정보 취득
                    if (rtspInfo != null)
                    {
                        m_logger.WriteDebug($"[RTSP] OpenRtsp - Reason: ServerStart, Camera: {camInfo.CameraName}, Url: {rtspInfo.RtspUrl}");
                        // Awaited per camera, so cameras open one after another in row order.
                        await aiModule.OpenRtsp(rtspInfo, camInfo.UseAISearch);
                    }

                    m_logger.WriteDebug($"Init Cam List - {cam.Name}");
                }
            }

            // 연결된 카메라 목록 출력
            List<string> connectedCameraNames;
            lock (m_lockLstAICameraMetadataModule)
            {
                // Names are copied under the lock so the log line is built outside it.
                connectedCameraNames = lstAICameraMetadataModule.Select(m => m.CameraConfigInfo.CameraName).ToList();
            }
            m_logger.WriteDebug($"InitCameraList done - Connected cameras ({connectedCameraNames.Count}): [{string.Join(", ", connectedCameraNames)}]");
        }
        catch (Exception ex)
        {
            m_logger.WriteError($"Exception {ex}");
        }
    }

    /// <summary>
    /// Rebuild pass run from RunUpdate. It first drops modules whose camera entity is gone. Then,
    /// for each camera: without AI search any existing module is removed; with AI search a module
    /// is kept when IsRtspReconnectNeeded says no, and otherwise it is replaced by a new one. If
    /// the query returns no Data, it returns early without the summary log.
    /// </summary>
    private async Task UpdateCameraList()
    {
        m_logger.WriteDebug("UpdateCameraList start");

        try
        {
            //먼저 카메라 모듈에 camera 인스턴스가 없는 경우를 먼저 제거한다.
            DeleteMetadataModule();

            if (Engine.ReportManager.CreateReportQuery(ReportType.ConfigurationEntityV2) is EntityConfigurationQuery
                entityConfigQuery)
            {
                PluginConfig pluginConfigTmp;
                //동기 이슈 해결을 위해takeNew 사용
                lock (m_lockPluginConfig)
                {
                    pluginConfigTmp = new PluginConfig(m_pluginConfig);
                }

                entityConfigQuery.EntityTypeFilter.Add(EntityType.Camera);

                var queryCompletedEventArgs = entityConfigQuery.Query();

                // Stops before touching any camera; the modules removed by DeleteMetadataModule
                // stay removed.
                if (queryCompletedEventArgs?.Data == null)
                {
                    m_logger.WriteError("The result of a entity configuration query failed");
                    return;
                }

                foreach (DataRow dataRow in queryCompletedEventArgs.Data.Rows)
                {
                    // Column 0 of each row is read as the entity Guid, as in InitCameraList.
                    var cam = (Camera)Engine.GetEntity((Guid)dataRow[0]);

                    if (cam == null)
                    {
                        m_logger.WriteError("cam null");
                        continue;
                    }
                    
                    //카메라 정보
                    CameraInfo camInfo = pluginConfigTmp.lstActivateCamera.Find(s => s.Guid == cam.Guid);

                    // True when the camera is unlisted (camInfo is null) or UseAISearch is false.
                    // A module InitCameraList built for a non-AI-search camera is therefore
                    // removed on the first rebuild.
                    if (camInfo is not { UseAISearch: true })
                    {
                        //AISearch사용하지 않는다면, AICameraMetadataModule가 있다면 해제
                        lock (m_lockLstAICameraMetadataModule)
                        {
                            // Iterates a copy so Remove inside the loop is allowed.
                            foreach (var item in lstAICameraMetadataModule.ToArray())
                            {
                                if (item.CameraConfigInfo.Guid == cam.Guid)
                                {
                                    item.Dispose();
                                    lstAICameraMetadataModule.Remove(item);
                                    m_liveEventMonitorHelperModule.RemoveLiveEventSender(item.CameraConfigInfo.Guid);
                                    m_logger.WriteDebug($"[RTSP] Camera removed from module list - {cam.Name}");

                                    // next dataRow
                                    break;
                                }
                            }

                            // Continues the outer row loop and releases the lock, whether or not a
                            // module was found.
                            continue;
                        }
                    }

                    //해당 카메라가 카메라 모듈이 있는지?
                    bool bSkipCam = false;

                    // From here on camInfo is non-null and UseAISearch is true.
                    lock (m_lockLstAICameraMetadataModule)
                    {
                        foreach (var item in lstAICameraMetadataModule.ToArray())
                        {
                            if (item.CameraConfigInfo.Guid == cam.Guid)
                            {
                                // RTSP 재연결이 필요한 설정 변경인지 확인
                                if (!IsRtspReconnectNeeded(item.CameraConfigInfo, camInfo))
                                {
                                    // 재연결 불필요 → 기존 모듈 유지, UpdateMetadataBasedOnSettingChanged에서 처리
                                    bSkipCam = true;
                                    // Keeps the module; settings that do not affect RTSP are not
                                    // pushed to it here.
                                    break;
                                }

                                // RTSP 재연결 필요 → 기존 모듈 Dispose 후 재생성
                                item.Dispose();
                                lstAICameraMetadataModule.Remove(item);
                                m_liveEventMonitorHelperModule.RemoveLiveEventSender(item.CameraConfigInfo.Guid);
                            }
                        }
                    }

                    // Reached when no module existed for the camera or the old one was just
                    // removed.
                    if (!bSkipCam)
                    {
                        //LiveEventSender 생성
                        LiveEventSender<Guid> liveEventSenderTmp = null;
                        // Always true here because of the check above, so every rebuilt module
                        // gets a live event sender.
                        if (camInfo.UseAISearch)
                        {
                            liveEventSenderTmp = m_liveEventMonitorHelperModule.CreateLiveEventSender(camInfo.Guid);
                        }

                        LicensePlateAnalyticsEventSender
                            analyticsEventSender =
                                new LicensePlateAnalyticsEventSender(cam.Name, Engine, m_broadcastManager);

                        // 캡처 스냅샷 - race condition 방지 (GetCameraInfos 이후 설정이 변경되어도 안전)
                        var capturedCamInfo = camInfo;

                        // Same camera-type callback as in InitCameraList: a fresh config load and
                        // lookup by the captured Guid on every call.
                        AICameraMetadataModule aiModule = new AICameraMetadataModule(camInfo,
                            _ =>
                            {
                                LoadPluginConfiguration();
                                CameraInfo currentCamInfo;
                                lock (m_lockPluginConfig)
                                {
                                    currentCamInfo = m_pluginConfig?.lstActivateCamera?.Find(c => c.Guid == capturedCamInfo.Guid);
                                }
                                bool isAIChannel = currentCamInfo?.IsAIChannel ?? false;
                                return Task.FromResult(new CameraTypeGetResult
                                {
                                    Success = currentCamInfo != null,
                                    CameraType = new CameraType{IsAICamera = isAIChannel ? AiCameraType.Yes : AiCameraType.No}
                                });
                            },
                            liveEventSenderTmp,
                            m_dbLocationManagerSound,
                            analyticsEventSender,
                            false) // VehiclePlugin은 라이선스 체크 없이 항상 활성화
                        { OscarSdkService = m_oscarService };

                        // Listed before the stream opens, as in InitCameraList.
                        lock (m_lockLstAICameraMetadataModule)
                        {
                            lstAICameraMetadataModule.Add(aiModule);
                        }

                        // OpenRtsp
                        var videoUnit = Engine.GetEntity(cam.Unit) as VideoUnit;
                        var rtspInfo  = GetRtspInfo(videoUnit, camInfo); //rtsp 정보 취득
                        if (rtspInfo != null)
                        {
                            m_logger.WriteDebug($"[RTSP] OpenRtsp - Reason: ConfigChanged, Camera: {camInfo.CameraName}, Url: {rtspInfo.RtspUrl}");
                            // Modules are opened one at a time, and the list lock is not held
                            // during the await.
                            await aiModule.OpenRtsp(rtspInfo, camInfo.UseAISearch);
                        }

                        m_logger.WriteDebug($"Add Cam List - {cam.Name}");
                    }
                }
            }

            // 연결된 카메라 목록 출력
            List<string> activeCameraNames;
            lock (m_lockLstAICameraMetadataModule)
            {
                // Names are copied under the lock so the log line is built outside it.
                activeCameraNames = lstAICameraMetadataModule.Select(m => m.CameraConfigInfo.CameraName).ToList();
            }
            m_logger.WriteDebug($"UpdateCameraList done - Active cameras ({activeCameraNames.Count}): [{string.Join(", ", activeCameraNames)}]");
        }
        catch (Exception ex)
        {
            m_logger.WriteError($"Exception {ex}");
        }
    }

    /// <summary>
    /// DeleteMetadataModule(카메라가 없어졌을 경우 카메라 모듈 정리)
    /// </summary>
    public void DeleteMetadataModule()
    {
        // A module counts as orphaned when Engine.GetEntity returns null for its camera Guid. Its
        // live event sender is removed with it, so no sender is left behind for a deleted camera.
        lock (m_lockLstAICameraMetadataModule)
        {
            // Iterates a copy so the list can shrink during the loop.
            foreach (var camera in lstAICameraMetadataModule.ToArray())
            {
                var camEntity = Engine.GetEntity(camera.CameraConfigInfo.Guid);
                if (camEntity == null)
                {
                    //AICameraMetadataModule Dispose
                    camera.Dispose();
                    lstAICameraMetadataModule.Remove(camera);
                    //LiveEventSender도 Disaposed
                    m_liveEventMonitorHelperModule.RemoveLiveEventSender(camera.CameraConfigInfo.Guid);

                    m_logger.WriteDebug($"Delete Cam List - Deleted Camera");
                }
            }
        }
    }

    /// <summary>
    /// Each call starts one more polling thread; OnPluginStart calls it once.
    /// </summary>
    public void RunWorkerThreads()
    {
        _stop = false;

        RunThreadUpdate();
    }

    /// <summary>
    /// Forwards every report query to QueryManager and awaits the result.
    /// </summary>
    protected override async void OnQueryReceived(ReportQueryReceivedEventArgs args)
    {
        await m_queryManager.OnQueryReceived(args);
    }

    /// <summary>
    /// RTSP 재연결이 필요한 설정 변경인지 확인한다.
    /// </summary>
    /// <param name="existing">기존 카메라 설정</param>
    /// <param name="updated">변경된 카메라 설정</param>
    /// <returns>true: RTSP 재연결 필요, false: 불필요</returns>
    private bool IsRtspReconnectNeeded(PriviTec.Models.CameraInfo existing, PriviTec.Models.CameraInfo updated)
    {
        // Checks five fields in order and logs only the first that differs. Example: if only
        // RtspPort changes from 554 to 8554, it returns true and the module is rebuilt. A change
        // to CameraName alone returns false and the module is kept. Credentials are compared in
        // their stored form and are never written to the log.
        if (existing.IsAIChannel != updated.IsAIChannel)
        {
            m_logger.WriteDebug($"[RTSP] ReconnectNeeded - IsAIChannel changed: {existing.IsAIChannel} → {updated.IsAIChannel}, Camera: {existing.CameraName}");
            return true;
        }

        if (existing.UseAISearch != updated.UseAISearch)
        {
            m_logger.WriteDebug($"[RTSP] ReconnectNeeded - UseAISearch changed: {existing.UseAISearch} → {updated.UseAISearch}, Camera: {existing.CameraName}");
            return true;
        }

        if (existing.RtspPort != updated.RtspPort)
        {
            m_logger.WriteDebug($"[RTSP] ReconnectNeeded - RtspPort changed: {existing.RtspPort} → {updated.RtspPort}, Camera: {existing.CameraName}");
            return true;
        }

        if (existing.UserId != updated.UserId)
        {
            m_logger.WriteDebug($"[RTSP] ReconnectNeeded - UserId changed, Camera: {existing.CameraName}");
            return true;
        }

        if (existing.Password != updated.Password)
        {
            m_logger.WriteDebug($"[RTSP] ReconnectNeeded - Password changed, Camera: {existing.CameraName}");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when the unit or its IP address is missing, when the camera Guid string is
    /// shorter than 8 characters, or when TryGetChannel fails. Otherwise the URL is built from the
    /// unit IP, the camera RtspPort and the channel.
    /// </summary>
    private RtspInfo? GetRtspInfo(VideoUnit videoUnit, CameraInfo camInfo)
    {
        if (videoUnit == null || string.IsNullOrWhiteSpace(videoUnit.IPAddress))
        {
            m_logger.WriteDebug("Failed to make rtsp info");
            return null;
        }

        if (camInfo.Guid.ToString().Length < 8)
        {
            m_logger.WriteDebug("Abnormal camera Guid");
            return null;
        }

        if (!camInfo.Guid.TryGetChannel(out var channel))
        {
            m_logger.WriteDebug("Failed to parse channel");
            return null;
        }

        var rtspUrl = string.Format("rtsp://{0}:{1}/{2}/profile2/media.smp", 
            videoUnit.IPAddress, 
            camInfo.RtspPort, 
            channel);

        // UserId and Password are stored in the config as given to StrongPW.DecryptPassword and
        // are passed through it here. Both ReID modes are fixed for every camera.
        return new RtspInfo()
        {
            RtspUrl = rtspUrl,
            Id = StrongPW.DecryptPassword(camInfo.UserId),
            Password = StrongPW.DecryptPassword(camInfo.Password),
            Title = videoUnit.Name,
            ReIDPersonMode = REIDPersonMode.On,
            ReIDFaceMode = REIDFaceMode.Consented_On
        };
    }
    #endregion

    #region AssemblyResolve

    private Assembly OnCurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
    {
        try
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            if (thisAssembly == null)
            {
                return null;
            }

            string thisLocation = thisAssembly.Location;
            if (thisLocation == null)
            {
                return null;
            }

            string folderPath = Path.GetDirectoryName(thisLocation);
            // A name with no comma is used whole.
            int indexOfCommaInAssemblyName = args.Name.Contains(",")
                ? args.Name.IndexOf(",", StringComparison.Ordinal)
                : args.Name.Length;
            if (folderPath != null)
            {
                string assemblyPath = Path.Combine(folderPath, args.Name.Substring(0, indexOfCommaInAssemblyName) + ".dll");
                if (File.Exists(assemblyPath))
                {
                    return Assembly.LoadFrom(assemblyPath);
                }
            }
        }
        catch
        {
            return null;
        }

        return null;
    }
    

    #endregion

    #region Plugin Module

    /// <inheritdoc />
    protected override void OnPluginLoaded()
    {
        // Inform the Config Tool the entity is loading
        ModifyPluginState(new PluginStateEntry("RoleLoaded", "Plugin is starting") { IsWarning = true });

        // Logging must be configured before the logger is fetched and before anything below writes
        // to it.
        LogConfiguration.Load("VehicleManagementServer");
        m_logger = LogManager.GetCurrentClassLogger();

        m_logger.WriteInfo("Logger started on Server");

        // Creates the broadcast manager, helper module and query manager, which the request
        // handler and OnPluginStart rely on.
        RegisterDependencies();

        // Register to events
        AddRequestHandler<RequestSaveVehiclePluginConfiguration, ResponseSavePluginConfiguration>(
            OnGetRequestSavePluginConfigurationReceived);

        // Runs after the handler is registered. A save request arriving before this point finds
        // m_pluginVehicleConfig null and is refused.
        LoadPluginConfiguration();

        //Init Language, Apply language is done by SDK
        Language.GetInstance().InitLanguage();
        // Sets the UI language from the SDK's current culture.
        Language.GetInstance().SetLanguage(Genetec.Sdk.Language.CurrentCulture);

        //EntityUpdate시에 EngineOnEntitiesInvalidated에서 내부 처리(Entiry Settings 갱신, Custom event 갱신을 위해)
        Engine.EntitiesInvalidated += EngineOnEntitiesInvalidated;
    }

    /// <summary>
    /// Order matters: the helper module takes m_broadcastManager, and QueryManager takes both of
    /// them.
    /// </summary>
    private void RegisterDependencies()
    {
        m_broadcastManager = new BroadcastManager(Engine, PluginGuid);
        CreateLiveEventSenderManager();
        m_queryManager = new QueryManager(Engine, PluginGuid, m_pluginDbManager, m_licensePlateDbManager, m_broadcastManager, m_liveEventMonitorHelperModule);
    }

    /// <summary>
    /// Answers a save request from a client. If this role's entity cannot be found, it replies with
    /// Success false and Error true. Otherwise Error is false and Success reports whether the
    /// version check in SavePluginConfiguration passed.
    /// </summary>
    private ResponseSavePluginConfiguration OnGetRequestSavePluginConfigurationReceived(
        RequestSaveVehiclePluginConfiguration request)
    {
        m_logger.WriteDebug($"Id: {request.Id} Enter");

        var entity = Engine.GetEntity(PluginGuid) as Role;
        if (entity == null)
        {
            m_logger.WriteDebug($"Id: {request.Id} role null");
            return new ResponseSavePluginConfiguration() { Success = false, Error = true };
        }
        
        m_logger.WriteDebug($"Id: {request.Id} Before save");

        // Passes the version the client edited, so a concurrent reload turns this save into a
        // refusal.
        var bTmp = SavePluginConfiguration(entity, request.PluginConfigNew, request.CurrentVersion);
        
        m_logger.WriteDebug($"Id: {request.Id} After save");

        var getPluginConfig = new ResponseSavePluginConfiguration()
        {
            Id = request.Id,
            Success = bTmp,
            Error = false
        };

        return getPluginConfig;
    }

    /// <summary>
    /// Rebuilds both config fields. The camera list merges lstActivateCamera from every plugin role
    /// whose SubType is AICameraPluginGuid and that has a configuration, keeping the first camera
    /// per Guid. Example: role A lists X and Y, role B lists Y and Z, so the result is X, Y from A,
    /// and Z. A role that fails to deserialize is logged and skipped. With no such role, the
    /// default config is used.
    /// </summary>
    private void LoadPluginConfiguration()
    {
        var entities = Engine.GetEntities(EntityType.Role);
        if (entities == null)
        {
            // Leaves both fields unchanged when no role list is returned.
            return;
        }

        // 모든 AICameraPlugin Role 찾기
        var allRoles = entities
            .Select(x => x as Role)
            .Where(maybeRole => maybeRole != null)
            .Where(role => role.Type == RoleType.Plugin)
            .Where(role => role.SubType == Globals.AICameraPluginGuid)
            .Where(role => role.SpecificConfiguration != null)
            .ToList();

        // 기본 config로 초기화
        var pluginConfigNew = PluginConfig.GetDefaultConfig();

        if (allRoles.Any())
        {
            // 모든 Role의 카메라를 Guid 기준 중복 제거하여 수집
            var mergedCameras = allRoles
                .Select(r =>
                {
                    try
                    {
                        return SerializationHelper.DeserializeFromString<PluginConfig>(r.SpecificConfiguration);
                    }
                    catch (Exception ex)
                    {
                        m_logger.WriteError($"LoadPluginConfiguration - Failed to deserialize role config (Role: {r.Guid}): {ex.Message}");
                        return null;
                    }
                })
                .Where(cfg => cfg?.lstActivateCamera != null)
                .SelectMany(cfg => cfg.lstActivateCamera)
                .GroupBy(c => c.Guid)
                .Select(g =>
                {
                    // Only the first duplicate is kept, in the order the roles were enumerated.
                    if (g.Count() > 1)
                    {
                        m_logger.WriteDebug($"LoadPluginConfiguration - Duplicate camera GUID detected: {g.Key} ({g.First().CameraName}), using first occurrence");
                    }
                    return g.First();
                })
                .ToList();

            // 병합된 설정 적용
            pluginConfigNew.lstActivateCamera = mergedCameras;

            m_logger.WriteDebug($"LoadPluginConfiguration - Found {allRoles.Count} AICameraPlugin role(s), total cameras: {mergedCameras.Count}");
        }

        // This role's own entity, read outside the lock.
        var entity = Engine.GetEntity(PluginGuid) as Role;
        lock (m_lockPluginConfig)
        {
            m_pluginConfig = pluginConfigNew;
            // Without a stored configuration, the default vehicle config is used, so
            // m_pluginVehicleConfig is non-null afterwards.
            if (entity?.SpecificConfiguration == null)
            {
                m_pluginVehicleConfig = PluginVehicleConfig.GetDefaultConfig();
                return;
            }

            m_logger.WriteTrace("Config :  " + entity.SpecificConfiguration);
            // Not wrapped in a try block: a malformed value throws to the caller, after
            // m_pluginConfig has already been replaced.
            m_pluginVehicleConfig = SerializationHelper.DeserializeFromString<PluginVehicleConfig>(entity.SpecificConfiguration);
        }
    }

    /// <summary>
    /// 각종 ConfigTool의 엔티티 변경시 발생
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void EngineOnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e)
    {
        // True when this plugin's own role is among the invalidated entities.
        var entityChangedForPlugin = e.Entities.Any(x => x.EntityGuid == PluginGuid);

        // AICameraPlugin Role 변경 감지 (다중 Role 지원)
        var entityChangedForAICameraPlugin = false;
        var roleUpdates = e.Entities.Where(x => x.EntityType == EntityType.Role);
        foreach (var roleUpdate in roleUpdates)
        {
            // Invalidated roles that can no longer be fetched are skipped.
            var role = Engine.GetEntity(roleUpdate.EntityGuid) as Role;
            if (role == null) continue;

            // One matching AI-camera role is enough, so the loop stops at the first.
            if (role.Type == RoleType.Plugin && role.SubType == Globals.AICameraPluginGuid)
            {
                entityChangedForAICameraPlugin = true;
                break;
            }
        }

        // 둘 중 하나라도 변경되었으면 설정 로드
        if (!entityChangedForPlugin && !entityChangedForAICameraPlugin)
        {
            return;
        }

        if (entityChangedForPlugin)
        {
            m_logger.WriteDebug("EntitiesInvalidated - VehiclePlugin config changed");
        }
        if (entityChangedForAICameraPlugin)
        {
            m_logger.WriteDebug("EntitiesInvalidated - AICameraPlugin role config changed");
        }

        // Reloads synchronously in the event handler; the slower module rebuild is left to the
        // polling thread through the flag below.
        LoadPluginConfiguration();

        // RunUpdate picks this up within about 500 ms.
        bModifiedPluginSetting = true;
    }

    /// <summary>
    /// Optimistic save: the caller sends the InternalVersion it edited, and a mismatch with the
    /// in-memory value returns false without writing. Example: a client reads version A, a role
    /// change reloads the config as version B, and then the client's save with A is refused. The
    /// check and the replacement happen under one lock, so a reload cannot slip in between them.
    /// </summary>
    private bool SavePluginConfiguration(Role role, PluginVehicleConfig pluginVehicleConfigNew,
        Guid currentVersion)
    {
        m_logger.WriteDebug("Enter Plugin Vehicle");

        //동기 이슈 해결을 위해takeNew 사용
        lock (m_lockPluginConfig)
        {
            m_logger.WriteDebug("lock Enter");

            //EntitiesInvalidated가 먼저 호출될수 있으므로, 이 경우 return false
            if (m_pluginVehicleConfig == null)
            {
                m_logger.WriteDebug("pluginVehicleConfig null");
                // Null only before LoadPluginConfiguration has run.
                return false;
            }

            //EntitiesInvalidated에서 이미 config을 변경했으면 return false
            if (m_pluginVehicleConfig.InternalVersion != currentVersion)
            {
                m_logger.WriteDebug("InternalVersion miss matched");
                return false;
            }

            
            // Memory is updated before the role is written. If the write below throws, it is only
            // logged, and the method still broadcasts and returns true.
            m_pluginVehicleConfig = pluginVehicleConfigNew;


            m_logger.WriteDebug("Before serialize");

            var strPluginVehicleConfig = SerializationHelper.SerializeToString(m_pluginVehicleConfig);

            m_logger.WriteDebug("Before set to spec");
            try
            {
                role.SpecificConfiguration = strPluginVehicleConfig;
            }
            catch (Exception ex)
            {
                m_logger.WriteDebug("Exception " + ex);
            }


            m_logger.WriteDebug("before post");

            // Only queues the broadcast, so the lock is not held while it runs.
            PostConfigurationChangedQuery();

            m_logger.WriteDebug("lock Leave");
        }

        m_logger.WriteDebug("Leave Plugin Vehicle");

        return true;
    }


    /// <summary>
    /// Runs on the thread pool. It finds the first custom entity whose CustomEntityType equals
    /// Globals.PluginCustomEntityType and broadcasts the current vehicle config to it.
    /// m_pluginVehicleConfig is read when the task runs, without the lock, so the config sent may
    /// be from a later save. If no such entity exists, nothing is sent.
    /// </summary>
    private void PostConfigurationChangedQuery()
    {
        //PostConfigurationChangedQuery가 오래걸리므로, 별도의 스레에서 동작하도록 한다.
        Task.Run(() =>
        {
            // New Guid used both as the message Id and to tie this task's log lines together.
            var guid = Guid.NewGuid();

            m_logger.WriteDebug($"Id: {guid}, Start");

            Entity pluginCustomEntity = null;

            var customEntities = Engine.GetEntities(EntityType.CustomEntity);
            if (customEntities == null)
            {
                m_logger.WriteDebug($"Id: {guid}, customEntities is null");
                return;
            }

            foreach (var tmpEntity in customEntities)
            {
                if (tmpEntity is CustomEntity customEntity)
                {
                    if (customEntity.CustomEntityType.Equals(Globals.PluginCustomEntityType))
                    {
                        pluginCustomEntity = tmpEntity;
                        break;
                    }
                }
            }

            if (pluginCustomEntity == null)
            {
                m_logger.WriteDebug($"Id: {guid}, pluginCustomEntity is null");
                return;
            }

            var message = new CEMessage
            {
                Id = guid,
                Type = CEType.PluginVehicleConfigurationChanged,
                Message = new PluginVehicleConfigurationChangedMessage
                {
                    SystemId = Engine.GetSystemConfig().License.SystemId,
                    PluginConfig = m_pluginVehicleConfig
                }
            };
            // Sent to the Guid of the custom entity found above.
            m_broadcastManager.BroadcastMessage(message, pluginCustomEntity.Guid);

            m_logger.WriteDebug($"Id: {guid}, End");
        });
    }

    /// <summary>
    /// Deletes the system custom events named after the vehicle config's groups. Example: GroupName
    /// "Blacklist" maps to "Blacklist Detected". Failures, including a missing vehicle config, are
    /// logged and not rethrown.
    /// </summary>
    private void RemoveAnalyticsEvent()
    {
        try
        {
            var systemConfig =
                Engine.GetEntity<SystemConfiguration>(SystemConfiguration.SystemConfigurationGuid);

            if (systemConfig == null) return;

            List<GroupItem> itemsToDelete;
            lock (m_lockPluginConfig)
            {
                // Copies the list under the lock so the removals below run without holding it.
                itemsToDelete = m_pluginVehicleConfig.GroupItems.ToList();
            }

            foreach (var item in itemsToDelete)
            {
                // Null entries are skipped.
                if (item != null)
                {
                    var eventName = item.GroupName + " Detected";

                    // Only the first event with that name is removed for each group.
                    var customEvent = systemConfig.CustomEventService.CustomEvents.FirstOrDefault(ce => ce.Name == eventName);
                    
                    if (customEvent != null)
                    {
                        systemConfig.CustomEventService.Remove(customEvent);
                    }
                }
            }
        }
        catch (Exception exp)
        {
            m_logger.WriteError($"Unable to Remove the Analytics CustomEvent from Vehicle Module {exp}");
        }
    }
    
    #endregion

    #region widh RunThread

    /// <summary>
    /// Creates a new thread on every call; it ends only when _stop is set or an exception leaves
    /// the loop.
    /// </summary>
    private void RunThreadUpdate()
    {
        _threadUpdate = new Thread(RunUpdate);
        _threadUpdate.Name = "Plugin Vehicle Thread Update status";
        _threadUpdate.Start();
        m_logger.WriteDebug("Run : RunThreadUpdate Plugin Vehicle");
    }

    /// <summary>
    /// Polling loop that checks bModifiedPluginSetting every 500 ms and rebuilds the module list
    /// when it is set. Because the method is async void, after the first await that does not
    /// complete synchronously, the loop continues on a thread-pool thread rather than the named
    /// thread.
    /// </summary>
    async private void RunUpdate()
    {
        try
        {
            while (!_stop)
            {
                if (bModifiedPluginSetting)
                {
                    // Cleared before the rebuild so that changes made during the rebuild are not
                    // lost.
                    bModifiedPluginSetting = false;

                    await UpdateCameraList();
                }

                // Sets the worst-case delay between a config change and the start of a rebuild,
                // and the time Dispose waits for the loop to notice _stop.
                Thread.Sleep(500);
            }
        }
        catch (Exception ex)
        {
            // Any exception ends polling for good; only another RunWorkerThreads call starts it
            // again.
            m_logger.WriteError($"Exception {ex}");
        }
    }

    #endregion
}
