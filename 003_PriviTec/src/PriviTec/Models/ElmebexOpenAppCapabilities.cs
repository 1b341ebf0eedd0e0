/*
 * Maps a nested JSON capability document with public fields that Newtonsoft binds by name. Each
 * channel lists apps, each app lists capabilities, and each capability holds an XPath, allowed
 * values and conditional dependencies.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriviTec.Models
{
    public class clOpenApp
    {
        public List<clMetaFrametCapability> metaFrameCapability;
    }

    public class clMetaFrametCapability
    {
        public string channel;
        public List<clAppCapability> appCapabilities;
    }

    public class clAppCapability
    {
        public string appId;
        public List<clCapability> capabilities;
    }

    public class clCapability
    {
        public string xPath;

        /// <summary>
        /// The JSON key "enum" is a C# keyword, so the attribute binds it to lstData here and in
        /// clDependency.
        /// </summary>
        [JsonProperty("enum")]
        public List<string> lstData;

        public List<clDependency> dependency;
    }

    public class clDependency
    {
        public string condition;

        [JsonProperty("enum")]
        public List<string> lstData;
    }
}
