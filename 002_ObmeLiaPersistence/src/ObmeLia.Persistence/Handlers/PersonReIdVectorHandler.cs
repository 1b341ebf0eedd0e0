/*
 * Answers person re-identification searches on SQLite. A query person or face feature vector is
 * matched by KNN in a per-camera vector table, and the matched Guids are then looked up in the
 * segmented ConsolidatedEvent tables to build result models. Face rows are tied to person rows by
 * ParentObjectId equal to ObjectId, only within 300 seconds and only where that face group
 * contains a bestshot. Three public searches (person and face, person only, face only) share these
 * steps, and ApplyProjectedFaceData then attaches the linked face Guid, frontal score and
 * gender-corrected custom tag. DbManager.IsFaceReIDReadBlocked suppresses face data throughout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using PriviTec.Log;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using ObmeLia.Persistence.Helpers;
using PriviTec.Models;
using PriviTec.Utils;
using NLog;

namespace ObmeLia.Persistence.Handlers
{
    /// <summary>
    /// Builds on SQLiteDbHandler for PersonFaceVectorEventImgModel. Every query here opens its
    /// command on SQLiteDbManager.DB, so all steps of one search run against the same connection.
    /// </summary>
    public class PersonReIdVectorHandler : SQLiteDbHandler<PersonFaceVectorEventImgModel>
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Number of Guids or ObjectIds put into one IN list. Step 2, face-row, person-row and
        /// frontal-score lookups run once per batch, so 30 Guids run as batches of 12, 12 and 6.
        /// </summary>
        private const int BATCH_SIZE = 12;
        /// <summary>
        /// Half-width of the time window, in seconds, that links face rows and person rows of the
        /// same object. A person row at 10:00:00 matches face rows from 09:55:00 to 10:05:00, both
        /// ends included.
        /// </summary>
        private const int ExtentSecondsForMatching = 300;
        /// <summary>
        /// Base name of the segmented event tables. GetEventTableNames expands it to the bare table
        /// plus any numbered "_N" segments, and every event query is run once per segment and
        /// joined with UNION ALL.
        /// </summary>
        private const string ConsolidatedEventTableName = "ConsolidatedEvent";
        private const string PersonEventTypeName = "Person";
        private const string FaceEventTypeName = "Face";
        /// <summary>
        /// Schema that holds the per-camera vector tables. A null or blank value leaves the table
        /// names unqualified in QualifyTableName.
        /// </summary>
        private readonly string _vectorTableSchemaName;
        /// <summary>
        /// When non-empty, this list replaces the database scan in GetEventTableNames, so only
        /// these event tables are searched.
        /// </summary>
        private readonly IReadOnlyList<string> _eventTableNames;
        private readonly string _vectorDbPath;
        /// <summary>
        /// Process-wide record of the vector table names passed to Step 1 while diagnostics are on.
        /// It compares case-insensitively, so the same table in different casing counts once.
        /// </summary>
        private static readonly HashSet<string> Step1VectorTables =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the three diagnostic statics below; every read and write of them takes this lock.
        /// </summary>
        private static readonly object Step1DiagnosticLock = new object();
        /// <summary>
        /// Only EnableStep1Diagnostic sets this, and no method here sets it back to false.
        /// ClearStep1Diagnostic resets the set and the counter but leaves this flag as it is.
        /// </summary>
        private static bool Step1DiagnosticEnabled = false;
        /// <summary>
        /// Counts Step 1 calls, not tables: one call with one table adds 1 here and at most one new
        /// entry to the set.
        /// </summary>
        private static int Step1ExecutionCount = 0;

        /// <summary>
        /// Frontal score of one face linked to a person. FetchAllMappedFaceData produces these, and
        /// GetResultsWhenOnlyPerson copies each onto its own clone of the person result.
        /// </summary>
        private struct MappedFaceData
        {
            public string FaceGuid { get; }
            public int FrontalScore { get; }

            public MappedFaceData(string faceGuid, int frontalScore)
            {
                FaceGuid = faceGuid;
                FrontalScore = frontalScore;
            }
        }

        /// <summary>
        /// Score of one face linked to one person, built by CalculateBatchFaceVectorSimilarity.
        /// Similarity holds the raw 1 - distance/2 value, which GetPersonVectorResultsTwoStep tests
        /// against 0.625 and only then rescores.
        /// </summary>
        private class FaceSimilarityData
        {
            public string FaceGuid { get; set; }
            public double Similarity { get; set; }
            public int Gender { get; set; }
            public int IsBestshot { get; set; }
            public float[] ReIDFeatures { get; set; }
            public bool TempForBestshot { get; set; }

            public FaceSimilarityData(string faceGuid, double similarity, int gender, int isBestshot, float[] reidFeatures = null, bool tempForBestshot = false)
            {
                FaceGuid = faceGuid;
                Similarity = similarity;
                Gender = gender;
                IsBestshot = isBestshot;
                ReIDFeatures = reidFeatures;
                TempForBestshot = tempForBestshot;
            }
        }

        /// <summary>
        /// One face hit. Step 1 fills only the Guid, similarity, gender and features, and passes
        /// ParentObjectId 0, EventDateTime MinValue and IsBestshot 0. ResolveFaceVectorCandidates
        /// then builds a new candidate per matching event row, with those three taken from the row.
        /// </summary>
        internal sealed class FaceVectorCandidate
        {
            public FaceVectorCandidate(
                string faceGuid,
                long parentObjectId,
                DateTime eventDateTime,
                double similarity,
                int gender,
                int isBestshot,
                float[] reIdFeatures = null)
            {
                FaceGuid = faceGuid;
                ParentObjectId = parentObjectId;
                EventDateTime = eventDateTime;
                Similarity = similarity;
                Gender = gender;
                IsBestshot = isBestshot;
                ReIDFeatures = reIdFeatures;
            }

            public string FaceGuid { get; }
            public long ParentObjectId { get; }
            public DateTime EventDateTime { get; }
            public double Similarity { get; }
            public int Gender { get; }
            public int IsBestshot { get; }
            public float[] ReIDFeatures { get; }
        }

        /// <summary>
        /// Ties one face Guid to one person result whose ±300 s window contains it, together with
        /// that face row's bestshot flag.
        /// </summary>
        private sealed class FaceMatchData
        {
            public FaceMatchData(string personGuid, int isBestshot)
            {
                PersonGuid = personGuid;
                IsBestshot = isBestshot;
            }

            public string PersonGuid { get; }
            public int IsBestshot { get; }
        }

        /// <summary>
        /// Blank event table names are dropped and duplicates are removed case-insensitively,
        /// keeping the first spelling. An empty or null list leaves GetEventTableNames to discover
        /// the segments from the database.
        /// </summary>
        internal PersonReIdVectorHandler(
            ISQLiteDbManager manager,
            string tableName,
            string vectorTableSchemaName = null,
            IEnumerable<string> eventTableNames = null,
            string vectorDbPath = null)
            : base(manager, tableName)
        {
            _vectorTableSchemaName = vectorTableSchemaName;
            _eventTableNames = (eventTableNames ?? Enumerable.Empty<string>())
                .Where(tableNameCandidate => !string.IsNullOrWhiteSpace(tableNameCandidate))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _vectorDbPath = vectorDbPath;
        }

        /// <summary>
        /// Yields at most one table: the camera's person vector table, when it exists in the vector
        /// schema.
        /// </summary>
        private List<string> GetPersonVectorTableNames(Guid cameraGuid)
        {
            return GetCameraScopedVectorTableNames(
                cameraGuid,
                VectorTableNameDefinition.GetPersonVectorTableName);
        }

        /// <summary>
        /// Yields at most one table: the camera's face vector table, when it exists in the vector
        /// schema.
        /// </summary>
        private List<string> GetFaceVectorTableNames(Guid cameraGuid)
        {
            return GetCameraScopedVectorTableNames(
                cameraGuid,
                VectorTableNameDefinition.GetFaceVectorTableName);
        }

        /// <summary>
        /// Applies to all handler instances in the process. Step 1 calls after this begin adding to
        /// the table set and the execution counter.
        /// </summary>
        internal static void EnableStep1Diagnostic()
        {
            lock (Step1DiagnosticLock)
            {
                Step1DiagnosticEnabled = true;
            }
        }

        /// <summary>
        /// Resets the collected names and the counter but not the enabled flag, so recording
        /// continues afterwards.
        /// </summary>
        internal static void ClearStep1Diagnostic()
        {
            lock (Step1DiagnosticLock)
            {
                Step1VectorTables.Clear();
                Step1ExecutionCount = 0;
            }
        }

        internal static int GetStep1VectorTableCount()
        {
            lock (Step1DiagnosticLock)
            {
                return Step1VectorTables.Count;
            }
        }

        internal static int GetStep1ExecutionCount()
        {
            lock (Step1DiagnosticLock)
            {
                return Step1ExecutionCount;
            }
        }

        /// <summary>
        /// Null or empty lists return before the flag is read, so such calls never increase the
        /// execution count.
        /// </summary>
        private static void RecordStep1VectorTables(IReadOnlyList<string> tableNames)
        {
            if (tableNames == null || tableNames.Count == 0)
            {
                return;
            }

            bool enabled;
            lock (Step1DiagnosticLock)
            {
                // Only the flag is read under this first lock. The set and the counter are updated
                // under a second lock further down.
                enabled = Step1DiagnosticEnabled;
            }

            if (!enabled)
            {
                return;
            }

            lock (Step1DiagnosticLock)
            {
                Step1ExecutionCount++;
                foreach (string tableName in tableNames)
                {
                    Step1VectorTables.Add(tableName);
                }
            }
        }

        /// <summary>
        /// Runs the person KNN query on the first table of the list, which callers check is
        /// non-empty and which holds at most one name. The WHERE text is the caller's conditions
        /// and must reference the bound parameters. It returns one entry per vector Guid, holding
        /// its best similarity, its gender and, if requested, its decoded features.
        /// </summary>
        private Dictionary<string, (float Similarity, int Gender, float[] ReIDFeaturesPerson)>
            GetOrExecutePersonStep1Knn(
                List<string> personVectorTables,
                string whereQuery,
                List<(string, DbType, object)> personParameters,
                bool needReidFeatures)
        {
            RecordStep1VectorTables(personVectorTables);

            // Turns the distance column into a similarity: distance 0 gives 1.0, 0.5 gives 0.75
            // and 2 gives 0.
            string selectColumns =
                "\r\nv.Guid,\r\n" +
                " (1.0 - (v.distance / 2.0)) AS Similarity,\r\n" +
                " v.Gender";
            // The feature blob is selected only on request. GetPersonVectorResultsTwoStep asks for
            // it when subquery candidates are needed, and GetResultsWhenOnlyPerson never does.
            if (needReidFeatures)
            {
                selectColumns += ", v.ReIDFeatures AS ReIDFeaturesPerson";
            }

            string step1Sql =
                "\r\n" +
                $"SELECT {selectColumns}\r\n" +
                $"FROM {personVectorTables[0]} v\r\n" +
                $"WHERE {whereQuery}";

            var results =
                new Dictionary<string, (float Similarity, int Gender, float[] ReIDFeaturesPerson)>();

            using (SQLiteCommand step1Cmd = new SQLiteCommand(step1Sql, SQLiteDbManager.DB))
            {
                // Every caller tuple is bound as given, including the query vector blob. The names
                // must match those used inside whereQuery.
                if (personParameters != null)
                {
                    foreach ((string, DbType, object) param in personParameters)
                    {
                        step1Cmd.Parameters.Add(param.Item1, param.Item2).Value = param.Item3;
                    }
                }

                using (SQLiteDataReader reader = step1Cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string guid = reader["Guid"].ToString();
                        float similarity = Convert.ToSingle(reader["Similarity"]);
                        int gender = Convert.ToInt32(reader["Gender"]);

                        float[] reidFeatures = null;
                        // The ReIDFeaturesPerson column exists only when needReidFeatures is true.
                        // The flag is therefore tested first, and the && skips the column access
                        // otherwise.
                        if (needReidFeatures && reader["ReIDFeaturesPerson"] != DBNull.Value)
                        {
                            reidFeatures = ConvertByteArrayToFloatArray(
                                (byte[])reader["ReIDFeaturesPerson"]);
                        }

                        // If the query returns a Guid more than once, only its highest-similarity
                        // row is kept.
                        UpsertPersonVectorResult(
                            results,
                            guid,
                            similarity,
                            gender,
                            reidFeatures);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Face counterpart of the person Step 1. Rows are kept as a list rather than
        /// de-duplicated, and each surviving row is rescored. Parent object and event time are not
        /// known yet, so the candidates carry 0 and DateTime.MinValue until
        /// ResolveFaceVectorCandidates runs.
        /// </summary>
        private List<FaceVectorCandidate> GetOrExecuteFaceStep1Knn(
            List<string> faceVectorTables,
            string whereQuery,
            List<(string, DbType, object)> faceParameters,
            bool needReidFeatures)
        {
            RecordStep1VectorTables(faceVectorTables);

            string selectColumns =
                "\r\nv.Guid,\r\n" +
                " (1.0 - (v.distance / 2.0)) AS Similarity,\r\n" +
                " v.Gender";
            if (needReidFeatures)
            {
                selectColumns += ", v.ReIDFeatures";
            }

            string step1Sql =
                "\r\n" +
                $"SELECT {selectColumns}\r\n" +
                $"FROM {faceVectorTables[0]} v\r\n" +
                $"WHERE {whereQuery}";

            // The full SQL is built into the message only when trace logging is on.
            if (m_logger.IsTraceEnabled)
            {
                m_logger.WriteTrace("FaceVector Step 1 query: " + step1Sql);
            }

            var results = new List<FaceVectorCandidate>();

            using (SQLiteCommand step1Cmd = new SQLiteCommand(step1Sql, SQLiteDbManager.DB))
            {
                if (faceParameters != null)
                {
                    foreach ((string, DbType, object) param in faceParameters)
                    {
                        step1Cmd.Parameters.Add(param.Item1, param.Item2).Value = param.Item3;
                    }
                }

                using (SQLiteDataReader reader = step1Cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string faceGuid = reader["Guid"].ToString();
                        float similarity = Convert.ToSingle(reader["Similarity"]);
                        int gender = Convert.ToInt32(reader["Gender"]);

                        float[] reidFeatures = null;
                        if (needReidFeatures && reader["ReIDFeatures"] != DBNull.Value)
                        {
                            reidFeatures = ConvertByteArrayToFloatArray(
                                (byte[])reader["ReIDFeatures"]);
                        }

                        // A similarity of 0.625 corresponds to a distance of 0.75. Rows at or
                        // below it are logged as errors, which the message calls unexpected, and
                        // are left out of the results.
                        if (similarity <= 0.625f)
                        {
                            m_logger.WriteError(
                                $"Unexpected similarity violation: Retrieved an event with similarity {similarity}, " +
                                $"which is below the minimum allowed {0.625f}.");
                            continue;
                        }

                        // Only rows above 0.625 reach rescoring, and the rescored value replaces
                        // the raw one in the candidate.
                        similarity = (float)FaceSimilarityReScorer.ReScoreFaceSimilarity(similarity);

                        results.Add(new FaceVectorCandidate(
                            faceGuid,
                            0,
                            DateTime.MinValue,
                            similarity,
                            gender,
                            0,
                            reidFeatures));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Lists the event tables with the newest segment first. With base ConsolidatedEvent and
        /// tables ConsolidatedEvent, ConsolidatedEvent_2, ConsolidatedEvent_3 and
        /// ConsolidatedEvent_x, these map to 1, 2, 3 and 0. The 0 is dropped, and the result is
        /// ConsolidatedEvent_3, ConsolidatedEvent_2, ConsolidatedEvent.
        /// </summary>
        private List<string> GetEventTableNames(string configuredBaseTableName)
        {
            if (_eventTableNames != null && _eventTableNames.Count > 0)
            {
                // A copy is returned, so a caller changing the list leaves the configured one
                // unchanged.
                return _eventTableNames.ToList();
            }

            // With no connection there are no tables. BuildUnionAllQuery then returns null, and
            // each caller skips its batch.
            if (SQLiteDbManager?.DB == null)
            {
                return new List<string>();
            }

            // Names are matched case-insensitively but rebuilt from configuredBaseTableName, so
            // the returned names use the configured casing.
            IEnumerable<int> segmentNumbers = SQLiteDbManager.GetExistingTableNames()
                .Select(tableName =>
                    string.Equals(tableName, configuredBaseTableName,
                        StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : TryParseEventTableSegmentNumber(
                            tableName,
                            configuredBaseTableName,
                            out int segmentNumber)
                            ? segmentNumber
                            : 0)
                .Where(segmentNumber => segmentNumber > 0)
                .Distinct()
                .OrderByDescending(segmentNumber => segmentNumber);

            return segmentNumbers
                .Select(segmentNumber =>
                    GetEventTableSegmentName(configuredBaseTableName, segmentNumber))
                .ToList();
        }

        /// <summary>
        /// Returns a one-element list with the bracketed, schema-qualified name when the camera's
        /// table exists, and an empty list otherwise. An empty camera Guid returns empty before any
        /// lookup.
        /// </summary>
        private List<string> GetCameraScopedVectorTableNames(
            Guid cameraGuid,
            Func<Guid, string> getTableName)
        {
            if (cameraGuid == Guid.Empty)
            {
                return new List<string>();
            }

            // The concrete manager type supplies the GetExistingTableNames overload that takes a
            // schema. A manager of another type, or one without a DB, yields no tables.
            SQLiteDbManager manager = SQLiteDbManager as SQLiteDbManager;
            if (manager?.DB == null)
            {
                return new List<string>();
            }

            string tableName = getTableName(cameraGuid);
            // The existence check compares case-insensitively, but the name produced by
            // getTableName is what gets qualified and queried.
            bool exists = manager.GetExistingTableNames(_vectorTableSchemaName)
                .Any(existing => string.Equals(
                    existing,
                    tableName,
                    StringComparison.OrdinalIgnoreCase));

            return exists
                ? new List<string> { QualifyTableName(_vectorTableSchemaName, tableName) }
                : new List<string>();
        }

        /// <summary>
        /// Puts UNION ALL between one SELECT per table, so rows present in several segments all
        /// come back. It returns null for no tables, which callers treat as "skip this batch".
        /// </summary>
        private static string BuildUnionAllQuery(
            IReadOnlyList<string> tableNames,
            Func<string, string> buildQuery)
        {
            if (tableNames == null || tableNames.Count == 0)
            {
                return null;
            }

            return string.Join(
                Environment.NewLine + "UNION ALL" + Environment.NewLine,
                tableNames.Select(buildQuery));
        }

        private string BuildSegmentedEventUnionQuery(
            string configuredBaseTableName,
            Func<string, string> buildQuery)
        {
            return BuildUnionAllQuery(GetEventTableNames(configuredBaseTableName), buildQuery);
        }

        /// <summary>
        /// Brackets each part and doubles any ']' inside it, so schema vec and table a]b become
        /// [vec].[a]]b].
        /// </summary>
        private static string QualifyTableName(string schemaName, string tableName)
        {
            return string.IsNullOrWhiteSpace(schemaName)
                ? $"[{EscapeSqliteIdentifier(tableName)}]"
                : $"[{EscapeSqliteIdentifier(schemaName)}].[{EscapeSqliteIdentifier(tableName)}]";
        }

        /// <summary>
        /// Accepts only names of the form base_N, case-insensitively, with N of at least 2. The
        /// bare base name is matched by the caller, and base_1 or base_abc return false.
        /// </summary>
        private static bool TryParseEventTableSegmentNumber(
            string tableName,
            string configuredBaseTableName,
            out int segmentNumber)
        {
            segmentNumber = 0;
            if (!tableName.StartsWith($"{configuredBaseTableName}_",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string suffix = tableName.Substring(configuredBaseTableName.Length + 1);
            return int.TryParse(suffix, out segmentNumber) && segmentNumber >= 2;
        }

        /// <summary>
        /// Reverse of the parsing above: segment 1 or lower gives the bare base name, and 5 gives
        /// base_5.
        /// </summary>
        private static string GetEventTableSegmentName(
            string configuredBaseTableName,
            int segmentNumber)
        {
            return segmentNumber <= 1
                ? configuredBaseTableName
                : $"{configuredBaseTableName}_{segmentNumber}";
        }

        /// <summary>
        /// Doubling ']' keeps a name inside one bracketed identifier. A null name becomes the empty
        /// string.
        /// </summary>
        private static string EscapeSqliteIdentifier(string identifier)
        {
            return identifier?.Replace("]", "]]") ?? string.Empty;
        }

        /// <summary>
        /// Keeps the higher similarity per Guid. When two rows have equal similarity, the first one
        /// seen stays.
        /// </summary>
        private static void UpsertPersonVectorResult(
            Dictionary<string, (float Similarity, int Gender, float[] ReIDFeaturesPerson)> vectorResults,
            string guid,
            float similarity,
            int gender,
            float[] reidFeatures)
        {
            if (!vectorResults.TryGetValue(guid, out var existing) || similarity > existing.Similarity)
            {
                vectorResults[guid] = (similarity, gender, reidFeatures);
            }
        }

        /// <summary>
        /// Groups face scores under a person Guid, with one entry per face Guid. Face Guids are
        /// compared case-sensitively, and a repeat of the same face replaces the entry only when
        /// its similarity is strictly higher.
        /// </summary>
        private static void AddOrUpdateFaceSimilarity(
            Dictionary<string, List<FaceSimilarityData>> vectorResults,
            string parentGuid,
            FaceSimilarityData candidate)
        {
            if (!vectorResults.TryGetValue(parentGuid, out var faces))
            {
                faces = new List<FaceSimilarityData>();
                vectorResults[parentGuid] = faces;
            }

            // FindIndex is a linear scan, so the cost grows with the number of faces already held
            // for this person.
            int existingIndex = faces.FindIndex(x => x.FaceGuid == candidate.FaceGuid);
            if (existingIndex < 0)
            {
                faces.Add(candidate);
            }
            else if (candidate.Similarity > faces[existingIndex].Similarity)
            {
                faces[existingIndex] = candidate;
            }
        }

        /// <summary>
        /// Runs both searches and merges them. The person side scores each found person's linked
        /// faces against the query face vector, and the face side scores each found face's parent
        /// person against the query person vector. The combined list is sorted by Similarity,
        /// descending, and yielded in pages of 1000. As an iterator it runs no query until
        /// enumeration starts.
        /// </summary>
        public IEnumerable<(List<PersonFaceVectorEventImgModel>, List<PersonFaceVectorEventImgModel>)> GetResultsWhenPersonFace(
            List<string> personConditions,
            List<string> faceConditions,
            List<(string, DbType, object)> personParameters,
            List<(string, DbType, object)> faceParameters,
            int frontalScoreThreshold,
            Guid cameraGuid,
            bool needCheckSubqueryCandidate = false)
        {
            // 얼굴 ReID 조회가 차단되면 PersonVector 결과만 반환
            if (DbManager.IsFaceReIDReadBlocked())
            {
                // With face reads blocked, each person-only page is paired with an empty candidate
                // list, and nothing else runs.
                foreach (var personBatch in GetResultsWhenOnlyPerson(personConditions, personParameters, cameraGuid))
                {
                    yield return (personBatch, new List<PersonFaceVectorEventImgModel>());
                }
                yield break;
            }

            m_logger.WriteDebug("[performance_test] Called");

            // Page size of the yielded output. It differs from BATCH_SIZE, which only limits the
            // SQL IN lists.
            int batchSize = 1000;

            // Both vectors are required. If @ReIDFeaturesPerson or @ReIDFeaturesFace is missing,
            // or its value is not a byte array, the sequence ends empty after the error is logged.
            byte[] reIDFeaturesPerson = ExtractReIDParameter(personParameters, "ReIDFeaturesPerson");
            if (reIDFeaturesPerson == null) yield break;

            byte[] reIDFeaturesFace = ExtractReIDParameter(faceParameters, "ReIDFeaturesFace");
            if (reIDFeaturesFace == null) yield break;

            // The vectors cross over: the person search gets the face vector and the face search
            // gets the person vector, so each side can score the other modality of its hits.
            List<PersonFaceVectorEventImgModel> allPersonResults = GetPersonVectorResultsTwoStep(
                personConditions, personParameters, reIDFeaturesFace, frontalScoreThreshold, cameraGuid, needCheckSubqueryCandidate);

            List<PersonFaceVectorEventImgModel> allFaceResults = GetFaceVectorResultsTwoStep(
                faceConditions, faceParameters, reIDFeaturesPerson, cameraGuid, needCheckSubqueryCandidate);

            List<PersonFaceVectorEventImgModel> combinedResults = CombineResults(allPersonResults, allFaceResults);
            List<PersonFaceVectorEventImgModel> sortedResults = SortResultsBySimilarity(combinedResults);

            List<PersonFaceVectorEventImgModel> sortedSubqueryCandidateResults;

            if (needCheckSubqueryCandidate)
            {
                // The candidate list is a separate copy of the face-side results, ordered by
                // FaceSimilarity rather than by the combined Similarity.
                var faceResultCloned = new List<PersonFaceVectorEventImgModel>(allFaceResults);

                sortedSubqueryCandidateResults = faceResultCloned
                    .OrderByDescending(x => x.FaceSimilarity)
                    .ToList();
            }
            else
            {
                sortedSubqueryCandidateResults = new List<PersonFaceVectorEventImgModel>();
            }

            // Pages are cut from both lists at the same offsets. With 2500 combined results and
            // 800 candidates there are three pages: the first carries 1000 and 800 items, and the
            // other two carry empty candidate lists.
            int maxCount = Math.Max(sortedResults.Count, sortedSubqueryCandidateResults.Count);

            for (int i = 0; i < maxCount; i += batchSize)
            {
                var batchResults = i < sortedResults.Count
                    ? sortedResults.GetRange(i, Math.Min(batchSize, sortedResults.Count - i))
                    : new List<PersonFaceVectorEventImgModel>();

                var batchSubqueryCandidate = i < sortedSubqueryCandidateResults.Count
                    ? sortedSubqueryCandidateResults.GetRange(i, Math.Min(batchSize, sortedSubqueryCandidateResults.Count - i))
                    : new List<PersonFaceVectorEventImgModel>();

                yield return (batchResults, batchSubqueryCandidate);
            }

            m_logger.WriteDebug("[performance_test] Completed");
        }

        private List<PersonFaceVectorEventImgModel> GetPersonVectorResultsTwoStep(
            List<string> personConditions,
            List<(string, DbType, object)> personParameters,
            byte[] reIDFeaturesFace,
            int frontalScoreThreshold,
            Guid cameraGuid,
            bool needCheckSubqueryCandidate = false)
        {
            Stopwatch sw = new Stopwatch();
            sw.Restart();

            var results = new List<PersonFaceVectorEventImgModel>();

            // Conditions are joined with AND as given. With no conditions every row of the vector
            // table qualifies.
            string whereQuery = personConditions.Count > 0
                ? string.Join(" AND ", personConditions)
                : "1=1";

            List<string> personVectorTables = GetPersonVectorTableNames(cameraGuid);
            if (personVectorTables.Count == 0)
            {
                return results;
            }

            var step1Results = GetOrExecutePersonStep1Knn(
                personVectorTables,
                whereQuery,
                personParameters,
                needCheckSubqueryCandidate);

            sw.Stop();
            // The timing covers table lookup and Step 1.
            LogPerformanceMetric(sw, "Step 1 - PersonVector query", step1Results.Count);

            // No KNN hits means no event lookups and no face scoring; the empty list goes back to
            // the caller.
            if (step1Results.Count == 0)
                return results;

            sw.Restart();
            // Step 2 looks the KNN Guids up in every event segment, 12 at a time, keeping only
            // Person rows whose CameraName equals this camera.
            List<string> guidList = step1Results.Keys.ToList();
            for (int i = 0; i < guidList.Count; i += BATCH_SIZE)
            {
                var (batch, paramNames, inClause) = CreateBatchParameters(guidList, i, BATCH_SIZE);

                string step2Query = BuildSegmentedEventUnionQuery(
                    ConsolidatedEventTableName,
                    tableName =>
                    "\r\nSELECT p.Guid,\r\n" +
                    " p.ObjectId,\r\n" +
                    " p.CameraName,\r\n" +
                    " p.EventDateTime,\r\n" +
                    " p.CustomTag,\r\n" +
                    " p.HasReID,\r\n" +
                    " p.IsBestshot\r\n" +
                    $"FROM [{EscapeSqliteIdentifier(tableName)}] p\r\n" +
                    "WHERE p.EventType = 'Person'\r\n" +
                    $"  AND p.Guid IN ({inClause})\r\n" +
                    "  AND p.CameraName = @CameraName");
                // Null means there are no event tables, so the batch is skipped.
                if (string.IsNullOrWhiteSpace(step2Query))
                    continue;

                using (SQLiteCommand cmd = new SQLiteCommand(step2Query, SQLiteDbManager.DB))
                {
                    AddBatchParametersToCommand(cmd, paramNames, batch);
                    // CameraName is compared with the camera Guid in its default hyphenated string
                    // form.
                    cmd.Parameters.Add("@CameraName", DbType.String).Value = cameraGuid.ToString();

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string guid = reader["Guid"].ToString();
                            // Event rows whose Guid did not come from Step 1 are skipped. The
                            // dictionary uses the default comparer, so this lookup is
                            // case-sensitive.
                            if (!step1Results.TryGetValue(guid, out var vectorData))
                                continue;

                            var result = MapPersonReaderToModel(
                                reader, vectorData.Similarity, vectorData.Gender, "PersonVector");
                            // The person score and gender are kept separately as well, because
                            // later steps may overwrite Similarity and Gender with face-derived
                            // values.
                            result.PersonGender = vectorData.Gender;
                            result.PersonSimilarity = vectorData.Similarity;
                            result.ReIDFeaturesPerson = vectorData.ReIDFeaturesPerson;

                            results.Add(result);
                        }
                    }
                }
            }

            sw.Stop();
            LogPerformanceMetric(sw, "Step 2 - Person table query", results.Count);

            // 3. Person 조건 만족 & ChildFrontalScore 조건 만족 필터링
            sw.Restart();

            // 얼굴 ReID 조회가 차단된 경우 얼굴 필터링을 건너뜀
            if (DbManager.IsFaceReIDReadBlocked())
            {
                // Returns after Step 2 without any face projection or face scoring.
                return results;
            }

            // Sets ChildGuid and ChildFrontalScore on each result, and the threshold filter below
            // reads ChildFrontalScore. The value is a face vector score, or 0 or -1 as described
            // in ApplyProjectedFaceData.
            ApplyProjectedFaceData(results, cameraGuid);

            var combinedResults = new List<PersonFaceVectorEventImgModel>();

            // Score 0 always passes, while -1 passes only when the threshold is -1 or lower. With
            // threshold 60, scores 75 and 0 pass and 40 and -1 do not.
            var filteredPersonResults = results.Where(m => m.ChildFrontalScore >= frontalScoreThreshold || m.ChildFrontalScore == 0).ToList();

            if (filteredPersonResults.Any())
            {
                Dictionary<long, List<EventImgParentModel>> faceRowsByObjectId;
                // Also returns the face rows grouped by object, reused below for the gender
                // fallback without querying again.
                var faceSimilarityResults = CalculateBatchFaceVectorSimilarity(
                    filteredPersonResults, reIDFeaturesFace, cameraGuid, out faceRowsByObjectId);

                // Results that fail the frontal filter are kept unchanged as person-only hits.
                // Each passing result is replaced by one clone per linked face scoring above
                // 0.625, so a passing result with no such face is left out.
                foreach (var result in results)
                {
                    if (result.ChildFrontalScore >= frontalScoreThreshold || result.ChildFrontalScore == 0)
                    {
                        double personSimilarity = result.Similarity;

                        if (faceSimilarityResults.TryGetValue(result.Guid, out var faceSimilarities))
                        {
                            foreach (var faceInfo in faceSimilarities)
                            {
                                double faceSimilarity = faceInfo.Similarity;
                                // The raw similarity is tested here and rescored only afterwards,
                                // the same cut-off Step 1 applies to face hits.
                                if (faceSimilarity <= 0.625)
                                {
                                    continue;
                                }

                                // Each linked face gets its own clone, so one person event can
                                // appear several times with different ComparedFaceGuid values.
                                PersonFaceVectorEventImgModel cloned = result.ShallowClone();
                                double normalizedFaceSimilarity =
                                    FaceSimilarityReScorer.ReScoreFaceSimilarity(faceSimilarity);
                                // The final score is the better of the two modalities. Person 0.80
                                // against face 0.86 gives 0.86, and equal scores report FaceVector
                                // as the source.
                                double finalSimilarity = Math.Max(personSimilarity, normalizedFaceSimilarity);

                                int matchedFaceGender = faceInfo.Gender;
                                // A face whose gender is 0 takes the gender of the latest bestshot
                                // face in the person's ±300 s group, read from that face's custom
                                // tag.
                                if (matchedFaceGender == 0 && TryGetFacesInRange(
                                        result.ObjectId, result.EventDateTime, faceRowsByObjectId,
                                        out List<EventImgParentModel> groupFacesForGender))
                                {
                                    matchedFaceGender = ResolveGroupBestShotGender(groupFacesForGender);
                                }

                                cloned.FaceGender = matchedFaceGender;
                                cloned.FaceSimilarity = (float)normalizedFaceSimilarity;
                                cloned.Similarity = (float)finalSimilarity;
                                cloned.Gender = matchedFaceGender;
                                cloned.ReIDFeaturesFace = faceInfo.ReIDFeatures;
                                cloned.SourceVector = personSimilarity > normalizedFaceSimilarity ? "PersonVector" : "FaceVector";
                                cloned.ComparedFaceGuid = faceInfo.FaceGuid;
                                combinedResults.Add(cloned);
                            }
                        }
                    }
                    else
                    {
                        combinedResults.Add(result);
                    }
                }
            }
            else
            {
                // When no result passes the filter, the Step 2 list is returned as it is, without
                // face data.
                combinedResults = results;
            }

            sw.Stop();
            LogPerformanceMetric(sw, "after filtering", combinedResults.Count);

            return combinedResults;
        }

        /// <summary>
        /// Once the person vector parameter is found, this yields exactly one list, possibly empty.
        /// With needAllMappedFaceRetrieval, each person that has linked faces with face vector rows
        /// is expanded into one shallow clone per such face, carrying that face's Guid and frontal
        /// score. Other persons pass through unchanged.
        /// </summary>
        public IEnumerable<List<PersonFaceVectorEventImgModel>> GetResultsWhenOnlyPerson(
            List<string> personConditions,
            List<(string, DbType, object)> personParameters,
            Guid cameraGuid,
            bool needAllMappedFaceRetrieval = false)
        {
            byte[] reIDFeaturesPerson = ExtractReIDParameter(personParameters, "ReIDFeaturesPerson");
            if (reIDFeaturesPerson == null) yield break;

            Stopwatch sw = new Stopwatch();
            sw.Restart();
            // Null conditions throw here rather than giving "1=1".
            string whereQuery = BuildWhereClause(personConditions);
            List<string> personVectorTables = GetPersonVectorTableNames(cameraGuid);
            if (personVectorTables.Count == 0)
            {
                yield return new List<PersonFaceVectorEventImgModel>();
                yield break;
            }

            // Feature blobs are not requested because this path never uses them.
            var step1Results = GetOrExecutePersonStep1Knn(
                personVectorTables,
                whereQuery,
                personParameters,
                false);

            sw.Stop();
            LogPerformanceMetric(sw, "Step 1 - PersonVector query", step1Results.Count);

            var searchResults = new List<PersonFaceVectorEventImgModel>();
            if (step1Results.Count > 0)
            {
                sw.Restart();

                List<string> guidList = step1Results.Keys.ToList();
                for (int i = 0; i < guidList.Count; i += BATCH_SIZE)
                {
                    var (batch, paramNames, inClause) = CreateBatchParameters(guidList, i, BATCH_SIZE);

                    string step2Query = BuildSegmentedEventUnionQuery(
                        ConsolidatedEventTableName,
                        tableName =>
                        "\r\nSELECT p.Guid,\r\n" +
                        " p.ObjectId,\r\n" +
                        " p.CameraName,\r\n" +
                        " p.EventDateTime,\r\n" +
                        " p.CustomTag,\r\n" +
                        " p.HasReID,\r\n" +
                        " p.IsBestshot\r\n" +
                        $"FROM [{EscapeSqliteIdentifier(tableName)}] p\r\n" +
                        "WHERE p.EventType = 'Person'\r\n" +
                        $"  AND p.Guid IN ({inClause})\r\n" +
                        "  AND p.CameraName = @CameraName");
                    if (string.IsNullOrWhiteSpace(step2Query))
                        continue;

                    using (SQLiteCommand cmd = new SQLiteCommand(step2Query, SQLiteDbManager.DB))
                    {
                        AddBatchParametersToCommand(cmd, paramNames, batch);
                        cmd.Parameters.Add("@CameraName", DbType.String).Value = cameraGuid.ToString();

                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string guid = reader["Guid"].ToString();
                                if (!step1Results.TryGetValue(guid, out var vectorData))
                                    continue;

                                var result = MapPersonReaderToModel(
                                    reader, vectorData.Similarity, vectorData.Gender, "PersonVector");
                                result.PersonGender = vectorData.Gender;
                                result.PersonSimilarity = vectorData.Similarity;
                                searchResults.Add(result);
                            }
                        }
                    }
                }
                sw.Stop();
                LogPerformanceMetric(sw, "Step 2 - Person table query", searchResults.Count);
            }

            // With face reads blocked, the Step 2 results are returned without face projection.
            if (DbManager.IsFaceReIDReadBlocked())
            {
                yield return searchResults;
                yield break;
            }

            // Runs even when Step 1 found nothing; for an empty list it returns at once.
            ApplyProjectedFaceData(searchResults, cameraGuid);

            if (needAllMappedFaceRetrieval && searchResults.Count > 0)
            {
                sw.Restart();

                Dictionary<string, List<MappedFaceData>> allFaceData =
                    FetchAllMappedFaceData(searchResults, cameraGuid);
                List<PersonFaceVectorEventImgModel> expandedResults;

                // When no person has mapped faces, the projected results are returned unexpanded.
                if (allFaceData.Count == 0)
                {
                    expandedResults = searchResults;
                }
                else
                {
                    expandedResults = new List<PersonFaceVectorEventImgModel>();
                    foreach (var personModel in searchResults)
                    {
                        var mappedFaces = allFaceData.TryGetValue(personModel.Guid, out var faces) ? faces : null;
                        if (mappedFaces != null && mappedFaces.Count > 0)
                        {
                            foreach (var faceInfo in mappedFaces)
                            {
                                var clone = personModel.ShallowClone();
                                // The clone's frontal score is that face's own score from the face
                                // vector table, replacing the one chosen by
                                // ApplyProjectedFaceData.
                                clone.ChildFrontalScore = faceInfo.FrontalScore;
                                clone.ComparedFaceGuid = faceInfo.FaceGuid;
                                expandedResults.Add(clone);
                            }
                        }
                        else
                        {
                            expandedResults.Add(personModel);
                        }
                    }
                }

                sw.Stop();
                LogPerformanceMetric(sw, "Step 3 - AllMappedFace expansion", expandedResults.Count);

                yield return expandedResults;
            }
            else
            {
                yield return searchResults;
            }
        }

        /// <summary>
        /// Face-only search. It runs KNN on the camera's face vector table, resolves each hit to
        /// its event rows and drops hits whose ±300 s face group has no bestshot. It then attaches
        /// the bestshot person row of the same object within 300 s. It yields one list, or nothing
        /// when face reads are blocked or the face vector parameter is missing.
        /// </summary>
        public IEnumerable<List<PersonFaceVectorEventImgModel>> GetResultsWhenOnlyFace(
            List<string> faceConditions,
            List<(string, DbType, object)> faceParameters,
            Guid cameraGuid)
        {
            // 얼굴 ReID 조회가 차단된 경우 조회하지 않습니다.
            if (DbManager.IsFaceReIDReadBlocked())
                yield break;
            // Only the presence of the face vector parameter is checked here. The query itself
            // binds it through faceParameters.
            if (ExtractReIDParameter(faceParameters, "ReIDFeaturesFace") == null)
                yield break;

            Stopwatch sw = new Stopwatch();
            sw.Restart();
            string whereQuery = BuildWhereClause(faceConditions);
            List<string> faceVectorTables = GetFaceVectorTableNames(cameraGuid);
            if (faceVectorTables.Count == 0)
            {
                yield return new List<PersonFaceVectorEventImgModel>();
                yield break;
            }

            var step1Candidates = GetOrExecuteFaceStep1Knn(
                faceVectorTables,
                whereQuery,
                faceParameters,
                false);
            // A hit whose Guid appears in several event rows, for example in several segments,
            // becomes several candidates.
            var matchedFaceCandidates = ResolveFaceVectorCandidates(step1Candidates);
            // The face rows loaded for this filter are kept for the gender fallback below.
            matchedFaceCandidates = FilterFaceVectorCandidatesWithoutBestShotGroup(
                matchedFaceCandidates, cameraGuid, out Dictionary<long, List<EventImgParentModel>> faceRowsByObjectId);

            sw.Stop();
            LogPerformanceMetric(sw, "Step 1 - FaceVector query", matchedFaceCandidates.Count);

            var faceResults = new List<PersonFaceVectorEventImgModel>();
            if (matchedFaceCandidates.Count > 0)
            {
                sw.Restart();
                // Person rows of all parent objects are fetched once and grouped by ObjectId. Rows
                // without a Guid are dropped first.
                Dictionary<long, List<EventImgChildModel>> personRowsByObjectId =
                    LoadPersonRowsByObjectIds(
                        matchedFaceCandidates
                            .Select(x => x.ParentObjectId)
                            .Distinct()
                            .ToList(),
                        cameraGuid)
                        .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Guid))
                        .GroupBy(x => x.ObjectId)
                        .ToDictionary(g => g.Key, g => g.ToList());

                foreach (FaceVectorCandidate matchedFace in matchedFaceCandidates)
                {
                    var parent = FindMatchingPerson(
                        matchedFace.ParentObjectId,
                        matchedFace.EventDateTime,
                        personRowsByObjectId);

                    // A hit is dropped when its object has no bestshot person row inside the
                    // window.
                    if (parent == null)
                        continue;

                    int faceGender = matchedFace.Gender;
                    if (
                        faceGender == 0 &&
                        TryGetFacesInRange(
                            matchedFace.ParentObjectId,
                            matchedFace.EventDateTime,
                            faceRowsByObjectId,
                            out List<EventImgParentModel> groupFaces))
                    {
                        faceGender = ResolveGroupBestShotGender(groupFaces);
                    }

                    // CreatePersonModel stores the face score as the result's Similarity and
                    // records FaceVector as the source.
                    var result = CreatePersonModel(
                        parent,
                        (float)matchedFace.Similarity,
                        faceGender,
                        "FaceVector");
                    result.FaceGender = faceGender;
                    result.FaceSimilarity = (float)matchedFace.Similarity;
                    result.ComparedFaceGuid = matchedFace.FaceGuid;
                    faceResults.Add(result);
                }

                sw.Stop();
                LogPerformanceMetric(sw, "Step 2 - Person table query", faceResults.Count);
            }

            // 조회 이벤트 목록 전체에서 face 데이터를 조회
            ApplyProjectedFaceData(faceResults, cameraGuid);

            yield return faceResults;
        }

        /// <summary>
        /// Face side of the combined search. It follows the same steps as GetResultsWhenOnlyFace,
        /// then ProcessFaceVectorResults scores each parent person against the query person vector.
        /// </summary>
        private List<PersonFaceVectorEventImgModel> GetFaceVectorResultsTwoStep(
        List<string> faceConditions,
        List<(string, DbType, object)> faceParameters,
        byte[] reIDFeaturesPerson,
        Guid cameraGuid,
        bool needCheckSubqueryCandidate = false)
        {
            // 얼굴 ReID 조회가 차단되면 FaceVector 검색은 수행하지 않음
            if (DbManager.IsFaceReIDReadBlocked())
            {
                return new List<PersonFaceVectorEventImgModel>();
            }

            Stopwatch sw = new Stopwatch();
            sw.Restart();

            string whereQuery = faceConditions.Count > 0
                ? string.Join(" AND ", faceConditions)
                : "1=1";

            List<string> faceVectorTables = GetFaceVectorTableNames(cameraGuid);
            if (faceVectorTables.Count == 0)
            {
                return new List<PersonFaceVectorEventImgModel>();
            }

            // Feature blobs are read only when subquery candidates are requested, since only those
            // callers use ReIDFeaturesFace.
            var step1Candidates = GetOrExecuteFaceStep1Knn(
                faceVectorTables,
                whereQuery,
                faceParameters,
                needCheckSubqueryCandidate);
            var matchedFaceCandidates = ResolveFaceVectorCandidates(step1Candidates);
            matchedFaceCandidates = FilterFaceVectorCandidatesWithoutBestShotGroup(
                matchedFaceCandidates, cameraGuid, out Dictionary<long, List<EventImgParentModel>> faceRowsByObjectId);

            sw.Stop();
            LogPerformanceMetric(sw, "Step 1 - FaceVector query", matchedFaceCandidates.Count);

            if (matchedFaceCandidates.Count == 0)
                return new List<PersonFaceVectorEventImgModel>();

            sw.Restart();

            var results = new List<PersonFaceVectorEventImgModel>();
            // Person rows are grouped by ObjectId so that each face hit can look up its parent
            // within the time window.
            Dictionary<long, List<EventImgChildModel>> personRowsByObjectId =
                LoadPersonRowsByObjectIds(
                    matchedFaceCandidates
                        .Select(x => x.ParentObjectId)
                        .Distinct()
                        .ToList(),
                    cameraGuid)
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Guid))
                    .GroupBy(x => x.ObjectId)
                    .ToDictionary(g => g.Key, g => g.ToList());

            foreach (FaceVectorCandidate matchedFace in matchedFaceCandidates)
            {
                var parent = FindMatchingPerson(
                    matchedFace.ParentObjectId,
                    matchedFace.EventDateTime,
                    personRowsByObjectId);

                if (parent == null)
                    continue;

                var result = CreatePersonModel(
                    parent,
                    (float)matchedFace.Similarity,
                    matchedFace.Gender,
                    "FaceVector");
                int parentGender = matchedFace.Gender;
                if (
                    parentGender == 0 &&
                    TryGetFacesInRange(
                        matchedFace.ParentObjectId,
                        matchedFace.EventDateTime,
                        faceRowsByObjectId,
                        out List<EventImgParentModel> groupFaces))
                {
                    parentGender = ResolveGroupBestShotGender(groupFaces);
                }
                // Unlike the face-only path, the resolved gender here also overwrites the result's
                // Gender.
                result.Gender = parentGender;
                result.FaceGender = parentGender;
                result.FaceSimilarity = (float)matchedFace.Similarity;
                result.ReIDFeaturesFace = matchedFace.ReIDFeatures;
                result.ComparedFaceGuid = matchedFace.FaceGuid;
                results.Add(result);
            }

            sw.Stop();
            LogPerformanceMetric(sw, "Step 2 - Person table query", results.Count);

            // 조회 도중 얼굴 ReID 조회가 차단되면 빈 결과 반환
            if (DbManager.IsFaceReIDReadBlocked())
            {
                return new List<PersonFaceVectorEventImgModel>();
            }

            ApplyProjectedFaceData(results, cameraGuid);

            return ProcessFaceVectorResults(results, reIDFeaturesPerson, cameraGuid);
        }

        /// <summary>
        /// Builds a new model per result. Its Similarity is the better of the face score and the
        /// parent person's vector score, with 0 when the person has no vector row. Face 0.82 and
        /// person 0.77 give 0.82 with FaceVector as the source.
        /// </summary>
        private List<PersonFaceVectorEventImgModel> ProcessFaceVectorResults(
            List<PersonFaceVectorEventImgModel> faceVectorSearchResults,
            byte[] reIDFeaturesPerson,
            Guid cameraGuid)
        {
            if (DbManager.IsFaceReIDReadBlocked())
            {
                return new List<PersonFaceVectorEventImgModel>();
            }

            var combinedResults = new List<PersonFaceVectorEventImgModel>();

            Stopwatch sw = new Stopwatch();
            sw.Restart();

            List<string> guids = faceVectorSearchResults.Select(x => x.Guid).ToList();
            // Every face-side result is scored in one batched pass, keyed by the person event
            // Guid.
            var personSimilarityResults = CalculateBatchPersonVectorSimilarity(guids, reIDFeaturesPerson, cameraGuid);

            foreach (var result in faceVectorSearchResults)
            {
                string guid = result.Guid;
                var personSearchResult = result;
                // Similarity still holds the rescored face score set through CreatePersonModel.
                float faceSimilarity = personSearchResult.Similarity;
                double personSimilarity = 0;

                // Without a person vector row, PersonGender, PersonSimilarity and
                // ReIDFeaturesPerson keep the values they already had.
                if (personSimilarityResults.TryGetValue(guid, out var personData))
                {
                    personSimilarity = personData.Similarity;
                    personSearchResult.PersonGender = personData.Gender;
                    personSearchResult.PersonSimilarity = (float)personData.Similarity;
                    personSearchResult.ReIDFeaturesPerson = personData.ReIDFeatures;
                }

                double finalSimilarity = Math.Max(personSimilarity, faceSimilarity);
                personSearchResult.SourceVector =
                    personSimilarity > faceSimilarity ? "PersonVector" : "FaceVector";

                // A new model is built rather than the input being returned. ChildGuid,
                // ChildFrontalScore and the other projected fields are copied over from the input.
                var model = new PersonFaceVectorEventImgModel(
                    personSearchResult.CameraName,
                    personSearchResult.ObjectId,
                    personSearchResult.EventDateTime,
                    personSearchResult.EventTime,
                    null,
                    personSearchResult.CustomTag,
                    null,
                    personSearchResult.Guid,
                    personSearchResult.ChildGuid,
                    personSearchResult.HasReID,
                    personSearchResult.ChildFrontalScore,
                    null,
                    personSearchResult.ReIDFeaturesPerson,
                    personSearchResult.ReIDFeaturesFace,
                    Convert.ToSingle(finalSimilarity),
                    personSearchResult.Gender,
                    personSearchResult.SourceVector,

                    // 추가 프로퍼티 매핑
                    personSearchResult.PersonGender,
                    personSearchResult.FaceGender,
                    personSearchResult.PersonSimilarity,
                    personSearchResult.FaceSimilarity,
                    personSearchResult.IsBestshot,
                    personSearchResult.ComparedFaceGuid
                );

                combinedResults.Add(model);
            }

            sw.Stop();
            LogPerformanceMetric(sw, "after filtering", combinedResults.Count);
            return combinedResults;
        }


        /// <summary>
        /// Scores the given person Guids against the query person vector with vec_distance_cosine,
        /// 200 Guids per query. It returns the best score per Guid together with gender and decoded
        /// features. With no Guids or no person table it returns an empty map.
        /// </summary>
        private Dictionary<string, (double Similarity, int Gender, float[] ReIDFeatures)> CalculateBatchPersonVectorSimilarity(List<string> guids, byte[] reIDFeaturesPerson, Guid cameraGuid)
        {
            var results = new Dictionary<string, (double, int, float[])>();
            if (guids == null || guids.Count == 0) return results;

            List<string> personVectorTables = GetPersonVectorTableNames(cameraGuid);
            if (personVectorTables.Count == 0) return results;

            // 200개씩 나누어 OR 조건으로 처리 (SQL 파라미터 개수 제한)
            for (int i = 0; i < guids.Count; i += 200)
            {
                var batch = guids.GetRange(i, Math.Min(guids.Count - i, 200));
                // Names restart at @g0 in every batch. Each batch runs as its own command, so the
                // names never collide.
                var paramNames = batch.Select((b, idx) => $"@g{idx}").ToList();

                // Here the Guids are matched with OR equalities rather than an IN list, each
                // compared with its own parameter.
                string orConditions = string.Join(" OR ", paramNames.Select(p => $"pv.Guid = {p}"));
                
                string query = $@"
                    SELECT pv.Guid,
(1.0 - (vec_distance_cosine(@ReIDFeaturesPerson, pv.ReIDFeatures) / 2.0)) AS Similarity,
pv.Gender,
pv.ReIDFeatures
                    FROM {personVectorTables[0]} pv
                    WHERE {orConditions}
                ";

                if (m_logger.IsTraceEnabled)
                {
                    m_logger.WriteTrace("query: " + query);
                }

                using (SQLiteCommand cmd = new SQLiteCommand(query, SQLiteDbManager.DB))
                {
                    cmd.Parameters.Add("@ReIDFeaturesPerson", DbType.Binary).Value = reIDFeaturesPerson;
                    for (int j = 0; j < batch.Count; j++)
                    {
                        cmd.Parameters.AddWithValue(paramNames[j], batch[j]);
                    }

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string guid = reader["Guid"].ToString();
                            // A NULL similarity counts as 0.
                            double similarity = reader["Similarity"] != DBNull.Value ? Convert.ToDouble(reader["Similarity"]) : 0;
                            int gender = Convert.ToInt32(reader["Gender"]);
                            float[] reidFeaturesPerson = reader["ReIDFeatures"] != DBNull.Value
                                ? ConvertByteArrayToFloatArray((byte[])reader["ReIDFeatures"])
                                : null;

                            // Duplicate Guids keep the higher score, and equal scores keep the
                            // first row.
                            if (!results.TryGetValue(guid, out var existing) || similarity > existing.Item1)
                                results[guid] = (similarity, gender, reidFeaturesPerson);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Scores every face linked to the given persons against the query face vector. Faces are
        /// gathered per person from ±300 s groups that contain a bestshot, then scored once per
        /// face Guid, and each score is copied to every person sharing that face.
        /// faceRowsByObjectId is assigned on every path.
        /// </summary>
        private Dictionary<string, List<FaceSimilarityData>> CalculateBatchFaceVectorSimilarity(
            List<PersonFaceVectorEventImgModel> personModels,
            byte[] reIDFeaturesFace,
            Guid cameraGuid,
            out Dictionary<long, List<EventImgParentModel>> faceRowsByObjectId)
        {
            var results = new Dictionary<string, List<FaceSimilarityData>>();

            // Each early return still sets the out map to an empty dictionary, so callers can
            // always use it.
            if (DbManager.IsFaceReIDReadBlocked())
            {
                faceRowsByObjectId = new Dictionary<long, List<EventImgParentModel>>();
                return results;
            }

            if (personModels == null || personModels.Count == 0)
            {
                faceRowsByObjectId = new Dictionary<long, List<EventImgParentModel>>();
                return results;
            }

            List<string> faceVectorTables = GetFaceVectorTableNames(cameraGuid);
            if (faceVectorTables.Count == 0)
            {
                faceRowsByObjectId = new Dictionary<long, List<EventImgParentModel>>();
                return results;
            }

            // Also loads the face rows for the caller; an empty match map means no person had a
            // face group with a bestshot.
            Dictionary<string, List<FaceMatchData>> faceMatchesByGuid =
                BuildFaceMatchesForPersonModels(personModels, cameraGuid, out faceRowsByObjectId);
            if (faceMatchesByGuid.Count == 0)
            {
                return results;
            }

            List<string> guids = faceMatchesByGuid.Keys.ToList();

            for (int i = 0; i < guids.Count; i += BATCH_SIZE)
            {
                var (batch, paramNames, inClause) = CreateBatchParameters(guids, i, BATCH_SIZE);

                // Similarity uses the same 1 - distance/2 scale as Step 1, so the 0.625 cut-off in
                // the caller means the same here.
                string query = $@"
                    SELECT fv.Guid,
(1.0 - (vec_distance_cosine(@ReIDFeaturesFace, fv.ReIDFeatures) / 2.0)) AS Similarity,
fv.Gender,
fv.ReIDFeatures
                    FROM {faceVectorTables[0]} fv
                    WHERE fv.Guid IN ({inClause})
                ";

                if (m_logger.IsTraceEnabled)
                {
                    m_logger.WriteTrace("FaceVector query: " + query);
                }

                using (SQLiteCommand cmd = new SQLiteCommand(query, SQLiteDbManager.DB))
                {
                    cmd.Parameters.Add("@ReIDFeaturesFace", DbType.Binary).Value = reIDFeaturesFace;
                    AddBatchParametersToCommand(cmd, paramNames, batch);

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string faceGuid = reader["Guid"].ToString();
                            // A NULL similarity counts as 0, and 0 falls below the caller's 0.625
                            // cut-off.
                            double similarity = reader["Similarity"] != DBNull.Value ? Convert.ToDouble(reader["Similarity"]) : 0;
                            int gender = Convert.ToInt32(reader["Gender"]);

                            float[] reidFeaturesFace = null;
                            if (reader["ReIDFeatures"] != DBNull.Value)
                            {
                                reidFeaturesFace = ConvertByteArrayToFloatArray((byte[])reader["ReIDFeatures"]);
                            }

                            // faceMatchesByGuid compares case-insensitively, so a Guid from the
                            // vector table matches whatever casing the event row used.
                            if (faceMatchesByGuid.TryGetValue(faceGuid, out List<FaceMatchData> matchedPersons))
                            {
                                foreach (FaceMatchData matchedPerson in matchedPersons)
                                {
                                    AddOrUpdateFaceSimilarity(
                                        results,
                                        matchedPerson.PersonGuid,
                                        new FaceSimilarityData(
                                            faceGuid,
                                            similarity,
                                            gender,
                                            matchedPerson.IsBestshot,
                                            reidFeaturesFace,
                                            false));
                                }
                            }
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Merging is delegated to TwoREIDResultCombiner.CombineDeDuplicatesIncludingComparedFace.
        /// The input and output counts are logged only when debug logging is on.
        /// </summary>
        private List<PersonFaceVectorEventImgModel> CombineResults(
            List<PersonFaceVectorEventImgModel> personResults,
            List<PersonFaceVectorEventImgModel> faceResults)
        {
            var uniqueResults = TwoREIDResultCombiner.CombineDeDuplicatesIncludingComparedFace(personResults, faceResults);

            if (m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug($"Results combination completed: " +
                    $"file({SQLiteDbManager.DB?.FileName}) " +
                    $"PersonVector({personResults.Count}) + FaceVector({faceResults.Count}) → Final({uniqueResults.Count})");
            }

            return uniqueResults;
        }

        /// <summary>
        /// OrderByDescending is a stable sort, so results with equal Similarity keep their combined
        /// order.
        /// </summary>
        private List<PersonFaceVectorEventImgModel> SortResultsBySimilarity(
            List<PersonFaceVectorEventImgModel> results)
        {
            var sortedResults = results
                .OrderByDescending(r => r.Similarity)
                .ToList();

            if (sortedResults.Count > 0)
            {
                m_logger.WriteDebug($"Sorting completed: highest similarity = {sortedResults[0].Similarity:F3}");
            }

            return sortedResults;
        }

        /// <summary>
        /// bytearray를 floatarray로 변환
        /// </summary>
        private float[] ConvertByteArrayToFloatArray(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0)
                return null;

            // The blob must hold whole 4-byte floats: 2048 bytes give 512 floats, while 2050 bytes
            // give null.
            if (byteArray.Length % 4 != 0)
                return null;

            float[] result = new float[byteArray.Length / 4];
            // The raw bytes are copied in the machine's byte order, with no conversion.
            Buffer.BlockCopy(byteArray, 0, result, 0, byteArray.Length);
            return result;
        }

        /// <summary>
        /// 모든 매핑된 face 데이터를 조회합니다
        /// EventDateTime ±300초 범위 내 Face 이벤트를 조회한 후 IsBestshot=1이 있는 그룹만 사용
        /// </summary>
        private Dictionary<string, List<MappedFaceData>> FetchAllMappedFaceData(
            List<PersonFaceVectorEventImgModel> personModels,
            Guid cameraGuid)
        {
            // 얼굴 ReID 조회가 차단된 경우 조회하지 않음
            if (DbManager.IsFaceReIDReadBlocked() ||
                personModels == null || personModels.Count == 0)
            {
                return new Dictionary<string, List<MappedFaceData>>();
            }

            // Face rows for every distinct person ObjectId are loaded in one pass and grouped by
            // ParentObjectId.
            Dictionary<long, List<EventImgParentModel>> faceRowsByObjectId =
                LoadFaceRowsByParentObjectIds(personModels.Select(m => (long)m.ObjectId).Distinct().ToList(), cameraGuid);
            if (faceRowsByObjectId.Count == 0)
            {
                return new Dictionary<string, List<MappedFaceData>>();
            }

            var guidToInRangeFaces = new Dictionary<string, List<EventImgParentModel>>();
            foreach (var personModel in personModels)
            {
                if (!TryGetFacesInRange(
                        personModel.ObjectId,
                        personModel.EventDateTime,
                        faceRowsByObjectId,
                        out List<EventImgParentModel> inRange))
                {
                    continue;
                }

                // Persons whose window has faces but no bestshot get no mapped faces and stay
                // unexpanded in the caller.
                if (!FaceGroupHasBestShot(inRange))
                {
                    continue;
                }

                guidToInRangeFaces[personModel.Guid] = inRange;
            }

            if (guidToInRangeFaces.Count == 0)
            {
                return new Dictionary<string, List<MappedFaceData>>();
            }

            // Each face Guid is queried once, even when several persons share it.
            List<string> allFaceGuids = guidToInRangeFaces.Values
                .SelectMany(list => list.Select(face => face.Guid))
                .Distinct()
                .ToList();

            List<string> faceVectorTables = GetFaceVectorTableNames(cameraGuid);
            if (faceVectorTables.Count == 0)
            {
                return new Dictionary<string, List<MappedFaceData>>();
            }

            // Guids are keyed case-insensitively, and a later row for the same Guid overwrites an
            // earlier one.
            var faceVectorData = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < allFaceGuids.Count; i += BATCH_SIZE)
            {
                var (batch, paramNames, inClause) = CreateBatchParameters(allFaceGuids, i, BATCH_SIZE, "@faceGuid");

                string eventQuery = $@"
SELECT fv.Guid,
 fv.FrontalScore
FROM {faceVectorTables[0]} fv
WHERE fv.Guid IN ({inClause})";

                using (SQLiteCommand cmd = new SQLiteCommand(eventQuery, SQLiteDbManager.DB))
                {
                    AddBatchParametersToCommand(cmd, paramNames, batch);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string guid = reader["Guid"].ToString();
                            int frontalScore = Convert.ToInt32(reader["FrontalScore"]);
                            faceVectorData[guid] = frontalScore;
                        }
                    }
                }
            }

            var personGuidToMappedFaceData = new Dictionary<string, List<MappedFaceData>>();
            foreach (var kvp in guidToInRangeFaces)
            {
                var personGuid = kvp.Key;
                var faces = kvp.Value;

                var mappedFaceData = new List<MappedFaceData>();
                foreach (var face in faces)
                {
                    // Faces without a row in the face vector table are dropped. A person left with
                    // none is omitted from the map, and the caller then keeps the unexpanded
                    // result.
                    if (faceVectorData.TryGetValue(face.Guid, out int frontalScore))
                    {
                        mappedFaceData.Add(new MappedFaceData(face.Guid, frontalScore));
                    }
                }

                if (mappedFaceData.Count > 0)
                {
                    personGuidToMappedFaceData[personGuid] = mappedFaceData;
                }
            }

            return personGuidToMappedFaceData;
        }

        /// <summary>
        /// reid 파라미터 추출
        /// </summary>
        private byte[] ExtractReIDParameter(
            List<(string, DbType, object)> parameters,
            string parameterName)
        {
            if (parameters == null)
            {
                m_logger.WriteError($"{parameterName} parameter list is null");
                return null;
            }

            // Casting to a nullable tuple lets FirstOrDefault return null when nothing matches,
            // which a plain value tuple cannot. Names must match exactly, including the '@' and
            // the casing.
            var param = parameters.Cast<(string, DbType, object)?>()
                .FirstOrDefault(x => x?.Item1 == $"@{parameterName}");

            if (param == null)
            {
                m_logger.WriteError($"{parameterName} parameter not found");
                return null;
            }

            // A parameter that is present but not a byte array is logged and returned as null,
            // which ends the caller's search.
            byte[] value = param.Value.Item3 as byte[];
            if (value == null)
            {
                m_logger.WriteError($"{parameterName} value is null or invalid");
            }

            return value;
        }
        private DateTime ConvertToUtc(DateTime dateTime)
        {
            // Only Local values are shifted; Utc and Unspecified values are returned unchanged.
            if (dateTime.Kind == DateTimeKind.Local)
                return TimeZoneInfo.ConvertTimeToUtc(dateTime, TimeZoneInfo.Local);
            return dateTime;
        }

        /// <summary>
        /// IN 절 배치 매개변수 생성
        /// </summary>
        private (List<string> batch, List<string> paramNames, string inClause) CreateBatchParameters(
            List<string> guids,
            int startIndex,
            int batchSize,
            string paramPrefix = "@guid")
        {
            // Takes up to batchSize items from startIndex. For 30 Guids at start 24 this gives 6
            // items, named @guid0 to @guid5 and joined as "@guid0, @guid1, …" for the IN list. The
            // startIndex must not exceed the list count.
            var batch = guids.GetRange(startIndex, Math.Min(batchSize, guids.Count - startIndex));
            var paramNames = batch.Select((_, idx) => $"{paramPrefix}{idx}").ToList();
            var inClause = string.Join(", ", paramNames);

            return (batch, paramNames, inClause);
        }

        /// <summary>
        /// WHERE 절 구축
        /// </summary>
        private string BuildWhereClause(List<string> conditions)
        {
            // A null list throws here from Any.
            if (!conditions.Any())
                return "1=1";

            return string.Join(" AND ", conditions);
        }

        /// <summary>
        /// 사람 리더 데이터를 모델로 매핑
        /// </summary>
        private PersonFaceVectorEventImgModel MapPersonReaderToModel(
            SQLiteDataReader reader,
            float similarity,
            int gender,
            string sourceVector)
        {
            // Columns are read by name, so the Step 2 SELECT must return CameraName, ObjectId,
            // EventDateTime, CustomTag, Guid, HasReID and IsBestshot.
            var personModel = new EventImgChildModel
            {
                CameraName = reader["CameraName"].ToString(),
                ObjectId = Convert.ToInt64(reader["ObjectId"]),
                EventDateTime = ReadCanonicalEventDateTime(reader["EventDateTime"]),
                CustomTag = reader["CustomTag"].ToString(),
                Guid = reader["Guid"].ToString(),
                HasReID = Convert.ToInt32(reader["HasReID"]),
                IsBestshot = Convert.ToInt32(reader["IsBestshot"])
            };

            return CreatePersonModel(personModel, similarity, gender, sourceVector);
        }

        /// <summary>
        /// 사람 모델 생성
        /// </summary>
        private PersonFaceVectorEventImgModel CreatePersonModel(
            EventImgChildModel personModel,
            float similarity,
            int gender,
            string sourceVector)
        {
            // Builds a result with no linked face yet. ChildGuid is the empty Guid,
            // ChildFrontalScore is -1 and the per-modality fields are 0 or null, which
            // ApplyProjectedFaceData and the callers fill in later. EventTime is formatted from
            // the UTC time.
            DateTime utcEventDateTime = ConvertToUtc(personModel.EventDateTime);

            return new PersonFaceVectorEventImgModel(
                personModel.CameraName,
                personModel.ObjectId,
                utcEventDateTime,
                FormatEventTime(utcEventDateTime),
                null,
                personModel.CustomTag,
                null,
                personModel.Guid,
                Guid.Empty.ToString(),
                personModel.HasReID,
                -1,
                null,
                null, // ReIDFeaturesPerson
                null, // ReIDFeaturesFace
                similarity,
                gender,
                sourceVector,

                // 추가된 인자 (기본 0 / null 주입)
                0,    // PersonGender
                0,    // FaceGender
                0.0f, // PersonSimilarity
                0.0f, // FaceSimilarity
                personModel.IsBestshot,   // IsBestshot
                null  // ComparedFaceGuid
            );
        }

        private Dictionary<long, List<EventImgParentModel>> LoadFaceRowsByParentObjectIds(
            List<long> objectIds,
            Guid cameraGuid)
        {
            var result = new Dictionary<long, List<EventImgParentModel>>();
            if (objectIds == null || objectIds.Count == 0)
                return result;

            // The camera filter is added only for a non-empty camera Guid. An empty Guid searches
            // face rows of all cameras.
            string cameraFilter = cameraGuid != Guid.Empty
                ? " AND f.CameraName = @CameraName"
                : "";

            List<long> objectIdList = objectIds.Distinct().ToList();
            for (int i = 0; i < objectIdList.Count; i += BATCH_SIZE)
            {
                var batch = objectIdList.GetRange(i, Math.Min(BATCH_SIZE, objectIdList.Count - i));
                // ObjectIds are longs, so they are written into the IN list directly instead of
                // being bound as parameters.
                string inClause = string.Join(", ", batch);

                string query = BuildSegmentedEventUnionQuery(
                    ConsolidatedEventTableName,
                    tableName =>
                    "\r\nSELECT f.Id,\r\n" +
                    " f.Guid,\r\n" +
                    " f.ParentObjectId,\r\n" +
                    " f.EventDateTime,\r\n" +
                    " f.HasReID,\r\n" +
                    " f.IsBestshot,\r\n" +
                    " f.CustomTag\r\n" +
                    $"FROM [{EscapeSqliteIdentifier(tableName)}] f\r\n" +
                    "WHERE f.EventType = 'Face'\r\n" +
                    $"  AND f.ParentObjectId IN ({inClause})" + cameraFilter);
                if (string.IsNullOrWhiteSpace(query))
                    continue;

                using (SQLiteCommand cmd = new SQLiteCommand(query, SQLiteDbManager.DB))
                {
                    if (cameraGuid != Guid.Empty)
                        cmd.Parameters.Add("@CameraName", DbType.String).Value = cameraGuid.ToString();

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            EventImgParentModel model = new EventImgParentModel
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                Guid = reader["Guid"].ToString(),
                                ParentObjectId = Convert.ToInt64(reader["ParentObjectId"]),
                                EventDateTime = ReadCanonicalEventDateTime(reader["EventDateTime"]),
                                HasReID = Convert.ToInt32(reader["HasReID"]),
                                IsBestshot = Convert.ToInt32(reader["IsBestshot"]),
                                CustomTag = reader["CustomTag"].ToString()
                            };
                            // Rows from all segments for one object go into one list, in the order
                            // the union returns them.
                            if (!result.TryGetValue(model.ParentObjectId, out List<EventImgParentModel> rows))
                            {
                                rows = new List<EventImgParentModel>();
                                result[model.ParentObjectId] = rows;
                            }

                            rows.Add(model);
                        }
                    }
                }
            }

            return result;
        }

        private List<EventImgChildModel> LoadPersonRowsByObjectIds(
            List<long> objectIds,
            Guid cameraGuid)
        {
            List<EventImgChildModel> result = new List<EventImgChildModel>();
            if (objectIds == null || objectIds.Count == 0)
            {
                return result;
            }

            string cameraFilter = cameraGuid != Guid.Empty
                ? " AND p.CameraName = @CameraName"
                : "";

            // Repeated ObjectIds are removed again so that no batch repeats an id.
            List<long> objectIdList = objectIds.Distinct().ToList();
            for (int i = 0; i < objectIdList.Count; i += BATCH_SIZE)
            {
                var batch = objectIdList.GetRange(i, Math.Min(BATCH_SIZE, objectIdList.Count - i));
                string inClause = string.Join(", ", batch);

                // The result is a flat list, and callers group it by ObjectId themselves.
                string query = BuildSegmentedEventUnionQuery(
                    ConsolidatedEventTableName,
                    tableName =>
                    "\r\nSELECT p.Id,\r\n" +
                    " p.Guid,\r\n" +
                    " p.ObjectId,\r\n" +
                    " p.CameraName,\r\n" +
                    " p.EventDateTime,\r\n" +
                    " p.CustomTag,\r\n" +
                    " p.HasReID,\r\n" +
                    " p.IsBestshot\r\n" +
                    $"FROM [{EscapeSqliteIdentifier(tableName)}] p\r\n" +
                    "WHERE p.EventType = 'Person'\r\n" +
                    $"  AND p.ObjectId IN ({inClause})" + cameraFilter);
                if (string.IsNullOrWhiteSpace(query))
                    continue;

                using (SQLiteCommand cmd = new SQLiteCommand(query, SQLiteDbManager.DB))
                {
                    if (cameraGuid != Guid.Empty)
                    {
                        cmd.Parameters.Add("@CameraName", DbType.String).Value = cameraGuid.ToString();
                    }

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(new EventImgChildModel
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                Guid = reader["Guid"].ToString(),
                                ObjectId = Convert.ToInt64(reader["ObjectId"]),
                                CameraName = reader["CameraName"].ToString(),
                                EventDateTime = ReadCanonicalEventDateTime(reader["EventDateTime"]),
                                CustomTag = reader["CustomTag"].ToString(),
                                HasReID = Convert.ToInt32(reader["HasReID"]),
                                IsBestshot = Convert.ToInt32(reader["IsBestshot"])
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up face event rows by face Guid across all segments, with no camera filter. One
        /// Guid can map to several rows.
        /// </summary>
        private Dictionary<string, List<EventImgParentModel>> LoadFaceRowsByGuids(List<string> faceGuids)
        {
            var result = new Dictionary<string, List<EventImgParentModel>>(StringComparer.OrdinalIgnoreCase);
            if (faceGuids == null || faceGuids.Count == 0)
            {
                return result;
            }

            // Blank Guids are removed and duplicates collapsed case-insensitively before batching.
            List<string> guids = faceGuids
                .Where(faceGuid => !string.IsNullOrWhiteSpace(faceGuid))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < guids.Count; i += BATCH_SIZE)
            {
                var (batch, paramNames, inClause) =
                    CreateBatchParameters(guids, i, BATCH_SIZE, "@faceGuid");

                string query = BuildSegmentedEventUnionQuery(
                    ConsolidatedEventTableName,
                    tableName =>
                    "\r\nSELECT f.Guid,\r\n" +
                    " f.ParentObjectId,\r\n" +
                    " f.EventDateTime,\r\n" +
                    " f.IsBestshot\r\n" +
                    $"FROM [{EscapeSqliteIdentifier(tableName)}] f\r\n" +
                    "WHERE f.EventType = 'Face'\r\n" +
                    $"  AND f.Guid IN ({inClause})");
                if (string.IsNullOrWhiteSpace(query))
                    continue;

                using (SQLiteCommand cmd = new SQLiteCommand(query, SQLiteDbManager.DB))
                {
                    AddBatchParametersToCommand(cmd, paramNames, batch);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string guid = reader["Guid"].ToString();
                            if (string.IsNullOrWhiteSpace(guid))
                                continue;

                            if (!result.TryGetValue(guid, out List<EventImgParentModel> models))
                            {
                                models = new List<EventImgParentModel>();
                                result[guid] = models;
                            }

                            models.Add(new EventImgParentModel
                            {
                                Guid = guid,
                                ParentObjectId = Convert.ToInt64(reader["ParentObjectId"]),
                                EventDateTime = ReadCanonicalEventDateTime(reader["EventDateTime"]),
                                IsBestshot = Convert.ToInt32(reader["IsBestshot"])
                            });
                        }
                    }
                }
            }

            return result;
        }

        private List<FaceVectorCandidate> ResolveFaceVectorCandidates(
            List<FaceVectorCandidate> vectorResults)
        {
            if (vectorResults == null || vectorResults.Count == 0)
            {
                return new List<FaceVectorCandidate>();
            }

            // Hits whose Guid has no face event row are dropped. If none have a row, the result is
            // empty.
            Dictionary<string, List<EventImgParentModel>> faceRowsByGuid =
                LoadFaceRowsByGuids(vectorResults.Select(candidate => candidate.FaceGuid).ToList());
            if (faceRowsByGuid.Count == 0)
            {
                return new List<FaceVectorCandidate>();
            }

            var resolvedCandidates = new List<FaceVectorCandidate>();
            foreach (FaceVectorCandidate vectorCandidate in vectorResults)
            {
                if (!faceRowsByGuid.TryGetValue(vectorCandidate.FaceGuid, out List<EventImgParentModel> faceRows) ||
                    faceRows.Count == 0)
                {
                    continue;
                }

                foreach (EventImgParentModel faceRow in faceRows)
                {
                    // A row with ParentObjectId 0 has no person to attach to and is skipped.
                    if (faceRow.ParentObjectId == 0)
                    {
                        continue;
                    }

                    // Similarity, gender and features come from the vector hit, while parent, time
                    // and bestshot flag come from the event row.
                    resolvedCandidates.Add(new FaceVectorCandidate(
                        vectorCandidate.FaceGuid,
                        faceRow.ParentObjectId,
                        faceRow.EventDateTime,
                        vectorCandidate.Similarity,
                        vectorCandidate.Gender,
                        faceRow.IsBestshot,
                        vectorCandidate.ReIDFeatures));
                }
            }

            return resolvedCandidates;
        }

        private static bool TryGetFacesInRange(
            long objectId,
            DateTime eventDateTime,
            Dictionary<long, List<EventImgParentModel>> facesByObjectId,
            out List<EventImgParentModel> inRange)
        {
            inRange = null;
            if (!facesByObjectId.TryGetValue(objectId, out List<EventImgParentModel> facesForObject) ||
                facesForObject.Count == 0)
            {
                return false;
            }

            // The window is inclusive on both ends. A person at 10:00:00 covers faces from
            // 09:55:00 through 10:05:00.
            DateTime start = eventDateTime.AddSeconds(-ExtentSecondsForMatching);
            DateTime end = eventDateTime.AddSeconds(ExtentSecondsForMatching);
            inRange = facesForObject
                .Where(x => x.EventDateTime >= start && x.EventDateTime <= end)
                .ToList();

            // An object that has face rows, but none inside the window, returns false with an
            // empty list.
            return inRange.Count > 0;
        }

        /// <summary>
        /// Among the object's bestshot person rows within ±300 s of the face, picks the one with
        /// the smallest Id; on equal Ids the later row wins. Returns null when none qualifies.
        /// </summary>
        private static EventImgChildModel FindMatchingPerson(
            long parentObjectId,
            DateTime faceEventDateTime,
            Dictionary<long, List<EventImgChildModel>> personRowsByObjectId)
        {
            if (!personRowsByObjectId.TryGetValue(parentObjectId, out List<EventImgChildModel> personModels) ||
                personModels.Count == 0)
            {
                return null;
            }

            DateTime start = faceEventDateTime.AddSeconds(-ExtentSecondsForMatching);
            DateTime end = faceEventDateTime.AddSeconds(ExtentSecondsForMatching);
            return personModels
                .Where(x => x.EventDateTime >= start && x.EventDateTime <= end)
                .Where(x => x.IsBestshot == 1)
                .Aggregate((EventImgChildModel)null, (best, x) => best == null || x.Id <= best.Id ? x : best);
        }

        /// <summary>
        /// Fills EventTime, ChildGuid and ChildFrontalScore on each model in place and may rewrite
        /// CustomTag. Face rows are loaded once for all ObjectIds, the lowest-Id bestshot in each
        /// model's ±300 s window is chosen, and frontal scores are then fetched in one batch for
        /// the chosen faces that have ReID.
        /// </summary>
        private void ApplyProjectedFaceData(List<PersonFaceVectorEventImgModel> models, Guid cameraGuid)
        {
            if (models == null || models.Count == 0)
            {
                return;
            }

            if (DbManager.IsFaceReIDReadBlocked())
            {
                // With face reads blocked, every face-derived field is reset, so no stale face
                // data survives.
                foreach (var model in models)
                {
                    model.EventTime = FormatEventTime(model.EventDateTime);
                    model.ChildGuid = Guid.Empty.ToString();
                    model.ChildFrontalScore = -1;
                    model.ReIDFeaturesFace = null;
                    model.FaceSimilarity = 0f;
                    model.FaceGender = 0;
                    model.ComparedFaceGuid = null;
                }

                return;
            }

            var childrenByObjectId = LoadFaceRowsByParentObjectIds(models.Select(m => (long)m.ObjectId).Distinct().ToList(), cameraGuid);

            // No face rows at all: every model gets the empty Guid and -1.
            if (childrenByObjectId.Count == 0)
            {
                foreach (var model in models)
                {
                    model.EventTime = FormatEventTime(model.EventDateTime);
                    model.ChildGuid = Guid.Empty.ToString();
                    model.ChildFrontalScore = -1;
                }

                return;
            }

            var frontalModelsToQuery = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var resolvedChildrenByPersonGuid =
                new Dictionary<string, (string FaceGuid, int ResolvedFrontalScore)>(StringComparer.OrdinalIgnoreCase);

            foreach (var model in models)
            {
                model.EventTime = FormatEventTime(model.EventDateTime);
                if (!TryGetFacesInRange(model.ObjectId, model.EventDateTime, childrenByObjectId, out List<EventImgParentModel> childrenInRange))
                {
                    resolvedChildrenByPersonGuid[model.Guid] = (Guid.Empty.ToString(), -1);
                    continue;
                }

                // The bestshot face with the smallest Id in the window is chosen; without a
                // bestshot the model gets the empty Guid and -1.
                EventImgParentModel selectedFace = childrenInRange
                    .Where(x => x.IsBestshot == 1)
                    .Aggregate((EventImgParentModel)null, (best, x) => best == null || x.Id <= best.Id ? x : best);

                if (selectedFace == null)
                {
                    resolvedChildrenByPersonGuid[model.Guid] = (Guid.Empty.ToString(), -1);
                    continue;
                }

                int resolvedCustomTagGender = AIObjectTypeUtils.GetGenderFromFaceCustomTag(selectedFace.CustomTag);
                // 연동된 Face 이벤트의 커스텀 태그에서 얻은 성별로
                // Person 이벤트의 커스텀 태그를 보정합니다
                string updatedPersonCustomTag = AIObjectTypeUtils.GetCustomtagWithGenderFromPersonCustomTag(model.CustomTag, (GENDER)resolvedCustomTagGender);
                // A null result leaves the person's custom tag unchanged.
                if (updatedPersonCustomTag != null)
                {
                    model.CustomTag = updatedPersonCustomTag;
                }

                if (selectedFace.HasReID == 1)
                {
                    frontalModelsToQuery.Add(selectedFace.Guid);
                }

                // A ReID bestshot takes its score from the face vector table below, falling back
                // to -1. A non-ReID bestshot gets 0 when any face in the window has ReID, and -1
                // otherwise. Score 0 passes the frontal filter in GetPersonVectorResultsTwoStep,
                // while -1 does not unless the threshold is -1 or lower.
                int resolvedFrontalScore = selectedFace.HasReID == 1
                    ? -1
                    : childrenInRange.Any(x => x.HasReID == 1) ? 0 : -1;
                resolvedChildrenByPersonGuid[model.Guid] = (selectedFace.Guid, resolvedFrontalScore);
            }

            Dictionary<string, int> frontalScores = GetFaceVectorFrontalScores(
                frontalModelsToQuery.ToList(),
                cameraGuid);

            // This second pass applies the batched scores. Models sharing a Guid all get the entry
            // written last for that Guid.
            foreach (var model in models)
            {
                if (!resolvedChildrenByPersonGuid.TryGetValue(model.Guid, out var resolved))
                {
                    model.ChildGuid = Guid.Empty.ToString();
                    model.ChildFrontalScore = -1;
                    continue;
                }

                model.ChildGuid = resolved.FaceGuid;
                model.ChildFrontalScore = frontalScores.TryGetValue(resolved.FaceGuid, out int frontalScore)
                    ? frontalScore
                    : resolved.ResolvedFrontalScore;
            }
        }

        /// <summary>
        /// 5-minute range을 가진 Face 이벤트 그룹 내에 bestshot이 존재하는지 확인
        /// </summary>
        private static bool FaceGroupHasBestShot(List<EventImgParentModel> inRange)
        {
            return inRange.Any(face => face.IsBestshot == 1);
        }

        /// <summary>
        /// 이벤트 그룹 내 가장 최근 IsBestshot=1 얼굴의 성별 확인
        /// </summary>
        private static int ResolveGroupBestShotGender(List<EventImgParentModel> inRange)
        {
            if (inRange == null || inRange.Count == 0) return 0;

            // The latest EventDateTime wins, and on a tie the later face in list order wins. With
            // no bestshot the result is 0.
            var bestShot = inRange
                .Where(face => face.IsBestshot == 1)
                .Aggregate((EventImgParentModel)null, (best, face) =>
                    best == null || face.EventDateTime >= best.EventDateTime ? face : best);

            if (bestShot != null)
            {
                return AIObjectTypeUtils.GetGenderFromFaceCustomTag(bestShot.CustomTag);
            }
            return 0;
        }

        /// <summary>
        /// 5-minute range 내 bestshot이 없는 face vector 후보를 제외
        /// </summary>
        private List<FaceVectorCandidate> FilterFaceVectorCandidatesWithoutBestShotGroup(
            List<FaceVectorCandidate> candidates,
            Guid cameraGuid,
            out Dictionary<long, List<EventImgParentModel>> faceRowsByObjectId)
        {
            if (DbManager.IsFaceReIDReadBlocked())
            {
                faceRowsByObjectId = new Dictionary<long, List<EventImgParentModel>>();
                return new List<FaceVectorCandidate>();
            }

            // For a null input the out map is set and null is returned as given.
            if (candidates == null || candidates.Count == 0)
            {
                faceRowsByObjectId = new Dictionary<long, List<EventImgParentModel>>();
                return candidates ?? new List<FaceVectorCandidate>();
            }

            faceRowsByObjectId = LoadFaceRowsByParentObjectIds(
                candidates.Select(c => c.ParentObjectId).Distinct().ToList(),
                cameraGuid);

            // Out parameters cannot be used inside a lambda, so the loaded map is copied to a
            // local first.
            var loadedFaceRowsByObjectId = faceRowsByObjectId;
            return candidates
                .Where(c =>
                {
                    // A candidate survives only if its own ±300 s face group holds at least one
                    // bestshot.
                    if (!TryGetFacesInRange(c.ParentObjectId, c.EventDateTime, loadedFaceRowsByObjectId, out List<EventImgParentModel> inRange))
                    {
                        return false;
                    }
                    return FaceGroupHasBestShot(inRange);
                })
                .ToList();
        }

        /// <summary>
        /// Person 모델별 5-minute range 내 Face 이벤트를 조회하여
        /// Face Guid별로 매칭되는 Person 목록을 구성합니다
        /// </summary>
        private Dictionary<string, List<FaceMatchData>> BuildFaceMatchesForPersonModels(
            List<PersonFaceVectorEventImgModel> personModels,
            Guid cameraGuid,
            out Dictionary<long, List<EventImgParentModel>> faceRowsByObjectId)
        {
            var result = new Dictionary<string, List<FaceMatchData>>(StringComparer.OrdinalIgnoreCase);
            if (DbManager.IsFaceReIDReadBlocked())
            {
                faceRowsByObjectId = new Dictionary<long, List<EventImgParentModel>>();
                return result;
            }

            faceRowsByObjectId = LoadFaceRowsByParentObjectIds(
                personModels.Select(m => (long)m.ObjectId).Distinct().ToList(),
                cameraGuid);

            foreach (PersonFaceVectorEventImgModel personModel in personModels)
            {
                // Persons whose window lacks faces or a bestshot are skipped, so none of their
                // faces get scored.
                if (!TryGetFacesInRange(personModel.ObjectId, personModel.EventDateTime, faceRowsByObjectId, out List<EventImgParentModel> inRange) ||
                    !FaceGroupHasBestShot(inRange))
                {
                    continue;
                }

                // One face can be linked to several persons, for example when two Person events of
                // the same object lie within ten minutes and both windows cover it.
                foreach (EventImgParentModel faceModel in inRange.Where(x => !string.IsNullOrWhiteSpace(x.Guid)))
                {
                    if (!result.TryGetValue(faceModel.Guid, out List<FaceMatchData> matchedPersons))
                    {
                        matchedPersons = new List<FaceMatchData>();
                        result[faceModel.Guid] = matchedPersons;
                    }

                    matchedPersons.Add(new FaceMatchData(
                        personModel.Guid,
                        faceModel.IsBestshot));
                }
            }

            return result;
        }

        /// <summary>
        /// face vector 테이블에서 Face Guid 목록에 해당하는 FrontalScore를 배치 조회
        /// </summary>
        private Dictionary<string, int> GetFaceVectorFrontalScores(List<string> faceGuids, Guid cameraGuid)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (DbManager.IsFaceReIDReadBlocked())
            {
                return result;
            }

            if (faceGuids == null || faceGuids.Count == 0)
            {
                return result;
            }

            List<string> faceVectorTables = GetFaceVectorTableNames(cameraGuid);
            if (faceVectorTables.Count == 0)
            {
                return result;
            }

            // One query per 12 face Guids. A later row for a Guid overwrites an earlier one,
            // compared case-insensitively.
            for (int i = 0; i < faceGuids.Count; i += BATCH_SIZE)
            {
                var (batch, paramNames, inClause) = CreateBatchParameters(faceGuids, i, BATCH_SIZE, "@faceGuid");

                string query = $@"
SELECT fv.Guid,
 fv.FrontalScore
FROM {faceVectorTables[0]} fv
WHERE fv.Guid IN ({inClause})";

                using (SQLiteCommand cmd = new SQLiteCommand(query, SQLiteDbManager.DB))
                {
                    AddBatchParametersToCommand(cmd, paramNames, batch);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string guid = reader["Guid"].ToString();
                            int frontalScore = Convert.ToInt32(reader["FrontalScore"]);
                            result[guid] = frontalScore;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 이벤트 DateTime을 항상 UTC로 반환합니다.
        /// </summary>
        private static DateTime ReadCanonicalEventDateTime(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return DateTime.MinValue;
            }

            // A DateTime of another kind is relabelled as UTC without shifting its clock value.
            if (value is DateTime dtValue)
            {
                // Kind가 Utc가 아니면 Utc로 지정
                return dtValue.Kind == DateTimeKind.Utc ? dtValue : DateTime.SpecifyKind(dtValue, DateTimeKind.Utc);
            }

            // Integer values are Unix milliseconds, so 1500 is 1.5 seconds after the Unix epoch.
            if (value is long longValue)
            {
                // Unix 밀리초로 저장된 값 → UTC DateTime으로 변환
                return DateTimeOffset.FromUnixTimeMilliseconds(longValue).UtcDateTime;
            }

            if (value is int intValue)
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(intValue).UtcDateTime;
            }

            // 문자열로 저장된 경우 (하위 호환성)
            if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out long textUnixMs))
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(textUnixMs).UtcDateTime;
            }

            // Any other text is parsed as a date with the invariant culture and labelled UTC, and
            // text that cannot be parsed throws.
            return DateTime.SpecifyKind(Convert.ToDateTime(value, CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }

        private static string FormatEventTime(DateTime eventDateTime)
        {
            // A 24-hour clock time only; the date part is dropped.
            return eventDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 배치 매개변수를 커맨드에 추가
        /// </summary>
        private void AddBatchParametersToCommand(SQLiteCommand cmd, List<string> paramNames, List<string> batch)
        {
            for (int j = 0; j < batch.Count; j++)
            {
                // Values are bound by position: paramNames[j] pairs with batch[j], as produced by
                // CreateBatchParameters.
                cmd.Parameters.AddWithValue(paramNames[j], batch[j]);
            }
        }

        /// <summary>
        /// 성능 지표 로깅
        /// </summary>
        private void LogPerformanceMetric(Stopwatch sw, string operation, int recordCount)
        {
            long ms = sw.ElapsedMilliseconds;
            // The "[performance_test]" prefix tags every timing line written by the searches
            // above.
            m_logger.WriteDebug($"[performance_test] {operation}: {recordCount} records, {ms}ms");
        }
    }
}
