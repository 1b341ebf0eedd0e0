/*
 * Each public method builds one camera CGI request with CameraCGIRequestHelper and passes it to
 * Execute. Execute sends it through a single shared CameraCgiService and returns its response. The
 * methods that take a CancellationToken forward it to the service. The others send with the
 * default token, so those requests cannot be cancelled from here. A helper that returns a null
 * request produces a null response instead of a network call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PriviTec.Network;

namespace PriviTec.CommandExecutor
{
    /// <summary>
    /// Builds a camera CGI request with <see cref="CameraCGIRequestHelper"/> and sends it through <see cref="CameraCgiService"/>.
    /// </summary>
    public static class CameraCommandExecutor
    {
        #region Private Fields

        /// <summary>
        /// One service instance is created when the class is first used, and every request goes
        /// through it.
        /// </summary>
        private static readonly CameraCgiService m_cameraCgiService = new CameraCgiService();

        #endregion

        #region Public Methods

        public static Task<CgiResponse> RequestOpenApp(string address, string id, string pw, ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // A new Guid is generated on each call, while the image-transfer and
            // sound-classification methods use a guid supplied by the caller. The id and password
            // are wrapped into a new AccountInfo here.
            return Execute(CameraCGIRequestHelper.GetCgiRquestOfOpenApp(Guid.NewGuid(), address, new AccountInfo() { Id = id, Password = pw }, contentsFormat));
        }

        public static Task<CgiResponse> RequestEventSourceSupport(string address, string id, string pw)
        {
            // These three methods pass the plain id and password strings straight to the helper
            // instead of an AccountInfo.
            return Execute(CameraCGIRequestHelper.GetCgiRquestOfEventSourceSupport(address, id, pw));
        }

        public static Task<CgiResponse> RequestMediaImageType(string address, string id, string pw)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRquestOfMediaImageType(address, id, pw));
        }

        public static Task<CgiResponse> RequestOpenAppWiseAIConfiguration(string address, string id, string pw, ContentsFormat contentsFormat = ContentsFormat.None)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOpenAppWiseAIConfiguration(address, id, pw, contentsFormat));
        }

        public static Task<CgiResponse> RequestOpenAppWiseBCRConfiguration(string address, string id, string pw, ContentsFormat contentsFormat = ContentsFormat.None)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOpenAppWiseBCRConfiguration(address, id, pw, contentsFormat));
        }

        /// <summary>
        /// The appName and token are forwarded unchanged. The same pattern holds for every method
        /// that takes a guid, AccountInfo and token.
        /// </summary>
        public static Task<CgiResponse> RequestOpenAppImageTransferOptions(Guid guid, string address, AccountInfo accountInfo, CancellationToken ct, string appName)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfOpenAppImageTransferOptions(guid, address, accountInfo, appName), ct);
        }

        public static Task<CgiResponse> RequestOpenAppImageTransfer(Guid guid, string address, AccountInfo accountInfo, CancellationToken ct, string appName)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfOpenAppImageTransfer(guid, address, accountInfo, appName), ct);
        }

        /// <summary>
        /// The JSON body goes to the helper as given; it is not checked here.
        /// </summary>
        public static Task<CgiResponse> PutOpenAppImageTransfer(Guid guid, string address, AccountInfo accountInfo, string jsonBody, CancellationToken ct, string appName)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfOpenAppImageTransferPut(guid, address, accountInfo, jsonBody, appName), ct);
        }

        public static Task<CgiResponse> RequestOpenAppCapability(Guid guid, string address, AccountInfo accountInfo, CancellationToken ct, string appName)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfOpenAppCapability(guid, address, accountInfo, appName), ct);
        }

        public static Task<CgiResponse> RequestOpenAppSoundClassificationOptions(Guid guid, string address, AccountInfo accountInfo, CancellationToken ct, string appName)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfOpenAppSoundClassificationOptions(guid, address, accountInfo, appName), ct);
        }

        public static Task<CgiResponse> RequestOpenAppSoundClassification(Guid guid, string address, AccountInfo accountInfo, CancellationToken ct, string appName)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfOpenAppSoundClassification(guid, address, accountInfo, appName), ct);
        }

        public static Task<CgiResponse> PutOpenAppSoundClassification(Guid guid, string address, AccountInfo accountInfo, string jsonBody, CancellationToken ct, string appName)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfOpenAppSoundClassificationPut(guid, address, accountInfo, jsonBody, appName), ct);
        }

        public static Task<CgiResponse> RequestMetaimagetransferObjectTypes(Guid guid, string address, AccountInfo accountInfo, CancellationToken ct)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfMetaimagetransferObjectTypes(guid, address, accountInfo), ct);
        }

        public static Task<CgiResponse> RequestCgiImageTransfer(Guid guid, string address, uint channel, AccountInfo accountInfo, CancellationToken ct)
        {
            return Execute(CameraCGIRequestHelper.GetCgiRequestOfMetaimagetransfer(guid, address, channel, accountInfo), ct);
        }

        /// <summary>
        /// No token is taken, so this set request runs with the default token, as does the one
        /// below.
        /// </summary>
        public static Task<CgiResponse> RequestCgiRequestOfSetObjectDetection(Guid guid, string address, bool enable, uint channel, AccountInfo accountInfo)
        {
            return Execute(CameraCGIRequestHelper.CgiRequestOfSetObjectDetection(guid, address, enable, channel, accountInfo));
        }

        public static Task<CgiResponse> RequestCgiRequestOfSetMetaimagetransfer(Guid guid, string address, string types, uint channel, AccountInfo accountInfo)
        {
            return Execute(CameraCGIRequestHelper.SetCgiRequestOfMetaimagetransfer(guid, address, types, channel, accountInfo));
        }

        #endregion

        #region Private Methods

        private static async Task<CgiResponse> Execute(CgiRequest cgiRequest, CancellationToken ct = default)
        {
            // Callers must handle a null CgiResponse, which is returned without contacting the
            // camera.
            if (cgiRequest == null)
            {
                return null;
            }
            // The token reaches GetCgiString, so a cancelled token ends the request there.
            return await m_cameraCgiService.GetCgiString(cgiRequest, ct);
        }

        #endregion
    }
}
