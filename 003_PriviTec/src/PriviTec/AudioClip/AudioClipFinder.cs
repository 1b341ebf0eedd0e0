/*
 * Resolves where the audio clip of an event was saved through the injected location provider, then
 * reads the whole file. A null path or a missing file returns failure with a fixed reason. A read
 * exception is caught, logged, and returned as failure carrying the exception message. On success
 * the tuple holds the bytes and a null reason.
 */
using NLog;
using PriviTec.Log;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PriviTec.AudioClip
{
    /// <summary>
    /// Finds the audio clip (WAV) that the sound classification path saved for an event and returns its bytes.
    /// </summary>
    public class AudioClipFinder
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        private readonly IAudioSavedLocationProvider m_audioSavedLocationProvider;

        public AudioClipFinder(IAudioSavedLocationProvider audioSavedLocationProvider)
        {
            m_audioSavedLocationProvider = audioSavedLocationProvider;
        }

        public async Task<(bool isSuccess, byte[] contents, string failReason)> GetAudioClip(Guid deviceId, DateTime eventTime, string audioClipFileName)
        {
            var path = m_audioSavedLocationProvider.GetAudioClipPath(deviceId, eventTime, audioClipFileName);
            // A null path and a missing file give the same failure result. When the path is null,
            // the debug log prints an empty path.
            if (path == null || !File.Exists(path))
            {
                m_logger.WriteDebug($"Audio clip not found: {path}");
                return (false, null, "Audio clip not found");
            }

            try
            {
                return (true, await File.ReadAllBytesAsync(path), null);
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Failed to read the audio clip {path}: {e.Message}");
                return (false, null, e.Message);
            }
        }
    }
}
