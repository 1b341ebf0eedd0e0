using System;
using System.Collections.Generic;
using System.IO;

namespace ObmeLia.Persistence.Models
{
    /// <summary>
    /// A named group of licence plates (vehicle management).
    /// </summary>
    public class GroupItem
    {
        public int Id { get; set; }
        public string GroupName { get; set; }
        public EntityStates EntityState { get; set; }
        public List<LicensePlate> LicensePlates { get; set; } = new List<LicensePlate>();
        /// <summary>The cameras whose plates of the group raise its "{GroupName} Detected" event (vehicle configuration).</summary>
        public List<Guid> CameraIds { get; set; } = new List<Guid>();
    }

    public class LicensePlate
    {
        public int Id { get; set; }
        public string LicensePlateNumber { get; set; }
        public EntityStates EntityState { get; set; }
    }

    /// <summary>
    /// Row of the GroupItem table.
    /// </summary>
    public class GroupItemModel : DbModel
    {
        [PrimaryKey(AutoIncrement = true)]
        public int Id { get; set; }
        public string GroupName { get; set; }
    }

    /// <summary>
    /// Row of the LicensePlate table.
    /// </summary>
    public class LicensePlateModel : DbModel
    {
        [PrimaryKey(AutoIncrement = true)]
        public int Id { get; set; }
        public int GroupItemId { get; set; }
        public string LicensePlateNumber { get; set; }
    }

    public static class LicensePlateDBSettingsModel
    {
        public static string GetDefaultDBPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElmebexVisionPlugin", "LicensePlate.db");
        }
    }
}
