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

        public CameraStatus()
        {
        }

        public CameraStatus(CameraStatus other)
            :this(other.Backlight, other.IRLed, other.DayNight, other.WiseStreamMode, other.MetadataSharing, other.SpotTemperatureReading, other.TargetLockMode,
                other.AutoTracking, other.UsingAutoTrackingFilter, other.ObjectTypeFilterPerson, other.ObjectTypeFilterVehicle, other.DynamicGOV,
                other.DynamicFPS, other.EncodingType, other.Profile, other.IsNotRecordProfile, other.IsEnabledAISupport)
        {
        }

        public CameraStatus(string backlight = null, string irLed = null, string dayNight = null, string wiseStreamMode = null, 
            bool metadataSharing = false, bool spotTemperatureReading = false, bool targetLockMode = false, bool autoTracking = false, 
            bool usingAutoTrackingFilter = false, bool objectTypeFilterPerson = false, bool objectTypeFilterVehicle = false, bool dynamicGOV = false,
            bool dynamicFPS = false, string encodingType = null, string profile = null, bool isNotRecordProfile = false, bool isEnabledAISupport = false)
        {
            Backlight = backlight;
            IRLed = irLed;
            DayNight = dayNight;
            WiseStreamMode = wiseStreamMode;
            MetadataSharing = metadataSharing;
            SpotTemperatureReading = spotTemperatureReading;
            TargetLockMode = targetLockMode;
            AutoTracking = autoTracking;
            UsingAutoTrackingFilter = usingAutoTrackingFilter;
            ObjectTypeFilterPerson = objectTypeFilterPerson;
            ObjectTypeFilterVehicle = objectTypeFilterVehicle;
            DynamicGOV = dynamicGOV;
            DynamicFPS = dynamicFPS;
            EncodingType = encodingType;
            Profile = profile;
            IsNotRecordProfile = isNotRecordProfile;
            IsEnabledAISupport = isEnabledAISupport;
        }
    }
}
