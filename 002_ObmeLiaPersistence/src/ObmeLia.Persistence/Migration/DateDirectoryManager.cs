/*
 * Gathers the valid database files from each parent directory and splits them by whether their
 * date equals today's UTC date. Files from today come first, in source order. All others, past or
 * future, follow newest first.
 */
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLia.Persistence.Migration {
    public static class DateDirectoryManager {
        public static (IEnumerable<string>, IEnumerable<string>) PartitionByToday(List<string> parentDirectories, DBLocationManagerBase dbLocationManager) {
            return parentDirectories.SelectMany(dir => dbLocationManager.GetDBFilesAndDateFromDBFilePath(dir).Where(x => dbLocationManager.ValidateDBFilePath(dir, x.Item1)))
                .ToLookup(x => x.Item2.Date == DateTime.UtcNow.Date)
                .Apply(lookup => (lookup[true].Select(x => x.Item1), lookup[false].OrderByDescending(x => x.Item2).Select(x => x.Item1)));
        }
    }
}
