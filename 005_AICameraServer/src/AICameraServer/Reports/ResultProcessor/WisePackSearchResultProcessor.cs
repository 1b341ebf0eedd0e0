/*
 * Filters WisePack and SoundClassification rows by the report filter and appends a display text
 * for each kept row. A sound event passes when the filter's sound-type list is null or empty, or
 * when any of its tag's sound types is in that list, ignoring case. A WisePack event is tested by
 * object type only when the shopping-cart or forklift box is checked; otherwise it always passes.
 */
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using System;
using System.Linq;
using System.Text;

namespace AICameraServer.Reports.ResultProcessor
{
    public class WisePackSearchResultProcessor : ISearchResultProcessor
    {
        public bool CanHandle(AICameraReportFilter aicameraReportFilter)
        {
            return aicameraReportFilter.IsCheckedWisePack;
        }

        public bool IsSupported(string eventType) =>
            "WisePack".Equals(eventType, StringComparison.OrdinalIgnoreCase) || "SoundClassification".Equals(eventType, StringComparison.OrdinalIgnoreCase);

        public bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag)
        {
            var customTag = aICameraEvent.CustomTag ?? "";
            if ("SoundClassification".Equals(aICameraEvent.EventType, StringComparison.InvariantCultureIgnoreCase))
            {
                // "length;sound type;..." (the event metadata's sound classification values)
                var soundTypes = customTag.Split(';').Skip(1).Where(x => x.Length > 0).ToList();
                if (aicameraReportFilter.lstSoundType?.Count > 0 && !soundTypes.Any(x => aicameraReportFilter.lstSoundType.Contains(x, StringComparer.OrdinalIgnoreCase)))
                {
                    return false;
                }
                strCustomTag.Append(string.Join(", ", soundTypes));
                return true;
            }

            // "ShoppingCart;" or "Forklift;"
            var objectType = customTag.TrimEnd(';');
            if (aicameraReportFilter.IsCheckedWisePackShoppingCart || aicameraReportFilter.IsCheckedWisePackForklift)
            {
                // With only ShoppingCart checked, a "Forklift;" tag fails; with both checked,
                // either type passes and any other fails.
                bool bIsExist = (aicameraReportFilter.IsCheckedWisePackShoppingCart && "ShoppingCart".Equals(objectType, StringComparison.OrdinalIgnoreCase))
                    || (aicameraReportFilter.IsCheckedWisePackForklift && "Forklift".Equals(objectType, StringComparison.OrdinalIgnoreCase));
                if (!bIsExist)
                {
                    return false;
                }
            }
            strCustomTag.Append(objectType);
            return true;
        }
    }
}
