/*
 * Outcome codes for creating a directory. Success is zero, so an unset value reads as success.
 */
namespace AICameraCommon.Models
{
    public enum CreateDirectoryStatus
    {
        Success,
        DirectoryAlreadyExist,
        UnauthorizedAccessException,
        ArgumentNullException,
        ArgumentException,
        PathTooLongException,
        DirectoryNotFoundException,
        Exception
    }

}
