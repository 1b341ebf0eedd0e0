/*
 * Reads camera image settings from a CGI response: a comma-separated list of IR modes looked up by
 * key through SubmenuViewParser, and a mounting position code found by substring search. Both
 * methods log any exception and return a default (a null list or 0) instead of throwing.
 */
using PriviTec.Log;
using PriviTec.Network;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriviTec.Parser
{
    public class ImageCgiParser
    {
        #region Member Variables
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        #endregion


        #region public Functions
        public static List<string> GetIRModes(CgiResponse cgiResponse)
        {
            // Null stays the result when the lookup fails, the value is empty, or an exception
            // occurs, so callers must check for null rather than for an empty list.
            List<string> ir_modes = null;

            try
            {
                var findResult = SubmenuViewParser.TryGetValueOfKey(cgiResponse, "IRModes");
                if (!findResult.Item1)
                {
                    // 찾기 실패
                    return ir_modes;
                }

                // Empty entries are dropped, so "A,,B" yields ["A","B"]; a null value leaves
                // contents null and takes the early return.
                var contents = findResult.Item2?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (contents == null || contents.Length == 0)
                {
                    return ir_modes;
                }

                ir_modes = new List<string>(contents);
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception : {ex.ToString()}");
            }

            return ir_modes;
        }

        public static int GetCameraPosition(CgiResponse cgiResponse)
        {
            // A null cgiResponse throws inside the try, is logged, and still returns 0.
            int camera_position = 0; // unset
            try
            {
                if (cgiResponse.Contents == null) 
                {
                    camera_position = 0; // unset
                }
                else if (cgiResponse.Contents.Contains("Ceiling"))
                {
                    camera_position = 1; // ceiling
                }
                else if (cgiResponse.Contents.Contains("Wall"))
                {
                    camera_position = 2; //wall
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception : {ex.ToString()}");
            }

            return camera_position;
        }
        #endregion
    }
}
