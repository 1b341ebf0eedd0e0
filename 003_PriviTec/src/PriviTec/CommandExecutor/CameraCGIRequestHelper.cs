/*
 * Builds CgiRequest objects aimed at a camera's stw-cgi and opensdk HTTP endpoints. Each public
 * builder takes an address and credentials, either directly or from a request-info object, and
 * puts together a path and query string. MakeUrl then adds the scheme, host and port taken from
 * the address, and a GetCgiRequest overload wraps the result with an id, the address, an account
 * list and sometimes a content format. MakeUrl relies on ContainScheme to default the scheme to
 * http and to reject other schemes; on any parse error it logs and returns null, and the builders
 * store that null as the request's Url. GetRequestKeyByRequest turns a list of feature ids into
 * view requests, one per submenu, each tagged with a string.
 */
#nullable enable
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Network;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PriviTec.CommandExecutor
{
    /// <summary>
    /// The CameraCGIRequestHelper class provides methods for creating HTTP requests
    /// according to the CGI (Common Gateway Interface) protocol to interact with cameras.
    /// It handles tasks such as constructing request URLs and adding necessary parameters
    /// for TrackingCgi Request, DynamicProfile mode change, IrLed, etc.
    /// </summary>
    public class CameraCGIRequestHelper
    {
        #region Private Fields

        /// <summary>
        /// The class's only static state; every builder works from its arguments alone, so the
        /// builders can be called in any order.
        /// </summary>
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        #endregion
        /// <summary>
        /// Returns only scheme, host and an optional port, with no trailing slash and no path.
        /// Unlike MakeUrl it catches nothing, so a non-http scheme rejected by ContainScheme, or an
        /// address Uri cannot parse, throws to the caller.
        /// </summary>
        public static string GetHttpUrl(string ipAddress, int port)
        {
            if (!ContainScheme(ipAddress))
            {
                ipAddress = $"http://{ipAddress}";
            }
            // Uri normalises the host and fills Port with the scheme default when the address
            // names none, which is why IsDefaultPort is tested below rather than Port being
            // compared with zero.
            var uri = new Uri(ipAddress);

            // Only scheme and host are carried over; any path, query or user info in the address
            // is dropped here.
            var sb = new StringBuilder($"{uri.Scheme}://{uri.Host}");

            // no port given: the one the address names, if any
            port = port != 0 || uri.IsDefaultPort ? port : uri.Port;
            if (port != 0)
            {
                sb.Append($":{port}");
                return sb.ToString();
            }

            // Reached when neither the argument nor the address supplies a non-default port, so
            // the scheme's default port stays implicit in the returned text.
            return sb.ToString();
        }

        #region Private Methods
        /// <summary>
        /// Wraps a single user name and password into a one-entry account list. Although the return
        /// type is nullable, a new request is built on every call, and ContentsFormat keeps the
        /// value CgiRequest gives it by default.
        /// </summary>
        private static CgiRequest? GetCgiRequest(
            Guid deviceId,
            string addr,
            string userName,
            string password,
            string url)
        {
            var hashRequest = new CgiRequest()
            {
                Guid = deviceId,
                Ip = addr,
                Url = url,
                AccountInfoList =
                [
                    new()
                    {
                        Id = userName,
                        Password = password,
                    }
                ],
            };

            return hashRequest;
        }

        /// <summary>
        /// Overload for callers that already hold an AccountInfo, which becomes the only entry of
        /// the account list; ContentsFormat is not set here.
        /// </summary>
        private static CgiRequest GetCgiRequest(
            Guid deviceId,
            string addr,
            AccountInfo accountInfo,
            string url)
        {
            var hashRequest = new CgiRequest()
            {
                Guid = deviceId,
                Ip = addr,
                Url = url,
                AccountInfoList = [accountInfo],
            };

            return hashRequest;
        }

        /// <summary>
        /// Overload used by the device-info builder that takes several accounts; the caller's list
        /// is passed to AccountInfoList without being wrapped in a new list.
        /// </summary>
        private static CgiRequest GetCgiRequest(
            Guid deviceId,
            string addr,
            List<AccountInfo> accountInfos,
            string url)
        {
            var hashRequest = new CgiRequest()
            {
                Guid = deviceId,
                Ip = addr,
                Url = url,
                AccountInfoList = accountInfos,
            };

            return hashRequest;
        }

        /// <summary>
        /// Same as the user-name and password overload, but also sets ContentsFormat, for builders
        /// that let the caller choose how the response body is read.
        /// </summary>
        private static CgiRequest? GetCgiRequest(
            Guid deviceId,
            string addr,
            string userName,
            string password,
            string url,
            ContentsFormat contentsFormat)
        {
            var hashRequest = new CgiRequest()
            {
                Guid = deviceId,
                Ip = addr,
                Url = url,
                AccountInfoList =
                [
                    new()
                    {
                        Id = userName,
                        Password = password,
                    }
                ],
                ContentsFormat = contentsFormat,
            };

            return hashRequest;
        }

        /// <summary>
        /// AccountInfo form with an explicit ContentsFormat; the opensdk JSON builders and the PUT
        /// builders go through this overload.
        /// </summary>
        private static CgiRequest GetCgiRequest(
            Guid deviceId,
            string addr,
            AccountInfo accountInfo,
            string url,
            ContentsFormat contentsFormat)
        {
            var hashRequest = new CgiRequest()
            {
                Guid = deviceId,
                Ip = addr,
                Url = url,
                AccountInfoList = [accountInfo],
                ContentsFormat = contentsFormat,
            };

            return hashRequest;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Makes a url upon address and other parts of url.
        /// </summary>
        /// <param name="address">The address</param>
        /// <param name="otherParts">other parts</param>
        /// <returns>An url.</returns>
        public static string? MakeUrl(string address, string otherParts)
        {
            // Every failure is caught here, including ContainScheme's InvalidOperationException
            // for a foreign scheme and Uri's format errors, so callers get null instead of an
            // exception and must be ready for a null Url.
            try
            {
                // for setting scheme default as http
                if (!ContainScheme(address)) address = $"http://{address}";

                var uri = new Uri(address);

                // As in GetHttpUrl, any path or query already in the address is discarded, so
                // otherParts always starts right after the host and port.
                var sb = new StringBuilder($"{uri.Scheme}://{uri.Host}");

                if (!uri.IsDefaultPort)
                {
                    sb.Append($":{uri.Port}");
                }

                sb.Append($"/{otherParts}");

                return sb.ToString();
            }
            catch (Exception e)
            {
                // The whole exception, with its stack trace, is logged as an error before null is
                // returned.
                m_logger.WriteError($"Exception {e}");
            }

            return null;
        }

        private static bool ContainScheme(string address)
        {
            // The separator may appear anywhere in the string, not only right after the scheme
            // name.
            if (address.Contains(value: "://"))
            {
                if (address.StartsWith(value: "http", comparisonType: StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else
                {
                    m_logger.WriteDebug(
                        "Unexpected scheme");
                    // MakeUrl catches this and turns it into a null URL, while GetHttpUrl lets it
                    // reach its caller.
                    throw new InvalidOperationException(message: "Unexpected scheme");
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Percent-encodes the value with Uri.EscapeDataString, so a space becomes %20 and an
        /// ampersand becomes %26, which keeps a sound name from splitting the query string;
        /// GetCgiRequestOfPlaySoundFile calls it.
        /// </summary>
        private static string? EscapeParameterString(string parameter)
        {
            return Uri.EscapeDataString(stringToEscape: parameter);
        }
        /// <summary>
        /// Reads the whole attributes.cgi document; the caller's guid becomes the request id
        /// instead of a freshly generated one.
        /// </summary>
        public static CgiRequest? GetCgiRquestOfAttributes(
            Guid guid,
            string address,
            AccountInfo accountInfo)
        {
            var url = MakeUrl(address, "stw-cgi/attributes.cgi");
            return GetCgiRequest(guid, address, accountInfo, url);
        }

        /// <summary>
        /// Creates CGI request for attributes support
        /// </summary>
        /// <param name="guid">Maintained uniquely by plugin.</param>
        /// <param name="address">The address</param>
        /// <param name="accountInfo">The account information</param>
        /// <returns>The CgiRequest</returns>
        public static CgiRequest? GetCgiRquestOfAttributesSupport(
            Guid guid,
            string address,
            AccountInfo accountInfo)
        {
            // combine urls
            var url = MakeUrl(address, "stw-cgi/attributes.cgi/attributes");

            // The attributes tree is addressed by path segments after attributes.cgi, not by a
            // query string.
            return GetCgiRequest(guid, address, accountInfo, url);
        }

        /// <summary>
        /// Creates CGI request for PTZ support
        /// </summary>
        /// <param name="requestInfo">Request information interface, which has address and username and some more</param>
        /// <returns>The CgiRequest</returns>
        public static CgiRequest? GetCgiRquestOfPTZSupport(ICameraCurrentStatusRequestInfo requestInfo)
        {
            // Only address and credentials are read from the request info; its DeviceId is not
            // used.
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/attributes.cgi/attributes/PTZSupport");

            // A new Guid is made for each call, so two PTZ-support requests for the same camera
            // carry different ids.
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url);
        }
        
        /// <summary>
        /// Creates CGI request for EventSource support
        /// </summary>
        /// <param name="addr">Address</param>
        /// <param name="userName">UserName</param>
        /// <param name="password">Password</param>
        /// <returns>The CgiRequest</returns>
        public static CgiRequest? GetCgiRquestOfEventSourceSupport(
            string addr,
            string userName,
            string password)
        {
            // The path walks the attribute tree down to a single node, Eventsource then Support,
            // so the camera is asked for that node alone.
            const string access = "stw-cgi/attributes.cgi/attributes/Eventsource/Support";
            var url = MakeUrl(addr, access);
            // Like the other plain-credential builders, this gets a fresh Guid as its request id.
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url);
        }

        /// <summary>
        /// Creates CGI request for media image type
        /// </summary>
        /// <param name="addr">Address</param>
        /// <param name="userName">UserName</param>
        /// <param name="password">Password</param>
        /// <returns>The CgiRequest</returns>
        public static CgiRequest? GetCgiRquestOfMediaImageType(
            string addr,
            string userName,
            string password)
        {
            // The dotted last segment is one path element and MakeUrl appends it verbatim, without
            // escaping.
            const string access = "stw-cgi/attributes.cgi/attributes/Media/Support/Metadata.ImageType";
            var url = MakeUrl(addr, access);
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url);
        }

        /// <summary>
        /// GetCgiRquestOfAuxControl
        /// </summary>
        /// <param name="requestInfo">ICameraSupportFeatureControlRequestInfo</param>
        /// <param name="cgiName">CGI Name</param>
        /// <returns>The CgiRequest.</returns>
        public static CgiRequest? GetCgiRquestOfAuxControl(ICameraSupportFeatureControlRequestInfo requestInfo, string cgiName = "ptzcontrol")
        {
            // DeviceId becomes the request id, so responses can be matched to the device that was
            // asked.
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            // Channel is turned into text before concatenation; the feature Id is inserted below
            // without escaping.
            var channel = requestInfo.Channel.ToString();

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/" + cgiName + ".cgi" + "?msubmenu=aux&action=control&Channel=" + channel +
                                    "&Command=" + requestInfo.CameraSupportFeature.Id);

            // cgiName chooses the CGI file and defaults to ptzcontrol, so with channel 0 the URL
            // becomes ".../stw-cgi/ptzcontrol.cgi?msubmenu=aux&action=control&Channel=0&Command="
            // followed by the feature Id as given.
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// GetCgiRquestOfTrackingCgi
        /// </summary>
        /// <param name="requestInfo">ICameraSupportFeatureControlRequestInfo</param>>
        /// <returns>The CgiRequest.</returns>
        public static CgiRequest? GetCgiRquestOfTrackingCgi(ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();
            string enable;
            // Only two ids map to an Enable value: AutoTrackingOn sends True and AutoTrackingOff
            // sends False. Any other id returns null before a URL is built.
            if (requestInfo.CameraSupportFeature.Id == "AutoTrackingOn")
            {
                enable = "True";
            }
            else if (requestInfo.CameraSupportFeature.Id == "AutoTrackingOff")
            {
                enable = "False";
            }
            else
            {
                return null;
            }

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/eventsources.cgi" + "?msubmenu=autotracking&action=set&Channel=" + channel +
                                    "&Enable=" + enable);

            // With channel 1 and AutoTrackingOn the query is
            // "msubmenu=autotracking&action=set&Channel=1&Enable=True".
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// GetCgiRquestOfAIObjectTrackingCgi
        /// </summary>
        /// <param name="requestInfo">ICameraSupportFeatureControlRequestInfo</param>
        /// <param name="aiFilterEnable">AIFilterEnable</param>
        /// <param name="ObjectTypeFilterPersonEnable">AIFilterPersonEnable</param>
        /// <param name="ObjectTypeFilterVehicleEnable">AIFilterVehicleEnable</param>
        /// <returns>The CgiRequest.</returns>
        public static CgiRequest? GetCgiRquestOfAIObjectTrackingCgi(
            ICameraSupportFeatureControlRequestInfo requestInfo,
            bool aiFilterEnable, /* ON, OFF */
            bool ObjectTypeFilterPersonEnable, /* Person(On, OFF) */
            bool ObjectTypeFilterVehicleEnable) /* Vehicle(On, OFF) */
        {
            // DeviceId, address, credentials and channel are read the same way as in the other
            // feature-control builders.
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();

            // Builds the comma list: both flags give "Person,Vehicle"; Person alone gives
            // "Person," which the Trim below reduces to "Person"; Vehicle alone gives "Vehicle";
            // neither gives an empty ObjectTypeFilter value, and the request is still built.
            string aiCode = "";
            if (ObjectTypeFilterPersonEnable)
                aiCode += "Person,";
            if (ObjectTypeFilterVehicleEnable)
                aiCode += "Vehicle";
            // Trim removes the trailing comma left when only Person is set; it also strips a
            // leading one, though none is produced here.
            aiCode = aiCode.Trim(',');

            // combine urls
            var url = MakeUrl(addr, string.Format("stw-cgi/eventsources.cgi?msubmenu=autotracking&action=set&Channel={0}&ObjectFilterEnable={1}&ObjectTypeFilter={2}", channel,aiFilterEnable, aiCode));

            // string.Format writes aiFilterEnable as "True" or "False", so the filter switch and
            // the type list are sent together in one set action.
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// Credentials, channel and device id come from the nested ControlRequestInfo, while the
        /// coordinates sit on the outer request info.
        /// </summary>
        public static CgiRequest? GetCgiRquestOfTargetLockOn(
            TargetLockOnRequestInfo requestInfo)
        {
            var sid = requestInfo.ControlRequestInfo.DeviceId;
            var addr = requestInfo.ControlRequestInfo.Address;
            var userName = requestInfo.ControlRequestInfo.UserName;
            var password = requestInfo.ControlRequestInfo.Password;
            var channel = requestInfo.ControlRequestInfo.Channel;
            // Each coordinate is turned into text through plain interpolation, with no format
            // string.
            var xValue = $"{requestInfo.Coordinates.X}";
            var yValue = $"{requestInfo.Coordinates.Y}";

            // combine urls
            var url = MakeUrl(addr, string.Format("stw-cgi/eventsources.cgi"
                + "?msubmenu=autotracking&action=control" +
                "&TargetLockCoordinate={0},{1}" +
                "&Channel={2}", xValue, yValue, channel));

            // With X 100, Y 200 and channel 0 the query is
            // "msubmenu=autotracking&action=control&TargetLockCoordinate=100,200&Channel=0"; the
            // comma between X and Y is sent unescaped.
            return GetCgiRequest(sid, addr, userName, password, url);
        }
        /// <summary>
        /// View request for the autotracking submenu; GetRequestKeyByRequest calls it for
        /// AutoTrackingFilter, AutoTrackingOn and AutoTrackingOff.
        /// </summary>
        private static CgiRequest? GetCgiRquestOfViewAutoTrackingSubmenu(
            ICameraCurrentStatusRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId; ;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();

            var url = MakeUrl(addr, "stw-cgi/eventsources.cgi?msubmenu=autotracking&action=view" +
                                    "&Channel=" + channel);

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRequestViewVideoAnalysis2Submenu(ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            // No Channel parameter is added, so the view covers whatever the camera returns for
            // the whole device.
            var url = MakeUrl(requestInfo.Address, "stw-cgi/eventsources.cgi?msubmenu=videoanalysis2&action=view");
            return GetCgiRequest(requestInfo.DeviceId, requestInfo.Address, requestInfo.UserName, requestInfo.Password, url);
        }

        public static CgiRequest? GetCgiRequestOfMetaimagetransferObjectTypes(
            Guid guid,
            string address,
            AccountInfo accountInfo)
        {
            // Reads the ObjectTypes attribute of the metaimagetransfer set action, with
            // ContentsFormat.None.
            const string api = "stw-cgi/attributes.cgi/eventsources/metaimagetransfer/set/ObjectTypes";
            var url = MakeUrl(address, api);
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.None);
        }

        public static CgiRequest? GetCgiRequestOfMetaimagetransfer(
           Guid guid,
           string address,
           uint channel,
           AccountInfo accountInfo)
        {
            var api = $"stw-cgi/eventsources.cgi?msubmenu=metaimagetransfer&action=view&Channel={channel}";
            var url = MakeUrl(address, api);
            // Unlike the attribute query above, this view asks for Json, and the channel goes into
            // the query.
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
        }

        public static CgiRequest? CgiRequestOfSetObjectDetection(
           Guid guid,
           string address,
           bool enable,
           uint channel,
           AccountInfo accountInfo)
        {
            // The bool becomes the literal "True" or "False", the same form the other enable
            // switches in this class use.
            var feature = enable == true ? "True" : "False";
            var api = $"stw-cgi/eventsources.cgi?msubmenu=objectdetection&action=set&Channel={channel}&Enable={feature}";
            var url = MakeUrl(address, api);
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
        }

        public static CgiRequest? SetCgiRequestOfMetaimagetransfer(
           Guid guid,
           string address,
           string types,
           uint channel,
           AccountInfo accountInfo)
        {
            // types goes into ObjectTypes without escaping, so it is sent exactly as the caller
            // formatted it, commas included.
            var api = $"stw-cgi/eventsources.cgi?msubmenu=metaimagetransfer&action=set&Channel={channel}&ObjectTypes={types}";
            var url = MakeUrl(address, api);
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
        }

        public static CgiRequest? GetImageoptionsCgiRequest(
            string address,
            string userName,
            string password,
            uint channel)
        {
            // Plain-credential builder: the request id comes from Guid.NewGuid rather than from a
            // device.
            var api = $"stw-cgi/image.cgi?msubmenu=imageoptions&action=view&Channel={channel}";
            var url = MakeUrl(address, api);
            return GetCgiRequest(Guid.NewGuid(), address, userName, password, url);
        }

        public static CgiRequest? GetCgiRquestOfRelativeFocusZoom(ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            // The first value is read before the Id is checked, so Values is indexed even when the
            // Id turns out not to match.
            var value = requestInfo.CameraSupportFeature.Values[0];
            var channel = requestInfo.Channel.ToString();

            string subdirectory;
            // RelativeFocus sends Focus=value and RelativeZoom sends Zoom=value, both under
            // msubmenu=focus; any other id returns null.
            if (requestInfo.CameraSupportFeature.Id == "RelativeFocus")
            {
                subdirectory = "Focus";
            }
            else if (requestInfo.CameraSupportFeature.Id == "RelativeZoom")
            {
                subdirectory = "Zoom";
            }
            else
            {
                return null;
            }

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/image.cgi" + "?msubmenu=focus&action=control&Channel=" + channel + "&" + subdirectory + "=" + value);

            return GetCgiRequest(sid, addr, userName, password, url);
        }
        public static CgiRequest? GetCgiRquestOfContinuousCgi(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            // As in the relative builder, the first value is read before the Id is matched.
            var value = requestInfo.CameraSupportFeature.Values[0];
            var channel = requestInfo.Channel.ToString();
            string command;
            // ContinuousFocus maps to the FocusContinuous parameter and ContinuousZoom to
            // ZoomContinuous; other ids return null, and the value is appended unescaped.
            if (requestInfo.CameraSupportFeature.Id == "ContinuousFocus")
            {
                command = "FocusContinuous";
            }
            else if (requestInfo.CameraSupportFeature.Id == "ContinuousZoom")
            {
                command = "ZoomContinuous";
            }
            else
            {
                return null;
            }

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/image.cgi" + "?msubmenu=focus&action=control&Channel=" + channel + "&" + command + "=" + value);

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRquestOfFocus(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            // No value list is read here; the feature Id itself is sent as the focus Mode.
            var channel = requestInfo.Channel.ToString();

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/image.cgi" + "?msubmenu=focus&action=control&Channel=" + channel +
                                    "&Mode=" + requestInfo.CameraSupportFeature.Id);

            // The query is "msubmenu=focus&action=control&Channel=<channel>&Mode=<feature Id>".
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRquestOfFisheyeSetup(
            Guid guid,
            string address,
            AccountInfo accountInfo)
        {
            // Fisheye setup is read without a Channel parameter.
            var url = MakeUrl(address, "stw-cgi/image.cgi?msubmenu=fisheyesetup&action=view");
            return GetCgiRequest(guid, address, accountInfo, url);
        }

        public static CgiRequest? GetCgiRequestOfRotateInPlace(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            int channel)
        {
            // The query ends with a bare RotateInPlace key that has no '=' or value, naming the
            // single field this view asks for.
            var api = $"stw-cgi/ptzcontrol.cgi?msubmenu=digitalrtz&action=view&Channel={channel}&RotateInPlace";
            var url = MakeUrl(address, api);
            return GetCgiRequest(guid, address, accountInfo, url);
        }
        public static CgiRequest? GetCgiRequestOfSetRotateInPlace(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            int channel,
            int degree)
        {
            // Mode is fixed to Absolute and degree is written as a plain integer, so channel 0
            // with 90 gives "...&Channel=0&Rotate=90&Mode=Absolute".
            var api = $"stw-cgi/ptzcontrol.cgi?msubmenu=digitalrtz&action=control&Channel={channel}&Rotate={degree}&Mode=Absolute";
            var url = MakeUrl(address, api);
            return GetCgiRequest(guid, address, accountInfo, url);
        }

        public static CgiRequest? GetCgiRquestOfSpotTemperatureReading(
            SpotTemperatureReadingRequestInfo requestInfo)
        {
            var sid = requestInfo.ControlRequestInfo.DeviceId;
            var addr = requestInfo.ControlRequestInfo.Address;
            var userName = requestInfo.ControlRequestInfo.UserName;
            var password = requestInfo.ControlRequestInfo.Password;
            var channel = requestInfo.ControlRequestInfo.Channel.ToString();
            // Width 1920 and Height 1080 give "1920x1080", the screen size that the coordinates
            // below are measured against.
            var resolution = $"{requestInfo.Resolution.Width}x{requestInfo.Resolution.Height}";
            // X 320 and Y 240 give "320,240"; together with the resolution this is the point on
            // the shown image whose temperature is read.
            var coordinates = $"{requestInfo.Coordinates.X},{requestInfo.Coordinates.Y}";

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/image.cgi" +
                "?msubmenu=spottemperaturereading" +
                "&action=view" +
                "&Channel=" + channel +
                "&ScreenResolution=" + resolution +
                "&ScreenCoordinates=" + coordinates
                );

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// View of the camera submenu, which GetRequestKeyByRequest issues once for either
        /// Backlight or DayNight.
        /// </summary>
        private static CgiRequest? GetCgiRequestOfViewCameraSubmenu(
            ICameraCurrentStatusRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId; ;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();

            var url = MakeUrl(addr, "stw-cgi/image.cgi?msubmenu=camera&action=view&Channel=" + channel);

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRquestOfChangeWdrMode(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();
            // Values.First() needs at least one entry, because LINQ throws
            // InvalidOperationException on an empty sequence; only that first entry is used.
            var value = requestInfo.CameraSupportFeature.Values.First();

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/image.cgi" +
                                    "?msubmenu=camera" +
                                    "&action=set" +
                                    "&Channel=" + channel + "&CompensationMode=" + value);

            // The value is sent as CompensationMode through a set action on the camera submenu.
            return GetCgiRequest(sid, addr, userName, password, url);
        }
        public static CgiRequest? GetCgiRquestOfChangeDayNightMode(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();
            // As in the WDR builder, only the first value is used, and an empty Values makes First
            // throw.
            var value = requestInfo.CameraSupportFeature.Values.First();

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/image.cgi" +
                                    "?msubmenu=camera" +
                                    "&action=set" +
                                    "&DayNightMode=" + value + "&Channel=" + channel);
            // DayNightMode comes before Channel in this query, the reverse of most builders in
            // this class.
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// View of the irled submenu for the channel, used by GetRequestKeyByRequest for the IRLED
        /// feature.
        /// </summary>
        private static CgiRequest? GetCgiRquestOfViewIrLedSubmenu(
            ICameraCurrentStatusRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId; ;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();

            var url = MakeUrl(addr, "stw-cgi/image.cgi?msubmenu=irled&action=view" +
                                    "&Channel=" + channel);
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// Creates CGI request for changing IR LED
        /// </summary>
        /// <param name="requestInfo">The request Information</param>
        /// <returns>The CgiRequest</returns>
        public static CgiRequest? GetCgiRquestOfChangeIrLedMode(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();
            // Only the first value is sent, as Mode on the irled set action; an empty Values makes
            // First throw.
            var value = requestInfo.CameraSupportFeature.Values.First();

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/image.cgi" +
                                    "?msubmenu=irled" +
                                    "&action=set" +
                                    "&Channel=" + channel + "&Mode=" + value);

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// Creates CGI request for Flip support
        /// </summary>
        /// <param name="requestInfo">The request Info.</param>
        /// <returns>The CgiRequest</returns>
        public static CgiRequest? GetCgiRequestOfFlip(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            // Builds a view of the flip submenu for the channel only; nothing on the camera is
            // changed by this request.
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();

            // combine urls
            var url = MakeUrl(addr,
                "stw-cgi/image.cgi" +
                "?msubmenu=flip" +
                "&action=view" +
                "&Channel=" + channel);
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// Creates CGI request for rtsp port
        /// </summary>
        /// <param name="guid">The request id</param>
        /// <param name="address">The Address</param>
        /// <param name="accountInfo">The account information</param>
        /// <returns>The CgiRequest</returns>
        public static CgiRequest? GetCgiRquestOfRTSPPort(
            Guid guid,
            string address,
            AccountInfo accountInfo)
        {
            // Reads the RTSP settings through network.cgi with the caller's guid and single
            // account.
            var url = MakeUrl(address, "stw-cgi/network.cgi?msubmenu=rtsp&action=view");
            return GetCgiRequest(guid, address, accountInfo, url);
        }

        /// <summary>
        /// Creates CGI request for SipCall Request
        /// </summary>
        /// <param name="address">Address</param>
        /// <param name="userName">UserName</param>
        /// <param name="password">Password</param>
        /// <param name="commandName">commandName</param>
        /// <returns>The CgiRequest</returns>
        public static CgiRequest? GetCgiRquestOfSipCallRequest(
            string address,
            string userName,
            string password,
            string commandName)
        {
            // commandName is appended without escaping, so it must already be a valid query value.
            var access = "stw-cgi/network.cgi?msubmenu=sipcall&action=control&CallRequest=" + commandName;
            var url = MakeUrl(address, access);
            return GetCgiRequest(Guid.NewGuid(), address, userName, password, url);
        }

        /// <summary>
        /// GetCgiRquestOfMetadataShareOnOff
        /// </summary>
        /// <param name="requestInfo">ICameraSupportFeatureControlRequestInfo</param>
        /// <returns>The CgiRequest.</returns>
        public static CgiRequest? GetCgiRquestOfMetadataShareOnOff(ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();

            string enable;
            // MetadataShareOn maps to Mode=All and MetadataShareOff to Mode=Off; the URL carries
            // no Channel. Other ids return null.
            if (requestInfo.CameraSupportFeature.Id == "MetadataShareOn")
            {
                enable = "All";
            }
            else if (requestInfo.CameraSupportFeature.Id == "MetadataShareOff")
            {
                enable = "Off";
            }
            else
            {
                return null;
            }

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/media.cgi" + "?msubmenu=metadatashare&action=set" +
                                    "&Mode=" + enable);

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// View of metadatashare without a channel, issued once for either MetadataShare id.
        /// </summary>
        private static CgiRequest? GetCgiRquestOfViewMetadataShareSubmenu(
            ICameraCurrentStatusRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId; ;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;

            var url = MakeUrl(addr, "stw-cgi/media.cgi?msubmenu=metadatashare&action=view");

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRequestOfDynamicGovModeCGi(
            DynamicGOVFPSFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.ControlRequestInfo.DeviceId;
            var addr = requestInfo.ControlRequestInfo.Address;
            var userName = requestInfo.ControlRequestInfo.UserName;
            var password = requestInfo.ControlRequestInfo.Password;
            var channel = requestInfo.ControlRequestInfo.Channel.ToString();
            // mode starts empty and stays empty when the Id matches neither DynamicGOV id; the
            // request is still built, with an empty DynamicGOVEnable value, rather than null being
            // returned.
            var mode = "";

            if (requestInfo.ControlRequestInfo.CameraSupportFeature.Id == "DynamicGOVOn")
            {
                mode = "True";
            }
            else if (requestInfo.ControlRequestInfo.CameraSupportFeature.Id == "DynamicGOVOff")
            {
                mode = "False";
            }

            // Profile and encoding type come from the outer request info; the encoding type
            // prefixes the field name, so H264 with profile 2 and channel 0 gives
            // "&Profile=2&H264.DynamicGOVEnable=True&Channel=0".
            var profile = requestInfo.ProfileValue;
            var encodingType = requestInfo.EncodingType;

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/media.cgi?msubmenu=videoprofile" +
                "&action=update" +
                "&Profile=" + profile + "" +
                "&" + encodingType + ".DynamicGOVEnable=" + mode + "" +
                "&Channel=" + channel);
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRequestOfDynamicFpsModeCGi(
            DynamicGOVFPSFeatureControlRequestInfo requestInfo)
        {
            var sid = requestInfo.ControlRequestInfo.DeviceId;
            var addr = requestInfo.ControlRequestInfo.Address;
            var userName = requestInfo.ControlRequestInfo.UserName;
            var password = requestInfo.ControlRequestInfo.Password;
            var channel = requestInfo.ControlRequestInfo.Channel.ToString();
            // As with DynamicGOV, an unmatched Id leaves mode empty and the request is still
            // returned.
            var mode = "";

            if (requestInfo.ControlRequestInfo.CameraSupportFeature.Id == "DynamicFPSOn")
            {
                mode = "True";
            }
            else if (requestInfo.ControlRequestInfo.CameraSupportFeature.Id == "DynamicFPSOff")
            {
                mode = "False";
            }

            // The encoding type again names the field, for example "H265.DynamicFPSEnable=False"
            // for DynamicFPSOff.
            var profile = requestInfo.ProfileValue;
            var encodingType = requestInfo.EncodingType;

            // combine urls
            var url = MakeUrl(addr, "stw-cgi/media.cgi" + "?msubmenu=videoprofile" +
                "&action=update" +
                "&Profile=" + profile + "" +
                "&" + encodingType + ".DynamicFPSEnable=" + mode + "" +
                "&Channel=" + channel);
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// View of the video profile policy without a channel; GetRequestKeyByRequest adds it next
        /// to the video profile view.
        /// </summary>
        private static CgiRequest? GetCgiRequestOfViewVideoProfilePolicy(
            ICameraCurrentStatusRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId; ;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var url = MakeUrl(addr, "stw-cgi/media.cgi?msubmenu=videoprofilepolicy&action=view");

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        /// <summary>
        /// View of the videoprofile submenu for the channel, which the DynamicGOV and DynamicFPS
        /// features are read from.
        /// </summary>
        private static CgiRequest? GetCgiRequestOfViewVideoProfileSubmenu(
            ICameraCurrentStatusRequestInfo requestInfo)
        {
            var sid = requestInfo.DeviceId; ;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();

            var url = MakeUrl(addr, "stw-cgi/media.cgi?msubmenu=videoprofile&action=view" +
                                    "&Channel=" + channel);

            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRquestOfViewWiseStreamSubmenu(
            ICameraCurrentStatusRequestInfo requestInfo)
        {
            // The request-info form takes its request id from DeviceId.
            var sid = requestInfo.DeviceId; ;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();

            var url = MakeUrl(addr, "stw-cgi/media.cgi" +
                "?msubmenu=wisestream" +
                "&action=view" +
                "&Channel=" + channel);
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRquestOfViewWiseStreamSubmenu(
            Guid guid,
            string address,
            string userName,
            string password,
            uint channel)
        {
            // Overload with an explicit guid and an unsigned channel; it builds the same query as
            // the request-info form.
            var api = $"stw-cgi/media.cgi?msubmenu=wisestream&action=view&Channel={channel}";
            var url = MakeUrl(address, api);
            var request = GetCgiRequest(guid, address, userName, password, url);
            return request;
        }

        public static CgiRequest? GetCgiRquestOfChangeWiseStreamMode(
            ICameraSupportFeatureControlRequestInfo requestInfo,
            bool aiSupportStatus,
            bool isEnabledAISupportFeature)
        {
            var sid = requestInfo.DeviceId;
            var addr = requestInfo.Address;
            var userName = requestInfo.UserName;
            var password = requestInfo.Password;
            var channel = requestInfo.Channel.ToString();
            // Only the first value is used, as the WiseStream Mode; an empty Values makes First
            // throw.
            var value = requestInfo.CameraSupportFeature.Values.First();

            // combine urls
            var url = isEnabledAISupportFeature
                ? MakeUrl(addr, $"stw-cgi/media.cgi?msubmenu=wisestream&action=set&Mode={value}&Channel={channel}&AISupportEnable={aiSupportStatus}")
                : MakeUrl(addr, "stw-cgi/media.cgi?msubmenu=wisestream" +
                                "&action=set" +
                                "&Mode=" + value +
                                "&Channel=" + channel);

            // When isEnabledAISupportFeature is true, AISupportEnable is appended as "True" or
            // "False" from aiSupportStatus; otherwise the parameter is left out and only Mode and
            // Channel are sent.
            return GetCgiRequest(sid, addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRequestMaxResolution(ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            // The {0} placeholder is filled with the channel, so channel 1 gives
            // "attributes/Media/Limit/1/MaxResolution".
            const string access = "stw-cgi/attributes.cgi/attributes/Media/Limit/{0}/MaxResolution";
            var url = MakeUrl(requestInfo.Address, string.Format(access, requestInfo.Channel));
            var request = GetCgiRequest(requestInfo.DeviceId, requestInfo.Address, requestInfo.UserName, requestInfo.Password, url);
            return request;
        }

        public static CgiRequest? GetCgiRquestOfOpenApp(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // Lists the installed open apps; contentsFormat defaults to None and the caller's guid
            // is kept.
            var url = MakeUrl(address, "stw-cgi/opensdk.cgi?msubmenu=apps&action=view");
            return GetCgiRequest(guid, address, accountInfo, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOfRoadAICapability(
            string address,
            string userName,
            string password,
            ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // Reads metaframecapability through opensdk.cgi, with a fresh Guid and the caller's
            // content format.
            var url = MakeUrl(address, "stw-cgi/opensdk.cgi?msubmenu=metaframecapability&action=view");
            return GetCgiRequest(Guid.NewGuid(), address, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOpenAppWiseAIConfiguration(
            string address,
            string userName,
            string password,
            ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // opensdk app paths sit directly under the host, not under stw-cgi.
            var url = MakeUrl(address, $"opensdk/WiseAI/configuration/capability");
            return GetCgiRequest(Guid.NewGuid(), address, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOpenAppWiseAIConfiguration(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            // This overload leaves ContentsFormat at the request's default and takes its id from
            // DeviceId.
            var url = MakeUrl(requestInfo.Address, $"opensdk/WiseAI/configuration/capability");
            return GetCgiRequest(requestInfo.DeviceId, requestInfo.Address, requestInfo.UserName, requestInfo.Password, url);
        }
        public static CgiRequest? GetCgiRequestOfOpenAppImageTransferOptions(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            string appName = "WiseAI")
        {
            // appName is placed in the path unescaped and defaults to WiseAI, so other apps can be
            // addressed with the same builder.
            var url = MakeUrl(address, $"opensdk/{appName}/configuration/imagetransfer/options");
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
        }
        public static CgiRequest? GetCgiRequestOfOpenAppImageTransfer(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            string appName = "WiseAI")
        {
            // The same path as the PUT builder below, read here with the default method and Json
            // content.
            var url = MakeUrl(address, $"opensdk/{appName}/configuration/imagetransfer");
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
        }

        public static CgiRequest? GetCgiRequestOfOpenAppImageTransferPut(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            string jsonBody,
            string appName = "WiseAI")
        {
            var url = MakeUrl(address, $"opensdk/{appName}/configuration/imagetransfer");
            var req = GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
            // This overload of GetCgiRequest always constructs a request, so the property writes
            // below run on every call.
            if (req != null)
            {
                // Method, body and content type together turn the default request into a JSON PUT;
                // jsonBody is sent as given.
                req.Method = "PUT";
                req.Body = jsonBody;
                req.ContentType = "application/json";
            }
            return req;
        }

        public static CgiRequest? GetCgiRequestOpenAppWiseBCRConfiguration(
           string address,
           string userName,
           string password,
           ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // Same capability path as the WiseAI builder, but for the WiseBCR app.
            var url = MakeUrl(address, $"opensdk/WiseBCR/configuration/capability");
            return GetCgiRequest(Guid.NewGuid(), address, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOfSoundFilterOptions(
            string address,
            string userName,
            string password,
            ContentsFormat contentsFormat = ContentsFormat.None,
            string appName = "WiseAI")
        {
            // appName defaults to WiseAI; the request id is new on each call.
            var url = MakeUrl(address, $"opensdk/{appName}/configuration/soundclassification/options");
            return GetCgiRequest(Guid.NewGuid(), address, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOfOpenAppCapability(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            string appName = "WiseAI")
        {
            // Json content with the caller's guid; only the app name varies the path.
            var url = MakeUrl(address, $"opensdk/{appName}/configuration/capability");
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
        }

        public static CgiRequest? GetCgiRequestOfOpenAppSoundClassification(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            string appName = "WiseAI")
        {
            // Plain read of the soundclassification configuration; the PUT variant below writes
            // the same path.
            var url = MakeUrl(address, $"opensdk/{appName}/configuration/soundclassification");
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
        }

        public static CgiRequest? GetCgiRequestOfOpenAppSoundClassificationPut(
            Guid guid,
            string address,
            AccountInfo accountInfo,
            string jsonBody,
            string appName = "WiseAI")
        {
            var url = MakeUrl(address, $"opensdk/{appName}/configuration/soundclassification");
            // As with the image-transfer PUT, the request is built as a Json read and then
            // switched to PUT with the given body.
            var req = GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
            if (req != null)
            {
                req.Method = "PUT";
                req.Body = jsonBody;
                req.ContentType = "application/json";
            }
            return req;
        }

        public static CgiRequest? GetCgiRequestOfOpenAppSoundClassificationOptions(
           Guid guid,
           string address,
           AccountInfo accountInfo,
           string appName = "WiseAI")
        {
            // Reads the options for sound classification with the caller's guid, unlike the
            // plain-credential options builder above.
            var url = MakeUrl(address, $"opensdk/{appName}/configuration/soundclassification/options");
            return GetCgiRequest(guid, address, accountInfo, url, ContentsFormat.Json);
        }

        public static CgiRequest? GetCgiRequestOpenAppIVAArea(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            // The app name is fixed to WiseAI here, and ContentsFormat keeps its default.
            var url = MakeUrl(requestInfo.Address, $"opensdk/WiseAI/configuration/ivaarea");
            return GetCgiRequest(requestInfo.DeviceId, requestInfo.Address, requestInfo.UserName, requestInfo.Password, url);
        }

        public static CgiRequest? GetCgiRequestOpenAppLinecrossing(
            ICameraSupportFeatureControlRequestInfo requestInfo)
        {
            // Same pattern as the IVA area builder, for the linecrossing configuration.
            var url = MakeUrl(requestInfo.Address, $"opensdk/WiseAI/configuration/linecrossing");
            return GetCgiRequest(requestInfo.DeviceId, requestInfo.Address, requestInfo.UserName, requestInfo.Password, url);
        }

        public static CgiRequest? GetCgiRequestOfDeviceInfo(
            Guid guid,
            string address,
            List<AccountInfo> accountInfos)
        {
            // The only builder here that passes a list of accounts, handing every candidate
            // credential to the request.
            var url = MakeUrl(address, "stw-cgi/system.cgi?msubmenu=deviceinfo&action=view");
            return GetCgiRequest(guid, address, accountInfos, url);
        }

        public static CgiRequest? GetCgiRequestOfDeviceInfo(
            string addr,
            string userName,
            string password)
        {
            // Single-credential form of the device info request, with a fresh Guid.
            var url = MakeUrl(addr, "stw-cgi/system.cgi?msubmenu=deviceinfo&action=view");
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url);
        }

        public static CgiRequest? GetCgiRequestOfRegisteredSubDevices(
            string addr,
            string userName,
            string password,
            ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // System submenus in this group take no channel and pass the caller's content format
            // through.
            var url = MakeUrl(addr, "stw-cgi/system.cgi?msubmenu=registeredsubdevices&action=view");
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOfSpeakerGroups(
            string addr,
            string userName,
            string password,
            ContentsFormat contentsFormat = ContentsFormat.None)
        {
            var url = MakeUrl(addr, "stw-cgi/system.cgi?msubmenu=speakergroups&action=view");
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOfAudioFile(
            string addr,
            string userName,
            string password,
            ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // Lists the audio output files known to the event rules.
            var url = MakeUrl(addr, "stw-cgi/eventrules.cgi?msubmenu=audiooutfiles&action=view");
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOfTTSFiles(
            string addr,
            string userName,
            string password,
            ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // Lists the text-to-speech files, with the same shape as the audio file list.
            var url = MakeUrl(addr, "stw-cgi/eventrules.cgi?msubmenu=ttsfiles&action=view");
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOfPlaySoundFile(
            string addr,
            string userName,
            string password,
            string subMenu,
            string soundSource,
            ContentsFormat contentsFormat = ContentsFormat.None)
        {
            // Only the sound name is percent-encoded, and it is appended to the string MakeUrl
            // returned; subMenu goes in as given, so "Door bell" becomes "Name=Door%20bell".
            var url = MakeUrl(addr, "stw-cgi/eventrules.cgi?msubmenu=" + subMenu + "&action=control&Type=Play&Name=") + EscapeParameterString(soundSource);
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url, contentsFormat);
        }

        public static CgiRequest? GetCgiRequestOfDownloadAudioFile(
            string addr,
            string userName,
            string password,
            string filepath)
        {
            var url = MakeUrl(addr, filepath);
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url, ContentsFormat.Binary);
        }

        /// <summary>
        /// Create request list using CameraStatusRequestInfo
        /// </summary>
        /// <param name="requestInfo">Request information</param>
        /// <returns>The CgiRequest</returns>
        public static Dictionary<CgiRequest?, string?>? GetRequestKeyByRequest(ICameraCurrentStatusRequestInfo requestInfo)
        {
            // Maps each view request to a tag naming the submenu it reads; the feature count is
            // only a capacity hint.
            var requestList = new Dictionary<CgiRequest?, string?>(requestInfo.CameraSupportFeatureList.Count);
            // Tags already added are recorded here so that features sharing a submenu produce a
            // single request; for example Backlight and DayNight together yield one Camera entry.
            var hashSet = new HashSet<string?>(requestInfo.CameraSupportFeatureList.Count);

            foreach (var feature in requestInfo.CameraSupportFeatureList)
            {
                // Ids are matched exactly and case-sensitively, so a differently cased id falls
                // into the default branch.
                switch (feature.Id)
                {
                    case "Backlight":
                    case "DayNight":
                        if (hashSet.Contains("Camera") == false)
                        {
                            requestList.Add(
                                GetCgiRequestOfViewCameraSubmenu(requestInfo),
                                "Camera");
                            hashSet.Add("Camera");
                        }
                        break;
                    case "IRLED":
                        if (hashSet.Contains("IRLed") == false)
                        {
                            requestList.Add(
                                GetCgiRquestOfViewIrLedSubmenu(requestInfo),
                                "IRLed");
                            hashSet.Add("IRLed");
                        }
                        break;
                    case "MetadataShareOn":
                    case "MetadataShareOff":
                        if (hashSet.Contains("Metadatashare") == false)
                        {
                            requestList.Add(
                                GetCgiRquestOfViewMetadataShareSubmenu(requestInfo),
                                "Metadatashare");
                            hashSet.Add("Metadatashare");
                        }
                        break;
                    case "AutoTrackingFilter":
                    case "AutoTrackingOn":
                    case "AutoTrackingOff":
                        if (hashSet.Contains("autotracking") == false)
                        {
                            requestList.Add(GetCgiRquestOfViewAutoTrackingSubmenu(requestInfo), "autotracking");
                            hashSet.Add("autotracking");
                        }
                        break;
                    case "DynamicGOVOn":
                    case "DynamicGOVOff":
                    case "DynamicFPSOn":
                    case "DynamicFPSOff":
                        // Any of the four dynamic GOV or FPS ids adds both the video profile view
                        // and the profile policy view, so one such id yields two entries.
                        if (hashSet.Contains("Videoprofile") == false)
                        {
                            requestList.Add(
                                GetCgiRequestOfViewVideoProfileSubmenu(requestInfo),
                                "Videoprofile");
                            hashSet.Add("Videoprofile");

                            // Policy is added only inside this block, right after Videoprofile, so
                            // this inner test runs once per call and always finds the tag absent.
                            if (hashSet.Contains("Videoprofilepolicy") == false)
                            {
                                requestList.Add(
                                    GetCgiRequestOfViewVideoProfilePolicy(requestInfo),
                                    "Videoprofilepolicy");
                                hashSet.Add("Videoprofilepolicy");
                            }
                        }
                        break;
                    // Both WiseStream ids share one view request built from the request info.
                    case "WiseStream":
                    case "WiseStreamIII":
                        if (hashSet.Contains("WiseStream") == false)
                        {
                            requestList.Add(
                                GetCgiRquestOfViewWiseStreamSubmenu(requestInfo),
                                "WiseStream");
                            hashSet.Add("WiseStream");
                        }
                        break;
                    // These ids need no request of their own and are skipped without adding an
                    // entry.
                    case "DynamicGOVNoRecordingProfileLimit":
                    case "DynamicFPSNoRecordingProfileLimit":
                        break;
                    default:
                        // A single unrecognised id throws away everything built so far and makes
                        // the whole call return null.
                        m_logger.WriteDebug("Not expected value");
                        return null;
                }
            }

            // An empty feature list reaches here with an empty dictionary, not null.
            return requestList;
        }
        #endregion
    }
}
