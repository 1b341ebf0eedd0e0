/*
 * Keeps a barcode or WiseBCR report row only when its event's custom tag contains the filter's
 * search text, ignoring case, and appends that tag to the output builder; a null tag counts as
 * empty.
 */
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using System;
using System.Text;

namespace AICameraServer.Reports.ResultProcessor
{
    public class BarcodeSearchResultProcessor : ISearchResultProcessor
    {
        public bool CanHandle(AICameraReportFilter aicameraReportFilter)
        {
            return aicameraReportFilter.IsCheckedBarcode;
        }

        public bool IsSupported(string eventType) =>
            "Barcode".Equals(eventType, StringComparison.OrdinalIgnoreCase) || "WiseBCR".Equals(eventType, StringComparison.OrdinalIgnoreCase);

        public bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag)
        {
            // the barcode's data
            var barcode = aICameraEvent.CustomTag ?? "";
            // An empty search text skips the test; text "ab12" keeps tag "XAB123" but drops
            // "ABX12".
            if (!string.IsNullOrEmpty(aicameraReportFilter.StrBarcodeSearchText)
                && barcode.IndexOf(aicameraReportFilter.StrBarcodeSearchText, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            strCustomTag.Append(barcode);
            return true;
        }
    }
}
