/*
 * Handles IP speaker custom actions by turning the action's JSON payload into a play-sound CGI
 * request sent to the speaker. TryHandleAction checks the action type and payload, then finds the
 * speaker by MAC address in the plugin role's configuration and matches the requested sound
 * against that speaker's own sounds. Independent speakers get a request built by
 * CameraCGIRequestHelper. Master speakers need a second pass over the payload for the output
 * target, and the URL is built here with a SpeakerID or GroupID parameter. Each failed step logs
 * and returns without sending, and all calls share the static CGI service and logger.
 */
using Genetec.Sdk;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Actions;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Entities.Utilities;

using System;
using System.Text;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Collections.Generic;

using NLog;

using Newtonsoft.Json.Linq;

using PriviTec.Network;
using PriviTec.Log;
using PriviTec.CommandExecutor;
using PriviTec.Utils;

using AICameraCommon;
using AICameraCommon.Utils;

namespace AICameraServer
{
    /// <summary>
    /// Holds no instance state: every member is static, so every action shares one CameraCgiService
    /// and one logger.
    /// </summary>
    public class DispatchIpSpeakerActionModule
    {
        /// <summary>
        /// Camera CGI request/response handling component
        /// </summary>
        private static readonly CameraCgiService m_cameraCgiService = new CameraCgiService();

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns as soon as the request is queued, not when the speaker answers. The outcome of
        /// the request appears only in the debug log, never to the caller.
        /// </summary>
        public static void TryHandleAction(CustomAction action, IEngine engine, Guid pluginGuid)
        {
            m_logger.WriteDebug($"Enter TryHandleAction");
            // Any other custom action type is ignored, so this can be called for every custom
            // action the plugin receives.
            if (action.CustomActionType != Globals.IpSpeakerCustomActionDescrioptorGuid)
            {
                m_logger.WriteDebug($"action.CustomActionType != Globals.IpSpeakerCustomActionDescrioptorGuid");
                return;
            }

            string payload = action.Payload;
            if (string.IsNullOrEmpty(payload))
            {
                m_logger.WriteDebug($"action.Payload is null");
                return;
            }

            // A null result means the payload could not be read as a speaker action. The handler
            // then stops without sending anything.
            DispatchIpSpeakerAction? dispatchIpSpeakerAction = DispatchIpSpeakerAction.Deserialize(payload);
            if (dispatchIpSpeakerAction is null)
            {
                m_logger.WriteDebug($"dispatchIpSpeakerAction is null");
                return;
            }

            // Reads and deserializes the role configuration again on every action, so changes to
            // the configured speakers apply to the next action.
            ExternalDeviceInfo? ipSpeaker = GetIpSpeaker(engine, pluginGuid, dispatchIpSpeakerAction.IpSpeakerMacAddress);
            if (ipSpeaker is null)
            {
                m_logger.WriteDebug($"IpSpeaker does not exist : {dispatchIpSpeakerAction.IpSpeakerMacAddress} does not exist.");
                return;
            }

            // The sound returned is the speaker's configured item, not the payload copy. The
            // request therefore uses the stored name.
            SoundItem? sound = GetSoundItem(dispatchIpSpeakerAction.SoundItem, ipSpeaker);
            if (sound is null)
            {
                m_logger.WriteDebug($"Sound does not exist : {dispatchIpSpeakerAction.SoundItem.Name} does not exist.");
                return;
            }

            // Speaker types are compared as exact, case-sensitive strings. Any type other than
            // "INDEPENDENT" or "MASTER" falls through to the leave log, and nothing is sent.
            if (ipSpeaker.SpeakerType == "INDEPENDENT")
            {
                CgiRequest? request = GetCgiRequestForIndependent(ipSpeaker, sound);
                if (request is null)
                {
                    return;
                }   

                // The task is not awaited. Any failure inside it is never seen by TryHandleAction,
                // which has already returned.
                Task.Run(async () => {
                    CgiResponse cgiResponse = await m_cameraCgiService.GetCgiString(request);
                    m_logger.WriteDebug($"IPAS - Independent event action executed :\nreqest : {cgiResponse.CgiRequest.Url}\nresponse : {cgiResponse.Contents}");
                });
            }
            else if (ipSpeaker.SpeakerType == "MASTER")
            {
                // The same payload is read a second time in the master shape, because only that
                // shape carries the output target.
                DispatchIpSpeakerActionForMaster? actionOfMaster = DispatchIpSpeakerActionForMaster.Deserialize(payload);

                if (actionOfMaster is null)
                {
                    m_logger.WriteError($"Failed to deserialize the payload");
                    return;
                }

                m_logger.WriteDebug($"payload : {payload}");

                // The target must exist on this speaker, matched by both Id and kind.
                OutputTargetItem? outputTarget = GetOutputTargetItem(actionOfMaster.OutputTargetItem, ipSpeaker);
                if (outputTarget is null)
                {
                    m_logger.WriteError($"Output target does not exist : {actionOfMaster.OutputTargetItem.Name} does not exist.");
                    return;
                }

                CgiRequest? request = GetCgiRequestForMaster(ipSpeaker, sound, outputTarget);
                if (request is null)
                {
                    return;
                }   

                Task.Run(async () => {
                    CgiResponse cgiResponse = await m_cameraCgiService.GetCgiString(request);
                    m_logger.WriteDebug($"IPAS - Master event action executed :\nreqest : {cgiResponse.CgiRequest.Url}\nresponse : {cgiResponse.Contents}");
                });
            }

            m_logger.WriteDebug($"Leave TryHandleAction");
        }

        /// <summary>
        /// Iterate all speaker and return <see cref="ExternalDeviceInfo"/> matching macAddress.
        /// </summary>
        private static ExternalDeviceInfo? GetIpSpeaker(IEngine engine, Guid pluginGuid, string ipSpeakerMacAddress)
        {
            // The `as` cast gives null when the entity is not a Role, and the null check below
            // then returns null.
            Role? role = engine.GetEntity(pluginGuid) as Role;

            PluginConfig? config = null;
            if (role?.SpecificConfiguration == null)
            {
                return null;
            }
            else
            {
                // The null-forgiving operators rely on the check above, which returns when the
                // role or its configuration is null.
                config = SerializationHelper.DeserializeFromString<PluginConfig>(role!.SpecificConfiguration!);
            }

            if (config is null || config.lstExternalDevice is null)
            {
                return null;
            }

            // Find the speaker with MAC address ipSpeakerMacAddress.
            foreach (ExternalDeviceInfo info in config.lstExternalDevice)
            {
                // The MAC strings must match exactly, including case and separator characters. The
                // first match wins when MACs repeat.
                if (info.MACAddr == ipSpeakerMacAddress)
                {
                    return info;
                }
            }

            return null;
        }

        private static OutputTargetItem? GetOutputTargetItem(OutputTargetItem outputTargetItem, ExternalDeviceInfo ipSpeaker)
        {
            foreach (OutputTargetItem target in ipSpeaker.OutputTargets)
            {
                // Both Id and kind must match, so an entry with the same Id but the other kind,
                // speaker or group, is skipped.
                if (target.Id == outputTargetItem.Id && target.OutputTargetKind == outputTargetItem.OutputTargetKind)
                {
                    m_logger.WriteDebug($"Find Target.\nPayload Info : "
                                        + $"OutputTargetKind :{outputTargetItem.OutputTargetKind}, "
                                        + $"IP:{outputTargetItem.Ip}, ID:{outputTargetItem.Id}, Name:{outputTargetItem.Name}" +
                                        $"\nSub Debives Info : " 
                                        + $"OutputTargetKind:{target.OutputTargetKind}, "
                                        + $"IP:{target.Ip}, ID:{target.Id}, Name:{target.Name}"); 
                    return target;
                }
            }

            return null;
        }

        /// <summary>
        /// Iterate all sound sources in given <paramref name="ipSpeaker"/> and return
        /// first matching <see cref="SoundItem"/>.
        /// </summary>
        private static SoundItem? GetSoundItem(SoundItem soundItem, ExternalDeviceInfo ipSpeaker)
        {
            // Find matching sound in ipSpeaker.
            foreach (SoundItem sound in ipSpeaker.Sounds)
            {
                // Sounds match on kind and name together, and the first match is returned.
                if (sound.SoundSourceKind == soundItem.SoundSourceKind
                    && sound.Name == soundItem.Name)
                {
                    return sound;
                }
            }

            return null;
        }

        /// <summary>
        /// GetCgiRequestOfPlaySoundFile for Master
        /// </summary>
        private static CgiRequest? GetCgiRequestForMaster(ExternalDeviceInfo extDevInfo, SoundItem sound, OutputTargetItem target)
        {
            // Only Audio and Tts sounds map to a submenu. Any other kind yields null, and the
            // caller returns without sending.
            string msubmenu = string.Empty;
            if (sound.SoundSourceKind == SoundSourceKind.Audio)
            {
                msubmenu = "audiooutfiles";
            }
            else if (sound.SoundSourceKind == SoundSourceKind.Tts)
            {
                msubmenu = "ttsfiles";
            }
            else
            {
                return null;
            }

            string targetStr = string.Empty;
            // For example, a Group target with Id 2 gives "GroupID=2", and a Speaker target with
            // Id 3 gives "SpeakerID=3". Any other kind yields null.
            if (target.OutputTargetKind == OutputTargetKind.Speaker)
            {
                targetStr = $"SpeakerID={target.Id}";
            }
            else if (target.OutputTargetKind == OutputTargetKind.Group)
            {
                targetStr = $"GroupID={target.Id}";
            }
            else
            {
                return null;
            }

            m_logger.WriteDebug($"msubmenu : {msubmenu}");
            m_logger.WriteDebug($"targetStr : {targetStr}");

            // Both the stored UserId and the stored Password are passed through
            // StrongPW.DecryptPassword before they go into the request.
            return GetCgiRequestOfPlaySoundFile(CameraCGIRequestHelper.GetHttpUrl(extDevInfo.IpAddr, 0),
                                                StrongPW.DecryptPassword(extDevInfo.UserId), StrongPW.DecryptPassword(extDevInfo.Password),
                                                msubmenu, sound.Name, targetStr, ContentsFormat.Xml);
        }

        /// <summary>
        /// GetCgiRequestOfPlaySoundFile for Independent
        /// </summary>
        private static CgiRequest? GetCgiRequestForIndependent(ExternalDeviceInfo extDevInfo, SoundItem sound)
        {
            string msubmenu = string.Empty;
            if (sound.SoundSourceKind == SoundSourceKind.Audio)
            {
                msubmenu = "audiooutfiles";
            }
            else if (sound.SoundSourceKind == SoundSourceKind.Tts)
            {
                msubmenu = "ttsfiles";
            }
            else
            {
                return null;
            }

            // Independent speakers take no target parameter, so the helper's play-sound request is
            // used as it stands.
            return CameraCGIRequestHelper.GetCgiRequestOfPlaySoundFile(CameraCGIRequestHelper.GetHttpUrl(extDevInfo.IpAddr, 0),
                                                StrongPW.DecryptPassword(extDevInfo.UserId), StrongPW.DecryptPassword(extDevInfo.Password),
                                                msubmenu, sound.Name, ContentsFormat.Xml);
        }

        /// <summary>
        /// PlaySoundFile API for Master.
        /// </summary>
        private static CgiRequest? GetCgiRequestOfPlaySoundFile(string addr, string userName, string password, 
                                                                string subMenu, string soundSource,
                                                                string targetStr,
                                                                ContentsFormat contentsFormat = ContentsFormat.Unknown)
        {
            // Only the sound name is percent-escaped. A name "Fire Alarm" becomes
            // "Name=Fire%20Alarm" followed by "&GroupID=2". The submenu and targetStr are inserted
            // as they are, since they come from fixed strings and a target Id.
            string url = MakeUrl(addr, $"stw-cgi/eventrules.cgi?msubmenu={subMenu}&action=control&Type=Play&Name=")
                         + $"{EscapeParameterString(soundSource)}&{targetStr}";

            // A fresh Guid is passed as deviceId on every call, so no two requests share that
            // value.
            return GetCgiRequest(Guid.NewGuid(), addr, userName, password, url, contentsFormat);
        }

        private static string MakeUrl(string address, string otherParts)
        {
            try
            {
                if (!ContainScheme(address))
                {
                    address = string.Concat("http://", address);
                }

                // Throws on an address the Uri class cannot parse. That exception, and the one
                // from ContainScheme, is caught below.
                var uri = new Uri(address);

                var builder = new StringBuilder(uri.Scheme + "://" + uri.Host);

                if (!uri.IsDefaultPort)
                {
                    builder.Append(string.Format(":{0}", uri.Port));
                }

                builder.Append("/" + otherParts);

                return builder.ToString();
            }
            catch (Exception ex)
            {
                // On any exception the error is logged and null is returned instead of a URL.
                m_logger.WriteError($"Exception {ex}");
                return null;
            }
        }

        private static bool ContainScheme(string address)
        {
            if (address.Contains("://"))
            {
                //Only support HTTP, and no other URL scheme
                if (!address.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    m_logger.WriteDebug($"Unexpected scheme");
                    throw new InvalidOperationException("Unexpected scheme");
                }
                return true;
            }
            return false;
        }

        private static string EscapeParameterString(string parameter)
        {
            // Percent-encodes characters such as '&', '=' and spaces, so a sound name cannot split
            // or extend the query string.
            return Uri.EscapeDataString(parameter);
        }

        private static CgiRequest GetCgiRequest(Guid deviceId, string addr, string userName, string password, string url, ContentsFormat contentsFormat)
        {
            // Builds a request with exactly one account, holding the credentials given. The
            // contents format is passed through unchanged.
            return new CgiRequest()
            {
                Guid = deviceId,
                Ip = addr,
                Url = url,
                AccountInfoList = new List<AccountInfo>()
                {
                    new AccountInfo()
                    {
                        Id = userName,
                        Password = password,
                    },
                },
                ContentsFormat = contentsFormat,
            };
        }
    }
}
