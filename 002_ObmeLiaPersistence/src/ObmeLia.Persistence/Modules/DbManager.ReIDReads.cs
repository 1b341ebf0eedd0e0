/*
 * Reads re-identification data for one event from per-hour SQLite event and vector databases, and
 * links face rows to their person rows. GetFaceCustomTag and GetREIDs walk the hour buckets for
 * the request time, open each database that exists, query it and close it in a finally block,
 * checking the cancellation token before each database. When a face vector carries gender 0,
 * GetREIDs asks ResolveFaceGroupGender, which takes the gender from the newest unlinked face of
 * the same parent object within 300 seconds. SetChildGuidAndUpdateFace picks a best-shot face for
 * each person event, writes the face's guid, gender and frontal score into that event, and points
 * the face rows at the person; its second overload opens the database first.
 * MatchFaceToPersonBestshots does the reverse match, face to person, in memory.
 */
using AutoMapper;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;


namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>
        /// Returns the CustomTag of the face row for the request's camera and face guid, with at
        /// most one entry per event read target where it is found; an empty FaceGuid or a cancelled
        /// token gives an empty list.
        /// </summary>
        public List<string> GetFaceCustomTag(REIDRequest reIdRequest, CancellationToken cancellationToken)
        {
            // Builds the query for one segment table: the table name is escaped as an identifier,
            // while camera and guid are bound through the @CameraName and @FaceGuid parameters.
            string sqlForTable(string tableName)
            {
                return $@"SELECT Face.CustomTag
FROM [{EscapeSqliteIdentifier(tableName)}] AS Face
WHERE Face.EventType = 'Face'
  AND Face.CameraName = @CameraName
  AND Face.Guid = @FaceGuid";
            }
            List<string> customTagList = new List<string>();
            if (reIdRequest.FaceGuid == Guid.Empty || cancellationToken.IsCancellationRequested)
            {
                return customTagList;
            }

            // Start and end are the same instant, so only the buckets GetReadHourBuckets yields
            // for that single time are read.
            foreach (var bucket in GetReadHourBuckets(reIdRequest.EventDateTime, reIdRequest.EventDateTime))
            {
                foreach (var readTarget in bucket.EventReadTargets)
                {
                    string dpPath = readTarget.EventDbPath;
                    // Cancellation is checked before each database, and the tags gathered so far
                    // are returned.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return customTagList;
                    }
                    // A fresh manager per database; the finally block closes it even when the loop
                    // takes a continue inside the try.
                    var sqliteDbManager = new SQLiteDbManager();
                    try
                    {
                        // Check if DB exist
                        if (!CheckExist(dpPath))
                        {
                            continue;
                        }

                        bool isRedis = false;
                        // Open DB
                        var code = sqliteDbManager.Open(dpPath, false, out isRedis, true);
                        // A negative code means the open failed; the target is logged at debug
                        // level and skipped.
                        if (code < 0)
                        { // Fail to open DB.
                            m_logger.WriteDebug("Cannot open db. : " + dpPath);
                            continue;
                        }

                        // Parameter names must match the placeholders in sqlForTable.
                        var innerParams = new List<(string ColumnName, DbType DbType, object Value)>
                        {
                            ("@CameraName", DbType.String, reIdRequest.CameraName.ToString()),
                            ("@FaceGuid", DbType.String, reIdRequest.FaceGuid.ToString())
                        };

                        // Only the first batch from the segment tables is used, and below only its
                        // first row, so one target adds at most one tag.
                        var latest = SelectEventBatchesAcrossSegmentsWithJoin<ConsolidatedEventModel>(
                            sqliteDbManager,
                            ConsolidatedEventTableName,
                            sqlForTable,
                            innerParams,
                            readTarget.EventTableNames).FirstOrDefault();
                        // Tags from different targets are appended as found, so the same tag can
                        // appear more than once.
                        if (latest != null && latest.Count > 0)
                        {
                            customTagList.Add(latest[0].CustomTag);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any error is logged with the path and the next target is tried.
                        m_logger.WriteDebug(String.Format("GetTable func did not return valid value: {0} Face\n {1}", dpPath, e));
                        continue;
                    }
                    finally
                    {
                        sqliteDbManager.Close();
                    }
                }
            }

            return customTagList;
        }


        /// <summary>
        /// Returns one model per vector database that holds the person vector, the face vector, or
        /// both, for "Person" requests only; every early exit gives an empty list.
        /// </summary>
        public List<VectorWithGenderModel> GetREIDs(REIDRequest reIdRequest, CancellationToken cancellationToken)
        {
            List<VectorWithGenderModel> vectorWithGenderModelList = new List<VectorWithGenderModel>();

            if (reIdRequest.EventType != "Person")
            {
                return vectorWithGenderModelList;
            }

            // At least one of the two guids is needed to look anything up.
            if (reIdRequest.Guid == System.Guid.Empty && reIdRequest.FaceGuid == System.Guid.Empty)
            {
                return vectorWithGenderModelList;
            }

            // With face reads blocked, a request carrying only a face guid could find nothing, so
            // it stops here.
            if (IsFaceReIDReadBlocked() && reIdRequest.Guid == System.Guid.Empty)
            {
                return vectorWithGenderModelList;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return vectorWithGenderModelList;
            }

            // Reads the buckets' vector databases rather than their event databases.
            foreach (var bucket in GetReadHourBuckets(reIdRequest.EventDateTime, reIdRequest.EventDateTime))
            {
                foreach (var dbPath in bucket.VectorDbPaths)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return vectorWithGenderModelList;
                    }
                    // This loop has no catch, so an exception from a lookup leaves the method,
                    // though finally still closes the database.
                    var sqliteDbManager = new SQLiteDbManager();
                    try
                    {
                        // Check if DB exist
                        if (!CheckExist(dbPath))
                        {
                            continue;
                        }

                        bool isRedis = false;
                        // Open DB
                        var code = sqliteDbManager.Open(dbPath, true, out isRedis, true);
                        if (code < 0)
                        { // Fail to open DB.
                            m_logger.WriteDebug("Cannot open db. : " + dbPath);
                            continue;
                        }

                        // Find ReID
                        // Get camera-scoped vector tables.
                        var personVectorPair = (reIdRequest.Guid == Guid.Empty) ? null :
                            FindVectorWithGender(
                                sqliteDbManager,
                                GetCameraScopedVectorTableNames(sqliteDbManager, reIdRequest.CameraName, VectorTableNameDefinition.GetPersonVectorTableName),
                                reIdRequest.Guid);

                        // The block flag is read again per database; an empty FaceGuid or a
                        // blocked read leaves the face side null.
                        var faceVectorPair = (reIdRequest.FaceGuid == Guid.Empty || IsFaceReIDReadBlocked()) ? null :
                            FindVectorWithGender(
                                sqliteDbManager,
                                GetCameraScopedVectorTableNames(sqliteDbManager, reIdRequest.CameraName, VectorTableNameDefinition.GetFaceVectorTableName),
                                reIdRequest.FaceGuid);

                        // A model is added only when either vector was found; the missing side is
                        // passed on as null to the converter.
                        if (personVectorPair != null || faceVectorPair != null)
                        {
                            var personVector = personVectorPair.HasValue ? personVectorPair.Value.Vector : null;
                            var faceVector = faceVectorPair.HasValue ? faceVectorPair.Value.Vector : null;
                            var faceGender = faceVectorPair.HasValue ? faceVectorPair.Value.Gender : 0;
                            // A face gender of 0 triggers a second search through the event
                            // databases via ResolveFaceGroupGender, once per vector database that
                            // returns a face vector.
                            if (faceVectorPair.HasValue && faceGender == 0)
                            {
                                faceGender = ResolveFaceGroupGender(reIdRequest, cancellationToken);
                            }

                            vectorWithGenderModelList.Add(new VectorWithGenderModel()
                            {
                                ReIDFeaturesPerson = ConvertByteArrayToFloatArray(personVector),
                                GenderPerson = personVectorPair.HasValue ? personVectorPair.Value.Gender : 0,
                                ReIDFeaturesFace = ConvertByteArrayToFloatArray(faceVector),
                                GenderFace = faceGender,
                            });
                        }
                    }
                    finally
                    {
                        sqliteDbManager.Close();
                    }
                }
            }

            return vectorWithGenderModelList;
        }

        /// <summary>
        /// Finds the Person row linked to the request's face, then the newest face row of the same
        /// parent object that is still unlinked and lies within 300 seconds of it, and derives the
        /// gender from that face's CustomTag; 0 means unknown.
        /// </summary>
        private int ResolveFaceGroupGender(REIDRequest reIdRequest, CancellationToken cancellationToken)
        {
            if (reIdRequest.FaceGuid == Guid.Empty)
            {
                return 0;
            }

            // Half-width of the time window on each side of the person row's time.
            const int windowSeconds = 300;
            foreach (var bucket in GetReadHourBuckets(reIdRequest.EventDateTime, reIdRequest.EventDateTime))
            {
                foreach (var readTarget in bucket.EventReadTargets)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return 0;
                    }
                    var dbPath = readTarget.EventDbPath;
                    var sqliteDbManager = new SQLiteDbManager();
                    try
                    {
                        if (!CheckExist(dbPath)) continue;
                        bool isRedis;
                        if (sqliteDbManager.Open(dbPath, false, out isRedis, true) < 0)
                        {
                            m_logger.WriteDebug("Cannot open db. : " + dbPath);
                            continue;
                        }

                        // Own (placeholder-carrying) Person row for the face's group.
                        var personInner = new List<(string ColumnName, DbType DbType, object Value)>
                        {
                            ("@CameraName", DbType.String, reIdRequest.CameraName.ToString()),
                            ("@FaceGuid", DbType.String, reIdRequest.FaceGuid.ToString()),
                        };
                        // Takes the first row of the first batch that PersonByChildSql returns for
                        // this camera and face guid; no row, or a ParentObjectId of 0, sends the
                        // search on to the next target.
                        var ownRow = SelectEventBatchesAcrossSegmentsWithJoin<ConsolidatedEventModel>(
                            sqliteDbManager, ConsolidatedEventTableName, PersonByChildSql, personInner, readTarget.EventTableNames)
                            .FirstOrDefault()?.FirstOrDefault();
                        if (ownRow == null || ownRow.ParentObjectId == 0)
                        {
                            continue;
                        }

                        // A row at time T gives the span T-300 s to T+300 s, which is 600,000 ms
                        // once converted.
                        var windowStart = ownRow.EventDateTime.AddSeconds(-windowSeconds);
                        var windowEnd = ownRow.EventDateTime.AddSeconds(windowSeconds);
                        // SpecifyKind relabels the time as UTC without shifting it, so the stored
                        // time is read as UTC whatever its Kind was.
                        var startMillis = new DateTimeOffset(DateTime.SpecifyKind(windowStart, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                        var endMillis = new DateTimeOffset(DateTime.SpecifyKind(windowEnd, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

                        // The numeric ParentObjectId and millisecond bounds are placed in the text
                        // directly; ParentGuid equal to the empty guid keeps only faces not yet
                        // tied to a person, and BETWEEN includes both ends.
                        string SiblingSql(string t) => $@"
SELECT Id, Guid, EventDateTime, CustomTag FROM [{EscapeSqliteIdentifier(t)}]
WHERE EventType = 'Face'
  AND CameraName = @CameraName
  AND ParentObjectId = {ownRow.ParentObjectId}
  AND ParentGuid = '{Guid.Empty}'
  AND EventDateTime BETWEEN {startMillis} AND {endMillis}";

                        // Face candidates of the same group, across the segment's files.
                        var siblingInner = new List<(string ColumnName, DbType DbType, object Value)>
                        {
                            ("@CameraName", DbType.String, reIdRequest.CameraName.ToString()),
                        };
                        // The first target whose person row has a group ends the whole search,
                        // even when it has no siblings and the result is 0.
                        ConsolidatedEventModel bestNonUnknown = null;
                        foreach (var bucketRows in SelectEventBatchesAcrossSegmentsWithJoin<ConsolidatedEventModel>(
                            sqliteDbManager, ConsolidatedEventTableName, SiblingSql, siblingInner, readTarget.EventTableNames))
                        {
                            foreach (var row in bucketRows)
                            {
                                if (bestNonUnknown == null || row.EventDateTime >= bestNonUnknown.EventDateTime)
                                {
                                    // Keeps the row with the latest EventDateTime; with >= a tie
                                    // goes to the row seen last.
                                    bestNonUnknown = row;
                                }
                            }
                        }

                        // No sibling found means the gender is unknown.
                        return bestNonUnknown == null ? 0 : PriviTec.Utils.AIObjectTypeUtils.GetGenderFromFaceCustomTag(bestNonUnknown.CustomTag);
                    }
                    catch (Exception e)
                    {
                        // Errors are logged and the next target is tried.
                        m_logger.WriteDebug(String.Format("GetTable func did not return valid value: {0} Face\n {1}", dbPath, e));
                        continue;
                    }
                    finally
                    {
                        sqliteDbManager.Close();
                    }
                }
            }

            // Reached only when no target yields a person row with a group.
            return 0;
        }

        /// <summary>
        /// Runs the SQLite manager's analyze command on the database for this camera and time, if
        /// that file exists and opens.
        /// </summary>
        public void ExcuteAnalyzeCommand(Guid cameraId, DateTime dateTime)
        {
            string dbPath = GetDBPathName(cameraId, dateTime);

            if (CheckExist(dbPath))
            {
                var sqliteDbManager = new SQLiteDbManager();
                try
                {
                    bool isRedis = false;
                    var code = sqliteDbManager.Open(dbPath, false, out isRedis, true);
                    if (code < 0)
                    { // Fail to open DB.
                        return;
                    }

                    // The command is skipped when the open reports the Redis flag.
                    if (!isRedis)
                    {
                        sqliteDbManager.ExcuteAnalyzeCommand();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so callers never see an exception from here.
                    m_logger.WriteError("Exception " + ex.ToString());
                }
                finally
                {
                    sqliteDbManager.Close();
                }
            }
        }
        /// <summary>
        /// For a batch of person events on an open database, links each person to one best-shot
        /// face found within five minutes, copies that face's gender and frontal score to the
        /// person, and sets ParentGuid on every in-window face.
        /// </summary>
        void SetChildGuidAndUpdateFace(SQLiteDbManager m_SQLiteDbManager, List<AICameraEvent> aiPersonEvents, string faceVectorTableName = "FaceVector_1")
        {
            // An empty batch would produce an empty IN list below, so it returns at once.
            if (aiPersonEvents.Count == 0)
                return;

            try
            {
                // Object ids are numbers and are joined into the SQL text, e.g. ids 7, 7 and 9
                // give "ParentObjectId IN (7, 9)".
                var parentObjectIds = aiPersonEvents.Select(x => (long)x.ObjectId).Distinct().ToList();
                // Selects only faces whose ParentGuid is still the empty guid, i.e. faces not yet
                // linked to a person.
                string parentGuidEndWhere = string.Format(@"
                    {0} = '{1}' AND
                    {2} IN ({3})",
                    nameof(EventImgParentModel.ParentGuid), System.Guid.Empty,
                    nameof(EventImgParentModel.ParentObjectId), string.Join(", ", parentObjectIds));
                // The selected rows are read across segments, rows with a blank Guid are dropped,
                // and the rest are grouped by ParentObjectId for lookup by each person's ObjectId.
                string parentSelect = @"
                    Id,
                    Guid,
                    ParentObjectId,
                    EventDateTime,
                    HasReID,
                    IsBestshot,
                    CustomTag";

                // Face rows reference a Person object id through ParentObjectId. Match within +/- 5 minutes and
                // pick the best-shot face with the lowest Id.
                var facesByObjectId = SelectEventRowsAcrossSegments<EventImgParentModel>(m_SQLiteDbManager, "Face", parentSelect, parentGuidEndWhere)
                    .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Guid))
                    .GroupBy(f => f.ParentObjectId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Pairs every in-window face, best shot or not, with its person for the ParentGuid
                // update at the end.
                var reIdFaceGuids = new List<(Guid FaceGuid, AICameraEvent PersonEvent)>(aiPersonEvents.Count);
                // Holds only the chosen best-shot faces that have a ReID, for the frontal score
                // query; the set drops repeats.
                var parsedReIdFaceGuids = new HashSet<Guid>(aiPersonEvents.Count);

                foreach (var aiPerson in aiPersonEvents)
                {
                    if (!facesByObjectId.TryGetValue(aiPerson.ObjectId, out var faces) || faces.Count == 0)
                    {
                        continue;
                    }

                    var matchedStart = aiPerson.EventDateTime.AddSeconds(-5 * 60);
                    var matchedEnd = aiPerson.EventDateTime.AddSeconds(5 * 60);
                    var singleParentFaces = faces.Where(x => x.EventDateTime >= matchedStart && x.EventDateTime <= matchedEnd).ToList();
                    if (singleParentFaces.Count == 0)
                        continue;

                    // Among best shots, the one with the lowest Id wins: best shots with Ids 12
                    // and 8 give 8. With no best shot this is null and the person's ChildGuid
                    // stays unchanged, but its faces are still linked below.
                    var candidateFace = singleParentFaces
                        .Where(x => x.IsBestshot == 1)
                        .Aggregate<EventImgParentModel, EventImgParentModel>(null, (best, x) => (best == null || x.Id <= best.Id) ? x : best);
                    if (candidateFace != null)
                    {
                        // An unparsable guid skips the whole person, including the linking loop
                        // for its faces.
                        if (!Guid.TryParse(candidateFace.Guid, out var candidateFaceGuid))
                        {
                            continue;
                        }

                        aiPerson.ChildGuid = candidateFaceGuid;
                        // The face's gender is written into the person's tag; a null result keeps
                        // the old tag.
                        var candidateGender = PriviTec.Utils.AIObjectTypeUtils.GetGenderFromFaceCustomTag(candidateFace.CustomTag);
                        var updatedCustomTag = PriviTec.Utils.AIObjectTypeUtils.GetCustomtagWithGenderFromPersonCustomTag(aiPerson.CustomTag, (PriviTec.Models.GENDER)candidateGender);
                        if (updatedCustomTag != null)
                            aiPerson.CustomTag = updatedCustomTag;

                        // Only faces with a ReID take part in the frontal score lookup; a ReID on
                        // some other in-window face sets the person's score to 0 instead.
                        if (candidateFace.HasReID == 1)
                        {
                            parsedReIdFaceGuids.Add(candidateFaceGuid);
                        }
                        else if (singleParentFaces.Any(x => x.HasReID == 1))
                        {
                            // One of the ambiguous faces has a REID, but not the selected best shot.
                            // Reset the person's child frontal score.
                            aiPerson.ChildFrontalScore = 0;
                        }
                    }

                    // Faces with unparsable guids are left unlinked.
                    foreach (var face in singleParentFaces)
                    {
                        if (Guid.TryParse(face.Guid, out var faceGuid))
                        {
                            reIdFaceGuids.Add((faceGuid, aiPerson));
                        }
                    }
                }

                // Update P.ChildFrontalScore with the face's exposed FrontalScore.
                if (parsedReIdFaceGuids.Count > 0)
                {
                    // The values come from parsed Guids, so each quoted item has the fixed
                    // hyphenated form.
                    string faceGuidValues = string.Join(", ", parsedReIdFaceGuids.Select(g => $"'{g}'"));
                    string facesSql = $@"
                SELECT Guid, FrontalScore
                FROM [{EscapeSqliteIdentifier(faceVectorTableName)}]
                WHERE Guid IN ({faceGuidValues})";
                    // Reads Guid and FrontalScore from the face vector table; rows with blank or
                    // unparsable guids are dropped, and for a repeated guid the first score is
                    // kept.
                    var faceScoreByGuid = m_SQLiteDbManager.GetVectorTable<FaceVectorModel_1>(faceVectorTableName)
                        .SelectWithJoin(facesSql, null, false)
                        .SelectMany(x => x)
                        .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Guid))
                        .Select(x => (Parsed: Guid.TryParse(x.Guid, out var guid), Guid: guid, x.FrontalScore))
                        .Where(x => x.Parsed)
                        .GroupBy(x => x.Guid)
                        .ToDictionary(g => g.Key, g => g.First().FrontalScore);

                    // Every event in the batch whose ChildGuid has a score gets it, including one
                    // whose ChildGuid was set before this call.
                    foreach (var personEvent in aiPersonEvents)
                    {
                        if (personEvent.ChildGuid != Guid.Empty && faceScoreByGuid.TryGetValue(personEvent.ChildGuid, out var faceScore))
                        {
                            personEvent.ChildFrontalScore = faceScore;
                        }
                    }
                }

                // Update F.ParentGuid = P.Guid
                foreach (var (faceGuid, personEvent) in reIdFaceGuids)
                {
                    // The person guid is bound as a parameter, while the face guid is placed in
                    // the where text.
                    var addParams = new List<(string ColumnName, DbType DbType, object Value)>
                    {
                        ("@ParentGuid", DbType.String, personEvent.Guid.ToString())
                    };

                    string endWhere = $"{nameof(EventImgParentModel.Guid)} = '{faceGuid}'";
                    var colToUpdate = new List<string> { nameof(EventImgParentModel.ParentGuid) };

                    // One update per face, applied across all segment tables.
                    UpdateEventRowsAcrossSegments<EventImgParentModel>(m_SQLiteDbManager, "Face", colToUpdate, endWhere, addParams);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining steps and is only logged.
                m_logger.WriteError(String.Format("Exception while adding child guid to the table\n {0}", ex));
            }
        }

        /// <summary>
        /// Opens the database named by the first event's CameraName and dt, so the list must be
        /// non-empty and share that camera, then runs the overload above.
        /// </summary>
        void SetChildGuidAndUpdateFace(List<AICameraEvent> aiPersonEvents, DateTime dt, string faceVectorTableName = "FaceVector_1")
        {
            SQLiteDbManager SQLiteDbManager = new SQLiteDbManager();
            try
            {
                string dbPath = GetDBPathName(aiPersonEvents[0].CameraName, dt);
                if (!CheckExist(dbPath))
                    return;

                bool isRedis = false;
                // Open DB
                var code = SQLiteDbManager.Open(dbPath, true, out isRedis, true);
                if (code < 0)
                { // Fail to open DB.
                    return;
                }
                // Databases opened with the Redis flag are left untouched.
                if (isRedis)
                    return;
                SetChildGuidAndUpdateFace(SQLiteDbManager, aiPersonEvents, faceVectorTableName);
            }
            catch (Exception ex)
            {
                m_logger.WriteError(String.Format("Exception while adding child guid to the table\n {0}", ex));
            }
            finally
            {
                // Close runs on every path, including the early returns.
                SQLiteDbManager.Close();
            }


        }

        /// <summary>
        /// For each face event with a parent object, picks the best-shot person row within five
        /// minutes having the lowest Id and sets the face's ParentGuid to it; a pair is returned
        /// only when the face is itself a best shot and that person has no child yet.
        /// </summary>
        private List<(EventImgChildModel FaceRow, AICameraEvent PersonEvent)> MatchFaceToPersonBestshots(
            List<AICameraEvent> faceHasParent,
            Dictionary<long, List<EventImgChildModel>> personsByObjectId)
        {
            var result = new List<(EventImgChildModel, AICameraEvent)>(faceHasParent.Count);

            foreach (var faceEvent in faceHasParent)
            {
                // Faces whose parent object has no person rows are skipped unchanged.
                if (!personsByObjectId.TryGetValue(faceEvent.ParentObjectId, out var persons) || persons.Count == 0)
                {
                    continue;
                }

                var matchedStart = faceEvent.EventDateTime.AddSeconds(-5 * 60);
                var matchedEnd = faceEvent.EventDateTime.AddSeconds(5 * 60);
                var matchedPersons = persons
                    .Where(x => x.EventDateTime >= matchedStart && x.EventDateTime <= matchedEnd && x.IsBestshot == 1);
                // Returns null when no best-shot person falls in the window, leaving ParentGuid
                // untouched.
                var personRow = matchedPersons.Aggregate<EventImgChildModel, EventImgChildModel>(null, (best, x) => (best == null || x.Id <= best.Id) ? x : best);
                if (personRow == null)
                {
                    continue;
                }

                if (!Guid.TryParse(personRow.Guid, out var personGuid))
                {
                    continue;
                }

                faceEvent.ParentGuid = personGuid;
                // ChildGuid is compared as text against the empty guid in its default hyphenated
                // form.
                if (faceEvent.IsBestshot == 1 && personRow.ChildGuid == System.Guid.Empty.ToString())
                {
                    result.Add((personRow, faceEvent));
                }
            }

            return result;
        }
    }
}
