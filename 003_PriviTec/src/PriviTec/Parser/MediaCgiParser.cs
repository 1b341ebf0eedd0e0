/*
 * Scans a CGI response line by line for a codec and for the media id of the profileNumber-th
 * non-fixed profile. Lines containing "EncodingType" set the codec, and each "IsFixedProfile" line
 * whose value is "False" advances a counter; when the counter reaches profileNumber, the last
 * dotted segment of that line's key, other than "IsFixedProfile", becomes the id. The result is
 * (both found, mediaId, codec).
 */
using PriviTec.Log;
using PriviTec.Network;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Linq;

namespace PriviTec.Parser
{
    public class MediaCgiParser
    {
        // @param : profileNumber - Lantedor의 StreamIndex + 1
        #region  Member Variables
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        #endregion

        public static Tuple<bool, string, string> GetProfileValues(CgiResponse cgiResponse, int profileNumber)
        {
            // A null or unsuccessful response returns false with null strings, unlike the empty
            // strings returned when only one value is found.
            if (cgiResponse?.Success != true)
            {
                return Tuple.Create(false, (string)null, (string)null);
            }

            var codec = string.Empty;
            var mediaId = string.Empty;

            bool codec_found = false;
            var media_id_found = false;

            var profileCount = 0;
            
            // A null Contents makes the StringReader constructor throw, and nothing here catches
            // it.
            using (StringReader stringReader = new StringReader(cgiResponse.Contents))
            {
                string line;
                while ((line = stringReader.ReadLine()) != null)
                {
                    // Each matching line overwrites codec, so the value returned is from the last
                    // EncodingType line read before the loop stops.
                    if (line.Contains("EncodingType"))
                    {
                        var splitValues = line.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splitValues.Length > 1)
                        {
                            codec = splitValues[1];
                            codec_found = true;
                        }
                    }

                    if (line.Contains("IsFixedProfile"))
                    {
                        var splitValues = line.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        // The comparison is exact and case-sensitive, so "false" does not count as
                        // a non-fixed profile.
                        if (splitValues.Length > 1 && splitValues[1] == "False")
                        {
                            profileCount += 1;
                            if (profileNumber == profileCount)
                            {
                                // For a key "A.B.7.IsFixedProfile", the split gives
                                // [A,B,7,IsFixedProfile] and the filter leaves "7" as the id.
                                var array = splitValues[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                                if (array.Length != 0)
                                {
                                    array = array.Where(x => x != "IsFixedProfile").ToArray();
                                    // If the filter empties the array, mediaId becomes null while
                                    // media_id_found is still set.
                                    mediaId = array.LastOrDefault();
                                    media_id_found = true;
                                }
                            }
                        } 
                    }

                    // The loop stops once both values are non-empty; a profileNumber of 0 or below
                    // never matches, so the whole response is read.
                    if(!string.IsNullOrEmpty(codec) && !string.IsNullOrEmpty(mediaId))
                    {
                        break;
                    }
                }
            }



            return new Tuple<bool, string, string> (media_id_found && codec_found, mediaId, codec);
        }
    }
}
