/*
 * Checks a vector-table routing sidecar against the vector database files on disk and adds missing
 * schema columns, alongside small private exception, state and enum types. ValidateExistingState
 * loads every routing row and rejects incomplete or malformed ones. It then deletes rows whose
 * vector database file is gone in one transaction and checks that the remaining timed rows sharing
 * an hour bucket and table name do not overlap. EnsureColumnExists relies on TableHasColumn so
 * that a column is added only when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using ObmeLia.Persistence.Contracts;
using PriviTec.Log;

namespace ObmeLia.Persistence.Modules;

public partial class DbManager : IDbManager, IDisposable
{
    private static partial class VectorTableRoutingSidecar
    {
        /// <summary>
        /// Throws InvalidOperationException on any inconsistency instead of repairing it; the only
        /// repair it makes is removing routing rows whose vector database file no longer exists.
        /// </summary>
        private static void ValidateExistingState(
            SQLiteConnection connection,
            string configuredVectorDbPath,
            string configuredVectorDbFileName,
            string sidecarPath)
        {
            var records = LoadAllRecords(connection);
            // An empty sidecar is accepted only when no existing vector database segment is found;
            // segments without routing rows would otherwise lose their routing.
            if (records.Count == 0)
            {
                if (DiscoverExistingVectorDatabaseSegments(configuredVectorDbPath).Any())
                {
                    throw new InvalidOperationException(
                        $"Vector table routing sidecar had no routing rows for existing day data. sidecarPath={sidecarPath}");
                }

                return;
            }

            var staleRecords = new List<VectorTableRoutingMetadata>();
            foreach (var record in records)
            {
                // Every throw in this loop happens before the delete below, so a malformed row
                // anywhere leaves the sidecar unchanged, even if stale rows were already
                // collected.
                if (string.IsNullOrWhiteSpace(record.HourBucket) || string.IsNullOrWhiteSpace(record.VectorTableName))
                {
                    throw new InvalidOperationException(
                        $"Vector table routing sidecar contained incomplete routing metadata. sidecarPath={sidecarPath}");
                }

                var resolvedVectorDbPath = ResolveVectorDbPathForRecord(
                    configuredVectorDbPath,
                    record.HourBucket,
                    record.VectorDbSegmentNumber);
                // A stale row skips the range checks, so a missing-file row with partial or
                // inverted ranges is dropped rather than rejected.
                if (!File.Exists(resolvedVectorDbPath))
                {
                    staleRecords.Add(record);
                    continue;
                }

                if (record.RangeStartTime.HasValue != record.RangeEndTime.HasValue)
                {
                    throw new InvalidOperationException(
                        $"Vector table routing sidecar contained partial range metadata. sidecarPath={sidecarPath}, vectorTableName={record.VectorTableName}");
                }

                // Equal start and end times pass; only a start strictly after the end is treated
                // as inverted.
                if (record.RangeStartTime.HasValue &&
                    record.RangeEndTime.HasValue &&
                    record.RangeStartTime.Value > record.RangeEndTime.Value)
                {
                    throw new InvalidOperationException(
                        $"Vector table routing sidecar contained inverted range metadata. sidecarPath={sidecarPath}, vectorTableName={record.VectorTableName}");
                }
            }

            if (staleRecords.Count == 0)
            {
                return;
            }

            // One command and one set of parameters are reused for every stale row; all the
            // deletes commit together, and disposing the transaction without the commit rolls them
            // back if a delete throws.
            using (var transaction = connection.BeginTransaction())
            using (var deleteCommand = new SQLiteCommand(
                @"DELETE FROM VectorTableRouting
WHERE HourBucket = @HourBucket
  AND VectorDbSegmentNumber = @VectorDbSegmentNumber
  AND VectorTableName = @VectorTableName;",
                connection,
                transaction))
            {
                var hourBucketParameter = deleteCommand.Parameters.Add("@HourBucket", DbType.String);
                var vectorDbSegmentNumberParameter = deleteCommand.Parameters.Add("@VectorDbSegmentNumber", DbType.Int32);
                var vectorTableNameParameter = deleteCommand.Parameters.Add("@VectorTableName", DbType.String);

                foreach (var staleRecord in staleRecords)
                {
                    hourBucketParameter.Value = staleRecord.HourBucket;
                    vectorDbSegmentNumberParameter.Value = staleRecord.VectorDbSegmentNumber;
                    vectorTableNameParameter.Value = staleRecord.VectorTableName;
                    deleteCommand.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            m_logger.WriteDebug(
                $"Vector table routing sidecar dropped {staleRecords.Count} stale routing rows with missing vector database files. sidecarPath={sidecarPath}");

            // Rows are grouped by hour bucket and table name joined with a pipe, so the rows for
            // hour bucket H1 and table T in different segments share the key "H1|T" and must not
            // claim overlapping time ranges.
            var groupedRecords = records.Where(record => !staleRecords.Contains(record)).GroupBy(
                record => $"{record.HourBucket}|{record.VectorTableName}",
                StringComparer.Ordinal);
            foreach (var recordGroup in groupedRecords)
            {
                VectorTableRoutingMetadata previousOwner = null;
                // Rows without a complete range are left out of the overlap check, and sorting by
                // start time lets each owner be compared with the one just before it.
                foreach (var currentOwner in recordGroup
                    .Where(record => record.RangeStartTime.HasValue && record.RangeEndTime.HasValue)
                    .OrderBy(record => record.RangeStartTime.Value))
                {
                    // The comparison is strict: a previous range ending at 10 with the next
                    // starting at 10 is allowed, while the next starting at 8 throws.
                    if (previousOwner != null &&
                        previousOwner.RangeEndTime.Value > currentOwner.RangeStartTime.Value)
                    {
                        throw new InvalidOperationException(
                            $"Vector table routing sidecar contained overlapping ownership ranges. sidecarPath={sidecarPath}, routingKey={recordGroup.Key}");
                    }

                    previousOwner = currentOwner;
                }
            }
        }

        private static void EnsureColumnExists(
            SQLiteConnection connection,
            string tableName,
            string columnName,
            string columnDefinition)
        {
            if (TableHasColumn(connection, tableName, columnName))
            {
                return;
            }

            // Table and column names are escaped and bracketed, while columnDefinition is inserted
            // as given.
            using var alterCommand = new SQLiteCommand(
                $"ALTER TABLE [{EscapeSqliteIdentifier(tableName)}] ADD COLUMN [{EscapeSqliteIdentifier(columnName)}] {columnDefinition};",
                connection);
            alterCommand.ExecuteNonQuery();
        }

        private static bool TableHasColumn(
            SQLiteConnection connection,
            string tableName,
            string columnName)
        {
            using var selectCommand = new SQLiteCommand(
                $"PRAGMA table_info([{EscapeSqliteIdentifier(tableName)}]);",
                connection);
            using var reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                var currentColumnName = Convert.ToString(reader["name"], CultureInfo.InvariantCulture);
                // Matched case-insensitively, the way SQLite treats column names, so "Name" and
                // "name" count as the same column.
                if (string.Equals(currentColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    private sealed class ReportFederationSessionRequestException : Exception
    {
        public ReportFederationSessionRequestException(string message) : base(message)
        {
        }
    }

    private sealed class ReportFederationSessionConnectionException : Exception
    {
        public ReportFederationSessionConnectionException(string message) : base(message)
        {
        }
    }

    private sealed class SearchSessionRequestException : Exception
    {
        public SearchSessionRequestException(string message) : base(message)
        {
        }
    }

    private sealed class SearchSessionConnectionException : Exception
    {
        public SearchSessionConnectionException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Per-camera progress values, all settable, with no logic of their own.
    /// </summary>
    private class CameraState
    {
        public DateTime CurrentDateTime { get; set; }
        public long LastProcessedId { get; set; }
        public bool IsCompleted { get; set; }
        public int ProcessedRecords { get; set; }
        public DateTime LastProcessedTime { get; set; }
    }

    /// <summary>
    /// Member values are set explicitly, so each kind keeps its number if members are reordered.
    /// </summary>
    private enum VectorWriteKind
    {
        Person = 0,
        Face = 1,
    }
}
