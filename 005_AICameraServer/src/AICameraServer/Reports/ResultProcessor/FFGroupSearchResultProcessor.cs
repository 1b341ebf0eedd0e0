/*
 * Decides whether a road event's custom tag passes the report's FF group filters and, if it does,
 * writes a readable summary of it. ProcessSearchResult parses the raw tag into an ffVehicle_v1 and
 * passes it to IsFiltered. Only when IsFiltered returns false does it call AppendCustomTagInfo to
 * add labelled lines to the caller's StringBuilder. A false result means the record is dropped,
 * either because the tag could not be parsed (logged with the query, event and object ids) or
 * because a filter group rejected it, and in both cases nothing is appended. The class keeps no
 * state apart from its static logger.
 */
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using PriviTec.Localization;
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Text;

namespace AICameraServer.Reports.ResultProcessor
{
    public class FFGroupSearchResultProcessor : ISearchResultProcessor
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public bool CanHandle(AICameraReportFilter aicameraReportFilter)
        {
            // Only the FF group check box decides this; the filter lists themselves are looked at
            // later in IsFiltered.
            return aicameraReportFilter.IsCheckedFFGroup;
        }

        /// <summary>
        /// Ordinal and case-insensitive, so "roadai" also matches; a null event type gives false
        /// instead of throwing.
        /// </summary>
        public bool IsSupported(string eventType) => "RoadAI".Equals(eventType, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true only when the record is kept and its summary has been appended to
        /// strCustomTag; on false the builder is left as it was.
        /// </summary>
        public bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag)
        {
            var ffVehicleObj = new ffVehicle_v1();
            try
            {
                // Any exception thrown while parsing the tag is caught below, so one bad record is
                // logged and skipped instead of stopping the caller.
                ffVehicleObj.SetCustomTag(aICameraEvent.CustomTag);
            }
            catch (Exception ex)
            {
                m_logger.WriteError(string.Format("id: {0} Failed to parse Vehicle CustomTag. Id - {1}, ObjectId - {2}: {3}. Skipping this record.", queryId, aICameraEvent.Id, aICameraEvent.ObjectId, ex.Message));
                return false;
            }

            // IsFiltered returns true to mean reject, so a false result keeps the record.
            if (IsFiltered(ffVehicleObj, aicameraReportFilter))
            {
                return false;
            }

            AppendCustomTagInfo(ffVehicleObj, strCustomTag);
            return true;
        }

        /// <summary>
        /// Returns true when the vehicle must be dropped. A group applies only when the user chose
        /// something in it. Inside a group one match is enough, and every active group must match,
        /// so the first group with no match returns true. Example: plates {"AB"} and colors {"Red"}
        /// with plate "XAB1" and color "Blue" pass step 1, fail step 3, and the vehicle is dropped.
        /// </summary>
        private bool IsFiltered(ffVehicle_v1 ffVehicleObj, AICameraReportFilter aicameraReportFilter)
        {

            // 1. plate number
            if (aicameraReportFilter.lstFFPlate.Count > 0)
            {
                // Starts as "no match" and is cleared by the first filter plate found as a
                // substring of the vehicle plate; string.Contains compares ordinal and
                // case-sensitive.
                bool bIsExist = true;
                foreach (string strPlateNumber in aicameraReportFilter.lstFFPlate)
                {
                    if (ffVehicleObj.plateNumber.Contains(strPlateNumber))
                    {
                        bIsExist = false;
                        break;
                    }
                }
                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // 2. country, region
            if (aicameraReportFilter.lstFFCountry.Count > 0 ||
                aicameraReportFilter.lstFFState.Count > 0)
            {
                // Region and country form one group, so a match in either list keeps the record.
                // The country list is scanned only when no region matched. Comparisons are exact
                // and case-sensitive, and a null code never matches.
                bool bIsExist = true;
                foreach (string strStateName in aicameraReportFilter.lstFFState)
                {
                    if (ffVehicleObj.regionCode != null && ffVehicleObj.regionCode == strStateName)
                    {
                        bIsExist = false;
                        break;
                    }
                }
                // check country
                if (bIsExist == true)
                {
                    foreach (string strCountryName in aicameraReportFilter.lstFFCountry)
                    {
                        if (ffVehicleObj.countryCode != null && ffVehicleObj.countryCode == strCountryName)
                        {
                            bIsExist = false;
                            break;
                        }
                    }
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // 3. color
            if (aicameraReportFilter.lstFFColor.Count > 0)
            {
                // Substring match, so filter "Red" also accepts a color such as "DarkRed";
                // case-sensitive.
                bool bIsExist = true;
                foreach (string strColor in aicameraReportFilter.lstFFColor)
                {
                    if (ffVehicleObj.color.Contains(strColor))
                    {
                        bIsExist = false;
                        break;
                    }
                }
                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // 4. type
            if (aicameraReportFilter.lstFFType.Count > 0)
            {
                bool bIsExist = true;
                foreach (string type in aicameraReportFilter.lstFFType)
                {
                    // Type is the only group compared ignoring case, but it must still match the
                    // whole string.
                    if (string.Equals(ffVehicleObj.type, type, StringComparison.OrdinalIgnoreCase))
                    {
                        bIsExist = false;
                        break;
                    }

                }
                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // 5. model, manufacture
            if (aicameraReportFilter.lstFFModel.Count > 0 ||
                aicameraReportFilter.lstFFManufacturer.Count > 0)
            {
                // Model and manufacturer share one group like region and country: an exact model
                // match keeps the record, and the brands are checked only when no model matched.
                bool bIsExist = true;
                foreach (string strModelName in aicameraReportFilter.lstFFModel)
                {
                    if (ffVehicleObj.model == strModelName)
                    {
                        bIsExist = false;
                        break;
                    }
                }

                // check manufacture
                if (bIsExist == true)
                {
                    foreach (string strManufactureName in aicameraReportFilter.lstFFManufacturer)
                    {
                        if (ffVehicleObj.brand == strManufactureName)
                        {
                            bIsExist = false;
                            break;
                        }
                    }
                }
                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // 6. whiteBlackList
            if (aicameraReportFilter.IsCheckedFFWhiteList || aicameraReportFilter.IsCheckedFFBlackList || aicameraReportFilter.IsCheckedFFUndefined)
            {
                // The three list boxes act as one group, and the record is kept if its list value
                // fits any checked box. Values are compared exactly against "Blacklist",
                // "Whitelist" and "Unknown", and an empty value counts as undefined just like
                // "Unknown".
                bool bIsExist = true;

                // black list
                if (aicameraReportFilter.IsCheckedFFBlackList == true && ffVehicleObj.whiteBlackList == "Blacklist")
                {
                    bIsExist = false;
                }

                // white list
                if (aicameraReportFilter.IsCheckedFFWhiteList == true && ffVehicleObj.whiteBlackList == "Whitelist")
                {
                    bIsExist = false;
                }

                // undefined
                if (aicameraReportFilter.IsCheckedFFUndefined == true)
                {
                    if (ffVehicleObj.whiteBlackList == "Unknown" || ffVehicleObj.whiteBlackList == "")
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

            // Every active group found a match, so the record is kept.
            return false;
        }
        /// <summary>
        /// Appends one "label : value" line per filled field, with labels looked up through
        /// Language.GetText by resource key. Empty fields are left out. So are plate color and
        /// color equal to "NONE" in any case, and a list value of "Unknown". Example: plate "AB12",
        /// country "DE" and everything else empty gives exactly two lines.
        /// </summary>
        private void AppendCustomTagInfo(ffVehicle_v1 ffVehicleObj, StringBuilder strCustomTag)
        {
            Language langObject = Language.GetInstance();

            // plate number
            if (ffVehicleObj.plateNumber != "")
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_LICENSE_PLATE"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.plateNumber);
                strCustomTag.Append("\n");
            }

            // plate color
            if (ffVehicleObj.plateColor != "" && string.Compare(ffVehicleObj.plateColor, "NONE", StringComparison.OrdinalIgnoreCase) != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_LICENSE_PLATE_COLOR"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.plateColor);
                strCustomTag.Append("\n");
            }

            // country code
            if (ffVehicleObj.countryCode != "")
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_COUNTRY"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.countryCode);
                strCustomTag.Append("\n");
            }

            // region code
            if (ffVehicleObj.regionCode != "")
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_REGION"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.regionCode);
                strCustomTag.Append("\n");
            }

            // color
            if (ffVehicleObj.color != "" && string.Compare(ffVehicleObj.color, "NONE", StringComparison.OrdinalIgnoreCase) != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_COLOR_COLOR"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.color);
                strCustomTag.Append("\n");
            }

            // type
            if (ffVehicleObj.type != "")
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_TYPE2"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.type);
                strCustomTag.Append("\n");
            }

            // manurfacture
            if (ffVehicleObj.brand != "")
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_BRAND"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.brand);
                strCustomTag.Append("\n");
            }

            // model
            if (ffVehicleObj.model != "")
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_MODEL"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.model);
                strCustomTag.Append("\n");
            }

            // whiteBlackList
            if (ffVehicleObj.whiteBlackList != "Unknown" && ffVehicleObj.whiteBlackList != "")
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_FF_LIST_CLASSIFICATION"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(ffVehicleObj.whiteBlackList);
                strCustomTag.Append("\n");
            }

            // Removes one trailing newline so the summary does not end in a line break. The check
            // looks at the whole builder, so it also applies to text the caller put there before.
            if (strCustomTag.Length > 0 && strCustomTag[strCustomTag.Length - 1] == '\n')
                strCustomTag.Length--;
        }
    }
}
