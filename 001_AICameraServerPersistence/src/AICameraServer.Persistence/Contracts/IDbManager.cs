using System;
using System.Collections.Generic;
using AICameraCommon.Filters;
using AICameraCommon.Models;

namespace AICameraServer.Persistence.Contracts
{
    public interface IDbManager
    {
        DbStatus GetStatus();

        IEnumerable<List<AICameraEvent>> GetAllEventsWithFilters(IList<Guid> selectedCameras,
            DateTime startDateTime, DateTime endDateTime, AICameraReportFilter filter, int maxResultCount);

        bool UpdateEvent(AICameraEvent aicameraEvent, AICameraReportFilter filter);

        /// <summary>
        /// Delete all data on DB before entered timestamp.
        /// </summary>
        /// <param name="retentionTimeStamp"> Sets a specified time. Everything older than the set time is deleted. </param>
        void DeleteWithRetentionTimestamp(DateTime retentionTimeStamp);
    }
}
