/*
 * Tracks which clients want live events and forwards batches of events to them as messages
 * broadcast through the plugin's custom entity. Clients register or unregister through
 * RequestLiveEventMonitor, which updates a sender manager holding each client's device and type
 * selection and a clients manager built with a 10-second span. When the clients manager raises
 * ClientsRemovalRequired, the listed clients are dropped from both managers. The sender manager
 * calls back SendLiveEventsToClients with events grouped per client and
 * SendSoundEventsToAllClients for sound events. Each callback looks up the plugin entity on every
 * send and returns success or failure text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using PriviTec.LiveEventMonitor;
using NLog;
using static PriviTec.Log.PluginLoggerExtension;

namespace AICameraServer.LiveEventMonitor {
    public class HelperModule : ILiveEventMonitorModule {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly IEngine m_engine = null;
        private LiveEventSenderManager<Guid> m_liveEventSenderManager = null;
        private ClientsManager<Guid> m_liveEventMonitorClientsManager = null;


        private readonly BroadcastManager m_broadcastManager = null;
        public HelperModule(IEngine engine, BroadcastManager broadcastManager) {
            m_engine = engine;
            m_broadcastManager = broadcastManager;

            // The sender manager is handed both send callbacks, so all outgoing traffic from this
            // module starts there.
            m_liveEventSenderManager = new LiveEventSenderManager<Guid>(SendLiveEventsToClients, SendSoundEventsToAllClients, 10, TimeSpan.FromSeconds(3));
            m_liveEventMonitorClientsManager = new ClientsManager<Guid>(TimeSpan.FromSeconds(10));

            // Removing the handler before adding it keeps it attached only once.
            m_liveEventMonitorClientsManager.ClientsRemovalRequired -= OnClientsRemovalRequired;
            m_liveEventMonitorClientsManager.ClientsRemovalRequired += OnClientsRemovalRequired;
        }

        // Live events
        public LiveEventSender<Guid> CreateLiveEventSender(Guid deviceId) {
            return m_liveEventSenderManager.CreateLiveEventSender(deviceId);
        }
        /// <summary>
        /// Drops the per-device sender made by CreateLiveEventSender, using the same device id.
        /// </summary>
        public void RemoveLiveEventSender(Guid deviceId) {
            m_liveEventSenderManager.RemoveLiveEventSender(deviceId);
        }
        /// <summary>
        /// Returns an already-completed task; registration errors come back as Success false with
        /// the exception text, not as a thrown exception.
        /// </summary>
        public Task<LiveEventMonitorResponse> RequestLiveEventMonitor(LiveEventMonitorConfigurationModel configuration, Guid requestClientId) {
            m_logger.WriteDebug($"Enter, client id : {requestClientId}");

            if (configuration == null) {
                m_logger.WriteDebug("Failed to find Configuration");
                return Task.FromResult(new LiveEventMonitorResponse {
                    Success = false,
                    FailReason = "Failed to find Configuration",
                });
            }


            try {
                // Check for unregistration request
                if (!configuration.EventReceptionEnabled) {
                    // Disabled reception means unregistration: the client is removed from both
                    // managers so neither keeps state for it, and the call counts as a success.
                    m_liveEventSenderManager.RemoveClient(requestClientId);
                    m_liveEventMonitorClientsManager.RemoveClient(requestClientId);

                    return Task.FromResult(new LiveEventMonitorResponse {
                        Success = true,
                        FailReason = "",
                    });
                }


                // Registration must reach both managers: the sender manager gets the client's
                // devices, types and list types, and the clients manager starts tracking the
                // client.
                m_liveEventSenderManager.AddClient(requestClientId, new LiveEventMonitorConfiguration(configuration.Devices, configuration.Types, configuration.WbListTypes));
                m_liveEventMonitorClientsManager.AddClient(requestClientId);

                return Task.FromResult(new LiveEventMonitorResponse {
                    Success = true,
                });
            }
            catch (Exception ex) {
                m_logger.WriteError($"Exception {ex}");

                return Task.FromResult(new LiveEventMonitorResponse {
                    Success = false,
                    FailReason = $"Exception {ex}",
                });
            }
        }

        /// <summary>
        /// Keeps the two managers in step: any client that the clients manager asks to drop is
        /// removed from the sender manager too.
        /// </summary>
        private void OnClientsRemovalRequired(object sender, List<Guid> clientsToRemove) {
            foreach (var client in clientsToRemove) {
                m_liveEventSenderManager.RemoveClient(client);
                m_liveEventMonitorClientsManager.RemoveClient(client);
            }
        }

        /// <summary>
        /// Sends to all clients concurrently and waits for every send to finish. The result is true
        /// with an empty string only when each send succeeded; otherwise it is false with one line
        /// per failed client.
        /// </summary>
        private async Task<Tuple<bool, string>> SendLiveEventsToClients(Dictionary<Guid, ListLiveEvent> liveEventByTargetClient) {
            var task = await Task.WhenAll(liveEventByTargetClient.Select(async liveEventsByAClient => {
                var resultOfSendingLiveEvents = await SendLiveEventsToAClient(liveEventsByAClient.Key, liveEventsByAClient.Value);

                return new {
                    Client = liveEventsByAClient.Key,
                    Result = resultOfSendingLiveEvents
                }
                ;
            }));

            var failResults = task.Where(x => x.Result.Item1 != ResultOfSendingLiveEvents.Suceess);
            // An empty dictionary yields no results and so counts as success.
            if (!failResults.Any()) {
                return Tuple.Create(true, "");
            }

            // Each failure adds a line that starts with a newline, so two failures give "\nClient:
            // A, FailReason: x\nClient: B, FailReason: y".
            var failInfo = failResults.Aggregate("", (acc, x) => acc += $"\nClient: {x.Client}, FailReason: {x.Result.Item2}");
            return Tuple.Create(false, failInfo ?? "");
        }
        /// <summary>
        /// Outcome of one send; the caller treats any value other than Suceess as a failure.
        /// </summary>
        private enum ResultOfSendingLiveEvents {
            Suceess = 0,
            ClientNotFound,
            FailResponse,
            CustomEntityNotFound,
            Exception,
        }
        /// <summary>
        /// Runs synchronously and wraps its outcome in a completed task; an exception becomes an
        /// Exception result carrying the exception text instead of propagating.
        /// </summary>
        private Task<Tuple<ResultOfSendingLiveEvents, string>> SendLiveEventsToAClient(Guid client, ListLiveEvent liveEvents) {
            try {
                // Takes the first custom entity whose type matches the plugin type; if there is
                // none, nothing is broadcast.
                var pluginCustomEntity = m_engine.GetEntities(EntityType.CustomEntity)?.Select(x => x as CustomEntity).FirstOrDefault(x => x.CustomEntityType.Equals(AICameraCommon.Globals.PluginCustomEntityType));
                if (pluginCustomEntity == null) {
                    m_logger.WriteDebug("Failed to find plugin custom entity");
                    return Task.FromResult(Tuple.Create(ResultOfSendingLiveEvents.CustomEntityNotFound, "Failed to find plugin custom entity"));
                }

                // The message carries the batch id and names this client as recipient, while the
                // broadcast itself goes through the plugin entity's guid.
                var LiveEventMessage = new AICameraCommon.Models.CEMessage {
                    Id = liveEvents.Id,
                    Type = AICameraCommon.Models.CEType.LiveEvent,
                    Message = new AICameraCommon.Models.LiveEventCreatedMessage {
                        RecipientId = client,
                        LiveEvents = liveEvents.List_LiveEvent,
                    },
                };

                m_broadcastManager.BroadcastMessage(LiveEventMessage, pluginCustomEntity.Guid);

                return Task.FromResult(Tuple.Create(ResultOfSendingLiveEvents.Suceess, ""));
            }
            catch (System.Exception ex) {
                return Task.FromResult(Tuple.Create(ResultOfSendingLiveEvents.Exception, $"{ex}"));
            }
        }

        /// <summary>
        /// Reduces the inner outcome to a bool and puts "FailReason: " in front of any failure
        /// text.
        /// </summary>
        private async Task<Tuple<bool, string>> SendSoundEventsToAllClients(ListLiveEvent soundDetectorEventList) {
            var resultOfSendingSoundEvents = await SendSoundEventsToAllClientsInner(soundDetectorEventList);

            if (resultOfSendingSoundEvents.Item1 == ResultOfSendingLiveEvents.Suceess) {
                return Tuple.Create(true, "");
            }
            return Tuple.Create(false, "FailReason: " + resultOfSendingSoundEvents.Item2);
        }

        private Task<Tuple<ResultOfSendingLiveEvents, string>> SendSoundEventsToAllClientsInner(ListLiveEvent liveEvents) {
            try {
                var pluginCustomEntity = m_engine.GetEntities(EntityType.CustomEntity)?.Select(x => x as CustomEntity).FirstOrDefault(x => x.CustomEntityType.Equals(AICameraCommon.Globals.PluginCustomEntityType));
                if (pluginCustomEntity == null) {
                    m_logger.WriteDebug("Failed to find plugin custom entity");
                    return Task.FromResult(Tuple.Create(ResultOfSendingLiveEvents.CustomEntityNotFound, "Failed to find plugin custom entity"));
                }

                // Sound events are meant for everyone, so the recipient is Guid.Empty and the type
                // is SoundMessage instead of LiveEvent.
                var SoundMessage = new AICameraCommon.Models.CEMessage {
                    Id = liveEvents.Id,
                    Type = AICameraCommon.Models.CEType.SoundMessage,
                    Message = new AICameraCommon.Models.LiveEventCreatedMessage {
                        RecipientId = Guid.Empty,
                        LiveEvents = liveEvents.List_LiveEvent,
                    },
                };

                m_broadcastManager.BroadcastMessage(SoundMessage, pluginCustomEntity.Guid);

                return Task.FromResult(Tuple.Create(ResultOfSendingLiveEvents.Suceess, ""));
            }
            catch (System.Exception ex) {
                return Task.FromResult(Tuple.Create(ResultOfSendingLiveEvents.Exception, $"{ex}"));
            }
        }
    }


}
