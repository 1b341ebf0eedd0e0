/*
 * Sends camera requests one at a time through each message's own processor, passing the fixed
 * stage text "Initial" to CgiProcessor.Process. Any exception inside the try blocks becomes a null
 * result. Only CGI-type messages are processed, and the list method stops at the first failed CGI
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OneOf;

namespace PriviTec.Network
{
    public class CameraHttpClient
    {
        public static async Task<ResponseMessage> SendMessage(RequestMessage message)
        {
            ResponseMessage response = null;

            try
            {
                // Message types other than Cgi fall through with response still null.
                switch (message.MessageTypeVal)
                {
                    case MessageType.Cgi:
                        response = await ((CgiProcessor)message.MessageProcessor).Process((CgiRequestMessage)message, "Initial");
                        break;
                }

                return response;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the messages in list order, awaiting each before the next. An empty list makes the
        /// index-0 read below throw outside the try block, so that exception reaches the caller.
        /// </summary>
        public static async Task<List<ResponseMessage>> SendMessageList(List<RequestMessage> messageList)
        {
            var resList = new List<ResponseMessage>(messageList.Count);
            var number = messageList[0].AccountInfo.Id;
            var password = messageList[0].AccountInfo.Password;
            
            try
            {
                foreach (var message in messageList)
                {
                    var stopProceed = false;
                    switch (message.MessageTypeVal)
                    {
                        case MessageType.Cgi:
                            var responseCgi = await ((CgiProcessor)message.MessageProcessor).Process((CgiRequestMessage)message, "Initial");
                            resList.Add(responseCgi);
                            // The failing response is still kept in the list. For example, if the
                            // second of three messages fails, two responses are returned and the
                            // third is never sent.
                            if (responseCgi.CgiResponse == null || !responseCgi.CgiResponse.Success)
                            {
                                stopProceed = true;
                            }
                            break;

                        default:
                            // One non-CGI message discards the whole batch, including replies
                            // already received.
                            return null;
                    }

                    if (stopProceed)
                    {
                        break;
                    }
                }

                return resList;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
