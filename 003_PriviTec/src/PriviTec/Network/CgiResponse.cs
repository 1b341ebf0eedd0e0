using System;
using System.Net;

namespace PriviTec.Network
{
    /// <summary>
    /// The answer of a camera to a <see cref="CgiRequest"/> (the same instance that was sent)
    /// </summary>
    public class CgiResponse
    {
        public Guid Guid { get; set; }

        public string Ip { get; set; }

        public bool Success { get; set; }

        public HttpStatusCode ErrorStatus { get; set; }

        public string Contents { get; set; }

        /// <summary>
        /// Kept apart from Contents so a binary body never has to pass through a string.
        /// </summary>
        public byte[] BinaryContents { get; set; }

        public AccountInfo AccountInfo { get; set; }

        public CgiRequest CgiRequest { get; set; }
    }
}
