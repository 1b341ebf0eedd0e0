/*
 * Holds one app's image transfer settings: the object types it supports, the ones enabled, an
 * image quality that defaults to 45 and a base64 flag that defaults to on. The copy constructor
 * gives the new entry its own lists, so adding or removing types on the copy leaves the source
 * unchanged.
 */
using System.Collections.Generic;

namespace PriviTec.Models
{
    public class AppImageTransferEntry
    {
        public string AppName { get; set; }

        public List<string> SupportedObjectTypes { get; set; } = new List<string>();

        public List<string> EnabledObjectTypes { get; set; } = new List<string>();

        public int ImageQuality { get; set; } = 45;

        public bool Base64ObjectImage { get; set; } = true;

        public AppImageTransferEntry() { }

        public AppImageTransferEntry(AppImageTransferEntry other)
        {
            AppName = other.AppName;
            // A null list in the source becomes an empty list, so a copied entry never carries
            // null type lists.
            SupportedObjectTypes = other.SupportedObjectTypes != null ? new List<string>(other.SupportedObjectTypes) : new List<string>();
            EnabledObjectTypes = other.EnabledObjectTypes != null ? new List<string>(other.EnabledObjectTypes) : new List<string>();
            ImageQuality = other.ImageQuality;
            Base64ObjectImage = other.Base64ObjectImage;
        }
    }
}
