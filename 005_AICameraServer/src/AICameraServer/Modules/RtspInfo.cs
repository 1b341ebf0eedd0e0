/*
 * Holds an RTSP stream URL with its login credentials and a title.
 */
namespace AICameraServer
{
    public class RtspInfo
    {
        public string RtspUrl { get; set; }
        public string Id { get; set; }
        public string Password { get; set; }
        public string Title { get; set; }
    }
}
