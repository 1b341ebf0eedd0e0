/*
 * Treats a child report reply as failed when it is missing, timed out, or carries any error other
 * than DataSetToBeTooBig.
 */
using Genetec.Sdk;

namespace AICameraServer.Reports
{
    public static class ReportFederationChildResponsePolicy
    {
        public static bool IsFailure(bool hasResponse, bool timedOut, ReportError error)
        {
            return !hasResponse
                || timedOut
                || (error != ReportError.NoError && error != ReportError.DataSetToBeTooBig);
        }
    }
}
