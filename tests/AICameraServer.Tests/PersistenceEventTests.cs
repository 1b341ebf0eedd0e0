/*
 * Tests event reads of DbManager against one hourly database seeded in the constructor with seven
 * events. Camera A has persons at minutes 10, 20 and 30 and vehicles at 12 and 50; camera B has a
 * vehicle at 15 and a person at 25. xUnit creates a new instance, and so a fresh store, for each
 * test, and Dispose deletes it. The tests cover the filtered report, reads of an hour with no
 * database, cursor-based search pages across a camera plan, session abort and rejection, and
 * report federation batches. In every read shown, rows come newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using Xunit;
using static AICameraServer.Tests.PersistenceTestStore;

namespace AICameraServer.Tests
{
    /// <summary>
    /// Tests in the "persistence" collection never run in parallel with each other. DbManager holds
    /// static state, and the store uses shared singletons.
    /// </summary>
    [Collection("persistence")]
    public class PersistenceEventTests : IDisposable
    {
        private static readonly Guid CameraA = Guid.NewGuid();
        private static readonly Guid CameraB = Guid.NewGuid();
        private readonly PersistenceTestStore m_store = new PersistenceTestStore();

        public PersistenceEventTests()
        {
            // All seven events land in the bucket of Hour. Only persons get objectIds 1 to 4;
            // vehicles keep the default 1.
            Assert.True(m_store.Write(new List<AICameraEvent>
            {
                Event(CameraA, "Person", 10, 1), Event(CameraA, "Person", 20, 2), Event(CameraA, "Person", 30, 3),
                Event(CameraA, "Vehicle", 12), Event(CameraA, "Vehicle", 50), Event(CameraB, "Vehicle", 15),
                Event(CameraB, "Person", 25, 4),
            }) >= 0);
        }

        public void Dispose() => m_store.Dispose();

        /// <summary>
        /// The report yields batches; flattening them gives one list in the order the batches
        /// arrive.
        /// </summary>
        private List<AICameraEvent> Report(Guid camera, DateTime start, DateTime end, AIEventsGeneralSearchFilter filter)
        {
            return m_store.Db.GetReportEventsWithFilters(new List<Guid> { camera }, start, end, filter, CancellationToken.None)
                .SelectMany(batch => batch).ToList();
        }

        [Fact]
        public void ReportReturnsTheEventsOfTheCameraTimeRangeAndType()
        {
            // Minutes 5 to 40 on camera A leave only the vehicle at 12: the one at 50 is outside
            // the window, and the one at 15 belongs to B.
            var vehicles = Report(CameraA, Hour.AddMinutes(5), Hour.AddMinutes(40), new AIEventsGeneralSearchFilter { IsCheckedVehicle = true });

            var vehicle = Assert.Single(vehicles);
            Assert.Equal(CameraA, vehicle.CameraName);
            Assert.Equal("Vehicle", vehicle.EventType);
            Assert.Equal(Hour.AddMinutes(12), vehicle.EventDateTime);

            var persons = Report(CameraA, Hour, Hour.AddMinutes(59), new AIEventsGeneralSearchFilter { IsCheckedPerson = true });
            // All three of A's persons come back, newest first: 30, 20, 10.
            Assert.Equal(new[] { 30, 20, 10 }, persons.Select(p => p.EventDateTime.Minute));
        }

        [Fact]
        public void ReadsOfAnHourWithoutDatabaseReturnNoRows()
        {
            // Five hours later there is no database file for the bucket.
            var otherHour = Hour.AddHours(5);
            Assert.Empty(Report(CameraA, otherHour, otherHour.AddMinutes(59), new AIEventsGeneralSearchFilter { IsCheckedPerson = true }));

            var page = m_store.Db.ReadSearchPage(SearchRequest(Guid.NewGuid(), CameraA, 10, otherHour), CancellationToken.None);
            Assert.Empty(page.Rows);
            // An hour with no database counts as a finished camera with no error flag, not as a
            // failure.
            Assert.True(page.IsCameraComplete);
            Assert.False(page.IsReadFailure || page.IsConnectionFailure || page.IsRejected);
        }

        /// <summary>
        /// Every request shares the plan [A, B], the hour's bucket label, a person filter and its
        /// fingerprint; passing hour moves the whole 59-minute window.
        /// </summary>
        private static SearchPageReadRequest SearchRequest(Guid session, Guid camera, int maximum, DateTime? hour = null)
        {
            DateTime start = hour ?? Hour;
            return new SearchPageReadRequest
            {
                SessionId = session, CameraGuid = camera, CameraPlan = new List<Guid> { CameraA, CameraB },
                HourBucket = DbManager.GetHourlyBucketLabel(start), StartDateTime = start, EndDateTime = start.AddMinutes(59),
                Filter = new AIEventsGeneralSearchFilter { IsCheckedPerson = true }, FilterFingerprint = "person", MaximumResultCount = maximum
            };
        }

        [Fact]
        public void SearchPagesWithACursorUntilTheSessionCompletes()
        {
            var session = Guid.NewGuid();
            // A page size of 2 splits A's three persons into 30, 20 and then 10; reusing the
            // session id carries the cursor forward.
            var first = m_store.Db.ReadSearchPage(SearchRequest(session, CameraA, 2), CancellationToken.None);
            Assert.Equal(new[] { 30, 20 }, first.Rows.Select(r => r.EventDateTime.Minute));
            Assert.False(first.IsCameraComplete);

            var second = m_store.Db.ReadSearchPage(SearchRequest(session, CameraA, 2), CancellationToken.None);
            Assert.Equal(10, Assert.Single(second.Rows).EventDateTime.Minute);
            Assert.True(second.IsCameraComplete);
            // The session is not complete yet, because B, next in the plan, remains.
            Assert.False(second.IsSessionComplete);

            var last = m_store.Db.ReadSearchPage(SearchRequest(session, CameraB, 2), CancellationToken.None);
            // Search rows carry CameraName as a string. B's only person is at 25, and finishing
            // the plan's last camera completes the session.
            Assert.Equal(CameraB.ToString(), Assert.Single(last.Rows).CameraName);
            Assert.True(last.IsSessionComplete);
        }

        [Fact]
        public void AbortedSearchSessionStartsOverAndACameraOutOfPlanIsRejected()
        {
            var session = Guid.NewGuid();
            var first = m_store.Db.ReadSearchPage(SearchRequest(session, CameraA, 1), CancellationToken.None);
            // Aborting discards the session's cursor, so the next read with the same id starts
            // again at A's newest person.
            m_store.Db.AbortSearchSession(session);

            var again = m_store.Db.ReadSearchPage(SearchRequest(session, CameraA, 1), CancellationToken.None);
            Assert.Equal(first.Rows[0].Guid, again.Rows[0].Guid);

            // A fresh session that asks for B before A, which is first in its plan, is rejected.
            var outOfOrder = m_store.Db.ReadSearchPage(SearchRequest(Guid.NewGuid(), CameraB, 1), CancellationToken.None);
            Assert.True(outOfOrder.IsRejected);
        }

        [Fact]
        public void ReportFederationReadsBatchesUntilComplete()
        {
            // One-camera plan, vehicle filter and one row per batch: A's vehicles at 50 and 12
            // come in two batches, and the third batch is empty.
            var request = new ReportFederationReadRequest
            {
                SessionId = Guid.NewGuid(), FederateRoot = Guid.NewGuid(), CameraGuid = CameraA, CameraPlan = new List<Guid> { CameraA },
                HourBucket = DbManager.GetHourlyBucketLabel(Hour), StartDateTime = Hour, EndDateTime = Hour.AddMinutes(59),
                Filter = new AIEventsGeneralSearchFilter { IsCheckedVehicle = true }, FilterFingerprint = "vehicle", MaximumResultCount = 1
            };

            var first = m_store.Db.ReadReportFederationBatch(request, CancellationToken.None);
            Assert.Equal(50, Assert.Single(first.Rows).EventDateTime.Minute);
            Assert.True(first.HasMoreRows);

            var second = m_store.Db.ReadReportFederationBatch(request, CancellationToken.None);
            Assert.Equal(12, Assert.Single(second.Rows).EventDateTime.Minute);

            var last = m_store.Db.ReadReportFederationBatch(request, CancellationToken.None);
            // The empty batch after the last row ends the session, with HasMoreRows false.
            Assert.Empty(last.Rows);
            Assert.True(last.IsSessionComplete);
            Assert.False(last.HasMoreRows);
        }
    }
}
