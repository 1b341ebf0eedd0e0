/*
 * Provides a generic base for persistence handlers over one model type. Each operation asks the
 * injected connection factory for a fresh SqlConnection. It then runs one DapperExtensions call,
 * or a hand-built SQL string through Dapper, and disposes the connection before returning. The
 * raw-SQL methods take the table name as an argument and assume the event table layout that
 * CheckAndCreateTable creates, with Id, CameraName, EventTime, CustomTag, Snapshot and Hitmap
 * columns. Date bounds are written into the SQL as yyyy-MM-dd HH:mm:ss text, so fractional seconds
 * are dropped.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using AICameraServer.Persistence.Contracts;
using AICameraServer.Persistence.Models;
using Dapper;
using DapperExtensions;

namespace AICameraServer.Persistence.Handlers
{
    public abstract class DbHandler<TDbModel> where TDbModel : DbModel
    {
        /// <summary>
        /// Source of connections; the handler holds no open connection between calls.
        /// </summary>
        private readonly IConnectionFactory m_factory;

        protected DbHandler(IConnectionFactory factory)
        {
            m_factory = factory;
        }

        public virtual int Insert(TDbModel model)
        {
            using (var conn = m_factory.GetNewConnection())
            {
                return conn.Insert(model);
            }
        }

        public virtual bool Update(TDbModel model)
        {
            using (var conn = m_factory.GetNewConnection())
            {
                return conn.Update(model);
            }
        }

        public virtual List<TDbModel> GetList()
        {
            using (var conn = m_factory.GetNewConnection())
            {
                return conn.GetList<TDbModel>().ToList();
            }
        }

        public virtual TDbModel Get(int id)
        {
            using (var conn = m_factory.GetNewConnection())
            {
                return conn.Get<TDbModel>(id);
            }
        }

        public virtual bool Delete(TDbModel model)
        {
            using (var conn = m_factory.GetNewConnection())
            {
                return conn.Delete(model);
            }
        }

        public virtual IList<TDbModel> GetListWithPredicate(PredicateGroup predicateGroup)
        {
            using (var conn = m_factory.GetNewConnection())
            {
                return conn.GetList<TDbModel>(predicateGroup).ToList();
            }
        }

        public virtual IList<TDbModel> GetListWithPredicate(IFieldPredicate predicate)
        {
            using (var conn = m_factory.GetNewConnection())
            {
                return conn.GetList<TDbModel>(predicate).ToList();
            }
        }

        public virtual IList<dynamic> CheckAndCreateTable(string tableName)
        {
            using (var conn = m_factory.GetNewConnection())
            {
                // Creates the table only when INFORMATION_SCHEMA lists no table of that name, so
                // repeated calls leave an existing table and its rows unchanged. Id is an IDENTITY
                // primary key, which the select and delete queries below order and filter by.
                string craeteTable = @"IF NOT EXISTS ( SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '"
                                         + tableName + "' ) CREATE TABLE [dbo]." + tableName +
                                     " ( [Id][int] IDENTITY NOT NULL PRIMARY KEY, [CameraName] [uniqueidentifier] NOT NULL, [EventTime] [datetime] NULL, [CustomTag] VARCHAR(MAX) NULL, [Snapshot] VARCHAR(MAX) NULL, [Hitmap] VARCHAR(MAX) NULL ) ON [PRIMARY]";
                return conn.Query(craeteTable).ToList();
            }
        }

        public virtual IList<TDbModel> SelectQuery(string tableName, Guid selectedCamera,
     DateTime startDateTime, DateTime endDateTime)
        {
            using (var conn = m_factory.GetNewConnection())
            {
                // Fetches at most 10001 rows for one camera within the inclusive time range,
                // highest Id first.
                string query = @"SELECT TOP(10001) [Id], [CameraName], [EventTime], [CustomTag], [Snapshot], [Hitmap] FROM " + tableName + " " +
                            String.Format("WHERE CameraName = '{0}' AND EventTime >= '{1}' AND EventTime <= '{2}' ORDER BY Id DESC",
                            selectedCamera, startDateTime.ToString("yyyy-MM-dd HH:mm:ss"), endDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                return conn.Query<TDbModel>(query).ToList();
            }
        }

        public virtual IList<TDbModel> SelectQuery(string tableName, IList<Guid> selectedCameras,
            DateTime startDateTime, DateTime endDateTime, int maxResultCount)
        {
            // Builds the quoted, comma-separated GUID list for the IN clause.
            string cameraGuids = "";
            foreach (Guid item in selectedCameras)
            {
                string guidString = String.Format("'{0}', ", item);
                cameraGuids += guidString;
            }

            // Drops the trailing ", " separator: for two cameras "'a', 'b', " becomes "'a', 'b'".
            if (cameraGuids.Length > 2)
            {
                cameraGuids = cameraGuids.Substring(0, cameraGuids.Length - 2);
            }

            using (var conn = m_factory.GetNewConnection())
            {
                // maxResultCount caps the rows through TOP, and rows come back highest Id first.
                string query =
                    String.Format("SELECT TOP({0}) [Id], [CameraName], [EventTime], [CustomTag], [Snapshot], [Hitmap] FROM {1} ", maxResultCount, tableName) +
                    "WHERE CameraName in (" + cameraGuids + ") AND EventTime >= '" + startDateTime.ToString("yyyy-MM-dd HH:mm:ss") +
                    "' AND EventTime <= '" + endDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "' ORDER BY Id DESC";
                return conn.Query<TDbModel>(query).ToList();
            }
        }

        public virtual void DeleteWithRetentionDatetime(DateTime retentionDateTime, string tableName)
        {
            try
            {
                using (var conn = m_factory.GetNewConnection())
                {
                    // Finds the largest Id among rows at or before the retention time; when no row
                    // matches, the method returns without deleting.
                    string findMaxIdQuery = $"SELECT TOP(1) Id FROM {tableName} WHERE EventTime <= '{retentionDateTime.ToString("yyyy-MM-dd HH:mm:ss")}' ORDER BY Id DESC";
                    var maxIdModel = conn.Query(findMaxIdQuery).FirstOrDefault();

                    if (null == maxIdModel)
                        return;

                    // Dapper's untyped rows implement IDictionary<string, object>, so the first
                    // column value is the Id.
                    long maxId = Convert.ToInt64(((IDictionary<string, object>)maxIdModel).Values.ToArray()[0]);

                    // Without ORDER BY this takes the Id of whichever matching row the server
                    // returns first; it only sizes the loop below.
                    string findMinIdQuery = $"SELECT TOP(1) Id FROM {tableName} WHERE EventTime <= '{retentionDateTime.ToString("yyyy-MM-dd HH:mm:ss")}'";
                    var minIdModel = conn.Query(findMinIdQuery).FirstOrDefault();

                    if (null == minIdModel)
                        return;

                    long minId = Convert.ToInt64(((IDictionary<string, object>)minIdModel).Values.ToArray()[0]);

                    // Runs ceil((maxId - minId + 1) / 10000) batched deletes. For maxId 25000 and
                    // minId 1, remainData goes 25000, 15000, 5000, giving three deletes. Deletion
                    // is by Id, so every row with Id up to maxId is targeted whatever its
                    // EventTime.
                    for (long remainData = maxId - minId + 1; remainData > 0; remainData -= 10000)
                    {
                        string deleteQuery = $"\tDELETE TOP(10000) FROM {tableName} WHERE Id <= {maxId}";
                        conn.Query(deleteQuery);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including in the lookup queries, is rethrown wrapped in an
                // exception whose message is the method name.
                throw new Exception("DeleteWithRetentionDatetime", ex);
            }
        }

        public virtual IList<string> GetObjectTypesWithManyCamerasQuery(string tableName, IList<Guid> selectedCameraList,
           DateTime startDateTime, DateTime endDateTime)
        {
            StringBuilder parameter = new StringBuilder();
            // Quotes each GUID and joins them with ', ' inside the IN list.
            parameter.Append("WHERE CameraName in ('" + String.Join("', '", selectedCameraList) + "') ");
            // The time filter is added only when both bounds are set; if either is
            // default(DateTime), tags from all times are returned.
            if (startDateTime != default(DateTime) && endDateTime != default(DateTime))
            {
                parameter.Append("AND EventTime >= '" + startDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "' ");
                parameter.Append("AND EventTime <= '" + endDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "' ");
            }

            var query = new StringBuilder();
            query.Append("SELECT [CustomTag] FROM " + tableName + " ");
            query.Append(parameter.ToString());
            // Grouping on the single selected column yields each distinct CustomTag once.
            query.Append("GROUP BY CustomTag");
            using (var conn = m_factory.GetNewConnection())
            {
                return conn.Query<string>(query.ToString()).ToList();
            }
        }
    }
}
