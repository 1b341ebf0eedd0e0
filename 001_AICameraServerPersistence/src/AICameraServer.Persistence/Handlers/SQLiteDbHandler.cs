/*
 * Builds SQL text for one named SQLite table and maps rows to and from TDbModel instances by
 * reflection, treating each public property name as a column name. Insert and Update bind values
 * as parameters, but the table name, column list and where clauses go into the query as raw text.
 * All writes share the manager's transaction state: each starts and commits its own transaction
 * only when none is already open, so a caller can group several writes in one outer transaction.
 * Select streams results in lists of up to 1000 models.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using AICameraServer.Persistence.Helpers;
using AICameraServer.Persistence.Modules;
using AICameraServer.Persistence.Models;
using PriviTec.Log;
using NLog;

namespace AICameraServer.Persistence.Handlers
{
    public class SQLiteDbHandler<TDbModel>
        where TDbModel : DbModel
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source of the connection (DB) and of the transaction state that every write here checks
        /// before running.
        /// </summary>
        private SQLiteDbManager _manager;
        private string _tableName = "";

        public SQLiteDbHandler(SQLiteDbManager manager, string tableName)
        {
            _manager = manager;
            _tableName = tableName;
        }

        /// <summary>
        /// Returns 0 once ExecuteNonQuery completes without throwing, whatever row count it
        /// reports, and -1 when the model has no columns besides Id or when building or running the
        /// command throws.
        /// </summary>
        public int Insert(TDbModel model)
        {
            var propertyList =
                ReflectionHelper.GetPublicProperties<TDbModel>().ToList();

            // Id is neither listed nor bound; if the model has no Id property, Remove receives
            // null and removes nothing.
            propertyList.Remove(propertyList.FirstOrDefault(x => x.Name == "Id"));
            if (propertyList.Count < 1)
            {
                return -1;
            }

            SQLiteCommand sqlCommand = new SQLiteCommand(_manager.DB);
            string query = "";
            string columnStr = "";
            string paramStr = "";
            // For properties Name and Time this builds columnStr "Name, Time" and paramStr "@Name,
            // @Time"; the separator is skipped after the last item.
            for (var i = 0; i < propertyList.Count; i++)
            {
                var property = propertyList[i];
                columnStr += property.Name;
                paramStr += string.Format("@{0}", property.Name);
                if (i != propertyList.Count - 1)
                {
                    columnStr += ", ";
                    paramStr += ", ";
                }
            }

            try
            {
                query = string.Format(
                    "INSERT INTO '{0}' ({1}) VALUES ({2})", _tableName, columnStr, paramStr);
                sqlCommand.CommandText = query;
                // Values are read from the model in the same order, under names matching the
                // placeholders built above.
                for (var i = 0; i < propertyList.Count; i++)
                {
                    var property = propertyList[i];
                    object value = property.GetValue(model, null);
                    sqlCommand.Parameters.AddWithValue(String.Format("@{0}", property.Name), value);
                }

                // If a transaction is already open, the insert joins it and leaves the commit to
                // whoever opened it; otherwise this call begins and commits its own.
                var isTransaction = _manager.IsTransaction;
                if (!isTransaction)
                {
                    _manager.BeginTransaction();
                }

                _manager.ExecuteNonQuery(sqlCommand);
                if (!isTransaction)
                {
                    _manager.CommitTransaction();
                }
            }
            catch (Exception e)
            {
                m_logger.WriteError($"Exception {e}");
                return -1;
            }
            finally
            {
                sqlCommand?.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Overwrites every non-Id column on the rows matched by the raw where text; returns 0 or
        /// -1 on the same terms as Insert.
        /// </summary>
        public int Update(TDbModel model, string where)
        {
            var propertyList =
                ReflectionHelper.GetPublicProperties<TDbModel>().ToList();

            propertyList.Remove(propertyList.FirstOrDefault(x => x.Name == "Id"));
            if (propertyList.Count < 1)
            {
                return -1;
            }

            SQLiteCommand sqlCommand = new SQLiteCommand(_manager.DB);
            string query = "";
            string columnStr = "";
            // With properties Name and Time and where "Id=5", the query becomes UPDATE 'T' SET
            // Name=@Name, Time=@Time WHERE Id=5.
            for (var i = 0; i < propertyList.Count; i++)
            {
                var property = propertyList[i];
                columnStr += string.Format("{0}=@{1}", property.Name, property.Name);
                if (i != propertyList.Count - 1)
                {
                    columnStr += ", ";
                }
            }

            try
            {
                // A null or empty where leaves nothing after WHERE, so the statement fails and the
                // catch below returns -1.
                query = string.Format("UPDATE '{0}' SET {1} WHERE {2}",
                    _tableName, columnStr, where);

                sqlCommand.CommandText = query;
                for (var i = 0; i < propertyList.Count; i++)
                {
                    var property = propertyList[i];
                    object value = property.GetValue(model, null);
                    sqlCommand.Parameters.AddWithValue(String.Format("@{0}", property.Name), value);
                }

                bool isTransaction = _manager.IsTransaction;
                if (!isTransaction)
                {
                    _manager.BeginTransaction();
                }

                _manager.ExecuteNonQuery(sqlCommand);
                if (!isTransaction)
                {
                    _manager.CommitTransaction();
                }
            }
            catch
            {
                // Only the query text is written to console and log; the exception itself is not
                // recorded.
                Console.WriteLine("Update fail, Query : {0}", query);
                m_logger.WriteError("Update fail, Query : " + query);
                return -1;
            }
            finally
            {
                sqlCommand?.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Returns what ExecuteNonQuery(string) reports; there is no catch here, so exceptions from
        /// the manager reach the caller.
        /// </summary>
        public int Delete(string where)
        {
            // A null or empty condition returns -1 without touching the table; DeleteAll is the
            // way to clear it.
            if (string.IsNullOrEmpty(@where))
            {
                return -1;
            }

            string query = string.Format("DELETE FROM '{0}'", _tableName);
            query += string.Format(" WHERE {0}", @where);

            bool isTransaction = _manager.IsTransaction;
            if (!isTransaction)
            {
                _manager.BeginTransaction();
            }

            int result = _manager.ExecuteNonQuery(query);
            if (!isTransaction)
            {
                _manager.CommitTransaction();
            }

            return result;
        }

        /// <summary>
        /// Removes every row with no condition, with the same transaction handling and return value
        /// as Delete.
        /// </summary>
        public int DeleteAll()
        {
            string query = string.Format("DELETE FROM '{0}'", _tableName);

            bool isTransaction = _manager.IsTransaction;
            if (!isTransaction)
            {
                _manager.BeginTransaction();
            }

            int result = _manager.ExecuteNonQuery(query);
            if (!isTransaction)
            {
                _manager.CommitTransaction();
            }

            return result;
        }

        /// <summary>
        /// Runs lazily, only when enumerated: select "*", where "Time &lt; 100" and others "ORDER
        /// BY Time" give SELECT * FROM 'T' WHERE Time &lt; 100 ORDER BY Time. For 2500 rows the
        /// caller receives batches of 1000, 1000, then 500.
        /// </summary>
        public IEnumerable<List<TDbModel>> Select(string select = "*", string where = "", string others = "")
        {
            int batchSize = 1000;
            // The same list instance is yielded every time and cleared when the caller asks for
            // the next batch, so a caller that keeps a batch must copy it first.
            List<TDbModel> models = new List<TDbModel>();

            // Command and reader stay open while the caller holds a batch, because the iterator is
            // suspended inside these using blocks.
            using (var cmd = new SQLiteCommand(_manager.DB))
            {
                Type t = typeof(TDbModel);
                string query = "SELECT " + select + " FROM '" + _tableName + "'";

                try
                {
                    if (!string.IsNullOrEmpty(where))
                    {
                        query += string.Format(" WHERE {0}", @where);
                    }

                    if (!string.IsNullOrEmpty(others))
                    {
                        query += string.Format(" {0}", others);
                    }

                    cmd.CommandText = query;

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TDbModel model = ReflectionHelper.CreateInstance<TDbModel>(t);
                            bool valid = true;

                            // Each column is matched by exact, case-sensitive name to a property;
                            // a column with no such property marks the row invalid, so selecting a
                            // column the model lacks skips every row.
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                var fieldName = reader.GetName(i);
                                var fieldValue = reader.GetValue(i);

                                var property = t.GetProperty(fieldName);

                                if (property == null)
                                {
                                    valid = false;
                                    break;
                                }

                                var type = property.PropertyType;
                                // Converts the stored value to the property type, for example a
                                // SQLite 64-bit integer to an int property; a value that cannot be
                                // converted throws and ends the enumeration, since there is no
                                // catch.
                                property.SetValue(model, Convert.ChangeType(fieldValue, type), null);
                            }

                            if (valid)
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
                    cmd?.Dispose();
                }
            }

            // The remainder of under 1000 models is yielded after the reader closes; an empty
            // result yields no list at all.
            if (models.Count > 0)
            {
                yield return models;
                models.Clear();
            }
        }

        /// <summary>
        /// Returns the number of matching rows, or -1 if the query throws.
        /// </summary>
        public int Count(string where)
        {
            string stm = string.Format("SELECT COUNT(*) FROM '{0}'", _tableName);

            // Only an exact empty string omits the clause; a null where still appends " WHERE "
            // with nothing after it, so the query fails and returns -1.
            if (where != string.Empty)
            {
                stm += string.Format(" WHERE {0}", @where);
            }

            int count = -1;

            try
            {
                using (var cmd = new SQLiteCommand(_manager.DB))
                {
                    cmd.CommandText = stm;
                    // SQLite returns COUNT as a 64-bit value; Convert.ToInt32 throws above
                    // int.MaxValue, and the catch turns that into -1.
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return count;
        }
    }
}
