/*
 * Identifies open apps, with None at zero. It also records whether an app is installed, and
 * NotInstalled is the default.
 */
namespace PriviTec.Models
{
    public enum OpenAppIdEnum
    {
        None,
        WiseAI,        // WiseAI
        WisenetRoadAI, // WisenetRoadAI
        WiseBCR,       // WiseBCR
        ParkWatch,     // ParkWatch
        WiseSound      // WiseSound
    }

    public enum OpenAppStatus
    {
        NotInstalled,
        Installed
    }
}
