/*
 * Builds per-camera storage directories laid out as base, year, month, day, keyword and camera
 * guid. The base path can be replaced at runtime, and a lock keeps the setter and readers from
 * interleaving.
 */
using PriviTec.Contracts;
using System;
using System.Globalization;
using System.IO;

namespace AICameraServer.AudioClip
{
    public class DBLocationManagerSound : IDBLocationManagerSound
    {
        /// <summary>
        /// Empty until SetBasePath is called, so GetDBPathName called before that gives a relative
        /// path that starts at the year folder.
        /// </summary>
        private string m_basePath = "";
        private readonly object m_lock = new object();

        public string GetDBPathName(Guid cameraId,  DateTime dt, string keyWord)
        {
            return GetCameraScopedDirectory(GetBasePathWithLock(), cameraId, dt, keyWord);
        }

        /// <summary>
        /// Invariant culture makes the folders a four-digit year and two-digit month and day
        /// whatever the server locale is, so paths built here and through GetDBPathName agree.
        /// </summary>
        internal static string GetCameraScopedDirectory(string basePath, Guid cameraId, DateTime dt, string keyWord)
        {
            return Path.Combine(new[]
            {
                basePath,
                dt.ToString("yyyy", CultureInfo.InvariantCulture),
                dt.ToString("MM", CultureInfo.InvariantCulture),
                dt.ToString("dd", CultureInfo.InvariantCulture),
                keyWord,
                cameraId.ToString("D"),
            });
        }

        public void SetBasePath(string basePath)
        {
            lock (m_lock)
            {
                m_basePath = basePath;
            }
        }

        internal string GetBasePathWithLock()
        {
            lock (m_lock)
            {
                return m_basePath;
            }
        }
    }
}
