/*
 * Two database states, Ready (0) and Error (1), as returned by IDbManager.GetStatus.
 */
namespace AICameraServer.Persistence
{
    public enum DbStatus
    {
        Ready = 0,
        Error = 1
    }
}
