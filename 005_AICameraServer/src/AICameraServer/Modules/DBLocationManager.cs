/*
 * Maps an hour to the path of its event database under a root, and maps such a path back to its
 * hour. GetDBPathName builds root/year/month/day/name-HH from a time, and
 * ExtractDateFromDbFilePath parses those four path parts back into a time. ValidateDBFilePath
 * chains the two, so a file counts only if it sits exactly where its parsed hour would be placed.
 */
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Migration;
using ObmeLia.Persistence.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace AICameraServer.Modules
{
    /// <summary>
    /// Where the plug-in keeps its event databases: one per hour for all cameras,
    /// &lt;root&gt;/yyyy/MM/dd/eventDB-HH.db (the snapshots beside it, in "snapshot").
    /// </summary>
    public class DBLocationManager : DBLocationManagerBase
    {
        private static DBLocationManager instance = new DBLocationManager();
        public static DBLocationManager Instance { get { return instance; } }

        public override string GetDBPathName(string basePath, AICameraEvent aiCameraEvent)
        {
            return GetDBPathName(basePath, aiCameraEvent.CameraName, aiCameraEvent.EventDateTime);
        }

        public override string GetDBPathName(string basePath, Guid cameraId, DateTime dt)
        {
            // cameraId does not enter the path, so every camera of an hour resolves to the same
            // file.
            return Path.Combine(basePath,
                dt.ToString("yyyy", CultureInfo.InvariantCulture),
                dt.ToString("MM", CultureInfo.InvariantCulture),
                dt.ToString("dd", CultureInfo.InvariantCulture),
                Path.GetFileNameWithoutExtension(EventDatabaseFileName) + "-" + dt.ToString("HH", CultureInfo.InvariantCulture) + Path.GetExtension(EventDatabaseFileName));
        }

        public override bool ValidateDBFilePath(string basePath, string filePath)
        {
            DateTime dt = ExtractDateFromDbFilePath(filePath);
            // Rebuilding the path from the parsed hour and comparing full paths, ignoring case,
            // rejects a file that parses but lies under another root or has another base name.
            return dt != DateTime.MinValue && string.Equals(Path.GetFullPath(filePath), Path.GetFullPath(GetDBPathName(basePath, Guid.Empty, dt)), StringComparison.OrdinalIgnoreCase);
        }

        public override DateTime ExtractDateFromDbFilePath(string dbFilePath)
        {
            // The text after the last '-' is the hour: "name-07.db" gives "07". A name without '-'
            // yields the whole name, which then fails to parse.
            string hour = Path.GetFileNameWithoutExtension(dbFilePath).Split('-')[^1];
            string day = Path.GetDirectoryName(dbFilePath);
            string month = Path.GetDirectoryName(day);
            string year = Path.GetDirectoryName(month);
            string text = $"{Path.GetFileName(year)}/{Path.GetFileName(month)}/{Path.GetFileName(day)} {hour}";
            // An unparsable part gives DateTime.MinValue, which ValidateDBFilePath takes as
            // invalid. The parsed time has Unspecified kind.
            return DateTime.TryParseExact(text, "yyyy/MM/dd HH", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) ? dt : DateTime.MinValue;
        }

        public override IEnumerable<(string, DateTime)> GetDBFilesAndDateFromDBFilePath(string parentDir)
        {
            return DateDirectoryStrategies.Hierarchical(parentDir);
        }
    }
}
