/*
 * Tests the CGI client against local HTTP listeners. CameraCgiService must answer a Digest
 * challenge and move on to the next account when one is refused. It must also report each failed
 * request with an HTTP status, in the order the requests were given. CameraBasicAttributeProvider
 * must read ports, features and app settings from a CameraServer that serves the repository's
 * sample folder. StartDigestCamera and IsValidDigest form a small Digest server that records every
 * Authorization header it receives, so a test can check the exact sequence of attempts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CameraStandIn;
using PriviTec.MetadataModule;
using PriviTec.Models;
using PriviTec.Network;
using Xunit;

namespace AICameraServer.Tests
{
    public class CameraCgiTests
    {
        /// <summary>
        /// Fixed challenge values. The listener sends them in WWW-Authenticate, and IsValidDigest
        /// requires the client to echo them back unchanged.
        /// </summary>
        private const string Realm = "cam", Nonce = "n0nce", Opaque = "0paque";

        /// <summary>
        /// Every port FreePort has handed out in this process, guarded by locking the set itself.
        /// </summary>
        private static readonly HashSet<int> s_ports = new HashSet<int>();

        /// <summary>A free port, never the same twice in a test run: a stream folder is named after its port, and the media SDK stand-in resumes a folder after the last file a closed stream of it delivered.</summary>
        internal static int FreePort()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped at once
            // so the test can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            lock (s_ports)
            {
                // A port that was already handed out is rejected and another one is drawn. The
                // recursive call re-enters the same lock, which Monitor allows on the same thread.
                return s_ports.Add(port) ? port : FreePort();
            }
        }

        internal static string RepoFolder(params string[] parts)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries' folder to the first ancestor that holds the
            // solution file.
            while (!File.Exists(Path.Combine(dir.FullName, "AICameraServer.sln")))
            {
                dir = dir.Parent;
            }
            // Example: RepoFolder("stubs", "Camera", "sample") joins that ancestor's full path
            // with the three parts.
            return Path.Combine(new[] { dir.FullName }.Concat(parts).ToArray());
        }

        private static string Md5(string s)
        {
            // Hashes are written as lowercase hex, the form Digest compares them in.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        }

        /// <summary>A camera that asks for Digest authentication of admin/secret and knows only /stw-cgi/network.cgi.</summary>
        private static HttpListener StartDigestCamera(int port, List<string> authorizations)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The accept loop runs on the thread pool. Disposing the listener makes
            // GetContextAsync throw, which ends the loop.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    // The header is recorded before any check, so a request without credentials
                    // adds a null entry.
                    string auth = context.Request.Headers["Authorization"];
                    lock (authorizations) { authorizations.Add(auth); }
                    var response = context.Response;
                    // Credentials are checked before the path. An unknown CGI therefore answers
                    // 404 only to a valid Digest answer, and 401 otherwise.
                    if (!IsValidDigest(auth, context.Request.HttpMethod))
                    {
                        response.StatusCode = 401;
                        // qop="auth" makes the client send nc and cnonce, which IsValidDigest
                        // hashes into the expected response.
                        response.AddHeader("WWW-Authenticate", $"Digest realm=\"{Realm}\", nonce=\"{Nonce}\", qop=\"auth\", opaque=\"{Opaque}\"");
                    }
                    else if (context.Request.Url.AbsolutePath != "/stw-cgi/network.cgi")
                    {
                        response.StatusCode = 404;
                    }
                    else
                    {
                        byte[] body = Encoding.UTF8.GetBytes("Port=554\r\n");
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    response.Close();
                }
            });
            return listener;
        }

        private static bool IsValidDigest(string auth, string method)
        {
            if (auth == null || !auth.StartsWith("Digest "))
            {
                return false;
            }
            // Matches each key=value pair, with the value quoted or bare. Group 3 holds a quoted
            // value without its quotes; otherwise group 2 holds the bare value. Example:
            // username="admin", nc=00000001 gives admin and 00000001. A missing field makes the
            // indexers below throw KeyNotFoundException, and a repeated key makes ToDictionary
            // throw.
            var fields = Regex.Matches(auth, "(\\w+)=(\"([^\"]*)\"|[^, ]+)")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value);
            // HA1 always uses the password secret with the username the client sent. Together with
            // the username check below, only admin/secret can pass.
            string ha1 = Md5($"{fields["username"]}:{Realm}:secret");
            string ha2 = Md5($"{method}:{fields["uri"]}");
            // With qop=auth, the response is the MD5 of HA1, nonce, nonce count, client nonce, qop
            // and HA2 joined by colons.
            string expected = Md5($"{ha1}:{Nonce}:{fields["nc"]}:{fields["cnonce"]}:{fields["qop"]}:{ha2}");
            return fields["username"] == "admin" && fields["realm"] == Realm && fields["nonce"] == Nonce
                && fields["opaque"] == Opaque && fields["response"] == expected;
        }

        /// <summary>
        /// Accounts keep the given order, and the first test shows the service tries them in that
        /// order.
        /// </summary>
        private static CgiRequest Request(int port, string path, params (string id, string pw)[] accounts)
        {
            return new CgiRequest
            {
                Guid = Guid.NewGuid(),
                Ip = "127.0.0.1",
                Url = $"http://127.0.0.1:{port}/{path}",
                AccountInfoList = accounts.Select(a => new AccountInfo { Id = a.id, Password = a.pw }).ToList(),
            };
        }

        [Fact]
        public async Task DigestChallengeIsAnsweredAndTheNextAccountIsTried()
        {
            int port = FreePort();
            var authorizations = new List<string>();
            using var camera = StartDigestCamera(port, authorizations);
            var request = Request(port, "stw-cgi/network.cgi?msubmenu=rtsp&action=view", ("operator", "wrong"), ("admin", "secret"));

            var response = await new CameraCgiService().GetCgiString(request);

            Assert.True(response.Success);
            Assert.Equal("Port=554\r\n", response.Contents);
            // The response carries the very request object it answers.
            Assert.Same(request, response.CgiRequest);
            // The account that succeeded is reported: here the second one, after operator was
            // refused.
            Assert.Equal("admin", response.AccountInfo.Id);
            // each account: first without credentials, then with the Digest answer
            Assert.Equal(4, authorizations.Count);
            Assert.Null(authorizations[0]);
            Assert.StartsWith("Digest username=\"operator\"", authorizations[1]);
            Assert.Null(authorizations[2]);
            // The last attempt must be a Digest answer the server accepts for GET.
            Assert.True(IsValidDigest(authorizations[3], "GET"));
        }

        [Fact]
        public async Task FailedRequestsComeBackWithTheirStatus()
        {
            int port = FreePort();
            using var camera = StartDigestCamera(port, new List<string>());
            var service = new CameraCgiService();
            // Right user with the wrong password, so the Digest answer is refused with 401.
            var wrongPassword = Request(port, "stw-cgi/network.cgi?msubmenu=rtsp&action=view", ("admin", "wrong"));
            // Valid credentials on a path the listener does not serve, so the answer is 404.
            var unknownCgi = Request(port, "stw-cgi/unknown.cgi", ("admin", "secret"));
            // A fresh port that nothing listens on. The connection failure is expected to come
            // back as InternalServerError.
            var unreachable = Request(FreePort(), "stw-cgi/network.cgi", ("admin", "secret"));

            var responses = await service.GetCgiStringListBulk(new List<CgiRequest> { wrongPassword, unknownCgi, unreachable }, CancellationToken.None);

            // Responses come back in the order of the request list, each carrying its own request.
            Assert.Equal(new[] { wrongPassword, unknownCgi, unreachable }, responses.Select(r => r.CgiRequest));
            Assert.All(responses, r => Assert.False(r.Success));
            Assert.Equal(new[] { HttpStatusCode.Unauthorized, HttpStatusCode.NotFound, HttpStatusCode.InternalServerError },
                responses.Select(r => r.ErrorStatus));
        }

        [Fact]
        public async Task BasicAttributesAreReadFromTheStandInCamera()
        {
            int port = FreePort();
            // CameraServer answers from the files under stubs/Camera/sample and discards its log.
            // The expected values below are the ones that folder yields.
            using var camera = new CameraServer(port, RepoFolder("stubs", "Camera", "sample"), TextWriter.Null);
            // The face mode passed to the provider here is expected back in the camera type result
            // checked below.
            var provider = new CameraBasicAttributeProvider(Guid.NewGuid(), new AccountInfo { Id = "admin", Password = "pw" },
                "127.0.0.1", port, 0, reidPersonMode: REIDPersonMode.On, reidFaceMode: REIDFaceMode.Consented_On);

            var attribute = await provider.GetCameraBasicAttribute();

            Assert.True(attribute.SuccessRtspPort);
            Assert.Equal(554, attribute.RtspPort);
            Assert.True(attribute.SuccessLiveFeature);
            Assert.Equal(new[] { "Off", "Auto" }, attribute.Features.FindFeature("IRLED").Values);
            Assert.Equal(new[] { "Off", "BLC", "WDR" }, attribute.Features.FindFeature("Backlight").Values);
            Assert.NotNull(attribute.Features.FindFeature("WiseStreamIII"));
            Assert.NotNull(attribute.Features.FindFeature("MetadataShareOn"));
            Assert.True(attribute.SuccessAICamera);
            Assert.Equal("WiseAI", attribute.OpenAppName);
            Assert.True(attribute.REIDSupport);
            var cameraType = attribute.CameraTypeResult.CameraType;
            Assert.Equal(AiCameraType.Yes, cameraType.IsAICamera);
            Assert.Equal(MetaImageType.BestShot, cameraType.MetaImageType);
            Assert.Equal(REIDFaceMode.Consented_On, cameraType.REIDFaceMode);
            // Exactly one image transfer entry is expected, with two of its four supported object
            // types enabled.
            var imageTransfer = Assert.Single(attribute.AppImageTransferEntries);
            Assert.Equal(new[] { "Person", "Face" }, imageTransfer.EnabledObjectTypes);
            Assert.Equal(4, imageTransfer.SupportedObjectTypes.Count);
            var sound = Assert.Single(attribute.AppSoundClassificationEntries);
            Assert.Equal(new[] { "Scream" }, sound.EnabledSoundTypes);
        }
    }
}
