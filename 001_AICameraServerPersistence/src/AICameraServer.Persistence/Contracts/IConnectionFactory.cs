/*
 * Supplies new SQL Server connections and accepts updated database configuration details.
 */
using System.Data.SqlClient;
using Genetec.Sdk.Plugin;

namespace AICameraServer.Persistence.Contracts
{
    public interface IConnectionFactory
    {
        SqlConnection GetNewConnection();

        bool UpdateInformation(DatabaseConfiguration information);
    }
}
