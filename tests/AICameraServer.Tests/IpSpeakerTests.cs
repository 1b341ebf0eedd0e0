using System;
using System.IO;
using System.Text;
using AICameraCommon;
using AICameraCommon.Utils;
using CameraStandIn;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Xunit;

namespace AICameraServer.Tests
{
    /// <summary>IP speaker actions: a client's custom action makes the started plug-in play a sound on the configured speaker.</summary>
    public class IpSpeakerTests
    {
        [Fact]
        public void SpeakerActionPlaysTheSoundOnTheConfiguredSpeakerAndAnUnknownSpeakerGetsNothing()
        {
            var requests = new StringWriter();
            int port = CameraCgiTests.FreePort();
            using var speaker = new CameraServer(port, CameraCgiTests.RepoFolder("stubs", "Camera", "sample"), requests);
            var sound = new SoundItem { SoundSourceKind = SoundSourceKind.AudioOut, Name = "door bell" };
            using var started = new StartedPlugin();
            started.Start();
            // the user adds the speaker to the running plug-in's configuration
            var role = started.Engine.GetEntity<Role>(started.RoleGuid);
            var config = role.SpecificConfiguration.DeserializeFromString<PluginConfig>();
            // UserId and Password are stored as Base64 of their UTF-8 bytes. The sound item added
            // here is the same object that both actions refer to.
            config.lstExternalDevice.Add(new ExternalDeviceInfo
            {
                IpAddr = $"127.0.0.1:{port}", MACAddr = "00:09:18:00:00:01", SpeakerType = "INDEPENDENT", Sounds = { sound },
                UserId = Convert.ToBase64String(Encoding.UTF8.GetBytes("admin")), Password = Convert.ToBase64String(Encoding.UTF8.GetBytes("pw"))
            });
            // The serialized configuration must be written back to the role to reach the running
            // plug-in; editing the deserialized copy alone changes nothing there.
            role.SpecificConfiguration = config.SerializeToString();

            // The unmatched MAC goes first; it must produce no request at all.
            foreach (string mac in new[] { "00:09:18:00:00:02", "00:09:18:00:00:01" })
            {
                started.Engine.ActionManager.SendAction(new CustomAction
                {
                    CustomActionType = Globals.IpSpeakerCustomActionDescrioptorGuid,
                    Payload = new DispatchIpSpeakerAction(mac, sound, Guid.NewGuid()).Serialize()
                });
            }

            Assert.True(StartedPlugin.WaitFor(() => requests.ToString().Contains("CONTROL")));
            // Splitting on '\n' leaves a trailing '\r' on CRLF lines, hence the TrimEnd below.
            // Assert.Single fails if the unmatched MAC also produced a play request.
            string played = Assert.Single(requests.ToString().Split('\n'), x => x.StartsWith("CONTROL"));
            Assert.Equal("CONTROL GET /stw-cgi/eventrules.cgi?msubmenu=audiooutfiles&action=control&Type=Play&Name=door%20bell", played.TrimEnd());
        }
    }
}
