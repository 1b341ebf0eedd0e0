/*
 * Starts the AI camera plug-in through StartedPlugin and checks that metadata from its AI cameras
 * ends up as stored events, while other cameras open no stream. Each test builds its own
 * StartedPlugin, adds cameras before Start, and polls with StartedPlugin.WaitFor because events
 * arrive on the plug-in's own threads. The stream list and the worker threads are read by
 * reflection, from private fields of the plug-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>The AI camera plug-in started in the stand-in Engine: metadata streams into the hourly event database.</summary>
    [Collection("persistence")]
    public class PluginStartTests
    {
        /// <summary>
        /// Reflection picks every non-null instance field of PluginModule typed Thread. The set
        /// therefore follows the fields the type declares, not a fixed list of names.
        /// </summary>
        private static Thread[] WorkerThreads(object plugin) => typeof(PluginModule)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(x => x.FieldType == typeof(Thread))
            .Select(x => (Thread)x.GetValue(plugin))
            .Where(x => x != null)
            .ToArray();

        [Fact]
        public void StartedPluginWritesThePersonEventOfItsAICameraAndDisposeStopsItsThreads()
        {
            using var started = new StartedPlugin();
            Guid camera = started.AddCamera(isAICamera: true);

            started.Start();

            Assert.True(StartedPlugin.WaitFor(() => started.Events(camera).Count > 0));
            var person = started.Events(camera)[0];
            Assert.Equal("Person", person.EventType);
            Assert.Equal(42, person.ObjectId);
            Assert.Equal(StartedPlugin.EventHour, person.EventDateTime);
            Assert.False(string.IsNullOrEmpty(person.Snapshot));

            var plugin = started.Plugin;
            // Nine is a lower bound on live worker threads after Start, not an exact count.
            Assert.True(WorkerThreads(plugin).Count(x => x.IsAlive) >= 9);
            started.DisposePlugin();
            // The array is read again from the same plugin object after DisposePlugin, and none of
            // its threads may still be alive.
            Assert.DoesNotContain(WorkerThreads(plugin), x => x.IsAlive);
        }

        [Fact]
        public void AICameraThatListsItsAppsAsTextWritesItsPersonEvent()
        {
            using var started = new StartedPlugin();
            Guid camera = started.AddCamera(isAICamera: true);
            // the app list in the line-based text format: "<appId>.Status=<status>"
            File.WriteAllText(Directory.GetFiles(started.Folder, "apps.view", SearchOption.AllDirectories).Single(), "WiseAI.Status=Running\r\n");

            started.Start();

            Assert.True(StartedPlugin.WaitFor(() => started.Events(camera).Count > 0));
        }

        [Fact]
        public void CameraThatIsNoAICameraOpensNoStream()
        {
            using var started = new StartedPlugin();
            Guid notAICamera = started.AddCamera(isAICamera: false);
            Guid aiCamera = started.AddCamera(isAICamera: true);

            started.Start();

            // both streams were asked for at the start; once the AI camera's event is stored, the other one's would be too
            Assert.True(StartedPlugin.WaitFor(() => started.Events(aiCamera).Count > 0));
            // The fixed sleep gives a stream on the non-AI camera time to store an event, had one
            // been opened. An empty list after the sleep is the evidence that none was opened.
            Thread.Sleep(3000);
            Assert.Empty(started.Events(notAICamera));
        }

        [Fact]
        public void CameraWhoseAISearchIsTurnedOffClosesItsStreamAndOpensItAgainWhenTurnedOn()
        {
            using var started = new StartedPlugin();
            Guid camera = started.AddCamera(isAICamera: true);
            started.Start();
            Assert.True(StartedPlugin.WaitFor(() => started.Events(camera).Count > 0));
            // Each open stream has one entry in the plug-in's private metadata module list, so its
            // count is the number of streaming cameras.
            int Streams() => started.Field<System.Collections.ICollection>("lstAICameraMetadataModule").Count;

            started.Reconfigure(x => x.lstActivateCamera[0].UseAISearch = false);
            Assert.True(StartedPlugin.WaitFor(() => Streams() == 0));

            started.Reconfigure(x => x.lstActivateCamera[0].UseAISearch = true);
            Assert.True(StartedPlugin.WaitFor(() => Streams() == 1));
        }
    }
}
