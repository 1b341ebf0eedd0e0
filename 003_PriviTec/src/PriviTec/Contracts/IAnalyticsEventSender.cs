/*
 * Contract with one method that takes AICameraMetadata and returns nothing.
 */
using PriviTec.Models;

namespace PriviTec.Contracts
{
    public interface IAnalyticsEventSender
    {
        void TriggerAnalyticsEvent(AICameraMetadata metadata);
    }
}
