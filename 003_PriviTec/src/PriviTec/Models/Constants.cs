/*
 * Holds string constants for building camera CGI requests and for camera support features. Because
 * these are const, the compiler copies their values into every assembly that uses them, so
 * changing one requires rebuilding those callers. Many feature ids are taken from the const Id of
 * a feature type, so the two always hold the same string. Some names share a value, such as the
 * several "Mode" parameters, and are told apart only by the submenu they are used with.
 */
namespace PriviTec.Models
{
    /// <summary>
    /// Names of the camera CGIs (attributes.cgi capabilities, submenus, parameters, values)
    /// and the ids of the camera support features they map to
    /// </summary>
    public static class Constants
    {
        #region CGI names and actions

        /// <summary>
        /// CGI names and the set and view actions that are combined with them in requests.
        /// </summary>
        public const string CGI_IMAGE_CGI_NAME = "Image";
        public const string CGI_MEDIA_CGI_NAME = "Media";
        public const string CGI_EVENTSOURCES_CGI_NAME = "EventSources";
        public const string CGI_VIEW_SET = "set";
        public const string CGI_VIEW_VIEW = "view";

        #endregion

        #region Data types of the attributes.cgi parameters

        /// <summary>
        /// Type tokens of parameters as attributes.cgi describes them, including the min and max
        /// bounds of a range.
        /// </summary>
        public const string CGI_DATA_TYPE_ENUM = "enum";
        public const string CGI_DATA_TYPE_INT = "int";
        public const string CGI_DATA_TYPE_CSV = "csv";
        public const string CGI_DATA_TYPE_MIN = "min";
        public const string CGI_DATA_TYPE_MAX = "max";

        #endregion

        #region AUX commands (the feature ids of the same name)

        /// <summary>
        /// Each AUX command equals the feature id of the same name below, so CGI_AUX_HEATERON and
        /// FEATURE_HEATER_ON hold the same string.
        /// </summary>
        public const string CGI_AUX_HEATERON = HeaterOn.Id;
        public const string CGI_AUX_HEATEROFF = HeaterOff.Id;
        public const string CGI_AUX_WIPERON = WiperOn.Id;
        public const string CGI_AUX_SPINNINGDRYON = SpinningDryOn.Id;

        #endregion

        #region Parameters

        /// <summary>
        /// Parameter names within a submenu. Three of them hold the same "Mode" string.
        /// </summary>
        public const string CGI_PARAM_OBJECTDETECTION = "ObjectDetection";
        public const string CGI_PARAM_TRACKING = "AutoTracking";
        public const string CGI_PARAM_DYNAMICGOV = "DynamicGOV";
        public const string CGI_PARAM_DYNAMICFPS = "DynamicFPS";
        public const string CGI_PARAM_DYNAMICGOVENABLE = "DynamicGOVEnable";
        public const string CGI_PARAM_DYNAMICFPSENABLE = "DynamicFPSEnable";
        public const string CGI_PARAM_WISESTREAM = "WiseStream";
        public const string CGI_PARAM_WISESTREAM_MODE = "Mode";
        public const string CGI_PARAM_NORECORDPROFILELIMITATION = "NoRecordProfileLimitation";
        public const string CGI_PARAM_COMPENSATIONMODE = "CompensationMode";
        public const string CGI_PARAM_DAYNIGHTMODE = "DayNightMode";
        /// <summary>
        /// The same "Mode" value as CGI_PARAM_WISESTREAM_MODE and CGI_PARAM_METADATASHARE_MODE, so
        /// a lookup by value alone cannot tell them apart.
        /// </summary>
        public const string CGI_PARAM_IRLED_MODE = "Mode";
        public const string CGI_PARAM_METADATASHARE_MODE = "Mode";
        public const string CGI_PARAM_ISFIXEDPROFILE = "IsFixedProfile";
        public const string CGI_PARAM_RECORDPROFILE = "RecordProfile";

        #endregion

        #region Submenus (the keys of CameraCGIRequestHelper.GetRequestKeyByRequest)

        /// <summary>
        /// These must match the keys of CameraCGIRequestHelper.GetRequestKeyByRequest. Renaming one
        /// here without changing the other breaks the key lookup.
        /// </summary>
        public const string CGI_SUBMENU_CAMERA = "Camera";
        public const string CGI_SUBMENU_IRLED = "IRLed";
        public const string CGI_SUBMENU_METADATASHARE = "Metadatashare";
        public const string CGI_SUBMENU_VIDEOPROFILE = "Videoprofile";
        public const string CGI_SUBMENU_VIDEOPROFILEPOLICY = "Videoprofilepolicy";
        public const string CGI_SUBMENU_WISESTREAM = "WiseStream";

        #endregion

        #region Values

        /// <summary>
        /// Values written to or compared against the parameters above.
        /// </summary>
        public const string CGI_VALUE_COMPENSATIONMODE_OFF = "Off";
        public const string CGI_VALUE_METADATASHARE_ALL = "All";

        #endregion

        #region Feature ids

        /// <summary>
        /// Most feature ids mirror a feature type's Id, so renaming that Id changes these values
        /// too.
        /// </summary>
        public const string FEATURE_AIBOXDEVICE = AIBoxDevice.Id;
        /// <summary>
        /// A literal rather than a feature type's Id, so it does not follow changes to
        /// AIBoxDevice.Id.
        /// </summary>
        public const string FEATURE_AIBOXSTARTSWITH = "AIB";
        public const string FEATURE_AUTOFOCUS = AutoFocus.Id;
        public const string FEATURE_AUTOTRACKING_ON = AutoTrackingOn.Id;
        public const string FEATURE_AUTOTRACKING_OFF = AutoTrackingOff.Id;
        public const string FEATURE_BACKLIGHT = Backlight.Id;
        public const string FEATURE_CONTINUOUSFOCUS = ContinuousFocus.Id;
        public const string FEATURE_CONTINUOUSZOOM = ContinuousZoom.Id;
        public const string FEATURE_DAYNIGHT = DayNight.Id;
        public const string FEATURE_DYNAMICFPS_ON = DynamicFPSOn.Id;
        public const string FEATURE_DYNAMICFPS_OFF = DynamicFPSOff.Id;
        public const string FEATURE_DYNAMICFPS_NORECORDING_PROFILELIMIT = DynamicFPSNoRecordingProfileLimit.Id;
        public const string FEATURE_DYNAMICGOV_ON = DynamicGOVOn.Id;
        public const string FEATURE_DYNAMICGOV_OFF = DynamicGOVOff.Id;
        public const string FEATURE_DYNAMICGOV_NORECORDING_PROFILELIMIT = DynamicGOVNoRecordingProfileLimit.Id;
        public const string FEATURE_HEATER_ON = HeaterOn.Id;
        public const string FEATURE_HEATER_OFF = HeaterOff.Id;
        /// <summary>
        /// The SystemCGI heater ids are separate constants from FEATURE_HEATER_ON and
        /// FEATURE_HEATER_OFF and can differ from them.
        /// </summary>
        public const string FEATURE_HEATER_ON_SYSTEMCGI = HeaterOn_SystemCGI.Id;
        public const string FEATURE_HEATER_OFF_SYSTEMCGI = HeaterOff_SystemCGI.Id;
        public const string FEATURE_IRLED = IRLED.Id;
        public const string FEATURE_MAXIVRULE_AREA = MaxIVRuleArea.Id;
        public const string FEATURE_MAXIVRULE_LINE = MaxIVRuleLine.Id;
        public const string FEATURE_METADATASHARE_ON = MetadataShareOn.Id;
        public const string FEATURE_METADATASHARE_OFF = MetadataShareOff.Id;
        public const string FEATURE_RELATIVEFOCUS = RelativeFocus.Id;
        public const string FEATURE_RELATIVEZOOM = RelativeZoom.Id;
        public const string FEATURE_SIMPLEFOCUS = SimpleFocus.Id;
        public const string FEATURE_SOUNDDETECTDEVICE = SoundDetectDevice.Id;
        /// <summary>
        /// Also a literal, unlike FEATURE_SOUNDDETECTDEVICE on the line above, which comes from a
        /// feature type.
        /// </summary>
        public const string FEATURE_SOUNDDETECTOR = "SoundDetector";
        public const string FEATURE_SPINNINGDRYON = SpinningDryOn.Id;
        public const string FEATURE_SPOTTEMPERATURE_READING = SpotTemperatureReading.Id;
        public const string FEATURE_VIRTUALCHANNEL = VirtualChannel.Id;
        public const string FEATURE_WIPERON = WiperOn.Id;
        public const string FEATURE_WISESTREAM = WiseStream.Id;
        public const string FEATURE_WISESTREAMIII = WiseStreamIII.Id;

        #endregion
    }
}
