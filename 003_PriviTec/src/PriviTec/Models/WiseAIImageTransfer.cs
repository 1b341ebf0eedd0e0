/*
 * Defines the JSON shapes for image transfer: the object types each channel offers, each channel's
 * current state, a second state shape with different key names, and a request that carries one
 * channel's settings. ResultObject reports an outcome with untyped data, a message and a success
 * flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriviTec.Models
{
    public class WiseAIImageTransferOptionsResponse
    {
        [JsonProperty("imageTransferOptions")]
        public List<WiseAIImageTransferOption> ImageTransferOptions { get; set; }
    }

    public class WiseAIImageTransferOption
    {
        [JsonProperty("channel")]
        public int Channel { get; set; }

        [JsonProperty("objectTypes")]
        public List<string> ObjectTypes { get; set; }
    }

    public class WiseAIImageTransferStateResponse
    {
        [JsonProperty("imageTransfer")]
        public List<WiseAIImageTransferState> ImageTransfer { get; set; }
    }

    public class WiseAIImageTransferState
    {
        [JsonProperty("base64ObjectImage")]
        public bool Base64ObjectImage { get; set; }

        [JsonProperty("channel")]
        public int Channel { get; set; }

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("imageQuality")]
        public int ImageQuality { get; set; }

        [JsonProperty("objectTypes")]
        public List<string> ObjectTypes { get; set; }
    }

    public class MetaImageTransferStateResponse
    {
        /// <summary>
        /// Binds the PascalCase key "MetaImageTransfer", unlike the camelCase keys of the WiseAI
        /// classes, but keeps the property name ImageTransfer.
        /// </summary>
        [JsonProperty("MetaImageTransfer")]
        public List<MetaImageTransferState> ImageTransfer { get; set; }
    }

    public class MetaImageTransferState
    {
        /// <summary>
        /// The JSON key "Base64ObjectImageEnable" maps to Base64ObjectImage, the same property name
        /// the WiseAI state uses.
        /// </summary>
        [JsonProperty("Base64ObjectImageEnable")]
        public bool Base64ObjectImage { get; set; }

        [JsonProperty("Channel")]
        public int Channel { get; set; }

        [JsonProperty("ObjectTypes")]
        public List<string> ObjectTypes { get; set; }
    }

    /// <summary>
    /// Uses the same camelCase keys as WiseAIImageTransferState except that it has no separate
    /// state list, so a state's values can be copied field by field into one request per channel.
    /// </summary>
    public class OpenAppImageTransferPutRequest
    {
        [JsonProperty("channel")]
        public int Channel { get; set; }

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("objectTypes")]
        public List<string> ObjectTypes { get; set; }

        [JsonProperty("imageQuality")]
        public int ImageQuality { get; set; }

        [JsonProperty("base64ObjectImage")]
        public bool Base64ObjectImage { get; set; }
    }

    public class ResultObject
    {
        /// <summary>
        /// Typed as object, so a reader must cast it to whatever type was stored.
        /// </summary>
        public object ResultData { get; set; }

        public string Message { get; set; }

        public bool IsSuccess { get; set; }
    }
}
