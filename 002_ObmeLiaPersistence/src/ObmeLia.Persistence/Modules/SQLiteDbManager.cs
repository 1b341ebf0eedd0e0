/*
 * Holds one SQLite connection and builds schema from model classes by reflection. Open creates the
 * folder and opens the file with pooling, a busy timeout and optional WAL journaling, retries when
 * the file is busy, and can load the vec0 extension; Close checkpoints the WAL and disposes the
 * connection. BeginTransaction, CommitTransaction, RollbackTransaction and the table builders
 * share the IsTransaction flag, and a builder opens its own transaction only when none is active.
 * Table, vector-table and index DDL come from the public properties and attributes of the model
 * type. Nearly every member uses _db, so Open must succeed first, and most failures are logged and
 * returned as -1 or null rather than thrown.
 */
using NLog;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Handlers;
using ObmeLia.Persistence.Helpers;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Data.SQLite;

using System.Data;

namespace ObmeLia.Persistence.Modules
{
    /// <summary>
    /// Owns the connection in _db and the per-name handler cache in _tables; an instance reused for
    /// another file through a second Open closes the old connection first and drops cached handlers
    /// when the new file did not exist yet.
    /// </summary>
    public class SQLiteDbManager : ISQLiteDbManager
    {
        /// <summary>
        /// Null before the first successful Open and again after Close, which is what IsConnected
        /// checks first.
        /// </summary>
        private SQLiteConnection _db;
        /// <summary>
        /// Exposes the live connection so handlers and callers can build their own commands against
        /// it; may be null.
        /// </summary>
        public SQLiteConnection DB
        {
            get => _db;
        }
        
        /// <summary>
        /// Tracked by this class, not read back from SQLite, so it only reflects transactions
        /// started through BeginTransaction and ended through Commit or Rollback here.
        /// </summary>
        public bool IsTransaction { get; private set; } = false;
        /// <summary>
        /// A connection in any other state, such as Closed, Connecting or Broken, counts as
        /// disconnected, so Open and Close skip their close and checkpoint work for it.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (_db == null)
                {
                    return false;
                }
                switch (_db.State)
                {
                    case ConnectionState.Open:
                    case ConnectionState.Executing:
                    case ConnectionState.Fetching:
                        return true;
                    default:
                        return false;
                }
            }
        }
        
        /// <summary>
        /// Used only by the busy-retry loop in Open: up to five attempts with a 100 ms pause
        /// between them.
        /// </summary>
        private const int MaxRetries = 5; 
        private const int RetryDelay = 100;

        /// <summary>
        /// Returns true only when the folder was missing and has just been created; an existing
        /// folder, a path without a folder part, or a failure all give false. Open ignores the
        /// result.
        /// </summary>
        private bool CheckExistCreateDirectory(string dbName)
        {
            try
            {
                // Path.GetDirectoryName gives null for a root path or null input, and an empty
                // string for a bare file name, in which case Directory.Exists("") is false and
                // CreateDirectory throws, which the catch turns into false.
                string? directory = Path.GetDirectoryName(dbName);
               
                if (directory == null) 
                    return false;

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"{dbName}\n Exception {ex}");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 on success and -1 on a logged failure, but lets InvalidOperationException
        /// through, which is how a failed vec0 load reaches the caller. isNewDB is reported even
        /// when opening later fails.
        /// </summary>
        public int Open(string dbName, bool canLoadExtention, out bool isNewDB, bool setjournal_mode = true)
        {
            int retryCount = 0;
            bool isConnected = false;
            isNewDB = false;

            try
            {
                // The folder must exist before SQLite can create the file, because
                // FailIfMissing=false only creates the file, not its parent folders.
                CheckExistCreateDirectory(dbName);

                // Checked before opening, because opening with FailIfMissing=false creates the
                // file and the check would then always say it exists.
                isNewDB = (File.Exists(dbName) == false);

                // Only a Busy error repeats the loop; with five busy failures in a row the loop
                // sleeps after attempts 1 to 4 (about 400 ms in total) and returns -1 on the
                // fifth.
                while (retryCount < MaxRetries && !isConnected)
                {
                    try
                    {
                        // Ensures a previous connection is checkpointed and disposed before _db is
                        // replaced, so a reopen does not leak the old one.
                        if (IsConnected)
                        {
                            Close();
                        }

                        // Pooling lets System.Data.SQLite reuse physical connections for the same
                        // connection string; WAL is requested only when setjournal_mode is true,
                        // otherwise the file keeps whatever journal mode it already has.
                        _db = new SQLiteConnection("Data Source=" + dbName +
                                                   ";Pooling=true;" +
                                                   "FailIfMissing=false;" +
                                                   "BusyTimeout=5000;" +
                                                   (setjournal_mode
                                                       ? "journal mode = Wal;"
                                                       : ""));
                        _db.Open();

                        if (canLoadExtention)
                        {
                            // Runs on the freshly opened connection; if it throws, the connection
                            // stays open and assigned to _db while the exception propagates.
                            LoadVecExtension(_db, dbName);
                        }

                        isConnected = true;
                    }
                    catch (SQLiteException sqliteEx) when (sqliteEx.ErrorCode == (int)SQLiteErrorCode.Busy)
                    {
                        // Busy is matched by the numeric error code, so other SQLite errors fall
                        // through to the general catch and end the method at once with -1.
                        retryCount++;
                        m_logger.WriteError(
                            $"{dbName}\n Database is busy. Retrying attempt {retryCount} of {MaxRetries}...");
                        if (retryCount >= MaxRetries)
                        {
                            m_logger.WriteError(dbName +
                                                "\n Failed to open the database after multiple attempts.");
                            return -1;
                        }

                        Thread.Sleep(RetryDelay);
                    }
                    catch (InvalidOperationException)
                    {
                        // Rethrown so that the general catch below does not turn an extension load
                        // failure into a plain -1.
                        throw;
                    }
                    catch (System.Exception ex)
                    {
                        m_logger.WriteError($"{dbName}\n While loop Exception: {ex}");
                        return -1;
                    }
                }

                // A new file has no tables, so handlers cached in GetTableGlobal for an earlier
                // file would skip CreateTable; clearing forces the tables to be built again.
                if (isNewDB)
                    _tables.Clear();
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"{dbName}\n Exception {ex}");
              
                return -1;
            }

            return 0;
            
          
        }

        /// <summary>
        /// Tries each candidate path in order and stops at the first one that loads; throws
        /// InvalidOperationException listing every checked path and every load error if none loads.
        /// </summary>
        private static void LoadVecExtension(SQLiteConnection connection, string dbName)
        {
            // Materialized because the lazy candidate sequence is read again when the error
            // message is built.
            var candidates = GetVecExtensionCandidates().ToList();
            var loadFailures = new List<string>();

            foreach (var candidate in candidates)
            {
                // A missing file is skipped silently and is not added to loadFailures, which is
                // what the "none" wording in the message distinguishes.
                if (!File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    // Extension loading must be enabled on the connection before LoadExtension is
                    // allowed; it is enabled again for each candidate.
                    connection.EnableExtensions(true);
                    connection.LoadExtension(candidate);
                    return;
                }
                catch (System.Exception ex)
                {
                    loadFailures.Add(candidate + " -> " + ex.Message);
                }
            }

            throw new InvalidOperationException(
                "Failed to load sqlite-vec extension for '" + dbName + "'. " +
                "Checked: " + string.Join(" | ", candidates) + ". " +
                (loadFailures.Count > 0
                    ? "Load failures: " + string.Join(" | ", loadFailures)
                    : "Load failures: none (vec0.dll missing from checked paths)."));
        }

        /// <summary>
        /// Yields at most two paths, the extension file next to this assembly and in the
        /// application base folder, in that order, skipping null or blank roots.
        /// </summary>
        private static IEnumerable<string> GetVecExtensionCandidates()
        {
            // Case-insensitive so that the two roots, when they point to the same folder with
            // different casing, yield the file only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string?[] roots =
            {
                Path.GetDirectoryName(typeof(SQLiteDbManager).Assembly.Location),
                AppDomain.CurrentDomain.BaseDirectory
            };

            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                // GetFullPath normalizes trailing separators, so "C:\app\" and "C:\app" produce
                // the same candidate and the duplicate check catches it.
                var candidate = Path.GetFullPath(Path.Combine(root, OperatingSystem.IsWindows() ? "vec0.dll" : "vec0.so"));
                if (seen.Add(candidate))
                {
                    yield return candidate;
                }
            }
        }

        /// <summary>
        /// Returns 0 also when nothing was open, and -1 only if closing or disposing throws.
        /// </summary>
        public int Close()
        {
            try
            {
                if (IsConnected)
                {
                    // WAL(Write-Ahead Logging) 체크포인트를 수행합니다.

                    try
                    {
                        // TRUNCATE moves WAL content into the main file and truncates the -wal
                        // file, so the database file on disk is complete once the connection
                        // closes.
                        using (var walCmd = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE);", _db))
                        {
                            walCmd.ExecuteNonQuery();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // WAL 체크포인트 실패는 치명적이지 않으므로 로깅만 합니다.
                        m_logger.WriteDebug("WAL checkpoint warning: " + ex.Message);
                    }
                    
                    // Runs even when the checkpoint failed, since that failure is only logged.
                    _db.Close();
                }
                
                // Disposed outside the IsConnected check so a connection in a non-open state, such
                // as Broken, is still released.
                _db?.Dispose();
                // Clearing the reference makes IsConnected false and lets Open start from scratch.
                _db = null;
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");

                return -1;
            }

            return 0;
        }

        /// <summary>
        /// 트랜잭션을 시작한다.
        /// </summary>
        /// <returns>성공시 0, 실패시 -1</returns>
        public int BeginTransaction()
        {
            // With no open connection the command throws, and the catch reports -1 and leaves
            // IsTransaction false.
            try
            {
                using (var tranCmd = new SQLiteCommand("begin transaction;", _db))
                {
                    tranCmd.ExecuteNonQuery();
                }

                // Set only after SQLite accepted BEGIN, so the flag never claims a transaction
                // that was not started.
                IsTransaction = true;
                return 0;
            }
            catch (System.Exception ex)
            {
                IsTransaction = false;
                m_logger.WriteError(
                    $"Exception {ex}, db name: {_db?.FileName}, connection string: {_db?.ConnectionString}, command text: begin transaction;");
                return -1;
            }
        }

        /// <summary>
        /// 트랜잭션을 커밋한다.
        /// </summary>
        /// <returns>성공시 0, 실패시 -1</returns>
        public int CommitTransaction()
        {
            // Without a transaction started here, nothing is sent to SQLite and -1 is returned.
            if (!IsTransaction)
                return -1;

            try
            {
                using (var tranCmd = new SQLiteCommand("commit transaction;", _db))
                {
                    tranCmd.ExecuteNonQuery();
                }

                IsTransaction = false;
                return 0;
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError(
                    $"Exception {ex}, db name: {_db?.FileName}, connection string: {_db?.ConnectionString}, command text: commit transaction;");

                // The flag is still true at this point, so the rollback actually runs and then
                // clears the flag; after a failed commit IsTransaction is always false.
                RollbackTransaction();

                
                return -1;
            }
        }

        /// <summary>
        /// 트랜잭션을 롤백한다.
        /// </summary>
        /// <returns>성공시 0, 실패시 -1</returns>
        public int RollbackTransaction()
        {
            // Same guard as commit: a rollback with no tracked transaction returns -1 without
            // touching the database.
            if (!IsTransaction)
                return -1;

            try
            {
                using (var tranCmd = new SQLiteCommand("rollback transaction;", _db))
                {
                    tranCmd.ExecuteNonQuery();
                }

                IsTransaction = false;
                return 0;
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError(
                    $"Exception {ex}, db name: {_db?.FileName}, connection string: {_db?.ConnectionString}, command text: rollback transaction;");
                // Cleared even when ROLLBACK fails so the manager does not stay stuck reporting an
                // open transaction.
                IsTransaction = false;
                return -1;
            }
        }

        /// <summary>
        /// query Non Query 를 수행한다.
        /// </summary>
        /// <param name="cmd">수행할 query</param>
        /// <returns>query의 수행결과, 오류가 발생하면 -1</returns>
        public int ExecuteNonQuery(SQLiteCommand cmd)
        {
            // The command belongs to the caller and is not disposed here; its own connection is
            // used, which need not be _db.
            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError(
                    $"Exception {ex}, db name: {cmd.Connection?.FileName}, connection string: {cmd.Connection?.ConnectionString}, command text: {cmd.CommandText}");
                return -1;
            }
        }

        
        public object? ExecuteScalar(SQLiteCommand cmd)
        {
            try
            {
                // Null is returned both on failure and when the query yields no rows, so callers
                // cannot tell the two apart from null alone; a SQL NULL value comes back as
                // DBNull.
                return cmd.ExecuteScalar();
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError(
                    $"Exception {ex}, db name: {cmd.Connection?.FileName}, connection string: {cmd.Connection?.ConnectionString}, command text: {cmd.CommandText}");
                return null;
            }
        }

        /// <summary>
        /// query Non Query 를 수행한다.
        /// </summary>
        /// <param name="commandText">수행할 query</param>
        /// <returns>query의 수행결과, 오류가 발생하면 -1</returns>
        public int ExecuteNonQuery(string commandText)
        {
            try
            {
                // Bound to _db and disposed after use; the return value is the row count from
                // SQLite, and -1 marks a caught failure.
                using (var cmd = new SQLiteCommand(_db))
                {
                    cmd.CommandText = commandText;
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError(
                    $"Exception {ex}, db name: {_db?.FileName}, connection string: {_db?.ConnectionString}, command text: {commandText}");
                return -1;
            }
        }

        /// <summary>
        /// Unlike most members, exceptions here and in SetSyncNormal are not caught and reach the
        /// caller. OFF stops SQLite from waiting for writes to reach disk, trading durability for
        /// speed.
        /// </summary>
        public void SetSyncOff()
        {
            var cmd = new SQLiteCommand(_db);
            try
            {
                cmd.CommandText = "PRAGMA synchronous = OFF;";
                cmd.ExecuteNonQuery();
            }
            finally
            {
                cmd?.Dispose();
            }
        }

        /// <summary>
        /// NORMAL restores syncing at the usual checkpoints; combined with WAL, a power loss can
        /// lose the latest commits but not corrupt the file.
        /// </summary>
        public void SetSyncNormal()
        {
            var cmd = new SQLiteCommand(_db);
            try
            {
                cmd.CommandText = "PRAGMA synchronous=NORMAL;";
                cmd.ExecuteNonQuery();
            }
            finally 
            {
                cmd?.Dispose();
            }
        }

        /// <summary>
        /// Keyed by table name with the handler stored as object because each entry has its own
        /// model type; filled only by GetTableGlobal and cleared by Open for a new file.
        /// </summary>
        internal Dictionary<string,object> _tables = new Dictionary<string, object>();
        
        /// <summary>
        /// tableName 에 해당하는 table를 가져온다.
        /// </summary>
        /// <param name="tableName">가져올 Table 의 이름</param>
        /// <returns>table 정보 SQLiteDbHandler 타입</returns>
        public SQLiteDbHandler<TDbModel> GetTable<TDbModel>(string tableName,bool needCheckSubqueryCandidate = false) where TDbModel : DbModel
        {
            // Builds a new handler on every call without creating the table or caching it, so the
            // table must already exist or be created elsewhere.
            return new SQLiteDbHandler<TDbModel>(this, tableName);
        }

        /// <summary>
        /// The first call for a name creates the table when needed and caches the handler; later
        /// calls return the cached one.
        /// </summary>
        public SQLiteDbHandler<TDbModel> GetTableGlobal<TDbModel>(string tableName) where TDbModel : DbModel
        {
            if (_tables.ContainsKey(tableName))
            {
                // The cast uses as, so asking for a cached name with a different model type
                // returns null instead of throwing.
                return _tables[tableName] as SQLiteDbHandler<TDbModel>;   
            }

            // Its return value is not checked, so the handler is cached even if the table could
            // not be created.
            CreateTable<TDbModel>(tableName);
            
            SQLiteDbHandler<TDbModel> ret = new SQLiteDbHandler<TDbModel>(this, tableName);
            _tables.Add(tableName, ret);

            return ret;
        }
        
        /// <summary>
        /// No DbModel constraint and no table creation; vector tables are created separately
        /// through CreateVectorTable.
        /// </summary>
        public SQLiteDbHandler<TDbModel> GetVectorTable<TDbModel>(string tableName)
        {
            return new SQLiteDbHandler<TDbModel>(this, tableName);
        }
        

        /// <summary>
        /// table을 Type를 이용해서 생성한다.
        /// </summary>
        /// <param name="tableName">생성할 table 이름</param>
        /// <typeparam name="TDbModel"></typeparam>
        /// <returns>성공시 0 | 실패시 -1</returns>
        internal int CreateTable<TDbModel>(string tableName) where TDbModel : DbModel
        {
            // CheckTable gives -1 on error, 0 when no schema object has that name, and a positive
            // count when one exists.
            var tableNameCheckResult = CheckTable(tableName);
            if (tableNameCheckResult < 0)
                return -1;
            
            // Any existing object with this name, not only a table, stops creation here and counts
            // as success.
            if (tableNameCheckResult != 0)
            {
                m_logger.WriteDebug("DB : " + _db.FileName + ", Table '" + tableName + "' already exists.");
                return 0;
            }
            
            
            // Each public property becomes one column, in the order the helper returns them; a
            // model with no properties cannot produce valid DDL, hence -1.
            PropertyInfo[] properties = ReflectionHelper.GetPublicProperties<TDbModel>();
            
            if (properties.Length < 1)
                return -1;
            
            StringBuilder query = new StringBuilder();
            

            query.AppendLine("CREATE TABLE IF NOT EXISTS " + tableName + " (");
            
            var columnDefinitions = properties.Select(prop =>
            {
                string name = prop.Name;
                string type = SQLiteType(prop.PropertyType);

                StringBuilder options = new StringBuilder();

    
                // Options are appended in the fixed order NOT NULL, PRIMARY KEY, REFERENCES. For
                // an int Id with Required and PrimaryKey(AutoIncrement) the line becomes "    Id
                // INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT".
                if (prop.GetCustomAttribute<RequiredAttribute>() != null)
                    options.Append(" NOT NULL");

                var pk = prop.GetCustomAttribute<PrimaryKeyAttribute>();
                if (pk != null)
                    options.Append(" PRIMARY KEY " + (pk.AutoIncrement ? "AUTOINCREMENT" : string.Empty));
                
                var fk = prop.GetCustomAttribute<ForeignKeyAttribute>();
                if (fk != null)
                {
                    // A ForeignKey naming table Cam and column Id with both cascade flags gives "
                    // REFERENCES Cam(Id) ON UPDATE CASCADE ON DELETE CASCADE".
                    options.Append(" REFERENCES " + fk.ReferencesTable + "(" + fk.ReferencesColumn + ")" +
                                   (fk.UpdateCascase ? " ON UPDATE CASCADE" : string.Empty) +
                                   (fk.DeleteCascase ? " ON DELETE CASCADE" : string.Empty));
                }

                return $"    {name} {type}{options}";
            });

            query.Append(string.Join(",\n", columnDefinitions));
            
            // The UniqueKey attribute adds one table-level constraint after the columns, for
            // example ",\n    UNIQUE(CamId, Time)".
            var uniqueKeyAttribute = typeof(TDbModel).GetCustomAttribute<UniqueKeyAttribute>();
            if (uniqueKeyAttribute != null && uniqueKeyAttribute.Columns.Length > 0)
            {
                query.Append(",\n    UNIQUE(" +
                             string.Join(", ", uniqueKeyAttribute.Columns) +
                             ")");
            }

            query.AppendLine("\n);");
            
            // Logged before the index statements are appended, so the log shows only the CREATE
            // TABLE part.
            m_logger.WriteDebug($"CreateTable Query : {query.ToString()}");
            
            
            //create index 를 수행한다.
            var createIndexQuery = this.GetCreateIndexQuery<TDbModel>(tableName);
            // Index statements and ANALYZE ride in the same command text, so the table and its
            // indexes are built in one execution and inside the same transaction.
            if(!string.IsNullOrEmpty(createIndexQuery))
                query.Append(createIndexQuery + "ANALYZE;");
            
         
            SQLiteCommand cmd = new SQLiteCommand(_db);

            // When the caller already holds a transaction, the DDL joins it and commit or rollback
            // stays with the caller; otherwise this method wraps the DDL in its own.
            bool alreadyInTransaction = IsTransaction;
            try
            {
                if (!alreadyInTransaction)
                    BeginTransaction();

                cmd.CommandText = query.ToString();
                cmd.ExecuteNonQuery();

                if (!alreadyInTransaction)
                    CommitTransaction();
            }
            catch (System.Exception ex)
            {
                // After a caught failure the method still falls through to return 0; only a failed
                // existence check and an empty property list yield -1.
                m_logger.WriteError($"Exception {ex}");
                if (!alreadyInTransaction)
                    RollbackTransaction();
            }
            finally
            {
                cmd?.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Produces a vec0 virtual table statement; float[] columns get their size from
        /// VectorLength, for example Dimension 384 turns "float[{0}]" into "float[384]
        /// distance_metric=cosine".
        /// </summary>
        private string BuildVectorTableQuery<TDbModel>(string tableName)
        {
            PropertyInfo[] properties = ReflectionHelper.GetPublicProperties<TDbModel>();

            StringBuilder query = new StringBuilder();

            query.AppendLine("CREATE VIRTUAL TABLE IF NOT EXISTS " + tableName + " USING vec0(");

            var columnDefinitions = properties.Select(prop =>
            {
                string name = prop.Name;
                string type = SQLiteType(prop.PropertyType);
                var options = new StringBuilder();

                var vectorLengthAttr = prop.GetCustomAttribute<VectorLengthAttribute>();

                if (vectorLengthAttr != null)
                {
                    type = string.Format(type, vectorLengthAttr.Dimension);
                    options.Append(" distance_metric=cosine" );
                }

                // PARTITION KEY is appended before the other options, so a partition column that
                // is also Required reads "... PARTITION KEY NOT NULL".
                if (prop.GetCustomAttribute<PartitionKeyAttribute>() != null)
                {
                    options.Append(" PARTITION KEY");
                }

                if (prop.GetCustomAttribute<RequiredAttribute>() != null)
                    options.Append(" NOT NULL");

                var pk = prop.GetCustomAttribute<PrimaryKeyAttribute>();
                if (pk != null)
                    options.Append(" PRIMARY KEY " + (pk.AutoIncrement ? "AUTOINCREMENT" : string.Empty));

                var fk = prop.GetCustomAttribute<ForeignKeyAttribute>();
                if (fk != null)
                {
                    options.Append(" REFERENCES " + fk.ReferencesTable + "(" + fk.ReferencesColumn + ")" +
                                   (fk.UpdateCascase ? " ON UPDATE CASCADE" : string.Empty) +
                                   (fk.DeleteCascase ? " ON DELETE CASCADE" : string.Empty));
                }

                return $"    {name} {type}{options}";
            });

            query.Append(string.Join(",\n", columnDefinitions));

            var uniqueKeyAttribute = typeof(TDbModel).GetCustomAttribute<UniqueKeyAttribute>();
            if (uniqueKeyAttribute != null && uniqueKeyAttribute.Columns.Length > 0)
            {
                query.Append(",\n    UNIQUE(" +
                             string.Join(", ", uniqueKeyAttribute.Columns) +
                             ")");
            }

            query.AppendLine("\n);");

            return query.ToString();
        }
        
        /// <summary>
        /// Same existence check and transaction rule as CreateTable, but without index statements
        /// and with -1 returned when execution fails.
        /// </summary>
        private int ExecuteCreateVectorTable<TDbModel>(string tableName)
        {
            var tableNameCheckResult = CheckTable(tableName);
            if (tableNameCheckResult < 0)
                return -1;

            if (tableNameCheckResult != 0)
            {
                m_logger.WriteDebug("DB : " + _db.FileName + ", Table '" + tableName + "' already exists.");
                return 0;
            }
            
            // The property list is read again inside BuildVectorTableQuery; this first read only
            // rejects models with no public properties.
            if (ReflectionHelper.GetPublicProperties<TDbModel>().Length < 1)
                return -1;

            string query = BuildVectorTableQuery<TDbModel>(tableName);
            
            m_logger.WriteDebug("CreateTable Query : " + query);
            SQLiteCommand cmd = new SQLiteCommand(_db);
            
            bool alreadyInTransaction = IsTransaction;
            try
            {
                if (!alreadyInTransaction)
                    BeginTransaction();
                
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();

                if (!alreadyInTransaction)
                    CommitTransaction();
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
                if (!alreadyInTransaction)
                    RollbackTransaction();
                return -1;
            }
            finally
            {
                cmd?.Dispose();
            }
            
            return 0;
        }


        /// <summary>
        /// Entry point for handlers; returns 0 when the table exists or was created, -1 otherwise.
        /// </summary>
        internal int CreateVectorTable<TDbModel>(string tableName)
        {
            return ExecuteCreateVectorTable<TDbModel>(tableName);
        }

        public List<string> GetExistingTableNames()
        {
            return GetExistingTableNames(null);
        }

        /// <summary>
        /// Returns an empty list on failure, never null; only rows of type table are listed, so
        /// views, indexes and triggers are left out.
        /// </summary>
        public List<string> GetExistingTableNames(string? schemaName)
        {
            var tableNames = new List<string>();
            try
            {
                // Blank names fall back to main; a closing bracket is doubled because the schema
                // is placed inside [ ], so "a]b" becomes [a]]b].
                var schema = string.IsNullOrWhiteSpace(schemaName) ? "main" : schemaName.Replace("]", "]]");
                using (var tableNameCmd = new SQLiteCommand($"SELECT name FROM [{schema}].sqlite_master WHERE type = 'table'", _db))
                using (var reader = tableNameCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var tableName = reader["name"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(tableName))
                        {
                            tableNames.Add(tableName);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Exception while loading table names: {ex}");
            }

            return tableNames;
        }
        

        /// <summary>
        /// The name is bound as a parameter and matched against every sqlite_master row, so an
        /// index, view or trigger with that name also gives a positive count.
        /// </summary>
        private int CheckTable(string tableName)
        {
            try
            {
                using (var cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE name = @tableName", _db))
                {
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    object result = cmd.ExecuteScalar();

                    return Convert.ToInt32(result);
                }
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Exception while checking table '{tableName}': {ex}");
                return -1;
            }
        }


        /// <summary>
        /// Always returns 0; ExecuteNonQuery(string) already catches and logs its own failures, so
        /// this catch only sees errors from outside the command.
        /// </summary>
        internal int ExcuteAnalyzeCommand()
        {
            try
            {
                var analyzeCmd = "ANALYZE;";

                ExecuteNonQuery(analyzeCmd);
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
            return 0;
        }

        internal int ExcuteOptimizeCommand()
        {
            try
            {
                var optCmd = "PRAGMA optimize;";
                ExecuteNonQuery(optCmd);
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }

            return 0;
        }

      
        /// <summary>
        /// Returns -1 when the check or execution fails, 0 when the table is missing (nothing to
        /// index) or the indexes were built, and -2 when the model yields no usable index
        /// statement.
        /// </summary>
        internal int CreateIndexQuery<TDbModel>(string tableName) where TDbModel : DbModel
        {
            try
            {
                var tableCheckResult = CheckTable(tableName);
                if (tableCheckResult < 0)
                {
                    return -1;
                }

                if (tableCheckResult == 0)
                {
                    m_logger.WriteDebug("DB : " + _db.FileName + ", Skipping indexes for missing table '" + tableName + "'.");
                    return 0;
                }

                var createIndexQuery = this.GetCreateIndexQuery<TDbModel>(tableName);
                if(!string.IsNullOrEmpty(createIndexQuery))
                {
                    var result = this.ExecuteNonQuery(createIndexQuery + "ANALYZE;");
                    // ExecuteNonQuery reports -1 on failure and a row count otherwise, so any
                    // non-negative count is collapsed to 0.
                    return result < 0 ? result : 0;
                }
                m_logger.WriteError("Query is null or empty");
                return -2;
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
                return -1;
            }
        }

        /// <summary>
        /// Returns an empty string when the model has no usable Index attributes, and whatever was
        /// built so far if reflection throws.
        /// </summary>
        private string GetCreateIndexQuery<TDbModel>(string tableName) where TDbModel : DbModel
        {
            var createIndexQuery = new StringBuilder();

            try
            {
                // 인덱스 속성이 없으면 빈 문자열을 반환합니다. 
                var indexAttributes = typeof(TDbModel).GetCustomAttributes<IndexAttribute>(true);

                // Attributes are read with inherit set to true, so Index attributes declared on
                // base model classes also produce indexes.
                if (indexAttributes.Count() < 1)
                {
                    return createIndexQuery.ToString();
                }

                //속성 정보가 없으면 빈 문자열을 반환합니다.
                var properties = ReflectionHelper.GetPublicProperties<TDbModel>();
                if (properties.Length < 1)
                {
                    return createIndexQuery.ToString();
                }
                
                
                // Column names are compared to property names with the default ordinal comparison,
                // so a name differing only in case makes Except non-empty and the attribute is
                // skipped.
                var propertyNames = properties.Select(x => x.Name);
                
                foreach (var indexAttribute in indexAttributes)
                {
                    //이상한 인덱스 컬럼 키이면 스킵
                    if (indexAttribute.Columns.Length <= 0 || indexAttribute.Columns.Except(propertyNames).Any())
                        continue;
                    
                    // For table events with Index("CamId","Time") this yields "CREATE INDEX IF NOT
                    // EXISTS idx_events_CamId_Time ON events(CamId,Time);" plus a newline, so
                    // callers can append "ANALYZE;" directly.
                    createIndexQuery.AppendLine("CREATE INDEX IF NOT EXISTS idx_" + tableName + "_" + string.Join("_", indexAttribute.Columns) + " ON " + tableName + "(" + string.Join(",", indexAttribute.Columns) + ");");
                    
                }
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
       
            
            return createIndexQuery.ToString();
        }

        public int AddColumn<TDbModel>(string tableName, string columnName, object? defaultValue = null)
            where TDbModel : EventImgModel
        {
            if (!ColumnExists(tableName, columnName))
            {
                var property = ReflectionHelper.GetPublicProperties<TDbModel>().FirstOrDefault(x => x.Name == columnName);
                var type = SQLiteType(property.PropertyType);
                var defaultClause = string.Empty;

                // With defaultValue true the statement ends in " DEFAULT 1"; with null no DEFAULT
                // clause is added, so existing rows get NULL.
                if (defaultValue != null)
                {
                    // 디폴트 값 포맷에 따라 문자열 변환
                    defaultClause = " DEFAULT " + FormatDefaultValue(defaultValue);
                }

                string addCommand = "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + type + defaultClause + ";";

                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(addCommand, _db))
                    {
                        cmd.ExecuteNonQuery();
                        m_logger.WriteDebug($"DB : {_db.FileName}, Column '{columnName}' has been added to the table '{tableName}' with default: {defaultValue}.");
                    }
                }
                catch (System.Exception ex)
                {
                    m_logger.WriteError("DB : " + _db.FileName + ", Error: " + ex.Message);
                    return -1;
                }
            }
            else
            {
                m_logger.WriteDebug("DB : " + _db.FileName + ", Column '" + columnName + "' already exists in the table '" + tableName + "'.");
            }

            return 0;
        }

        /// <summary>
        /// Turns a C# value into a SQL literal: "it's" becomes 'it''s', true becomes 1, a DateTime
        /// becomes a quoted text with second precision and no offset, and a Guid becomes its quoted
        /// default text form.
        /// </summary>
        private string FormatDefaultValue(object value)
        {
            if (value == null)
            {
                return "NULL";
            }

            if (value is string)
            {
                return $"'{value.ToString().Replace("'", "''")}'";
            }
            else if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            else if (value is DateTime)
            {
                DateTime dateTimeValue = (DateTime)value;
                return $"'{dateTimeValue:yyyy-MM-dd HH:mm:ss}'";
            }
            else if (value is Guid)
            {
                Guid guidValue = (Guid)value;
                return $"'{guidValue.ToString()}'";
            }
            else
            {
                return value.ToString();
            }
        }


        private bool ColumnExists(string tableName, string columnName)
        {
            string checkCommand = "SELECT COUNT(*) FROM pragma_table_info(@tableName) WHERE name=@columnName";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(checkCommand, _db))
                {
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    cmd.Parameters.AddWithValue("@columnName", columnName);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                m_logger.WriteError("Error while checking column existence: " + "Query : " + checkCommand + "\n Exception " + e.ToString());
            }

            return false;
        }
        
        /// <summary>
        /// Maps CLR types to SQLite column types by TypeCode; enums map through their underlying
        /// integer type, while DateTime, Char and Byte fall to the default and become TEXT.
        /// </summary>
        internal string SQLiteType(Type t)
        {
            // Returns a format pattern, not a finished type; only BuildVectorTableQuery fills the
            // {0} with the VectorLength dimension.
            if (t == typeof(float[]))
                return "float[{0}]";
            
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.String:
                    return "TEXT";
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return "INTEGER";
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return "REAL";
                case TypeCode.Boolean:
                    return "NUMERIC";
                // Any TypeCode.Object type, such as byte[], is stored as BLOB.
                case TypeCode.Object:
                    return "BLOB";
                default:
                    return "TEXT";
            }
        }
        public int GetDatabaseVersion()
        {
            try
            {
                using (var cmd = new SQLiteCommand("PRAGMA user_version", _db))
                {
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Failed to get version for {this._db.FileName}: " + ex.Message); 
                return -1;
            }
        }

        public int SetDatabaseVersion(int version)
        {
            try
            {
                using (var cmd = new SQLiteCommand($"PRAGMA user_version = {version}", _db))
                {
                    cmd.ExecuteNonQuery();
                }
                return 0;
            }
            catch (System.Exception ex)
            {
                m_logger.WriteError($"Failed to set version for {this._db.FileName}: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// One static logger named after this class, shared by all instances.
        /// </summary>
        static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
