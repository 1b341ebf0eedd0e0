using System;
using System.Collections.Generic;
using ObmeLia.Persistence.Models;

namespace ObmeLia.Persistence.Contracts
{
    public abstract class DBLocationManagerBase
    {
        public const string EventDatabaseFileName = "eventDB.db";
        public const string VectorDatabaseFileName = "vectorDB.db";

        /// <summary>
        /// 데이터베이스 파일 경로 생성
        /// </summary>
        /// <param name="basePath">서버 루트 경로</param>
        /// <param name="aiCameraEvent">AICameraEvent 인스턴스</param>
        /// <returns>데이터베이스 파일 경로</returns>
        public abstract string GetDBPathName(string basePath, AICameraEvent aiCameraEvent);

        /// <summary>
        /// 데이터베이스 파일 경로 생성
        /// </summary>
        /// <param name="basePath">서버 루트 경로</param>
        /// <param name="cameraId">Unique camera ID</param>
        /// <param name="dt">DateTime</param>
        /// <returns>데이터베이스 파일 경로</returns>
        public abstract string GetDBPathName(string basePath, Guid cameraId, DateTime dt);

        /// <summary>
        /// 데이터베이스 파일 경로 확인
        /// </summary>
        /// <param name="basePath">서버 루트 경로</param>
        /// <param name="filePath">데이터베이스 파일 경로</param>
        /// <returns>파일 경로 확인 여부</returns>
        public abstract bool ValidateDBFilePath(string basePath, string filePath);

        /// <summary>
        /// 데이터베이스 파일 경로에서 날짜 추출
        /// </summary>
        /// <param name="dbFilePath">데이터베이스 파일 경로</param>
        /// <returns>DateTime</returns>
        public abstract DateTime ExtractDateFromDbFilePath(string dbFilePath);

        /// <summary>
        /// 데이터베이스 파일들과 날짜를 추출
        /// </summary>
        /// <returns>List of (filePath, createdDateTime)</returns>
        public abstract IEnumerable<(string, DateTime)> GetDBFilesAndDateFromDBFilePath(string parentDir);

        /// <summary>
        /// Try Create Date instance
        /// </summary>
        public DateTime? TryCreateDate(int y, int m, int d)
        {
            try
            {
                return new DateTime(y, m, d);
            }
            catch
            {
                return null;
            }
        }
    }
}
