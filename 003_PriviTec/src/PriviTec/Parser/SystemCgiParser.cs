/*
 * Looks up a named property in CGI output and returns its value as text. Each overload turns a
 * PropertyKey into a lookup key of the form "Name=" and passes it to
 * SubmenuViewParser.TryGetValueOfKey. One overload takes a CgiResponse and the other takes
 * contents already held as a string. Both return an empty string when the lookup reports no match
 * or throws, and they log any exception.
 */
using System;
using PriviTec.Network;
using NLog;
using PriviTec.Log;

namespace PriviTec.Parser
{
    public class SystemCgiParser
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Each member is matched to its key text in both overloads, so a new member needs a case
        /// in each switch.
        /// </summary>
        public enum PropertyKey
        {
            ConnectedMACAddress,
            SpeakerType,
        }
        
        public static string GetPropertyValue(CgiResponse cgiResponse, PropertyKey propertyKey)
        {
            var value = string.Empty;

            try
            {
                var key = "";
                switch (propertyKey)
                {
                    case PropertyKey.ConnectedMACAddress:
                        key = "ConnectedMACAddress=";
                        break;
                    case PropertyKey.SpeakerType:
                        key = "SpeakerType=";
                        break;
                }
                
                // Item1 tells whether the key was found, and Item2 is read only on a hit.
                var tryGetValueOfKey = SubmenuViewParser.TryGetValueOfKey(cgiResponse, key);
                if (tryGetValueOfKey.Item1)
                {
                    value = tryGetValueOfKey.Item2;
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so callers get an empty string instead.
                m_logger.WriteError("Exception : " + ex.ToString());
            }
            
            return value;
        }
        
        /// <summary>
        /// This overload works the same way but for CGI text the caller already holds.
        /// </summary>
        public static string GetPropertyValue(string cgiContents, PropertyKey propertyKey)
        {
            var value = string.Empty;

            try
            {
                var key = "";
                switch (propertyKey)
                {
                    case PropertyKey.ConnectedMACAddress:
                        key = "ConnectedMACAddress=";
                        break;
                    case PropertyKey.SpeakerType:
                        key = "SpeakerType=";
                        break;
                }
                
                var tryGetValueOfKey = SubmenuViewParser.TryGetValueOfKey(cgiContents, key);
                if (tryGetValueOfKey.Item1)
                {
                    value = tryGetValueOfKey.Item2;
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError("Exception : " + ex.ToString());
            }
            
            return value;
        }
    }
}
