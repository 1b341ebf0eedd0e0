using AICameraCommon;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.MetadataModule;
using PriviTec.Network;
using PriviTec.Utils;
using PriviTec.CommandExecutor;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using SDKHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AICameraServer
{
    /// <summary>
    /// Holds one CGI service that every probe and push on this instance uses, and one cancellation
    /// source that is replaced at the start of each full or error-only pass. Cancellation therefore
    /// reaches only passes started on the same instance.
    /// </summary>
    public class FeatureChecker
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        // 공유 CameraCgiService 인스턴스
        private readonly CameraCgiService m_cameraCgiService = new CameraCgiService();

        // 새 검사 시작 시 이전 검사를 취소한다.
        private CancellationTokenSource m_cancellationTokenSource = new CancellationTokenSource();


        //Step 3: CheckSupportedFunctionsOfCameras
        public async Task<PluginConfig> CheckSupportedFunctionsOfCameras(PluginConfig pluginConfig, IEngine sdkEngine)
        {
            // With no active cameras this returns null without probing. Otherwise every camera is
            // reprobed, whatever its previous error state. For the probe itself, re-identification
            // is forced to Off and NotConsented_Off, whatever the camera's saved modes are.
            if (pluginConfig.lstActivateCamera == null || pluginConfig.lstActivateCamera.Count == 0) { return null; }

            // Cancels the previous pass before replacing the source. The earlier loop holds its
            // own local reference, sees the request at its next camera, and returns null instead
            // of a partial config.
            m_cancellationTokenSource.Cancel();
            // Kept in a local so this pass keeps checking its own source even after a later call
            // replaces the field.
            var cancellationTokenSource = m_cancellationTokenSource = new CancellationTokenSource();

            // Every exit of the loop body other than cancellation appends one entry for the
            // camera. The new list therefore follows the input order, with error-marked copies in
            // place of cameras that could not be probed.
            List<CameraInfo> lstActivateCameraNew = new List<CameraInfo>(pluginConfig.lstActivateCamera.Count);
            
            foreach (var cameraInfo in pluginConfig.lstActivateCamera)
            {
                try
                {
                    // Cancellation is checked once per camera. A request arriving while a probe is
                    // awaited reaches that probe through its token and is seen here on the next
                    // iteration.
                    if (cancellationTokenSource.IsCancellationRequested) { return null; }
                    // The camera entity only supplies its unit Guid. The video unit carries the IP
                    // address and command port that the CGI calls use.
                    var camera = sdkEngine.GetEntity(cameraInfo.Guid) as Camera;
                    if (camera == null)
                    {
                        m_logger.WriteDebug($"camera is null - Guid: {cameraInfo.Guid}");
                        lstActivateCameraNew.Add(MarkAsHasError(cameraInfo));
                        continue;
                    }

                    var video = sdkEngine.GetEntity(camera.Unit) as VideoUnit;
                    if (video == null)
                    {
                        m_logger.WriteDebug($"video is null - Guid: {cameraInfo.Guid}");
                        lstActivateCameraNew.Add(MarkAsHasError(cameraInfo));
                        continue;
                    }

                    string ipAddress = video.IPAddress;
                    int commandPort = video.CommandPort;
                    // The stored UserId and Password go through StrongPW.DecryptPassword before
                    // use. The channel comes from the camera Guid via GetChannel, not from
                    // cameraInfo.Channel.
                    AccountInfo accountInfo = new AccountInfo() { Id = StrongPW.DecryptPassword(cameraInfo.UserId), Password = StrongPW.DecryptPassword(cameraInfo.Password) };
                    uint channel = cameraInfo.Guid.GetChannel();

                    // The provider is created fresh per camera but shares m_cameraCgiService and
                    // this pass's token, so cancelling the pass reaches an in-flight probe.
                    var result = await new CameraBasicAttributeProvider(cameraInfo.Guid, accountInfo, ipAddress, commandPort, channel,
                        m_cameraCgiService, cancellationTokenSource.Token,
                        REIDPersonMode.Off, REIDFaceMode.NotConsented_Off).GetCameraBasicAttribute();

                    // On failure, ValidateCameraAttributes has already appended the error-marked
                    // copy, so this loop only needs to continue.
                    var validation = ValidateCameraAttributes(result, cameraInfo, lstActivateCameraNew);
                    if (!validation.IsValid) { continue; }

                    // The AI-channel flag below is false for any non-zero channel of a camera that
                    // lists FISHEYE. Otherwise it is true when the open-app name is neither blank
                    // nor "None" in any case, or when the features include ObjectDetectionSupport.
                    // Example: channel 0 with app "None" and ObjectDetectionSupport listed gives
                    // true. Channel 1 of a FISHEYE camera gives false whatever the app.
                    var (rtspPort, features, openAppName, fisheEyeLocation, reIdSupport, fisheyeRotateDegree) = validation.Data;

                    // OBJECT_DETECTION 전용 카메라: openAppName="None" 지원, 다채널 FISHEYE는 제외
                    bool isAIChannel = !(features.CameraSupportFeatureList?.Any(x => x.Id == "FISHEYE") == true && channel != 0)
                        && (!(string.IsNullOrWhiteSpace(openAppName) || string.Compare(openAppName, "None", StringComparison.OrdinalIgnoreCase) == 0)
                            || features.CameraSupportFeatureList?.Any(x => x.Id == "ObjectDetectionSupport") == true);

                    // Holds a REIDPersonMode. The configured person mode survives only when the
                    // camera reported re-ID support; otherwise the constructor gets
                    // default(REIDPersonMode).
                    var reIdFaceMode = reIdSupport == true ? cameraInfo.REIDPersonMode : (REIDPersonMode?)null;

                    // RTSP port, features, fisheye location and rotation, and re-ID support come
                    // from the probe. Address, credentials, channel, name, aux commands and
                    // UseAISearch are carried over from config. The face mode comes from the
                    // plugin-level REIDFaceModeInfo, falling back to NotConsented_Off. rtspPort
                    // cannot be null here because validation rejects a null port.
                    var tempCameraInfo = new CameraInfo(cameraInfo.Guid, cameraInfo.Address, cameraInfo.Port, cameraInfo.UserId, cameraInfo.Password,
                        (uint)rtspPort!.Value, cameraInfo.Channel, cameraInfo.CameraName, cameraInfo.AuxCommands, features,
                        isAIChannel, cameraInfo.UseAISearch,
                        fisheEyeLocation ?? 0, fisheyeRotateDegree, reIdSupport ?? false, pluginConfig.REIDFaceModeInfo?.REIDFaceMode??REIDFaceMode.NotConsented_Off, reIdFaceMode ?? default(REIDPersonMode));

                    // config와 1차 비교 (runtime 비교용) + 항상 최신값 저장
                    tempCameraInfo = ApplyOpenAppDataFromAttr(tempCameraInfo, result, cameraInfo).CameraInfo;
                    // This pass drops the push flags returned by ApplyOpenAppDataFromAttr and
                    // keeps only the merged entries, so no camera settings are changed here.
                    lstActivateCameraNew.Add(tempCameraInfo);
                }
                catch (Exception ex)
                {
                    // Any exception, including one thrown by the probe, produces an error-marked
                    // copy. The camera stays in the list, and the error-only pass can retry it
                    // later.
                    m_logger.WriteError($"Exception occurred while processing {cameraInfo.Guid} {ex}");
                    var c = MarkAsHasError(cameraInfo);
                    lstActivateCameraNew.Add(c);
                }
            }

            // Builds a new PluginConfig that copies every DBSettings field and the other settings
            // unchanged. Only the camera list is replaced, and a new Guid is assigned on every
            // call.
            return new PluginConfig(pluginConfig.Version, lstActivateCameraNew, pluginConfig.lstExternalDevice,
                pluginConfig.CustomEventId, new DBSettings(pluginConfig.dBSettings.PreviousDBPath,
                pluginConfig.dBSettings.DBPath, pluginConfig.dBSettings.IsEnableAutoCleanUp, pluginConfig.dBSettings.DBAutoCleanupAfterDays,
                pluginConfig.dBSettings.IsDBMoving,
                pluginConfig.dBSettings.DBMovingProgress,
                pluginConfig.dBSettings.IsDBError,
                pluginConfig.dBSettings.DBErrorMessage, pluginConfig.dBSettings.CleanupTime,
                pluginConfig.dBSettings.ScheduledDays,
                pluginConfig.dBSettings.MaximumSizeInGB), pluginConfig.REIDFaceModeInfo, Guid.NewGuid());
        }

        /// <summary>
        /// Probes one camera on demand with its configured person mode and the given face mode, and
        /// returns the updated entry, a status code and the probe's camera-type result. Failures
        /// return a null entry: NotFound when the camera or unit is missing, the first failing
        /// CGI's status when validation fails, and InternalServerError on any exception. When the
        /// camera's open-app state differs from the merged config values, those values are pushed
        /// to the camera before returning.
        /// </summary>
        public async Task<(CameraInfo, System.Net.HttpStatusCode, CameraTypeGetResult cameraTypeResult)> CheckSingleCamera(
            CameraInfo cameraInfo, IEngine sdkEngine, REIDFaceMode reIdFaceMode)
        {
            try
            {
                var camera = sdkEngine.GetEntity(cameraInfo.Guid) as Camera;
                if (camera == null)
                {
                    m_logger.WriteDebug($"[CheckSingleCamera] Camera entity is null - Guid: {cameraInfo.Guid}");
                    // A missing camera entity and a missing video unit both map to NotFound.
                    return (null, HttpStatusCode.NotFound, new CameraTypeGetResult() {Success = false, StatusCode = HttpStatusCode.NotFound});
                }

                var video = sdkEngine.GetEntity(camera.Unit) as VideoUnit;
                if (video == null)
                {
                    m_logger.WriteDebug($"[CheckSingleCamera] VideoUnit is null - Guid: {cameraInfo.Guid}");
                    return (null, HttpStatusCode.NotFound, new CameraTypeGetResult() {Success = false, StatusCode = HttpStatusCode.NotFound});
                }

                string ipAddress = video.IPAddress;
                int commandPort = video.CommandPort;
                AccountInfo accountInfo = new AccountInfo() { Id = StrongPW.DecryptPassword(cameraInfo.UserId), Password = StrongPW.DecryptPassword(cameraInfo.Password) };
                uint channel = cameraInfo.Guid.GetChannel();

                // Uses CancellationToken.None, so neither the shared source nor a new full pass
                // can cancel this call.
                var result = await new CameraBasicAttributeProvider(cameraInfo.Guid, accountInfo, ipAddress, commandPort, channel,
                    m_cameraCgiService, CancellationToken.None,
                    cameraInfo.REIDPersonMode, reIdFaceMode).GetCameraBasicAttribute();

                // A throwaway list: validation appends its error-marked copy here, and the copy is
                // discarded because failure is reported through the returned status instead.
                var lstActivateCameraNew = new List<CameraInfo>();
                var validation = ValidateCameraAttributes(result, cameraInfo, lstActivateCameraNew);
                if (!validation.IsValid)
                {
                    // Reports the status of the first CGI step that was processed, failed and
                    // recorded a non-OK code, checked in the same order validation uses.
                    var errorStatus = GetFirstCgiErrorStatus(result);
                    m_logger.WriteDebug($"[CheckSingleCamera] CGI validation failed ({errorStatus}) - Guid: {cameraInfo.Guid}");
                    return (null, errorStatus, new CameraTypeGetResult() { Success = false, StatusCode = errorStatus });
                }

                var (rtspPort, features, openAppName, fisheEyeLocation, reIdSupport, fisheyeRotateDegree) = validation.Data;

                // OBJECT_DETECTION 전용 카메라: openAppName="None" 지원, 다채널 FISHEYE는 제외
                bool isAIChannel = !(features.CameraSupportFeatureList?.Any(x => x.Id == "FISHEYE") == true && channel != 0)
                    && (!(string.IsNullOrWhiteSpace(openAppName) || string.Compare(openAppName, "None", StringComparison.OrdinalIgnoreCase) == 0)
                        || features.CameraSupportFeatureList?.Any(x => x.Id == "ObjectDetectionSupport") == true);

                // Same rule as the bulk passes: the configured person mode is kept only when the
                // camera reports re-ID support.
                var reIdFaceModeEnum = reIdSupport == true ? cameraInfo.REIDPersonMode : (REIDPersonMode?)null;
                // UseAISearch keeps its configured value unless config listed no installed open
                // apps and the camera now reports at least one; in that case it is set to true.
                // Example: no apps in config, one reported, stored false gives true. If config
                // already lists an app, a stored false stays false. The face mode is the caller's
                // argument, not the plugin-level value.
                var updatedCameraInfo = new CameraInfo(cameraInfo.Guid, cameraInfo.Address, cameraInfo.Port, cameraInfo.UserId, cameraInfo.Password,
                    (uint)rtspPort!.Value, cameraInfo.Channel, cameraInfo.CameraName, cameraInfo.AuxCommands, features,
                    isAIChannel,
                    (
                    ((cameraInfo.InstalledOpenAppIds?.Count ?? 0) > 0 || (result.InstalledOpenAppIds?.Count ?? 0) <= 0)
                    ? cameraInfo.UseAISearch
                    : true),
                    fisheEyeLocation ?? 0, fisheyeRotateDegree, reIdSupport ?? false,
                    reIdFaceMode, reIdFaceModeEnum ?? default(REIDPersonMode));

                // Unlike the bulk passes, this uses the push flags. They mean the merged config
                // values differ from what the camera is currently running.
                var openAppComparison = ApplyOpenAppDataFromAttr(updatedCameraInfo, result, cameraInfo);
                updatedCameraInfo = openAppComparison.CameraInfo;

                if (openAppComparison.NeedPushImageTransfer || openAppComparison.NeedPushSoundClassification)
                {
                    var components = new List<string>();
                    if (openAppComparison.NeedPushImageTransfer) components.Add("EnabledObjectTypes");
                    if (openAppComparison.NeedPushSoundClassification) components.Add("EnabledSoundTypes");
                    m_logger.WriteInfo($"[OpenApp] Runtime/config mismatch - Camera: {cameraInfo.CameraName}, components=[{string.Join(",", components)}]");
                }

                // Image transfer is pushed before sound classification. Each Apply method logs and
                // swallows its own failures, so a failed push still ends in OK with the merged
                // entry.
                if (openAppComparison.NeedPushImageTransfer)
                {
                    await ApplyOpenAppImageTransferAsync(updatedCameraInfo, sdkEngine);
                }

                if (openAppComparison.NeedPushSoundClassification)
                {
                    await ApplyOpenAppSoundClassificationAsync(updatedCameraInfo, sdkEngine);
                }

                // On success, the probe's own CameraTypeResult is returned rather than a newly
                // built one.
                return (updatedCameraInfo, HttpStatusCode.OK, result.CameraTypeResult);
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"[CheckSingleCamera] Exception - Guid: {cameraInfo.Guid}: {ex}");
                // Any exception anywhere in the probe, merge or pushes becomes InternalServerError
                // with a null entry.
                return (null, HttpStatusCode.InternalServerError, new CameraTypeGetResult() { Success = false, StatusCode = HttpStatusCode.InternalServerError });
            }
        }

        // 카메라에 RotateInPlace 각도 설정
        public async Task ApplyRotateInPlaceAsync(CameraInfo cameraInfo, IEngine sdkEngine, int degree)
        {
            // Resolves the unit address and channel as the probes do, then sends the
            // set-RotateInPlace CGI with the given degree. The response is not inspected, so the
            // info log is written whenever the call returns without throwing. Exceptions are only
            // logged, so the caller gets no result either way.
            try
            {
                var camera = sdkEngine.GetEntity(cameraInfo.Guid) as Camera;
                if (camera == null) { m_logger.WriteDebug($"[ApplyRotateInPlace] Camera entity is null - Guid: {cameraInfo.Guid}"); return; }
                var video = sdkEngine.GetEntity(camera.Unit) as VideoUnit;
                if (video == null) { m_logger.WriteDebug($"[ApplyRotateInPlace] VideoUnit is null - Guid: {cameraInfo.Guid}"); return; }
                string ip = video.IPAddress; int port = video.CommandPort;
                uint channel = cameraInfo.Guid.GetChannel();
                AccountInfo acc = new AccountInfo() { Id = StrongPW.DecryptPassword(cameraInfo.UserId), Password = StrongPW.DecryptPassword(cameraInfo.Password) };
                string http = CameraCGIRequestHelper.GetHttpUrl(ip, port);
                var req = CameraCGIRequestHelper.GetCgiRequestOfSetRotateInPlace(cameraInfo.Guid, http, acc, (int)channel, degree);
                await m_cameraCgiService.GetCgiString(req, CancellationToken.None);
                m_logger.WriteInfo($"[ApplyRotateInPlace] Applied degree={degree} - Guid: {cameraInfo.Guid}");
            }
            catch (Exception ex) { m_logger.WriteError($"[ApplyRotateInPlace] Failed - Guid: {cameraInfo.Guid}: {ex}"); }
        }

        // 현재 RotateInPlace 값 조회: 응답의 "Channel.N.RotateInPlace" 키를 파싱
        public async Task<(bool Success, int Value, HttpStatusCode Status)> GetCurrentFisheyeRotationAsync(CameraInfo cameraInfo, IEngine sdkEngine)
        {
            // Returns (Success, Value, Status) with int.MinValue as the no-value marker. A missing
            // camera or unit gives NotFound. A failed or empty reply gives the CGI's ErrorStatus.
            // A missing or unparsable key gives OK with Success false. Any exception gives
            // InternalServerError.
            try
            {
                var camera = sdkEngine.GetEntity(cameraInfo.Guid) as Camera;
                if (camera == null) { m_logger.WriteDebug($"[GetCurrentFisheyeRotation] Camera entity is null - Guid: {cameraInfo.Guid}"); return (false, int.MinValue, HttpStatusCode.NotFound); }
                var video = sdkEngine.GetEntity(camera.Unit) as VideoUnit;
                if (video == null) { m_logger.WriteDebug($"[GetCurrentFisheyeRotation] VideoUnit is null - Guid: {cameraInfo.Guid}"); return (false, int.MinValue, HttpStatusCode.NotFound); }
                string ip = video.IPAddress; int port = video.CommandPort;
                uint channel = cameraInfo.Guid.GetChannel();
                AccountInfo acc = new AccountInfo() { Id = StrongPW.DecryptPassword(cameraInfo.UserId), Password = StrongPW.DecryptPassword(cameraInfo.Password) };
                string http = CameraCGIRequestHelper.GetHttpUrl(ip, port);
                var cgi = CameraCGIRequestHelper.GetCgiRequestOfRotateInPlace(cameraInfo.Guid, http, acc, (int)channel);
                var resp = await m_cameraCgiService.GetCgiString(cgi, CancellationToken.None);

                // A successful reply with empty contents is treated like a failure, since there is
                // nothing to parse.
                if (resp == null || !resp.Success || string.IsNullOrEmpty(resp.Contents))
                {
                    m_logger.WriteDebug($"[GetCurrentFisheyeRotation] CGI failed - Guid: {cameraInfo.Guid}");
                    // A null response has no status of its own, so it yields BadRequest.
                    var failStatus = resp?.ErrorStatus ?? HttpStatusCode.BadRequest;
                    return (false, int.MinValue, failStatus);
                }

                int parsed = int.MinValue;
                // The key includes the channel from the Guid, so only this channel's line in a
                // multi-channel reply is read. Key matching ignores case and surrounding
                // whitespace.
                string expectedKey = $"Channel.{channel}.RotateInPlace";
                // Splitting on both CR and LF and removing empty entries handles CRLF and LF
                // replies alike.
                var lines = resp.Contents.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    if (!key.Equals(expectedKey, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only the first matching line counts. If its value does not parse as an
                    // invariant-culture number, the search ends with no result even if a later
                    // line would parse.
                    if (!double.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double dv)) break;
                    // The value is parsed as a double and rounded with Math.Round's default
                    // to-even rule. So "90" gives 90, "90.4" gives 90, "90.5" gives 90, and "91.5"
                    // gives 92.
                    parsed = (int)Math.Round(dv);
                    break;
                }

                // Still holding the marker means no usable line was found. The CGI itself
                // succeeded, so the status is OK with Success false.
                if (parsed == int.MinValue)
                {
                    m_logger.WriteDebug($"[GetCurrentFisheyeRotation] RotateInPlace key not found - Guid: {cameraInfo.Guid}");
                    return (false, int.MinValue, HttpStatusCode.OK);
                }
                return (true, parsed, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"[GetCurrentFisheyeRotation] Failed - Guid: {cameraInfo.Guid}: {ex}");
                return (false, int.MinValue, HttpStatusCode.InternalServerError);
            }
        }

        // Step 3 with Error  
        public async Task<PluginConfig> CheckSupportedFunctionsOfCamerasHaveError(PluginConfig pluginConfig, IEngine sdkEngine)
        {
            // Same probe as CheckSupportedFunctionsOfCameras, but only for cameras whose feature
            // collection has HasError set. It cancels and replaces the same shared source, so it
            // cancels a running full pass, and a full pass cancels it.
            if (pluginConfig.lstActivateCamera == null || pluginConfig.lstActivateCamera.Count == 0) { return null; }

            m_cancellationTokenSource.Cancel();
            var cancellationTokenSource = m_cancellationTokenSource = new CancellationTokenSource();

            

            List<CameraInfo> lstActivateCameraNew = new List<CameraInfo>(pluginConfig.lstActivateCamera.Count);
            // Set only when a camera is reprobed successfully or throws. If it stays false, the
            // method returns null and no new config is built.
            bool dbUpdated = false;
            
            foreach (var cameraInfo in pluginConfig.lstActivateCamera)
            {
                try
                {
                    if (cancellationTokenSource.IsCancellationRequested) { return null; }

                    // Cameras without the error flag pass through as the same object, not a copy.
                    if (!cameraInfo.CameraSupportFeatureCollection.HasError)
                    {
                        lstActivateCameraNew.Add(cameraInfo);
                        continue;
                    }

                    var camera = sdkEngine.GetEntity(cameraInfo.Guid) as Camera;
                    // Unlike the full pass, a missing camera or unit keeps the existing entry,
                    // which already carries the error flag, instead of building a new marked copy.
                    if (camera == null) { m_logger.WriteDebug($"camera is null"); lstActivateCameraNew.Add(cameraInfo); continue; }
                    var video = sdkEngine.GetEntity(camera.Unit) as VideoUnit;
                    if (video == null) { m_logger.WriteDebug($"video is null"); lstActivateCameraNew.Add(cameraInfo); continue; }
                    string ipAddress = video.IPAddress;
                    int commandPort = video.CommandPort;

                    AccountInfo accountInfo = new AccountInfo() { Id = StrongPW.DecryptPassword(cameraInfo.UserId), Password = StrongPW.DecryptPassword(cameraInfo.Password) };
                    uint channel = cameraInfo.Guid.GetChannel();

                    var result = await new CameraBasicAttributeProvider(cameraInfo.Guid, accountInfo, ipAddress, commandPort, channel,
                        m_cameraCgiService, cancellationTokenSource.Token,
                        REIDPersonMode.Off, REIDFaceMode.NotConsented_Off).GetCameraBasicAttribute();

                    // A camera that fails validation again gets an error-marked copy from
                    // ValidateCameraAttributes but leaves dbUpdated unchanged. If every rechecked
                    // camera fails this way, the result is null.
                    var validation = ValidateCameraAttributes(result, cameraInfo, lstActivateCameraNew);
                    if (!validation.IsValid) continue;

                    var (rtspPort, features, openAppName, fisheEyeLocation, reIdSupport, fisheyeRotateDegree) = validation.Data;

                    // OBJECT_DETECTION 전용 카메라: openAppName="None" 지원, 다채널 FISHEYE는 제외
                    bool isAIChannel = !(features.CameraSupportFeatureList?.Any(x => x.Id == "FISHEYE") == true && channel != 0)
                        && (!(string.IsNullOrWhiteSpace(openAppName) || string.Compare(openAppName, "None", StringComparison.OrdinalIgnoreCase) == 0)
                            || features.CameraSupportFeatureList?.Any(x => x.Id == "ObjectDetectionSupport") == true);

                    var reIdFaceMode = reIdSupport == true ? cameraInfo.REIDPersonMode : (REIDPersonMode?)null;

                    var tempCameraInfo = new CameraInfo(cameraInfo.Guid, cameraInfo.Address, cameraInfo.Port, cameraInfo.UserId, cameraInfo.Password, 
                        (uint)rtspPort!.Value, cameraInfo.Channel, cameraInfo.CameraName, cameraInfo.AuxCommands, features, 
                        isAIChannel,cameraInfo.UseAISearch,
                        fisheEyeLocation ?? 0, fisheyeRotateDegree, reIdSupport ?? false,pluginConfig.REIDFaceModeInfo?.REIDFaceMode ?? REIDFaceMode.NotConsented_Off, reIdFaceMode??default(REIDPersonMode));

                    tempCameraInfo = ApplyOpenAppDataFromAttr(tempCameraInfo, result, cameraInfo).CameraInfo;
                    lstActivateCameraNew.Add(tempCameraInfo);
                    // A successful recheck replaces the errored entry with a fresh one whose
                    // collection comes from the probe.
                    dbUpdated = true;
                }
                catch (Exception ex)
                {
                    m_logger.WriteError($"Exception occurred while processing {cameraInfo.Guid} {ex}");
                    var c = MarkAsHasError(cameraInfo);
                    lstActivateCameraNew.Add(c);
                    // An exception also counts as an update, because the entry is replaced by a
                    // newly marked copy.
                    dbUpdated = true;
                }
            }

            if (!dbUpdated) return null;

            return new PluginConfig(pluginConfig.Version, lstActivateCameraNew, pluginConfig.lstExternalDevice,
                pluginConfig.CustomEventId, new DBSettings(pluginConfig.dBSettings.PreviousDBPath,
                pluginConfig.dBSettings.DBPath, pluginConfig.dBSettings.IsEnableAutoCleanUp, pluginConfig.dBSettings.DBAutoCleanupAfterDays,
                pluginConfig.dBSettings.IsDBMoving,
                pluginConfig.dBSettings.DBMovingProgress,
                pluginConfig.dBSettings.IsDBError,
                pluginConfig.dBSettings.DBErrorMessage, pluginConfig.dBSettings.CleanupTime,
                pluginConfig.dBSettings.ScheduledDays,
                pluginConfig.dBSettings.MaximumSizeInGB), pluginConfig.REIDFaceModeInfo, Guid.NewGuid());
        }

        /// <summary>
        /// Copies every constructor field of the entry and rebuilds its feature collection from the
        /// same feature list, with true as the second argument. The error-only pass selects entries
        /// by that collection's HasError. The constructor takes no open-app data, so
        /// PreserveOpenAppData copies it from the original afterwards.
        /// </summary>
        private CameraInfo MarkAsHasError(CameraInfo cameraInfo)
        {
            var cameraSupportFeatureCollection = new CameraSupportFeatureCollection(cameraInfo.CameraSupportFeatureCollection.CameraSupportFeatureList, true);
            CameraInfo newCameraInfo = new CameraInfo(cameraInfo.Guid, cameraInfo.Address, cameraInfo.Port, cameraInfo.UserId,
                cameraInfo.Password, cameraInfo.RtspPort, cameraInfo.Channel, cameraInfo.CameraName, cameraInfo.AuxCommands,
                cameraSupportFeatureCollection, cameraInfo.IsAIChannel, cameraInfo.UseAISearch, cameraInfo.UseFisheyeRotation,
                cameraInfo.FisheyeRotateDegree, cameraInfo.IsREIDSupported, cameraInfo.REIDFaceMode, cameraInfo.REIDPersonMode);

            PreserveOpenAppData(newCameraInfo, cameraInfo);

            return newCameraInfo;
        }

        /// <summary>
        /// Merges probed open-app data into newInfo in place and returns it with two flags. A flag
        /// is true when at least one app's enabled types chosen for config differ from those the
        /// camera reported. configSavedInfo is the entry as saved in config. When it is null,
        /// nothing matches, the probed values are taken and no flag is set. When the probe reports
        /// no image or sound entries, newInfo's existing entries of that kind are left untouched.
        /// </summary>
        private static (CameraInfo CameraInfo, bool NeedPushImageTransfer, bool NeedPushSoundClassification) ApplyOpenAppDataFromAttr(
            CameraInfo newInfo, CameraBasicAttribute attr, CameraInfo configSavedInfo = null)
        {
            bool needPushImageTransfer = false;
            bool needPushSoundClassification = false;
            if (newInfo == null) return (null, false, false);

            // Installed app ids always come from the probe. A null list becomes empty, so the Any
            // checks below need no null test.
            newInfo.InstalledOpenAppIds = attr?.InstalledOpenAppIds != null ? new List<string>(attr.InstalledOpenAppIds) : new List<string>();

            // 1차 runtime 비교용: attr(fresh) vs config(configSavedInfo)
            // runtime state가 다르면 needPush=true → caller가 apply
            if (attr?.AppImageTransferEntries != null && attr.AppImageTransferEntries.Count > 0)
            {
                var sourceEntries = configSavedInfo?.AppImageTransferEntries;
                // The flags are set inside the Select lambda, so the ToList at the end must run
                // before the return. A deferred query would leave both flags false.
                var resultEntries = attr.AppImageTransferEntries.Select(fresh =>
                {
                    // Saved entries are matched by AppName ignoring case; the first match wins.
                    // The saved enabled types are kept only when the saved and probed supported
                    // lists hold the same items after sorting, so order does not matter but
                    // duplicates do. Example: saved supported [Vehicle, Person] and enabled
                    // [Person], probed supported [Person, Vehicle] and enabled [Person, Vehicle]
                    // keeps [Person] and sets the push flag. If the probe supports [Person, Face]
                    // instead, the probed enabled list is taken and no push is needed.
                    var existing = sourceEntries?.FirstOrDefault(e =>
                        string.Equals(e.AppName, fresh.AppName, StringComparison.OrdinalIgnoreCase));

                    // config에 저장된 값 보존: supported 목록이 같으면 existing.EnabledObjectTypes 사용
                    var enabledTypes = (existing != null
                        && (existing.SupportedObjectTypes ?? new List<string>()).OrderBy(x => x)
                            .SequenceEqual((fresh.SupportedObjectTypes ?? new List<string>()).OrderBy(x => x)))
                        ? new List<string>(existing.EnabledObjectTypes)
                        : new List<string>(fresh.EnabledObjectTypes);

                    // runtime state 비교 (ObjectImage 등 config-only 필드는 제외)
                    if (!(fresh.EnabledObjectTypes ?? new List<string>()).OrderBy(x => x)
                        .SequenceEqual(enabledTypes.OrderBy(x => x)))
                        needPushImageTransfer = true;

                    // Everything except EnabledObjectTypes comes from the probe. Image quality and
                    // object image are not compared, so a difference in them alone never sets the
                    // push flag.
                    return new AppImageTransferEntry
                    {
                        AppName = fresh.AppName,
                        SupportedObjectTypes = new List<string>(fresh.SupportedObjectTypes),
                        EnabledObjectTypes = enabledTypes,
                        ImageQuality = fresh.ImageQuality,
                        Base64ObjectImage = fresh.Base64ObjectImage,
                    };
                }).ToList();
                newInfo.AppImageTransferEntries = resultEntries;
            }
            // When "WiseAI" is among the installed ids, a "WiseSound" entry is only mirrored. Its
            // saved enabled types are kept when present, the probed ones otherwise, and it never
            // sets the push flag. ApplyOpenAppSoundClassificationAsync skips the same entry under
            // the same check.
            bool wiseAiInstalled = (newInfo.InstalledOpenAppIds ?? new List<string>()).Any(id =>
                string.Equals(id, "WiseAI", StringComparison.OrdinalIgnoreCase));

            if (attr?.AppSoundClassificationEntries != null && attr.AppSoundClassificationEntries.Count > 0)
            {
                var sourceSoundEntries = configSavedInfo?.AppSoundClassificationEntries;
                var resultSound = attr.AppSoundClassificationEntries.Select(fresh =>
                {
                    if (wiseAiInstalled && string.Equals(fresh.AppName, "WiseSound", StringComparison.OrdinalIgnoreCase))
                    {
                        var savedEntry = sourceSoundEntries?.FirstOrDefault(e =>
                            string.Equals(e.AppName, fresh.AppName, StringComparison.OrdinalIgnoreCase));
                        var preserveEnabled = savedEntry?.EnabledSoundTypes != null
                            ? new List<string>(savedEntry.EnabledSoundTypes)
                            : new List<string>(fresh.EnabledSoundTypes ?? new List<string>());

                        return new AppSoundClassificationEntry
                        {
                            AppName = fresh.AppName,
                            SupportedSoundTypes = new List<string>(fresh.SupportedSoundTypes ?? new List<string>()),
                            EnabledSoundTypes = preserveEnabled,
                        };
                    }

                    // Other sound entries follow the image rule: saved enabled types survive only
                    // when the sorted supported lists match, and any difference from the probed
                    // enabled list sets the sound push flag.
                    var existing = sourceSoundEntries?.FirstOrDefault(e =>
                        string.Equals(e.AppName, fresh.AppName, StringComparison.OrdinalIgnoreCase));

                    // config 값 보존: supported 목록이 같으면 existing.EnabledSoundTypes 사용
                    var preserveEnabled2 = (existing != null
                        && (existing.SupportedSoundTypes ?? new List<string>()).OrderBy(x => x)
                            .SequenceEqual((fresh.SupportedSoundTypes ?? new List<string>()).OrderBy(x => x)))
                        ? new List<string>(existing.EnabledSoundTypes)
                        : new List<string>(fresh.EnabledSoundTypes);

                    // runtime state 비교
                    if (!(fresh.EnabledSoundTypes ?? new List<string>()).OrderBy(x => x)
                        .SequenceEqual(preserveEnabled2.OrderBy(x => x)))
                        needPushSoundClassification = true;

                    return new AppSoundClassificationEntry
                    {
                        AppName = fresh.AppName,
                        SupportedSoundTypes = new List<string>(fresh.SupportedSoundTypes),
                        EnabledSoundTypes = preserveEnabled2,
                    };
                }).ToList();
                newInfo.AppSoundClassificationEntries = resultSound;
            }

            return (newInfo, needPushImageTransfer, needPushSoundClassification);
        }

        /// <summary>
        /// Gives target new list objects holding a new entry built from each of source's entries.
        /// Null lists in source become empty lists rather than null.
        /// </summary>
        private static void PreserveOpenAppData(CameraInfo target, CameraInfo source)
        {
            target.InstalledOpenAppIds = source.InstalledOpenAppIds != null ? new List<string>(source.InstalledOpenAppIds) : new List<string>();
            target.AppImageTransferEntries = source.AppImageTransferEntries != null
                ? source.AppImageTransferEntries.Select(e => new AppImageTransferEntry(e)).ToList()
                : new List<AppImageTransferEntry>();
            target.AppSoundClassificationEntries = source.AppSoundClassificationEntries != null
                ? source.AppSoundClassificationEntries.Select(e => new AppSoundClassificationEntry(e)).ToList()
                : new List<AppSoundClassificationEntry>();
        }

        /// <summary>
        /// Pushes each image-transfer entry of cameraInfo to the camera. An entry with no enabled
        /// types is sent with enable false and an empty type list. A failed entry is logged and the
        /// loop moves on. An exception ends the loop and is logged, not rethrown.
        /// </summary>
        public async Task ApplyOpenAppImageTransferAsync(CameraInfo cameraInfo, IEngine sdkEngine)
        {
            try
            {
                var camera = sdkEngine.GetEntity(cameraInfo.Guid) as Camera;
                if (camera == null) { m_logger.WriteDebug($"[OpenApp] ApplyImageTransfer - Camera entity is null - Guid: {cameraInfo.Guid}"); return; }
                var video = sdkEngine.GetEntity(camera.Unit) as VideoUnit;
                if (video == null) { m_logger.WriteDebug($"[OpenApp] ApplyImageTransfer - VideoUnit is null - Guid: {cameraInfo.Guid}"); return; }

                string ip = video.IPAddress;
                int port = video.CommandPort;
                uint channel = cameraInfo.Guid.GetChannel();
                var accountInfo = new AccountInfo { Id = StrongPW.DecryptPassword(cameraInfo.UserId), Password = StrongPW.DecryptPassword(cameraInfo.Password) };

                // A null entry list means nothing is sent, but the camera and unit lookups above
                // have already run.
                var entries = cameraInfo.AppImageTransferEntries ?? new List<AppImageTransferEntry>();
                string address = CameraCGIRequestHelper.GetHttpUrl(ip, port);

                foreach (var entry in entries)
                {
                    var enabledTypes = entry.EnabledObjectTypes ?? new List<string>();
                    bool enable = enabledTypes.Count > 0;

                    // "DetectionShot" is an exact, case-sensitive match and is configured through
                    // two CGI calls instead of the JSON PUT. The first switches object detection
                    // on or off; the second sends the enabled types comma-joined, or an empty
                    // string when there are none. A failure of the first call is only logged, and
                    // the second is still sent. Both calls use cameraInfo.Channel, while the JSON
                    // path uses the channel from the Guid.
                    if (entry.AppName == "DetectionShot")
                    {
                        var objectResponse = await CameraCommandExecutor.RequestCgiRequestOfSetObjectDetection(
                            cameraInfo.Guid,
                            address,
                            enable,
                            (uint)cameraInfo.Channel,
                            accountInfo);
                        // "?.Success == false" is false for a null response, so a null response is
                        // not logged as a failure here.
                        if (objectResponse?.Success == false)
                        {
                            m_logger.WriteDebug($"[ImageTransfer] RequestCgiRequestOfSetObjectDetection failed - Camera={cameraInfo.CameraName}, app={entry.AppName}");
                        }

                        var metaImageTransferResponse = await CameraCommandExecutor.RequestCgiRequestOfSetMetaimagetransfer(
                            cameraInfo.Guid,
                            address,
                            string.Join(",", enabledTypes),
                            (uint)cameraInfo.Channel,
                            accountInfo);
                        if (metaImageTransferResponse?.Success == false)
                        {
                            m_logger.WriteDebug($"[ImageTransfer] RequestCgiRequestOfSetMetaimagetransfer failed - Camera={cameraInfo.CameraName}, app={entry.AppName}");
                            continue;
                        }

                        m_logger.WriteDebug($"[ImageTransfer] RequestCgiRequestOfSetMetaimagetransfer succeeded - Camera={cameraInfo.CameraName}, app={entry.AppName}");
                        continue;
                    }

                    // Other apps get a JSON body with channel, enable flag, types, image quality
                    // and object image, sent with entry.AppName passed to PutOpenAppImageTransfer.
                    var payload = new OpenAppImageTransferPutRequest
                    {
                        Channel = (int)channel,
                        Enable = enable,
                        ObjectTypes = enabledTypes,
                        ImageQuality = entry.ImageQuality,
                        Base64ObjectImage = entry.Base64ObjectImage,
                    };
                    var body = JsonConvert.SerializeObject(payload);

                    var response = await CameraCommandExecutor.PutOpenAppImageTransfer(
                        cameraInfo.Guid, address, accountInfo, body,
                        CancellationToken.None, entry.AppName);

                    // Only Success true counts as success; a null response is logged as a failure.
                    if (response?.Success == true)
                        m_logger.WriteInfo($"[ImageTransfer] PUT succeeded - Camera={cameraInfo.CameraName}, app={entry.AppName}, enable={enable}, types=[{string.Join(",", enabledTypes)}]");
                    else
                        m_logger.WriteDebug($"[ImageTransfer] PUT failed - Camera={cameraInfo.CameraName}, app={entry.AppName}");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"[OpenApp] ApplyImageTransfer exception - Guid: {cameraInfo.Guid}: {ex}");
            }
        }

        /// <summary>
        /// Same flow as the image push: one JSON PUT per sound entry, enable false when no types
        /// are enabled, and per-entry failures and exceptions logged rather than thrown.
        /// </summary>
        public async Task ApplyOpenAppSoundClassificationAsync(CameraInfo cameraInfo, IEngine sdkEngine)
        {
            try
            {
                var camera = sdkEngine.GetEntity(cameraInfo.Guid) as Camera;
                if (camera == null) { m_logger.WriteDebug($"[SoundClassification] Apply - Camera entity is null - Guid: {cameraInfo.Guid}"); return; }
                var video = sdkEngine.GetEntity(camera.Unit) as VideoUnit;
                if (video == null) { m_logger.WriteDebug($"[SoundClassification] Apply - VideoUnit is null - Guid: {cameraInfo.Guid}"); return; }

                string ip = video.IPAddress;
                int port = video.CommandPort;
                uint channel = cameraInfo.Guid.GetChannel();
                var accountInfo = new AccountInfo { Id = StrongPW.DecryptPassword(cameraInfo.UserId), Password = StrongPW.DecryptPassword(cameraInfo.Password) };

                var entries = cameraInfo.AppSoundClassificationEntries ?? new List<AppSoundClassificationEntry>();
                string address = CameraCGIRequestHelper.GetHttpUrl(ip, port);

                // Must match the check in ApplyOpenAppDataFromAttr, so that "WiseSound" entries
                // mirrored there are not pushed back to the camera here.
                bool wiseAiInstalled = (cameraInfo.InstalledOpenAppIds ?? new List<string>()).Any(id =>
                    string.Equals(id, "WiseAI", StringComparison.OrdinalIgnoreCase));

                foreach (var entry in entries)
                {
                    if (wiseAiInstalled && string.Equals(entry.AppName, "WiseSound", StringComparison.OrdinalIgnoreCase))
                    {
                        m_logger.WriteDebug($"[SoundClassification] Skip push - WiseSound managed by WiseAI mirror-only policy - Camera={cameraInfo.CameraName}");
                        continue;
                    }

                    var enabledTypes = entry.EnabledSoundTypes ?? new List<string>();
                    bool enable = enabledTypes.Count > 0;

                    // The sound body has no quality or image fields, only the channel from the
                    // Guid, the enable flag and the types.
                    var payload = new OpenAppSoundClassificationPutRequest
                    {
                        Channel = (int)channel,
                        Enable = enable,
                        SoundTypes = enabledTypes,
                    };
                    var body = JsonConvert.SerializeObject(payload);

                    var response = await CameraCommandExecutor.PutOpenAppSoundClassification(
                        cameraInfo.Guid, address, accountInfo, body,
                        CancellationToken.None, entry.AppName);

                    if (response?.Success == true)
                        m_logger.WriteInfo($"[SoundClassification] PUT succeeded - Camera={cameraInfo.CameraName}, app={entry.AppName}, enable={enable}, types=[{string.Join(",", enabledTypes)}]");
                    else
                        m_logger.WriteDebug($"[SoundClassification] PUT failed - Camera={cameraInfo.CameraName}, app={entry.AppName}");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"[SoundClassification] Apply exception - Guid: {cameraInfo.Guid}: {ex}");
            }
        }

        /// <summary>
        /// Maps a probe step's Process and Success flags to (ok, value). A step that was not
        /// processed counts as ok with no value; a processed step that failed is not ok; only a
        /// processed, successful step yields its result. Example: (true, true, 554) gives (true,
        /// 554), (false, false, 554) gives (true, null), and (true, false, 554) gives (false,
        /// null).
        /// </summary>
        private (bool GetSuccess, T? GetResult) GetResultOf<T>(bool process, bool success, T result) where T : struct => (process, success) switch
        {
            (true, false) => (false, (T?)null),
            (false, _) => (true, (T?)null),
            (true, true) => (true, result)
        };

        /// <summary>
        /// Same mapping for reference types, where "no value" is null.
        /// </summary>
        private (bool GetSuccess, T GetResult) GetResultOfForClass<T>(bool process, bool success, T result) where T : class => (process, success) switch
        {
            (true, false) => (false, null),
            (false, _) => (true, null),
            (true, true) => (true, result)
        };

        /// <summary>
        /// CameraBasicAttribute에서 실패한 CGI의 HttpStatusCode를 추출 (CGI 순서대로 첫 번째 실패)
        /// </summary>
        private static HttpStatusCode GetFirstCgiErrorStatus(CameraBasicAttribute basicAttr)
        {
            // Null attributes carry no CGI status, so NotFound is returned, as for missing
            // entities.
            if (basicAttr == null) return HttpStatusCode.NotFound;

            // Checks the steps in the order ValidateCameraAttributes uses and skips a failed step
            // whose recorded status is OK. The first step with a real error code decides; if there
            // is none, the result falls through to NotFound.
            if (basicAttr.ProcessRtspPort && !basicAttr.SuccessRtspPort && basicAttr.CgiErrorTypeRtspPort != HttpStatusCode.OK)
                return basicAttr.CgiErrorTypeRtspPort;

            if (basicAttr.ProcessLiveFeature && !basicAttr.SuccessLiveFeature && basicAttr.CgiErrorTypeLiveFeature != HttpStatusCode.OK)
                return basicAttr.CgiErrorTypeLiveFeature;

            if (basicAttr.ProcessAICamera && !basicAttr.SuccessAICamera && basicAttr.CgiErrorTypeAICamera != HttpStatusCode.OK)
                return basicAttr.CgiErrorTypeAICamera;

            if (basicAttr.ProcessFisheyeLocation && !basicAttr.SuccessFisheyeLocation && basicAttr.CgiErrorTypeFisheyeLocation != HttpStatusCode.OK)
                return basicAttr.CgiErrorTypeFisheyeLocation;

            if (basicAttr.ProcessREIDSupport && !basicAttr.SuccessREIDSupport && basicAttr.CgiErrorTypeREIDSupport != HttpStatusCode.OK)
                return basicAttr.CgiErrorTypeREIDSupport;

            // 특정할 수 있는 오류가 없으면 NotFound 반환
            return HttpStatusCode.NotFound;
        }

        /// <summary>
        /// Holds either a failure with no data or the validated values. The private constructor
        /// limits construction to the two factories. int.MinValue as the default rotation marks a
        /// degree that was not determined.
        /// </summary>
        private class ValidationResult
        {
            public bool IsValid { get; }

            public (int? RtspPort,
                CameraSupportFeatureCollection Features,
                string OpenAppName,
                int? FisheEyeLocation,
                bool? ReIdSupport,
                int FisheyeRotateDegree) Data { get; }

            private ValidationResult(bool isValid, int? rtspPort = null,
                CameraSupportFeatureCollection features = null,
                string openAppName = null,
                int? fisheEyeLocation = null,
                bool? reIdSupport = null,
                int fisheyeRotateDegree = int.MinValue)
            {
                IsValid = isValid;
                Data = (rtspPort, features, openAppName, fisheEyeLocation, reIdSupport, fisheyeRotateDegree);
            }

            public static ValidationResult CreateNonValid() => new ValidationResult(false);

            public static ValidationResult Create(int? rtspPort,
                CameraSupportFeatureCollection features,
                string openAppName,
                int? fisheEyeLocation,
                bool? reIdSupport,
                int fisheyeRotateDegree = int.MinValue)
                => new ValidationResult(true, rtspPort, features, openAppName, fisheEyeLocation, reIdSupport, fisheyeRotateDegree);
        }

        /// <summary>
        /// 모든 CameraBasicAttribute 필드에 대한 검증을 수행 (HTTP 상태 코드 반환 버전에서도 사용)
        /// </summary>
        private ValidationResult ValidateCameraAttributes(CameraBasicAttribute basicAttr, CameraInfo cameraInfo, List<CameraInfo> lstActivateCameraNew)
        {
            // 에러 처리 수행을 함수 스코프로 승급
            bool HandleValidationError()
            {
                // Appends an error-marked copy to the caller's list as a side effect. Each failing
                // check calls this once and then returns, so at most one copy is added per
                // validation.
                var newCameraInfo = MarkAsHasError(cameraInfo);
                lstActivateCameraNew.Add(newCameraInfo);
                return false;
            }
            // The checks run in this order: RTSP port, live features, AI camera app, fisheye
            // location, re-ID support; GetFirstCgiErrorStatus mirrors it. RTSP port and features
            // must be present, so an unprocessed step also fails for them. The other three may be
            // null when their step was not processed.
            if (basicAttr == null)
            {
                HandleValidationError();
                return ValidationResult.CreateNonValid();
            }

            var (rtspSuccess, rtspPort) = GetResultOf(basicAttr.ProcessRtspPort, basicAttr.SuccessRtspPort, basicAttr.RtspPort);
            if (!rtspSuccess || rtspPort == null)
            {
                HandleValidationError();
                return ValidationResult.CreateNonValid();
            }

            var (featuresSuccess, features) = GetResultOfForClass(basicAttr.ProcessLiveFeature, basicAttr.SuccessLiveFeature, basicAttr.Features);
            if (!featuresSuccess || features == null)
            {
                HandleValidationError();
                return ValidationResult.CreateNonValid();
            }

            var (openAppSuccess, openAppName) = GetResultOfForClass(basicAttr.ProcessAICamera, basicAttr.SuccessAICamera, basicAttr.OpenAppName);
            if (!openAppSuccess)
            {
                HandleValidationError();
                return ValidationResult.CreateNonValid();
            }

            var (fisheyeSuccess, fisheEyeLocation) = GetResultOf(basicAttr.ProcessFisheyeLocation, basicAttr.SuccessFisheyeLocation, basicAttr.FisheyeLocation);
            if (!fisheyeSuccess)
            {
                HandleValidationError();
                return ValidationResult.CreateNonValid();
            }

            var (reIdSuccess, reIdSupport) = GetResultOf(basicAttr.ProcessREIDSupport, basicAttr.SuccessREIDSupport, basicAttr.REIDSupport);
            if (!reIdSuccess)
            {
                HandleValidationError();
                return ValidationResult.CreateNonValid();
            }

            // config 사용자 입력값이 있으면 우선, 없으면 카메라 측정값 fallback
            int fisheyeRotate = features.CameraSupportFeatureList?.Any(x => x.Id == "FISHEYE") == true
                ? (cameraInfo.FisheyeRotateDegree == int.MinValue ? basicAttr.RotateInPlace : cameraInfo.FisheyeRotateDegree)
                : int.MinValue;

            // For a camera listing FISHEYE, the configured degree wins unless it is the
            // int.MinValue marker, in which case the camera's RotateInPlace reading is used.
            // Cameras without FISHEYE always get int.MinValue. Example: config 180 gives 180, and
            // config int.MinValue with a camera reading of 90 gives 90.
            return ValidationResult.Create((int?)rtspPort,
                features,
                openAppName,
                (int?)fisheEyeLocation,
                (bool?)reIdSupport,
                fisheyeRotate);
        }
    }
}
