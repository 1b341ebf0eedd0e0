/*
 * Declares two ways to get a database path name from a base path: from an AI camera event, or from
 * a camera id and time.
 */
namespace ObmeLia.Persistence.Contracts
{
    using System;

    using ObmeLia.Persistence.Models;

    public interface IDBLocationManager
    {
        string GetDBPathName(string basePath, AICameraEvent aiCameraEvent);

        string GetDBPathName(string basePath, Guid cameraId, DateTime dt);
    }
}
