/*
 * Queries one camera over CGI and gathers its basic attributes into a CameraBasicAttribute. The
 * RTSP port, feature and fisheye setup requests go out in a single bulk call. Responses are
 * matched back to their requests by object identity and folded, one at a time, into the immutable
 * record through its With methods. A failing CGI call or parse ends the walk early with a partial
 * record, while a null response or cancellation ends it with null. Only when every response has
 * been handled does the separate AI camera check run, and its outcome is added last.
 */
using AICameraCommon.Filters;
using AICameraCommon.Models;
using PriviTec.CommandExecutor;
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Network;
using PriviTec.Parser;
using PriviTec.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AICameraCommon.Utils
{
    public class CameraBasicAttributeProvider
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The camera id, passed to every request builder and to the feature retriever.
        /// </summary>
        private readonly Guid m_camera;

        private readonly AccountInfo m_accountInfo;
        private readonly string m_ip;
        private readonly int m_port;
        private readonly uint m_channel;
        private readonly CameraCgiService m_cameraCgiService;
        private readonly CancellationToken m_ct;


        public CameraBasicAttributeProvider(Guid camera, AccountInfo accountInfo, string ip, int port, uint channel, CameraCgiService cameraCgiService = null, CancellationToken ct = default)
        {
            m_camera = camera;
            m_accountInfo = accountInfo;
            m_ip = ip;
            m_port = port;
            m_channel = channel;
            // A null service is replaced by a new CameraCgiService. The default token never
            // cancels.
            m_cameraCgiService = cameraCgiService ?? new CameraCgiService();
            m_ct = ct;
        }

        public async Task<CameraBasicAttribute> GetCameraBasicAttribute()
        {
            // The dictionary keeps each request object so that responses can be recognised by
            // reference. The AI check does not use CGI here, so there is no OpenApp entry.
            var request = new Dictionary<RequestType, CgiRequest>(3);
            var requestList = new List<CgiRequest>(3);

            //RtspPort
            request[RequestType.RtspPort] = CameraCommandExecutor.GetCgiRquestOfRTSPPort(m_camera, CameraCommandExecutor.GetHttpUrl(m_ip, m_port), m_accountInfo);
            requestList.Add(request[RequestType.RtspPort]);

            //Feature
            request[RequestType.LiveFeature] = CameraCommandExecutor.GetCgiRquestOfAttributes(m_camera, CameraCommandExecutor.GetHttpUrl(m_ip, m_port), m_accountInfo);
            requestList.Add(request[RequestType.LiveFeature]);

            //FisheyeLocation
            request[RequestType.FisheyeLocation] = CameraCommandExecutor.GetCgiRquestOfFisheyeSetup(m_camera, CameraCommandExecutor.GetHttpUrl(m_ip, m_port), m_accountInfo);
            requestList.Add(request[RequestType.FisheyeLocation]);

            // One bulk call carries all three requests. The loop below handles the responses in
            // the order this list returns them.
            var cgiResponseList = await m_cameraCgiService.GetCgiStringListBulk(requestList, m_ct);
            // The seed marks every group as unprocessed and unsuccessful with reason Cgi and error
            // None. Port and location start at -1, and features and app name at null.
            var cur = new CameraBasicAttribute(
                FailureReason.Cgi,
                CgiErrorType.None,
                false,
                false,
                FailureReason.Cgi,
                CgiErrorType.None,
                false,
                false,
                FailureReason.Cgi,
                CgiErrorType.None,
                false,
                false,
                FailureReason.Cgi,
                CgiErrorType.None,
                false,
                false,
                -1,
                null,
                null,
                -1);

            // The fisheye branch reads cur.Features, so it only sees fisheye support if the
            // feature response was handled earlier in this loop.
            foreach (var item in cgiResponseList)
            {
                // A single null entry discards everything gathered so far and returns null.
                if (item is null)
                {
                    return null;
                }
                else if (ReferenceEquals(request[RequestType.RtspPort], item.CgiRequest))
                {
                    // Cancellation is checked for each response and gives null rather than a
                    // partial record.
                    if (m_ct.IsCancellationRequested)
                    {
                        return null;
                    }
                    else
                    {
                        if (!item.Success)
                        {
                            // A CGI failure returns right away, storing the item's error status.
                            // Later responses and the AI check are skipped.
                            return cur.WithRtspPort(
                                FailureReason.Cgi,
                                item.ErrorStatus,
                                true,
                                false,
                                cur.RtspPort);
                        }
                        else
                        {
                            var port = NetworkCgiParser.GetRtspPort(item);
                            // The parser signals a port it could not read by returning -1.
                            if (port == -1)
                            {
                                return cur.WithRtspPort(
                                    FailureReason.Parse,
                                    cur.CgiErrorTypeRtspPort,
                                    true,
                                    false,
                                    cur.RtspPort);
                            }
                            else
                            {
                                // On success the seeded reason stays as it is, so callers should
                                // read the reason only when Success is false.
                                cur = cur.WithRtspPort(
                                    cur.FailureReasonRtspPort,
                                    cur.CgiErrorTypeRtspPort,
                                    true,
                                    true,
                                    port);
                            }
                        }
                    }
                }
                else if (ReferenceEquals(request[RequestType.LiveFeature], item.CgiRequest))
                {
                    if (m_ct.IsCancellationRequested)
                    {
                        return null;
                    }
                    else
                    {
                        if (!item.Success)
                        {
                            return cur.WithLiveFeature(
                                FailureReason.Cgi,
                                item.ErrorStatus,
                                true,
                                false,
                                cur.Features);
                        }
                        else
                        {
                            // Parsing features may issue further requests. The URL uses item.Ip
                            // with m_port, and m_channel selects which channel's features to read.
                            var result = await CameraFeatureRetriever.GetCameraFeatures(m_camera, item, CameraCommandExecutor.GetHttpUrl(item.Ip, m_port), m_channel, m_ct);
                            // An attribute parse failure logs the message if there is one and
                            // returns with reason Parse.
                            if (result.AttributeParseSuccess == AttributeResponse.False)
                            {
                                #region ILogger
                                if (!(result.ErrorMessage is null))
                                {
                                    m_logger.WriteDebug($"Failed to TryParseAttributesXml : {result.ErrorMessage}");
                                }
                                #endregion
                                return cur.WithLiveFeature(
                                    FailureReason.Parse,
                                    cur.CgiErrorTypeLiveFeature,
                                    true,
                                    false,
                                    cur.Features);
                            }
                            else
                            {
                                // IR and WiseStreamIII failures are only logged. The step still
                                // counts as processed, and its Success comes from
                                // result.IsSuccess.
                                if (result.IRSuccess == AttributeResponse.False)
                                {
                                    m_logger.WriteDebug($"GetIRLedFeatureIfSupportPerChannel failed");
                                }
                                if (result.WiseStreamIIISuccess == AttributeResponse.False)
                                {
                                    m_logger.WriteDebug($"GetAISupportEnablePerChannel failed");
                                }
                                cur = cur.WithLiveFeature(
                                    cur.FailureReasonLiveFeature,
                                    cur.CgiErrorTypeLiveFeature,
                                    true,
                                    result.IsSuccess,
                                    result.FeatureCollection);
                            }
                        }
                    }
                }
                else if (ReferenceEquals(request[RequestType.FisheyeLocation], item.CgiRequest))
                {
                    // If Features is null, its list is null, or no entry has Id "FISHEYE", the
                    // step is marked processed and failed with reason Parse. The response is not
                    // read, and the loop goes on to the next item.
                    if (!(cur.Features?.CameraSupportFeatureList?.Any(x => x.Id == "FISHEYE") ?? false))
                    {
                        cur = cur.WithFisheyeLocation(
                                    FailureReason.Parse,
                                    cur.CgiErrorTypeFisheyeLocation,
                                    true,
                                    false,
                                    cur.FisheyeLocation);
                    }
                    else
                    {
                        if (m_ct.IsCancellationRequested)
                        {
                            return null;
                        }
                        else
                        {
                            if (!item.Success)
                            {
                                return cur.WithFisheyeLocation(
                                    FailureReason.Cgi,
                                    item.ErrorStatus,
                                    true,
                                    false,
                                    cur.FisheyeLocation);
                            }
                            else
                            {
                                // The parser's position is stored as it comes back, without
                                // checking for -1.
                                cur = cur.WithFisheyeLocation(
                                    cur.FailureReasonFisheyeLocation,
                                    cur.CgiErrorTypeFisheyeLocation,
                                    true,
                                    true,
                                    ImageCgiParser.GetCameraPosition(item));
                            }
                        }
                    }
                }
            }

            // Only reached when no early return happened, so a partial record never goes through
            // the AI check.
            return await CheckAICamera(cur);
        }

        private async Task<CameraBasicAttribute> CheckAICamera(CameraBasicAttribute cur)
        {
            // Runs a separate check with the stored IP and port, the channel cast to int, and the
            // account's id and password.
            var res = await new AICameraDeterminer(m_ip, (int)m_channel, m_port, m_accountInfo.Id, m_accountInfo.Password).CheckCameraType();
            if (!res.Success)
            {
                // If the check fails, the AI group gets reason Cgi with DataFormatNotMatched, and
                // OpenAppName stays null.
                return cur.WithAICamera(FailureReason.Cgi,
                                CgiErrorType.DataFormatNotMatched,
                                true,
                                false,
                null);
            }
            if (res.CameraType.IsAICamera == AiCameraType.True)
            {
                // An AI camera counts as a success with no app name.
                return cur.WithAICamera(
                            cur.FailureReasonAICamera,
                            cur.CgiErrorTypeAICamera,
                            true,
                            true,
                            null);
            }
            else
            {
                // Any other camera whose check succeeded stores its open app id as text. This is
                // the only case in which OpenAppName is not null.
                return cur.WithAICamera(
                            cur.FailureReasonAICamera,
                            cur.CgiErrorTypeAICamera,
                            true,
                            true,
                            res.CameraType.OpenAppId.ToString());
            }
        }
    }
}
