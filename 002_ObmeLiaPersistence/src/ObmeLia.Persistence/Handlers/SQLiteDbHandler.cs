/*
 * Maps one SQLite table onto the public properties of TDbModel, building INSERT, UPDATE, DELETE,
 * SELECT and COUNT text by reflection and running it through the ISQLiteDbManager given at
 * construction. Writes follow one pattern: build the command and bind parameters, open a
 * transaction only if the manager is not already in one, execute, then commit only what this call
 * opened. Property values of type float[] are packed into BLOBs on the way in and unpacked on the
 * way out. Reads match result columns to properties by name and normalise DateTime values to UTC.
 * The streaming reads yield one reused list per batch of up to 1000 rows, so callers must copy any
 * batch they keep.
 */
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ObmeLia.Persistence.Handlers
{
    /// <summary>
    /// Each instance is bound to one table name and one manager. Column names are assumed to equal
    /// TDbModel's public property names, and a property named Id is treated as assigned by the
    /// database and left out of inserts and full-model updates.
    /// </summary>
    public class SQLiteDbHandler<TDbModel>
    {
        /// <summary>
        /// A static field in a generic class exists once per closed type, so every handler for the
        /// same TDbModel shares this logger.
        /// </summary>
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        // SQLite default max variable number
        // https://www.sqlite.org/limits.html
        private const int DefaultSqliteMaxVariableNumber = 32766;

        /// <summary>
        /// Supplies the connection (DB), the transaction state and the execute calls. The
        /// constructor does not check it, and every method dereferences it.
        /// </summary>
        private ISQLiteDbManager _manager = null;
        public ISQLiteDbManager SQLiteDbManager { get { return _manager; } }

        /// <summary>
        /// Inserted between single quotes in every statement except SelectWithJoin with a from
        /// argument, where it is used unquoted when from is empty.
        /// </summary>
        private string _tableName = "";

        /// <summary>
        /// Stores both arguments unchecked; nothing touches the database until a method is called.
        /// </summary>
        public SQLiteDbHandler(ISQLiteDbManager manager, string tableName)
        {
            this._manager = manager;
            this._tableName = tableName;
        }

        /// <summary>
        /// Returns true when a transaction is usable: either one is already open, or
        /// BeginTransaction reported 0. The out flag tells the caller whether it owns the
        /// transaction. When the flag is true, an outer caller opened it, so this handler must
        /// neither commit nor roll it back.
        /// </summary>
        private bool TryBeginImplicitTransaction(out bool wasAlreadyInTransaction)
        {
            wasAlreadyInTransaction = _manager.IsTransaction;
            return wasAlreadyInTransaction || _manager.BeginTransaction() == 0;
        }

        /// <summary>
        /// Commits only a transaction this handler opened, so a caller's outer transaction stays
        /// open for its owner. The commit result is not checked here.
        /// </summary>
        private void CommitImplicitTransaction(bool wasAlreadyInTransaction)
        {
            if (!wasAlreadyInTransaction)
                _manager.CommitTransaction();
        }

        public int Insert(TDbModel model)
        {
            List<PropertyInfo> properties = ReflectionHelper.GetPublicProperties<TDbModel>().ToList();
            // If no property is named Id, FirstOrDefault yields null and removing null from the
            // list changes nothing.
            properties.Remove(properties.FirstOrDefault(x => x.Name == "Id"));

            // A model whose only public property is Id leaves nothing to insert.
            if (properties.Count < 1)
                return -1;

            SQLiteCommand command = new SQLiteCommand(_manager.DB);
            string sqlCommand = "";
            string columns = "";
            string values = "";

            // Builds the column list and placeholder list in the same order, adding a separator
            // after every item except the last.
            for (int i = 0; i < properties.Count; i++)
            {
                PropertyInfo property = properties[i];

                columns += property.Name;
                values += String.Format("@{0}", property.Name);

                if (i != properties.Count - 1)
                {
                    columns += ", ";
                    values += ", ";
                }
            }

            try
            {
                sqlCommand = String.Format("INSERT INTO '{0}' ({1}) VALUES ({2})", _tableName, columns, values);
                command.CommandText = sqlCommand;

                for (int i = 0; i < properties.Count; i++)
                {
                    PropertyInfo property = properties[i];
                    object value = property.GetValue(model, null);
                    // Packs the floats into raw bytes in the machine's memory layout, 4 bytes per
                    // float. A 3-element array becomes a 12-byte BLOB, which Select turns back
                    // into 3 floats by dividing the length by 4.
                    if (value is float[] floatArray)
                    {
                        byte[] bytes = new byte[floatArray.Length * sizeof(float)];
                        Buffer.BlockCopy(floatArray, 0, bytes, 0, bytes.Length);
                        // The type is set to Binary explicitly, so the packed bytes are bound as a
                        // BLOB.
                        var param = command.Parameters.Add(String.Format("@{0}", property.Name), DbType.Binary);
                        param.Value = bytes;
                    }
                    else
                    {
                        // All other values have their parameter type inferred from the runtime
                        // value by AddWithValue.
                        command.Parameters.AddWithValue(String.Format("@{0}", property.Name), value);
                    }
                }

                bool wasAlreadyInTransaction;
                // The transaction opens only after the whole command is built. An exception from
                // reflection or binding therefore never leaves a transaction opened by this call.
                if (!TryBeginImplicitTransaction(out wasAlreadyInTransaction))
                {
                    m_logger.WriteError(sqlCommand + "\n BeginTransaction failed, aborting insert.");
                    return -1;
                }

                // A negative result from the manager counts as failure. The rollback happens only
                // when this call opened the transaction, and an outer transaction is left to its
                // owner.
                if (_manager.ExecuteNonQuery(command) < 0)
                {
                    if (!wasAlreadyInTransaction)
                        _manager.RollbackTransaction();
                    return -1;
                }
                CommitImplicitTransaction(wasAlreadyInTransaction);

            }
            catch (Exception e)
            {
                // Logs the statement text together with the exception, then reports -1.
                m_logger.WriteError(sqlCommand + "\n Exception " + e.ToString());
                return -1;
            }
            finally
            {
                command?.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Same as Insert(model) except that the statement ends in RETURNING Id, so the new key
        /// comes from the same statement that inserts the row. The key is read with ExecuteScalar.
        /// </summary>
        public int Insert(TDbModel model, out int Id)
        {
            // The out value is set first so that every return path, including each -1 path, leaves
            // Id assigned; it stays 0 unless the insert yields a key.
            Id = 0;
            List<PropertyInfo> properties = ReflectionHelper.GetPublicProperties<TDbModel>().ToList();
            properties.Remove(properties.FirstOrDefault(x => x.Name == "Id"));

            if (properties.Count < 1)
                return -1;

            SQLiteCommand command = new SQLiteCommand(_manager.DB);
            string sqlCommand = "";
            string columns = "";
            string values = "";

            for (int i = 0; i < properties.Count; i++)
            {
                PropertyInfo property = properties[i];

                columns += property.Name;
                values += String.Format("@{0}", property.Name);

                if (i != properties.Count - 1)
                {
                    columns += ", ";
                    values += ", ";
                }
            }

            try
            {
                sqlCommand = String.Format("INSERT INTO '{0}' ({1}) VALUES ({2}) RETURNING Id;", _tableName, columns, values);
                command.CommandText = sqlCommand;

                for (int i = 0; i < properties.Count; i++)
                {
                    PropertyInfo property = properties[i];
                    object value = property.GetValue(model, null);
                    if (value is float[] floatArray)
                    {
                        byte[] bytes = new byte[floatArray.Length * sizeof(float)];
                        Buffer.BlockCopy(floatArray, 0, bytes, 0, bytes.Length);
                        var param = command.Parameters.Add(String.Format("@{0}", property.Name), DbType.Binary);
                        param.Value = bytes;
                    }
                    else
                    {
                        command.Parameters.AddWithValue(String.Format("@{0}", property.Name), value);
                    }
                }

                bool wasAlreadyInTransaction;
                if (!TryBeginImplicitTransaction(out wasAlreadyInTransaction))
                {
                    m_logger.WriteError(sqlCommand + "\n BeginTransaction failed, aborting insert.");
                    return -1;
                }

                object res = _manager.ExecuteScalar(command);
                // When the statement yields no value, the implicit transaction is still committed
                // before returning -1, and Id remains 0.
                if (res == null)
                {
                    CommitImplicitTransaction(wasAlreadyInTransaction);
                    return -1;
                }

                // Convert.ToInt32 throws OverflowException for a key outside the int range; the
                // catch below turns that into -1.
                Id = Convert.ToInt32(res);

                CommitImplicitTransaction(wasAlreadyInTransaction);

            }
            catch (Exception e)
            {
                m_logger.WriteError(sqlCommand + "\n Exception " + e.ToString());
                return -1;
            }
            finally
            {
                command?.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Inserts many rows in one transaction, using one multi-row INSERT per batch. A null or
        /// empty list returns 0 without touching the database. Like Insert(model), it returns 0 on
        /// success and -1 on failure.
        /// </summary>
        public int Insert(List<TDbModel> models)
        {
            if (models == null || models.Count == 0)
                return 0;

            List<PropertyInfo> properties = ReflectionHelper.GetPublicProperties<TDbModel>().ToList();
            properties.Remove(properties.FirstOrDefault(x => x.Name == "Id"));

            if (properties.Count < 1)
                return -1;

            // With 4 columns, 32766 / 4 = 8191 rows per batch, which uses 32764 parameters. 10000
            // models then go in two statements, of 8191 and 1809 rows. Math.Max keeps at least one
            // row per batch even when the column count exceeds the limit.
            int maxRecordsPerBatch = Math.Max(1, DefaultSqliteMaxVariableNumber / properties.Count);

            // inTransaction becomes true only after the begin succeeds. The catch block reads it
            // together with wasAlreadyInTransaction to decide whether it owns a transaction to
            // roll back.
            var inTransaction = false;
            var wasAlreadyInTransaction = false;

            string sqlCommand = "";

            try
            {
                // Unlike the single-row methods, the transaction opens before any batch is built,
                // so every batch commits or rolls back together when this call owns it.
                if (!TryBeginImplicitTransaction(out wasAlreadyInTransaction))
                {
                    m_logger.WriteError("BeginTransaction failed, aborting insert.");
                    return -1;
                }
                inTransaction = true;

                // The column list is the same for every batch, so it is joined once.
                var properityNames = string.Join(", ", properties.Select(property => property.Name));

                for (var startIndex = 0; startIndex < models.Count; startIndex += maxRecordsPerBatch)
                {
                    // endIndex is exclusive and clipped to the list size, so the last batch can be
                    // shorter.
                    var endIndex = Math.Min(startIndex + maxRecordsPerBatch, models.Count);

                    var sqlBuilder = new StringBuilder($"INSERT INTO '{_tableName}' ({properityNames}) VALUES ");

                    // Numbers the rows inside a batch from 1 and appends that number to each
                    // placeholder, as in @Name1 and @Score1, then @Name2 and @Score2. The count
                    // restarts for each batch because each batch has its own command.
                    var paramIndex = 0;

                    using (var command = new SQLiteCommand(_manager.DB))
                    {
                        for (var index = startIndex; index < endIndex; index++)
                        {
                            paramIndex++;
                            sqlBuilder.Append('(');
                            var model = models[index];

                            for (var propertyIndex = 0; propertyIndex < properties.Count; propertyIndex++)
                            {
                                var property = properties[propertyIndex];
                                var paramName = $"@{property.Name}{paramIndex}";

                                if (propertyIndex > 0)
                                    sqlBuilder.Append(", ");

                                sqlBuilder.Append(paramName);

                                var value = property.GetValue(model, null);
                                if (value is float[] floatArray)
                                {
                                    var bytes = new byte[floatArray.Length * sizeof(float)];
                                    Buffer.BlockCopy(floatArray, 0, bytes, 0, bytes.Length);
                                    command.Parameters.Add(paramName, DbType.Binary).Value = bytes;
                                }
                                else
                                {
                                    command.Parameters.AddWithValue(paramName, value);
                                }
                            }

                            // Every row tuple ends with a comma; the trailing one is trimmed
                            // below. Two rows give "VALUES (@Name1, @Score1),(@Name2, @Score2)".
                            sqlBuilder.Append("),");
                        }

                        sqlCommand = sqlBuilder.ToString().TrimEnd(',');
                        command.CommandText = sqlCommand;

                        // A failed batch rolls back every earlier batch when this call owns the
                        // transaction. Under an outer transaction, the earlier batches stay
                        // pending for the owner to decide.
                        if (_manager.ExecuteNonQuery(command) < 0)
                        {
                            if (!wasAlreadyInTransaction)
                                _manager.RollbackTransaction();

                            return -1;
                        }
                    }
                }

                // Unlike the single-row methods, this one checks the commit result and reports a
                // failed commit as -1.
                if (!wasAlreadyInTransaction && _manager.CommitTransaction() < 0)
                    return -1;
            }
            catch (Exception e)
            {
                // Rolls back only a transaction this call opened and that the manager still
                // reports as open.
                if (inTransaction && !wasAlreadyInTransaction && _manager.IsTransaction)
                    _manager.RollbackTransaction();

                // sqlCommand holds the text of the last batch built, or is empty if the failure
                // came before any batch was built.
                m_logger.WriteError(sqlCommand + "\n Exception " + e.ToString());
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Sets every non-Id column from the model for the rows matched by where, and returns the
        /// manager's execute result or -1. The where text is inserted verbatim after WHERE and is
        /// not checked, so callers must pass a condition.
        /// </summary>
        public int Update(TDbModel model, string where)
        {
            List<PropertyInfo> properties = ReflectionHelper.GetPublicProperties<TDbModel>().ToList();
            properties.Remove(properties.FirstOrDefault(x => x.Name == "Id"));

            if (properties.Count < 1)
                return -1;

            SQLiteCommand command = new SQLiteCommand(_manager.DB);
            string sqlCommand = "";
            string values = "";

            for (int i = 0; i < properties.Count; i++)
            {
                PropertyInfo property = properties[i];

                // Each pair reuses the property name as the placeholder, as in "Name=@Name,
                // Score=@Score".
                values += String.Format("{0}=@{1}", property.Name, property.Name);

                if (i != properties.Count - 1)
                {
                    values += ", ";
                }
            }

            int res = 0;

            try
            {
                sqlCommand = String.Format("UPDATE '{0}' SET {1} WHERE {2}", _tableName, values, where);
                command.CommandText = sqlCommand;

                for (int i = 0; i < properties.Count; i++)
                {
                    PropertyInfo property = properties[i];
                    object value = property.GetValue(model, null);
                    if (value is float[] floatArray)
                    {
                        byte[] bytes = new byte[floatArray.Length * sizeof(float)];
                        Buffer.BlockCopy(floatArray, 0, bytes, 0, bytes.Length);
                        var param = command.Parameters.Add(String.Format("@{0}", property.Name), DbType.Binary);
                        param.Value = bytes;
                    }
                    else
                    {
                        command.Parameters.AddWithValue(String.Format("@{0}", property.Name), value);
                    }
                }

                bool wasAlreadyInTransaction;
                if (!TryBeginImplicitTransaction(out wasAlreadyInTransaction))
                {
                    m_logger.WriteError(sqlCommand + "\n BeginTransaction failed, aborting update.");
                    return -1;
                }

                // The execute result is returned unchanged and the implicit transaction is
                // committed whatever that result is.
                res = _manager.ExecuteNonQuery(command);

                CommitImplicitTransaction(wasAlreadyInTransaction);

            }
            catch (Exception e)
            {
                m_logger.WriteError(sqlCommand + "\n Exception " + e.ToString());
                return -1;
            }
            finally
            {
                command?.Dispose();
            }

            return res;
        }

        public int Update(List<string> propertiesToUpdate, string where, List<(string name, DbType type, object value)> parameters = null)
        {
            var properties = ReflectionHelper.GetPublicProperties<TDbModel>().ToList();

            // propertiesToUpdate is used outside the try block, so a null list throws to the
            // caller. Names that match no property are dropped, and the SET order follows the
            // reflected property order, not the list order.
            properties.RemoveAll(x => !propertiesToUpdate.Contains(x.Name));

            // If none of the requested names match a property, nothing is updated and the method
            // returns -1.
            if (properties.Count < 1)
                return -1;

            var command = new SQLiteCommand(_manager.DB);
            var sqlCommand = "";
            var values = "";

            for (var i = 0; i < properties.Count; i++)
            {
                var property = properties[i];
                values += String.Format("{0}=@{1}", property.Name, property.Name);

                if (i != properties.Count - 1)
                {
                    values += ", ";
                }
            }

            int res = 0;

            try
            {
                sqlCommand = String.Format("UPDATE '{0}' SET {1} WHERE {2}", _tableName, values, where);
                command.CommandText = sqlCommand;

                // The trace line is built only when trace is enabled, which saves the string work
                // otherwise.
                if (m_logger.IsTraceEnabled)
                    m_logger.WriteTrace("db: " + _manager.DB?.FileName + ", Update query: " + sqlCommand);

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // The names must match the placeholders, for example ("@Score",
                        // DbType.Double, 1.5) for "Score=@Score".
                        command.Parameters.Add(parameter.name, parameter.type).Value = parameter.value;
                    }
                }

                bool wasAlreadyInTransaction;
                if (!TryBeginImplicitTransaction(out wasAlreadyInTransaction))
                {
                    m_logger.WriteError(sqlCommand + "\n BeginTransaction failed, aborting update.");
                    return -1;
                }

                // Times only the execution. Statements taking 500 ms or more are logged at debug
                // level.
                var stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Restart();
                res = _manager.ExecuteNonQuery(command);
                stopwatch.Stop();
                if (m_logger.IsDebugEnabled && stopwatch.ElapsedMilliseconds >= 500)
                    m_logger.WriteDebug($"Update query elapsed: {stopwatch.ElapsedMilliseconds}ms");

                CommitImplicitTransaction(wasAlreadyInTransaction);
            }
            catch (Exception e)
            {
                m_logger.WriteError(sqlCommand + "\n Exception " + e.ToString());
                return -1;
            }
            finally
            {
                command?.Dispose();
            }

            return res;
        }

        /// <summary>
        /// Refuses an empty condition, so this method cannot remove every row; DeleteAll does that
        /// explicitly. There is no exception handling here, so anything thrown from the manager
        /// reaches the caller.
        /// </summary>
        public int Delete(string where)
        {
            if (String.IsNullOrEmpty(where))
                return -1;

            string sqlCommand = String.Format("DELETE FROM '{0}'", _tableName);
            sqlCommand += String.Format(" WHERE {0}", where);

            bool wasAlreadyInTransaction;
            if (!TryBeginImplicitTransaction(out wasAlreadyInTransaction))
            {
                m_logger.WriteError(sqlCommand + "\n BeginTransaction failed, aborting delete.");
                return -1;
            }

            // The manager's string overload runs the text with no parameters, so where must be
            // complete literal SQL.
            int ret = _manager.ExecuteNonQuery(sqlCommand);
            CommitImplicitTransaction(wasAlreadyInTransaction);

            return ret;
        }

        /// <summary>
        /// The parameterised form of Delete: placeholders in where are bound from parameters.
        /// Unlike the other methods, the query is logged at debug level on every call, without an
        /// enabled check.
        /// </summary>
        public int Delete(string where, List<(string name, DbType type, object value)> parameters)
        {
            if (String.IsNullOrEmpty(where))
                return -1;

            SQLiteCommand command = new SQLiteCommand(_manager.DB);
            string sqlCommand = String.Format("DELETE FROM '{0}'", _tableName);
            sqlCommand += String.Format(" WHERE {0}", where);
            int res = 0;

            try
            {
                command.CommandText = sqlCommand;
                m_logger.WriteDebug("Delete query: " + sqlCommand);

                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(parameter.name, parameter.type).Value = parameter.value;
                    }
                }

                bool wasAlreadyInTransaction;
                if (!TryBeginImplicitTransaction(out wasAlreadyInTransaction))
                {
                    m_logger.WriteError(sqlCommand + "\n BeginTransaction failed, aborting delete.");
                    return -1;
                }

                // The manager's result is returned unchanged, and the implicit transaction is
                // committed regardless of it.
                res = _manager.ExecuteNonQuery(command);
                CommitImplicitTransaction(wasAlreadyInTransaction);

            }
            catch (Exception e)
            {
                m_logger.WriteError(sqlCommand + "\n Exception " + e.ToString());
                return -1;
            }
            finally
            {
                command?.Dispose();
            }

            return res;
        }

        /// <summary>
        /// Removes every row but keeps the table. It uses the same implicit-transaction pattern as
        /// Delete and returns the manager's result, or -1 if no transaction could begin.
        /// </summary>
        public int DeleteAll()
        {
            string sqlCommand = String.Format("DELETE FROM '{0}'", _tableName);

            bool wasAlreadyInTransaction;
            if (!TryBeginImplicitTransaction(out wasAlreadyInTransaction))
            {
                m_logger.WriteError(sqlCommand + "\n BeginTransaction failed, aborting delete.");
                return -1;
            }

            int ret = _manager.ExecuteNonQuery(sqlCommand);
            CommitImplicitTransaction(wasAlreadyInTransaction);

            return ret;
        }

        /// <summary>
        /// Truncates a vector table by dropping it and recreating it with the original schema.
        /// Other tables are rejected.
        /// </summary>
        /// <returns>
        /// TruncateResult enum indicating the result of the operation.
        /// </returns>
        public TruncateResult Truncate()
        {
            // The outer try turns any exception thrown outside the inner DROP try, such as one
            // from the attribute check or the recreation step, into Failed.
            try
            {
                // Ensure this is a vector table
                if (!IsVectorTable())
                {
                    m_logger.WriteError($"Truncate method can only be used on vector tables. Current table: '{_tableName + ", " + _manager.DB.FileName}', Model type: '{typeof(TDbModel).Name}'");
                    return TruncateResult.Failed;
                }

                m_logger.WriteDebug($"Starting Truncate operation for vector table '{_tableName + ", " + _manager.DB.FileName}' with model type '{typeof(TDbModel).Name}'");

                // Vector tables are virtual tables backed by shadow tables, so the whole
                // virtual table is dropped and recreated with the original schema.
                string sqlCommand = String.Format("DROP TABLE '{0}'", _tableName);

                m_logger.WriteDebug($"Executing DROP TABLE command: {sqlCommand}");

                int ret;
                // Any exception from the DROP is read as "table does not exist", logged at debug
                // level, and reported as Failed with nothing changed.
                try
                {
                    ret = _manager.ExecuteNonQuery(sqlCommand);
                }
                catch (Exception ex2)
                {
                    m_logger.WriteDebug($"Vector table '{_tableName + ", " + _manager.DB.FileName}' does not exist - nothing to truncate: {ex2.Message}");
                    return TruncateResult.Failed;
                }

                // A negative result means the drop did not happen, so the table and its data are
                // still intact.
                if (ret < 0)
                {
                    m_logger.WriteError($"Failed to drop vector table '{_tableName + ", " + _manager.DB.FileName}' during truncate operation");
                    return TruncateResult.Failed;
                }

                m_logger.WriteDebug($"Successfully dropped vector table '{_tableName + ", " + _manager.DB.FileName}' - data permanently deleted");

                // If manager is SQLiteDbManager, we can recreate the vector table exactly as it was created
                if (_manager is SQLiteDbManager sqliteManager)
                {
                    m_logger.WriteDebug($"Attempting to recreate vector table '{_tableName + ", " + _manager.DB.FileName}'");

                    // Rebuilds the table under the same name from TDbModel through the manager.
                    // This is only possible on the concrete SQLiteDbManager, because the interface
                    // is not used for it.
                    int recreateResult = sqliteManager.CreateVectorTable<TDbModel>(_tableName);
                    if (recreateResult < 0)
                    {
                        m_logger.WriteError($"Failed to recreate vector table '{_tableName + ", " + _manager.DB.FileName}' during truncate operation");
                        // DropSucceeded means the data is gone and the table no longer exists.
                        // Callers must recreate it before the next insert or select.
                        return TruncateResult.DropSucceeded; // Table dropped but recreation failed
                    }
                    else
                    {
                        m_logger.WriteDebug($"Successfully recreated vector table '{_tableName + ", " + _manager.DB.FileName}' with original schema");
                    }
                }
                else
                {
                    m_logger.WriteError($"Manager is not SQLiteDbManager type, cannot recreate vector table '{_tableName + ", " + _manager.DB.FileName}'");
                    return TruncateResult.DropSucceeded; // Table dropped but can't recreate
                }

                m_logger.WriteDebug($"Successfully completed Truncate operation for vector table '{_tableName + ", " + _manager.DB.FileName}'");
                return TruncateResult.FullSuccess;
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception during vector table truncate operation for '{_tableName + ", " + _manager.DB.FileName}': {ex}");
                return TruncateResult.Failed;
            }
        }

        /// <summary>
        /// Checks if the current model type represents a vector table by looking for
        /// float[] properties with the VectorLength attribute.
        /// </summary>
        /// <returns>True if the model represents a vector table, false otherwise</returns>
        private bool IsVectorTable()
        {
            // Check if any property has VectorLength attribute (indicating vector table)
            var properties = typeof(TDbModel).GetProperties();
            // Reads public instance properties directly rather than through ReflectionHelper. Only
            // a float[] property carrying VectorLengthAttribute marks the model as a vector table.
            return properties.Any(p =>
                p.PropertyType == typeof(float[]) &&
                p.GetCustomAttributes(typeof(Models.VectorLengthAttribute), false).Length > 0);
        }

        /// <summary>
        /// Reads all matching rows into one list and returns 0, or -1 if anything fails; after a
        /// failure, models keeps the rows read so far. The query runs on the connection directly,
        /// without the manager and without a transaction. Aliases in select can be used to make
        /// column names match property names.
        /// </summary>
        public int Select(out List<TDbModel> models, string select = "*", string where = "", string others = "")
        {
            models = new List<TDbModel>();

            SQLiteCommand command = new SQLiteCommand(_manager.DB);
            Type type = typeof(TDbModel);

            string sqlCommand = "SELECT " + select + " FROM '" + _tableName + "'";

            try
            {
                if (!String.IsNullOrEmpty(where))
                {
                    sqlCommand += String.Format(" WHERE {0}", where);
                }

                if (!String.IsNullOrEmpty(others))
                {
                    sqlCommand += String.Format(" {0}", others);
                }

                command.CommandText = sqlCommand;

                // The reader is bound to the command, which is disposed in finally, so all rows
                // are mapped before returning.
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        TDbModel model = ReflectionHelper.CreateInstance<TDbModel>(type);

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string propertyName = reader.GetName(i);
                            object value = reader.GetValue(i);

                            // GetProperty matches names case-sensitively, so a column called name
                            // does not map to a property called Name.
                            Type propertyType = type.GetProperty(propertyName)?.PropertyType;
                            if (propertyType == null)
                            {
                                // In this overload, a column with no matching property aborts the
                                // whole read, which returns -1. The streaming overloads skip that
                                // row instead.
                                throw new NullReferenceException("propertyType is null");
                            }
                            
                            if (propertyType == typeof(DateTime))
                            {
                                // ✅ Handle Unix timestamp (stored as INTEGER)
                                if (value is long unixTimestamp)
                                {
                                    // An INTEGER in a DateTime column is read as milliseconds
                                    // since the Unix epoch and becomes a DateTime with Kind Utc;
                                    // for example, 60000 is one minute past the epoch.
                                    value = DateTimeOffset.FromUnixTimeMilliseconds(unixTimestamp).UtcDateTime;
                                }
                                else
                                {
                                    // Other stored forms, such as text, are converted by
                                    // Convert.ChangeType. Only a result with Kind Local is shifted
                                    // to UTC; an Unspecified result is kept as it is.
                                    value = Convert.ChangeType(value, propertyType);
                                    if (((DateTime)value).Kind == DateTimeKind.Local)
                                    {
                                        value = TimeZoneInfo.ConvertTimeToUtc((DateTime)value, TimeZoneInfo.Local);
                                    }
                                }

                                // ✅ Set the decoded value correctly
                                type.GetProperty(propertyName).SetValue(model, value, null);
                            }
                            else if (propertyType == typeof(float[]) && value is byte[] bytes)
                            {
                                // Reverses the packing done on insert: a 12-byte BLOB becomes an
                                // array of 3 floats.
                                float[] floatArray = new float[bytes.Length / 4];
                                Buffer.BlockCopy(bytes, 0, floatArray, 0, bytes.Length);
                                type.GetProperty(propertyName).SetValue(model, floatArray, null);
                            }
                            else if (value != DBNull.Value)
                            {

                                // A NULL column leaves the property at its default. For nullable
                                // properties, the value is converted to the underlying type, so a
                                // stored integer fills an int? property as an int.
                                type.GetProperty(propertyName).SetValue(model, Convert.ChangeType(value, Nullable.GetUnderlyingType(propertyType) ?? propertyType), null);
                            }
                        }

                        models.Add(model);
                    }

                    reader.Close();
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError(sqlCommand + "\n Exception " + e.ToString());
                return -1;
            }
            finally
            {
                command?.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// A lazy iterator: the query runs only when enumeration starts, and the command and reader
        /// stay open between yields until enumeration ends or the enumerator is disposed. There is
        /// no catch block, so errors reach the code that is enumerating. A row with a column that
        /// matches no property is skipped rather than failing the read.
        /// </summary>
        public IEnumerable<List<TDbModel>> Select(string select = "*", string where = "", string others = "")
        {
            // Each yielded list holds at most this many models.
            int batchSize = 1000; // ✅ Load in batches to prevent memory overload
            var models = new List<TDbModel>();

            using (SQLiteCommand command = new SQLiteCommand(_manager.DB))
            {
                Type type = typeof(TDbModel);
                string sqlCommand = "SELECT " + select + " FROM '" + _tableName + "'";

                try
                {
                    if (!String.IsNullOrEmpty(where))
                    {
                        sqlCommand += $" WHERE {where}";
                    }

                    if (!String.IsNullOrEmpty(others))
                    {
                        sqlCommand += $" {others}";
                    }

                    command.CommandText = sqlCommand;

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TDbModel model = ReflectionHelper.CreateInstance<TDbModel>(type);
                            // Cleared when a column has no matching property. The loop then
                            // breaks, leaving the model half-filled, and the model is not added.
                            bool isValidRecord = true;

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string propertyName = reader.GetName(i);
                                object value = reader.GetValue(i);
                                Type propertyType = type.GetProperty(propertyName)?.PropertyType;

                                if (propertyType == null)
                                {
                                    isValidRecord = false;
                                    break;
                                }

                                // ✅ Type conversions
                                if (propertyType == typeof(DateTime) && value is long unixTimestamp)
                                {
                                    value = DateTimeOffset.FromUnixTimeMilliseconds(unixTimestamp).UtcDateTime;
                                }
                                else if (propertyType == typeof(float[]) && value is byte[] bytes)
                                {
                                    float[] floatArray = new float[bytes.Length / 4];
                                    Buffer.BlockCopy(bytes, 0, floatArray, 0, bytes.Length);
                                    value = floatArray;
                                }
                                else if (value != DBNull.Value)
                                {
                                    value = Convert.ChangeType(value, Nullable.GetUnderlyingType(propertyType) ?? propertyType);
                                }

                                // After conversion, a DateTime with Kind Local is shifted to UTC.
                                // Values decoded from integers already have Kind Utc and pass
                                // through unchanged.
                                if (propertyType == typeof(DateTime) && value != DBNull.Value)
                                {
                                    if (((DateTime)value).Kind == DateTimeKind.Local)
                                    {
                                        value = TimeZoneInfo.ConvertTimeToUtc((DateTime)value, TimeZoneInfo.Local);
                                    }
                                }

                                // A NULL column leaves the property at its default value.
                                if (value != DBNull.Value)
                                {
                                    type.GetProperty(propertyName).SetValue(model, value, null);
                                }
                            }

                            if (isValidRecord)
                            {
                                models.Add(model);
                            }

                            // ✅ Yield results in batches
                            if (models.Count >= batchSize)
                            {
                                // The same list object is yielded every time and cleared once the
                                // caller moves on, so a kept reference will appear emptied. For
                                // 2500 rows, the caller sees 1000, then 1000, then 500 rows, the
                                // last batch from the trailing yield below.
                                yield return models;
                                models.Clear(); // ✅ Free memory for next batch
                            }
                        }
                        reader.Close();
                    }
                }
                finally
                {
                    command?.Dispose();
                }
            }

            // ✅ Yield any remaining records
            if (models.Count > 0)
            {
                // Reached after the reader and command are disposed, so the final partial batch is
                // yielded with the connection already released.
                yield return models;
                models.Clear();
            }
        }

        /// <summary>
        /// Like the streaming Select, but from replaces the table name, so joins or subqueries can
        /// be used. Both from and the fallback table name are inserted without quotes, and
        /// parameters are bound for placeholders in where or others. Result columns still have to
        /// match TDbModel property names.
        /// </summary>
        public IEnumerable<List<TDbModel>> SelectWithJoin(string select = "*", string from = "", string where = "", List<(string name, DbType type, object value)> parameters = null, string others = "")
        {
            int batchSize = 1000; // Load in batches to prevent memory overload
            var models = new List<TDbModel>();

            using (SQLiteCommand command = new SQLiteCommand(_manager.DB))
            {
                Type type = typeof(TDbModel);
                string sqlCommand = "SELECT " + select + " FROM " + (String.IsNullOrEmpty(from) ? _tableName : from);

                try
                {
                    if (!String.IsNullOrEmpty(where))
                    {
                        sqlCommand += $" WHERE {where}";
                    }

                    if (!String.IsNullOrEmpty(others))
                    {
                        sqlCommand += $" {others}";
                    }

                    if (parameters != null)
                    {
                        foreach (var parameter in parameters)
                        {
                            command.Parameters.Add(parameter.name, parameter.type).Value = parameter.value;
                        }
                    }

                    command.CommandText = sqlCommand;

                    if (m_logger.IsTraceEnabled)
                        m_logger.WriteTrace("db: " + _manager.DB?.FileName + ", query: " + sqlCommand);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TDbModel model = ReflectionHelper.CreateInstance<TDbModel>(type);
                            bool isValidRecord = true;

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string propertyName = reader.GetName(i);
                                object value = reader.GetValue(i);
                                Type propertyType = type.GetProperty(propertyName)?.PropertyType;

                                if (propertyType == null)
                                {
                                    isValidRecord = false;
                                    break;
                                }

                                // ✅ Type conversions
                                if (propertyType == typeof(DateTime))
                                {
                                    if (value is long unixTimestamp)
                                    {
                                        value = DateTimeOffset.FromUnixTimeMilliseconds(unixTimestamp).UtcDateTime;
                                    }
                                    else
                                    {
                                        value = Convert.ChangeType(value, propertyType);
                                        if (((DateTime)value).Kind == DateTimeKind.Local)
                                        {
                                            value = TimeZoneInfo.ConvertTimeToUtc((DateTime)value, TimeZoneInfo.Local);
                                        }
                                    }
                                }
                                else if (propertyType == typeof(float[]))
                                {
                                    // Handle blob to float[] conversion
                                    if (value is byte[] bytes)
                                    {
                                        float[] floatArray = new float[bytes.Length / 4];
                                        Buffer.BlockCopy(bytes, 0, floatArray, 0, bytes.Length);
                                        value = floatArray;
                                    }
                                }
                                else if (value != DBNull.Value)
                                {
                                    value = Convert.ChangeType(value, Nullable.GetUnderlyingType(propertyType) ?? propertyType);
                                }

                                if (value != DBNull.Value)
                                {
                                    type.GetProperty(propertyName).SetValue(model, value, null);
                                }
                            }

                            if (isValidRecord)
                            {
                                models.Add(model);
                            }

                            // ✅ Yield results in batches
                            if (models.Count >= batchSize)
                            {
                                yield return models;
                                models.Clear(); // ✅ Free memory for next batch
                            }
                        }
                        reader.Close();
                    }
                }
                finally
                {
                    command?.Dispose();
                }
            }

            // ✅ Yield any remaining records
            if (models.Count > 0)
            {
                yield return models;
                models.Clear();
            }
        }

        public IEnumerable<List<TDbModel>> SelectWithJoin(string query, List<(string name, DbType type, object value)> parameters = null)
        {
            // Runs a caller-supplied full query without error classification, so a SQLiteException
            // reaches the caller unchanged.
            return SelectWithJoin(query, parameters, false);
        }

        /// <summary>
        /// Runs the whole query text exactly as given, binds parameters, and maps each row onto
        /// TDbModel by column name. Rows and batches are handled as in the other streaming selects.
        /// When classifyQueryExecutionErrors is true, an SQLiteException with error code 1 raised
        /// while starting the query is wrapped in SQLiteQueryExecutionException, which carries the
        /// query text.
        /// </summary>
        public IEnumerable<List<TDbModel>> SelectWithJoin(string query, List<(string name, DbType type, object value)> parameters, bool classifyQueryExecutionErrors)
        {
            int batchSize = 1000;
            var models = new List<TDbModel>();

            using (SQLiteCommand command = new SQLiteCommand(_manager.DB))
            {
                Type type = typeof(TDbModel);

                try
                {
                    // Add parameters for security (prevent SQL injection)
                    if (parameters != null)
                    {
                        foreach (var parameter in parameters)
                        {
                            command.Parameters.Add(parameter.name, parameter.type).Value = parameter.value;
                        }
                    }

                    command.CommandText = query; // Use the complete query directly

                    if (m_logger.IsTraceEnabled)
                        m_logger.WriteTrace("db: " + _manager.DB?.FileName + ", query: " + query);

                    // The reader is obtained outside the using block so that the exception filter
                    // covers only ExecuteReader. Errors raised while reading rows are not wrapped.
                    SQLiteDataReader reader;

                    try
                    {
                        reader = command.ExecuteReader();
                    }
                    catch (SQLiteException ex) when (classifyQueryExecutionErrors && ex.ErrorCode == 1)
                    {
                        // Only errors from starting the query are wrapped, and only for code 1;
                        // any other SQLite code is rethrown unchanged by the filter.
                        throw new SQLiteQueryExecutionException(query, ex);
                    }

                    // Takes ownership of the reader once it exists, so it is disposed even if row
                    // mapping throws partway through.
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            TDbModel model = ReflectionHelper.CreateInstance<TDbModel>(type);
                            bool isValidRecord = true;

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string propertyName = reader.GetName(i);
                                object value = reader.GetValue(i);
                                Type propertyType = type.GetProperty(propertyName)?.PropertyType;

                                if (propertyType == null)
                                {
                                    isValidRecord = false;
                                    break;
                                }

                                if (propertyType == typeof(DateTime))
                                {
                                    if (value is long unixTimestamp)
                                    {
                                        value = DateTimeOffset.FromUnixTimeMilliseconds(unixTimestamp).UtcDateTime;
                                    }
                                    else
                                    {
                                        value = Convert.ChangeType(value, propertyType);
                                        if (((DateTime)value).Kind == DateTimeKind.Local)
                                        {
                                            value = TimeZoneInfo.ConvertTimeToUtc((DateTime)value, TimeZoneInfo.Local);
                                        }
                                    }
                                }
                                else if (propertyType == typeof(float[]))
                                {
                                    // Handle blob to float[] conversion
                                    if (value is byte[] bytes)
                                    {
                                        float[] floatArray = new float[bytes.Length / 4];
                                        Buffer.BlockCopy(bytes, 0, floatArray, 0, bytes.Length);
                                        value = floatArray;
                                    }
                                }
                                else if (value != DBNull.Value)
                                {
                                    value = Convert.ChangeType(value, Nullable.GetUnderlyingType(propertyType) ?? propertyType);
                                }

                                if (value != DBNull.Value)
                                {
                                    type.GetProperty(propertyName).SetValue(model, value, null);
                                }
                            }

                            if (isValidRecord)
                            {
                                models.Add(model);
                            }

                            if (models.Count >= batchSize)
                            {
                                yield return models;
                                models.Clear();
                            }
                        }

                        reader.Close();
                    }
                }
                finally
                {
                    command?.Dispose();
                }
            }

            if (models.Count > 0)
            {
                yield return models;
                models.Clear();
            }
        }



        /// <summary>
        /// Returns the number of rows matching where, or every row when where is empty. Any failure
        /// returns -1, including a count too large for an int, since Convert.ToInt32 then throws.
        /// The query runs on the connection directly, outside the manager and without a
        /// transaction.
        /// </summary>
        public int Count(string where)
        {
            string sqlCommand = String.Format("SELECT COUNT(*) FROM '{0}'", _tableName);

            if (!String.IsNullOrEmpty(where))
            {
                sqlCommand += String.Format(" WHERE {0}", where);
            }

            int count = -1;

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(_manager.DB))
                {
                    command.CommandText = sqlCommand;
                    count = Convert.ToInt32(command.ExecuteScalar());
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError(sqlCommand + "\n Exception " + e.ToString());
                return -1;
            }

            return count;
        }
    }
}
