/*
 * Exposes the current database schema version as major, minor and patch numbers through a single
 * shared instance.
 */
using AICameraCommon;
using ObmeLia.Persistence.Migration;
using System;

namespace AICameraServer.Migration
{
    public class DatabaseVersion : DatabaseVersionBase
    {
        /// <summary>
        /// Version.Parse reads "1.08.00" as Major 1, Minor 8, Build 0.
        /// </summary>
        private static readonly Version m_version = Version.Parse(CurrentVersion);
        private const string CurrentVersion = "1.08.00";

        private static DatabaseVersion instance = new DatabaseVersion();
        public static DatabaseVersion Instance { get { return instance; } }

        public override int MAJOR { get { return m_version.Major; } }

        public override int MINOR { get { return m_version.Minor; } }

        /// <summary>
        /// Build is -1 when the version string has only two parts, so a missing patch is reported
        /// as 0.
        /// </summary>
        public override int PATCH { get { return m_version.Build < 0 ? 0 : m_version.Build; } }

    }
}
