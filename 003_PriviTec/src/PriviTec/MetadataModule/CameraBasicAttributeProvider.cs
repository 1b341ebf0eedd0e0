/*
 * Collects a camera's basic attributes (RTSP port, live feature set, fisheye position, per-channel
 * rotate-in-place value and AI camera details) by sending a batch of CGI requests and folding each
 * response into a CameraBasicAttribute through its With* methods, reassigning the result each
 * time. GetCameraBasicAttribute is the entry point: it matches each bulk response back to its
 * request, returns early with a partial result when a required response fails, and otherwise
 * passes the result to CheckAICamera. CheckAICamera classifies the camera with AICameraDeterminer
 * and, for AI cameras, calls the image-transfer and sound-classification fetchers, which send more
 * per-app requests and pick the block for the configured channel from JSON or XML replies. Every
 * request uses the constructor's address, port, credentials, channel and cancellation token. The
 * per-app helpers log and swallow exceptions, returning null or false, so one app's failure does
 * not stop the others.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using System.Xml.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriviTec.CommandExecutor;
using PriviTec.Models;
using PriviTec.Network;
using PriviTec.Parser;
using PriviTec.Utils;
using PriviTec.Log;

namespace PriviTec.MetadataModule
{
    public class CameraBasicAttributeProvider
    {
        /// <summary>
        /// Case-insensitive set of app names that may query their own sound-classification
        /// capability when the camera does not advertise a SoundDetectDevice feature; only
        /// IsSoundClassificationSupportedApp reads it.
        /// </summary>
        private static readonly HashSet<string> m_soundClassificationSupportedApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WiseAI",
            "WiseSound"
        };

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Connection context reused by every request this instance issues; none of it changes
        /// after construction, so one instance serves one camera channel.
        /// </summary>
        private readonly Guid m_camera;
        private readonly AccountInfo m_accountInfo;
        private readonly string m_ip;
        private readonly int m_port;
        private readonly uint m_channel;
        private readonly CameraCgiService m_cameraCgiService;
        /// <summary>
        /// Passed to every CGI call; GetCameraBasicAttribute also checks it while handling
        /// responses and returns null once cancellation is requested.
        /// </summary>
        private readonly CancellationToken m_ct;

        /// <summary>
        /// The REID modes are only forwarded to AICameraDeterminer in CheckAICamera; nothing else
        /// here reads them.
        /// </summary>
        private readonly REIDPersonMode m_reidPersonMode;
        private readonly REIDFaceMode m_reidFaceMode;

        /// <summary>
        /// Only stores its arguments; no request is sent until GetCameraBasicAttribute is called.
        /// </summary>
        public CameraBasicAttributeProvider(Guid camera,
            AccountInfo accountInfo,
            string ip,
            int port,
            uint channel,
            CameraCgiService cameraCgiService = null,
            CancellationToken ct = default,
            REIDPersonMode reidPersonMode = REIDPersonMode.On,
            REIDFaceMode reidFaceMode = REIDFaceMode.NotConsented_Off)
        {
            m_camera = camera;
            m_accountInfo = accountInfo;
            m_ip = ip;
            m_port = port;
            m_channel = channel;

            m_reidPersonMode = reidPersonMode;
            m_reidFaceMode = reidFaceMode;

            // A missing service is replaced with a new CameraCgiService, so m_cameraCgiService is
            // never null after construction.
            if (cameraCgiService == null)
            {
                cameraCgiService = new CameraCgiService();
            }

            m_cameraCgiService = cameraCgiService;
            m_ct = ct;
        }

        /// <summary>
        /// Returns null if any bulk response is null or cancellation is seen while handling a
        /// response. Returns a partial result, without the AI check, if the RTSP, live-feature or
        /// supported fisheye request fails. Otherwise returns the result completed by
        /// CheckAICamera.
        /// </summary>
        public async Task<CameraBasicAttribute> GetCameraBasicAttribute()
        {
            // The dictionary lets each response be matched back to its request object; the
            // rotate-in-place request is kept in its own variable instead, and requestList fixes
            // the order passed to the bulk call.
            var requests = new Dictionary<RequestType, CgiRequest>(4);
            var requestList = new List<CgiRequest>(4);

            // Every request is built against the same http URL made from ip and port; only the
            // rotate-in-place request also carries the channel.
            requests[RequestType.RtspPort] = CameraCGIRequestHelper.GetCgiRquestOfRTSPPort(m_camera, CameraCGIRequestHelper.GetHttpUrl(m_ip, m_port), m_accountInfo); requestList.Add(requests[RequestType.RtspPort]);
            requests[RequestType.LiveFeature] = CameraCGIRequestHelper.GetCgiRquestOfAttributes(m_camera, CameraCGIRequestHelper.GetHttpUrl(m_ip, m_port), m_accountInfo); requestList.Add(requests[RequestType.LiveFeature]);
            requests[RequestType.FisheyeLocation] = CameraCGIRequestHelper.GetCgiRquestOfFisheyeSetup(m_camera, CameraCGIRequestHelper.GetHttpUrl(m_ip, m_port), m_accountInfo); requestList.Add(requests[RequestType.FisheyeLocation]);
            var rotateInPlaceRequest = CameraCGIRequestHelper.GetCgiRequestOfRotateInPlace(m_camera, CameraCGIRequestHelper.GetHttpUrl(m_ip, m_port), m_accountInfo, (int)m_channel); requestList.Add(rotateInPlaceRequest);

            // All four requests go out in one bulk call; the loop below handles responses in the
            // order returned, which matters only for the fisheye branch.
            var responses = await m_cameraCgiService.GetCgiStringListBulk(requestList, m_ct);

            // Starting value: five groups of failure reason Cgi, status OK and two false flags,
            // followed by zero, null, null, zero and false; each branch below replaces only its
            // own part and passes the current values back for the rest.
            CameraBasicAttribute result = new CameraBasicAttribute(FailureReason.Cgi, HttpStatusCode.OK, false, false, FailureReason.Cgi, HttpStatusCode.OK, false, false, FailureReason.Cgi, HttpStatusCode.OK, false, false, FailureReason.Cgi, HttpStatusCode.OK, false, false, FailureReason.Cgi, HttpStatusCode.OK, false, false, 0, null, null, 0, false);

            foreach (var response in responses)
            {
                // A single null entry discards everything gathered so far and the caller gets
                // null.
                if (response == null) return null;

                if (requests[RequestType.RtspPort] == response.CgiRequest)
                {
                    // Cancellation is checked per response, after the bulk call has already
                    // returned, and yields null rather than a partial result.
                    if (m_ct.IsCancellationRequested) return null;

                    if (!response.Success)
                    {
                        // A failed request returns at once with flags true, false and the port
                        // left at its starting value; later responses and the AI check are
                        // skipped.
                        return result.WithRtspPort(FailureReason.Cgi, response.ErrorStatus, true, false, result.RtspPort);
                    }

                    var rtspPort = NetworkCgiParser.GetRtspPort(response);
                    // The parser's -1 marks an unparsable port; the status is then forced to
                    // BadRequest and the reason to Parse.
                    if (rtspPort == -1)
                    {
                        return result.WithRtspPort(FailureReason.Parse, HttpStatusCode.BadRequest, true, false, result.RtspPort);
                    }

                    // Keeps the existing failure reason, still the starting Cgi, while the flags
                    // true, true record the port as obtained.
                    result = result.WithRtspPort(result.FailureReasonRtspPort, response.ErrorStatus, true, true, rtspPort);
                }
                else if (requests[RequestType.LiveFeature] == response.CgiRequest)
                {
                    if (m_ct.IsCancellationRequested) return null;

                    if (!response.Success)
                    {
                        return result.WithLiveFeature(FailureReason.Cgi, response.ErrorStatus, true, false, result.Features);
                    }

                    // The feature lookup builds its URL from the response's Ip rather than m_ip,
                    // with the same port and channel.
                    var cameraFeatureResponse = await CameraFeatureRetriever.GetCameraFeatures(m_camera, response, CameraCGIRequestHelper.GetHttpUrl(response.Ip, m_port), m_channel, m_ct);

                    // Only a failed attribute parse ends the method here; the IR and WiseStream
                    // failures below are just logged and the features are still stored.
                    if (cameraFeatureResponse.AttributeParseSuccess == AttributeResponse.Fail)
                    {
                        if (cameraFeatureResponse.ErrorMessage != null)
                        {
                            m_logger.WriteDebug($"Failed to TryParseAttributesXml : {cameraFeatureResponse.ErrorMessage}");
                        }
                        return result.WithLiveFeature(FailureReason.Parse, response.ErrorStatus, true, false, result.Features);
                    }

                    if (cameraFeatureResponse.IRSuccess == AttributeResponse.Fail)
                    {
                        m_logger.WriteDebug("GetIRLedFeatureIfSupportPerChannel failed");
                    }

                    if (cameraFeatureResponse.WiseStreamIIISuccess == AttributeResponse.Fail)
                    {
                        m_logger.WriteDebug("GetAISupportEnablePerChannel failed");
                    }

                    // The success flag comes from the feature response's IsSuccess, so it can be
                    // false even though no early return happened.
                    result = result.WithLiveFeature(result.FailureReasonLiveFeature, response.ErrorStatus, true, cameraFeatureResponse.IsSuccess, cameraFeatureResponse.FeatureCollection);
                }
                else if (requests[RequestType.FisheyeLocation] == response.CgiRequest)
                {
                    // result.Features is set only by the live-feature branch, so if this response
                    // comes before that one, Features is still null and the camera is treated as
                    // having no FISHEYE feature. The Id match is case-sensitive.
                    if (!(result.Features?.CameraSupportFeatureList?.Any(x => x.Id == "FISHEYE") == true))
                    {
                        // Fisheye feature is not supported 
                        result = result.WithFisheyeLocation(FailureReason.Parse, response.ErrorStatus, false, false, result.FisheyeLocation);
                    }
                    else
                    {
                        if (m_ct.IsCancellationRequested) return null;

                        if (!response.Success)
                        {
                            return result.WithFisheyeLocation(FailureReason.Cgi, response.ErrorStatus, true, false, result.FisheyeLocation);
                        }

                        // The parsed camera position is stored without any parse-failure check,
                        // unlike the RTSP port.
                        result = result.WithFisheyeLocation(result.FailureReasonFisheyeLocation, response.ErrorStatus, true, true, ImageCgiParser.GetCameraPosition(response));

                    }
                }
                else if (rotateInPlaceRequest == response.CgiRequest)
                {
                    if (m_ct.IsCancellationRequested) return null;

                    // A failed or empty rotate reply does not stop the method: int.MinValue is
                    // stored and the loop moves on to the next response.
                    if (!response.Success || string.IsNullOrEmpty(response.Contents))
                    {
                        result = result.WithRotateInPlace(int.MinValue);
                        continue;
                    }

                    int rotateInPlaceValue = int.MinValue;
                    // The reply is read as key=value lines; with m_channel 2 the wanted key is
                    // Channel.2.RotateInPlace, compared case-insensitively after trimming.
                    var targetKey = $"Channel.{m_channel}.RotateInPlace";
                    // Splitting on both \n and \r with empty entries removed handles CRLF, LF and
                    // CR line endings alike.
                    foreach (var line in response.Contents.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var eqIdx = line.IndexOf('=');
                        if (eqIdx < 0) continue;
                        if (!line.Substring(0, eqIdx).Trim().Equals(targetKey, StringComparison.OrdinalIgnoreCase)) continue;

                        // The value is parsed as an invariant-culture float and rounded with
                        // Math.Round's default to-even rule: 90.4 becomes 90, 2.5 becomes 2, 3.5
                        // becomes 4. Only the first matching line is used; an unparsable value
                        // still ends the search and leaves int.MinValue.
                        if (double.TryParse(line.Substring(eqIdx + 1).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                        {
                            rotateInPlaceValue = (int)Math.Round(d);
                        }
                        break;
                    }
                    result = result.WithRotateInPlace(rotateInPlaceValue);
                }
                else
                {
                    // Responses whose request matches none of the four are ignored.
                    continue;
                }
            }

            // Reached only when no earlier response caused a return, so the AI check never runs on
            // a partial result.
            result = await CheckAICamera(result);

            return result;
        }

        /// <summary>
        /// Classifies the camera and fills the AI-related parts of the result; the AI group's
        /// success flag is false only when the type check itself failed.
        /// </summary>
        private async Task<CameraBasicAttribute> CheckAICamera(CameraBasicAttribute cur)
        {
            var determiner = new AICameraDeterminer(m_ip, (int)m_channel, m_port, m_accountInfo.Id, m_accountInfo.Password, m_reidPersonMode, m_reidFaceMode);
            // The features from the live-feature step feed the type check; they may be null if
            // that step stored none.
            CameraTypeGetResult camType = await determiner.CheckCameraType(cur.Features);

            // The raw type result is attached before any branch, so it is present even when
            // classification failed.
            cur = cur.WithCameraTypeResult(camType);

            // A failed type check ends here with reason Cgi and no app id; installed apps and
            // image or sound data are not fetched.
            if (camType.Success is false)
            {
                return cur.WithAICamera(FailureReason.Cgi, camType.StatusCode, true, false, null);
            }

            // A camera classified as No counts as a successful check with a null app id.
            if (camType.CameraType.IsAICamera is AiCameraType.No)
            {
                return cur.WithAICamera(cur.FailureReasonAICamera, camType.StatusCode, true, true, null);
            }

            // REID support is recorded only when the primary app is WiseAI; for other apps that
            // part of the result stays as it was.
            if (camType.CameraType.OpenAppId is OpenAppIdEnum.WiseAI)
            {
                cur = cur.WithREIDSupport(cur.FailureReasonAICamera, camType.StatusCode, true, true, camType.CameraType.REIDSupport == REIDSupport.Yes);
            }
            // Installed app ids are recorded for any camera that passed the check and is not
            // classified No; they may be null, which the log line below allows for.
            cur = cur.WithInstalledOpenAppIds(camType.CameraType.InstalledAppIds);

            m_logger.WriteDebug($"WithInstalledOpenAppIds {m_ip}: [{string.Join(",", camType.CameraType.InstalledAppIds ?? new List<string>())}]");

            // Image and sound data are fetched only when IsAICamera is exactly Yes; any other
            // value not caught above goes straight to the final WithAICamera.
            if (camType.CameraType.IsAICamera is AiCameraType.Yes)
            {
                // Open Obj/Sound Only
                string primaryApp = camType.CameraType.OpenAppId.ToString();
                // The primary app's enum name becomes the app id for later requests; if it is
                // None, the image-transfer step uses the firmware CGI path instead.
                var primaryAppList = new List<string> { primaryApp };

                // Add WiseSound to fetch list if installed and primary app is WiseAI
                if (primaryApp == OpenAppIdEnum.WiseAI.ToString() &&
                    camType.CameraType.InstalledAppIds?.Any(appId => string.Equals(appId, OpenAppIdEnum.WiseSound.ToString(), StringComparison.OrdinalIgnoreCase)) == true)
                {
                    // Example: primary WiseAI with installed ids [wisesound] gives [WiseAI,
                    // WiseSound], since the installed-id check ignores case.
                    primaryAppList.Add(OpenAppIdEnum.WiseSound.ToString());
                }

                // Both fetchers get the same list, and each adds entries only when at least one
                // app yields one, so earlier entries on cur remain when a fetch yields nothing.
                cur = await FetchAllAppImageTransferDataAsync(cur, primaryAppList);
                cur = await FetchAllSoundClassificationDataAsync(cur, primaryAppList);
            }

            // Stores the primary app's enum name as the AI camera's app id, with the current
            // failure reason and flags true, true.
            return cur.WithAICamera(cur.FailureReasonAICamera, camType.StatusCode, true, true, camType.CameraType.OpenAppId.ToString());
        }

        /// <summary>
        /// Fetches ImageTransfer data uniformly for all camera app types (None, WiseAI, WiseSound).
        /// Calls RequestOpenAppImageTransferOptions then RequestOpenAppImageTransfer based on app type.
        /// </summary>
        private async Task<CameraBasicAttribute> FetchAllAppImageTransferDataAsync(CameraBasicAttribute cur, List<string> appIds)
        {
            m_logger.WriteDebug($"FetchAllImage {m_ip}: apps=[{string.Join(",", appIds ?? new List<string>())}]");

            // A null or empty list returns cur unchanged without sending any requests.
            if (appIds == null || appIds.Count == 0)
                return cur;

            var entries = new List<AppImageTransferEntry>();

            // Apps are handled one at a time and awaited in order; a null entry from either helper
            // is skipped, so one failing app does not drop the others.
            foreach (var appName in appIds)
            {
                // "None" = use FW metaimagetransfer CGI
                if (string.Equals(appName, OpenAppIdEnum.None.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    // The firmware path takes no app name; its entry is labelled DetectionShot.
                    var entry = await TryFetchFWImageTransferEntry();
                    if (entry != null)
                        entries.Add(entry);
                    continue;
                }

                var appEntry = await TryFetchAppImageTransferEntry(appName);
                m_logger.WriteDebug($"FetchAllImage {m_ip}: app={appName}, entry={(appEntry == null ? "null" : "supported=[" + string.Join(",", appEntry.SupportedObjectTypes ?? new List<string>()) + "]")}");
                if (appEntry != null)
                    entries.Add(appEntry);
            }

            // With no entries the result is returned unchanged rather than given an empty list.
            return entries.Count > 0 ? cur.WithAppImageTransferEntries(entries) : cur;
        }

        /// <summary>
        /// Fetches ImageTransfer options and state for a single AI app.
        /// Returns an entry with empty object type lists if the app doesn't support objectImage,
        /// and null if the fetch fails.
        /// </summary>
        private async Task<AppImageTransferEntry> TryFetchAppImageTransferEntry(string appName)
        {
            try
            {
                var httpUrl = CameraCGIRequestHelper.GetHttpUrl(m_ip, m_port);
                // The options reply is JSON; only the block whose Channel equals this instance's
                // channel is used, and the first one wins if several match.
                var optionsResponse = await CameraCommandExecutor.RequestOpenAppImageTransferOptions(m_camera, httpUrl, m_accountInfo, m_ct, appName);

                var supportedObjectTypes = new List<string>();
                if (optionsResponse?.Success is true && !string.IsNullOrEmpty(optionsResponse.Contents))
                {
                    var optionsResult = JsonConvert.DeserializeObject<WiseAIImageTransferOptionsResponse>(optionsResponse.Contents);
                    var channelOption = optionsResult?.ImageTransferOptions?.FirstOrDefault(o => o.Channel == (int)m_channel);
                    if (channelOption?.ObjectTypes != null)
                    {
                        supportedObjectTypes = channelOption.ObjectTypes;
                    }
                }

                // WiseAI/WiseSound only support objectImage events — skip if no supported types
                if (supportedObjectTypes.Count == 0)
                {
                    // An app without supported types still yields an entry, with quality -1 and
                    // Base64ObjectImage false, so it stays listed; the state request is skipped.
                    return new AppImageTransferEntry
                    {
                        AppName = appName,
                        SupportedObjectTypes = new List<string>(),
                        EnabledObjectTypes = new List<string>(),
                        ImageQuality = -1,
                        Base64ObjectImage = false
                    };
                }

                var stateResponse = await CameraCommandExecutor.RequestOpenAppImageTransfer(m_camera, httpUrl, m_accountInfo, m_ct, appName);

                var enabledObjectTypes = new List<string>();
                // These defaults, 45 and true, are kept when the state request fails, returns no
                // content or has no block for this channel.
                int imageQuality = 45;
                bool base64ObjectImage = true;
                if (stateResponse?.Success is true && !string.IsNullOrEmpty(stateResponse.Contents))
                {
                    var stateResult = JsonConvert.DeserializeObject<WiseAIImageTransferStateResponse>(stateResponse.Contents);
                    var channelState = stateResult?.ImageTransfer?.FirstOrDefault(s => s.Channel == (int)m_channel);
                    if (channelState != null)
                    {
                        imageQuality = channelState.ImageQuality;
                        base64ObjectImage = channelState.Base64ObjectImage;
                        // Enabled types are copied only when the channel's Enable flag is set; a
                        // disabled channel reports an empty enabled list but keeps its quality and
                        // base64 setting.
                        if (channelState.Enable && channelState.ObjectTypes != null)
                        {
                            enabledObjectTypes = channelState.ObjectTypes;
                        }
                    }
                }

                return new AppImageTransferEntry
                {
                    AppName = appName,
                    SupportedObjectTypes = supportedObjectTypes,
                    EnabledObjectTypes = enabledObjectTypes,
                    ImageQuality = imageQuality,
                    Base64ObjectImage = base64ObjectImage
                };
            }
            catch (Exception ex)
            {
                // Any exception, such as a JSON parse error, is logged and turned into null, which
                // the caller skips.
                m_logger.WriteDebug($"[ImageTransfer] Fetch failed for app '{appName}' - Camera={m_camera}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fetches SoundClassification data for the given AI apps.
        /// Fetches when the camera has a sound detect device, or for WiseAI/WiseSound when supportSoundClassification capability is true.
        /// </summary>
        private async Task<CameraBasicAttribute> FetchAllSoundClassificationDataAsync(CameraBasicAttribute cur, List<string> installedAppIds)
        {
            // Check the channel capabilities for SoundDetectDevice
            var hasSoundDetectDevice = cur.Features?.FindFeature("SoundDetectDevice") != null;

            m_logger.WriteDebug($"FetchAllSound {m_ip}: hasSoundDetectDevice={hasSoundDetectDevice}, apps=[{string.Join(",", installedAppIds ?? new List<string>())}]");
            var entries = new List<AppSoundClassificationEntry>();

            // A null list sends no requests and leaves cur unchanged.
            if (installedAppIds != null)
            {
                foreach (var appName in installedAppIds)
                {
                    // A SoundDetectDevice feature on the camera makes every listed app eligible;
                    // without it, only WiseAI and WiseSound are considered, each after its own
                    // capability request.
                    bool shouldFetch = hasSoundDetectDevice;

                    // If SoundDetectDevice is not advertised (e.g. some WiseSound cameras), check each app's capability
                    if (!shouldFetch && IsSoundClassificationSupportedApp(appName))
                    {
                        // Example: no SoundDetectDevice and list [WiseAI, WiseSound] gives two
                        // capability requests, and only apps whose capability reports sound
                        // classification get options and state requests.
                        shouldFetch = await CheckWiseAISoundClassificationCapabilityAsync(appName);
                    }

                    m_logger.WriteDebug($"FetchAllSound {m_ip}: app={appName}, shouldFetch={shouldFetch}");
                    if (shouldFetch)
                    {
                        var entry = await TryFetchAppSoundClassificationEntryAsync(appName);
                        m_logger.WriteDebug($"FetchAllSound {m_ip}: app={appName}, entry={(entry == null ? "null" : "supported=[" + string.Join(",", entry.SupportedSoundTypes ?? new List<string>()) + "], enabled=[" + string.Join(",", entry.EnabledSoundTypes ?? new List<string>()) + "]")}");
                        if (entry != null)
                            entries.Add(entry);
                    }
                }
            }

            // With no entries the result is returned unchanged.
            return entries.Count > 0 ? cur.WithAppSoundClassificationEntries(entries) : cur;
        }

        private static bool IsSoundClassificationSupportedApp(string appName)
        {
            // Null or whitespace names return false before the set lookup; the lookup ignores
            // case, so wiseai counts.
            return !string.IsNullOrWhiteSpace(appName) && m_soundClassificationSupportedApps.Contains(appName);
        }

        /// <summary>
        /// Checks if a WiseAI app supports supportSoundClassification via GetCapability.
        /// Returns true if the capability is supported.
        /// </summary>
        private async Task<bool> CheckWiseAISoundClassificationCapabilityAsync(string appName)
        {
            try
            {
                var httpUrl = CameraCGIRequestHelper.GetHttpUrl(m_ip, m_port);
                var response = await CameraCommandExecutor.RequestOpenAppCapability(m_camera, httpUrl, m_accountInfo, m_ct, appName);

                m_logger.WriteDebug($"Capability {m_ip}/{appName}: Success={response?.Success}");
                // Returns true if any capability entry in the JSON reply has SoundClassification
                // set; a failed request, empty content or missing capability list gives false.
                if (response?.Success is true && !string.IsNullOrEmpty(response.Contents))
                {
                    var capabilityResult = JsonConvert.DeserializeObject<OpenSdkWiseAi>(response.Contents);
                    var result = capabilityResult?.Capabilities?.Any(c => c.SoundClassification) == true;
                    m_logger.WriteDebug($"Capability {m_ip}/{appName}: parsed SoundClassification={result}, CapabilitiesCount={capabilityResult?.Capabilities?.Count}");
                    return result;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Exceptions also give false, so the app is simply not fetched.
                m_logger.WriteDebug($"Capability {m_ip}/{appName}: exception={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Fetches SoundClassification options and state for a single AI app.
        /// </summary>
        private async Task<AppSoundClassificationEntry> TryFetchAppSoundClassificationEntryAsync(string appName)
        {
            try
            {
                var httpUrl = CameraCGIRequestHelper.GetHttpUrl(m_ip, m_port);

                // 1. Get sound classification options (supported sound types)
                var optionsResponse = await CameraCommandExecutor.RequestOpenAppSoundClassificationOptions(m_camera, httpUrl, m_accountInfo, m_ct, appName);
                m_logger.WriteDebug($"SoundOptions {m_ip}/{appName}: Success={optionsResponse?.Success}");

                // Supported types come from the first options block for this channel.
                var supportedSoundTypes = new List<string>();
                if (optionsResponse?.Success is true && !string.IsNullOrEmpty(optionsResponse.Contents))
                {
                    var optionsResult = JsonConvert.DeserializeObject<WiseAISoundClassificationOptionsResponse>(optionsResponse.Contents);
                    var channelOption = optionsResult?.SoundClassificationOptions?.FirstOrDefault(o => o.Channel == (int)m_channel);
                    if (channelOption?.SoundTypes != null)
                    {
                        supportedSoundTypes = channelOption.SoundTypes;
                    }
                }

                // Unlike image transfer, an app with no supported sound types yields null and is
                // left out of the result entirely.
                if (supportedSoundTypes.Count == 0)
                {
                    return null;
                }

                // 2. Get sound classification state (enabled sound types)
                var stateResponse = await CameraCommandExecutor.RequestOpenAppSoundClassification(m_camera, httpUrl, m_accountInfo, m_ct, appName);
                m_logger.WriteDebug($"SoundState {m_ip}/{appName}: Success={stateResponse?.Success}");

                var enabledSoundTypes = new List<string>();
                if (stateResponse?.Success is true && !string.IsNullOrEmpty(stateResponse.Contents))
                {
                    var stateResult = JsonConvert.DeserializeObject<WiseAISoundClassificationStateResponse>(stateResponse.Contents);
                    var channelState = stateResult?.SoundClassification?.FirstOrDefault(s => s.Channel == (int)m_channel);
                    // Enabled types are taken only when the channel block exists, is enabled and
                    // lists types; otherwise the entry reports its supported types with an empty
                    // enabled list, including when the state request fails.
                    if (channelState?.Enable == true && channelState.SoundTypes != null)
                    {
                        enabledSoundTypes = channelState.SoundTypes;
                    }
                }

                return new AppSoundClassificationEntry
                {
                    AppName = appName,
                    SupportedSoundTypes = supportedSoundTypes,
                    EnabledSoundTypes = enabledSoundTypes
                };
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into null, which the caller skips.
                m_logger.WriteDebug($"[SoundClassification] Fetch failed for app '{appName}' - Camera={m_camera}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fetches FW metaimagetransfer SupportObjectTypes + current ObjectTypes.
        /// Used when the app id is None.
        /// </summary>
        private async Task<AppImageTransferEntry> TryFetchFWImageTransferEntry()
        {
            try
            {
                var httpUrl = CameraCGIRequestHelper.GetHttpUrl(m_ip, m_port);
                // Supported types come from an XML reply here, while the current state below is
                // read as JSON.
                var optionsResponse = await CameraCommandExecutor.RequestMetaimagetransferObjectTypes(m_camera, httpUrl, m_accountInfo, m_ct);

                var supportedObjectTypes = new List<string>();
                if (optionsResponse?.Success is true && !string.IsNullOrEmpty(optionsResponse.Contents))
                {
                    var raw = optionsResponse.Contents;
                    try
                    {
                        var doc = XDocument.Parse(raw);
                        // Collects the value attribute of every entry element under any parameter
                        // element named ObjectTypes, then drops blanks and case-insensitive
                        // duplicates: entries Person, person and an empty value give [Person].
                        var types = doc.Descendants("parameter")
                            .Where(p => (string)p.Attribute("name") == "ObjectTypes")
                            .Descendants("entry")
                            .Select(e => (string)e.Attribute("value"));
                        supportedObjectTypes = types?.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
                    }
                    catch
                    {
                        // Malformed XML is logged with the raw reply and leaves the supported list
                        // empty, which makes the method return null below.
                        m_logger.WriteDebug($"XML Parsing error occurred. : {raw}");
                    }
                }

                // No supported types means no firmware entry at all.
                if (supportedObjectTypes.Count == 0)
                    return null;

                // The state request takes the channel explicitly, unlike the options request
                // above.
                var stateResponse = await CameraCommandExecutor.RequestCgiImageTransfer(m_camera, httpUrl, m_channel, m_accountInfo, m_ct);
                var enabledObjectTypes = new List<string>();
                bool base64ObjectImage = true;

                if (stateResponse?.Success is true && !string.IsNullOrEmpty(stateResponse.Contents))
                {
                    var stateResult = JsonConvert.DeserializeObject<MetaImageTransferStateResponse>(stateResponse.Contents);
                    var channelState = stateResult?.ImageTransfer?.FirstOrDefault(s => s.Channel == (int)m_channel);
                    // Enabled types are taken from the channel block whenever one is found; no
                    // Enable flag is checked on this path.
                    if (channelState != null)
                    {
                        base64ObjectImage = channelState.Base64ObjectImage;
                        enabledObjectTypes = channelState.ObjectTypes;
                    }
                }

                // The entry is always named DetectionShot, and ImageQuality is not assigned here.
                return new AppImageTransferEntry
                {
                    AppName = "DetectionShot",
                    SupportedObjectTypes = supportedObjectTypes,
                    EnabledObjectTypes = enabledObjectTypes,
                    Base64ObjectImage = base64ObjectImage
                };
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into null, which the caller skips.
                m_logger.WriteDebug($"[ImageTransfer] Fetch failed for DetectionShot - Camera={m_camera}: {ex.Message}");
                return null;
            }
        }
    }
}
