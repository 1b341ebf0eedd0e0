/*
 * Holds a snapshot of a camera's current settings: string values for backlight, IR LED, day/night,
 * WiseStream mode, encoding type and profile, plus on/off flags for metadata sharing, temperature
 * reading, target lock, auto tracking and its filters, dynamic GOV and FPS, the record-profile
 * flag and AI support. Both non-default constructors end in the one with all-optional parameters,
 * which copies each argument into the property of the same name.
 */
namespace PriviTec.Models
{
    public class CameraStatus
    {
        public string Backlight { get; set; }
        public string IRLed { get; set; }
        public string DayNight { get; set; }
        public string WiseStreamMode { get; set; }
        public bool MetadataSharing { get; set; }
        public bool SpotTemperatureReading { get; set; }
        public bool TargetLockMode { get; set; }
        public bool AutoTracking { get; set; }
        public bool UsingAutoTrackingFilter { get; set; }
        public bool ObjectTypeFilterPerson { get; set; }
        public bool ObjectTypeFilterVehicle { get; set; }
        public bool DynamicGOV { get; set; }
        public bool DynamicFPS { get; set; }

        public string EncodingType { get; set; }
        public string Profile { get; set; }


        public bool IsNotRecordProfile { get; set; }

        /// <summary>
        /// AI Camera Get
        /// </summary>
        public bool IsEnabledAISupport { get; set; }

        /// <summary>
        /// With no arguments, C# picks this constructor over the all-optional one. Both leave every
        /// string null and every flag false.
        /// </summary>
        public CameraStatus()
        {
        }

        /// <summary>
        /// Passes every property of other, which must not be null, so the copy starts with
        /// identical values. The strings are shared, but strings cannot change in place.
        /// </summary>
        public CameraStatus(CameraStatus other)
            :this(other.Backlight, other.IRLed, other.DayNight, other.WiseStreamMode, other.MetadataSharing, other.SpotTemperatureReading, other.TargetLockMode,
                other.AutoTracking, other.UsingAutoTrackingFilter, other.ObjectTypeFilterPerson, other.ObjectTypeFilterVehicle, other.DynamicGOV,
                other.DynamicFPS, other.EncodingType, other.Profile, other.IsNotRecordProfile, other.IsEnabledAISupport)
        {
        }

        /// <summary>
        /// Every parameter is optional, so named arguments can set a subset. For example, new
        /// CameraStatus(AutoTracking: true) leaves every string null and every other flag false.
        /// </summary>
        public CameraStatus(string Backlight = null, string IRLed = null, string DayNight = null, string WiseStreamMode = null, 
            bool MetadataSharing = false, bool SpotTemperatureReading = false, bool TargetLockMode = false, bool AutoTracking = false, 
            bool UsingAutoTrackingFilter = false, bool ObjectTypeFilterPerson = false, bool ObjectTypeFilterVehicle = false, bool DynamicGOV = false,
            bool DynamicFPS = false, string EncodingType = null, string Profile = null, bool IsNotRecordProfile = false, bool IsEnabledAISupport = false)
        {
            // The parameters share the property names, so this. is needed to assign the property
            // rather than assign the parameter to itself.
            this.Backlight = Backlight;
            this.IRLed = IRLed;
            this.DayNight = DayNight;
            this.WiseStreamMode = WiseStreamMode;
            this.MetadataSharing = MetadataSharing;
            this.SpotTemperatureReading = SpotTemperatureReading;
            this.TargetLockMode = TargetLockMode;
            this.AutoTracking = AutoTracking;
            this.UsingAutoTrackingFilter = UsingAutoTrackingFilter;
            this.ObjectTypeFilterPerson = ObjectTypeFilterPerson;
            this.ObjectTypeFilterVehicle = ObjectTypeFilterVehicle;
            this.DynamicGOV = DynamicGOV;
            this.DynamicFPS = DynamicFPS;
            this.EncodingType = EncodingType;
            this.Profile = Profile;
            this.IsNotRecordProfile = IsNotRecordProfile;
            this.IsEnabledAISupport = IsEnabledAISupport;
        }
    }
}
