using System;
using System.Text.RegularExpressions;

namespace ObmeLia.Persistence.Models
{
    /// <summary>
    /// Person ReID vector row of a sqlite-vec (vec0) table; EventDateTime as UTC Unix milliseconds.
    /// </summary>
    public class PersonVectorModel_1
    {
        public const int ReIDFeatureLength = 512;

        public string Guid { get; set; }
        [VectorLength(ReIDFeatureLength)]
        public float[] ReIDFeatures { get; set; }
        public int Gender { get; set; }
        public long EventDateTime { get; set; }
    }

    /// <summary>
    /// Face ReID vector row of a vec0 table.
    /// </summary>
    public class FaceVectorModel_1
    {
        public string Guid { get; set; }
        [VectorLength(PersonVectorModel_1.ReIDFeatureLength)]
        public float[] ReIDFeatures { get; set; }
        public int Gender { get; set; }
        public long EventDateTime { get; set; }
        public int FrontalScore { get; set; }
    }

    /// <summary>
    /// Person vector row of the camera-scoped tables of the hourly vector databases.
    /// </summary>
    public class PersonVectorModel : PersonVectorModel_1
    {
    }

    /// <summary>
    /// Face vector row of the camera-scoped tables of the hourly vector databases; the projected-face
    /// lookup of the search reads the rows of this version.
    /// </summary>
    public class FaceVectorModel : FaceVectorModel_1
    {
        public int Version { get; set; } = -100;
    }

    /// <summary>
    /// Names of the camera-scoped vector tables (PersonVector_&lt;camera&gt;, FaceVector_&lt;camera&gt;);
    /// the older single tables PersonVector_1 / FaceVector_1 count as such tables too.
    /// </summary>
    public static class VectorTableNameDefinition
    {
        private const string PersonPrefix = "PersonVector_";
        private const string FacePrefix = "FaceVector_";
        private static readonly Regex SuffixPattern = new Regex("^([0-9a-fA-F]{32}|1)$");

        public static string GetPersonVectorTableName(Guid cameraGuid) => PersonPrefix + cameraGuid.ToString("N");

        public static string GetFaceVectorTableName(Guid cameraGuid) => FacePrefix + cameraGuid.ToString("N");

        public static bool IsPersonVectorTableName(string tableName) => HasVectorTableSuffix(tableName, PersonPrefix);

        public static bool IsFaceVectorTableName(string tableName) => HasVectorTableSuffix(tableName, FacePrefix);

        private static bool HasVectorTableSuffix(string tableName, string prefix)
        {
            return tableName != null
                && tableName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && SuffixPattern.IsMatch(tableName.Substring(prefix.Length));
        }
    }
}
