using System;
using System.Collections.Generic;

namespace PriviTec.Network
{
    /// <summary>
    /// A CGI request to a camera, with the accounts it may be sent with
    /// </summary>
    public class CgiRequest
    {
        public Guid Guid { get; set; }

        public string Ip { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// Starts empty rather than null, so accounts can be added without creating the list first.
        /// </summary>
        public List<AccountInfo> AccountInfoList { get; set; } = new List<AccountInfo>();

        public ContentsFormat ContentsFormat { get; set; }

        /// <summary>
        /// HTTP method; GET when empty
        /// </summary>
        public string Method { get; set; }

        public string Body { get; set; }

        public string ContentType { get; set; }
    }
}
