namespace PriviTec.Network
{
    /// <summary>
    /// An account (user id and password) of a camera
    /// </summary>
    public class AccountInfo
    {
        /// <summary>
        /// CgiProcessor writes Id into its logs as AccountId. Password only goes into the digest
        /// calculation there.
        /// </summary>
        public string Id { get; set; }

        public string Password { get; set; }
    }
}
