using System;
using System.Collections.Generic;
using System.Data;

namespace AICameraCommon.Search
{
    /// <remarks>
    /// A user search can ask one camera for several completed AI jobs that overlap
    /// the same time window. Removing by EventId per search avoids that duplicate
    /// without dropping an event that later repeats in a new search.
    ///
    /// The tracker is intentionally per search. A process-wide EventId list would
    /// grow over the plugin lifetime and suppress a genuine later occurrence of the
    /// same external event.
    /// </remarks>
    public sealed class SearchPageDeliveryTracker
    {
        /// <summary>
        /// Comparison ignores case, so IDs that differ only in letter case count as one event.
        /// </summary>
        private readonly HashSet<string> m_deliveredEventIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <remarks>
        /// Removes rows whose Guid was already delivered by this tracker and
        /// returns the number of rows left in the page.
        /// </remarks>
        public int RemoveAlreadyDeliveredRows(DataTable page)
        {
            // A null page gives 0. A page without a Guid column is returned untouched.
            if (page == null || !page.Columns.Contains("Guid"))
                return page?.Rows.Count ?? 0;

            var duplicates = new List<DataRow>();
            foreach (DataRow row in page.Rows)
            {
                // Rows with a null or blank Guid are never recorded and never removed.
                if (row.IsNull("Guid"))
                    continue;

                string eventId = Convert.ToString(row["Guid"]);
                if (string.IsNullOrWhiteSpace(eventId))
                    continue;

                // Add returns false for a known ID. The first occurrence is kept, and later ones
                // in this page or in later pages are dropped.
                if (!m_deliveredEventIds.Add(eventId))
                    duplicates.Add(row);
            }

            // Rows are removed after the loop because changing Rows while enumerating it throws.
            foreach (var duplicate in duplicates)
                page.Rows.Remove(duplicate);

            return page.Rows.Count;
        }
    }
}
