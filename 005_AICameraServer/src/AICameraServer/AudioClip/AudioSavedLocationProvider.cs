/*
 * Builds the full path where a device's audio clip for an event time should be, by joining the
 * configured database path, the dated per-camera Sounds directory from DBLocationManagerSound and
 * the clip file name; the result is logged at debug level and then returned.
 */
using AICameraCommon;
using PriviTec.AudioClip;
using NLog;
using System;
using System.IO;
using static PriviTec.Log.PluginLoggerExtension;

namespace AICameraServer.AudioClip
{
    public class AudioSavedLocationProvider : IAudioSavedLocationProvider
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private readonly PluginConfig m_pluginConfig;

        public AudioSavedLocationProvider(PluginConfig pluginConfig)
        {
            m_pluginConfig = pluginConfig;
        }

        public string GetAudioClipPath(Guid deviceId, DateTime eventTime, string audioClipFileName)
        {
            // Without database settings there is no base path to build on, so callers get null
            // instead of a path.
            if (m_pluginConfig == null || m_pluginConfig.dBSettings == null)
            {
                return null;
            }

            string path = DBLocationManagerSound.GetCameraScopedDirectory(
                m_pluginConfig.dBSettings.DBPath, deviceId, eventTime, "Sounds");
            string result = Path.Combine(path, audioClipFileName);

            m_logger.WriteDebug("Search location: " + result);
            return result;
        }
    }
}
