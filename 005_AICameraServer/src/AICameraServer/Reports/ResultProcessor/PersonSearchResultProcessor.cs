/*
 * Parses a person event's custom tag as a hexadecimal number into a person_v1, tests it against
 * the report's gender, clothing color and bag filters, and for kept records writes a summary into
 * the caller's StringBuilder. ProcessSearchResult calls parse, then IsFiltered, then
 * AppendCustomTagInfo in that order. A tag that fails to parse is logged with the query, event and
 * object ids, and the record is dropped with nothing appended.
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
    public class PersonSearchResultProcessor : ISearchResultProcessor
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public bool CanHandle(AICameraReportFilter aicameraReportFilter)
        {
            return aicameraReportFilter.IsCheckedPerson;
        }

        public bool IsSupported(string eventType) => "Person".Equals(eventType, StringComparison.OrdinalIgnoreCase);

        public bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag)
        {
            var personObj = new person_v1();
            try
            {
                // A non-hex, empty or too large tag throws here and the catch skips the record.
                personObj.SetUInt64(ulong.Parse(aICameraEvent.CustomTag, NumberStyles.HexNumber));
            }
            catch (Exception ex)
            {
                m_logger.WriteError(string.Format("id: {0} Failed to parse Person CustomTag. Id - {1}, ObjectId - {2}: {3}. Skipping this record.", queryId, aICameraEvent.Id, aICameraEvent.ObjectId, ex.Message));
                return false;
            }

            if (IsFiltered(personObj, aicameraReportFilter))
            {
                return false;
            }

            AppendCustomTagInfo(personObj, strCustomTag);
            return true;
        }

        /// <summary>
        /// Returns true to drop the person. A group applies only when something in it is selected.
        /// Within a group any match keeps the person, and every active group must match.
        /// </summary>
        private bool IsFiltered(person_v1 personObj, AICameraReportFilter aicameraReportFilter)
        {
            //Gender
            if (aicameraReportFilter.IsCheckedPersonMale == true || aicameraReportFilter.IsCheckedPersonFemale == true)
            {
                bool bIsExist = true;

                // male
                if (aicameraReportFilter.IsCheckedPersonMale == true)
                {
                    if (personObj.Gender == (ulong)ECrowdDetectionAttributesGender.Male)
                    {
                        bIsExist = false;
                    }
                }

                // female
                if (aicameraReportFilter.IsCheckedPersonFemale == true)
                {
                    if (personObj.Gender == (ulong)ECrowdDetectionAttributesGender.Female)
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

            // UpperColor
            if (aicameraReportFilter.IsCheckedPersonUpperColor != 0)
            {
                // A color code n becomes the single bit 2^(n-1), so code 3 becomes 4. The filter
                // value is a bit mask of chosen colors. With mask 5 (codes 1 and 3) and UpColor1 =
                // 3, 4 & 5 equals 4 and the person passes. A match on either of the two colors is
                // enough.
                ulong nTempCode1 = (ulong)Math.Pow(2, personObj.UpColor1 - 1);
                ulong nTempCode2 = (ulong)Math.Pow(2, personObj.UpColor2 - 1);
                bool bIsExist = true;

                //check result
                if (nTempCode1 != 0 && (nTempCode1 & aicameraReportFilter.IsCheckedPersonUpperColor) == nTempCode1)
                {
                    bIsExist = false;
                }

                if (nTempCode2 != 0 && (nTempCode2 & aicameraReportFilter.IsCheckedPersonUpperColor) == nTempCode2)
                {
                    bIsExist = false;
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // lowerColor
            if (aicameraReportFilter.IsCheckedPersonLowerColor != 0)
            {
                // Lower colors use the same bit scheme against their own mask.
                ulong nTempCode1 = (ulong)Math.Pow(2, personObj.LowColor1 - 1);
                ulong nTempCode2 = (ulong)Math.Pow(2, personObj.LowColor2 - 1);
                bool bIsExist = true;

                //check result
                if (nTempCode1 != 0 && (nTempCode1 & aicameraReportFilter.IsCheckedPersonLowerColor) == nTempCode1)
                {
                    bIsExist = false;
                }
                if (nTempCode2 != 0 && (nTempCode2 & aicameraReportFilter.IsCheckedPersonLowerColor) == nTempCode2)
                {
                    bIsExist = false;
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // Bag
            if (aicameraReportFilter.IsCheckedPersonBag == true || aicameraReportFilter.IsCheckedPersonNoBag == true)
            {
                bool bIsExist = true;

                // bag
                if (aicameraReportFilter.IsCheckedPersonBag == true)
                {
                    if (personObj.Bag == (ulong)ECrowdDetectionAttributesBag.Bag)
                    {
                        bIsExist = false;
                    }
                }

                // nobag
                if (aicameraReportFilter.IsCheckedPersonNoBag == true)
                {
                    // No bag accepts any value other than Bag, including 0, so a person without
                    // bag data passes when No bag is checked.
                    if (personObj.Bag != (ulong)ECrowdDetectionAttributesBag.Bag)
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
            return false;
        }
        /// <summary>
        /// Gender and the two color lines get translated labels, and colors are joined as "label :
        /// first, second". The bag text is added last, with no label and no newline. Any value of 0
        /// is left out.
        /// </summary>
        private void AppendCustomTagInfo(person_v1 personObj, StringBuilder strCustomTag)
        {
            Language langObject = Language.GetInstance();

            // **** gender
            if (personObj.Gender != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_GENDER"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(personObj.GetGenderString(personObj.Gender));
                strCustomTag.Append("\n");
            }

            // **** upperColor
            if (personObj.UpColor1 != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_CLOTH_TOP"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(personObj.GetColorTypeString(personObj.UpColor1));
            }

            if (personObj.UpColor2 != 0)
            {
                strCustomTag.Append(", ");
                strCustomTag.Append(personObj.GetColorTypeString(personObj.UpColor2));
            }

            if (personObj.UpColor1 != 0 || personObj.UpColor2 != 0)
            {
                strCustomTag.Append("\n");
            }

            // **** lowerColor
            if (personObj.LowColor1 != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_CLOTH_BOTTOM"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(personObj.GetColorTypeString(personObj.LowColor1));
            }

            if (personObj.LowColor2 != 0)
            {
                strCustomTag.Append(", ");
                strCustomTag.Append(personObj.GetColorTypeString(personObj.LowColor2));
            }

            if (personObj.LowColor1 != 0 || personObj.LowColor2 != 0)
            {
                strCustomTag.Append("\n");
            }

            // **** bag
            if (personObj.Bag != 0)
            {
                strCustomTag.Append(personObj.GetBagTypeString(personObj.Bag));
            }

            // Removes a final newline, which is there only when no bag text was appended.
            if (strCustomTag.Length > 0 && strCustomTag[strCustomTag.Length - 1] == '\n')
                strCustomTag.Length--;
        }
    }
}
