/*
 * Payload formats and message kinds, each starting with None at zero.
 */
namespace PriviTec.Network
{
    public enum ContentsFormat
    {
        None, 
        Json, 
        Binary,
        Xml,
        Unknown
    }

    public enum MessageType
    {
        None,
        Cgi,
        DownloadBinary
    }
}
