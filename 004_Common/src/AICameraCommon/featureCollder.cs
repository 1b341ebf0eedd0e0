/*
 * Defines one class per camera feature, each holding the Id string that AttributesParser stores in
 * CameraSupportFeature.Id and that FindFeature and TrySetValues match exactly. Some Ids differ
 * from the XML names they come from, such as FISHEYE for DewarpedView and IR for IRLED. Some
 * classes also carry MultiLangId arrays of string keys, where On/Off pairs share the first key and
 * differ in the second, or ValuesAvailable arrays listing On and Off. Because each Id is const,
 * its text is compiled into every assembly that reads it, so changing one means rebuilding those
 * assemblies.
 */
namespace CameraSupportFeatureKind.Feature
{
    public class Fisheye
    {
        /// <summary>
        /// Stored when the Image group reports DewarpedView as true.
        /// </summary>
        public const string Id = "FISHEYE";
    }

    public class ObjectDetectionSupport
    {
        public const string Id = "ObjectDetectionSupport";
    }

    public class HeaterOn
    {
        /// <summary>
        /// Matched exactly and case-sensitively against the comma-separated AuxCommands tokens of
        /// the PTZ group, as are HeaterOff, WiperOn and SpinningDryOn.
        /// </summary>
        public const string Id = "HeaterOn";
        public static readonly string[] MultiLangId = { "IDS_CMS_HEATER", "IDS_CMS_ON" };
    }

    public class HeaterOff
    {
        public const string Id = "HeaterOff";
        public static readonly string[] MultiLangId = { "IDS_CMS_HEATER", "IDS_CMS_OFF" };
    }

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
    
    public class WDR
    {
        /// <summary>
        /// Stored with Values holding the BackLight options left after filtering, Off and/or WDR.
        /// </summary>
        public const string Id = "WDR";
    }

    public class IRLED
    {
        /// <summary>
        /// Stored when the Image group reports IRLED; the irled set action later fills its Values
        /// from an enum.
        /// </summary>
        public const string Id = "IR";
    }

    public class SpotTemperatureReading
    {
        public const string Id = "SpotTemperatureReading";
        /// <summary>
        /// The parser adds this feature with Values left null, so this array is separate from those
        /// Values.
        /// </summary>
        public static readonly string[] ValuesAvailable = { "On", "Off" };
    }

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
        /// Added together with the two AutoTracking features when Tracking is reported as
        /// supported.
        /// </summary>
        public static readonly string[] ValuesAvailable = { "On", "Off" };
    }
}
