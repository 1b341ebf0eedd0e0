/*
 * Checks the report queries a federating site or a client sends to a started plug-in. They cover
 * the role configuration, a CGI request relayed to one of its cameras or to a camera of a
 * federated child site, an audio clip saved for an event, and a live event monitor request. Each
 * query's result is read as rows indexed by column name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AICameraCommon;
using AICameraCommon.Filters;
using AICameraServer.AudioClip;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using PriviTec.LiveEventMonitor;
using PriviTec.Network;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>The queries a federating site (or a client) asks the started plug-in about its role and cameras.</summary>
    [Collection("persistence")]
    public class FederateQueryTests : IDisposable
    {
        /// <summary>
        /// Created anew for each test, because xUnit builds one class instance per test, and
        /// disposed after it. The persistence collection keeps these tests from running in parallel
        /// with the other tests in that collection.
        /// </summary>
        private readonly ReportSite m_site = new ReportSite();

        public void Dispose() => m_site.Dispose();

        [Fact]
        public void ConfigurationQueryReturnsTheRolesConfiguration()
        {
            // Exactly one row is expected: the role itself, with its Guid and its configuration.
            var row = Assert.Single(ReportSite.Rows(m_site.Query(Globals.GetFederateConfigurationQuery, "OTHER-SITE", StartedPlugin.EventHour, TimeSpan.FromHours(1), 100, Guid.NewGuid())));

            Assert.Equal(m_site.Started.RoleGuid, row["PluginGuid"]);
            // Compared with the value read back from the engine's role entity, so the row must
            // carry the configuration exactly as stored.
            Assert.Equal(((Role)m_site.Started.Engine.GetEntity(m_site.Started.RoleGuid)).SpecificConfiguration, row["Configuration"]);
        }

        [Fact]
        public void CgiRequestIsRelayedToTheNamedCameraAndAnUnknownCameraFails()
        {
            // Only the CGI path is given; the camera is chosen by Guid.
            var request = new CgiRequest { Guid = m_site.Cam1, Url = "stw-cgi/network.cgi?msubmenu=rtsp&action=view" };

            var relayed = Assert.Single(ReportSite.Rows(m_site.Query(Globals.GetCgiResponseOfCameraQuery, request)));
            // The same request object is reused with a Guid no camera has. That must produce a
            // failure row rather than no row at all.
            request.Guid = Guid.NewGuid();
            var unknown = Assert.Single(ReportSite.Rows(m_site.Query(Globals.GetCgiResponseOfCameraQuery, request)));

            Assert.True((bool)relayed["IsSuccess"]);
            Assert.StartsWith("Port=", (string)relayed["Contents"]);
            Assert.False((bool)unknown["IsSuccess"]);
            Assert.Equal("Camera not configured", unknown["FailReason"]);
        }

        [Fact]
        public void CgiRequestAboutAFederatedCameraReachesItsSite()
        {
            // A second site with its own system id. After Federate, the parent's engine holds it,
            // and the query sent to the parent names the child's camera.
            using var child = new ReportSite(systemId: "CHILD-SITE");
            m_site.Started.Engine.Federate(child.Started.Engine, Guid.NewGuid(), "child site");
            var request = new CgiRequest { Guid = child.Cam1, Url = "stw-cgi/network.cgi?msubmenu=rtsp&action=view" };

            var relayed = Assert.Single(ReportSite.Rows(m_site.Query(Globals.GetCgiResponseOfCameraQuery, request)));

            // The row names the child's camera, showing that the request was answered for the
            // federated site.
            Assert.Equal(child.Cam1, relayed["CameraGuid"]);
            Assert.True((bool)relayed["IsSuccess"]);
        }

        [Fact]
        public void AudioClipSavedForAnEventIsReturnedByNameAndTime()
        {
            var role = (Role)m_site.Started.Engine.GetEntity(m_site.Started.RoleGuid);
            var eventTime = StartedPlugin.EventHour.AddMinutes(3);
            // The path comes from AudioSavedLocationProvider built on the role's stored
            // PluginConfig, keyed by camera, event time and file name.
            string path = new AudioSavedLocationProvider(role.SpecificConfiguration.DeserializeFromString<PluginConfig>()).GetAudioClipPath(m_site.Cam1, eventTime, "glass.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Four arbitrary bytes; the found row must return them unchanged.
            File.WriteAllBytes(path, new byte[] { 0x52, 0x49, 0x46, 0x46 });
            var filter = new AudioClipRequestFilter { RecipientsSource = m_site.Cam1, EventTime = eventTime, AudioFileName = "glass.wav" };

            var found = Assert.Single(ReportSite.Rows(m_site.Query(Globals.GetAudioClipOfFederateQuery, filter)));
            // Only the file name changes, so the miss is caused by the name alone, not by the
            // camera or the time.
            filter.AudioFileName = "siren.wav";
            var missing = Assert.Single(ReportSite.Rows(m_site.Query(Globals.GetAudioClipOfFederateQuery, filter)));

            Assert.True((bool)found["IsSuccess"]);
            Assert.Equal(new byte[] { 0x52, 0x49, 0x46, 0x46 }, found["Contents"]);
            Assert.False((bool)missing["IsSuccess"]);
            Assert.Equal("Audio clip not found", missing["FailReason"]);
        }

        [Fact]
        public void LiveMonitorRequestIsAcceptedForTheCamera()
        {
            var unknownCamera = Guid.NewGuid();
            var filter = new LiveMonitorRequestFilter
            {
                RequestClientId = Guid.NewGuid(), RecipientsSource = new List<Guid> { m_site.Cam1, unknownCamera },
                Configuration = new LiveEventMonitorConfigurationModel
                {
                    EventReceptionEnabled = true, Devices = new List<Guid> { m_site.Cam1 }, Types = new List<LiveEventType>(), WbListTypes = new List<WhiteBlacklistType>()
                }
            };

            // Rows are keyed by CameraGuid. ToDictionary throws on a repeated key, so each camera
            // must appear at most once.
            var rows = ReportSite.Rows(m_site.Query(Globals.RequestLiveEventMonitorOfFederateQuery, filter)).ToDictionary(x => (Guid)x["CameraGuid"]);

            Assert.True((bool)rows[m_site.Cam1]["IsSuccess"]);
            Assert.Equal(m_site.Started.RoleGuid, rows[m_site.Cam1]["PluginRoleGuid"]);
            // The camera that is not configured still gets a row, marked as failed.
            Assert.False((bool)rows[unknownCamera]["IsSuccess"]);
        }
    }
}
