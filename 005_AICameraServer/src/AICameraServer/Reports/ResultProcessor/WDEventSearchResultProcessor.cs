/*
 * Keeps every WiseDetector event, parsing its custom tag (null taken as empty) into a detector
 * event and appending that event's type.
 */
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using PriviTec.Models;
using System;
using System.Text;

namespace AICameraServer.Reports.ResultProcessor
{
    public class WDEventSearchResultProcessor : ISearchResultProcessor
    {
        public bool CanHandle(AICameraReportFilter aicameraReportFilter)
        {
            return aicameraReportFilter.IsCheckedWDEvent;
        }

        public bool IsSupported(string eventType) => "WiseDetector".Equals(eventType, StringComparison.OrdinalIgnoreCase);

        public bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag)
        {
            var wdEventObj = new WDEvent_v1();
            wdEventObj.SetCustomTag(aICameraEvent.CustomTag ?? "");

            // "Type;" as the camera sends it
            strCustomTag.Append(wdEventObj.eventType.TrimEnd(';'));
            // Unlike the other processors, this one never drops a row, and TrimEnd strips every
            // trailing ';' before the type is appended.
            return true;
        }
    }
}
