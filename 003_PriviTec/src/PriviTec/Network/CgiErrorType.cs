/*
 * Lists CGI call error outcomes with fixed numeric values; None, being zero, is the default value.
 */
namespace PriviTec.Network
{
    /// <summary>
    /// CGI 呼叫的錯誤類型
    /// </summary>
    public enum CgiErrorType
    {
        None = 0,
        Unauthorized = 1,
        Timeout = 2,
        AccountBlocked = 3,
        UnknownError = 4
    }
}
