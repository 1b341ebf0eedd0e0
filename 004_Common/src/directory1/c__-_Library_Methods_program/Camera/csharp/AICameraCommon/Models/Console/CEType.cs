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
        NotifyLicensePlateEventCreated
    }
}
