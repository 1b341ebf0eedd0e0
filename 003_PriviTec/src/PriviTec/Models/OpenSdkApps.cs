/*
 * Binds a JSON list of open apps to typed objects: a count of installed apps and, for each app,
 * its ID and status. Status is read as text and mapped to the enum.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PriviTec.Models
{
    public class OpenSdkApps
    {
        [JsonProperty("InstalledApps")]
        public int InstalledApps { get; set; }

        [JsonProperty("Apps")]
        public List<App> Apps { get; set; }

        public class App
        {
            [JsonProperty("AppID")]
            public string AppId { get; set; }

            [JsonProperty("Status")]
            [JsonConverter(typeof(StringEnumConverter))]
            public OpenAppStatusEnum Status { get; set; }
        }
    }

    public enum OpenAppStatusEnum
    {
        NONE,
        UnInstalling,
        Installed,
        Installing,
        StartedNotRunning,
        Running,
        Stopped,
        Starting,
    }
}
