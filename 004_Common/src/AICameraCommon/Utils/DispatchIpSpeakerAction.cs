/*
 * Message asking an IP speaker, identified by MAC address, to play a sound for a recipient Guid;
 * it travels as JSON through Serialize and Deserialize.
 */
using PriviTec.Log;
using Newtonsoft.Json;
using NLog;
using System;

namespace AICameraCommon.Utils
{   
    public class DispatchIpSpeakerAction
    {
        public string IpSpeakerMacAddress { get; set; }
        public string WamsMacAddress { get; set; }
        public SoundItem SoundItem { get; set; }
        public Guid RecipientGuid { get; set; }

        public DispatchIpSpeakerAction(string ipSpeakerMacAddress, SoundItem soundItem, Guid recipientGuid)
        {
            this.IpSpeakerMacAddress = ipSpeakerMacAddress;
            this.SoundItem = soundItem;
            this.RecipientGuid = recipientGuid;
        }

        public static DispatchIpSpeakerAction Deserialize(string payload)
        {
            if(string.IsNullOrEmpty(payload))
            {
                return null;
            }

            // Json.NET builds the object through the constructor by matching parameter names, then
            // sets WamsMacAddress from its property.
            var action = JsonConvert.DeserializeObject<DispatchIpSpeakerAction>(payload);
            return action;
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
