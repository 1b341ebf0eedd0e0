/*
 * Defines the JSON shapes for sound classification: the sound types each channel offers, each
 * channel's enabled state and types, and a request that carries one channel's settings. All three
 * classes expose the JSON key "classTypes" as SoundTypes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriviTec.Models
{
    public class WiseAISoundClassificationOptionsResponse
    {
        /// <summary>
        /// Options arrive under "configurationOptions", while state arrives under "configurations".
        /// </summary>
        [JsonProperty("configurationOptions")]
        public List<WiseAISoundClassificationOption> SoundClassificationOptions { get; set; }
    }

    public class WiseAISoundClassificationOption
    {
        [JsonProperty("channel")]
        public int Channel { get; set; }

        /// <summary>
        /// Here and in the other two classes the key "classTypes" binds to SoundTypes, so a rename
        /// must keep the attribute.
        /// </summary>
        [JsonProperty("classTypes")]
        public List<string> SoundTypes { get; set; }
    }

    public class WiseAISoundClassificationStateResponse
    {
        [JsonProperty("configurations")]
        public List<WiseAISoundClassificationState> SoundClassification { get; set; }
    }

    public class WiseAISoundClassificationState
    {
        [JsonProperty("channel")]
        public int Channel { get; set; }

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("classTypes")]
        public List<string> SoundTypes { get; set; }
    }

    public class OpenAppSoundClassificationPutRequest
    {
        [JsonProperty("channel")]
        public int Channel { get; set; }

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("classTypes")]
        public List<string> SoundTypes { get; set; }
    }
}
