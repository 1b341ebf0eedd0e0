using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using PriviTec.Log;

namespace PriviTec.Network
{
    /// <summary>
    /// Sends <see cref="CgiRequest"/>s to the cameras through the <see cref="CgiProcessor"/>:
    /// each request is tried with each of its accounts until one succeeds.
    /// </summary>
    public class CameraCgiService
    {
        #region Private Fields

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One processor per service instance. The HttpClient inside CgiProcessor is static, so
        /// every service shares it.
        /// </summary>
        private readonly CgiProcessor m_cgiProcessor = new CgiProcessor();

        #endregion

        #region Public Methods

        public Task<CgiResponse> GetCgiString(CgiRequest cgiRequest)
        {
            return GetCgiString(cgiRequest, CancellationToken.None);
        }

        /// <summary>
        /// Sends the request; returns the response of the first account that succeeds, else that of the last one,
        /// or null when nothing was sent.
        /// </summary>
        public async Task<CgiResponse> GetCgiString(CgiRequest cgiRequest, CancellationToken ct)
        {
            CgiResponse cgiResponse = null;
            // Accounts are tried in list order. An empty list sends nothing and returns null.
            foreach (var accountInfo in cgiRequest.AccountInfoList)
            {
                // The token is checked only between accounts. A send in progress is not
                // interrupted by it.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                var message = new CgiRequestMessage()
                {
                    MessageTypeVal = MessageType.Cgi,
                    MessageProcessor = m_cgiProcessor,
                    AccountInfo = accountInfo,
                    CgiRequest = cgiRequest,
                    ContentsFormat = cgiRequest.ContentsFormat,
                };
                var responseMessage = await CameraHttpClient.SendMessage(message) as CgiResponseMessage;
                // A null response message keeps the earlier response, so a later account that got
                // no answer does not hide the last real one.
                cgiResponse = responseMessage?.CgiResponse ?? cgiResponse;
                if (cgiResponse?.Success == true)
                {
                    break;
                }
                // Reached for every account that did not succeed, including the last. cgiResponse
                // can still be null here.
                m_logger.WriteDebug($"CGI request failed | Url={cgiRequest.Url}, AccountId={accountInfo.Id}, ErrorStatus={cgiResponse?.ErrorStatus}");
            }

            return cgiResponse;
        }

        /// <summary>
        /// Sends the requests one after another; the responses come in the order of the requests.
        /// </summary>
        public async Task<List<CgiResponse>> GetCgiStringListBulk(List<CgiRequest> cgiRequests, CancellationToken ct)
        {
            // Capacity only. The list can end up shorter when cancellation stops the loop.
            var responses = new List<CgiResponse>(cgiRequests.Count);
            foreach (var cgiRequest in cgiRequests)
            {
                if (ct.IsCancellationRequested)
                {
                    // After cancellation, responses[i] still belongs to cgiRequests[i], but only
                    // up to the point where the loop stopped.
                    break;
                }
                // An entry can be null when its request has no accounts.
                responses.Add(await GetCgiString(cgiRequest, ct));
            }
            return responses;
        }

        #endregion
    }
}
