/*
 * Defines string identifiers for camera commands and features as constants on small classes. Most
 * classes also carry MultiLangId, an ordered array of localization keys that name the feature and,
 * for toggles, an On or Off state. A few classes carry ValuesAvailable with the accepted values
 * instead. The Ids are const, so their text is compiled into each caller, and changing one
 * requires rebuilding the callers.
 */
namespace PriviTec.Models
{
    public class HeaterOn
    {
        public const string Id = "HeaterOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_HEATER", "IDS_CMS_ON" };
    }
    public class HeaterOff
    {
        public const string Id = "HeaterOff";
        public static readonly string[] MultiLangId = { "IDS_CMS_HEATER", "IDS_CMS_OFF" };
    }

    /// <summary>
    /// Has the same localization keys as HeaterOn but a distinct Id, so the label alone cannot tell
    /// the two heater commands apart.
    /// </summary>
    public class HeaterOn_SystemCGI
    {
        public const string Id = "HeaterOn_SystemCGI";
        public static readonly string[] MultiLangId = { "IDS_CMS_HEATER", "IDS_CMS_ON" };
    }
    public class HeaterOff_SystemCGI
    {
        public const string Id = "HeaterOff_SystemCGI";
        public static readonly string[] MultiLangId = { "IDS_CMS_HEATER", "IDS_CMS_OFF" };
    }

    /// <summary>
    /// A single command with one localization key and no Off counterpart.
    /// </summary>
    public class WiperOn
    {
        public const string Id = "WiperOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_WIPER" };
    }

    public class SpinningDryOn
    {
        public const string Id = "SpinningDryOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_SPINNING_DRY" };
    }

    public class AutoTrackingOn
    {
        public const string Id = "AutoTrackingOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_AUTOTRACKING", "IDS_CMS_ON" };
    }
    public class AutoTrackingOff
    {
        public const string Id = "AutoTrackingOff";
        public static readonly string[] MultiLangId = { "IDS_CMS_AUTOTRACKING", "IDS_CMS_OFF" };
    }

    /// <summary>
    /// Reuses the auto-tracking key and pairs it with a different second key instead of On or Off.
    /// </summary>
    public class AutoTrackingFilter
    {
        public const string Id = "AutoTrackingFilter";
        public static readonly string[] MultiLangId = { "IDS_CMS_AUTOTRACKING", "IDS_CMS_TYPE2" };
    }

    /// <summary>
    /// Each of the three focus commands has one key and no On/Off pair.
    /// </summary>
    public class SimpleFocus
    {
        public const string Id = "SimpleFocus";
        public static readonly string[] MultiLangId = { "IDS_CMS_SIMPLE_FOCUS" };
    }
    public class AutoFocus
    {
        public const string Id = "AutoFocus";
        public static readonly string[] MultiLangId = { "IDS_CMS_AUTO_FOCUS" };
    }
    public class InitializeFocus
    {
        public const string Id = "InitializeFocus";
        public static readonly string[] MultiLangId = { "IDS_CMS_INIT_FOCUS" };
    }

    public class MetadataShareOn
    {
        public const string Id = "MetadataShareOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_META_SHARE", "IDS_CMS_ON" };
    }
    public class MetadataShareOff
    {
        public const string Id = "MetadataShareOff";
        public static readonly string[] MultiLangId = { "IDS_CMS_META_SHARE", "IDS_CMS_OFF" };
    }

    public class TemperatureOverlayOn
    {
        public const string Id = "TemperatureOverlayOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_BODY_TEMPERATURE_DETECTION", "IDS_CMS_ON" };
    }
    public class TemperatureOverlayOff
    {
        public const string Id = "TemperatureOverlayOff";
        public static readonly string[] MultiLangId = { "IDS_CMS_BODY_TEMPERATURE_DETECTION", "IDS_CMS_OFF" };
    }

    /// <summary>
    /// Has no MultiLangId, unlike the DynamicGOV On and Off entries beside it.
    /// </summary>
    public class DynamicGOVNoRecordingProfileLimit
    {
        public const string Id = "DynamicGOVNoRecordingProfileLimit";
    }
    public class DynamicGOVOn
    {
        public const string Id = "DynamicGOVOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_DYNAMIC_GOV", "IDS_CMS_ON" };
    }
    public class DynamicGOVOff
    {
        public const string Id = "DynamicGOVOff";
        public static readonly string[] MultiLangId = { "IDS_CMS_DYNAMIC_GOV", "IDS_CMS_OFF" };
    }

    public class DynamicFPSNoRecordingProfileLimit
    {
        public const string Id = "DynamicFPSNoRecordingProfileLimit";
    }
    public class DynamicFPSOn
    {
        public const string Id = "DynamicFPSOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_DYNAMIC_FPS", "IDS_CMS_ON" };
    }
    public class DynamicFPSOff
    {
        public const string Id = "DynamicFPSOff";
        public static readonly string[] MultiLangId = { "IDS_CMS_DYNAMIC_FPS", "IDS_CMS_OFF" };
    }

    /// <summary>
    /// Backlight, IRLED, DayNight and the WiseStream entries hold one or two keys and no On or Off
    /// key.
    /// </summary>
    public class Backlight
    {
        public const string Id = "Backlight";
        public static readonly string[] MultiLangId = { "IDS_CMS_BACKLIGHT" };
    }
    public class IRLED
    {
        public const string Id = "IRLED";
        public static readonly string[] MultiLangId = { "IDS_CMS_IRLED" };
    }
    public class SpotTemperatureReading
    {
        public const string Id = "SpotTemperatureReading";
        public static readonly string[] MultiLangId = { "IDS_CMS_SPOT", "IDS_CMS_TEMPERATURE" };
        /// <summary>
        /// Only On and Off are listed as accepted values.
        /// </summary>
        public static readonly string[] ValuesAvailable = { "On", "Off" };
    }
    public class DayNight
    {
        public const string Id = "DayNight";
        public static readonly string[] MultiLangId = { "IDS_CMS_DAY_NIGHT", "IDS_CMS_MODE" };
    }
    public class WiseStream
    {
        public const string Id = "WiseStream";
        public static readonly string[] MultiLangId = { "IDS_CMS_WISE_STREAM", "IDS_CMS_MODE" };
    }

    /// <summary>
    /// Kept separate from WiseStream, with its own first key and the same MODE key.
    /// </summary>
    public class WiseStreamIII
    {
        public const string Id = "WiseStreamIII";
        public static readonly string[] MultiLangId = { "IDS_CMS_WISE_STREAM_III", "IDS_CMS_MODE" };
    }

    /// <summary>
    /// The zoom and focus movement ids carry no localization keys.
    /// </summary>
    public class ContinuousZoom
    {
        public const string Id = "ContinuousZoom";
    }
    public class RelativeZoom
    {
        public const string Id = "RelativeZoom";
    }

    public class ContinuousFocus
    {
        public const string Id = "ContinuousFocus";
    }
    public class RelativeFocus
    {
        public const string Id = "RelativeFocus";
    }

    public class TargetLockOn
    {
        public const string Id = "TargetLockOn";
        /// <summary>
        /// Lists On and Off as accepted values but has no MultiLangId.
        /// </summary>
        public static readonly string[] ValuesAvailable = { "On", "Off" };
    }

    /// <summary>
    /// OpenSDK 지원 카메라
    /// </summary>
    public class OpenSDKSupport
    {
        /// <summary>
        /// The Id text differs from the class name, so lookups must use this constant and not the
        /// class name.
        /// </summary>
        public const string Id = "OpenSDK";
    }

    /// <summary>
    /// This class and the ones after it hold only an Id, with no localization keys.
    /// </summary>
    public class OpenAppId
    {
        public const string Id = "OpenAppId";
    }

    public class SoundDetectDevice
    {
        public const string Id = "SoundDetectDevice";
    }

    public class AIBoxDevice
    {
        public const string Id = "AIBoxDevice";
    }
    /// <summary>
    /// MaxIVRuleLine and MaxIVRuleArea are ids only. No limit values are held for them here.
    /// </summary>
    public class MaxIVRuleLine
    {
        public const string Id = "MaxIVRuleLine";
    }
    public class MaxIVRuleArea
    {
        public const string Id = "MaxIVRuleArea";
    }

    public class VirtualChannel
    {
        public const string Id = "VirtualChannel";
    }
}
