/*
 * Lists camera behaviors. Some come as On/Off pairs, such as heater and auto tracking, and others
 * are single capabilities such as zoom and focus modes. UnDefined comes first, so it is the zero
 * default.
 */
using System.Collections.Concurrent;
using PriviTec.LiveEventMonitor;
using PriviTec.MetadataModule;
using Newtonsoft.Json;

namespace PriviTec.Models
{
    public enum BehaviorKind
    {
        /// <summary>
        /// Values are implicit and sequential, so reordering or inserting members renumbers every
        /// member after that point.
        /// </summary>
        UnDefined,
        HeaterOn,
        HeaterOff,
        WiperOn,
        SpinningDryOn,
        AutoTrackingOn,
        AutoTrackingOff,
        SimpleFocus,
        AutoFocus,
        MetadataShareOn,
        MetadataShareOff,
        TemperatureOverlayOn,
        TemperatureOverlayOff,
        WDR,
        IRLed,
        FishEye,
        RelativeZoom,
        ContinuousZoom,
        ContinuousFocus,
        RelativeFocus,
        SpotTemperatureReading,
        ObjectDetectionSupport,
        DynamicGOVOn,
        DynamicGOVOff,
        DynamicFPSOn,
        DynamicFPSOff,
    }
}
