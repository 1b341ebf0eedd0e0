/*
 * Builds the ordered list of migration steps needed to bring a database up from a given stored
 * version. Each step pairs the version it reaches with the function that performs it.
 */
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Migration;
using System.Collections.Generic;
using System.Data.SQLite;

namespace AICameraServer.Migration
{
    public class DatabaseMigrationManager : DatabaseMigrationManagerBase
    {
        public override List<(int, PerformMigrationFunc)> GetMigrationFunctions(int fromVersion)
        {
            var list = new List<(int, PerformMigrationFunc)>();

            // Version 0 starts at the 1.7.0 step. fromVersion is then moved to 1.7.0 so the next
            // check also matches, and the result holds both steps in order.
            if (fromVersion == 0)
            {
                int version = DatabaseVersion.Encode(1, 7, 0);
                list.Add((version, PerformMigrationForREIDFeatures));
                fromVersion = version;
            }

            // Any starting version other than 0 or 1.7.0 matches neither check, so an empty list
            // is returned.
            if (fromVersion == DatabaseVersion.Encode(1, 7, 0))
            {
                int version = DatabaseVersion.Encode(1, 7, 1);
                list.Add((version, AddGoodshotRelatedColumns));
            }

            return list;
        }
    }
}
