/*
 * Works out what kind of AI analysis a camera offers on one channel and packages the answer as a
 * CameraTypeGetResult. CheckCameraType calls IsAICamera, which skips the network when the feature
 * collection lacks OpenSDK. Otherwise it queries the open-app list and, if no supported app is
 * active, the event-source support XML for the configured channel. The active app then either
 * picks a fixed profile or triggers one more query (app configuration, or media image type when no
 * app is active) that sets the meta image type and REID settings. Each helper catches its own
 * exceptions and reports failure through its first tuple item, which the caller turns into
 * Success=false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using PriviTec.CommandExecutor;
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Network;
using PriviTec.Parser;
using Newtonsoft.Json;
using NLog;
using Newtonsoft.Json.Linq;

namespace PriviTec.Utils
{
  public partial class AICameraDeterminer
  {
    private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Connection settings and the channel are fixed at construction and reused by every request.
    /// The two REID modes pass through only when the app configuration reports REID support.
    /// </summary>
    private readonly string m_ipAddr;
    private readonly uint m_channel;
    private readonly int m_port;
    private readonly string m_id;
    private readonly string m_pw;
    private readonly REIDPersonMode m_REIDPersonMode;
    private readonly REIDFaceMode m_REIDFaceMode;

    /// <summary>
    /// channel is cast to uint without a check, so a negative value wraps: -1 becomes 4294967295,
    /// which then matches no channel number in CheckIfAICamera.
    /// </summary>
    public AICameraDeterminer(string ipAddr, int channel, int port, string id, string pw, REIDPersonMode reDPersonMode, REIDFaceMode reIDFaceMode)
    {
      m_ipAddr = ipAddr;
      m_channel = (uint)channel;
      m_port = port;
      m_id = id;
      m_pw = pw;
      m_REIDPersonMode = reDPersonMode;
      m_REIDFaceMode = reIDFaceMode;
    }
    /// <summary>
    /// A failed query or an unsupported app yields Success=false with only a status code. Every
    /// Success=true result carries a CameraType that includes the supported installed app IDs.
    /// </summary>
    public async Task<CameraTypeGetResult> CheckCameraType(CameraSupportFeatureCollection featureCollection)
    {
      var result = await IsAICamera(featureCollection);
      AiCameraCheckModel aiCameraCheckModel = result.Item2;
      // A null model means IsAICamera failed other than by an open-app timeout, or threw, so
      // NotFound is reported. Otherwise the status of the last camera response is used, e.g.
      // RequestTimeout when the open-app request timed out.
      HttpStatusCode errorCode = aiCameraCheckModel == null ? HttpStatusCode.NotFound : aiCameraCheckModel.StatusCode;
      // The timeout case lands here as well, because it returns a model together with a false
      // flag.
      if (!result.Item1)
      {
        m_logger.WriteDebug($"{m_ipAddr} is not connected when IsAICamera");
        return new CameraTypeGetResult
        {
          Success = false,
          StatusCode = errorCode
        };
      }
      if (aiCameraCheckModel == null)
      {
        m_logger.WriteError("aiCameraCheckModel must not be null");
      }
      // Falls back to an empty list when the model leaves InstalledAppIds null, as the no-OpenSDK
      // model does, so results never carry a null list.
      var installedAppIds = aiCameraCheckModel?.InstalledAppIds ?? new List<string>();
      if (aiCameraCheckModel.IsAICamera == AiCameraType.No)
      {
        m_logger.WriteDebug($"{m_ipAddr} is not ai camera");
        return new CameraTypeGetResult()
        {
          Success = true,
          CameraType = new CameraType
          {
            IsAICamera = AiCameraType.No,
            InstalledAppIds = installedAppIds
          },
          StatusCode = errorCode
        };
      }
      
      // Apps other than WiseAI and None map to fixed profiles with REID switched off. Those two
      // cases need one more camera query before they can answer.
      switch (aiCameraCheckModel.OpenAppId)
      {
        case OpenAppIdEnum.WisenetRoadAI:
          return new CameraTypeGetResult()
          {
            Success = true,
            CameraType = new CameraType
            {
              IsAICamera = AiCameraType.Yes,
              OpenAppId = OpenAppIdEnum.WisenetRoadAI,
              MetaImageType = MetaImageType.BestShot,
              REIDSupport = REIDSupport.Undefined,
              REIDPersonMode = REIDPersonMode.Off,
              REIDFaceMode = REIDFaceMode.NotConsented_Off,
              InstalledAppIds = installedAppIds
            },
            StatusCode = errorCode
          };
        case OpenAppIdEnum.WiseAI:
          // Only this branch reads the app configuration. The REID modes given to the constructor
          // are kept only when that configuration reports REIDSupport.Yes; otherwise they are
          // forced off.
          var result2 = await GetMetaTypeWhenWiseAIAppInstalled(m_ipAddr, m_port, m_channel, m_id, m_pw);
          MetaImageType metaImageType = result2.Item2;
          REIDSupport reIDSupport = result2.Item3;
          if (!result2.Item1)
          {
            m_logger.WriteDebug($"{m_ipAddr} is not connected when GetMetaImageTypeWhenWiseAIAppInstalled");
            return new CameraTypeGetResult()
            {
              Success = false,
              StatusCode = errorCode
            };
          }
          return new CameraTypeGetResult()
          {
            Success = true,
            CameraType = new CameraType
            {
              IsAICamera = AiCameraType.Yes,
              OpenAppId = OpenAppIdEnum.WiseAI,
              MetaImageType = metaImageType,
              REIDSupport = reIDSupport,
              REIDPersonMode = reIDSupport == REIDSupport.Yes ? m_REIDPersonMode : REIDPersonMode.Off,
              REIDFaceMode = reIDSupport == REIDSupport.Yes ? m_REIDFaceMode : REIDFaceMode.NotConsented_Off,
              InstalledAppIds = installedAppIds
            },
            StatusCode = errorCode
          };

        case OpenAppIdEnum.WiseBCR:
          return new CameraTypeGetResult()
          {
            Success = true,
            CameraType = new CameraType
            {
              IsAICamera = AiCameraType.Yes,
              OpenAppId = OpenAppIdEnum.WiseBCR,
              MetaImageType = MetaImageType.None,
              REIDSupport = REIDSupport.Undefined,
              REIDPersonMode = REIDPersonMode.Off,
              REIDFaceMode = REIDFaceMode.NotConsented_Off,
              InstalledAppIds = installedAppIds
            },
            StatusCode = errorCode
          };

        case OpenAppIdEnum.ParkWatch:
          // 메타영상 타입 확인 없이 DetectionShot으로 응답한다.
          return new CameraTypeGetResult()
          {
            Success = true,
            CameraType = new CameraType
            {
              IsAICamera = AiCameraType.Yes,
              OpenAppId = OpenAppIdEnum.ParkWatch,
              MetaImageType = MetaImageType.DetectionShot,
              REIDSupport = REIDSupport.Undefined,
              REIDPersonMode = REIDPersonMode.Off,
              REIDFaceMode = REIDFaceMode.NotConsented_Off,
              InstalledAppIds = installedAppIds
            },
            StatusCode = errorCode
          };

        case OpenAppIdEnum.WiseSound:
          return new CameraTypeGetResult()
          {
            Success = true,
            CameraType = new CameraType
            {
              IsAICamera = AiCameraType.Yes,
              OpenAppId = OpenAppIdEnum.WiseSound,
              MetaImageType = MetaImageType.None,
              REIDSupport = REIDSupport.Undefined,
              REIDPersonMode = REIDPersonMode.Off,
              REIDFaceMode = REIDFaceMode.NotConsented_Off,
              InstalledAppIds = installedAppIds
            },
            StatusCode = errorCode
          };
          
        case OpenAppIdEnum.None:
          // Reaching None here means the ObjectDetection path in IsAICamera found AI. The media
          // image type response then decides between DetectionShot and BestShot.
          var aikResult = await GetMetaImageTypeWhenNoAppInstalled(m_ipAddr, m_port, m_id, m_pw);
          MetaImageType noneMetaImageType = aikResult.Item2;
          if (!aikResult.Item1)
          {
            m_logger.WriteDebug($"{m_ipAddr} is not connected when GetMetaImageTypeWhenNoAppInstalled");
            return new CameraTypeGetResult()
            {
              Success = false,
              StatusCode = errorCode
            };
          }
          return new CameraTypeGetResult()
          {
            Success = true,
            CameraType = new CameraType
            {
              IsAICamera = AiCameraType.Yes,
              OpenAppId = OpenAppIdEnum.None,
              MetaImageType = noneMetaImageType,
              REIDSupport = REIDSupport.Undefined,
              REIDPersonMode = REIDPersonMode.Off,
              REIDFaceMode = REIDFaceMode.NotConsented_Off,
              InstalledAppIds = installedAppIds
            },
            StatusCode = errorCode
          };

        // Reached by any OpenAppIdEnum value not listed above.
        default:
          m_logger.WriteDebug($"{m_ipAddr}'s app is not supported");
          return new CameraTypeGetResult()
          {
            Success = false,
            StatusCode = errorCode
          };
      }
    }

    /// <summary>
    /// Returns (connected, model). The flag is true only when the camera answered enough to decide.
    /// The model is null on every failure except an open-app timeout, including any exception
    /// caught below.
    /// </summary>
    private async Task<Tuple<bool, AiCameraCheckModel>> IsAICamera(CameraSupportFeatureCollection featureCollection)
    {
      AiCameraCheckModel aiCameraCheckModel = null;
      try
      {
        // A camera without the OpenSDK feature is reported as non-AI without any request. The flag
        // is true, so the caller treats this as a successful answer.
        if (featureCollection == null || featureCollection.FindFeature("OpenSDK") == null)
        {
          aiCameraCheckModel = new AiCameraCheckModel
          {
            IsAICamera = AiCameraType.No,
            OpenAppId = OpenAppIdEnum.None,
            StatusCode = HttpStatusCode.OK
          };
          return Tuple.Create(true, aiCameraCheckModel);
        }

        string address = CameraCGIRequestHelper.GetHttpUrl(m_ipAddr, m_port);

        var response = await CameraCommandExecutor.RequestOpenApp(address, m_id, m_pw, contentsFormat: ContentsFormat.Json);
        m_logger.WriteDebug($"RequestOpenApp {m_ipAddr}: Success={response?.Success}, " +
            $"Status={response?.ErrorStatus}, ContentLen={response?.Contents?.Length}");

        if (response == null || !response.Success)
        {
          // A timeout still produces a model, so CheckCameraType can report RequestTimeout rather
          // than NotFound.
          if (response != null && response.ErrorStatus == HttpStatusCode.RequestTimeout)
          {
            aiCameraCheckModel = new AiCameraCheckModel
            {
              IsAICamera = AiCameraType.No,
              OpenAppId = OpenAppIdEnum.None,
              StatusCode = response.ErrorStatus
            };
            return Tuple.Create(false, aiCameraCheckModel);
          }
          return Tuple.Create(false, aiCameraCheckModel);
        }

        // The same response body is parsed twice: once for the single active app, and once for
        // every installed ID.
        var openAppStatus = CheckOpenAppStatus(response.Contents);
        // Keeps only IDs found in OpenPlatformAiSupportStrings (case-insensitive) and moves the
        // active app's ID to the front. OrderBy is stable, so the rest keep the camera's order.
        // For example, [ParkWatch, WiseAI] with WiseAI active becomes [WiseAI, ParkWatch]; with
        // None active nothing matches "None", and the order is unchanged.
        var allInstalledAppIds = ParseAllInstalledAppIds(response.Contents)
            .Where(id => OpenPlatformAiSupportStrings.Any(s =>
                string.Equals(s, id, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(id => string.Compare(id, openAppStatus.Item2.ToString(), StringComparison.OrdinalIgnoreCase) == 0 ? 0 : 1)
            .ToList();

        m_logger.WriteDebug($"CheckOpenAppStatus {m_ipAddr}: Status={openAppStatus.Item1}, " +
            $"AppId={openAppStatus.Item2}, AllApps=[{string.Join(",", allInstalledAppIds)}]");

        // An active supported app settles the answer, so the event-source query below runs only
        // when none is active.
        if (openAppStatus.Item1 == OpenAppStatus.Installed)
        {
          aiCameraCheckModel = new AiCameraCheckModel
          {
            IsAICamera = AiCameraType.Yes,
            OpenAppId = openAppStatus.Item2,
            StatusCode = response.ErrorStatus,
            InstalledAppIds = allInstalledAppIds
          };
          return Tuple.Create(true, aiCameraCheckModel);
        }

        // Fallback check: the event-source support XML tells whether the configured channel has
        // ObjectDetection.
        response = await CameraCommandExecutor.RequestEventSourceSupport(address, m_id, m_pw);
        if (response == null || !response.Success)
        {
          return Tuple.Create(false, aiCameraCheckModel);
        }

        var cameraType = CheckIfAICamera(response.Contents);

        // Undefined means the configured channel was absent from the XML, which counts as a failed
        // check.
        if (cameraType == AiCameraType.Undefined)
        {
          return Tuple.Create(false, aiCameraCheckModel);
        }

        // When ObjectDetection is on, the list gains a "DetectionShot" entry placed after any
        // supported app IDs.
        if (cameraType == AiCameraType.Yes)
        {
          allInstalledAppIds.Add("DetectionShot");
        }

        aiCameraCheckModel = new AiCameraCheckModel
        {
          IsAICamera = cameraType,
          OpenAppId = OpenAppIdEnum.None,
          StatusCode = response.ErrorStatus,
          InstalledAppIds = allInstalledAppIds
        };
        return Tuple.Create(true, aiCameraCheckModel);
      }
      catch (Exception e)
      {
        m_logger.WriteError($"Get Camera Attributes of {m_ipAddr} exception : {e}");
        return Tuple.Create(false, aiCameraCheckModel);
      }
    }

    /// <summary>
    /// Returns (request succeeded, barcode flag of the channel). Any exception, including the one
    /// raised when the body has no capabilities, becomes (false, false).
    /// </summary>
    private async Task<Tuple<bool, bool>> GetWiseBCRAppInstalledStatus(string ipAddr, int port, uint channel, string id, string pw)
    {
      try
      {
        var response = await CameraCommandExecutor.RequestOpenAppWiseBCRConfiguration(CameraCGIRequestHelper.GetHttpUrl(ipAddr, port), id, pw, contentsFormat: ContentsFormat.Json);
        if (response == null || !response.Success)
        {
          return Tuple.Create(false, false);
        }

        var result = CheckMetaImageTypeWhenWiseBCRAppInstalled(response.Contents, channel);

        return Tuple.Create(true, result);

      }
      catch (Exception e)
      {
        m_logger.WriteError($"Get Camera Attributes of {ipAddr} exception : {e}");
        return Tuple.Create(false, false);
      }
    }

    /// <summary>
    /// Returns Undefined when the channel is absent. It returns No when the channel is present but
    /// its ObjectDetection attribute is missing or not exactly "True", and Yes otherwise. Malformed
    /// XML makes LoadXml throw, which IsAICamera catches.
    /// </summary>
    private AiCameraType CheckIfAICamera(string xmlString)
    {
      AiCameraType isAiCamera = AiCameraType.Undefined;
      var doc = new XmlDocument();
      doc.LoadXml(xmlString);
      XmlNode documentNode = doc.DocumentElement;
      if (documentNode == null)
      {
        return isAiCamera;
      }

      var channelNodes = documentNode.SelectNodes("channel");
      foreach (XmlNode channelNode in channelNodes)
      {
        if (channelNode.Attributes != null)
        {
          // Channel numbers are compared as text, so m_channel 1 matches number="1" but not "01".
          string nodeNumber = channelNode.Attributes["number"].Value;

          if (nodeNumber == m_channel.ToString())
          {
            // Finding the channel turns Undefined into No, so a channel that lacks the attribute
            // still gives a definite answer.
            isAiCamera = AiCameraType.No;

            var attributeNodes = channelNode.SelectNodes("attribute");
            foreach (XmlNode attributeNode in attributeNodes)
            {
              if (attributeNode.Attributes != null)
              {
                if (attributeNode.Attributes["name"].Value == "ObjectDetection")
                {
                  isAiCamera = attributeNode.Attributes["value"].Value == "True" ? AiCameraType.Yes : AiCameraType.No;
                  break;
                }
              }
            }
            // Only the first channel element with a matching number is examined.
            break;
          }
        }
      }

      return isAiCamera;
    }

    /// <summary>
    /// Order matters here. Index 0 is tried first by CheckOpenAppStatus, indexes 0 to 4 map to the
    /// OpenAppIdEnum values in its if chain, and its text fallback returns the first listed ID that
    /// is present.
    /// </summary>
    private static readonly string[] OpenPlatformAiSupportStrings = new string[]
    {
        "WiseAI",
        "WisenetRoadAI",
        "WiseBCR",
        "ParkWatch",
        "WiseSound"
    };

    /// <summary>
    /// Returns (Installed, app) for the first supported app whose status is not NONE, trying index
    /// 0 of OpenPlatformAiSupportStrings first; otherwise it returns (NotInstalled, None). A body
    /// that fails JSON parsing goes to the text parser in the catch block.
    /// </summary>
    private Tuple<OpenAppStatus, OpenAppIdEnum> CheckOpenAppStatus(string contents)
    {
      try
      {
        var appsList = JsonConvert.DeserializeObject<OpenSdkApps>(contents);

        if (appsList.Apps == null || appsList.Apps.Count < 1)
        {
          m_logger.WriteDebug($"Camera {m_ipAddr} doesn't have apps");
          return new Tuple<OpenAppStatus, OpenAppIdEnum>(OpenAppStatus.NotInstalled, OpenAppIdEnum.None);
        }

        // WiseAI 앱을 먼저 확인한다.
        foreach (var app in appsList.Apps.OrderBy(app => string.Compare(app.AppId, OpenPlatformAiSupportStrings[0], StringComparison.OrdinalIgnoreCase) == 0 ? 0 : 1).ToList())
        {
          m_logger.WriteDebug($"Processing {app.AppId}, status: {app.Status} in camera {m_ipAddr}");

          // Unsupported app IDs are skipped, so a camera that has only other apps ends as
          // NotInstalled.
          if (OpenPlatformAiSupportStrings.Any(appId => string.Compare(appId, app.AppId, StringComparison.OrdinalIgnoreCase) == 0))
          {
            OpenAppIdEnum id = OpenAppIdEnum.None;

            if (string.Compare(app.AppId, OpenPlatformAiSupportStrings[0], StringComparison.OrdinalIgnoreCase) == 0)
            {
              id = OpenAppIdEnum.WiseAI;
            }
            else if (string.Compare(app.AppId, OpenPlatformAiSupportStrings[1], StringComparison.OrdinalIgnoreCase) == 0)
            {
              id = OpenAppIdEnum.WisenetRoadAI;
            }
            else if (string.Compare(app.AppId, OpenPlatformAiSupportStrings[2], StringComparison.OrdinalIgnoreCase) == 0)
            {
              id = OpenAppIdEnum.WiseBCR;
            }
            else if (string.Compare(app.AppId, OpenPlatformAiSupportStrings[3], StringComparison.OrdinalIgnoreCase) == 0)
            {
              id = OpenAppIdEnum.ParkWatch;
            }
            else if (string.Compare(app.AppId, OpenPlatformAiSupportStrings[4], StringComparison.OrdinalIgnoreCase) == 0)
            {
              id = OpenAppIdEnum.WiseSound;
            }

            // A supported app listed with status NONE is passed over and the loop continues. For
            // example, WiseAI at NONE plus an active ParkWatch yields ParkWatch.
            if (app.Status != OpenAppStatusEnum.NONE)
            {
              return new Tuple<OpenAppStatus, OpenAppIdEnum>(OpenAppStatus.Installed, id);
            }
          }
        }

        return new Tuple<OpenAppStatus, OpenAppIdEnum>(OpenAppStatus.NotInstalled, OpenAppIdEnum.None);
      }
      catch (Exception e)
      {
        m_logger.WriteError($"Exception {e} while processing camera {m_ipAddr}");
        // Text fallback: a line such as "ParkWatch.Status=Installed" makes ParkWatch the result.
        // Enum.TryParse maps the listed string to the enum member of the same name.
        var textAppIds = ParseAllInstalledAppIdsFromCgiText(contents);
        foreach (var supported in OpenPlatformAiSupportStrings)
        {
          OpenAppIdEnum textId;
          if (textAppIds.Any(a => string.Equals(a, supported, StringComparison.OrdinalIgnoreCase)) && Enum.TryParse(supported, out textId))
          {
            return new Tuple<OpenAppStatus, OpenAppIdEnum>(OpenAppStatus.Installed, textId);
          }
        }
      }

      return new Tuple<OpenAppStatus, OpenAppIdEnum>(OpenAppStatus.NotInstalled, OpenAppIdEnum.None);
    }
    // App.cgi 응답 파싱. JSON 역직렬화가 실패하면 "<appId>.Status=<상태>" 텍스트 포맷으로 파싱한다.
    private static List<string> ParseAllInstalledAppIds(string contents)
    {
      // Returns the IDs whose status is not NONE. When the JSON has no apps array, or cannot be
      // parsed, the text parser runs on the same body.
      try
      {
        var appsList = JsonConvert.DeserializeObject<OpenSdkApps>(contents);
        if (appsList?.Apps != null)
        {
          return appsList.Apps
            .Where(a => a.Status != OpenAppStatusEnum.NONE && !string.IsNullOrEmpty(a.AppId))
            .Select(a => a.AppId)
            .ToList();
        }
      }
      catch
      {
        // JSON 포맷이 아닌 응답(text) → 아래 텍스트 파서로 진행
      }
      return ParseAllInstalledAppIdsFromCgiText(contents);
    }

    // text 포맷 파서: "<appId>.Status=<상태>" 행에서 앱 ID와 상태를 읽어, 상태가 UnInstalling이 아닌
    // 행의 ID를 반환한다.
    private static List<string> ParseAllInstalledAppIdsFromCgiText(string contents)
    {
      var appIds = new List<string>();
      if (string.IsNullOrEmpty(contents))
      {
        return appIds;
      }

      // Splitting on both CR and LF with empty entries removed handles CRLF and LF line endings
      // alike.
      foreach (var line in contents.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
      {
        var sep = line.IndexOf(".Status=", StringComparison.OrdinalIgnoreCase);
        // sep is -1 when the marker is missing and 0 when the line starts with it. Both cases are
        // skipped because no ID precedes the marker.
        if (sep <= 0)
        {
          continue;
        }
        // "WiseAI.Status=Installed" gives appId "WiseAI" and statusText "Installed". The marker is
        // matched case-insensitively, and the slice works either way because the marker's length
        // is fixed.
        var appId = line.Substring(0, sep).Trim();
        var statusText = line.Substring(sep + ".Status=".Length).Trim();
        if (string.IsNullOrEmpty(appId) || string.Equals(statusText, "UnInstalling", StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }
        appIds.Add(appId);
      }
      return appIds;
    }

    /// <summary>
    /// Returns (request succeeded, meta image type, REID support), all read from one configuration
    /// response. On failure it returns false with the defaults None and Undefined.
    /// </summary>
    private async Task<Tuple<bool, MetaImageType, REIDSupport>> GetMetaTypeWhenWiseAIAppInstalled(string ipAddr, int port, uint channel, string id, string pw)
    {
      MetaImageType metaImageType = MetaImageType.None;
      REIDSupport reIDSupport = REIDSupport.Undefined;
      try
      {
        var response = await CameraCommandExecutor.RequestOpenAppWiseAIConfiguration(CameraCGIRequestHelper.GetHttpUrl(ipAddr, port), id, pw, contentsFormat: ContentsFormat.Json);
        if (response == null || !response.Success)
        {
          return Tuple.Create(false, metaImageType, reIDSupport);
        }

        metaImageType = CheckMetaImageTypeWhenWiseAIAppInstalled(response.Contents, channel);
        reIDSupport = OpenSdkCgiParser.CheckREIDSupportWhenWiseAIAppInstalled(response, channel);

        return Tuple.Create(true, metaImageType, reIDSupport);

      }
      catch (Exception e)
      {
        m_logger.WriteError($"Get Camera Attributes of {ipAddr} exception : {e}");
        return Tuple.Create(false, metaImageType, reIDSupport);
      }
    }

    /// <summary>
    /// The body is classified by plain substring search rather than parsed.
    /// </summary>
    private async Task<Tuple<bool, MetaImageType>> GetMetaImageTypeWhenNoAppInstalled(string ipAddr, int port, string id, string pw)
    {
      MetaImageType metaImageType = MetaImageType.None;
      try
      {
        var response = await CameraCommandExecutor.RequestMediaImageType(CameraCGIRequestHelper.GetHttpUrl(ipAddr, port), id, pw);
        if (response == null || !response.Success)
        {
          return Tuple.Create(false, metaImageType);
        }

        metaImageType = CheckMetaImageTypeWhenNoAppInstalled(response.Contents);

        return Tuple.Create(true, metaImageType);

      }
      catch (Exception e)
      {
        m_logger.WriteError($"Get Camera Attributes of {ipAddr} exception : {e}");
        return Tuple.Create(false, metaImageType);
      }
    }

    private MetaImageType CheckMetaImageTypeWhenNoAppInstalled(string xmlString)
    {
      // Order matters: a body that contains both "Scene" and "Object" yields DetectionShot. All
      // three checks are case-sensitive, and the error text is treated the same as "Object".
      if (xmlString.Contains("Scene"))
      {
        return MetaImageType.DetectionShot;
      }
      else if (xmlString.Contains("Object") || xmlString.Contains("Error Code: 700"))
      {
        return MetaImageType.BestShot;
      }

      return MetaImageType.None;
    }

    /// <summary>
    /// Returns the barcode flag of the first entry whose channel equals the requested channel and
    /// that has a barcode value. Entries without a channel or barcode are skipped, and false is
    /// returned when none qualifies.
    /// </summary>
    private bool CheckMetaImageTypeWhenWiseBCRAppInstalled(string jsonString, uint channel)
    {
      dynamic obj = JsonConvert.DeserializeObject(jsonString);

      if (obj == null || obj.capabilities == null)
      {
        // GetWiseBCRAppInstalledStatus catches this and returns (false, false), which callers can
        // tell apart from a successful false.
        throw new InvalidOperationException("CheckMetaImageTypeWhenWiseBCRAppInstalled : Failed to DeserializeObject");
      }

      foreach (var item in obj.capabilities)
      {
        var channelItem = item.channel;
        if (channelItem == null) continue;

        if (channelItem != channel) continue;

        if (item.barcode != null)
        {
          return (bool)item.barcode;
        }
      }
      return false;
    }
  }
}
