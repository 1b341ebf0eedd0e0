/*
 * Splits event rows across numbered tables, each holding at most MaxRowsPerEventTableSegment rows,
 * and reads or updates those rows across every segment table. A write first opens the database
 * file picked by ResolveStartupEventDatabaseSegment, either through OpenEventWriteDatabaseSegment
 * or through EnsureOpenEventWriteDatabaseSegment, which reuses a connection already open on that
 * file. InsertSegmentedEvents then picks the startup table, fills it up to the cap and rotates to
 * the next numbered table through AdvanceEventTableSegment. Callers own the connection and the
 * tracked active-path strings, passed by ref so that repeat calls skip reopening. Tables are
 * checked against the forward-only write schemas before use, and the static m_logger records each
 * routing decision for event and vector writes.
 */
using AutoMapper;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Migration;
using NLog;
using PriviTec.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ObmeLia.Persistence.Modules
{
    public partial class DbManager : IDbManager, IDisposable
    {
        /// <summary>
        /// The base table name, compared case-insensitively, counts as segment 1. A name that
        /// TryParseEventTableSegmentNumber accepts gives its parsed number, and any other name
        /// gives 0.
        /// </summary>
        private static int GetEventTableSegmentNumber(string tableName)
        {
            if (string.Equals(tableName, ConsolidatedEventTableName, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return TryParseEventTableSegmentNumber(tableName, ConsolidatedEventTableName, out var segmentNumber)
                ? segmentNumber
                : 0;
        }

        /// <summary>
        /// Counts the rows with COUNT(*). ExecuteScalar returns an object, so the value is
        /// converted with the invariant culture to a long.
        /// </summary>
        private static long CountEventRows(SQLiteDbManager sqliteDbManager, string tableName)
        {
            using (var command = new SQLiteCommand($"SELECT COUNT(*) FROM [{EscapeSqliteIdentifier(tableName)}];", sqliteDbManager.DB))
            {
                return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Doubles every closing bracket so that the name stays inside the [ ] quoting used by the
        /// callers. For example, "a]b" becomes "a]]b". A null name gives an empty identifier
        /// instead of throwing.
        /// </summary>
        private static string EscapeSqliteIdentifier(string identifier)
        {
            return identifier?.Replace("]", "]]") ?? string.Empty;
        }

        /// <summary>
        /// Clamped at zero so that a table already past the cap reports no room rather than a
        /// negative amount. For example, with a cap of 1000 and 1200 rows, this returns 0.
        /// </summary>
        private static long GetRemainingEventTableCapacity(long currentRowCount)
        {
            return Math.Max(0L, MaxRowsPerEventTableSegment - currentRowCount);
        }

        /// <summary>
        /// Eager read: every table from GetEventTableNames is queried in the order of that list,
        /// and all rows are gathered into one list in memory.
        /// </summary>
        private static List<TDbModel> SelectEventRowsAcrossSegments<TDbModel>(
            SQLiteDbManager sqliteDbManager,
            string configuredBaseTableName,
            string selectQuery,
            string whereQuery,
            string otherQuery = "")
            where TDbModel : DbModel
        {
            var models = new List<TDbModel>();

            foreach (var tableName in GetEventTableNames(sqliteDbManager, configuredBaseTableName))
            {
                // The same select, where and trailing clauses run unchanged against each segment
                // table, so they must not name a specific table.
                sqliteDbManager.GetTable<TDbModel>(tableName).Select(out List<TDbModel> segmentModels, selectQuery, whereQuery, otherQuery);
                models.AddRange(segmentModels);
            }

            return models;
        }

        /// <summary>
        /// Runs the same update against each segment and adds up the affected-row counts. A
        /// negative result from any segment throws a DataException. Updates already applied to
        /// earlier segments are not undone by this method.
        /// </summary>
        private static int UpdateEventRowsAcrossSegments<TDbModel>(
            SQLiteDbManager sqliteDbManager,
            string configuredBaseTableName,
            List<string> propertiesToUpdate,
            string whereQuery,
            List<(string Name, DbType DbType, object Value)> parameters = null)
            where TDbModel : DbModel
        {
            var updatedRowCount = 0;

            foreach (var tableName in GetEventTableNames(sqliteDbManager, configuredBaseTableName))
            {
                var table = sqliteDbManager.GetTable<TDbModel>(tableName);
                var segmentUpdatedRowCount = table.Update(propertiesToUpdate, whereQuery, parameters);
                if (segmentUpdatedRowCount < 0)
                {
                    throw new DataException($"Failed to update event table '{tableName}'");
                }

                updatedRowCount += segmentUpdatedRowCount;
            }

            return updatedRowCount;
        }

        /// <summary>
        /// Iterator method: nothing runs until the result is enumerated, and each table is queried
        /// only when the consumer reaches it. A caller-supplied tableNames list replaces name
        /// resolution. A null result from the factory skips that table, and null or empty batches
        /// are never yielded.
        /// </summary>
        private static IEnumerable<List<TDbModel>> SelectEventBatchesAcrossSegments<TDbModel>(
            SQLiteDbManager sqliteDbManager,
            string configuredBaseTableName,
            Func<string, IEnumerable<List<TDbModel>>> queryFactory,
            IEnumerable<string> tableNames = null)
            where TDbModel : DbModel
        {
            // Reads use GetEventTableNamesForRead when no explicit list is given, unlike the eager
            // select and update helpers, which use GetEventTableNames.
            var resolvedTableNames = tableNames ?? GetEventTableNamesForRead(sqliteDbManager, configuredBaseTableName);

            foreach (var tableName in resolvedTableNames)
            {
                var tableBatches = queryFactory(tableName);
                if (tableBatches == null)
                {
                    continue;
                }

                foreach (var batch in tableBatches)
                {
                    if (batch != null && batch.Count > 0)
                    {
                        yield return batch;
                    }
                }
            }
        }

        /// <summary>
        /// Pulls a lazy batch stream fully into memory so that the database work finishes inside
        /// this call. Each batch is copied into a new list, so the result shares no list instances
        /// with the producer. A null stream or empty batches give an empty or shorter result rather
        /// than an error.
        /// </summary>
        private static List<List<TDbModel>> MaterializeEventBatches<TDbModel>(
            Func<IEnumerable<List<TDbModel>>> queryFactory,
            CancellationToken cancellationToken)
            where TDbModel : DbModel
        {
            var materializedBatches = new List<List<TDbModel>>();

            var batchStream = queryFactory();
            if (batchStream == null)
            {
                return materializedBatches;
            }

            // The using block disposes the enumerator even when cancellation throws mid-stream,
            // which runs the iterator's own cleanup.
            using (var batchEnumerator = batchStream.GetEnumerator())
            {
                while (true)
                {
                    // Checking before every MoveNext lets cancellation stop the work between
                    // batches, including before the first table is queried.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!batchEnumerator.MoveNext())
                    {
                        break;
                    }

                    var batch = batchEnumerator.Current;
                    if (batch == null || batch.Count == 0)
                    {
                        continue;
                    }

                    materializedBatches.Add(new List<TDbModel>(batch));
                }
            }

            return materializedBatches;
        }

        /// <summary>
        /// Like SelectEventBatchesAcrossSegments, but builds raw SQL per table through the factory
        /// and runs it with SelectWithJoin. The same parameter list is reused for every segment. A
        /// blank or whitespace query skips that table.
        /// </summary>
        private static IEnumerable<List<TDbModel>> SelectEventBatchesAcrossSegmentsWithJoin<TDbModel>(
            SQLiteDbManager sqliteDbManager,
            string configuredBaseTableName,
            Func<string, string> queryFactory,
            List<(string Name, DbType DbType, object Value)> parameters = null,
            IEnumerable<string> tableNames = null)
            where TDbModel : DbModel
        {
            var resolvedTableNames = tableNames ?? GetEventTableNamesForRead(sqliteDbManager, configuredBaseTableName);

            foreach (var tableName in resolvedTableNames)
            {
                var query = queryFactory(tableName);
                if (string.IsNullOrWhiteSpace(query))
                {
                    continue;
                }

                foreach (var batch in sqliteDbManager.GetTable<TDbModel>(tableName).SelectWithJoin(query, parameters))
                {
                    if (batch != null && batch.Count > 0)
                    {
                        yield return batch;
                    }
                }
            }
        }

        /// <summary>
        /// The file opened is the one ResolveStartupEventDatabaseSegment picks, which may differ
        /// from the configured path. A negative Open result throws a DataException. The database
        /// version is stamped only when requested and only on a newly created file. The debug log
        /// shows file names only, not full paths.
        /// </summary>
        private EventDatabaseSegmentSelection OpenEventWriteDatabaseSegment(
            SQLiteDbManager sqliteDbManager,
            string configuredEventDbPath,
            bool setSyncNormal,
            bool initializeDatabaseVersion,
            out bool isNewDb)
        {
            var databaseSelection = ResolveStartupEventDatabaseSegment(configuredEventDbPath);
            if (sqliteDbManager.Open(databaseSelection.DatabasePath, true, out isNewDb, true) < 0)
            {
                throw new DataException($"Failed to open event database '{databaseSelection.DatabasePath}'");
            }

            if (setSyncNormal)
            {
                sqliteDbManager.SetSyncNormal();
            }

            if (initializeDatabaseVersion && isNewDb)
            {
                sqliteDbManager.SetDatabaseVersion(m_dbVersionBase.Current);
            }

            m_logger.WriteDebug(
                $"Event database startup selected file '{System.IO.Path.GetFileName(databaseSelection.DatabasePath)}' " +
                $"for base file '{System.IO.Path.GetFileName(configuredEventDbPath)}' " +
                $"with reason '{databaseSelection.SelectionReason}', rowCount={databaseSelection.RowCount}.");

            return databaseSelection;
        }

        /// <summary>
        /// Reuses the open connection when it already points at the resolved file; otherwise it
        /// opens that file. When reopening, the segment is resolved twice, once here and once
        /// inside OpenEventWriteDatabaseSegment, and the second selection is the one returned.
        /// activeEventDbPath always ends up equal to the returned selection's path.
        /// </summary>
        private EventDatabaseSegmentSelection EnsureOpenEventWriteDatabaseSegment(
            SQLiteDbManager sqliteDbManager,
            string configuredEventDbPath,
            bool setSyncNormal,
            bool initializeDatabaseVersion,
            ref string activeEventDbPath,
            out bool isNewDb)
        {
            if (sqliteDbManager == null) throw new ArgumentNullException(nameof(sqliteDbManager));

            var databaseSelection = ResolveStartupEventDatabaseSegment(configuredEventDbPath);
            // Paths are compared case-insensitively. A disconnected manager, or a resolved file
            // other than the tracked one, both force a reopen.
            if (!sqliteDbManager.IsConnected ||
                !string.Equals(activeEventDbPath, databaseSelection.DatabasePath, StringComparison.OrdinalIgnoreCase))
            {
                databaseSelection = OpenEventWriteDatabaseSegment(
                    sqliteDbManager,
                    configuredEventDbPath,
                    setSyncNormal,
                    initializeDatabaseVersion,
                    out isNewDb);
            }
            else
            {
                // On reuse the file was not just created, so callers never stamp a version on it
                // twice.
                isNewDb = false;
            }

            activeEventDbPath = databaseSelection.DatabasePath;
            return databaseSelection;
        }

        /// <summary>
        /// Returns 0 on reuse or on a successful open, and the negative Open result on failure. On
        /// failure activeVectorDbPath keeps its old value, so the next call tries again instead of
        /// assuming the connection is open.
        /// </summary>
        private int EnsureOpenVectorWriteDatabase(
            SQLiteDbManager sqliteDbManager,
            string databasePath,
            ref string activeVectorDbPath,
            out bool isNewDb)
        {
            if (sqliteDbManager == null) throw new ArgumentNullException(nameof(sqliteDbManager));

            isNewDb = false;
            if (sqliteDbManager.IsConnected && string.Equals(activeVectorDbPath, databasePath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            var result = sqliteDbManager.Open(databasePath, true, out isNewDb, true);
            if (result < 0)
            {
                return result;
            }

            activeVectorDbPath = databasePath;
            return 0;
        }

        /// <summary>
        /// Same contract as EnsureOpenVectorWriteDatabase, but for a fixed event path. It does no
        /// segment resolution, unlike EnsureOpenEventWriteDatabaseSegment.
        /// </summary>
        private int EnsureOpenEventWriteDatabase(
            SQLiteDbManager sqliteDbManager,
            string databasePath,
            ref string activeEventDbPath,
            out bool isNewDb)
        {
            if (sqliteDbManager == null) throw new ArgumentNullException(nameof(sqliteDbManager));

            isNewDb = false;
            if (sqliteDbManager.IsConnected && string.Equals(activeEventDbPath, databasePath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            var result = sqliteDbManager.Open(databasePath, true, out isNewDb, true);
            if (result < 0)
            {
                return result;
            }

            activeEventDbPath = databasePath;
            return 0;
        }

        /// <summary>
        /// Clearing the tracked path makes the next Ensure call reopen instead of reusing a closed
        /// connection. A null manager is ignored.
        /// </summary>
        private static void CloseTempWriteDatabase(SQLiteDbManager tempSqliteDbManager, ref string tempActiveDbPath)
        {
            if (tempSqliteDbManager == null)
            {
                return;
            }

            if (tempSqliteDbManager.IsConnected)
            {
                tempSqliteDbManager.Close();
            }

            tempActiveDbPath = null;
        }

        /// <summary>
        /// Requires an open connection. The resolved startup table is created when CreateTable
        /// succeeds; a negative result throws. The table is then checked against the forward-only
        /// schema before any rows go into it.
        /// </summary>
        private static EventTableSegmentSelection EnsureStartupEventTableSegment<TDbModel>(
            SQLiteDbManager sqliteDbManager,
            string configuredBaseTableName)
            where TDbModel : DbModel
        {
            var tableSelection = ResolveStartupEventTableSegment(sqliteDbManager, configuredBaseTableName);

            m_logger.WriteDebug(
                $"Event table startup selected segment {tableSelection.SegmentNumber} " +
                $"for base table '{configuredBaseTableName}' in db '{System.IO.Path.GetFileName(sqliteDbManager.DB?.FileName)}' " +
                $"with reason '{tableSelection.SelectionReason}', rowCount={tableSelection.RowCount}, rowLimit={MaxRowsPerEventTableSegment}.");

            if (sqliteDbManager.CreateTable<TDbModel>(tableSelection.TableName) < 0)
            {
                throw new DataException($"Failed to create event table '{tableSelection.TableName}'");
            }

            ValidateForwardOnlyEventWriteTableIfNeeded<TDbModel>(sqliteDbManager, tableSelection.TableName);
            return tableSelection;
        }

        /// <summary>
        /// Always targets segment N+1 with a starting count of 0. It does not check whether that
        /// table already holds rows; InsertSegmentedEvents recounts after every advance, so an
        /// already full N+1 triggers a further advance.
        /// </summary>
        private static EventTableSegmentSelection AdvanceEventTableSegment<TDbModel>(
            SQLiteDbManager sqliteDbManager,
            string configuredBaseTableName,
            EventDatabaseSegmentSelection databaseSelection,
            EventTableSegmentSelection currentSelection,
            long closedSegmentRowCount)
            where TDbModel : DbModel
        {
            var nextSelection = new EventTableSegmentSelection(
                currentSelection.SegmentNumber + 1,
                GetEventTableSegmentName(configuredBaseTableName, currentSelection.SegmentNumber + 1),
                0,
                "advance-to-next-segment");

            if (sqliteDbManager.CreateTable<TDbModel>(nextSelection.TableName) < 0)
            {
                throw new DataException($"Failed to create event table '{nextSelection.TableName}'");
            }

            ValidateForwardOnlyEventWriteTableIfNeeded<TDbModel>(sqliteDbManager, nextSelection.TableName);

            m_logger.WriteDebug(
                "Event table segment rotation. " +
                $"activeEventDb={System.IO.Path.GetFileName(databaseSelection.DatabasePath)}, " +
                $"closedSegment={currentSelection.TableName}, " +
                $"openedSegment={nextSelection.TableName}, " +
                $"decision={nextSelection.SelectionReason}, " +
                "reason=table-row-limit-reached, " +
                $"closedSegmentRowCount={closedSegmentRowCount}, " +
                $"rowLimit={MaxRowsPerEventTableSegment}.");

            return nextSelection;
        }

        /// <summary>
        /// Logs only. The row counts are passed in by the caller rather than queried here.
        /// </summary>
        private static void LogActiveEventWriteState(
            EventDatabaseSegmentSelection databaseSelection,
            EventTableSegmentSelection tableSelection,
            long databaseRowCount,
            long tableRowCount)
        {
            m_logger.WriteDebug(
                "Event write active state. " +
                $"activeBucketPath={System.IO.Path.GetDirectoryName(databaseSelection.DatabasePath)}, " +
                $"activeEventDb={System.IO.Path.GetFileName(databaseSelection.DatabasePath)}, " +
                $"fileDecision={databaseSelection.SelectionReason}, " +
                $"fileRowCount={databaseRowCount}, " +
                $"activeEventTable={tableSelection.TableName}, " +
                $"eventTableSegmentNumber={tableSelection.SegmentNumber}, " +
                $"tableDecision={tableSelection.SelectionReason}, " +
                $"tableRowCount={tableRowCount}, " +
                $"tableRowLimit={MaxRowsPerEventTableSegment}.");
        }

        /// <summary>
        /// Logs only when one batch moved a table from below the cap to above it. For example, with
        /// a cap of 1000, going from 990 rows plus 20 to 1010 rows is logged. Starting at 1000, or
        /// ending at exactly 1000, is not.
        /// </summary>
        private static void LogEventForwardTailOvershoot(
            EventDatabaseSegmentSelection databaseSelection,
            EventTableSegmentSelection tableSelection,
            long previousRowCount,
            int insertedRowCount,
            long resultingRowCount)
        {
            if (previousRowCount >= MaxRowsPerEventTableSegment || resultingRowCount <= MaxRowsPerEventTableSegment)
            {
                return;
            }

            m_logger.WriteDebug(
                "Event table forward-tail overshoot at batch boundary. " +
                $"activeBucketPath={System.IO.Path.GetDirectoryName(databaseSelection.DatabasePath)}, " +
                $"activeEventDb={System.IO.Path.GetFileName(databaseSelection.DatabasePath)}, " +
                $"activeEventTable={tableSelection.TableName}, " +
                $"decision={tableSelection.SelectionReason}, " +
                $"previousRowCount={previousRowCount}, " +
                $"insertedRowCount={insertedRowCount}, " +
                $"resultingRowCount={resultingRowCount}, " +
                $"rowLimit={MaxRowsPerEventTableSegment}.");
        }

        /// <summary>
        /// Reads Writes[0], so the group must hold at least one write. A null group throws
        /// ArgumentNullException.
        /// </summary>
        private static void LogActiveVectorWriteState(string hourBucket, VectorWriteRoutingGroup routingGroup)
        {
            if (routingGroup == null) throw new ArgumentNullException(nameof(routingGroup));

            var selection = routingGroup.Selection.VectorDbSegment;
            m_logger.WriteDebug(
                "Vector write active state. " +
                $"activeBucketPath={System.IO.Path.GetDirectoryName(selection.DatabasePath)}, " +
                $"activeHourBucket={hourBucket}, " +
                $"activeVectorDb={System.IO.Path.GetFileName(selection.DatabasePath)}, " +
                $"vectorDbSegmentNumber={selection.SegmentNumber}, " +
                $"targetVectorTable={routingGroup.Writes[0].TableName}, " +
                $"decision={selection.SelectionReason}, " +
                $"routingSource={routingGroup.Selection.Source}, " +
                $"batchRowCount={routingGroup.Writes.Count}.");
        }

        /// <summary>
        /// Logs only for a forward route whose segment reason is "advance-to-next-segment" and that
        /// carries a matched earlier routing record. The closed segment's file name is rebuilt from
        /// that record's segment number through ResolveVectorDbPath.
        /// </summary>
        private static void LogVectorForwardGrowthSelection(string hourBucket, string configuredVectorDbPath, VectorWriteRoutingGroup routingGroup)
        {
            if (routingGroup == null || routingGroup.Selection.IsHistoricalRoute ||
                !string.Equals(routingGroup.Selection.VectorDbSegment.SelectionReason, "advance-to-next-segment", StringComparison.Ordinal) ||
                routingGroup.Selection.MatchedRoutingRecord == null)
            {
                return;
            }

            var previousRecord = routingGroup.Selection.MatchedRoutingRecord;
            m_logger.WriteDebug(
                "Vector routing advanced forward tail. " +
                $"activeBucketPath={System.IO.Path.GetDirectoryName(routingGroup.Selection.VectorDbSegment.DatabasePath)}, " +
                $"activeHourBucket={hourBucket}, " +
                $"closedSegment={System.IO.Path.GetFileName(ResolveVectorDbPath(configuredVectorDbPath, previousRecord.VectorDbSegmentNumber))}, " +
                $"openedSegment={System.IO.Path.GetFileName(routingGroup.Selection.VectorDbSegment.DatabasePath)}, " +
                $"targetVectorTable={routingGroup.Writes[0].TableName}, " +
                $"decision={routingGroup.Selection.VectorDbSegment.SelectionReason}, " +
                $"previousRangeStart={previousRecord.RangeStartTime:O}, " +
                $"previousRangeEnd={previousRecord.RangeEndTime:O}.");
        }

        /// <summary>
        /// Logs only historical routes that matched a routing record. The target table named in the
        /// log comes from that record, not from the write list.
        /// </summary>
        private static void LogHistoricalVectorRoutingSelection(string hourBucket, VectorWriteRoutingGroup routingGroup)
        {
            if (routingGroup == null || !routingGroup.Selection.IsHistoricalRoute)
            {
                return;
            }

            var matchedRecord = routingGroup.Selection.MatchedRoutingRecord;
            if (matchedRecord == null)
            {
                return;
            }

            m_logger.WriteDebug(
                "Vector routing selected historical table. " +
                $"activeBucketPath={System.IO.Path.GetDirectoryName(routingGroup.Selection.VectorDbSegment.DatabasePath)}, " +
                $"activeHourBucket={hourBucket}, " +
                $"activeVectorDb={System.IO.Path.GetFileName(routingGroup.Selection.VectorDbSegment.DatabasePath)}, " +
                $"targetVectorTable={matchedRecord.VectorTableName}, " +
                $"decision={routingGroup.Selection.VectorDbSegment.SelectionReason}, " +
                $"matchedRangeStart={matchedRecord.RangeStartTime:O}, " +
                $"matchedRangeEnd={matchedRecord.RangeEndTime:O}, " +
                $"batchRowCount={routingGroup.Writes.Count}.");
        }

        /// <summary>
        /// Only ConsolidatedEventWriteModel tables are checked. Every other model type passes
        /// without any schema check.
        /// </summary>
        private static void ValidateForwardOnlyEventWriteTableIfNeeded<TDbModel>(SQLiteDbManager sqliteDbManager, string tableName)
            where TDbModel : DbModel
        {
            if (typeof(TDbModel) == typeof(ConsolidatedEventWriteModel))
            {
                ValidateForwardOnlyTableSchema<ConsolidatedEventWriteModel>(
                    sqliteDbManager,
                    tableName,
                    "event",
                    RemovedForwardOnlyEventColumns);
            }
        }

        /// <summary>
        /// Vector models skip the EventDateTime check in ValidateForwardOnlyTableSchema but still
        /// reject the removed vector columns.
        /// </summary>
        private static void ValidateForwardOnlyPersonVectorWriteTable(SQLiteDbManager sqliteDbManager, string tableName)
        {
            ValidateForwardOnlyTableSchema<PersonVectorModel>(
                sqliteDbManager,
                tableName,
                "person vector",
                RemovedForwardOnlyVectorColumns);
        }

        private static void ValidateForwardOnlyFaceVectorWriteTable(SQLiteDbManager sqliteDbManager, string tableName)
        {
            ValidateForwardOnlyTableSchema<FaceVectorModel>(
                sqliteDbManager,
                tableName,
                "face vector",
                RemovedForwardOnlyVectorColumns);
        }

        private static void ValidateForwardOnlyTableSchema<TDbModel>(
            SQLiteDbManager sqliteDbManager,
            string tableName,
            string schemaLabel,
            IEnumerable<string> disallowedColumns)
        {
            if (sqliteDbManager?.DB == null)
            {
                throw new InvalidOperationException($"Forward-only {schemaLabel} write schema validation requires an open SQLite connection.");
            }

            var currentColumnTypes = ReadTableColumnTypes(sqliteDbManager.DB, tableName);
            if (currentColumnTypes.Count == 0)
            {
                throw new InvalidOperationException($"Forward-only {schemaLabel} write schema validation could not find table '{tableName}' in '{sqliteDbManager.DB.FileName}'.");
            }

            foreach (var requiredColumn in ReflectionHelper.GetPublicProperties<TDbModel>().Select(property => property.Name))
            {
                if (!currentColumnTypes.ContainsKey(requiredColumn))
                {
                    throw new InvalidOperationException(
                        $"Forward-only {schemaLabel} write schema mismatch in table '{tableName}' at '{sqliteDbManager.DB.FileName}'. Missing required column '{requiredColumn}'.");
                }
            }

            // The declared type is normalized before comparing, so " integer " passes while
            // "BIGINT" or a missing type fails.
            if (typeof(TDbModel) != typeof(PersonVectorModel) &&
                typeof(TDbModel) != typeof(FaceVectorModel) &&
                (!currentColumnTypes.TryGetValue("EventDateTime", out var currentEventDateTimeType) ||
                 !string.Equals(NormalizeSqliteType(currentEventDateTimeType), "INTEGER", StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    $"Forward-only {schemaLabel} write schema mismatch in table '{tableName}' at '{sqliteDbManager.DB.FileName}'. Expected EventDateTime INTEGER.");
            }

            // A null list of disallowed columns counts as empty.
            foreach (var disallowedColumn in disallowedColumns ?? Enumerable.Empty<string>())
            {
                if (currentColumnTypes.ContainsKey(disallowedColumn))
                {
                    throw new InvalidOperationException(
                        $"Forward-only {schemaLabel} write schema mismatch in table '{tableName}' at '{sqliteDbManager.DB.FileName}'. Legacy column '{disallowedColumn}' is not supported.");
                }
            }
        }

        private static Dictionary<string, string> ReadTableColumnTypes(SQLiteConnection connection, string tableName)
        {
            var columnTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (var command = new SQLiteCommand($"PRAGMA table_info([{EscapeSqliteIdentifier(tableName)}]);", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var columnName = Convert.ToString(reader["name"], System.Globalization.CultureInfo.InvariantCulture);
                    if (string.IsNullOrWhiteSpace(columnName))
                    {
                        continue;
                    }

                    // A null declared type is stored as an empty string so that later
                    // normalization never sees null.
                    columnTypes[columnName] = Convert.ToString(reader["type"], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }

            return columnTypes;
        }

        /// <summary>
        /// Matches any sqlite_master entry with that name, including indexes and views, not only
        /// tables. The name is bound as a parameter, and the comparison uses SQLite's default
        /// case-sensitive text matching.
        /// </summary>
        private static bool TableExists(SQLiteConnection connection, string tableName)
        {
            using (var command = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE name = @tableName;", connection))
            {
                command.Parameters.AddWithValue("@tableName", tableName);
                return Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Example: " integer " becomes "INTEGER". Null or whitespace gives an empty string.
        /// </summary>
        private static string NormalizeSqliteType(string sqliteType)
        {
            return string.IsNullOrWhiteSpace(sqliteType)
                ? string.Empty
                : sqliteType.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Checks a vector table in a file that may not be the connection currently used for
        /// writes, through a short-lived manager of its own. A missing file or a missing table
        /// returns without error. The manager is closed in finally even when validation throws.
        /// </summary>
        private static void ValidateExistingForwardOnlyVectorWriteTable<TDbModel>(
            string databasePath,
            string tableName,
            string schemaLabel,
            IEnumerable<string> disallowedColumns)
        {
            if (!System.IO.File.Exists(databasePath))
            {
                return;
            }

            var sqliteDbManager = new SQLiteDbManager();
            try
            {
                var result = sqliteDbManager.Open(databasePath, true, out var isNewDb, true);
                if (result < 0)
                {
                    throw new InvalidOperationException($"Failed to open vector database for forward-only {schemaLabel} schema validation: {databasePath}");
                }

                if (!TableExists(sqliteDbManager.DB, tableName))
                {
                    return;
                }

                ValidateForwardOnlyTableSchema<TDbModel>(sqliteDbManager, tableName, schemaLabel, disallowedColumns);
            }
            finally
            {
                sqliteDbManager.Close();
            }
        }

        /// <summary>
        /// Models are materialized once; an empty or null input returns 0 without touching the
        /// database. Each loop pass recounts the current table, advances when it is full, and
        /// otherwise inserts as many models as still fit. The return value is the last Insert
        /// call's result, not a total. Rows from chunks that succeeded stay written if a later
        /// chunk throws. databaseSelection is only read here, for logging and for rotation
        /// messages.
        /// </summary>
        private int InsertSegmentedEvents<TDbModel>(
            SQLiteDbManager sqliteDbManager,
            string configuredEventDbPath,
            string configuredBaseTableName,
            IEnumerable<TDbModel> models,
            bool setSyncNormal,
            bool initializeDatabaseVersion,
            ref EventDatabaseSegmentSelection databaseSelection,
            ref bool currentDatabaseIsNew)
            where TDbModel : DbModel
        {
            var modelList = models?.ToList() ?? new List<TDbModel>();
            if (modelList.Count == 0)
            {
                return 0;
            }

            var result = 0;
            var tableSelection = EnsureStartupEventTableSegment<TDbModel>(sqliteDbManager, configuredBaseTableName);
            var modelIndex = 0;
            while (modelIndex < modelList.Count)
            {
                // Recounting on every pass, including right after an advance, makes rows that are
                // already stored count against the cap.
                var currentRowCount = CountEventRows(sqliteDbManager, tableSelection.TableName);
                var remainingCapacity = GetRemainingEventTableCapacity(currentRowCount);

                if (remainingCapacity <= 0)
                {
                    tableSelection = AdvanceEventTableSegment<TDbModel>(
                        sqliteDbManager,
                        configuredBaseTableName,
                        databaseSelection,
                        tableSelection,
                        currentRowCount);
                    continue;
                }

                // Example: with a cap of 1000, 950 rows present and 120 models, the first chunk is
                // 50. The table then reaches 1000 and models remain, so the loop advances and the
                // next chunk holds the other 70. The cast cannot overflow, because the minimum
                // never exceeds the int-sized model count.
                var chunkCount = (int)Math.Min(remainingCapacity, modelList.Count - modelIndex);

                if (chunkCount <= 0)
                {
                    continue;
                }

                var chunk = modelList.GetRange(modelIndex, chunkCount);
                // A single-row chunk goes through the single-model Insert overload; larger chunks
                // use the list overload.
                if (chunk.Count == 1)
                {
                    result = sqliteDbManager.GetTable<TDbModel>(tableSelection.TableName).Insert(chunk[0]);
                }
                else
                {
                    result = sqliteDbManager.GetTable<TDbModel>(tableSelection.TableName).Insert(chunk);
                }

                if (result < 0)
                {
                    throw new DataException($"Failed to insert event rows into '{tableSelection.TableName}'");
                }

                var previousRowCount = currentRowCount;
                currentRowCount += chunkCount;
                modelIndex += chunkCount;
                LogEventForwardTailOvershoot(databaseSelection, tableSelection, previousRowCount, chunkCount, currentRowCount);

                // A new selection is built that carries the updated row count, which the final
                // state log reports.
                tableSelection = new EventTableSegmentSelection(
                    tableSelection.SegmentNumber,
                    tableSelection.TableName,
                    currentRowCount,
                    tableSelection.SelectionReason);

                // Advances early only when the table reached the cap and models remain. When the
                // last chunk fills a table exactly, no empty next table is created by this call.
                if (modelIndex >= modelList.Count || currentRowCount < MaxRowsPerEventTableSegment)
                {
                    continue;
                }

                tableSelection = AdvanceEventTableSegment<TDbModel>(
                    sqliteDbManager,
                    configuredBaseTableName,
                    databaseSelection,
                    tableSelection,
                    currentRowCount);
            }

            LogActiveEventWriteState(
                databaseSelection,
                tableSelection,
                databaseSelection.RowCount,
                tableSelection.RowCount);

            return result;
        }

        /// <summary>
        /// Searches the given tables in order and returns the first row whose Guid matches.
        /// Guid.Empty returns null without querying. The Guid is bound in its default text form, so
        /// stored values must use that same format to match.
        /// </summary>
        private static (byte[] Vector, int Gender)? FindVectorWithGender(
            SQLiteDbManager sqliteDbManager,
            IEnumerable<string> tableNames,
            Guid guid)
        {
            if (guid == Guid.Empty)
            {
                return null;
            }

            foreach (var tableName in tableNames)
            {
                using (var featureCommand = new SQLiteCommand($"SELECT ReIDFeatures, Gender FROM [{EscapeSqliteIdentifier(tableName)}] WHERE Guid = @Guid LIMIT 1", sqliteDbManager.DB))
                {
                    featureCommand.Parameters.AddWithValue("@Guid", guid.ToString());
                    using (var featureReader = featureCommand.ExecuteReader())
                    {
                        if (featureReader.Read())
                        {
                            // A NULL feature column gives a null array and a NULL gender gives 0;
                            // a non-NULL feature value is cast directly to a byte array.
                            var features = featureReader["ReIDFeatures"] != DBNull.Value ? (byte[])featureReader["ReIDFeatures"] : null;
                            var gender = featureReader["Gender"] != DBNull.Value ? Convert.ToInt32(featureReader["Gender"]) : 0;
                            return (features, gender);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Buffer.BlockCopy copies raw bytes, so each group of 4 bytes is read as one float in the
        /// machine's byte order. For example, 8 bytes give 2 floats, while 6 bytes give null.
        /// </summary>
        private static float[] ConvertByteArrayToFloatArray(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0 || byteArray.Length % 4 != 0)
            {
                return null; // 입력 유효성 검사
            }

            float[] floatArray = new float[byteArray.Length / 4];
            Buffer.BlockCopy(byteArray, 0, floatArray, 0, byteArray.Length);
            return floatArray;
        }
    }
}
