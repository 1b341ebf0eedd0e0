namespace PriviTec.Models
{
    /// <summary>
    /// Cgi is 0 and there is no "none" member, so a default FailureReason reads as Cgi.
    /// </summary>
    public enum FailureReason
    {
        /// <summary>
        /// CGI Response parse fail
        /// </summary>
        Cgi,
        /// <summary>
        /// ResponseStream parse fail
        /// </summary>
        Parse,
    }
}
