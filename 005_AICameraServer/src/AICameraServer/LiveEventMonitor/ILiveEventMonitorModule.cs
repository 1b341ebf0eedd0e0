/*
 * Contract for registering or unregistering a client for live event monitoring, answered
 * asynchronously with a response.
 */
using PriviTec.LiveEventMonitor;
using System;
using System.Threading.Tasks;

namespace AICameraServer.LiveEventMonitor
{
    public interface ILiveEventMonitorModule
    {
        Task<LiveEventMonitorResponse> RequestLiveEventMonitor(LiveEventMonitorConfigurationModel configuration, Guid requestClientId);
    }
}
