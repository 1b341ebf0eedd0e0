/*
 * Declares processors that report whether they handle a report filter or an event type, and
 * process one event for a query, given a StringBuilder for custom tags.
 */
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using System;
using System.Text;

namespace AICameraServer.Reports.ResultProcessor
{
    public interface ISearchResultProcessor
    {
        bool CanHandle(AICameraReportFilter aicameraReportFilter);
        bool IsSupported(string eventType);
        bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag);
    }
}

namespace AICameraServer.Reports
{
    /// <summary>
    /// Names which method owns search result processing, with None for no owner.
    /// </summary>
    internal enum SearchResultProcessOwner
    {
        None = 0,
        CompleteMethod,
        ProcessPerQueryMethod,
    }
}
