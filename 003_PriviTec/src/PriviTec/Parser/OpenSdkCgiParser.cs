/*
 * Interprets CGI response bodies from a device's open SDK. One method names the installed app by
 * substring search; the other parses the body as JSON and reads a per-channel re-identification
 * flag. Both are static and share only the logger and the name constants.
 */
using System;
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Network;
using Newtonsoft.Json;
using NLog;

namespace PriviTec.Parser
{
    public class OpenSdkCgiParser
    {
        public static readonly string ObjectDetectionAttributeName = "ObjectDetectionSupport";
        public static readonly string WiseAiAttributeName = "WiseAI";
        public static readonly string WisenetRoadAiAttributeName = "WisenetRoadAI";
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        
        public static string GetAppName(CgiResponse cgiResponse)
        {
            // Stays empty when contents are null or empty or an exception is logged, so callers
            // get "" rather than "OtherApp" when there is no data.
            string appName = "";
            try
            {
                if (!string.IsNullOrEmpty(cgiResponse.Contents))
                {
                    // Case-sensitive substring test anywhere in the body; if both names appear,
                    // the road name wins.
                    if (cgiResponse.Contents.Contains(WisenetRoadAiAttributeName))
                    {
                        appName = WisenetRoadAiAttributeName;
                    }
                    else if (cgiResponse.Contents.Contains(WiseAiAttributeName))
                    {
                        appName = WiseAiAttributeName;
                    }
                    else
                    {
                        appName = "OtherApp";
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError("Exception : " + e.ToString());
            }

            return appName;
        }
        
        public static REIDSupport CheckREIDSupportWhenWiseAIAppInstalled(CgiResponse cgiResponse, uint channel)
        {
            if (!string.IsNullOrEmpty(cgiResponse.Contents))
            {
                dynamic jsonObj = JsonConvert.DeserializeObject(cgiResponse.Contents);
                // A null result or missing capabilities array throws; malformed JSON is not caught
                // here either.
                if (!(jsonObj == null
                      || jsonObj.capabilities == null))
                {
                    foreach (var channelCapability in jsonObj.capabilities)
                    {
                        // Skips entries with no channel or another channel; the first matching
                        // entry that has reIDSupport decides the result.
                        if (channelCapability.channel == null || channelCapability.channel != channel)
                            continue;

                        var reIDSupport = channelCapability.reIDSupport;
                        if (reIDSupport != null)
                        {
                            // For example, a reIDSupport of true gives Yes, and false gives No.
                            if (reIDSupport.Value)
                            {
                                return REIDSupport.Yes;
                            }

                            return REIDSupport.No;
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("CheckREIDSupportWhenWiseAIAppInstalled : Failed to DeserializeObject");
                }
            }
            
            // Reached on empty contents, no matching channel, or matching entries without
            // reIDSupport.
            return REIDSupport.Undefined;
        }

    }
}
