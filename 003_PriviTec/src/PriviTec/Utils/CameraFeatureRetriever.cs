/*
 * Builds the feature set a camera supports on one channel. A behavior response is first parsed
 * into a feature collection. If IRLED or WiseStream is present, follow-up CGI requests go out in
 * one bulk call, and the replies are matched back to their requests by object identity through
 * cgiRequestMap. The IR reply can replace the IRLED values with the modes the camera reports. A
 * WiseStream reply that mentions AISupportEnable adds a WiseStreamIII feature carrying
 * WiseStream's values. Each feature's outcome goes into IRSuccess or WiseStreamIIISuccess.
 * IsSuccess turns false on any Fail, while NotSupport leaves it true.
 */
using PriviTec.CommandExecutor;
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Network;
using PriviTec.Parser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PriviTec.Utils
{
    public class CameraFeatureRetriever
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly CameraCgiService m_cameraCgiService = new CameraCgiService();

        private enum FeatureName
        {
            IRLed,
            WIseStreamIII
        }

        /// <summary>
        /// On a parse failure this returns IsSuccess false with AttributeParseSuccess Fail. When
        /// neither feature exists it returns success with string.Empty as the id, not the parsed
        /// id.
        /// </summary>
        public static async Task<CameraFeatureResoponse> GetCameraFeatures(Guid camera, CgiResponse cgiResponse, string addr, uint channel, CancellationToken ct)
        {
            if (!AttributesParser.TryParseBehaviorXml(cgiResponse, channel, out CameraSupportFeatureCollection featureCollection, out string id))
            {
                return new CameraFeatureResoponse(featureCollection, id, false)
                {
                    AttributeParseSuccess = AttributeResponse.Fail
                };
            }

            var irLedFeature = featureCollection.CameraSupportFeatureList.FirstOrDefault(x => x.Id == "IRLED");
            var wiseStreamIIIFeature = featureCollection.CameraSupportFeatureList.FirstOrDefault(x => x.Id == "WiseStream");

            if (irLedFeature == null && wiseStreamIIIFeature == null)
            {
                return new CameraFeatureResoponse(featureCollection, string.Empty, true);
            }

            // The map records which request belongs to which feature, and the list holds the
            // requests actually sent, at most two.
            var cgiRequestMap = new Dictionary<FeatureName, CgiRequest>(2);
            var cgiRequestList = new List<CgiRequest>(2);

            var ret = new CameraFeatureResoponse();

            if (irLedFeature != null)
            {
                cgiRequestMap[FeatureName.IRLed] = CameraCGIRequestHelper.GetImageoptionsCgiRequest(addr, cgiResponse.AccountInfo.Id, cgiResponse.AccountInfo.Password, channel);
                cgiRequestList.Add(cgiRequestMap[FeatureName.IRLed]);
            }

            if (wiseStreamIIIFeature != null)
            {
                cgiRequestMap[FeatureName.WIseStreamIII] = CameraCGIRequestHelper.GetCgiRquestOfViewWiseStreamSubmenu(camera, addr, cgiResponse.AccountInfo.Id, cgiResponse.AccountInfo.Password, channel);
                cgiRequestList.Add(cgiRequestMap[FeatureName.WIseStreamIII]);
            }

            var responseList = await m_cameraCgiService.GetCgiStringListBulk(cgiRequestList, ct);

            ret.IsSuccess = true;
            foreach (var response in responseList)
            {
                // A response is attributed only if its CgiRequest is the very instance built
                // above. Responses matching neither request leave all flags untouched.
                if (cgiRequestMap.ContainsKey(FeatureName.IRLed) && ReferenceEquals(cgiRequestMap[FeatureName.IRLed], response.CgiRequest))
                {
                    var irModes = GetIRLedFeatureIfSupportPerChannel(irLedFeature, response);
                    if (irModes == null)
                    {
                        m_logger.WriteDebug("GetIRLedFeatureIfSupportPerChannel failed");
                        ret.IRSuccess = AttributeResponse.Fail;
                        ret.IsSuccess = false;
                    }
                    else
                    {
                        // TrySetValues yields an updated feature list, and the collection is
                        // rebuilt from it while keeping the original HasError flag.
                        var updatedFeatures = featureCollection.TrySetValues(irLedFeature.Id, irModes);
                        featureCollection = new CameraSupportFeatureCollection(updatedFeatures, featureCollection.HasError);
                        ret.IRSuccess = AttributeResponse.Success;
                    }
                }
                else if (cgiRequestMap.ContainsKey(FeatureName.WIseStreamIII) && ReferenceEquals(cgiRequestMap[FeatureName.WIseStreamIII], response.CgiRequest))
                {
                    var res = GetAISupportEnablePerChannel(response);
                    if (res == AttributeResponse.Success)
                    {
                        // This path appends to the existing list in place, unlike the IR path,
                        // which rebuilds the collection. If WiseStream has no values, nothing is
                        // added but WiseStreamIIISuccess still records Success.
                        var logicFeatures = featureCollection.FindFeature("WiseStream")?.Values;
                        if (logicFeatures != null)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature("WiseStreamIII", logicFeatures));
                        }
                    }
                    else if (res == AttributeResponse.Fail)
                    {
                        m_logger.WriteDebug("GetAISupportEnablePerChannel failed");                      
                        ret.IsSuccess = false;
                    }

                    // Success, Fail and NotSupport are all recorded, but only Fail clears
                    // IsSuccess.
                    ret.WiseStreamIIISuccess = res;
                }
            }

            ret.FeatureCollection = featureCollection;
            return ret;
        }

        /// <summary>
        /// Null means the reply was missing or failed, and the caller then marks IR as Fail. If the
        /// camera reports no modes, the configured values stand. Otherwise the camera's list
        /// replaces them entirely: configured A, B, C with reported A, B gives A, B.
        /// </summary>
        private static List<string> GetIRLedFeatureIfSupportPerChannel(CameraSupportFeature irLedFeature, CgiResponse imageoptionsResponse)
        {
            if (imageoptionsResponse == null || imageoptionsResponse.Success == false || irLedFeature == null)
            {
                return null;
            }

            var irModes = irLedFeature.Values;
            if (irModes.Count == 0)
            {
                // just as workaround, we have default mode for empty irmode values.
                return irModes;
            }

            var supportIrModes = ImageCgiParser.GetIRModes(imageoptionsResponse);
            if (supportIrModes == null || supportIrModes.Count == 0)
            {
                return irModes;
            }

            irModes = supportIrModes;
            return irModes;
        }

        /// <summary>
        /// Scans the reply line by line. Any line containing the substring "AISupportEnable" yields
        /// Success whatever value follows it, so "AISupportEnable=False" also counts. No match
        /// gives NotSupport.
        /// </summary>
        private static AttributeResponse GetAISupportEnablePerChannel(CgiResponse AISupportEnableResponse)
        {
            if (AISupportEnableResponse == null || AISupportEnableResponse.Success == false)
            {
                return AttributeResponse.Fail;
            }

            string[] results = AISupportEnableResponse.Contents.Split('\n');
            foreach (string result in results)
            {
                if (result.Contains("AISupportEnable"))
                {
                    return AttributeResponse.Success;
                }
            }

            return AttributeResponse.NotSupport;
        }
    }
}
