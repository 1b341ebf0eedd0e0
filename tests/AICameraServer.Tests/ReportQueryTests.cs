/*
 * Starts the plug-in with two AI cameras, waits until each has stored its streamed person event,
 * and then runs custom report queries through the Engine's ReportManager. Tests can also write
 * extra events straight into the plug-in's hourly databases with a second DbManager. xUnit creates
 * a new ReportQueryTests for each test, so each test gets a fresh ReportSite that it disposes
 * afterwards. The tests cover the event report, paged search sessions with continuation and abort,
 * the best-shot lookup, reads after a database root changes, and federated reads in both
 * directions. Session state travels inside the serialized filter (session id, camera plan, hour
 * bucket label), so sending the same filter text again continues the same session. Paging state is
 * read from extended properties or from a protocol column on the first row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AICameraCommon;
using AICameraCommon.Filters;
using AICameraCommon.Search;
using AICameraServer.Migration;
using AICameraServer.Modules;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using PriviTec.Models;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>
    /// The started AI camera plug-in with two AI cameras (each streams one person event at StartedPlugin.EventHour),
    /// asked custom queries through the stand-in ReportManager as Security Desk asks them.
    /// </summary>
    internal sealed class ReportSite : IDisposable
    {
        public readonly StartedPlugin Started;
        public readonly Guid Cam1, Cam2;
        /// <summary>
        /// Writer separate from the plug-in's own DbManager, used only by Write. Its path is set in
        /// the constructor once both streamed events are stored.
        /// </summary>
        private readonly DbManager m_writer = new DbManager(DBLocationManager.Instance, DatabaseVersion.Instance);

        public ReportSite(Action<PluginConfig> configure = null, string systemId = null)
        {
            // A null systemId gives the default site; a name such as CHILD-SITE makes a second
            // site that another engine can federate.
            Started = new StartedPlugin { Engine = new Engine(systemId) };
            Cam1 = Started.AddCamera(isAICamera: true);
            Cam2 = Started.AddCamera(isAICamera: true);
            // configure is applied to the role's configuration before the plug-in first reads it
            // at Start.
            Started.Start(configure);
            // Tests therefore begin with both cameras' streamed events stored under the database
            // root.
            Assert.True(StartedPlugin.WaitFor(() => Started.Events(Cam1).Count > 0 && Started.Events(Cam2).Count > 0));
            m_writer.SetDBPath(Started.DbRoot);
        }

        /// <summary>Turns person ReID on for the cameras in the role's configuration, as the user does in Config Tool.</summary>
        public void EnablePersonReID()
        {
            // Round-trips the role's SpecificConfiguration: deserialize it, set REIDPersonMode.On
            // on every camera, and serialize it back into the role.
            var role = (Role)Started.Engine.GetEntity(Started.RoleGuid);
            var config = role.SpecificConfiguration.DeserializeFromString<PluginConfig>();
            config.lstActivateCamera.ForEach(x => x.REIDPersonMode = REIDPersonMode.On);
            role.SpecificConfiguration = config.SerializeToString();
        }

        /// <summary>Writes events (with their vectors) into the plug-in's hourly databases, as its write lanes do.</summary>
        public void Write(params AICameraEvent[] events) => Assert.True(m_writer.AddObjectInfo(events.ToList()) >= 0);

        /// <summary>
        /// Fresh Guid each call, best-shot flag 1 and ChildFrontalScore -1. customTag defaults to
        /// "0" when no attributes are needed.
        /// </summary>
        public static AICameraEvent Event(Guid camera, string type, DateTime time, long objectId, string customTag = "0") => new AICameraEvent
        {
            Guid = Guid.NewGuid(), CameraName = camera, EventType = type, ObjectId = objectId, EventDateTime = time,
            CustomTag = customTag, IsBestshot = 1, ChildFrontalScore = -1
        };

        /// <summary>
        /// Raw form of a query: filter text, range start and span, row limit, and optional query
        /// entities added one by one.
        /// </summary>
        public QueryCompletedEventArgs Query(Guid report, string filter, DateTime from, TimeSpan span, int max = 100, params Guid[] entities)
        {
            // The report manager returns a general report query; a Custom report type is cast to
            // CustomQuery so the report id and filter data can be set.
            var query = (CustomQuery)Started.Engine.ReportManager.CreateReportQuery(ReportType.Custom);
            query.CustomReportId = report;
            query.FilterData = filter;
            query.TimeRange.DateTime = from;
            query.TimeRange.TimeSpan = span;
            query.MaximumResultCount = max;
            foreach (var entity in entities)
            {
                query.QueryEntities.Add(entity);
            }
            return query.Query();
        }

        /// <summary>
        /// Serializes the filter and queries from EventHour, or the given hour, over 59 minutes, so
        /// the range stays inside one hour bucket.
        /// </summary>
        public QueryCompletedEventArgs Query<T>(Guid report, T filter, DateTime? from = null) =>
            Query(report, SerializationHelper.SerializeToString(filter), from ?? StartedPlugin.EventHour, TimeSpan.FromMinutes(59));

        public static List<DataRow> Rows(QueryCompletedEventArgs result) => result.Data.Rows.Cast<DataRow>().ToList();

        public void Dispose()
        {
            // The writer is disposed first, then the started plug-in.
            m_writer.Dispose();
            Started.Dispose();
        }
    }

    [Collection("persistence")]
    public class ReportQueryTests : IDisposable
    {
        private readonly ReportSite m_site = new ReportSite();

        public void Dispose() => m_site.Dispose();

        /// <summary>
        /// Maps each camera to itself as a root, grants playback privilege, and leaves the hit map
        /// lists empty. With no cameras the map is empty.
        /// </summary>
        private AICameraReportFilter Filter(params Guid[] cameras) => new AICameraReportFilter
        {
            CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>>(cameras.ToDictionary(x => x, x => new List<Guid> { x })),
            HasPrivilegePlaybackVideo = true, lstCamGuidForHitmap = new List<string>(), lstHitmap = new List<string>()
        };

        // a search session over camera 1 in one hour bucket, as the client pages it
        private AICameraReportFilter SearchSession(DateTime hour)
        {
            // Each call makes a new SearchSessionId. The plan starts with Cam1, and the hour
            // bucket label comes from DbManager for the given hour.
            var filter = Filter(m_site.Cam1);
            filter.IsCheckedPerson = true;
            filter.SearchSessionId = Guid.NewGuid();
            filter.SearchSessionCameraGuid = m_site.Cam1;
            filter.SearchSessionCameraPlan = new List<Guid> { m_site.Cam1 };
            filter.SearchSessionHourBucket = DbManager.GetHourlyBucketLabel(hour);
            return filter;
        }

        private static Guid Camera(DataRow row) => (Guid)row["CameraName"];

        [Fact]
        public void EventReportReturnsTheStoredEventsOfTheCamerasWithThumbnailsFilteredByTypeAndAttribute()
        {
            // Gender 2 person on Cam1 at minute 5, a time distinct from the streamed events at
            // EventHour.
            var male = ReportSite.Event(m_site.Cam1, "Person", StartedPlugin.EventHour.AddMinutes(5), 7, new person_v1 { Gender = 2 }.GetUInt64().ToString("X"));
            // A vehicle on Cam2 at minute 6; it must not appear while only persons are checked.
            m_site.Write(male, ReportSite.Event(m_site.Cam2, "Vehicle", StartedPlugin.EventHour.AddMinutes(6), 8, new vehicle_v1 { Type = 1 }.GetUInt64().ToString("X")));
            var filter = Filter(m_site.Cam1, m_site.Cam2);
            filter.IsCheckedPerson = true;

            var persons = ReportSite.Rows(m_site.Query(Globals.AICameraReportGUID, filter));

            // the streamed person of each camera (stored again when the plug-in reopens a stream), with its best shot
            // as thumbnail, and the written one
            var events = persons.Select(x => (Camera(x), (DateTime)x["EventTime"])).Distinct().OrderBy(x => x).ToList();
            // Expected pairs: each camera's streamed person at EventHour plus the written male on
            // Cam1. The vehicle is absent.
            Assert.Equal(new[] { (m_site.Cam1, StartedPlugin.EventHour), (m_site.Cam1, male.EventDateTime), (m_site.Cam2, StartedPlugin.EventHour) }.OrderBy(x => x), events);
            // Cam2 has only its streamed person here, so this row's Snapshot is the stored best
            // shot, decoded to check its 16 x 32 size.
            var streamed = persons.First(x => Camera(x) == m_site.Cam2);
            using (var thumbnail = Image.FromStream(new MemoryStream((byte[])streamed["Snapshot"])))
            {
                Assert.Equal(new Size(16, 32), thumbnail.Size);
            }

            // Only the written male matches the Gender filter. Its CustomTag comes back as text
            // containing Male, not the hex that was written.
            filter.IsCheckedPersonMale = true;
            var men = ReportSite.Rows(m_site.Query(Globals.AICameraReportGUID, filter));
            Assert.Equal(StartedPlugin.EventHour.AddMinutes(5), (DateTime)Assert.Single(men)["EventTime"]);
            Assert.Contains("Male", (string)men[0]["CustomTag"]);

            filter.IsCheckedPerson = false;
            // A vehicle-only filter returns just the Cam2 vehicle.
            filter.IsCheckedVehicle = true;
            Assert.Equal(m_site.Cam2, Camera(Assert.Single(ReportSite.Rows(m_site.Query(Globals.AICameraReportGUID, filter)))));
        }

        // the event report of both cameras: each camera's streamed person, with its stored best shot as thumbnail
        private void AssertReportShowsTheBestShotsOfBothCameras()
        {
            var filter = Filter(m_site.Cam1, m_site.Cam2);
            filter.IsCheckedPerson = true;

            // Default range is EventHour over 59 minutes, the hour of the streamed events.
            var rows = ReportSite.Rows(m_site.Query(Globals.AICameraReportGUID, filter));

            Assert.Equal(new[] { m_site.Cam1, m_site.Cam2 }.OrderBy(x => x), rows.Select(Camera).Distinct().OrderBy(x => x));
            // Every row's Snapshot must equal the JPEG bytes of MetadataPipelineTests.Jpeg(16,
            // 32).
            Assert.All(rows, x => Assert.Equal(MetadataPipelineTests.Jpeg(16, 32), (byte[])x["Snapshot"]));
        }

        [Fact]
        public void EventReportWhosePreviousRootIsTheCurrentRootShowsTheBestShotsOfBothCameras()
        {
            // as in the sample configuration and the default PluginConfig
            m_site.Started.Reconfigure(x => x.dBSettings.PreviousDBPath = x.dBSettings.DBPath);

            AssertReportShowsTheBestShotsOfBothCameras();
        }

        [Fact]
        public void EventReportReadsTheEventsLeftUnderThePreviousRootWithTheirBestShots()
        {
            // the hour's databases and best shot files left under the previous root, none in the current root
            string previousRoot = Path.Combine(m_site.Started.Folder, "previous");
            // Moving the whole root leaves no current root on disk; PreviousDBPath then points at
            // where the data now is.
            Directory.Move(m_site.Started.DbRoot, previousRoot);
            m_site.Started.Reconfigure(x => x.dBSettings.PreviousDBPath = previousRoot);

            AssertReportShowsTheBestShotsOfBothCameras();

            // the report moved the hour it read into the current root, where the next report reads it
            Assert.True(StartedPlugin.WaitFor(() => File.Exists(DBLocationManager.Instance.GetDBPathName(m_site.Started.DbRoot, Guid.Empty, StartedPlugin.EventHour))));
            // This second report finds the hour under the current root.
            AssertReportShowsTheBestShotsOfBothCameras();
        }

        [Theory]
        [InlineData("new")]
        [InlineData("")]
        public void ReportsReadEveryEventAfterAFailedMoveAndAfterTheCorrectedOneFromTheRootInUse(string failedFolder)
        {
            // a root inside the root in use, or an empty one, is refused: the plug-in goes on under its root, whose hour stays there
            string failedRoot = failedFolder == "" ? "" : Path.Combine(m_site.Started.DbRoot, failedFolder);
            // The current root becomes the previous one and the refused root is requested. For the
            // empty case, failedRoot is "".
            m_site.Started.Reconfigure(x => { x.dBSettings.PreviousDBPath = x.dBSettings.DBPath; x.dBSettings.DBPath = failedRoot; });
            // IsDBError set in the saved configuration shows the move was refused.
            Assert.True(StartedPlugin.WaitFor(() => m_site.Started.Configuration.dBSettings.IsDBError));
            AssertReportShowsTheBestShotsOfBothCameras();
            // the report's read-through does not move the hour into the failed root (given time to do it)
            StartedPlugin.WaitFor(() => Directory.Exists(failedRoot), 3);
            AssertReportShowsTheBestShotsOfBothCameras();

            // the corrected root: the databases move there from the root in use
            m_site.Started.Reconfigure(x => x.dBSettings.DBPath = Path.Combine(m_site.Started.Folder, "db3"));
            // DBMovingProgress 100 marks the move to db3 as done.
            Assert.True(StartedPlugin.WaitFor(() => m_site.Started.Configuration.dBSettings.DBMovingProgress == 100));
            AssertReportShowsTheBestShotsOfBothCameras();
        }

        [Fact]
        public void ReportWhoseFilterNamesNoCameraCompletesWithoutRows()
        {
            // No cameras in the map, yet person search is checked.
            var filter = Filter();
            filter.IsCheckedPerson = true;

            var result = m_site.Query(Globals.AICameraReportGUID, filter);

            // The query still succeeds and returns an empty table.
            Assert.True(result.Success);
            Assert.Empty(result.Data.Rows);
        }

        [Fact]
        public void SearchPagesContinueWhereTheyStoppedUntilTheCameraIsComplete()
        {
            // Two hours past EventHour holds no streamed events, only the three written here.
            DateTime hour = StartedPlugin.EventHour.AddHours(2);
            m_site.Write(ReportSite.Event(m_site.Cam1, "Person", hour.AddMinutes(10), 1), ReportSite.Event(m_site.Cam1, "Person", hour.AddMinutes(20), 2),
                ReportSite.Event(m_site.Cam1, "Person", hour.AddMinutes(30), 3));
            var filter = SearchSession(hour);
            // Serialized once, so both queries send the same session id and the second continues
            // the first.
            string filterData = SerializationHelper.SerializeToString(filter);

            // Row limit 2: the first page takes the two newest events.
            var first = m_site.Query(Globals.AICameraSearchGUID, filterData, hour, TimeSpan.FromMinutes(59), 2);
            var second = m_site.Query(Globals.AICameraSearchGUID, filterData, hour, TimeSpan.FromMinutes(59), 2);

            // Newest first: 3 and 2 on page one with the camera not complete, then 1 with the
            // camera complete.
            Assert.Equal(new long[] { 3, 2 }, ReportSite.Rows(first).Select(x => (long)x["ObjectId"]));
            Assert.Equal(false, first.Data.ExtendedProperties["SearchSessionCameraComplete"]);
            Assert.Equal(new long[] { 1 }, ReportSite.Rows(second).Select(x => (long)x["ObjectId"]));
            Assert.Equal(true, second.Data.ExtendedProperties["SearchSessionCameraComplete"]);
        }

        [Fact]
        public async Task SearchSessionWalkedByTheClientReadsEachCameraOfThePlanUntilTheSessionIsComplete()
        {
            DateTime hour = StartedPlugin.EventHour.AddHours(4);
            m_site.Write(ReportSite.Event(m_site.Cam1, "Person", hour.AddMinutes(10), 1), ReportSite.Event(m_site.Cam1, "Person", hour.AddMinutes(20), 2),
                ReportSite.Event(m_site.Cam1, "Person", hour.AddMinutes(30), 3));
            var filter = SearchSession(hour);
            // The plan now has two cameras, and the pages are walked camera by camera.
            filter.SearchSessionCameraPlan.Add(m_site.Cam2);
            var pages = new List<SearchPagingTests.Page>();

            // camera 2 has no event in the hour: its page is the protocol's control row alone
            foreach (var camera in filter.SearchSessionCameraPlan)
            {
                // Each pass points the session at one plan camera and maps only that camera as its
                // own root.
                filter.SearchSessionCameraGuid = camera;
                filter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>> { { camera, new List<Guid> { camera } } };
                // The callback ignores toRowId and sends from, to - from and max as the query's
                // range start, span and row limit.
                await SearchPaginationDriver.PaginateAsync(hour, hour.AddMinutes(59), 2, 100, (from, to, toRowId, max) =>
                {
                    var table = m_site.Query(Globals.AICameraSearchGUID, SerializationHelper.SerializeToString(filter), from, to - from, max).Data;
                    // ParseAndRemove takes the protocol's control data out of the table, so Page
                    // holds only event rows plus the parsed paging state.
                    return Task.FromResult<ISearchPage>(new SearchPagingTests.Page(table, SearchPageProtocol.ParseAndRemove(table), true));
                }, page => pages.Add((SearchPagingTests.Page)page), CancellationToken.None);
            }

            // Across all pages the events come newest first and each appears once.
            Assert.Equal(new long[] { 3, 2, 1 }, pages.SelectMany(x => x.Table.Rows.Cast<DataRow>()).Select(x => (long)x["ObjectId"]));
            // Pages in order: Cam1 with two rows, Cam1 with one row and the camera complete, then
            // Cam2 with none and the session complete.
            Assert.Equal(new[] { (2, false, false), (1, true, false), (0, true, true) }, pages.Select(x => (x.Count, x.IsCameraComplete, x.IsSessionComplete)));
        }

        [Fact]
        public void BestshotQueryReturnsTheImageOfTheEvent()
        {
            // Asks for the streamed event: object 42 on Cam1 at EventHour.
            var request = new AICameraBestshotRequest { EventType = "Person", CameraName = m_site.Cam1, EventDateTime = StartedPlugin.EventHour, ObjectId = 42 };

            var row = Assert.Single(ReportSite.Rows(m_site.Query(Globals.AICameraSearchBestshotGUID, request)));

            Assert.Equal(MetadataPipelineTests.Jpeg(16, 32), (byte[])row["Snapshot"]);
            request.ObjectId = 43;
            // No event has ObjectId 43, so the lookup returns no row.
            Assert.Empty(m_site.Query(Globals.AICameraSearchBestshotGUID, request).Data.Rows);
        }

        [Fact]
        public void CancelledSearchSessionStopsAndAReadOfItStartsOver()
        {
            DateTime hour = StartedPlugin.EventHour.AddHours(3);
            m_site.Write(ReportSite.Event(m_site.Cam1, "Person", hour.AddMinutes(10), 1), ReportSite.Event(m_site.Cam1, "Person", hour.AddMinutes(20), 2));
            var filter = SearchSession(hour);
            string search = SerializationHelper.SerializeToString(filter);
            filter.SearchSessionAbort = true;
            // Same session as search, but with SearchSessionAbort set.
            string cancel = SerializationHelper.SerializeToString(filter);

            // Row limit 1, so the first page holds only the newest event, object 2.
            var first = m_site.Query(Globals.AICameraSearchGUID, search, hour, TimeSpan.FromMinutes(59), 1);
            var cancelled = m_site.Query(Globals.AICameraSearchGUID, cancel, hour, TimeSpan.FromMinutes(59), 1);
            var again = m_site.Query(Globals.AICameraSearchGUID, search, hour, TimeSpan.FromMinutes(59), 1);

            Assert.Equal(2L, Assert.Single(ReportSite.Rows(first))["ObjectId"]);
            Assert.True(cancelled.Success);
            Assert.Empty(cancelled.Data.Rows);
            // After the abort the same search text starts over at object 2 instead of continuing
            // to object 1.
            Assert.Equal(2L, Assert.Single(ReportSite.Rows(again))["ObjectId"]);
        }

        [Fact]
        public void FederatedReportIsReadOnePagePerQueryUntilTheSessionHasNoMoreRows()
        {
            var filter = Filter(m_site.Cam1);
            filter.IsCheckedPerson = true;
            filter = SerializationHelper.DeserializeFromString<AICameraReportFilter>(SerializationHelper.SerializeToString(filter));
            filter.PluginSender = "PARENT-SITE";
            filter.ReportFederationSessionId = Guid.NewGuid();
            filter.ReportFederationRoot = m_site.Cam1;
            filter.ReportFederationHourBucket = DbManager.GetHourlyBucketLabel(StartedPlugin.EventHour);
            filter.ReportFederationCameraPlan = new List<Guid> { m_site.Cam1, m_site.Cam2 };
            filter.ReportFederationCameraGuid = m_site.Cam1;
            // Fingerprint built from the filter once every federation field is set; all later
            // queries reuse this same filter.
            filter.ReportFederationFilterFingerprint = Reports.ReportFederationFilterIdentity.BuildImmutableFingerprint(filter);

            var cameras = new List<Guid>();
            // At most ten queries. Each sends the identical filter and so asks the federation
            // session for its next page.
            for (int page = 0; page < 10; page++)
            {
                var rows = ReportSite.Rows(m_site.Query(Globals.AICameraFederateReportGUID, filter));
                // the page's protocol envelope (ReportFederationPageProtocol) rides on its first row
                var envelope = Newtonsoft.Json.Linq.JObject.Parse((string)rows[0]["_ElmebexProtocol"]);
                // Rows with a null Id carry no event and are skipped.
                cameras.AddRange(rows.Where(x => !x.IsNull("Id")).Select(Camera));
                // hasMore false ends the walk before the ten-page bound.
                if (!(bool)envelope["hasMore"])
                {
                    break;
                }
            }

            // the streamed person of each camera of the plan (again when the plug-in reopened a stream)
            Assert.Equal(new[] { m_site.Cam1, m_site.Cam2 }, cameras.Distinct());
        }

        [Fact]
        public void ParentReportReadsTheFederatedSiteHourByHourWithinTheQueryRange()
        {
            using var child = new ReportSite(systemId: "CHILD-SITE");
            // The range starts at EventHour + 5:30 and lasts one hour, so it spans two hour
            // buckets.
            DateTime from = StartedPlugin.EventHour.AddHours(5).AddMinutes(30);
            // before at 5:10 lies outside the range; first at 5:50 and second at 6:10 lie inside,
            // on different child cameras and hours.
            var before = ReportSite.Event(child.Cam1, "Person", from.AddMinutes(-20), 1);
            var first = ReportSite.Event(child.Cam1, "Person", from.AddMinutes(20), 2);
            var second = ReportSite.Event(child.Cam2, "Person", from.AddMinutes(40), 3);
            child.Write(before, first, second);
            var root = Guid.NewGuid();
            m_site.Started.Engine.Federate(child.Started.Engine, root, "child site");
            var filter = Filter(m_site.Cam1);
            // The federation root is added next to the local Cam1 and maps to both child cameras.
            filter.CameraGuidsByFederateRoot.Add(root, new List<Guid> { child.Cam1, child.Cam2 });
            filter.IsCheckedPerson = true;

            var rows = ReportSite.Rows(m_site.Query(Globals.AICameraReportGUID, SerializationHelper.SerializeToString(filter), from, TimeSpan.FromHours(1)));

            // one child session per hour, newest first, each within the range: every child event in it once
            Assert.Equal(new[] { (child.Cam2, second.EventDateTime), (child.Cam1, first.EventDateTime) }, rows.Select(x => (Camera(x), (DateTime)x["EventTime"])));
        }
    }
}
