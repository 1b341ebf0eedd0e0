/*
 * Exercises the search paging protocol and the driver that walks a camera's events page by page.
 * Send stands in for the wire: it attaches metadata to a server table through SearchPageProtocol,
 * then parses and removes it, and wraps the result in a Page that the driver reads as ISearchPage
 * and ISearchPageCompletion. PaginateAsync calls a fetch delegate with a time bound, a row-id
 * bound and a row count, hands each page to a callback, and returns the number of rows fetched.
 * Further tests cover rejected envelopes and the tracker that drops events a search has already
 * delivered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AICameraCommon.Search;
using Xunit;

namespace AICameraServer.Tests
{
    public class SearchPagingTests
    {
        /// <summary>
        /// Base of every event time: Rows puts row id N at From plus N minutes, so ids and times
        /// sort together.
        /// </summary>
        private static readonly DateTime From = new DateTime(2026, 1, 1, 10, 0, 0);

        // A search page as the client reads it: the rows of the server's table and the metadata the protocol carried.
        internal sealed class Page : ISearchPage, ISearchPageCompletion
        {
            private readonly SearchPageMetadata m_metadata;

            public Page(DataTable table, SearchPageMetadata metadata, bool serverOwnsCursor)
            {
                Table = table;
                m_metadata = metadata;
                ServerOwnsCursor = serverOwnsCursor;
            }

            public DataTable Table { get; }
            public int Count => Table.Rows.Count;
            /// <summary>
            /// On an empty page, both cursor values fall back to 0 and default. Otherwise they come
            /// from the last, oldest row of a newest-first table.
            /// </summary>
            public int LastRowId => Count == 0 ? 0 : (int)Table.Rows[Count - 1]["Id"];
            public DateTime LastEventTime => Count == 0 ? default : (DateTime)Table.Rows[Count - 1]["EventTime"];
            public bool IsCameraComplete => m_metadata.IsCameraComplete;
            public bool IsSessionComplete => m_metadata.IsSessionComplete;
            public bool ServerOwnsCursor { get; }
        }

        // Rows of one camera, newest first (Id 5 at From + 5 min ... Id 1 at From + 1 min).
        private static DataTable Rows(params int[] ids)
        {
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Guid", typeof(string));
            table.Columns.Add("EventTime", typeof(DateTime));
            foreach (var id in ids)
                table.Rows.Add(id, $"E{id}", From.AddMinutes(id));
            return table;
        }

        // The server's side: a table of rows with its metadata attached, then the client's side: the metadata taken off again.
        private static Page Send(DataTable table, SearchPageMetadata metadata, bool serverOwnsCursor = true)
        {
            SearchPageProtocol.Attach(table, metadata);
            return new Page(table, SearchPageProtocol.ParseAndRemove(table), serverOwnsCursor);
        }

        /// <summary>
        /// Passes cameraComplete as both of the first two arguments, and gives the reason
        /// NoMoreRows only to a complete page. cameraFailure is passed on its own.
        /// </summary>
        private static SearchPageMetadata Status(bool cameraComplete = false, bool cameraFailure = false) =>
            new SearchPageMetadata(cameraComplete, cameraComplete, cameraFailure, false, cameraComplete ? "NoMoreRows" : null);

        private static List<string> Guids(DataTable table) => table.Rows.Cast<DataRow>().Select(r => (string)r["Guid"]).ToList();

        [Fact]
        public async Task ServerCursorPagesAreReadUntilTheCameraIsCompleteAndEachEventIsDeliveredOnce()
        {
            // two jobs overlap on E4; the last page has no rows and only reports completion
            var pages = new Queue<Func<Page>>(new Func<Page>[]
            {
                () => Send(Rows(5, 4), Status()),
                () => Send(Rows(4, 3), Status()),
                () => Send(Rows(2, 1), Status()),
                () => Send(Rows(), Status(cameraComplete: true)),
            });
            // One tracker spans the whole walk, so the E4 on the second page is dropped because
            // the first page already delivered it.
            var tracker = new SearchPageDeliveryTracker();
            var delivered = new List<string>();
            var requests = new List<int>();

            // Page size 2 and budget 100. With the server owning the cursor, the walk keeps
            // fetching until a page reports the camera complete, and the fourth, empty page is the
            // one that ends it.
            int total = await SearchPaginationDriver.PaginateAsync(From, From.AddHours(1), 2, 100,
                (from, to, toRowId, max) => { requests.Add(max); return Task.FromResult<ISearchPage>(pages.Dequeue()()); },
                page =>
                {
                    var table = ((Page)page).Table;
                    Assert.False(table.Columns.Contains(SearchPageProtocol.ColumnName));
                    tracker.RemoveAlreadyDeliveredRows(table);
                    delivered.AddRange(Guids(table));
                },
                CancellationToken.None);

            Assert.Equal(new[] { "E5", "E4", "E3", "E2", "E1" }, delivered);
            // The total counts fetched rows, 2+2+2+0 = 6, including the duplicate E4 that the
            // tracker removed.
            Assert.Equal(6, total);
            Assert.Equal(new[] { 2, 2, 2, 2 }, requests);
            Assert.Empty(pages);
        }

        [Theory]
        [InlineData(4, new[] { 5, 4, 3, 2 })]       // the budget caps the second page at one row, then ends the walk
        [InlineData(100, new[] { 5, 4, 3, 2, 1 })]  // a page shorter than asked for ends the walk
        public async Task ClientCursorMovesBelowTheLastRowUntilAShortPageOrTheBudgetEnds(int budget, int[] expected)
        {
            var all = Rows(5, 4, 3, 2, 1);
            var requests = new List<(DateTime To, int ToRowId, int Max)>();

            var delivered = new List<string>();
            // Page size 3, and the first page is E5, E4, E3. A budget of 4 leaves 4 - 3 = 1 row,
            // so the second request asks for one, gets E2 and spends the budget. A budget of 100
            // asks for 3 more but gets only E2 and E1, and that short page ends the walk.
            int total = await SearchPaginationDriver.PaginateAsync(From, From.AddHours(1), 3, budget,
                (from, to, toRowId, max) =>
                {
                    requests.Add((to, toRowId, max));
                    var ids = all.Rows.Cast<DataRow>().Select(r => (int)r["Id"])
                        .Where(id => (toRowId == 0 || id <= toRowId) && From.AddMinutes(id) <= to).Take(max).ToArray();
                    return Task.FromResult<ISearchPage>(Send(Rows(ids), Status(), serverOwnsCursor: false));
                },
                page => delivered.AddRange(Guids(((Page)page).Table)),
                CancellationToken.None);

            Assert.Equal(expected.Select(id => $"E{id}"), delivered);
            Assert.Equal(expected.Length, total);
            Assert.Equal(2, requests.Count);
            Assert.Equal((From.AddHours(1), 0, 3), requests[0]);
            // The second request's time bound is the last row's event time (E3 at From + 3 min).
            // Its row bound is one below that row's id, 3 - 1 = 2.
            Assert.Equal((From.AddMinutes(3), 2, Math.Min(3, budget - 3)), requests[1]);
        }

        [Fact]
        public async Task TheWalkStopsOnAnAbortAFailedPageOrABrokenEnvelope()
        {
            int fetches = 0;
            Task<int> Walk(Func<int, ISearchPage> fetch, Action<ISearchPage> onPage, CancellationToken ct) =>
                SearchPaginationDriver.PaginateAsync(From, From.AddHours(1), 2, 100,
                    (from, to, toRowId, max) => Task.FromResult(fetch(++fetches)), onPage, ct);

            // abort: the user cancels the search while the first page is shown
            using (var cts = new CancellationTokenSource())
            {
                // Cancelling inside the first page's callback must surface as a cancellation
                // before any second fetch.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    Walk(n => Send(Rows(5, 4), Status()), page => cts.Cancel(), cts.Token));
                Assert.Equal(1, fetches);
            }

            // failed page: the server reports a camera failure, which the client hands on as no page
            fetches = 0;
            int total = await Walk(n =>
            {
                var page = Send(n == 1 ? Rows(5, 4) : Rows(), Status(cameraFailure: n == 2));
                // The second fetch returns null instead of the failed page. This ends the walk
                // with only the first page's 2 rows counted.
                return n == 2 ? null : page;
            }, page => { }, CancellationToken.None);
            Assert.Equal(2, total);
            Assert.Equal(2, fetches);

            // broken envelope: the page's protocol value is not an envelope of this version
            fetches = 0;
            await Assert.ThrowsAsync<InvalidDataException>(() => Walk(n =>
            {
                var table = Rows(5, 4);
                SearchPageProtocol.Attach(table, Status());
                // Raising the envelope's version to 2 makes ParseAndRemove throw inside the fetch,
                // so the exception leaves PaginateAsync after a single fetch.
                table.Rows[0][SearchPageProtocol.ColumnName] = ((string)table.Rows[0][SearchPageProtocol.ColumnName]).Replace("\"version\":1", "\"version\":2");
                return new Page(table, SearchPageProtocol.ParseAndRemove(table), true);
            }, page => { }, CancellationToken.None));
            Assert.Equal(1, fetches);
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("duplicate")]
        [InlineData("status")]
        [InlineData("controlRowData")]
        public void AnEnvelopeThatBreaksTheProtocolIsRejected(string fault)
        {
            // Attach on an empty table still leaves a first row to edit: the control row, which
            // may carry only the envelope.
            var table = fault == "controlRowData" ? Rows() : Rows(2, 1);
            SearchPageProtocol.Attach(table, Status());
            var envelope = (string)table.Rows[0][SearchPageProtocol.ColumnName];
            switch (fault)
            {
                // Each case breaks one rule: no envelope, an envelope on a second row, a status
                // field removed, or event data on a control row.
                case "missing": table.Rows[0][SearchPageProtocol.ColumnName] = string.Empty; break;
                case "duplicate": table.Rows[1][SearchPageProtocol.ColumnName] = envelope; break;
                case "status": table.Rows[0][SearchPageProtocol.ColumnName] = envelope.Replace("\"cameraComplete\":false,", ""); break;
                case "controlRowData": table.Rows[0]["Guid"] = "E9"; break;
            }

            Assert.Throws<InvalidDataException>(() => SearchPageProtocol.ParseAndRemove(table));
        }

        [Fact]
        public void DeliveredEventIdsAreRemovedOnlyWithinTheSameSearch()
        {
            var search = new SearchPageDeliveryTracker();
            // The return value is the number of rows left in the table, so a table of two unseen
            // events keeps both.
            Assert.Equal(2, search.RemoveAlreadyDeliveredRows(Rows(5, 4)));

            var later = Rows(4, 3);
            later.Rows[0]["Guid"] = "e4";   // event ids compare without case
            later.Rows.Add(7, DBNull.Value, From); // a row without an event id is kept
            // Of e4, E3 and the row without an id, only e4 matches an earlier event, which leaves
            // 2 rows.
            Assert.Equal(2, search.RemoveAlreadyDeliveredRows(later));
            Assert.Equal(new[] { 3, 7 }, later.Rows.Cast<DataRow>().Select(r => (int)r["Id"]));

            // A new tracker holds no delivered ids, so E5 and E4 are kept again.
            Assert.Equal(2, new SearchPageDeliveryTracker().RemoveAlreadyDeliveredRows(Rows(5, 4)));
        }
    }
}
