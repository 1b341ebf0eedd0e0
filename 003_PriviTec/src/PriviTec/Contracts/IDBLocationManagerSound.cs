/*
 * Contract that builds a path string from a camera id, a time and a keyword, and lets a base path
 * be set.
 */
using System;

namespace PriviTec.Contracts
{
    public interface IDBLocationManagerSound
    {
        string GetDBPathName(Guid cameraId, DateTime dt, string keyWord);
        void SetBasePath(string basePath);
    }
}
