/*
 * Checks two SDK extension helpers: reading a camera's channel from its Guid, and raising a custom
 * event through the engine's action manager so that a subscriber receives its source, id and
 * message.
 */
using System;
using Genetec.Sdk;
using Genetec.Sdk.Events;
using SDKHelper;
using Xunit;

namespace AICameraServer.Tests
{
    public class SDKExtensionsTests
    {
        [Fact]
        public void ChannelIsReadFromTheCameraGuid()
        {
            // The first Guid group, 0000001a, is hexadecimal for 26, the channel that GetChannel
            // and TryGetChannel must both return.
            var camera = new Guid("0000001a-0000-0000-0000-000000000001");

            Assert.Equal(26u, camera.GetChannel());
            Assert.True(camera.TryGetChannel(out var channel));
            Assert.Equal(26u, channel);
        }

        [Fact]
        public void TriggerCustomEventReachesTheSubscribersWithTheMessage()
        {
            var engine = new Engine();
            var source = Guid.NewGuid();
            CustomEventInstance raised = null;
            engine.ActionManager.EventRaised += (sender, e) => raised = e as CustomEventInstance;

            engine.ActionManager.TriggerCustomEvent(source, 7, "<CEMessage/>");

            Assert.NotNull(raised);
            Assert.Equal("<CEMessage/>", raised.Message);
            Assert.Equal("7", raised.Id.ToString());
            Assert.Equal(source, raised.SourceGuid);
        }
    }
}
