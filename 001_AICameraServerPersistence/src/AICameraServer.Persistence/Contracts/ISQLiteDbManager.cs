/*
 * Contract for a SQLite connection holder: open a database by name and close it, run commands with
 * optional transactions tracked by IsTransaction, and hand out typed table handlers through
 * GetTable.
 */
using AICameraServer.Persistence.Handlers;
using AICameraServer.Persistence.Models;
using System.Data.SQLite;

namespace AICameraServer.Persistence.Contracts
{
    public interface ISQLiteDbManager
    {
        bool IsConnected { get; }
        bool IsTransaction { get; }

        int Open(string dbName);
        int Close();
        int BeginTransaction();
        int CommitTransaction();
        int ExecuteNonQuery(SQLiteCommand cmd);
        int ExecuteNonQuery(string cmd);
        SQLiteDbHandler<TDbModel> GetTable<TDbModel>(string tableName) where TDbModel : EventImgModel;
    }
}
