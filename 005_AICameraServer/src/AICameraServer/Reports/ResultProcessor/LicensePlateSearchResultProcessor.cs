/*
 * Decodes a license-plate event's custom tag as a hexadecimal 64-bit value into a plate object and
 * appends its Likelihood to the output builder; a tag that fails to parse is logged with the query
 * id and the row is dropped.
 */
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Globalization;
using System.Text;

namespace AICameraServer.Reports.ResultProcessor
{
    public class LicensePlateSearchResultProcessor : ISearchResultProcessor
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public bool CanHandle(AICameraReportFilter aicameraReportFilter)
        {
            return aicameraReportFilter.IsCheckedLicensePlate;
        }

        public bool IsSupported(string eventType) => "LicensePlate".Equals(eventType, StringComparison.OrdinalIgnoreCase);

        public bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag)
        {
            var licensePlateObj = new licenseplate_v1();
            try
            {
                // HexNumber accepts digits only, with no "0x" prefix; a null tag, a non-hex
                // character or more than 16 digits throws and ends in the catch below.
                licensePlateObj.SetUInt64(ulong.Parse(aICameraEvent.CustomTag, NumberStyles.HexNumber));
            }
            catch (Exception ex)
            {
                m_logger.WriteError(string.Format("id: {0} Failed to parse LicensePlate CustomTag. Id - {1}, ObjectId - {2}: {3}. Skipping this record.", queryId, aICameraEvent.Id, aICameraEvent.ObjectId, ex.Message));
                return false;
            }

            // A zero Likelihood appends nothing, yet the row is still kept.
            if (licensePlateObj.Likelihood != 0)
            {
                strCustomTag.Append(licensePlateObj.Likelihood);
            }
            return true;
        }
    }
}
