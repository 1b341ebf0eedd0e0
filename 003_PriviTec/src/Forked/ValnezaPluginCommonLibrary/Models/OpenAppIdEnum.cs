namespace PriviTec.Models
{
    public enum OpenAppIdEnum
    {
        None,
        WiseAI,        // WiseAI
        FensafenRoadAI, // FensafenRoadAI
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
