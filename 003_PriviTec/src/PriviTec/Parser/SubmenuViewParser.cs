/*
 * Pulls values out of CGI reply text made of key=value lines, scanning line by line with a
 * case-insensitive substring match on the key. The simple overloads return the text after '=' on
 * the first matching line. The profile overloads count lines whose value equals a check value and
 * read a profile segment out of the dotted key of the Nth such line; the last overload also pairs
 * it with a value collected from a second key. A line matching keyStr that does not split into
 * exactly two parts on '=' ends the search with a failed tuple.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriviTec.Network;

namespace PriviTec.Parser
{
    public class SubmenuViewParser
    {
        /// <summary>
        /// Fails at once when the reply is null or not successful. The key may occur anywhere in
        /// the line, so a key contained in a longer one also matches, and only the first matching
        /// line is read.
        /// </summary>
        public static Tuple<bool, string> TryGetValueOfKey(CgiResponse cgiResponse, string keyStr)
        {
            if (cgiResponse?.Success != true)
            {
                return Tuple.Create(false, (string)null);
            }

            var result = false;
            string value = null;
            
            using (var stringReader = new StringReader(cgiResponse.Contents))
            {
                string readOneline;
                while ((readOneline = stringReader.ReadLine()) != null)
                {
                    if (readOneline.IndexOf(keyStr, StringComparison.InvariantCultureIgnoreCase) < 0) continue;

                    //Network.name=Network_2
                    var splitEquals = readOneline.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    // Empty pieces are dropped, so "a=" gives one part and "a=b=c" gives three;
                    // both fail here instead of trying later lines.
                    if (splitEquals.Length != 2)
                    {
                        return Tuple.Create(false, (string)null);
                    }

                    value = splitEquals[1];
                    result = true;
                    break;
                }
            }
            
            return Tuple.Create(result, value);
        }
        
        /// <summary>
        /// Same scan as the overload above, but over raw text and with no success check.
        /// </summary>
        public static Tuple<bool, string> TryGetValueOfKey(string cgiContents, string keyStr)
        {
            var result = false;
            string value = null;
            
            using (var stringReader = new StringReader(cgiContents))
            {
                string readOneline;
                while ((readOneline = stringReader.ReadLine()) != null)
                {
                    if (readOneline.IndexOf(keyStr, StringComparison.InvariantCultureIgnoreCase) < 0) continue;

                    //Network.name=Network_2
                    var splitEquals = readOneline.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitEquals.Length != 2)
                    {
                        return Tuple.Create(false, (string)null);
                    }

                    value = splitEquals[1];
                    result = true;
                    break;
                }
            }
            
            return Tuple.Create(result, value);
        }
        
        /// <summary>
        /// Picks the Nth line (keyCheckProfile counts from 1) whose value equals keyCheckValue
        /// exactly and case-sensitively. When there is no such line, the result is false with an
        /// empty string rather than null.
        /// </summary>
        public static Tuple<bool, string> TryGetValueOfKey(CgiResponse cgiResponse, string keyStr, string keyCheckValue, int keyCheckProfile)
        {
            if (cgiResponse?.Success != true)
            {
                return Tuple.Create(false, (string)null);
            }

            int cntProfile = 0;
            var result = false;
            var profileValue = string.Empty;
            
            using (var stringReader = new StringReader(cgiResponse.Contents))
            {
                string readOneline;
                while ((readOneline = stringReader.ReadLine()) != null)
                {
                    if (readOneline.IndexOf(keyStr, StringComparison.InvariantCultureIgnoreCase) < 0) continue;

                    //VideoInput.1.1.Profile.1.RTSPStreaming=CBR_JPEG,CBR_H264,CBR_H265,VBR_JPEG,VBR_H264,VBR_H265
                    var splitEquals = readOneline.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitEquals.Length != 2)
                    {
                        return Tuple.Create(false, (string)null);
                    }

                    if (splitEquals[1] != keyCheckValue) continue;
                    
                    cntProfile++;
                    if (keyCheckProfile != cntProfile) continue;

                    //VideoInput.1.1.Profile.1.Name
                    var splitDot = splitEquals[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitDot.Length == 0) break;
                    // Segments equal to keyStr are dropped and the last one left is returned. For
                    // "VideoInput.1.1.Profile.1.Name=Main" with keyStr "Name", keyCheckValue
                    // "Main" and profile 1, the result is (true, "1").
                    splitDot = splitDot.Where(x => x != keyStr).ToArray();
                    profileValue = splitDot.LastOrDefault();
                            
                    result = true;
                    break;
                }
            }
            
            return Tuple.Create(result, profileValue);
        }
        
        /// <summary>
        /// Works in one pass: keyStr lines fill a map from profile number to (value, segment),
        /// while keyCheck lines are counted as above to pick the target profile. Reading stops at
        /// the target line, so keyStr lines after it never reach the map.
        /// </summary>
        public static Tuple<bool, string, string, string> TryGetValueOfKey(CgiResponse cgiResponse, string keyStr, string keyCheck, string keyCheckValue, int keyCheckProfile)
        {
            if (cgiResponse?.Success != true)
            {
                return Tuple.Create(false, (string)null, (string)null, (string)null);
            }

            int cntProfile = 0;
            var result = false;
            var keyDic = new Dictionary<string, Tuple<string, string>>();
            var profileValue = string.Empty;
            
            using (var stringReader = new StringReader(cgiResponse.Contents))
            {
                string readOneline;
                while ((readOneline = stringReader.ReadLine()) != null)
                {
                    if (readOneline.IndexOf(keyStr, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        var splitEquals = readOneline.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splitEquals.Length != 2)
                        {
                            return Tuple.Create(false, (string)null, (string)null, (string)null);
                        }

                        var keyValue = splitEquals[1];

                        var splitDot = readOneline.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries)[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                        var profileKey = splitDot.Length != 0 ? GetProfileValue(splitDot) : null;
                        // The first keyStr line for each profile wins; keys with no segment after
                        // "Profile" are skipped.
                        if (profileKey != null && !keyDic.ContainsKey(profileKey))
                        {
                            keyDic.Add(profileKey,
                                Tuple.Create(keyValue,
                                    GetEncodingValue(splitDot, keyStr)));
                        }
                    }
                    
                    if (readOneline.IndexOf(keyCheck, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        var splitEquals = readOneline.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        // Unlike keyStr lines, a malformed or non-matching keyCheck line is simply
                        // skipped.
                        if (splitEquals.Length != 2 || splitEquals[1] != keyCheckValue) continue;
                    
                        cntProfile++;
                        if (keyCheckProfile != cntProfile) continue;
                        
                        //VideoInput.1.1.Profile.1.Name
                        var splitDot = splitEquals[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splitDot.Length == 0) break;
                                
                        profileValue = GetProfileValue(splitDot);
                        result = true;
                        break;
                    }
                }
            }

            // If no target was found, profileValue is empty. Map keys are never empty because
            // empty segments are removed, so that case returns (false, "false", "", "").
            if (!keyDic.ContainsKey(profileValue))
            {
                return Tuple.Create(result, "false", "", "");
            }
            
            var value = keyDic[profileValue];
            // For example, the line "VideoInput.1.1.Profile.2.Video.Codec=H264" with keyStr
            // "Codec" stored "2" -> ("H264", "Video"), so a target in profile 2 returns (true,
            // "H264", "Video", "2").
            return Tuple.Create(result, value.Item1, value.Item2, profileValue);
        }

        /// <summary>
        /// Returns the segment after the first one equal to "Profile" (case-sensitive). For
        /// [VideoInput, 1, 1, Profile, 1, Name] the index is 3 + 1 = 4, giving "1". With no
        /// "Profile" segment the lifted sum is null, and "Profile" as the last segment is out of
        /// range; both return null.
        /// </summary>
        private static string GetProfileValue(string[] keyLine)
        {
            var profileIndex = keyLine
                .Select((val, index) => new { val, index })
                .FirstOrDefault(a => a.val == "Profile")?.index + 1;
            if (!profileIndex.HasValue)
            {
                return null;
            }
            
            if (keyLine.Length <= profileIndex.Value)
            {
                return null;
            }

            return keyLine[profileIndex.Value];
        }

        private static string GetEncodingValue(string[] keyLine, string keyStr)
        {
            // Drops every segment equal to keyStr and returns the last one remaining, or null if
            // none remain.
            return keyLine.Where(x => x != keyStr).ToArray().LastOrDefault();
        }
    }
}
