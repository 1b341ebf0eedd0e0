/*
 * Declares the event-database read contract: filtered event queries over a set of cameras and a
 * time range, each returned as a sequence of lists that callers consume batch by batch. It also
 * covers paged search and report-federation reads, each with a matching abort call taking a
 * session Guid, plus bestshot, REID and face-tag lookups, and migration and purge maintenance
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ObmeLia.Persistence.Handlers;
using ObmeLia.Persistence.Models;

namespace ObmeLia.Persistence.Contracts
{
    public interface IDbManager
    {
        /// <summary>
        /// Bounded by toRowId and, unlike the other filtered queries, takes no cancellation token.
        /// </summary>
        IEnumerable<List<AICameraEvent>> GetAllEventsWithFilters(
            IList<Guid> selectedCameras, 
            DateTime startDateTime, 
            DateTime endDateTime, 
            AIEventsGeneralSearchFilter filter,
            int toRowId);

        IEnumerable<List<AICameraEvent>> GetReportEventsWithFilters(
            IList<Guid> selectedCameras, 
            DateTime startDateTime, 
            DateTime endDateTime,
            AIEventsGeneralSearchFilter filter, 
            CancellationToken cancellationToken);

        IEnumerable<List<AICameraEvent>> GetAllEventsWithFiltersWithoutBestshot(
            IList<Guid> selectedCameras,
            DateTime startDateTime,
            DateTime endDateTime,
            AIEventsGeneralSearchFilter filter,
            CancellationToken cancellationToken);

        /// <summary>
        /// limit defaults to 0 and performanceQueryId to Guid.Empty when the caller omits them.
        /// </summary>
        IEnumerable<List<PersonFaceVectorEventImgModel>> GetReIDEventsWithFiltersWithoutBestshot(
            IList<Guid> selectedCameras,
            DateTime startDateTime,
            DateTime endDateTime,
            AIEventsGeneralSearchFilter filter,
            int toRowId,
            CancellationToken cancellationToken,
            int limit = 0,
            Guid performanceQueryId = default);

        /// <summary>
        /// Page position travels in the request and result types; performanceQueryId defaults to
        /// Guid.Empty.
        /// </summary>
        SearchPageReadResult ReadSearchPage(
            SearchPageReadRequest request,
            CancellationToken cancellationToken,
            Guid performanceQueryId = default);

        /// <summary>
        /// Takes a session Guid rather than a request, so the caller must keep the session id to
        /// abort the search.
        /// </summary>
        void AbortSearchSession(Guid sessionId);

        ReportFederationReadResult ReadReportFederationBatch(
            ReportFederationReadRequest request,
            CancellationToken cancellationToken,
            Guid performanceQueryId = default);

        void AbortReportFederationSession(Guid sessionId);

        /// <summary>
        /// Each yielded item pairs a main list with a sub list; both max counts are nullable and
        /// both flags default to false.
        /// </summary>
        IEnumerable<(List<PersonFaceVectorEventImgModel> mainResult, List<PersonFaceVectorEventImgModel> subResult)> GetReIDEventsVectorWithFiltersWithoutBestshot(
            IList<Guid> selectedCameras,
            DateTime startDateTime,
            DateTime endDateTime,
            AIEventsSimilaritySearchFilter filter,
            int? personMaxCount,
            int? faceMaxCount,
            CancellationToken cancellationToken,
            bool needCheckSubqueryCandidate = false,
            bool needAllMappedFaceRetrieval = false);

        List<AICameraEvent> GetBestshots(
            AICameraBestshotRequest bestshotRequest, 
            CancellationToken cancellationToken);

        List<VectorWithGenderModel> GetREIDs(
            REIDRequest reIdRequest,
            CancellationToken cancellationToken);

        List<string> GetFaceCustomTag(REIDRequest reIdRequest,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes one camera id and a single DateTime rather than a range.
        /// </summary>
        void ExcuteAnalyzeCommand(Guid cameraId, DateTime dateTime);

        void MigrateDatabaseToReIDFeature();

        void MigrateDatabaseToCreateIndex();

        /// <summary>
        /// Unlike the two migration calls, it takes a cancellation token and returns a bool result.
        /// </summary>
        bool PurgeCurrentFaceVectorTables(CancellationToken cancellationToken);
    }
}
