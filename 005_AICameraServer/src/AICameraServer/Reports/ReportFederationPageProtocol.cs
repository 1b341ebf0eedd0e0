/*
 * Carries page-level federation metadata inside a report DataTable by adding one string column
 * whose single non-empty cell holds a compact JSON envelope. Attach writes the envelope into the
 * first row, inserting an otherwise empty control row when the page has no rows. ParseAndRemove
 * finds and validates that one envelope, removes the control row if there is one, drops the column
 * and returns the metadata. Both ends depend on the same column name, version and kind, and the
 * reader rejects anything it cannot match exactly by throwing InvalidDataException.
 */
using System;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AICameraServer.Reports
{
    /// <summary>
    /// Plain value holder with no validation of its own; the rule that a camera failure must also
    /// be a failure is checked only in ParseAndRemove.
    /// </summary>
    internal sealed class ReportFederationPageMetadata
    {
        public ReportFederationPageMetadata(Guid sessionId, Guid federateRoot, string hourBucket, bool hasMoreRows,
            Guid currentCameraGuid, bool isFailure, bool isCameraFailure, string completionReason, string failureMessage)
        {
            SessionId = sessionId;
            FederateRoot = federateRoot;
            HourBucket = hourBucket;
            HasMoreRows = hasMoreRows;
            CurrentCameraGuid = currentCameraGuid;
            IsFailure = isFailure;
            IsCameraFailure = isCameraFailure;
            CompletionReason = completionReason;
            FailureMessage = failureMessage;
        }

        public Guid SessionId { get; }
        public Guid FederateRoot { get; }
        public string HourBucket { get; }
        public bool HasMoreRows { get; }
        public Guid CurrentCameraGuid { get; }
        public bool IsFailure { get; }
        public bool IsCameraFailure { get; }
        public string CompletionReason { get; }
        public string FailureMessage { get; }
    }

    internal static class ReportFederationPageProtocol
    {
        internal const string ColumnName = "_ElmebexProtocol";
        private const int ProtocolVersion = 1;
        private const string MessageKind = "report-federation-page";

        public static void Attach(DataTable table, ReportFederationPageMetadata metadata)
        {
            if (table == null) throw new ArgumentNullException(nameof(table));
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            // A second attach is refused outright instead of letting Columns.Add fail.
            if (table.Columns.Contains(ColumnName)) throw new InvalidOperationException("The Federation protocol column already exists.");
            var isControlRow = table.Rows.Count == 0;
            // An empty page still needs a row to carry the envelope. The row is added before the
            // protocol column exists, so its report columns hold their column defaults (DBNull
            // unless a default is set), and the reader requires them to be null.
            if (isControlRow) table.Rows.Add(table.NewRow());
            var column = table.Columns.Add(ColumnName, typeof(string));
            column.DefaultValue = string.Empty;
            // Every row gets an empty string instead of DBNull, and DefaultValue covers rows added
            // later. The reader skips empty and null cells, so only row 0 carries the envelope.
            foreach (DataRow row in table.Rows) row[column] = string.Empty;

            var envelope = new JObject
            {
                ["version"] = ProtocolVersion,
                ["kind"] = MessageKind,
                ["controlRow"] = isControlRow,
                ["sessionId"] = metadata.SessionId.ToString("D"),
                ["federateRoot"] = metadata.FederateRoot.ToString("D"),
                ["hourBucket"] = metadata.HourBucket,
                ["hasMore"] = metadata.HasMoreRows,
                ["currentCamera"] = metadata.CurrentCameraGuid.ToString("D"),
                ["failure"] = metadata.IsFailure,
                ["cameraFailure"] = metadata.IsCameraFailure
            };
            // Optional strings are left out when null; the reader treats a missing key and a JSON
            // null the same way.
            if (metadata.CompletionReason != null) envelope["completionReason"] = metadata.CompletionReason;
            if (metadata.FailureMessage != null) envelope["failureMessage"] = metadata.FailureMessage;
            // Formatting.None keeps the envelope on one line with no whitespace.
            table.Rows[0][column] = envelope.ToString(Formatting.None);
        }

        public static ReportFederationPageMetadata ParseAndRemove(DataTable table)
        {
            if (table == null) throw new ArgumentNullException(nameof(table));
            if (!table.Columns.Contains(ColumnName) || table.Columns[ColumnName].DataType != typeof(string))
            {
                throw new InvalidDataException("Federation response is missing the protocol column.");
            }

            string protocolJson = null;
            DataRow protocolRow = null;
            var envelopeCount = 0;
            // Exactly one cell may be a non-empty string; null and empty cells are padding.
            // Example: cells [envelope, "", DBNull] give a count of 1. A second envelope throws as
            // soon as it is seen, and no envelope throws after the loop.
            foreach (DataRow row in table.Rows)
            {
                if (row.IsNull(ColumnName)) continue;
                if (!(row[ColumnName] is string value))
                {
                    throw new InvalidDataException("Federation response contains a non-string protocol value.");
                }
                if (value.Length == 0) continue;
                protocolJson = value;
                protocolRow = row;
                envelopeCount++;
                if (envelopeCount > 1) throw new InvalidDataException("Federation response contains duplicate protocol envelopes.");
            }
            if (envelopeCount != 1) throw new InvalidDataException("Federation response is missing its protocol envelope.");

            JObject envelope;
            try
            {
                envelope = JObject.Parse(protocolJson);
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Federation response protocol envelope is malformed.", ex);
            }

            var version = envelope["version"];
            // The token type is checked first, so only a JSON integer equal to 1 passes; a value
            // written as 1.0 or "1" is rejected.
            if (!IsJsonInteger(version) || !JToken.DeepEquals(version, ProtocolVersion))
            {
                throw new InvalidDataException("Federation response uses an unsupported protocol version.");
            }
            var kind = envelope["kind"];
            if (!IsJsonString(kind) || !string.Equals((string)kind, MessageKind, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Federation response uses an unsupported protocol kind.");
            }

            // Each required field throws if it is missing or has the wrong JSON type; no field has
            // a default.
            var isControlRow = ReadRequiredBoolean(envelope, "controlRow");
            var sessionId = ReadRequiredGuid(envelope, "sessionId");
            var federateRoot = ReadRequiredGuid(envelope, "federateRoot");
            var hourBucket = ReadRequiredString(envelope, "hourBucket");
            var hasMore = ReadRequiredBoolean(envelope, "hasMore");
            var currentCamera = ReadRequiredGuid(envelope, "currentCamera");
            var isFailure = ReadRequiredBoolean(envelope, "failure");
            var isCameraFailure = ReadRequiredBoolean(envelope, "cameraFailure");
            var completionReason = ReadOptionalString(envelope, "completionReason");
            var failureMessage = ReadOptionalString(envelope, "failureMessage");
            // A camera failure must also be flagged as a failure, but a failure without a camera
            // failure is allowed.
            if (isCameraFailure && !isFailure)
            {
                throw new InvalidDataException("Federation camera failure status is inconsistent.");
            }

            if (isControlRow)
            {
                // A control row must be the only row and must be row 0, and every report column in
                // it must be null. This way a real data row can never be mistaken for padding and
                // dropped.
                if (table.Rows.Count != 1 || !ReferenceEquals(protocolRow, table.Rows[0]))
                {
                    throw new InvalidDataException("Federation response control row is not the only result row.");
                }
                foreach (DataColumn column in table.Columns)
                {
                    if (!ReferenceEquals(column, table.Columns[ColumnName]) && !protocolRow.IsNull(column))
                    {
                        throw new InvalidDataException("Federation response control row contains Report data.");
                    }
                }
                // Removing the control row leaves an empty table, matching the empty page that
                // Attach received.
                table.Rows.Remove(protocolRow);
            }
            else
            {
                // A data page must carry its envelope on a row with a non-null Id; the tables
                // built by ReportOutputBatchBuilder have an int Id column. In this case the
                // envelope row does not have to be row 0.
                var idColumn = table.Columns["Id"];
                if (table.Rows.Count == 0 || idColumn == null || protocolRow.IsNull(idColumn))
                {
                    throw new InvalidDataException("Federation result-page metadata is not attached to a real Report row.");
                }
            }
            // The column is removed only after every check has passed, so a rejected table keeps
            // its protocol column.
            table.Columns.Remove(ColumnName);
            return new ReportFederationPageMetadata(sessionId, federateRoot, hourBucket,
                hasMore, currentCamera, isFailure, isCameraFailure, completionReason, failureMessage);
        }

        private static bool ReadRequiredBoolean(JObject envelope, string propertyName)
        {
            var token = envelope[propertyName];
            if (!IsJsonBoolean(token))
            {
                throw new InvalidDataException("Federation response protocol status is incomplete.");
            }
            return (bool)token;
        }

        private static Guid ReadRequiredGuid(JObject envelope, string propertyName)
        {
            var token = envelope[propertyName];
            // Guid.TryParse accepts any standard Guid format, not only the "D" form that Attach
            // writes.
            if (!IsJsonString(token) || !Guid.TryParse((string)token, out var value))
            {
                throw new InvalidDataException("Federation response protocol correlation is invalid.");
            }
            return value;
        }

        private static string ReadRequiredString(JObject envelope, string propertyName)
        {
            var token = envelope[propertyName];
            // An empty hourBucket is rejected as well as a missing one.
            if (!IsJsonString(token) || string.IsNullOrEmpty((string)token))
            {
                throw new InvalidDataException("Federation response protocol scope is incomplete.");
            }
            return (string)token;
        }

        private static string ReadOptionalString(JObject envelope, string propertyName)
        {
            var token = envelope[propertyName];
            // A missing key and a JSON null both give null; any other non-string type throws.
            if (token == null || token.Type == JTokenType.Null) return null;
            if (!IsJsonString(token))
            {
                throw new InvalidDataException("Federation response protocol failure information is invalid.");
            }
            return (string)token;
        }

        private static bool IsJsonBoolean(JToken token)
        {
            return token != null && token.Type == JTokenType.Boolean;
        }

        private static bool IsJsonInteger(JToken token)
        {
            return token != null && token.Type == JTokenType.Integer;
        }

        private static bool IsJsonString(JToken token)
        {
            return token != null && token.Type == JTokenType.String;
        }
    }
}
