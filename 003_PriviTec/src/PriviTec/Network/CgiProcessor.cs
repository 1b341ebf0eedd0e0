/*
 * Sends CGI requests described by a CgiRequestMessage over one shared static HttpClient and turns
 * each outcome into a CgiResponseMessage whose CgiResponse carries Success, ErrorStatus and either
 * text or byte contents. Process builds the HttpRequestMessage, and SendWithDigestAuthAsync sends
 * it; on a 401 it answers the WWW-Authenticate challenge with an MD5 Digest Authorization header
 * on a cloned request. Successful responses are read as bytes or text according to ContentsFormat.
 * Failures go to ProcessFailedResponse, which may rewrite the URL from http to https and call
 * Process once more. Exceptions are mapped to status codes by the private Process overloads, and
 * most steps log debug lines keyed by request Guid and device IP.
 */
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PriviTec.Network
{
    /// <summary>
    /// Implements IMessageProcessor. It keeps no per-instance state: the client and logger are
    /// static, so every instance shares one connection pool and one timeout setting.
    /// </summary>
    public class CgiProcessor : IMessageProcessor
    {
        /// <summary>
        /// Runs once per type before first use, so the shared client and logger exist before any
        /// Process call reads them.
        /// </summary>
        static CgiProcessor()
        {
            m_logger = NLog.LogManager.GetCurrentClassLogger();
            m_httpClient = new System.Net.Http.HttpClient(
                new System.Net.Http.HttpClientHandler()
                {
                    ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (HttpRequestMessage httpRequestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2? cert, System.Security.Cryptography.X509Certificates.X509Chain? cetChain, System.Net.Security.SslPolicyErrors policyErrors) => { return true; }
                })
            {
                // HttpClient.Timeout applies to each SendAsync separately. One Process call can
                // make up to four sends: initial, digest retry, then both again on the HTTPS
                // retry. Worst case is therefore about 60 seconds. An expired timeout surfaces as
                // a TaskCanceledException, which Process maps to RequestTimeout.
                Timeout = TimeSpan.FromSeconds(15.0)
            };
        }
        /// <summary>
        /// Builds the shared key=value log context used when a request starts. AccountInfo is read
        /// with ?., so a missing account gives an empty AccountId instead of throwing.
        /// </summary>
        private static string BuildRequestContext(CgiRequestMessage message, string attemptType)
        {
            return
                $"RequestGuid={message.CgiRequest.Guid}, DeviceIp={message.CgiRequest.Ip}, " +
                "AccountId=" + message.AccountInfo?.Id + ", " +
                "Url=" + message.CgiRequest.Url + ", " +
                string.Format("ContentsFormat={0}, AttemptType={1}", message.ContentsFormat, attemptType);
        }

        /// <summary>
        /// Log context for a received response. Both response and its headers may be null; the
        /// status then prints as empty text and the length as "unknown".
        /// </summary>
        private static string BuildResponseContext(CgiRequestMessage message, HttpResponseMessage? response, string attemptType)
        {
            // ContentLength is the length announced in the headers, not the number of bytes
            // actually read. It stays null when the server sent no Content-Length, for example
            // with chunked transfer.
            string announcedContentLength = response?.Content?.Headers?.ContentLength.HasValue == true
                ? response.Content.Headers.ContentLength!.Value.ToString()
                : "unknown";

            return
                $"RequestGuid={message.CgiRequest.Guid}, DeviceIp={message.CgiRequest.Ip}, " +
                "AccountId=" + message.AccountInfo?.Id + ", " +
                "Url=" + message.CgiRequest.Url + ", " +
                string.Format("StatusCode={0} ({1}), ", (int?)response?.StatusCode, response?.StatusCode) +
                "ContentLength=" + announcedContentLength + ", " +
                "AttemptType=" + attemptType;
        }

        /// <summary>
        /// Log context for an exception path, recording the exception type and the HttpStatusCode
        /// it was mapped to, printed both as a number and as a name.
        /// </summary>
        private static string BuildExceptionContext(CgiRequestMessage message, Exception ex, HttpStatusCode status, string attemptType)
        {
            return
                $"RequestGuid={message.CgiRequest.Guid}, DeviceIp={message.CgiRequest.Ip}, " +
                "AccountId=" + message.AccountInfo?.Id + ", " +
                "Url=" + message.CgiRequest.Url + ", " +
                string.Format("ExceptionType={0}, MappedStatusCode={1} ({2}), ", ex.GetType().Name, (int)status, status) +
                "AttemptType=" + attemptType;
        }

        /// <summary>
        /// Entry point for one CGI call. attemptType only labels log lines: "Initial" from callers,
        /// "HttpsRetry" when ProcessFailedResponse re-enters after switching the URL scheme. Every
        /// thrown exception is caught and converted into a failed CgiResponse, so callers get a
        /// result object rather than an exception.
        /// </summary>
        public async Task<CgiResponseMessage> Process(CgiRequestMessage cgiRequestMessage, string attemptType = "Initial")
        {
            CgiResponseMessage cgiResponseMessage = null;
            // Started before any work so ElapsedMs in the success and exception logs covers
            // building, digest retry and content reading.
            var stopWatch = Stopwatch.StartNew();
            if (m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug($"CGI request started | {BuildRequestContext(cgiRequestMessage, attemptType)}");
            }
            try
            {
                var request = CreateHttpRequestMessage(cgiRequestMessage);
                // The AccountInfo! dereference throws NullReferenceException when no account is
                // attached. The general catch below maps that to InternalServerError because it is
                // not an HttpRequestException.
                var response = await SendWithDigestAuthAsync(m_httpClient, request, HttpCompletionOption.ResponseContentRead,
                    cgiRequestMessage.AccountInfo!.Id, cgiRequestMessage.AccountInfo.Password,
                    cgiRequestMessage.CgiRequest.Guid, cgiRequestMessage.CgiRequest.Ip);

                // Reached both for the first response and for the digest-retry response, so a 401
                // here means the digest credentials were also rejected.
                if (response.IsSuccessStatusCode == false)
                {
                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.WriteDebug($"CGI request returned non-success status | {BuildResponseContext(cgiRequestMessage, response, attemptType)}");
                    }

                    cgiResponseMessage = await ProcessFailedResponse(response, cgiRequestMessage, attemptType);
                }
                else
                {
                    if (response.Content is null)
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.WriteDebug(
                                $"CGI response content is null after successful status code | " +
                                $"{BuildResponseContext(cgiRequestMessage, response, attemptType)}"
                            );
                        }
                        return cgiResponseMessage!;
                    }
                    // Only Binary reads raw bytes; every other format, Json included, is read as a
                    // string.
                    if (cgiRequestMessage.ContentsFormat == ContentsFormat.Binary)
                    {
                        cgiResponseMessage = await CreateResponseWithBinaryContents(cgiRequestMessage, response);
                    }
                    else
                    {
                        cgiResponseMessage = await CreateResponseWithStringContents(cgiRequestMessage, response);
                    }

                    // Only adds a log line; the result is returned whether Success is true or
                    // false.
                    if (cgiResponseMessage?.CgiResponse?.Success == true)
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.WriteDebug(
                                $"CGI request succeeded | " +
                                $"{BuildResponseContext(cgiRequestMessage, response, attemptType)}, " +
                                $"ElapsedMs={stopWatch.ElapsedMilliseconds}"
                            );
                        }
                    }
                }
            }
            catch (AggregateException aggEx)
            {
                cgiResponseMessage = Process(aggEx, cgiRequestMessage, attemptType, stopWatch.ElapsedMilliseconds);
            }
            catch (TaskCanceledException canceledEx)
            {
                cgiResponseMessage = Process(new AggregateException(canceledEx), cgiRequestMessage, attemptType, stopWatch.ElapsedMilliseconds);
            }
            catch (Exception exception)
            {
                cgiResponseMessage = Process(exception, cgiRequestMessage, attemptType, stopWatch.ElapsedMilliseconds);
            }
            return cgiResponseMessage;
        }

        /// <summary>
        /// Wraps the body bytes in a successful CgiResponse. Contents is set to "" so string
        /// readers never see null, and ErrorStatus holds the actual 2xx status even on success.
        /// </summary>
        private async Task<CgiResponseMessage> CreateResponseWithBinaryContents(CgiRequestMessage cgiRequestMessage, HttpResponseMessage response)
        {
            byte[]? responseData = await response?.Content?.ReadAsByteArrayAsync();
            if (responseData is null)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug(
                        $"CGI response content is null after successful status code | " +
                        $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                        "Url=" + cgiRequestMessage.CgiRequest.Url + ", " +
                        string.Format("StatusCode={0} ({1}), ", (int)response.StatusCode, response.StatusCode) +
                        string.Format("ContentsFormat={0}", ContentsFormat.Binary)
                    );
                }
                // Failure shape for a null body: Success false, an empty byte array and empty
                // text, while still carrying the request, account and status for the caller.
                return new CgiResponseMessage()
                {
                    CgiResponse = new CgiResponse()
                    {
                        Guid = cgiRequestMessage.CgiRequest.Guid,
                        Ip = cgiRequestMessage.CgiRequest.Ip,
                        Success = false,
                        ErrorStatus = response!.StatusCode,
                        Contents = "",
                        BinaryContents = new byte[0],
                        AccountInfo = cgiRequestMessage.AccountInfo,
                        CgiRequest = cgiRequestMessage.CgiRequest
                    }
                };
            }
            else
            {
                CgiResponse responseMessage = new CgiResponse()
                {
                    Guid = cgiRequestMessage.CgiRequest.Guid,
                    Ip = cgiRequestMessage.CgiRequest.Ip,
                    Success = true,
                    ErrorStatus = response!.StatusCode,
                    Contents = "",
                    BinaryContents = responseData,
                    AccountInfo = cgiRequestMessage.AccountInfo,
                    CgiRequest = cgiRequestMessage.CgiRequest
                };

                CgiResponseMessage cgiResponseMessage = new CgiResponseMessage()
                {
                    CgiResponse = responseMessage
                };
                return cgiResponseMessage;
            }
        }

        /// <summary>
        /// String counterpart of the binary builder. ReadAsStringAsync decodes using the charset
        /// from the response Content-Type when one is present.
        /// </summary>
        private async Task<CgiResponseMessage> CreateResponseWithStringContents(CgiRequestMessage cgiRequestMessage, HttpResponseMessage response)
        {
            string responseData = await response?.Content?.ReadAsStringAsync();
            if (responseData is null)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug(
                        $"CGI response content is null after successful status code | " +
                        $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                        "Url=" + cgiRequestMessage.CgiRequest.Url + ", " +
                        string.Format("StatusCode={0} ({1}), ", (int)response.StatusCode, response.StatusCode) +
                        string.Format("ContentsFormat={0}", cgiRequestMessage.ContentsFormat)
                    );
                }
                // Unlike the binary version, BinaryContents is left unset here.
                return new CgiResponseMessage()
                {
                    CgiResponse = new CgiResponse()
                    {
                        Guid = cgiRequestMessage.CgiRequest.Guid,
                        Ip = cgiRequestMessage.CgiRequest.Ip,
                        Success = false,
                        ErrorStatus = response!.StatusCode,
                        Contents = "",
                        AccountInfo = cgiRequestMessage.AccountInfo,
                        CgiRequest = cgiRequestMessage.CgiRequest
                    }
                };
            }
            else
            {
                CgiResponse responseMessage = new CgiResponse()
                {
                    Guid = cgiRequestMessage.CgiRequest.Guid,
                    Ip = cgiRequestMessage.CgiRequest.Ip,
                    Success = true,
                    ErrorStatus = response!.StatusCode,
                    Contents = responseData,
                    AccountInfo = cgiRequestMessage.AccountInfo,
                    CgiRequest = cgiRequestMessage.CgiRequest
                };

                CgiResponseMessage cgiResponseMessage = new CgiResponseMessage()
                {
                    CgiResponse = responseMessage
                };
                return cgiResponseMessage;
            }
        }

        /// <summary>
        /// Decides what a non-success response becomes. It handles a 401 through a possible HTTPS
        /// retry and a 490 as a blocked account reported as Unauthorized; any other status is
        /// passed through unchanged as ErrorStatus.
        /// </summary>
        private async Task<CgiResponseMessage?> ProcessFailedResponse(HttpResponseMessage response, CgiRequestMessage cgiRequestMessage, string attemptType)
        {
            CgiResponseMessage? cgiResponseMessage = null;
            // Starts as the real status; the 401 and 490 branches may overwrite it, and it feeds
            // the failure response built at the end.
            HttpStatusCode errorStatus = response.StatusCode;

            if (m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug(
                    $"CGI failed response received | " +
                    $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                    "AccountId=" + cgiRequestMessage.AccountInfo?.Id + ", " +
                    "Url=" + cgiRequestMessage.CgiRequest.Url + ", " +
                    string.Format("StatusCode={0} ({1}), AttemptType={2}", (int)response.StatusCode, response.StatusCode, attemptType)
                );
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized) //401
            {
                errorStatus = HttpStatusCode.Unauthorized;
                // Passes only when the request ended on an https URI while the stored URL is http,
                // meaning the client followed a redirect to https.
                if (CheckAvailableReRequest(response, cgiRequestMessage))
                {
                    string originUrl = cgiRequestMessage.CgiRequest.Url;
                    // Mutates the caller's CgiRequest.Url in place, so the retried request and the
                    // returned CgiRequest both keep the https URL even if the retry fails.
                    ChangeHttpToHttps(cgiRequestMessage);

                    if (m_logger.IsDebugEnabled)
                    {
                        m_logger.WriteDebug(
                            $"CGI request HTTPS retry starting | " +
                            $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                            "AccountId=" + cgiRequestMessage.AccountInfo?.Id + ", " +
                            "AttemptType=" + attemptType + ", " +
                            "OriginalUrl=" + originUrl + ", " +
                            "RetryUrl=" + cgiRequestMessage.CgiRequest.Url
                        );
                    }
                    // Recursion stops after one level. The URL is now https, so a 401 in the retry
                    // fails CheckAvailableReRequest at the "already HTTPS" check.
                    cgiResponseMessage = await Process(cgiRequestMessage, "HttpsRetry");
                    if (cgiResponseMessage?.CgiResponse.Success == false)
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.WriteDebug(
                                $"CGI request HTTPS retry failed | " +
                                $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                                "AccountId=" + cgiRequestMessage.AccountInfo?.Id + ", Url=" + cgiRequestMessage.CgiRequest.Url + ", " +
                                string.Format("ErrorStatus={0} ({1}), ", (int)cgiResponseMessage.CgiResponse.ErrorStatus, cgiResponseMessage.CgiResponse.ErrorStatus) +
                                "Reason=RetryFailed"
                            );
                        }
                        // A failed retry is discarded so the code below builds the failure
                        // response. It reports errorStatus Unauthorized from the first attempt,
                        // not the retry's own status.
                        cgiResponseMessage = null;
                    }
                    else if (cgiResponseMessage is not null)
                    {
                        if (m_logger.IsDebugEnabled)
                        {
                            m_logger.WriteDebug(
                                $"CGI request HTTPS retry succeeded | " +
                                $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                                "AccountId=" + cgiRequestMessage.AccountInfo?.Id + ", " +
                                "Url=" + cgiRequestMessage.CgiRequest.Url
                            );
                        }
                    }
                }
            }
            else if (response.StatusCode == (HttpStatusCode)490) //ACCOUNT BLOCK
            {
                // 490 is not a standard HTTP code; it is reported to callers as Unauthorized, and
                // no retry is attempted.
                errorStatus = HttpStatusCode.Unauthorized;
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug(
                        $"CGI request account blocked (490) | " +
                        $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                        "AccountId=" + cgiRequestMessage.AccountInfo?.Id + ", " +
                        "Url=" + cgiRequestMessage.CgiRequest.Url + ", " +
                        "AttemptType=" + attemptType + ", " +
                        "Reason=AccountBlocked"
                    );
                }
            }

            if (cgiResponseMessage is null)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug(
                        $"CGI request failed with no successful retry | " +
                        $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                        "AccountId=" + cgiRequestMessage.AccountInfo?.Id + ", " +
                        "Url=" + cgiRequestMessage.CgiRequest.Url + ", " +
                        string.Format("AttemptType={0}, ErrorStatus={1} ({2}), Reason=NoRetry", attemptType, (int)errorStatus, errorStatus)
                    );
                }

                // Unlike the success builders, this failure response leaves AccountInfo unset.
                var responseMessage = new CgiResponse()
                {
                    Guid = cgiRequestMessage.CgiRequest.Guid,
                    Ip = cgiRequestMessage.CgiRequest.Ip,
                    Success = false,
                    ErrorStatus = errorStatus,
                    Contents = string.Empty,
                    CgiRequest = cgiRequestMessage.CgiRequest
                };

                return new CgiResponseMessage()
                {
                    CgiResponse = responseMessage
                };
            }

            if (m_logger.IsDebugEnabled && cgiResponseMessage is not null)
            {
                m_logger.WriteDebug(
                    $"CGI request re-process completed | " +
                    $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                    string.Format("ErrorStatus={0} ({1})", (int)errorStatus, errorStatus)
                );
            }

            return cgiResponseMessage;
        }

        /// <summary>
        /// Turns an AggregateException into a failed response. If any inner exception is a
        /// TaskCanceledException the status is RequestTimeout (408). Otherwise errorStatus stays
        /// OK, so callers must rely on Success being false rather than on the status. The defaults
        /// on attemptType and elapsedMs apply only when a caller omits them.
        /// </summary>
        private CgiResponseMessage Process(AggregateException aggEx, CgiRequestMessage cgiRequestMessage, string attemptType = "Initial", long elapsedMs = -1)
        {
            HttpStatusCode errorStatus = HttpStatusCode.OK;
            string reason = "UnknownAggregateException";
            string logMessage = "CGI request exception";

            if (aggEx.InnerExceptions.OfType<System.Threading.Tasks.TaskCanceledException>().Any())
            {
                errorStatus = HttpStatusCode.RequestTimeout;
                reason = "Timeout";
                logMessage = "CGI request timed out";
            }

            // Logged at error level regardless of the debug setting. Inner exception type names
            // are joined with "; ", for example "TaskCanceledException; IOException".
            m_logger.WriteError(
                $"{logMessage} | {BuildExceptionContext(cgiRequestMessage, aggEx, errorStatus, attemptType)}, " +
                "Reason=" + reason + ", " +
                "InnerExceptions=" + string.Join("; ", aggEx.InnerExceptions.Select(e => e.GetType().Name)) + ", " +
                string.Format("ElapsedMs={0}", elapsedMs)
            );

            var responseMessage = new CgiResponse()
            {
                Guid = cgiRequestMessage.CgiRequest.Guid,
                Ip = cgiRequestMessage.CgiRequest.Ip,
                Success = false,
                ErrorStatus = errorStatus,
                Contents = string.Empty,
                CgiRequest = cgiRequestMessage.CgiRequest
            };

            return new CgiResponseMessage()
            {
                CgiResponse = responseMessage
            };
        }

        /// <summary>
        /// General exception path. GetStatusCodeFromHttpRequestException picks the status, and the
        /// failed response mirrors the AggregateException overload.
        /// </summary>
        private CgiResponseMessage Process(Exception exception, CgiRequestMessage cgiRequestMessage, string attemptType = "Initial", long elapsedMs = -1)
        {
            HttpStatusCode errorStatus = GetStatusCodeFromHttpRequestException(exception);
            m_logger.WriteError(
                $"CGI request exception | {BuildExceptionContext(cgiRequestMessage, exception, errorStatus, attemptType)}, " +
                string.Format("ElapsedMs={0}", elapsedMs)
            );

            var responseMessage = new CgiResponse()
            {
                Guid = cgiRequestMessage.CgiRequest.Guid,
                Ip = cgiRequestMessage.CgiRequest.Ip,
                Success = false,
                ErrorStatus = errorStatus,
                Contents = string.Empty,
                CgiRequest = cgiRequestMessage.CgiRequest
            };

            return new CgiResponseMessage()
            {
                CgiResponse = responseMessage
            };
        }

        private bool CheckAvailableReRequest(HttpResponseMessage response, CgiRequestMessage cgiRequestMessage)
        {
            // response.RequestMessage.RequestUri reflects the last request HttpClient sent, which
            // after an automatic redirect is the redirect target rather than the original URL.
            if (response.RequestMessage!.RequestUri!.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase) == false)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug(
                        $"CGI re-request not available: response URI scheme is not HTTPS | " +
                        $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                        string.Format("ResponseUri={0}, ReRequestAvailable=false", response.RequestMessage.RequestUri)
                    );
                }
                return false;
            }

            // new Uri throws UriFormatException for a relative or malformed URL. That exception
            // escapes through ProcessFailedResponse into Process's general catch.
            Uri requestUrlUri = new Uri(cgiRequestMessage.CgiRequest.Url);
            if (requestUrlUri.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug(
                        $"CGI re-request not available: request URL is already HTTPS | " +
                        $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                        "Url=" + cgiRequestMessage.CgiRequest.Url + ", ReRequestAvailable=false"
                    );
                }
                return false;
            }

            if (requestUrlUri.Scheme.Equals("http", StringComparison.InvariantCultureIgnoreCase) == false)
            {
                if (m_logger.IsDebugEnabled)
                {
                    m_logger.WriteDebug(
                        $"CGI re-request not available: request URL scheme is neither HTTP nor HTTPS | " +
                        $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                        "Url=" + cgiRequestMessage.CgiRequest.Url + ", Scheme=" + requestUrlUri.Scheme + ", ReRequestAvailable=false"
                    );
                }
                return false;
            }

            if (m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug(
                    $"CGI re-request available: HTTP to HTTPS redirect detected | " +
                    $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                    "Url=" + cgiRequestMessage.CgiRequest.Url + ", ReRequestAvailable=true"
                );
            }
            return true;
        }

        private void ChangeHttpToHttps(CgiRequestMessage cgiRequestMessage)
        {
            var url = new Uri(cgiRequestMessage.CgiRequest.Url);
            string newUrl = "https://" + url.Host + url.PathAndQuery + url.Fragment;

            if (m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug(
                    $"CGI request URL changed to HTTPS | " +
                    $"RequestGuid={cgiRequestMessage.CgiRequest.Guid}, DeviceIp={cgiRequestMessage.CgiRequest.Ip}, " +
                    "OriginalUrl=" + cgiRequestMessage.CgiRequest.Url + ", " +
                    "RetryUrl=" + newUrl
                );
            }

            cgiRequestMessage.CgiRequest.Url = newUrl;
        }

        /// <summary>
        /// An empty or null Method falls back to GET; any other value is upper-cased, so "post"
        /// becomes POST. Accept is application/json only for the Json format.
        /// </summary>
        private HttpRequestMessage CreateHttpRequestMessage(CgiRequestMessage cgiRequestMessage)
        {
            string method = cgiRequestMessage.CgiRequest.Method;
            var httpRequestMessage = new HttpRequestMessage(string.IsNullOrEmpty(method) ? HttpMethod.Get : new HttpMethod(method.ToUpperInvariant()), cgiRequestMessage.CgiRequest.Url);
            if (cgiRequestMessage.ContentsFormat == ContentsFormat.Json)
            {
                httpRequestMessage.Headers.Add("Accept", "application/json");
            }
            else
            {
                httpRequestMessage.Headers.Add("Accept", "*/*");
            }

            string? body = cgiRequestMessage.CgiRequest.Body;
            // A body is attached only when non-empty, so GET requests without a body send no
            // Content headers at all.
            if (string.IsNullOrEmpty(body) == false)
            {
                // A null ContentType defaults to application/json, and the body is always encoded
                // as UTF-8.
                string contentType = cgiRequestMessage.CgiRequest.ContentType ?? "application/json";
                httpRequestMessage.Content = new StringContent(body!, Encoding.UTF8, contentType);
            }
            return httpRequestMessage;
        }

        /// <summary>
        /// Sends once without credentials and, only if the answer is 401, sends a cloned request
        /// with a Digest Authorization header built from that 401's challenge. Any other first
        /// status, success or failure, is returned as is. The second response is returned
        /// unchecked, so a still-401 result reaches ProcessFailedResponse.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithDigestAuthAsync(System.Net.Http.HttpClient client, HttpRequestMessage request, HttpCompletionOption httpCompletionOption,
            string username, string password, Guid requestGuid, string deviceIp)
        {
            if (m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug(
                    $"CGI request sending | " +
                    string.Format("RequestGuid={0}, DeviceIp={1}, AccountId={2}, ", requestGuid, deviceIp, username) +
                    string.Format("RequestUri={0}, AttemptType=Initial", request.RequestUri)
                );
            }

            // The clone must be made before the first send. An HttpRequestMessage cannot be sent
            // twice, and cloning also buffers the body so both messages can still read it.
            var newRequest = await CloneHttpRequestMessageAsync(request);
            HttpResponseMessage response = await client.SendAsync(request, httpCompletionOption);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            if (m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug(
                    $"CGI request 401 received, will retry with digest authentication | " +
                    string.Format("RequestGuid={0}, DeviceIp={1}, AccountId={2}, ", requestGuid, deviceIp, username) +
                    string.Format("RequestUri={0}, AttemptType=DigestRetry", request.RequestUri)
                );
            }

            // Only the first WWW-Authenticate value is used; if several challenges are sent, the
            // rest are ignored. A missing header leaves an empty string, and every parsed field
            // becomes "".
            string fullHeaderValue = response.Headers.TryGetValues("WWW-Authenticate", out IEnumerable<string> authenticateValues)
                ? authenticateValues.FirstOrDefault() ?? string.Empty
                : string.Empty;
            if (string.IsNullOrEmpty(fullHeaderValue) && m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug(
                    $"CGI request WWW-Authenticate header not found or empty | " +
                    string.Format("RequestGuid={0}, DeviceIp={1}, AccountId={2}, ", requestGuid, deviceIp, username) +
                    $"RequestUri={request.RequestUri}"
                );
            }

            m_logger.WriteDebug(
                $"CGI request WWW-Authenticate header | " +
                $"RequestGuid={requestGuid}, DeviceIp={deviceIp}, Header=[{fullHeaderValue}]"
            );

            string realm = GetChallengeValueFromHeader("realm", fullHeaderValue);
            string nonce = GetChallengeValueFromHeader("nonce", fullHeaderValue);
            string qop = GetChallengeValueFromHeader("qop", fullHeaderValue);

            m_logger.WriteTrace(
                $"CGI Digest auth challenge parsed | " +
                string.Format("RequestGuid={0}, DeviceIp={1}, AccountId={2}, ", requestGuid, deviceIp, username) +
                "ChallengeFieldsParsed=true, qop=" + qop
            );

            // Four random bytes give the client nonce.
            byte[] clientNonceBytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(clientNonceBytes);
            }
            // The modulus is 9999999 - 123400 = 9876599, so the value falls in 123400..9999998 and
            // always has 6 or 7 digits. The remainder is below 9876599 and fits in int before the
            // addition.
            string clientNonce = (123400 + (int)(BitConverter.ToUInt32(clientNonceBytes, 0) % (9999999u - 123400u))).ToString();
            // Each challenge is answered only once, so the nonce count is always 1 and is sent as
            // nc=00000001.
            const int nonceCount = 1;
            string opaque = GetChallengeValueFromHeader("opaque", fullHeaderValue);
            var digestAuthHeader = new DigestAuthHeader(realm, username, password, nonce, qop, nonceCount, clientNonce, opaque);


            // The uri used in the hash is the clone's original request string, which must match
            // the uri field in the header for the server to verify the response.
            string digestAuthentication = GetDigestHeader(digestAuthHeader, newRequest.RequestUri!.OriginalString, request.Method);
            newRequest.Headers.Add("Authorization", digestAuthentication);

            HttpResponseMessage finalResponse = await client.SendAsync(newRequest, httpCompletionOption);

            if (m_logger.IsDebugEnabled)
            {
                m_logger.WriteDebug(
                    $"CGI request digest retry result | " +
                    string.Format("RequestGuid={0}, DeviceIp={1}, AccountId={2}, ", requestGuid, deviceIp, username) +
                    string.Format("RequestUri={0}, StatusCode={1} ({2}), ", newRequest.RequestUri, (int)finalResponse.StatusCode, finalResponse.StatusCode) +
                    "AttemptType=DigestRetry"
                );
            }

            return finalResponse;
        }

        /// <summary>
        /// Extracts the quoted value of name="value" from the header; the first match wins, and an
        /// unquoted or missing field returns "". For example, realm="Cam" gives Cam, while qop=auth
        /// without quotes gives "".
        /// </summary>
        private string GetChallengeValueFromHeader(string challengeName, string fullHeaderValue)
        {
            var regex = new Regex($"{challengeName}=\"([^\"]*)\"");
            var match = regex.Match(fullHeaderValue);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            return "";
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 bytes, always 32 characters, which is the form Digest
        /// authentication compares.
        /// </summary>
        private static string GenerateMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Join("", md5.ComputeHash(Encoding.UTF8.GetBytes(input))
                                           .Select(x => x.ToString("x2")));
            }
        }
        private static string GenerateMD5HashBytes(byte[] input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Join("", md5.ComputeHash(input).Select(x => x.ToString("x2")));
            }
        }

        /// <summary>
        /// Follows the qop form of HTTP Digest. HA1 = MD5(user:realm:password), HA2 =
        /// MD5(method:uri), and response = MD5(HA1:nonce:nc:cnonce:qop:HA2). HttpMethod formats as
        /// its upper-case name, for example GET.
        /// </summary>
        private static string GetDigestHeader(DigestAuthHeader digest, string digestUri, HttpMethod method)
        {
            string hash1 = GenerateMD5Hash($"{digest.Username}:{digest.Realm}:{digest.Password}");
            string hash2 = GenerateMD5Hash($"{method}:{digestUri}");
            string response = GenerateMD5Hash($"{hash1}:{digest.Nonce}:{digest.NonceCount:00000000}:{digest.ClientNonce}:{digest.QualityOfProtection}:{hash2}");

            // opaque is echoed back even when the challenge had none, in which case it is sent as
            // an empty quoted string.
            return $"Digest username=\"{digest.Username}\", realm=\"{digest.Realm}\", nonce=\"{digest.Nonce}\", uri=\"{digestUri}\", " +
                   $"algorithm=MD5, qop={digest.QualityOfProtection}, nc={digest.NonceCount:00000000}, " +
                   $"cnonce=\"{digest.ClientNonce}\", " +
                   $"response=\"{response}\", " +
                   $"opaque=\"{digest.Opaque}\"";
        }

        /// <summary>
        /// Copies method, URI, version, properties and request headers into a new message. When
        /// there is a body, it reads the body once into bytes and gives both the clone and the
        /// original their own ByteArrayContent. This lets the original still be sent after its
        /// content stream has been read.
        /// </summary>
        private async Task<HttpRequestMessage> CloneHttpRequestMessageAsync(HttpRequestMessage req)
        {
            var clone = new HttpRequestMessage(req.Method, req.RequestUri)
            {
                Version = req.Version,
            };

            foreach (var prop in req.Properties)
            {
                clone.Properties.Add(prop);
            }

            foreach (var header in req.Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (req.Content is not null)
            {
            
// Content headers such as Content-Type must be captured before the content is replaced. New
// ByteArrayContent starts with no headers, so they are copied onto both copies below.
var originalContentHeaders = req.Content.Headers.ToDictionary(h => h.Key, h => h.Value);

byte[] contentBytes = await req.Content.ReadAsByteArrayAsync();

// The MD5 here only feeds the debug log. A hashing failure is logged and does not stop the clone.
try
{
    string md5 = GenerateMD5HashBytes(contentBytes);
    PluginLoggerExtension.WriteDebug(m_logger, $"Cloning request content | Uri={req.RequestUri}, ContentLength={contentBytes.Length}, ContentMD5={md5}");
}
catch (Exception ex)
{
    PluginLoggerExtension.WriteDebug(m_logger, $"Cloning request content - failed computing MD5 | Uri={req.RequestUri}, Exception={ex.Message}");
}

var sourceContent = new ByteArrayContent(contentBytes);
var cloneContent = new ByteArrayContent(contentBytes);

foreach (var header in originalContentHeaders)
{
    sourceContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
    cloneContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
}

clone.Content   = cloneContent;
// Replacing req.Content is a side effect on the caller's message: the request sent first afterward
// carries the buffered copy, not the original StringContent.
req.Content     = sourceContent;
            }

            return clone;
        }

        /// <summary>
        /// Unlike CloneHttpRequestMessageAsync, this shares the same Content instance with the
        /// source instead of copying its bytes.
        /// </summary>
        private HttpRequestMessage CloneBeforeContentSet(HttpRequestMessage req)
        {
            var clone = new HttpRequestMessage(req.Method, req.RequestUri);
            clone.Content = req.Content;
            clone.Version = req.Version;

            foreach (var prop in req.Properties)
            {
                clone.Properties.Add(prop);
            }

            foreach (var header in req.Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return clone;
        }

        /// <summary>
        /// Maps an exception to a reported status. An HttpRequestException whose inner WebException
        /// carries the receive-closed message becomes ServiceUnavailable (503). Every other
        /// exception, including other HttpRequestExceptions, becomes InternalServerError (500).
        /// </summary>
        private HttpStatusCode GetStatusCodeFromHttpRequestException(Exception exception)
        {
            HttpStatusCode status;

            if (exception is HttpRequestException httpRequestException)
            {
                var webException = httpRequestException.InnerException as WebException;
               
                if (webException is not null &&
                    webException!.Message.Contains("The underlying connection was closed: An unexpected error occurred on a receive."))
                {
                    status = HttpStatusCode.ServiceUnavailable;
                }
                else
                {
                    status = HttpStatusCode.InternalServerError;
                }
            }
            else
            {
                status = HttpStatusCode.InternalServerError;
            }

            return status;
        }
        /// <summary>
        /// Created once in the static constructor and reused by every instance and every request.
        /// </summary>
        private static System.Net.Http.HttpClient m_httpClient;
        private static readonly NLog.Logger m_logger;
    }
}
