using System;
using Newtonsoft.Json;
using PriviTec.Models;

namespace PriviTec.Utils
{
  public partial class AICameraDeterminer
  {
    /// <summary>
    /// Reads the channel's entry of the WiseAI capability (opensdk/WiseAI/configuration/capability):
    /// an app that transfers object images sends best shots.
    /// </summary>
    private MetaImageType CheckMetaImageTypeWhenWiseAIAppInstalled(string jsonString, uint channel)
    {
      dynamic obj = JsonConvert.DeserializeObject(jsonString);

      if (obj == null || obj.capabilities == null)
      {
        throw new InvalidOperationException("CheckMetaImageTypeWhenWiseAIAppInstalled : Failed to DeserializeObject");
      }

      foreach (var item in obj.capabilities)
      {
        var channelItem = item.channel;
        if (channelItem == null) continue;

        if (channelItem != channel) continue;

        if (item.imagetransfer != null && (bool)item.imagetransfer)
        {
          return MetaImageType.BestShot;
        }
      }
      return MetaImageType.None;
    }
  }
}
