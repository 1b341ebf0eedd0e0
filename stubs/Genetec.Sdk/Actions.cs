// Stand-in for the Genetec Security Center SDK (Genetec.Sdk.Workflows, Genetec.Sdk.Events,
// Genetec.Sdk.Actions.CustomAction, Genetec.Sdk.EventsArgs): the action manager builds events and raises
// them to its subscribers, and hands the custom actions that clients send to the Engine, which tells its
// listeners (Engine.ActionReceived); a custom action carries its type and payload.
using System;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Events;
using Genetec.Sdk.EventsArgs;

namespace Genetec.Sdk.Workflows
{
    public class ActionManager
    {
        private readonly Engine m_engine;

        internal ActionManager(Engine engine)
        {
            m_engine = engine;
        }

        /// <summary>Raised for each event a client raises (the host and the Security Center clients listen here).</summary>
        public event EventHandler<Event> EventRaised;

        public Event BuildEvent(EventType eventType, Guid entityGuid)
        {
            switch (eventType)
            {
                case EventType.CustomEvent:
                    return new CustomEventInstance { SourceGuid = entityGuid };
                default:
                    return null;
            }
        }

        public void RaiseEvent(Event e) => EventRaised?.Invoke(this, e);

        /// <summary>Sends a client's custom action to the plug-ins (they listen on Engine.ActionReceived).</summary>
        public void SendAction(CustomAction action) => m_engine.ReceiveAction(new ActionReceivedEventArgs(action));
    }
}

namespace Genetec.Sdk.Events
{
    public abstract class Event
    {
        /// <summary>The entity the event is raised on.</summary>
        public Guid SourceGuid { get; internal set; }
    }

    public class CustomEventInstance : Event
    {
        public CustomEventId Id { get; set; }

        public string Message { get; set; }
    }
}

namespace Genetec.Sdk.Actions.CustomAction
{
    public class CustomAction
    {
        public Guid CustomActionType { get; init; }

        public string Payload { get; init; }
    }
}

namespace Genetec.Sdk.EventsArgs
{
    public class ActionReceivedEventArgs : EventArgs
    {
        internal ActionReceivedEventArgs(CustomAction action)
        {
            Action = action;
        }

        /// <summary>The action received (the stand-in carries custom actions only).</summary>
        public CustomAction Action { get; }
    }
}

namespace Genetec.Sdk.WeakEventManagers
{
    public interface INotifyEntityInvalidated
    {
        event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;
    }
}
