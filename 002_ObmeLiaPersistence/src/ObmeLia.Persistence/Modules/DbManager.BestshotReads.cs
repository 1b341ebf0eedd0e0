/*
 * Links person events to face events from the same camera and object, and streams person and face
 * re-identification vector search results and best-shot snapshots out of hourly event databases.
 * ApplyProjectedFaceData enriches person models in place: it gathers candidate faces by parent
 * object, picks a best-shot face and a re-identification face for each person, writes back
 * face-derived genders, and then fills in frontal scores.
 * GetReIDEventsVectorWithFiltersWithoutBestshot resolves vector database paths per hour bucket,
 * attaches them to each event database in turn and yields result batches per camera. GetBestshots
 * queries each event segment for one exact event, repairs snapshot payloads, and maps the rows
 * into AICameraEvent objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using PriviTec.Log;
using ObmeLia.Persistence.Models;
using NLog;
using System.Threading;
using ObmeLia.Persistence.Handlers;
using System.Collections;
using System.Globalization;
using ObmeLia.Persistence.Contracts;
using System.Diagnostics;
using PriviTec.Utils;
using System.Data;
using System.Data.Common;
using PriviTec.Models;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>
        /// Mutates each model in place and returns nothing; callers read EventTime, ChildGuid,
        /// ChildFrontalScore and, when a face matched, CustomTag.
        /// </summary>
        private void ApplyProjectedFaceData(
            List<PersonFaceVectorEventImgModel> models,
            SQLiteDbManager sqliteDbManagerforSearch,
            IEnumerable<string> vectorDbPaths)
        {
            // A null or empty list leaves nothing to enrich, so no database or vector store work
            // is done.
            if (models == null || models.Count == 0)
            {
                return;
            }

            // When face re-identification reads are blocked, every face-derived field is reset to
            // its neutral value and no face rows are queried, so no face data can leak through
            // these models.
            if (IsFaceReIDReadBlocked())
            {
                foreach (var model in models)
                {
                    model.EventTime = model.EventDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                    model.ChildGuid = Guid.Empty.ToString();
                    model.ChildFrontalScore = -1;
                    model.ReIDFeaturesFace = null;
                    model.FaceSimilarity = 0f;
                    model.FaceGender = 0;
                    model.ComparedFaceGuid = null;
                }

                return;
            }

            // Person object ids become the ParentObjectId filter for face rows; Distinct keeps the
            // IN list short when several person events share an object.
            List<long> parentObjectIds = models
                .Select(x => x.ObjectId)
                .Distinct()
                .ToList();
            if (parentObjectIds.Count == 0)
            {
                return;
            }

            string selectedColumns = string.Join(", ", new string[]
            {
                "Id",
                "Guid",
                "CameraName",
                "ParentObjectId",
                "EventDateTime",
                "HasReID",
                "IsBestshot",
                "CustomTag"
            });
            // The ids are longs joined straight into the SQL text, e.g. objects 12 and 40 give
            // "ParentObjectId IN (12, 40)".
            string whereClause = "EventType = 'Face' AND ParentObjectId IN (" + string.Join(", ", parentObjectIds) + ")";

            // Face rows from every segment are grouped by camera and parent object,
            // case-insensitively, so a person finds its faces with a single lookup that uses its
            // own CameraName and ObjectId.
            Dictionary<string, List<EventImgParentModel>> projectedFacesByCamera = SelectEventRowsAcrossSegments<EventImgParentModel>(
                    sqliteDbManagerforSearch,
                    ConsolidatedEventTableName,
                    selectedColumns,
                    whereClause,
                    string.Empty)
                .Where(face => face != null &&
                               !string.IsNullOrWhiteSpace(face.Guid) &&
                               !string.IsNullOrWhiteSpace(face.CameraName))
                .GroupBy(face => BuildFaceProjectionKey(face.CameraName, face.ParentObjectId))
                .ToDictionary(
                    group => group.Key,
                    group => group.ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // Keyed by person event Id; holds the chosen best-shot face Guid and, if one exists,
            // the Guid of the face that has a ReID vector, for use in the second pass.
            Dictionary<int, (string ChildGuid, string ChildReIdGuid)> resolvedChildMetadataByEventId
                = new Dictionary<int, (string ChildGuid, string ChildReIdGuid)>();
            // Only faces with vectors have frontal scores, so this set limits the score lookup to
            // those Guids.
            HashSet<string> childReIdGuids
                = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var backfilledPersonVectorGenders
                = new List<(string Guid, int Gender)>();

            // First pass: defaults are set on every person before the match attempt, so persons
            // without a matching face still carry an Empty ChildGuid and a score of -1.
            foreach (var person in models)
            {
                person.EventTime = person.EventDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                person.ChildGuid = Guid.Empty.ToString();
                person.ChildFrontalScore = -1;

                string projectionKey = BuildFaceProjectionKey(person.CameraName, person.ObjectId);
                if (!projectedFacesByCamera.TryGetValue(projectionKey, out List<EventImgParentModel> facesForCamera)
                    || facesForCamera.Count == 0)
                {
                    continue;
                }

                // Faces count only within 300 seconds either side of the person event, inclusive;
                // a person at 10:05:00 considers faces from 10:00:00 to 10:10:00.
                DateTime startDateTime = person.EventDateTime.AddSeconds(-300);
                DateTime endDateTime = person.EventDateTime.AddSeconds(300);
                List<EventImgParentModel> facesInWindow = facesForCamera
                    .Where(face => face.EventDateTime >= startDateTime && face.EventDateTime <= endDateTime)
                    .ToList();

                // Among best-shot faces, the one with the lowest Id wins (ties go to the later
                // one); with Ids 7, 3 and 5 the face with Id 3 is chosen.
                EventImgParentModel bestshotFace = facesInWindow
                    .Where(face => face.IsBestshot == 1)
                    .Aggregate((EventImgParentModel)null, (best, face) => best == null || face.Id <= best.Id ? face : best);
                if (bestshotFace == null)
                {
                    continue;
                }

                // The face's gender is folded into the person's CustomTag; a null result from the
                // helper leaves the existing tag unchanged.
                int faceGender = AIObjectTypeUtils.GetGenderFromFaceCustomTag(bestshotFace.CustomTag);
                string personCustomTag = AIObjectTypeUtils.GetCustomtagWithGenderFromPersonCustomTag(
                    person.CustomTag,
                    (GENDER)faceGender);
                if (personCustomTag != null)
                {
                    person.CustomTag = personCustomTag;
                }

                // Only persons that have a ReID vector are queued, because the gender is written
                // into the vector stores keyed by the person Guid.
                if (person.HasReID == 1)
                {
                    backfilledPersonVectorGenders.Add((person.Guid, faceGender));
                }

                person.ChildGuid = bestshotFace.Guid;
                // The best-shot face is used as the ReID face if it has a vector; otherwise the
                // lowest-Id face in the window that has one is used, and if none has one the ReID
                // Guid stays null.
                EventImgParentModel reIdFace = bestshotFace.HasReID == 1
                    ? bestshotFace
                    : facesInWindow
                        .Where(face => face.HasReID == 1)
                        .Aggregate((EventImgParentModel)null, (best, face) => best == null || face.Id <= best.Id ? face : best);
                string childReIdGuid = string.IsNullOrWhiteSpace(reIdFace?.Guid) ? null : reIdFace.Guid;
                // A later person with the same Id overwrites an earlier entry.
                resolvedChildMetadataByEventId[person.Id] = (bestshotFace.Guid, childReIdGuid);
                if (!string.IsNullOrWhiteSpace(childReIdGuid))
                {
                    childReIdGuids.Add(childReIdGuid);
                }
            }

            // Gender writes happen before the score lookup, once for the whole batch, and the list
            // may be empty.
            WriteBackfilledPersonVectorGenders(vectorDbPaths, backfilledPersonVectorGenders);
            Dictionary<string, int> frontalScoresByFaceGuid = LoadProjectedFaceFrontalScores(
                sqliteDbManagerforSearch,
                vectorDbPaths,
                childReIdGuids);

            // Second pass: ChildGuid is reapplied from the resolved map, and ChildFrontalScore
            // changes from -1 only when a score was found for the ReID face Guid.
            foreach (var person in models)
            {
                if (!resolvedChildMetadataByEventId.TryGetValue(person.Id, out var resolvedChildMetadata))
                {
                    continue;
                }

                person.ChildGuid = resolvedChildMetadata.ChildGuid;
                if (!string.IsNullOrWhiteSpace(resolvedChildMetadata.ChildReIdGuid)
                    && frontalScoresByFaceGuid.TryGetValue(resolvedChildMetadata.ChildReIdGuid, out int frontalScore))
                {
                    person.ChildFrontalScore = frontalScore;
                }
            }
        }

        /// <param name="startDateTime">Query Start DateTime</param>
        /// <param name="endDateTime">Query End DateTime</param>
        /// <param name="filter">Similarity Search filters</param>
        public IEnumerable<(List<PersonFaceVectorEventImgModel>, List<PersonFaceVectorEventImgModel>)> GetReIDEventsVectorWithFiltersWithoutBestshot(
            IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, AIEventsSimilaritySearchFilter filter,
            int? personMaximumResultCount, int? faceMaximumResultCount, CancellationToken cancellationToken,
            bool needCheckSubqueryCandidate = false, bool needAllMappedFaceRetrieval = false)
        {
            // This is an iterator, so none of this body runs until the caller starts enumerating;
            // the stopwatch therefore times the enumeration itself.
            Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            // When the person option is not checked, the sequence is empty.
            if (filter.IsCheckedPerson)
            {
                // All vector routes are resolved for every bucket before any event database is
                // opened, so routing is settled before any results are yielded.
                List<ReadHourBucket> readBuckets = GetReadHourBuckets(startDateTime, endDateTime);
                List<(ReadHourBucket ReadBucket, List<string> VectorDbPaths)> readBucketVectorRoutes =
                    new List<(ReadHourBucket ReadBucket, List<string> VectorDbPaths)>(readBuckets.Count);
                foreach (ReadHourBucket readBucket in readBuckets)
                {
                    List<string> resolvedVectorDbPaths = VectorTableRoutingSidecar.ResolveReadPaths(
                        this,
                        readBucket.VectorDbBasePath,
                        readBucket.HourBucket,
                        readBucket.BucketStart,
                        readBucket.BucketEnd);
                    readBucketVectorRoutes.Add((readBucket, resolvedVectorDbPaths));
                }

                foreach ((ReadHourBucket readBucket, List<string> vectorDbPaths) in readBucketVectorRoutes)
                {
                    // Cancellation is checked at each level of looping; on cancellation the
                    // sequence simply ends early, with no exception.
                    if (cancellationToken.IsCancellationRequested) break;

                    foreach (ReadEventTarget eventReadTarget in readBucket.EventReadTargets)
                    {
                        string eventDbPath = eventReadTarget.EventDbPath;
                        if (cancellationToken.IsCancellationRequested) break;

                        if (CheckExist(eventDbPath))
                        {
                            // A fresh connection per event database; the finally block closes it
                            // whether the loop continues, breaks, fails, or the consumer disposes
                            // the enumerator early.
                            SQLiteDbManager sqliteDbManagerforSearch = new SQLiteDbManager();
                            try
                            {
                                int resultCode = sqliteDbManagerforSearch.Open(
                                    eventDbPath,
                                    true,
                                    out _,
                                    true);
                                // The open is counted before its result is checked, so failed
                                // opens are counted too.
                                RecordEventDbOpen();

                                if (resultCode < 0)
                                {
                                    m_logger.WriteDebug("Cannot open db. : " + eventDbPath);
                                    // Skips to the next event database; the finally block still
                                    // closes this connection.
                                    continue;
                                }

                                foreach (string vectorDbPath in vectorDbPaths)
                                {
                                    if (cancellationToken.IsCancellationRequested) break;
                                    // Each vector database is attached under the same schema name,
                                    // so the per-camera handlers below always query the store
                                    // attached at that moment.
                                    AttachReadOnlyDatabase(sqliteDbManagerforSearch, vectorDbPath, AttachedVectorSchemaName);
                                    RecordVectorAttachPath(vectorDbPath);

                                    List<(string, DbType, Object)> personParameterList = new List<(string, DbType, object)>();
                                    List<(string, DbType, Object)> faceParameterList = new List<(string, DbType, object)>();
                                    List<string> personWhereConditions = null;
                                    List<string> faceWhereConditions = null;
                                    // The conditions limit the nearest-neighbour search to K
                                    // results inside this bucket's time range; a null maximum
                                    // count becomes K = 0.
                                    if (filter.ReIDFeaturesPerson is not null && filter.ReIDFeaturesPerson.Length > 0)
                                    {
                                        personWhereConditions = new List<string>
                                        {
                                            $"v.ReIDFeatures MATCH @ReIDFeaturesPerson",
                                            $"v.K = {personMaximumResultCount.GetValueOrDefault()}",
                                            $"v.{"EventDateTime"} >= {readBucket.StartEventDateTime}",
                                            $"v.{"EventDateTime"} <= {readBucket.EndEventDateTime}"
                                        };
                                        // The float vector is passed as raw bytes, four per
                                        // element; a 512-float vector becomes a 2048-byte blob.
                                        var wholeFeatures = new byte[filter.ReIDFeaturesPerson.Length * sizeof(float)];
                                        Buffer.BlockCopy(filter.ReIDFeaturesPerson, 0, wholeFeatures, 0, wholeFeatures.Length);
                                        personParameterList.Add(("@ReIDFeaturesPerson", DbType.Binary, wholeFeatures));
                                    }

                                    // Face search is turned off entirely while face ReID reads are
                                    // blocked, even if the filter has a face vector.
                                    if (!IsFaceReIDReadBlocked() &&
                                        filter.ReIDFeaturesFace is not null &&
                                        filter.ReIDFeaturesFace.Length > 0)
                                    {
                                        faceWhereConditions = new List<string>
                                        {
                                            $"v.ReIDFeatures MATCH @ReIDFeaturesFace",
                                            "(1.0 - (v.distance / 2.0)) > 0.625",
                                            $"v.K = {faceMaximumResultCount.GetValueOrDefault()}",
                                            $"v.{"EventDateTime"} >= {readBucket.StartEventDateTime}",
                                            $"v.{"EventDateTime"} <= {readBucket.EndEventDateTime}"
                                        };

                                        var wholeFeatures = new byte[filter.ReIDFeaturesFace.Length * sizeof(float)];
                                        Buffer.BlockCopy(filter.ReIDFeaturesFace, 0, wholeFeatures, 0, wholeFeatures.Length);
                                        faceParameterList.Add(("@ReIDFeaturesFace", DbType.Binary, wholeFeatures));
                                    }

                                    // 카메라 목록 순회
                                    foreach (var cameraId in selectedCameras)
                                    {
                                        if (cancellationToken.IsCancellationRequested) break;

                                        IEnumerable<(List<PersonFaceVectorEventImgModel>,
                                            List<PersonFaceVectorEventImgModel>)> _resultPersonFacePerCamera;
                                        PersonReIdVectorHandler personReIdVectorHandler = new PersonReIdVectorHandler(
                                            sqliteDbManagerforSearch,
                                            ConsolidatedEventTableName,
                                            AttachedVectorSchemaName,
                                            eventReadTarget.EventTableNames,
                                            vectorDbPath);

                                        // Both vectors use the combined handler; person only pairs
                                        // each batch with an empty face list; face only places its
                                        // batch in the first slot with an empty second list.
                                        if (personParameterList.Count > 0 && faceParameterList.Count > 0)
                                        {
                                            _resultPersonFacePerCamera = personReIdVectorHandler.GetResultsWhenPersonFace(
                                                personWhereConditions, faceWhereConditions, personParameterList,
                                                faceParameterList, 0, cameraId, needCheckSubqueryCandidate);
                                        }
                                        else if (personParameterList.Count > 0)
                                        {
                                            _resultPersonFacePerCamera = personReIdVectorHandler.GetResultsWhenOnlyPerson(
                                                personWhereConditions, personParameterList, cameraId, needAllMappedFaceRetrieval && !IsFaceReIDReadBlocked()).Select(batch =>
                                                    (batch, new List<PersonFaceVectorEventImgModel>()));
                                        }
                                        else if (faceParameterList.Count > 0)
                                        {
                                            _resultPersonFacePerCamera = personReIdVectorHandler.GetResultsWhenOnlyFace(
                                                faceWhereConditions, faceParameterList, cameraId).Select(batch =>
                                                    (batch, new List<PersonFaceVectorEventImgModel>()));
                                        }
                                        else
                                        {
                                            // Reached when neither vector was supplied, or when
                                            // only a face vector was supplied while face reads are
                                            // blocked.
                                            m_logger.WriteError("Unexpected conditions");
                                            continue;
                                        }

                                        // The enumerator is driven by hand so that a failure
                                        // inside MoveNext can be caught and logged; a yield return
                                        // cannot sit inside a try that has a catch.
                                        using var eventListIterator = _resultPersonFacePerCamera.GetEnumerator();
                                        var hasNext = true;

                                        while (hasNext)
                                        {
                                            try
                                            {
                                                if (cancellationToken.IsCancellationRequested) break;
                                                hasNext = eventListIterator.MoveNext();
                                            }
                                            catch (Exception e)
                                            {
                                                // A failing query ends this camera's results only;
                                                // the loop then goes on to the next camera.
                                                m_logger.WriteError($"Select func did not return valid values: {eventDbPath} {vectorDbPath}\n {e}");
                                                break;
                                            }

                                            if (hasNext)
                                            {
                                                yield return eventListIterator.Current;
                                            }
                                        }
                                    }

                                    personWhereConditions = null;
                                    faceWhereConditions = null;
                                }

                                // Runs once per event database, after every vector path has been
                                // processed, and before the close in the finally block.
                                sqliteDbManagerforSearch.ExcuteOptimizeCommand();
                            }
                            finally
                            {
                                sqliteDbManagerforSearch.Close();
                            }
                        }
                    }

                }

                // The elapsed time is logged only if enumeration runs to the end, which includes
                // loops ended by cancellation; a consumer that stops early skips it.
                sw.Stop();
                m_logger.WriteDebug($"Elapsed time: { sw.ElapsedMilliseconds }");
            }
        }



        /// <summary>
        /// Returns the rows that match one exact event (camera, timestamp and object), newest Id
        /// first within each segment, with snapshots already resolved.
        /// </summary>
        public List<AICameraEvent> GetBestshots(AICameraBestshotRequest bestshotRequest, CancellationToken cancellationToken)
        {
            List<AICameraEvent> bestshotFaces = new List<AICameraEvent>();
            // Request type names map to stored event types; "Barcode" is stored as "WiseBCR", and
            // any unknown value leaves the type empty when it is passed to the type condition.
            string eventType = "";
            if (bestshotRequest.EventType == "Person")
            {
                eventType = "Person";
            }
            else if (bestshotRequest.EventType == "Face")
            {
                eventType = "Face";
            }
            else if (bestshotRequest.EventType == "Vehicle")
            {
                eventType = "Vehicle";
            }
            else if (bestshotRequest.EventType == "LicensePlate")
            {
                eventType = "LicensePlate";
            }
            else if (bestshotRequest.EventType == "RoadAI")
            {
                eventType = "RoadAI";
            }
            else if (bestshotRequest.EventType == "WiseDetector")
            {
                eventType = "WiseDetector";
            }
            else if (bestshotRequest.EventType == "WisePack")
            {
                eventType = "WisePack";
            }
            else if (bestshotRequest.EventType == "Barcode")
            {
                eventType = "WiseBCR";
            }
            if (cancellationToken.IsCancellationRequested) return bestshotFaces;

            // Start and end are the same instant, so only the buckets covering that moment are
            // read.
            foreach (ReadHourBucket readBucket in GetReadHourBuckets(bestshotRequest.EventDateTime, bestshotRequest.EventDateTime))
            {
                foreach (ReadEventTarget eventReadTarget in readBucket.EventReadTargets)
                {
                string eventDbPath = eventReadTarget.EventDbPath;
                // Cancellation returns whatever has been collected so far rather than throwing.
                if (cancellationToken.IsCancellationRequested) return bestshotFaces;
                SQLiteDbManager sqliteDbManagerforSearch = new SQLiteDbManager();
                try
                {
                    // Inside the try, so the finally block still runs for a missing file, on a
                    // connection that was never opened.
                    if (!CheckExist(eventDbPath))
                    {
                        continue;
                    }
                    int result = sqliteDbManagerforSearch.Open(eventDbPath, false, out _, true);
                    if (result < 0)
                    {
                        m_logger.WriteDebug("Cannot open db. : " + eventDbPath);
                        continue;
                    }

                    string otherQuery = "ORDER BY ID DESC";

                    List<string> whereConditions = new List<string>
                    {
                        GetConsolidatedEventTypeCondition(eventType),
                        $"{"CameraName"} = '{Convert.ToString(bestshotRequest.CameraName)?.Replace("'", "''")}'",
                        $"{"EventDateTime"} = {new DateTimeOffset(DateTime.SpecifyKind(bestshotRequest.EventDateTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds()}",
                        $"{"ObjectId"} = '{bestshotRequest.ObjectId}'"
                    };
                    // Only person and face rows carry a best-shot flag that this query filters on;
                    // other event types match on camera, time and object alone.
                    if (string.Equals(eventType, "Person", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(eventType, "Face", StringComparison.OrdinalIgnoreCase))
                    {
                        whereConditions.Add("IsBestshot = 1");
                    }
                    using (IEnumerator<List<ConsolidatedEventWriteModel>> eventBatchIterator = SelectEventBatchesAcrossSegments<ConsolidatedEventWriteModel>(
                        sqliteDbManagerforSearch,
                        ConsolidatedEventTableName,
                        tableName => sqliteDbManagerforSearch.GetTable<ConsolidatedEventWriteModel>(tableName).Select(
                            "Snapshot",
                            string.Join(" AND ", whereConditions),
                            otherQuery),
                        eventReadTarget.EventTableNames).GetEnumerator())
                    {
                        var hasNext = true;
                        while (hasNext)
                        {
                            try
                            {
                                if (cancellationToken.IsCancellationRequested) break;
                                hasNext = eventBatchIterator.MoveNext();
                            }
                            catch (Exception e)
                            {
                                // A failing segment query stops reading this database but keeps
                                // the results already gathered.
                                m_logger.WriteDebug($"Select func did not return valid values: {eventDbPath} {eventType}\n {e}");
                                break;
                            }

                            if (hasNext)
                            {
                                // Snapshots are normalised in place before mapping, so the mapped
                                // events carry the resolved payload.
                                ResolveSnapshotReadCompatibility(eventBatchIterator.Current, eventDbPath);
                                bestshotFaces.AddRange(MapCanonicalReadEvents(eventBatchIterator.Current));
                            }
                        }
                    }
                }
                finally
                {
                    sqliteDbManagerforSearch.Close();
                }
                }
            }

            return bestshotFaces;
        }

        /// <summary>
        /// A null or empty batch gives a new empty list, so callers can always AddRange the result.
        /// </summary>
        private static List<AICameraEvent> MapCanonicalReadEvents(List<ConsolidatedEventWriteModel> events)
        {
            if (events == null || events.Count == 0)
            {
                return new List<AICameraEvent>();
            }

            return events.Select(MapCanonicalReadEvent).ToList();
        }

        private static AICameraEvent MapCanonicalReadEvent(ConsolidatedEventWriteModel source)
        {
            // Stored milliseconds are turned back into a UTC DateTime, and EventTime is formatted
            // from that same UTC value.
            DateTime eventDateTimeUtc = DateTimeOffset.FromUnixTimeMilliseconds(source.EventDateTime).UtcDateTime;
            Guid guid;
            // Parse failures leave Guid.Empty, so a malformed Guid or camera string yields an
            // empty Guid instead of an exception.
            Guid.TryParse(source.Guid, out guid);

            Guid cameraGuid;
            Guid.TryParse(source.CameraName, out cameraGuid);

            // For face rows, while face ReID reads are blocked, HasReID is reported as 0 and
            // VectorVersion as null, so callers do not treat the face as searchable.
            bool suppressFaceReIdCompatibilityFields = string.Equals(
                    source.EventType,
                    "Face",
                    StringComparison.OrdinalIgnoreCase)
                && IsFaceReIDReadBlocked();

            return new AICameraEvent
            {
                Guid = guid,
                Id = source.Id,
                ObjectId = source.ObjectId,
                CameraName = cameraGuid,
                EventDateTime = eventDateTimeUtc,
                EventTime = eventDateTimeUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                EventType = source.EventType,
                CustomTag = source.CustomTag,
                Snapshot = source.Snapshot,
                Hitmap = source.Hitmap,
                ParentObjectId = source.ParentObjectId,
                HasReID = suppressFaceReIdCompatibilityFields ? 0 : source.HasReID,
                VectorVersion = suppressFaceReIdCompatibilityFields ? null : source.VectorVersion,
                IsBestshot = source.IsBestshot,
                ChildGuid = Guid.Empty,
                ParentGuid = Guid.Empty,
                ChildFrontalScore = -1
            };
        }

        /// <summary>
        /// Overwrites each row's Snapshot with the payload returned by the compatibility helper;
        /// the database path and the logger are passed along for its use.
        /// </summary>
        private static void ResolveSnapshotReadCompatibility(
            List<ConsolidatedEventWriteModel> events,
            string eventDbPath)
        {
            // Null or empty input is ignored, so callers need not check batches first.
            if (events == null || events.Count == 0)
            {
                return;
            }

            foreach (ConsolidatedEventWriteModel source in events)
            {
                source.Snapshot = Helpers.SnapshotReadCompatibility.ResolveBase64Payload(
                    source.Snapshot,
                    eventDbPath,
                    m_logger);
            }
        }
    }
}
