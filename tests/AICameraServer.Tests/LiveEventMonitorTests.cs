/*
 * Covers live event monitoring on the started plug-in. Two AI cameras are added, and a handler
 * collects every custom event whose message is a live event. A custom report query registers a
 * client to monitor only the first camera for persons. Both cameras' metadata streams then receive
 * a new person, object 43. The test expects a live event for the client naming the monitored
 * camera. After the other camera's event is stored and a send interval has passed, no live event
 * may name the other camera. MetadataStreamTests also uses StreamNewPerson to feed a reopened
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AICameraCommon;
using AICameraCommon.Filters;
using AICameraCommon.Models;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Events;
using Genetec.Sdk.Queries;
using PriviTec.LiveEventMonitor;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>Live events: a client asks the started plug-in to monitor a camera and receives its new events as custom events.</summary>
    public class LiveEventMonitorTests
    {
        /// <summary>A new person (object 43) in the camera's metadata stream, each file moved in whole.</summary>
        internal static void StreamNewPerson(int rtspPort)
        {
            // The folder name is host_port of the RTSP address, the same folder
            // MetadataStreamTests.WriteStreamFolder creates. GetTempFileName creates an empty
            // scratch file whose path is reused for both files.
            string folder = Path.Combine(MetadataStreamTests.MetadataRoot, $"127.0.0.1_{rtspPort}"), written = Path.GetTempFileName();
            File.Copy(Path.Combine(folder, "0001_42.jpg"), written, true);
            // Moving the finished file in means the stream reader sees either no file or the whole
            // file. Numbering 0003/0004 places this pair after the 0001/0002 files already in the
            // folder, with the image ahead of the XML that references it.
            File.Move(written, Path.Combine(folder, "0003_43.jpg"));
            // The scratch path is free again after the move, so WriteAllText recreates it. The two
            // replacements retarget the ObjectId attribute and the ImageRef file name from 42 to
            // 43.
            File.WriteAllText(written, File.ReadAllText(Path.Combine(folder, "0002.xml")).Replace("\"42\"", "\"43\"").Replace("obj_42_", "obj_43_"));
            File.Move(written, Path.Combine(folder, "0004.xml"));
        }

        [Fact]
        public void ClientReceivesTheNewPersonEventOfTheCameraItMonitorsAndNoneOfTheOther()
        {
            using var started = new StartedPlugin();
            Guid monitored = started.AddCamera(isAICamera: true);
            Guid other = started.AddCamera(isAICamera: true);
            started.Start();
            var liveEvents = new List<LiveEventCreatedMessage>();
            // The handler runs on whichever thread raises the event, so the handler and the test's
            // reads share the list under its lock. Messages of other CE types are ignored.
            started.Engine.ActionManager.EventRaised += (sender, e) =>
            {
                var message = ((CustomEventInstance)e).Message.DeserializeFromString<CEMessage>();
                lock (liveEvents)
                {
                    if (message.Type == CEType.LiveEvent)
                    {
                        liveEvents.Add((LiveEventCreatedMessage)message.Message);
                    }
                }
            };

            Guid client = Guid.NewGuid();
            var query = (CustomQuery)started.Engine.ReportManager.CreateReportQuery(ReportType.Custom);
            query.CustomReportId = Globals.RequestLiveEventMonitorOfFederateQuery;
            query.FilterData = new LiveMonitorRequestFilter
            {
                RequestClientId = client, RecipientsSource = new List<Guid> { monitored },
                Configuration = new LiveEventMonitorConfigurationModel
                {
                    EventReceptionEnabled = true, Devices = new List<Guid> { monitored },
                    Types = new List<LiveEventType> { LiveEventType.Person }, WbListTypes = new List<WhiteBlacklistType>()
                }
            }.SerializeToString();
            // The first row's IsSuccess column reports whether the monitor request was accepted.
            Assert.True((bool)query.Query().Data.Rows[0]["IsSuccess"]);
            var config = started.Engine.GetEntity<Role>(started.RoleGuid).SpecificConfiguration.DeserializeFromString<PluginConfig>();
            // Every activated camera, monitored or not, gets the new person. This lets the later
            // check show that the other camera's event is stored yet never sent live.
            foreach (var camera in config.lstActivateCamera)
            {
                StreamNewPerson((int)camera.RtspPort);
            }

            Assert.True(StartedPlugin.WaitFor(() => { lock (liveEvents) return liveEvents.Count > 0; }));
            var person = liveEvents[0].LiveEvents.First();
            // The live event must be addressed to the requesting client id, and its first entry
            // must be the monitored camera's person.
            Assert.Equal(client, liveEvents[0].RecipientId);
            Assert.Equal(monitored, person.Device);
            Assert.Equal(LiveEventType.Person, person.LiveEventType);

            // the other camera's new event is stored, and a send interval (3 s) later still no live event names it
            Assert.True(StartedPlugin.WaitFor(() => started.Events(other).Any(x => x.ObjectId == 43)));
            // Sleeping 4 s exceeds the 3 s send interval, so a live event for the other camera
            // would have had time to arrive before the final check.
            Thread.Sleep(4000);
            lock (liveEvents)
            {
                Assert.DoesNotContain(liveEvents.SelectMany(x => x.LiveEvents), x => x.Device == other);
            }
        }
    }
}
