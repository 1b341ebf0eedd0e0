// Stand-in for the Genetec Security Center SDK (Genetec.Sdk): the enumerations the plug-ins use,
// with exactly the values they name (ErrorType keeps every spelling the code uses).
namespace Genetec.Sdk
{
    public enum EntityType
    {
        Camera,
        CustomEntity,
        CustomEvent,
        Role
    }

    public enum EventType
    {
        CustomEvent
    }

    public enum ReportType
    {
        Custom,
        EntityConfiguration,
        ConfigurationEntityV2
    }

    public enum RoleType
    {
        Plugin,
        SecurityCenterFederation,
        SynergisCompatibility
    }

    /// <summary>Error of a result batch a plug-in sends back (QueryResultError.ErrorType).</summary>
    public enum ErrorType
    {
        None,
        NoError,
        Success,
        SUCCESS,
        Failed,
        Error,
        Unknown,
        UnknownError,
        Timeout,
        TooManyResults,
        TOO_MANY_RESULTS,
        MaximumQueryResultReached,
        OTHER
    }

    /// <summary>Error of a whole query (SendQueryCompleted, QueryCompletedEventArgs.Error).</summary>
    public enum ReportError
    {
        NoError,
        SDKError,
        TooManyResults,
        MaxResultsExceeded,
        DataSetToBeTooBig
    }

    /// <summary>Kind of a result batch; the plug-ins cast their own query kinds to it.</summary>
    public enum ReportQueryType
    {
    }
}
