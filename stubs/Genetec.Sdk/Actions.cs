// Stand-in for the Genetec Security Center SDK (Genetec.Sdk.Workflows, Genetec.Sdk.Events,
// Genetec.Sdk.Actions.CustomAction): the action manager builds events and raises them to its
// subscribers, and hands the custom actions that clients send to its listeners; a custom action carries
// its type and payload.
using System;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Entities.CustomEvents;
using Genetec.Sdk.Events;

namespace Genetec.Sdk.Workflows
{
    public class ActionManager
    {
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

        /// <summary>Raised for each custom action a client sends (the plug-ins that handle actions listen here).</summary>
        public event EventHandler<CustomAction> ActionReceived;

        /// <summary>Sends a client's custom action to the listening plug-ins.</summary>
        public void SendAction(CustomAction action) => ActionReceived?.Invoke(this, action);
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

namespace Genetec.Sdk.WeakEventManagers
{
    public interface INotifyEntityInvalidated
    {
        event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;
    }
}
