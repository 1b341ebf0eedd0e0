/*
 * Watches the engine's entity-invalidated events for one plugin role and, when that role changes,
 * reloads its configuration and arms a one-shot 30-second timer. When the timer fires and any
 * activated camera's feature collection reports an error, a FeatureChecker rechecks the cameras
 * and hands any new configuration to the save callback. Load must run before events have any
 * effect, and UnLoad detaches the handler and disposes the timer. The role, configuration, timer
 * and loaded flag are shared between event and timer threads under one lock.
 */
using System;
using System.Linq;
using System.Timers;
using AICameraCommon;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.WeakEventManagers;

namespace AICameraServer
{
    public class FeaturesCheckTimer
    {
        private readonly object m_lock = new object();

        private readonly IEngine m_engine;
        private readonly Guid m_pluginGuid;
        /// <summary>
        /// Receives the role, the new configuration and the InternalVersion captured before the
        /// asynchronous check started.
        /// </summary>
        private readonly Func<Role, PluginConfig, Guid, bool> m_funcSavePluginConfiguration;
        private readonly FeatureChecker m_featureChecker = new FeatureChecker();

        private bool m_isLoaded;
        private Role m_role;
        private PluginConfig m_pluginConfig;

        private Timer m_checkTimer;

        public FeaturesCheckTimer(IEngine engine, Guid pluginGuid, Func<Role, PluginConfig, Guid, bool> funcSavePluginConfiguration)
        {
            m_engine = engine;
            m_pluginGuid = pluginGuid;
            m_funcSavePluginConfiguration = funcSavePluginConfiguration;
        }

        public void Load()
        {
            lock (m_lock)
            {
                // Without an engine nothing is subscribed and m_isLoaded stays false, so later
                // timer ticks return at once.
                if (m_engine == null)
                {
                    return;
                }

                ((INotifyEntityInvalidated)m_engine).EntitiesInvalidated += EngineOnEntitiesInvalidated;
                m_isLoaded = true;
            }
        }

        public void UnLoad()
        {
            lock (m_lock)
            {
                if (m_engine != null)
                {
                    ((INotifyEntityInvalidated)m_engine).EntitiesInvalidated -= EngineOnEntitiesInvalidated;
                }

                if (m_checkTimer != null)
                {
                    m_checkTimer.Stop();
                    m_checkTimer.Close();
                    m_checkTimer = null;
                }

                m_isLoaded = false;
            }
        }

        private void EngineOnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e)
        {
            // The filter runs before the lock, so invalidations of other entities never contend
            // for it.
            if (!e.Entities.Any(x => x.EntityGuid == m_pluginGuid))
            {
                return;
            }

            lock (m_lock)
            {
                if (!m_isLoaded)
                {
                    return;
                }

                m_role = m_engine?.GetEntity(m_pluginGuid) as Role;
                // m_role has already been overwritten here, so a missing role makes later ticks
                // return early while m_pluginConfig keeps its old value.
                if (m_role?.SpecificConfiguration == null)
                {
                    return;
                }

                m_pluginConfig = SerializationHelper.DeserializeFromString<PluginConfig>(m_role.SpecificConfiguration);

                // The timer is created once; later invalidations only refresh the role and
                // configuration that the next tick reads.
                if (m_checkTimer == null)
                {
                    m_checkTimer = new Timer(30 * 1000);
                    // With AutoReset off, each Start yields one tick and the finally block re-arms
                    // it, so checks never overlap.
                    m_checkTimer.AutoReset = false;
                    m_checkTimer.Elapsed += CheckTimerOnElapsed;
                    m_checkTimer.Start();
                }
            }
        }

        private async void CheckTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            Role role;
            PluginConfig pluginConfig;
            Timer checkTimer;
            IEngine engine;

            // State is copied under the lock so the await below runs without holding it.
            lock (m_lock)
            {
                if (!m_isLoaded)
                {
                    return;
                }

                role = m_role;
                pluginConfig = m_pluginConfig;
                checkTimer = m_checkTimer;
                engine = m_engine;
            }

            if (checkTimer == null)
            {
                return;
            }

            try
            {
                if (role == null || pluginConfig == null)
                {
                    return;
                }

                // Returning here still runs the finally block, so polling continues every 30
                // seconds while no camera has errors.
                if (!pluginConfig.lstActivateCamera.Any(x => x.CameraSupportFeatureCollection.HasError))
                {
                    return;
                }

                Guid pluginConfigVersion = pluginConfig.InternalVersion;
                var newConfig = await m_featureChecker.CheckSupportedFunctionsOfCamerasHaveError(pluginConfig, engine);
                if (newConfig == null)
                {
                    return;
                }

                m_funcSavePluginConfiguration?.Invoke(role, newConfig, pluginConfigVersion);
            }
            catch (Exception)
            {
                // The check is retried when the timer elapses again.
            }
            finally
            {
                lock (m_lock)
                {
                    // UnLoad nulls m_checkTimer, so a tick that was running during UnLoad does not
                    // restart a closed timer.
                    if (m_isLoaded && m_checkTimer == checkTimer)
                    {
                        checkTimer?.Start();
                    }
                }
            }
        }
    }
}
