/*
 * Holds one app's sound classification settings: the sound types it supports and the ones enabled.
 * The copy constructor gives the copy new lists, so editing the copy's types does not change the
 * source entry.
 */
using System.Collections.Generic;

namespace PriviTec.Models
{
    public class AppSoundClassificationEntry
    {
        public string AppName { get; set; }

        public List<string> SupportedSoundTypes { get; set; } = new List<string>();

        public List<string> EnabledSoundTypes { get; set; } = new List<string>();

        public AppSoundClassificationEntry() { }

        public AppSoundClassificationEntry(AppSoundClassificationEntry other)
        {
            AppName = other.AppName;
            // A null source list becomes an empty list, so the copy's lists are never null.
            SupportedSoundTypes = other.SupportedSoundTypes != null ? new List<string>(other.SupportedSoundTypes) : new List<string>();
            EnabledSoundTypes = other.EnabledSoundTypes != null ? new List<string>(other.EnabledSoundTypes) : new List<string>();
        }
    }
}
