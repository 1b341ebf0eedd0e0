/*
 * Variant of the speaker action that also names the OutputTargetItem to play to. It uses the same
 * JSON form plus that extra property, and hides the base Serialize and Deserialize with its own
 * versions.
 */
using PriviTec.Log;
using Newtonsoft.Json;
using NLog;
using System;

namespace AICameraCommon.Utils
{
    public class DispatchIpSpeakerActionForMaster : DispatchIpSpeakerAction
    {
        public OutputTargetItem OutputTargetItem { get; set; }
        public DispatchIpSpeakerActionForMaster(string ipSpeakerMacAddress, OutputTargetItem outputTargetItem, SoundItem soundItem, Guid recipientGuid)
            : base(ipSpeakerMacAddress, soundItem, recipientGuid)
        {
            this.IpSpeakerMacAddress = ipSpeakerMacAddress;
            this.OutputTargetItem = outputTargetItem;
            this.SoundItem = soundItem;
            this.RecipientGuid = recipientGuid;
        }


        /// <summary>
        /// Call this rather than the base Deserialize for such payloads. The base method builds a
        /// plain DispatchIpSpeakerAction and drops OutputTargetItem.
        /// </summary>
        public static new DispatchIpSpeakerActionForMaster Deserialize(string payload)
        {
            if (string.IsNullOrEmpty(payload))
            {
                return null;
            }

            var action = JsonConvert.DeserializeObject<DispatchIpSpeakerActionForMaster>(payload);
            return action;
        }

        public new string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
