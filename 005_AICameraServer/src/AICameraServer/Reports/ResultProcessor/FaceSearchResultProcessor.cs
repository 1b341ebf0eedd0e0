/*
 * Parses a face event's custom tag as a hexadecimal number into a face_v1 and checks it against
 * the report's gender, age, glasses and mask check boxes. ProcessSearchResult runs the steps in
 * order: parse, then IsFiltered, then AppendCustomTagInfo, which writes the face attributes into
 * the caller's StringBuilder only for kept records. A parse failure is logged with the query,
 * event and object ids, and the record is dropped with nothing appended.
 */
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using PriviTec.Localization;
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Globalization;
using System.Text;

namespace AICameraServer.Reports.ResultProcessor
{
    public class FaceSearchResultProcessor : ISearchResultProcessor
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public bool CanHandle(AICameraReportFilter aicameraReportFilter)
        {
            // Only the face check box decides this; the individual attribute boxes are read in
            // IsFiltered.
            return aicameraReportFilter.IsCheckedFace;
        }

        /// <summary>
        /// Ordinal and case-insensitive, so "face" and "FACE" both match.
        /// </summary>
        public bool IsSupported(string eventType) => "Face".Equals(eventType, StringComparison.OrdinalIgnoreCase);

        public bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag)
        {
            var faceObj = new face_v1();
            try
            {
                // NumberStyles.HexNumber takes plain hex digits with no 0x prefix, so "1A2F"
                // parses to 6703. An empty, non-hex or too large string throws and is handled by
                // the catch below.
                faceObj.SetUInt64(ulong.Parse(aICameraEvent.CustomTag, NumberStyles.HexNumber));
            }
            catch (Exception ex)
            {
                m_logger.WriteError(string.Format("id: {0} Failed to parse Face CustomTag CustomTag. Id - {1}, ObjectId - {2}: {3}. Skipping this record.", queryId, aICameraEvent.Id, aICameraEvent.ObjectId, ex.Message));
                return false;
            }

            // A true result from IsFiltered means reject, so the record is skipped before anything
            // is appended.
            if (IsFiltered(faceObj, aicameraReportFilter))
            {
                return false;
            }

            AppendCustomTagInfo(faceObj, strCustomTag);
            return true;
        }

        /// <summary>
        /// Returns true to drop the face. A group counts only when at least one of its boxes is
        /// checked. A face passes a group if its value equals any checked option, and it must pass
        /// every active group. Example: Male and Senior checked with a Male, Adult face: gender
        /// passes, age has no match, so the face is dropped.
        /// </summary>
        private bool IsFiltered(face_v1 faceObj, AICameraReportFilter aicameraReportFilter)
        {

            //Gender
            if (aicameraReportFilter.IsCheckedFaceMale == true || aicameraReportFilter.IsCheckedFaceFemale == true)
            {
                // With both boxes checked either gender passes, but a gender equal to neither
                // value still fails the group.
                bool bIsExist = true;

                // male
                if (aicameraReportFilter.IsCheckedFaceMale == true)
                {
                    if (faceObj.Gender == (ulong)ECrowdDetectionAttributesGender.Male)
                    {
                        bIsExist = false;
                    }
                }

                // female
                if (aicameraReportFilter.IsCheckedFaceFemale == true)
                {
                    if (faceObj.Gender == (ulong)ECrowdDetectionAttributesGender.Female)
                    {
                        bIsExist = false;
                    }
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // Age
            if (aicameraReportFilter.IsCheckedFaceYoung == true || aicameraReportFilter.IsCheckedFaceAdult == true || aicameraReportFilter.IsCheckedFaceMiddle == true || aicameraReportFilter.IsCheckedFaceSenior == true)
            {
                // The Senior box is compared against the Old age value.
                bool bIsExist = true;

                // young
                if (aicameraReportFilter.IsCheckedFaceYoung == true)
                {
                    if (faceObj.Age == (ulong)ECrowdDetectionAttributesAge.Young)
                    {
                        bIsExist = false;
                    }
                }

                // adult
                if (aicameraReportFilter.IsCheckedFaceAdult == true)
                {
                    if (faceObj.Age == (ulong)ECrowdDetectionAttributesAge.Adult)
                    {
                        bIsExist = false;
                    }
                }

                // middle
                if (aicameraReportFilter.IsCheckedFaceMiddle == true)
                {
                    if (faceObj.Age == (ulong)ECrowdDetectionAttributesAge.Middle)
                    {
                        bIsExist = false;
                    }
                }

                // senior
                if (aicameraReportFilter.IsCheckedFaceSenior == true)
                {
                    if (faceObj.Age == (ulong)ECrowdDetectionAttributesAge.Old)
                    {
                        bIsExist = false;
                    }
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // Glasses
            if (aicameraReportFilter.IsCheckedFaceGlasses == true || aicameraReportFilter.IsCheckedFaceNoGlasses == true)
            {
                // Glasses and mask follow the same pattern: checking both boxes of a pair accepts
                // either value but still drops one equal to neither.
                bool bIsExist = true;

                // glass
                if (aicameraReportFilter.IsCheckedFaceGlasses == true)
                {
                    if (faceObj.Glass == (ulong)EGlassTypeGlass.Glasses) // Glasses
                    {
                        bIsExist = false;
                    }
                }

                // noglass
                if (aicameraReportFilter.IsCheckedFaceNoGlasses == true)
                {
                    if (faceObj.Glass == (ulong)EGlassTypeGlass.Noglass) // Noglass
                    {
                        bIsExist = false;
                    }
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // Mask
            if (aicameraReportFilter.IsCheckedFaceMask == true || aicameraReportFilter.IsCheckedFaceNoMask == true)
            {
                bool bIsExist = true;

                // mask
                if (aicameraReportFilter.IsCheckedFaceMask == true)
                {
                    if (faceObj.Mask == (ulong)EMaskTypeMask.Mask) // Mask
                    {
                        bIsExist = false;
                    }
                }

                // nomask
                if (aicameraReportFilter.IsCheckedFaceNoMask == true)
                {
                    if (faceObj.Mask == (ulong)EMaskTypeMask.Nomask) // Nomask
                    {
                        bIsExist = false;
                    }
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }
            // All active groups matched, so the face is kept.
            return false;
        }
        /// <summary>
        /// Gender and age get a translated label, while glass and mask text comes straight from
        /// face_v1 without one. A value of 0 leaves its line out, so a face with no set attribute
        /// appends nothing.
        /// </summary>
        private void AppendCustomTagInfo(face_v1 faceObj, StringBuilder strCustomTag)
        {
            Language langObject = Language.GetInstance();

            // **** gender
            if (faceObj.Gender != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_GENDER"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(faceObj.GetGenderString(faceObj.Gender));
                strCustomTag.Append("\n");
            }


            // **** age
            if (faceObj.Age != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_AGE"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(faceObj.GetAgeString(faceObj.Age));
                strCustomTag.Append("\n");
            }


            // **** glass
            if (faceObj.Glass != 0)
            {
                strCustomTag.Append(faceObj.GetGlassTypeString(faceObj.Glass));
                strCustomTag.Append("\n");
            }


            // **** mask
            if (faceObj.Mask != 0)
            {
                strCustomTag.Append(faceObj.GetMaskTypeString(faceObj.Mask));
                strCustomTag.Append("\n");
            }

            // Drops the final newline so the summary ends without a line break.
            if (strCustomTag.Length > 0 && strCustomTag[strCustomTag.Length - 1] == '\n')
                strCustomTag.Length--;
        }
    }
}
