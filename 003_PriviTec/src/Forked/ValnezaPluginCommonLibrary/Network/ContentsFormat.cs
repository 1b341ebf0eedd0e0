namespace PriviTec.Network
{
    public enum ContentsFormat
    {
        None, 
        Json, 
        Binary
    }

    public enum MessageType
    {
        None,
        Cgi,
        DownloadBinary
    }
}
