using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CameraStandIn;
using PriviTec.MetadataModule;
using PriviTec.Models;
using PriviTec.Network;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>Metadata streams: OscarSdkService → OscarSdkCore → SsmSdkWrapper → the native SDK stand-in (stubs/SsmSdk).</summary>
    public class MetadataStreamTests
    {
        /// <summary>
        /// setenv from the C library changes the native environment that getenv reads. On Unix-like
        /// systems, Environment.SetEnvironmentVariable updates only the runtime's own copy.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        // the stand-in reads SSM_METADATA_ROOT natively (getenv), so it is set in the process environment, once
        internal static readonly string MetadataRoot = CreateMetadataRoot();

        /// <summary>
        /// The static initializer runs once per process, so every test here and
        /// LiveEventMonitorTests share one root. An overwrite of 1 replaces any value already set.
        /// </summary>
        private static string CreateMetadataRoot()
        {
            string root = Directory.CreateTempSubdirectory("ssm-metadata").FullName;
            setenv("SSM_METADATA_ROOT", root, 1);
            return root;
        }

        private const string PersonXml = @"<tt:MetadataStream xmlns:tt=""http://www.onvif.org/ver10/schema"" xmlns:bd=""http://www.onvif.org/ver20/analytics/humanbody""><tt:VideoAnalytics>
<tt:Frame UtcTime=""2025-12-10T10:00:00.000Z""><tt:Object ObjectId=""42""><tt:Appearance>
  <tt:Shape><tt:BoundingBox left=""100"" top=""50"" right=""200"" bottom=""300""/></tt:Shape>
  <tt:Class><tt:Type>Human</tt:Type></tt:Class>
  <tt:ImageRef>/snapshot/View1/obj_42_1765360800000.jpg</tt:ImageRef>
</tt:Appearance></tt:Object></tt:Frame></tt:VideoAnalytics></tt:MetadataStream>";

        /// <summary>The stream folder of rtsp://127.0.0.1:rtspPort/: the best shot of object 42, then the XML that references it.</summary>
        internal static byte[] WriteStreamFolder(int rtspPort)
        {
            // The folder name is host_port of the RTSP address that Rtsp builds for the same port.
            // CreateDirectory does nothing if the folder already exists.
            string folder = Directory.CreateDirectory(Path.Combine(MetadataRoot, $"127.0.0.1_{rtspPort}")).FullName;
            byte[] bestShot = MetadataPipelineTests.Jpeg(16, 32);
            // 0001 before 0002: the numbered names order the files, putting the best shot ahead of
            // the XML that refers to it.
            File.WriteAllBytes(Path.Combine(folder, "0001_42.jpg"), bestShot);
            File.WriteAllText(Path.Combine(folder, "0002.xml"), PersonXml);
            // Returned so a test can compare the queued snapshot byte for byte.
            return bestShot;
        }

        /// <summary>The metadata module of a camera whose type the stand-in camera answers, with its features read from it.</summary>
        private static async Task<AICameraMetadataModule> Module(int cameraPort, OscarSdkService service)
        {
            var camera = new CameraInfo { Guid = Guid.NewGuid(), Address = "127.0.0.1", Port = cameraPort, UserId = "admin", Password = "pw" };
            var attribute = await new CameraBasicAttributeProvider(camera.Guid, new AccountInfo { Id = camera.UserId, Password = camera.Password },
                camera.Address, cameraPort, 0).GetCameraBasicAttribute();
            camera.CameraSupportFeatureCollection = attribute.Features;
            // The service is whatever the caller passes, which lets ReopenedStream reuse one
            // instance across two modules.
            return new AICameraMetadataModule(camera, null, null, null) { OscarSdkService = service };
        }

        private static RtspInfo Rtsp(int rtspPort) =>
            new RtspInfo { RtspUrl = $"rtsp://127.0.0.1:{rtspPort}/0/profile2/media.smp", Id = "admin", Password = "pw", Title = "cam" };

        /// <summary>
        /// Polls every 50 ms up to 200 times, about 10 s, then evaluates once more on return, so a
        /// condition that turns true at the last moment still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public async Task OpenedStreamPutsTheParsedEventIntoTheQueue()
        {
            int cameraPort = CameraCgiTests.FreePort(), rtspPort = CameraCgiTests.FreePort();
            using var standIn = new CameraServer(cameraPort, CameraCgiTests.RepoFolder("stubs", "Camera", "sample"), TextWriter.Null);
            byte[] bestShot = WriteStreamFolder(rtspPort);
            var module = await Module(cameraPort, new OscarSdkService());

            await module.OpenRtsp(Rtsp(rtspPort), true);

            // Connection status is checked only after an event has arrived.
            Assert.True(WaitFor(() => !module.QueueEvent.IsEmpty));
            Assert.True(module.IsRtspSessionConnected());
            module.QueueEvent.TryDequeue(out var person);
            Assert.Equal(42, person.ObjectId);
            Assert.Equal("Person", person.EventType);
            Assert.Equal(module.CameraConfigInfo.Guid, person.CameraName);
            Assert.Equal(new DateTime(2025, 12, 10, 10, 0, 0, DateTimeKind.Utc), person.EventTime);
            // The queued snapshot must be exactly the JPEG bytes written to the folder.
            Assert.Equal(bestShot, person.SnapshotData);
            module.Dispose();
        }

        [Fact]
        public async Task ReopenedStreamGoesOnAfterTheLastFileItDelivered()
        {
            int cameraPort = CameraCgiTests.FreePort(), rtspPort = CameraCgiTests.FreePort();
            using var standIn = new CameraServer(cameraPort, CameraCgiTests.RepoFolder("stubs", "Camera", "sample"), TextWriter.Null);
            WriteStreamFolder(rtspPort);
            var service = new OscarSdkService();
            var first = await Module(cameraPort, service);
            await first.OpenRtsp(Rtsp(rtspPort), true);
            Assert.True(WaitFor(() => !first.QueueEvent.IsEmpty));
            // The first module has delivered object 42 and is disposed before the new one is made.
            first.Dispose();

            // the camera's module made anew, as the plug-in does when a connection setting changed
            var reopened = await Module(cameraPort, service);
            await reopened.OpenRtsp(Rtsp(rtspPort), true);
            // Object 43 is added only after the reopen, as files 0003 and 0004.
            LiveEventMonitorTests.StreamNewPerson(rtspPort);

            Assert.True(WaitFor(() => !reopened.QueueEvent.IsEmpty));
            reopened.QueueEvent.TryDequeue(out var person);
            // The first event being 43 shows files 0001 and 0002 were not delivered a second time.
            Assert.Equal(43, person.ObjectId);
            reopened.Dispose();
        }

        [Fact]
        public async Task StreamWithoutFolderStaysDisconnectedAndIsRetried()
        {
            int cameraPort = CameraCgiTests.FreePort(), rtspPort = CameraCgiTests.FreePort();
            using var standIn = new CameraServer(cameraPort, CameraCgiTests.RepoFolder("stubs", "Camera", "sample"), TextWriter.Null);
            var service = new OscarSdkService();
            // the reconnect timer (30 s) ticks faster for the test
            ((System.Timers.Timer)typeof(OscarSdkService).GetField("m_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Interval = 200;
            var module = await Module(cameraPort, service);

            await module.OpenRtsp(Rtsp(rtspPort), true);

            // 500 ms spans at least two 200 ms timer ticks with no folder present.
            Thread.Sleep(500);
            Assert.False(module.IsRtspSessionConnected());
            // A status record exists even while the stream is disconnected.
            Assert.NotNull(module.GetRtspStatusInfo());
            // Writing the folder now is what lets a later retry connect.
            WriteStreamFolder(rtspPort);
            // an event delivered is a connected stream: the quickened timer's overlapping retries may reopen it a moment later
            Assert.True(WaitFor(() => !module.QueueEvent.IsEmpty));
            module.Dispose();
        }
    }
}
