/*
 * Describes external IP speaker devices: connection details, the output targets they can play to,
 * and the sounds they offer. Each type has a copy constructor, and ExternalDeviceInfo calls those
 * of OutputTargetItem and SoundItem, so copying a device copies its whole tree without sharing
 * list instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AICameraCommon
{
    public class ExternalDeviceInfo
    {
        public Guid Guid { get; set; }
        public string IpAddr { get; set; }
        public string MACAddr { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public string Description { get; set; }
        public string SpeakerType { get; set; }

        /// <summary>
        /// Both lists start empty, so a freshly built device can be copied; the copy constructor
        /// reads Count on them and would throw if either were null.
        /// </summary>
        public List<OutputTargetItem> OutputTargets { get; set; } = new List<OutputTargetItem>(0);
        public List<SoundItem> Sounds { get; set; } = new List<SoundItem>(0);

        public ExternalDeviceInfo()
        {
        }

        /// <summary>
        /// Copies the scalar fields directly and rebuilds each output target and sound through its
        /// own copy constructor, keeping the source order.
        /// </summary>
        public ExternalDeviceInfo(ExternalDeviceInfo other)
        {
            this.Guid = other.Guid;

            this.IpAddr = other.IpAddr;
            this.MACAddr = other.MACAddr;
            this.UserId = other.UserId;
            this.Password = other.Password;
            this.Description = other.Description;
            this.SpeakerType = other.SpeakerType;

            this.OutputTargets = new List<OutputTargetItem>(other.OutputTargets.Count);
            foreach (var target in other.OutputTargets)
            {
                this.OutputTargets.Add(new OutputTargetItem(target));
            }

            this.Sounds = new List<SoundItem>(other.Sounds.Count);
            foreach (var sound in other.Sounds)
            {
                this.Sounds.Add(new SoundItem(sound));
            }
        }
    }

    public class SoundItem
    {
        public SoundSourceKind SoundSourceKind { get; set; }
        public string Name { get; set; }
        public SoundItem()
        {
        }

        public SoundItem(SoundItem other)
        {
            this.SoundSourceKind = other.SoundSourceKind;
            this.Name = other.Name;
        }
    }

    public class OutputTargetItem
    {
        public OutputTargetKind OutputTargetKind { get; set; }
        public string Ip { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> Children { get; set; } = new List<string>(0);
        public OutputTargetItem()
        {
        }

        public OutputTargetItem(OutputTargetItem other)
        {
            this.OutputTargetKind = other.OutputTargetKind;
            this.Ip = other.Ip;
            this.Id = other.Id;
            this.Name = other.Name;
            // A new list holding the same strings, so adding or removing children on the copy
            // leaves the source list untouched.
            this.Children = new List<string>(other.Children);
        }
    }
}
