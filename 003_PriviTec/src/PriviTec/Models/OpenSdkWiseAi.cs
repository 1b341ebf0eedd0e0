/*
 * Binds the WiseAI capability list, in which each entry flags whether image transfer and sound
 * classification are available, from lowercase JSON keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriviTec.Models
{
    public class OpenSdkWiseAi
    {
        [JsonProperty("capabilities")]
        public List<Capability> Capabilities { get; set; }

        public class Capability
        {
            [JsonProperty("imagetransfer")]
            public bool ImageTransfer { get; set; }

            [JsonProperty("soundclassification")]
            public bool SoundClassification { get; set; }
        }
    }
}
