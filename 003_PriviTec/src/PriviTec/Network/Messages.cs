namespace PriviTec.Network
{
    /// <summary>
    /// Processes the request messages of one <see cref="MessageType"/>
    /// </summary>
    public interface IMessageProcessor
    {
    }

    public class RequestMessage
    {
        public MessageType MessageTypeVal { get; set; }

        /// <summary>
        /// Set per message, so each message carries the processor that handles it.
        /// </summary>
        public IMessageProcessor MessageProcessor { get; set; }

        public AccountInfo AccountInfo { get; set; }
    }

    public class ResponseMessage
    {
    }

    /// <summary>
    /// A <see cref="CgiRequest"/> sent with one of its accounts
    /// </summary>
    public class CgiRequestMessage : RequestMessage
    {
        /// <summary>
        /// The account actually used is the inherited AccountInfo; this request's list holds every
        /// account it may be sent with.
        /// </summary>
        public CgiRequest CgiRequest { get; set; }

        /// <summary>
        /// Separate from CgiRequest.ContentsFormat, so the two may differ for one message.
        /// </summary>
        public ContentsFormat ContentsFormat { get; set; }
    }

    public class CgiResponseMessage : ResponseMessage
    {
        public CgiResponse CgiResponse { get; set; }
    }
}
