/*
 * Lists SQLite .db files under a root directory and pairs each file with the date its location
 * encodes, for two layouts. Hierarchical takes the date from the last three folder names of the
 * directory holding the file (year, month, day). Flat takes it from an eight-digit year-month-day
 * suffix in the file name, looking only at the root's top level. A missing root gives an empty
 * sequence. Any file whose digits do not form a real calendar day is dropped instead of raising an
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObmeLia.Persistence.Migration
{
    public static class DateDirectoryStrategies
    {
        /// <summary>
        /// Only files in subdirectories are returned, because GetDirectories excludes parentDir
        /// itself. Every nesting level is searched, but a file is kept only when its own directory
        /// path ends in three numeric names.
        /// </summary>
        public static IEnumerable<(string FilePath, DateTime Date)> Hierarchical(string parentDir)
        {
            if (!Directory.Exists(parentDir))
                return Enumerable.Empty<(string, DateTime)>();

            return Directory.GetDirectories(parentDir, "*", SearchOption.AllDirectories)
                .SelectMany(dir => Directory.EnumerateFiles(dir, "*.db")
                    .Select(file => (file, date: TryParseHierarchicalDate(dir))))
                .Where(x => x.date.HasValue)
                .Select(x => (x.file, x.date.Value));
        }

        public static IEnumerable<(string FilePath, DateTime Date)> Flat(string parentDir)
        {
            if (!Directory.Exists(parentDir))
                return Enumerable.Empty<(string, DateTime)>();

            // The wildcard only narrows the listing. TryParseFlatDate's regex still requires
            // exactly eight digits right before ".db".
            return Directory.EnumerateFiles(parentDir, "*_????????.db", SearchOption.TopDirectoryOnly)
                .Select(file => (file, date: TryParseFlatDate(file)))
                .Where(x => x.date.HasValue)
                .Select(x => (x.file, x.date.Value));
        }

        /// <summary>
        /// Splits the directory path on the platform separator and keeps its last three segments in
        /// their original order, as year, month and day. A path with fewer than three segments
        /// fails the length check and yields null.
        /// </summary>
        private static DateTime? TryParseHierarchicalDate(string path)
            => path.Split(Path.DirectorySeparatorChar)
                   .Reverse()
                   .Take(3)
                   .Reverse()
                   .ToArray()
                   .Apply(parts =>
                   {
                       return parts.Length == 3 &&
                              int.TryParse(parts[0], out int year) &&
                              int.TryParse(parts[1], out int month) &&
                              int.TryParse(parts[2], out int day)
                              ? TryCreateDate(year, month, day)
                              : null;
                   });

        private static DateTime? TryParseFlatDate(string filePath)
        {
            var match = Regex.Match(filePath, @"_(\d{8})\.db$");
            // The eight digits are sliced as four for the year, then two each for the month and
            // the day.
            return match.Success
                ? match.Groups[1].Value.Apply(dateStr =>
                    dateStr?.Length == 8 &&
                    int.TryParse(dateStr.Substring(0, 4), out int year) &&
                    int.TryParse(dateStr.Substring(4, 2), out int month) &&
                    int.TryParse(dateStr.Substring(6, 2), out int day)
                        ? TryCreateDate(year, month, day)
                        : null)
                : (DateTime?)null;
        }

        /// <summary>
        /// The DateTime constructor throws on impossible values such as a month of 13 or a day
        /// beyond the month's length. Returning null lets the callers filter those files out.
        /// </summary>
        private static DateTime? TryCreateDate(int y, int m, int d)
        {
            try { return new DateTime(y, m, d); }
            catch { return null; }
        }

        /// <summary>
        /// Passes a value into a lambda so each parse can stay a single expression.
        /// </summary>
        private static TResult Apply<T, TResult>(this T value, Func<T, TResult> func) => func(value);
    }
}
