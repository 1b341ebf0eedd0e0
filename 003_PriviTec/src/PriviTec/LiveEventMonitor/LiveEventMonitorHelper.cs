/*
 * Holds the name strings that tag internal live event monitor messages, plus a response type that
 * carries a success flag and a failure reason.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Timers;

namespace PriviTec.LiveEventMonitor
{
    /// <summary>
    /// Message definition for internal use.
    /// </summary>
    public class LiveEventMonitorMessage
    {
        public static string LiveEventCreatedIndication = "Elmebex.LiveEventCreatedIndication";


        public static string LiveEventMonitorRequestMessage = "Elmebex.LiveEventMonitorRequestMessage";

        public static string LiveEventMonitorResponseMessage = "Elmebex.LiveEventMonitorResponseMessage";

    }

    public class LiveEventMonitorResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Starts empty rather than null, so readers can use it without a null check.
        /// </summary>
        public string FailReason { get; set; } = "";
    }
}
