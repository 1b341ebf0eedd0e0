/*
 * Wraps one SQLiteConnection with open and close, transaction control, command execution and typed
 * table access; seven of its calls return an int code.
 */
using ObmeLia.Persistence.Handlers;
using ObmeLia.Persistence.Models;
using System.Collections.Generic;
using System.Data.SQLite;

namespace ObmeLia.Persistence.Contracts
{
    public interface ISQLiteDbManager
    {
        SQLiteConnection DB { get; }

        bool IsConnected { get; }

        bool IsTransaction { get; }

        /// <summary>
        /// isNewDB is an out flag the call fills; setjournal_mode defaults to true.
        /// </summary>
        int Open(string dbName, bool canLoadExtension, out bool isNewDB, bool setjournal_mode = true);

        int Close();

        int BeginTransaction();

        int CommitTransaction();

        int RollbackTransaction();

        int ExecuteNonQuery(SQLiteCommand cmd);

        int ExecuteNonQuery(string cmd);

        object ExecuteScalar(SQLiteCommand cmd);

        List<string> GetExistingTableNames();

        /// <summary>
        /// TDbModel must derive from DbModel; needCheckSubqueryCandidate defaults to false.
        /// </summary>
        SQLiteDbHandler<TDbModel> GetTable<TDbModel>(string tableName, bool needCheckSubqueryCandidate = false) where TDbModel : DbModel;
    }
}
