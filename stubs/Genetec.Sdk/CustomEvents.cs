// Stand-in for the Genetec Security Center SDK (Genetec.Sdk.Entities.CustomEvents): the system's custom
// events, kept in memory by the system configuration's custom event service.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Genetec.Sdk.Entities.CustomEvents
{
    public class CustomEvent
    {
        internal CustomEvent(string name, EntityType entityType)
        {
            Name = name;
            EntityType = entityType;
        }

        public int Id { get; internal set; }

        public string Name { get; }

        internal EntityType EntityType { get; }
    }

    public class CustomEventId
    {
        private readonly int m_id;

        public CustomEventId(int id)
        {
            m_id = id;
        }

        public override string ToString() => m_id.ToString();
    }

    public class CustomEventUpdateResult
    {
        public bool Success { get; internal set; }

        public int Id { get; internal set; }
    }

    public class CustomEventBuilder
    {
        private string m_name;
        private EntityType m_entityType;

        public CustomEventBuilder SetName(string name)
        {
            m_name = name;
            return this;
        }

        public CustomEventBuilder SetEntityType(EntityType entityType)
        {
            m_entityType = entityType;
            return this;
        }

        public CustomEvent Build() => new CustomEvent(m_name, m_entityType);
    }

    public class CustomEventService
    {
        private readonly object m_lock = new object();
        private readonly List<CustomEvent> m_customEvents = new List<CustomEvent>();
        private int m_lastId;

        public IEnumerable<CustomEvent> CustomEvents
        {
            get
            {
                lock (m_lock)
                {
                    return m_customEvents.ToList();
                }
            }
        }

        public CustomEventBuilder CreateCustomEventBuilder() => new CustomEventBuilder();

        /// <summary>Adds the custom event to the system and gives it its id.</summary>
        public CustomEventUpdateResult Add(CustomEvent customEvent)
        {
            lock (m_lock)
            {
                customEvent.Id = ++m_lastId;
                m_customEvents.Add(customEvent);
                return new CustomEventUpdateResult { Success = true, Id = customEvent.Id };
            }
        }

        public Task<CustomEvent[]> AddAsync(CustomEvent customEvent)
        {
            Add(customEvent);
            return Task.FromResult(new[] { customEvent });
        }

        public void Remove(CustomEvent customEvent)
        {
            lock (m_lock)
            {
                m_customEvents.Remove(customEvent);
            }
        }
    }
}
