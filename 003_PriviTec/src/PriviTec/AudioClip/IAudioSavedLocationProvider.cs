/*
 * Contract that turns a device id, a timestamp and a clip file name into a path string.
 */
using System;

namespace PriviTec.AudioClip
{
    public interface IAudioSavedLocationProvider
    {
        string GetAudioClipPath(Guid deviceId, DateTime timestamp, string audioClipFileName);
    }
}
