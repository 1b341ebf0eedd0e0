using System;
using System.Text;

namespace PriviTec.Utils
{
    /// <summary>
    /// The user ids and passwords of the cameras and external devices as the plug-in configuration keeps them.
    /// Nothing in this code base encrypts them, so they are kept in the plainest reversible form:
    /// the Base64 of their UTF-8 text.
    /// </summary>
    public static class StrongPW
    {
        public static string DecryptPassword(string encryptedPassword, string key = null)
        {
            if (string.IsNullOrEmpty(encryptedPassword))
            {
                return encryptedPassword;
            }

            return Encoding.UTF8.GetString(Convert.FromBase64String(encryptedPassword));
        }
    }
}
