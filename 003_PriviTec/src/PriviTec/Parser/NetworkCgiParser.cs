/*
 * Extracts the RTSP port from a CGI response by looking up the "Port=" key through
 * SubmenuViewParser and parsing it as an integer, returning -1 when the key is missing or any step
 * throws.
 */
using PriviTec.Log;
using PriviTec.Network;
using Newtonsoft.Json;
using NLog;
using System;

namespace PriviTec.Parser
{
    public class NetworkCgiParser
    {
        #region Member Variables
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        #endregion

        public static int GetRtspPort(CgiResponse cgiResponse)
        {
            try
            {
                var findResult = SubmenuViewParser.TryGetValueOfKey(cgiResponse, "Port=");
                if (!findResult.Item1)
                {
                    return -1;
                }

                // int.Parse throws on null, non-numeric or out-of-range text; the catch logs it
                // and the method returns -1.
                var port = int.Parse(findResult.Item2);
                return port;
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception : {ex.ToString()}");
            }

            return -1;
        }
    }
}
