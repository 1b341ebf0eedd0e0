/*
 * Console event kinds. Unkown is zero, the default of an unset field. The last four names share
 * values with Notify members, so parsing either name gives the same value.
 */
namespace AICameraCommon.Models
{
    public enum CEType
    {
        Unkown,
        ReportFeedback,
        NotifyPluginConfigurationChanged,
        NotifyPluginVehicleConfigurationChanged,
        NotifyLiveEventCreated,
        NotifyLiveEventMonitorClientsToRemove,
        NotifySoundEventCreated,
        NotifyLicensePlateEventCreated,

        // names the plug-ins send under
        PluginConfigurationChanged = NotifyPluginConfigurationChanged,
        PluginVehicleConfigurationChanged = NotifyPluginVehicleConfigurationChanged,
        LiveEvent = NotifyLiveEventCreated,
        SoundMessage = NotifySoundEventCreated
    }
}
