/*
 * Embeds search page status flags into a DataTable as one compact JSON envelope held in an extra
 * string column, and later validates, extracts and strips it. Attach and ParseAndRemove form a
 * matched pair: Attach runs once on a table that lacks the column, and ParseAndRemove returns the
 * table to its prior shape by dropping that column and any synthetic row Attach added. The
 * envelope is accepted only after its version, kind and every status field pass strict type
 * checks, and any mismatch surfaces as InvalidDataException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;

namespace AICameraCommon.Search
{
    /// <summary>
    /// Owns the serialization contract for a search result page.
    /// The protocol JSON is embedded in a dedicated column of the result table.
    /// </summary>
    public static class SearchPageProtocol
    {
        /// <summary>
        /// ParseAndRemove finds the envelope by this exact name, so writer and reader must use the
        /// same value.
        /// </summary>
        public const string ColumnName = "_ElmebexProtocol";

        /// <summary>
        /// Written into every envelope, and when parsing it must appear as an integer equal to this
        /// value.
        /// </summary>
        private const int ProtocolVersion = 1;
        private const string MessageKind = "search-page";

        public static void Attach(DataTable table, SearchPageMetadata metadata)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            // Refusing a second Attach keeps the table at one envelope, and ParseAndRemove rejects
            // any table that holds more than one.
            if (table.Columns.Contains(ColumnName))
            {
                throw new InvalidOperationException("The Search protocol column already exists.");
            }

            // A header-only page has no row to carry the envelope, so add
            // one synthetic, column-default control row only in that case.
            bool addedControlRow = table.Rows.Count == 0;
            if (addedControlRow)
            {
                table.Rows.Add(table.NewRow());
            }

            DataColumn protocolColumn = table.Columns.Add(ColumnName, typeof(string));
            protocolColumn.DefaultValue = string.Empty;
            // Rows that existed before the column was added get the empty string explicitly so
            // that every row holds a string, and the reader treats an empty value as carrying no
            // envelope.
            foreach (DataRow row in table.Rows)
            {
                row[protocolColumn] = string.Empty;
            }

            // controlRow records whether row 0 is synthetic so the reader knows to delete it. For
            // example, for an empty table with columns A and B, Attach adds one row and sets
            // controlRow to true, and ParseAndRemove later removes that row, leaving zero rows
            // again.
            JObject envelope = new JObject()
            {
                ["version"] = ProtocolVersion,
                ["kind"] = MessageKind,
                ["controlRow"] = addedControlRow,
                ["cameraComplete"] = metadata.IsCameraComplete,
                ["sessionComplete"] = metadata.IsSessionComplete,
                ["cameraFailure"] = metadata.IsCameraFailure,
                ["sessionFailure"] = metadata.IsSessionFailure
            };

            // A null reason is left out of the envelope instead of being written as JSON null.
            if (metadata.CompletionReason != null)
            {
                envelope["completionReason"] = metadata.CompletionReason;
            }

            // The envelope always goes into the first row, which is either an existing result row
            // or the control row.
            table.Rows[0][protocolColumn] = envelope.ToString(
                Formatting.None);
        }

        /// <summary>
        /// Accepts the envelope from any row, as long as exactly one row holds a non-empty value.
        /// It checks the envelope field by field and then mutates the caller's table, removing the
        /// protocol column and, for a control-row envelope, the synthetic row as well.
        /// </summary>
        public static SearchPageMetadata ParseAndRemove(DataTable table)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            DataColumn protocolColumn = table.Columns[ColumnName];
            if (protocolColumn == null || protocolColumn.DataType != typeof(string))
            {
                throw new InvalidDataException(
                    "Search response is missing the protocol column.");
            }

            string protocolValue = null;
            DataRow protocolRow = null;
            int populatedRowCount = 0;
            foreach (DataRow row in table.Rows)
            {
                // DBNull and the empty string both mean that this row carries no envelope.
                if (row.IsNull(protocolColumn))
                {
                    continue;
                }

                string value = row[protocolColumn] as string;
                if (value == null)
                {
                    throw new InvalidDataException(
                        "Search response contains a non-string protocol value.");
                }

                if (value.Length == 0)
                {
                    continue;
                }

                protocolValue = value;
                protocolRow = row;
                // The scan throws on the second populated row, so the count check below only has
                // to catch the case of zero envelopes.
                ++populatedRowCount;
                if (populatedRowCount > 1)
                {
                    throw new InvalidDataException(
                        "Search response contains duplicate protocol envelopes.");
                }
            }

            if (populatedRowCount != 1)
            {
                throw new InvalidDataException(
                    "Search response is missing its protocol envelope.");
            }

            JObject envelope;
            try
            {
                envelope = JObject.Parse(protocolValue);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException(
                    "Search response protocol envelope is malformed.", exception);
            }

            JToken version = envelope["version"];
            // The type check rejects a float such as 1.0 and a string such as "1", even though
            // their values match.
            if (version == null || version.Type != JTokenType.Integer ||
                !JToken.DeepEquals(
                    version, new JValue((long)ProtocolVersion)))
            {
                throw new InvalidDataException(
                    "Search response uses an unsupported protocol version.");
            }

            JToken kind = envelope["kind"];
            if (kind == null || kind.Type != JTokenType.String ||
                !string.Equals((string)kind, MessageKind, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Search response uses an unsupported protocol kind.");
            }

            // Each flag must be a real JSON boolean, so a missing field or a string such as "true"
            // fails.
            bool isControlRow = ReadRequiredBoolean(envelope, "controlRow");
            bool isCameraComplete = ReadRequiredBoolean(
                envelope, "cameraComplete");
            bool isSessionComplete = ReadRequiredBoolean(
                envelope, "sessionComplete");
            bool isCameraFailure = ReadRequiredBoolean(
                envelope, "cameraFailure");
            bool isSessionFailure = ReadRequiredBoolean(
                envelope, "sessionFailure");
            string completionReason = ReadOptionalString(
                envelope, "completionReason");

            // A control row must be the only row and hold nothing but default values, so real
            // result data is never silently discarded when the row is removed.
            if (isControlRow)
            {
                if (table.Rows.Count != 1 ||
                    (object)protocolRow != (object)table.Rows[0])
                {
                    throw new InvalidDataException(
                        "Search response control row is not the only result row.");
                }

                foreach (DataColumn column in table.Columns)
                {
                    // Auto-increment columns are skipped because NewRow fills them with generated
                    // values, not with the column default.
                    if ((object)column != (object)protocolColumn &&
                        !column.AutoIncrement &&
                        !protocolRow.IsNull(column) &&
                        !protocolRow[column].Equals(column.DefaultValue))
                    {
                        throw new InvalidDataException(
                            "Search response control row contains result data.");
                    }
                }

                table.Rows.Remove(protocolRow);
            }

            // The column is dropped on every successful path, which restores the table's original
            // schema.
            table.Columns.Remove(protocolColumn);
            return new SearchPageMetadata(
                isCameraComplete, isSessionComplete,
                isCameraFailure, isSessionFailure, completionReason);
        }

        private static bool ReadRequiredBoolean(
            JObject envelope, string propertyName)
        {
            JToken token = envelope[propertyName];
            if (token == null || token.Type != JTokenType.Boolean)
            {
                throw new InvalidDataException(
                    "Search response protocol status is incomplete.");
            }

            return (bool)token;
        }

        private static string ReadOptionalString(
            JObject envelope, string propertyName)
        {
            JToken token = envelope[propertyName];
            // A missing field and an explicit null both yield null, which matches how Attach omits
            // a null reason.
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type != JTokenType.String)
            {
                throw new InvalidDataException(
                    "Search response protocol reason is invalid.");
            }

            return (string)token;
        }
    }
}
