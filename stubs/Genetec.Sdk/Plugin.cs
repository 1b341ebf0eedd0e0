// Stand-in for the Genetec Security Center SDK (Genetec.Sdk.Plugin, Genetec.Sdk.EventsArgs): the plug-in
// base class with the lifecycle the host calls, and the descriptor the host creates a plug-in role from.
using System;
using System.Collections.Generic;
using Genetec.Sdk.EventsArgs;
using Genetec.Sdk.Queries;

namespace Genetec.Sdk.Plugin
{
    public abstract class PluginDescriptor
    {
        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract Guid PluginGuid { get; }

        /// <summary>The specific configuration of a new role of this plug-in.</summary>
        public abstract string SpecificDefaultConfig { get; }

        public virtual bool IsSingleInstance => false;
    }

    /// <summary>Binds a plug-in class to its descriptor.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginPropertyAttribute : Attribute
    {
        public PluginPropertyAttribute(Type descriptorType)
        {
            DescriptorType = descriptorType;
        }

        internal Type DescriptorType { get; }
    }

    public class PluginStateEntry
    {
        public PluginStateEntry(string entryName, string message)
        {
            EntryName = entryName;
            Message = message;
        }

        public string EntryName { get; }

        public string Message { get; }

        public bool IsWarning { get; init; }
    }

    public abstract class Plugin : IDisposable
    {
        #region Private Members
        private readonly Dictionary<Type, Func<object, object>> m_requestHandlers = new Dictionary<Type, Func<object, object>>();
        private Genetec.Sdk.Engine m_engine;
        #endregion

        /// <summary>The directory the plug-in runs in.</summary>
        public IEngine Engine => m_engine;

        /// <summary>The Guid of the plug-in's role.</summary>
        public Guid PluginGuid { get; private set; }

        /// <summary>The last state the plug-in reported (shown to the host's user).</summary>
        public PluginStateEntry State { get; private set; }

        #region Lifecycle the host calls

        protected abstract void OnPluginLoaded();

        protected abstract void OnPluginStart();

        protected abstract void OnQueryReceived(ReportQueryReceivedEventArgs args);

        protected virtual void OnQueryCancelled(ReportQueryCancelledEventArgs args)
        {
        }

        protected abstract void Dispose(bool disposing);

        #endregion

        protected void ModifyPluginState(PluginStateEntry pluginStateEntry)
        {
            State = pluginStateEntry;
        }

        protected void AddRequestHandler<TRequest, TResponse>(Func<TRequest, TResponse> handler)
        {
            lock (m_requestHandlers)
            {
                m_requestHandlers[typeof(TRequest)] = request => handler((TRequest)request);
            }
        }

        #region Host side

        /// <summary>Starts the loaded plug-in (Engine.LoadPlugin loads it).</summary>
        public void Start() => OnPluginStart();

        /// <summary>Hands a client's request to the handler the plug-in added for its type; null when there is none.</summary>
        public object HandleRequest(object request)
        {
            Func<object, object> handler;
            lock (m_requestHandlers)
            {
                m_requestHandlers.TryGetValue(request.GetType(), out handler);
            }
            return handler?.Invoke(request);
        }

        /// <summary>Unloads the plug-in: it receives no more queries, then disposes itself.</summary>
        public void Dispose()
        {
            ((ReportManager)m_engine?.ReportManager)?.Unregister(this);
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal void Load(Genetec.Sdk.Engine engine, Guid pluginGuid)
        {
            m_engine = engine;
            PluginGuid = pluginGuid;
            ((ReportManager)engine.ReportManager).Register(this);
            OnPluginLoaded();
        }

        internal void ReceiveQuery(ReportQueryReceivedEventArgs args) => OnQueryReceived(args);

        internal void CancelQuery(ReportQueryCancelledEventArgs args) => OnQueryCancelled(args);

        #endregion
    }
}

namespace Genetec.Sdk.EventsArgs
{
    public class ReportQueryReceivedEventArgs : EventArgs
    {
        internal ReportQueryReceivedEventArgs(int messageId, ReportQuery query, Guid querySource)
        {
            MessageId = messageId;
            Query = query;
            QuerySource = querySource;
        }

        public int MessageId { get; }

        public ReportQuery Query { get; }

        /// <summary>The client that sent the query; the plug-in hands it back with its results.</summary>
        public Guid QuerySource { get; }
    }

    public class ReportQueryCancelledEventArgs : EventArgs
    {
        internal ReportQueryCancelledEventArgs(int messageId, Guid queryId)
        {
            MessageId = messageId;
            QueryId = queryId;
        }

        public int MessageId { get; }

        public Guid QueryId { get; }
    }
}
