/*
 * Immutable holder for one Digest answer: the constructor sets all eight read-only properties
 * once, so answering a new challenge, or sending with a higher nonce count, needs a new instance.
 */
namespace PriviTec.Network
{
    /// <summary>
    /// The values of an HTTP Digest authentication (RFC 2617) answer to a camera's challenge
    /// </summary>
    public class DigestAuthHeader
    {
        public DigestAuthHeader(string realm, string username, string password, string nonce, string qop, int nonceCount, string clientNonce, string opaque)
        {
            Realm = realm;
            Username = username;
            Password = password;
            Nonce = nonce;
            QualityOfProtection = qop;
            NonceCount = nonceCount;
            ClientNonce = clientNonce;
            Opaque = opaque;
        }

        public string Realm { get; }

        public string Username { get; }

        /// <summary>
        /// RFC 2617 builds the response hash from username, realm and password, so the password is
        /// kept here even though it is never sent itself.
        /// </summary>
        public string Password { get; }

        public string Nonce { get; }

        public string QualityOfProtection { get; }

        /// <summary>
        /// Kept as a number; RFC 2617 writes nc as eight hex digits, so 1 goes out as 00000001.
        /// </summary>
        public int NonceCount { get; }

        public string ClientNonce { get; }

        public string Opaque { get; }
    }
}
