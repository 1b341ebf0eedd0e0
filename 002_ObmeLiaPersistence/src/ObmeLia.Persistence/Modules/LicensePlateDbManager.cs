/*
 * Keeps groups of license plates in a SQLite file and reads them back, using AutoMapper to convert
 * between the GroupItem/LicensePlate objects and the GroupItemModel/LicensePlateModel rows. Most
 * public operations open the file at the stored path, work through a typed table handler, and
 * close the connection in a finally block. GetLicensPlates and GetGroupItemDetails instead reuse a
 * connection that is already open, which lets GetAllGroupItemDetails and LoadGroupItemDetails read
 * plates inside their own open call. Writes follow each object's EntityState and reset handled
 * objects to NoChange. Exceptions are caught and logged rather than thrown to the caller.
 */
using AutoMapper;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Handlers;
using ObmeLia.Persistence.Models;
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ObmeLia.Persistence.Modules
{
    public class LicensePlateDbManager : ILicensePlateDbManager
    {
        #region Private Constants Variables

        /// <summary>
        /// A single connection wrapper shared by every method, so calls made on one instance all
        /// open and close the same connection.
        /// </summary>
        private SQLiteDbManager m_SQLiteDbManager;
        private const string Table_GroupItem = "GroupItem";
        private const string Table_LicensePlate = "LicensePlate";
        /// <summary>
        /// Read by every Open call; SetDBPath changes it for later calls without creating tables in
        /// the new file.
        /// </summary>
        private string _dbPathFullName = "";
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        #endregion Private Constants Variables

        #region Constructors

        public LicensePlateDbManager(string dbPathFullName)
        {
            m_SQLiteDbManager = new SQLiteDbManager();
            _dbPathFullName = dbPathFullName;

            // The mappings must be registered before any Save or Get method calls Mapper.Map.
            AutoMapperHelper.InitializeMapDbModels();

            // Creates the schema when the file is new, because every read method and
            // SaveLicensePlates return early on a freshly created file and never create tables
            // themselves.
            InitializeDatabase();
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// Returns -1 if the file cannot be opened and 0 otherwise; the constructor does not look
        /// at this value.
        /// </summary>
        private int InitializeDatabase()
        {
            bool isNewDb;

            if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDb) < 0)
            {
                return -1;
            }

            try
            {
                if (isNewDb == true)
                {
                    CreateTables();
                }
            }
            finally
            {
                // Closing in finally also runs when CreateTables throws; that exception then
                // leaves the constructor.
                m_SQLiteDbManager.Close();
            }

            return 0;
        }

        /// <summary>
        /// Only the shape of the models decides the columns; GroupItem rows are created before
        /// LicensePlate rows.
        /// </summary>
        private void CreateTables()
        {
            m_SQLiteDbManager.CreateTable<GroupItemModel>(Table_GroupItem);
            m_SQLiteDbManager.CreateTable<LicensePlateModel>(Table_LicensePlate);
        }

        #endregion Private Methods

        #region Interface Implementation

        /// <summary>
        /// Takes effect on the next Open. If the new path points to a file that does not exist yet,
        /// only SaveGroupItem will create its tables.
        /// </summary>
        public void SetDBPath(string path)
        {
            _dbPathFullName = path;
        }

        /// <summary>
        /// Writes the single group row its EntityState asks for and leaves a NoChange group
        /// untouched, though the transaction is still begun and committed. Returns -1 when opening
        /// fails, the handler's negative code when a write fails, and 0 otherwise, including after
        /// a caught and logged exception.
        /// </summary>
        public int SaveGroupItem(GroupItem groupItem)
        {
            int ret = 0;

            try
            {
                bool isNewDb;

                if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDb) < 0)
                {
                    return -1;
                }

                // The only public method that creates tables for a new file, so saving a group can
                // initialise a database that SetDBPath pointed at.
                if (isNewDb == true)
                {
                    CreateTables();
                }

                // The model is mapped before the state is checked; for a new group its Id comes
                // from the insert, not from this mapping.
                var groupModel = AutoMapper.Mapper.Map<GroupItem, GroupItemModel>(groupItem);
                SQLiteDbHandler<GroupItemModel> tableHandler = m_SQLiteDbManager.GetTable<GroupItemModel>(Table_GroupItem);

                m_SQLiteDbManager.BeginTransaction();

                if (groupItem.EntityState == EntityStates.New)
                {
                    int newId = 0;

                    ret = tableHandler.Insert(groupModel, out newId);
                    if (ret < 0)
                    {
                        return ret;
                    }
                    // Example: an insert that yields newId 7 sets Id to 7 and the state to
                    // NoChange, so saving the same object again writes nothing.
                    groupItem.Id = newId;
                    groupItem.EntityState = EntityStates.NoChange;
                }
                else if (groupItem.EntityState == EntityStates.Updated)
                {
                    string whereClause = string.Format("Id = {0}", groupItem.Id);
                    ret = tableHandler.Update(groupModel, whereClause);
                    if (ret < 0)
                    {
                        return ret;
                    }
                    groupItem.EntityState = EntityStates.NoChange;
                }
                else if (groupItem.EntityState == EntityStates.Deleted)
                {
                    string whereClause = string.Format("Id = {0}", groupItem.Id);
                    ret = tableHandler.Delete(whereClause);
                    if (ret < 0)
                    {
                        return ret;
                    }
                    groupItem.EntityState = EntityStates.NoChange;
                }

                m_SQLiteDbManager.CommitTransaction();
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while saving the group item details : {ex}");
            }
            finally
            {
                m_SQLiteDbManager.Close();
            }

            return 0;
        }

        /// <summary>
        /// Applies the plates' pending changes in one transaction, in three passes: deletes, then
        /// inserts, then updates. A failing row marks the result as failed but does not stop the
        /// passes or the commit, so rows that did succeed are kept. New and updated rows take
        /// GroupItemId from groupItem.Id, so a new group must go through SaveGroupItem first to get
        /// its real Id.
        /// </summary>
        public int SaveLicensePlates(GroupItem groupItem)
        {
            bool isSuccess = true;

            try
            {
                bool isNewDb;

                // A freshly created file has no LicensePlate table yet, so it is reported as a
                // failure.
                if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDb) < 0 || isNewDb == true)
                {
                    return -1;
                }

                SQLiteDbHandler<LicensePlateModel> tableHandler = m_SQLiteDbManager.GetTable<LicensePlateModel>(Table_LicensePlate);

                m_SQLiteDbManager.BeginTransaction();

                List<int> deletedLicensePlateId = new List<int>();

                // Each pass filters again by state. Rows handled in an earlier pass are already
                // NoChange, so a new plate is inserted once and not then updated.
                foreach (var licensePlate in groupItem.LicensePlates.Where(s => s.EntityState == EntityStates.Deleted))
                {
                    var plateModel = AutoMapper.Mapper.Map<LicensePlate, LicensePlateModel>(licensePlate);

                    string whereClause = string.Format("Id = {0}", licensePlate.Id);
                    if (tableHandler.Delete(whereClause) < 0)
                    {
                        isSuccess = false;
                    }
                    else
                    {
                        licensePlate.EntityState = EntityStates.NoChange;
                        // Ids are collected so the in-memory list can drop these plates after the
                        // commit; a plate whose delete failed stays in the list marked Deleted.
                        deletedLicensePlateId.Add(licensePlate.Id);
                    }
                }

                foreach (var plate in groupItem.LicensePlates.Where(s => s.EntityState == EntityStates.New))
                {
                    var plateModel = AutoMapper.Mapper.Map<LicensePlate, LicensePlateModel>(plate);
                    // Links the row to its group through the group's current Id.
                    plateModel.GroupItemId = groupItem.Id;

                    int newId = 0;
                    if (tableHandler.Insert(plateModel, out newId) < 0)
                    {
                        isSuccess = false;
                    }
                    else
                    {
                        // The generated key replaces whatever Id the new plate carried.
                        plate.Id = newId;
                        plate.EntityState = EntityStates.NoChange;
                    }
                }

                foreach (var plate in groupItem.LicensePlates.Where(s => s.EntityState == EntityStates.Updated))
                {
                    var plateModel = AutoMapper.Mapper.Map<LicensePlate, LicensePlateModel>(plate);
                    plateModel.GroupItemId = groupItem.Id;

                    string whereClause = string.Format("Id = {0}", plate.Id);
                    if (tableHandler.Update(plateModel, whereClause) < 0)
                    {
                        isSuccess = false;
                    }
                    else
                    {
                        plate.EntityState = EntityStates.NoChange;
                    }
                }

                m_SQLiteDbManager.CommitTransaction();

                if (deletedLicensePlateId.Count > 0)
                {
                    // Removes every plate whose Id is in the list. Example: plates with Ids 3, 5
                    // and 8, where 5 was deleted, leave 3 and 8.
                    groupItem.LicensePlates.RemoveAll(x => deletedLicensePlateId.Contains(x.Id));
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while saving the license plate details : {ex}");
            }
            finally
            {
                m_SQLiteDbManager.Close();
            }

            // A caught exception leaves isSuccess as it was, so only failed row operations lead to
            // -1 here.
            if (!isSuccess)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Returns groups ordered by GroupName, each with its plates loaded. Returns null when the
        /// file cannot be opened or is new, and whatever was collected before an exception
        /// otherwise.
        /// </summary>
        public List<GroupItem> GetAllGroupItemDetails()
        {
            m_logger.WriteDebug("Start");

            List<GroupItem> groupItems = new List<GroupItem>();

            try
            {
                bool isNewDB;

                if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDB) < 0 || isNewDB == true)
                {
                    return null;
                }

                var tableHandler = m_SQLiteDbManager.GetTable<GroupItemModel>(Table_GroupItem);

                // Select yields batches of rows, each a list of models, so two loops flatten them
                // into one list.
                var result = tableHandler.Select("*", "", "ORDER BY GroupName");
                foreach (var data in result)
                {
                    foreach (var groupItemModel in data)
                    {
                        var groupItemData = AutoMapper.Mapper.Map<GroupItemModel, GroupItem>(groupItemModel);
                        // The connection is still open here, so GetLicensPlates skips its own Open
                        // and the finally below closes the connection once.
                        groupItemData.LicensePlates = GetLicensPlates(groupItemData.Id);

                        groupItems.Add(groupItemData);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while saving the license plate details : {ex}");
            }
            finally
            {
                m_SQLiteDbManager.Close();
            }

            return groupItems;
        }

        /// <summary>
        /// Same query as GetAllGroupItemDetails, but without loading plates; LoadGroupItemDetails
        /// can fill them in for one group later.
        /// </summary>
        public List<GroupItem> GetAllGroupItems()
        {
            m_logger.WriteDebug("Start");

            List<GroupItem> groupItems = new List<GroupItem>();

            try
            {
                bool isNewDB;

                if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDB) < 0 || isNewDB == true)
                {
                    return null;
                }

                var tableHandler = m_SQLiteDbManager.GetTable<GroupItemModel>(Table_GroupItem);

                var result = tableHandler.Select("*", "", "ORDER BY GroupName");
                foreach (var data in result)
                {
                    foreach (var groupItemModel in data)
                    {
                        var groupItemData = AutoMapper.Mapper.Map<GroupItemModel, GroupItem>(groupItemModel);
                        groupItems.Add(groupItemData);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while saving the license plate details : {ex}");
            }
            finally
            {
                m_SQLiteDbManager.Close();
            }

            return groupItems;
        }

        /// <summary>
        /// Fills the passed group's plates in place and returns the same instance, unchanged when
        /// the file cannot be opened or is new.
        /// </summary>
        public GroupItem LoadGroupItemDetails(GroupItem groupItem)
        {
            m_logger.WriteDebug("Start");

            try
            {
                bool isNewDB;

                if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDB) < 0 || isNewDB == true)
                {
                    return groupItem;
                }

                groupItem.LicensePlates = GetLicensPlates(groupItem.Id);
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while saving the license plate details : {ex}");
            }
            finally
            {
                m_SQLiteDbManager.Close();
            }

            return groupItem;
        }

        /// <summary>
        /// Reports true when another row already uses this group's name. Rows with the same Id are
        /// excluded, so a group does not count as its own duplicate. Returns false on a new file or
        /// an error, so a failed check cannot be told apart from "no duplicate".
        /// </summary>
        public bool CheckForDuplicateGroupName(GroupItem groupItem)
        {
            m_logger.WriteDebug("Start");

            try
            {
                bool isNewDB;

                if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDB) < 0 || isNewDB == true)
                {
                    return false;
                }

                var tableHandler = m_SQLiteDbManager.GetTable<GroupItemModel>(Table_GroupItem);

                // Example: for Id 2 and name A'B the clause is Id != 2 AND GroupName = 'A''B';
                // doubling the quote keeps it inside the SQL string literal. A null name formats
                // as an empty string, so it matches only ''.
                string whereClause = string.Format("{0} != {1} AND {2} = '{3}'", nameof(GroupItemModel.Id), groupItem.Id, nameof(GroupItemModel.GroupName), groupItem.GroupName?.Replace("'", "''"));

                var dataCount = tableHandler.Count(whereClause);
                if (dataCount > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while checking duplicate group name : {ex}");
            }
            finally
            {
                m_SQLiteDbManager.Close();
            }

            return false;
        }

        #endregion Interface Implementation

        #region Public Methods

        /// <summary>
        /// Reuses the caller's open connection when there is one and does not close it itself,
        /// leaving that to the caller's finally block. Returns an empty list when nothing is found,
        /// the file is new, or an error is logged.
        /// </summary>
        private List<LicensePlate> GetLicensPlates(int groupItemId)
        {
            m_logger.WriteDebug("Start");

            List<LicensePlate> licensePlates = new List<LicensePlate>();

            try
            {
                if (!m_SQLiteDbManager.IsConnected)
                {
                    bool isNewDB;

                    if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDB) < 0 || isNewDB == true)
                    {
                        return licensePlates;
                    }
                }

                SQLiteDbHandler<LicensePlateModel> tableHandler = m_SQLiteDbManager.GetTable<LicensePlateModel>(Table_LicensePlate);

                // Selects every plate row whose GroupItemId equals the given group's Id.
                var whereClause = string.Format("{0} = {1}", nameof(LicensePlateModel.GroupItemId), groupItemId);
                var executionResult = tableHandler.Select("*", whereClause, "");
                if(executionResult != null)
                {
                    foreach (var data in executionResult)
                    {
                        licensePlates.AddRange(AutoMapper.Mapper.Map<List<LicensePlateModel>, List<LicensePlate>>(data));
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while fetching the license plate details : {ex}");
            }

            return licensePlates;
        }

        /// <summary>
        /// Finds the groups that contain a plate with the given number, using an inner join. A
        /// group is listed once per matching plate row, so one that holds the number twice appears
        /// twice. Only Id and GroupName are selected, so the other mapped fields keep the values
        /// AutoMapper gives them.
        /// </summary>
        public List<GroupItem> GetGroupItemDetails(string licensePlateNumber)
        {
            m_logger.WriteDebug("Start");

            List<GroupItem> groupItemList = new List<GroupItem>();

            try
            {
                if (!m_SQLiteDbManager.IsConnected)
                {
                    bool isNewDB;

                    if (m_SQLiteDbManager.Open(_dbPathFullName, false, out isNewDB) < 0 || isNewDB == true)
                    {
                        return groupItemList;
                    }
                }

                SQLiteDbHandler<GroupItemModel> tableHandler = m_SQLiteDbManager.GetTable<GroupItemModel>(Table_GroupItem);

                // Id is qualified with the table name because both tables have an Id column.
                var columnsName = $"{Table_GroupItem}.{nameof(GroupItemModel.Id)}, {nameof(GroupItemModel.GroupName)}";
                // Passed to the handler as the source of the query, so the where clause below can
                // filter on plate columns.
                var joinQuery = $" {Table_GroupItem} INNER JOIN {Table_LicensePlate} ON {Table_GroupItem}.{nameof(GroupItemModel.Id)} = {Table_LicensePlate}.{nameof(LicensePlateModel.GroupItemId)}";
                // The quotes in the number are doubled, as in the duplicate-name check, so an
                // apostrophe stays inside the literal.
                var whereCluase = $"{nameof(LicensePlateModel.LicensePlateNumber)} = '{licensePlateNumber?.Replace("'", "''")}'";

                var executionResult = tableHandler.SelectWithJoin(columnsName, joinQuery, whereCluase);
                if (executionResult != null)
                {
                    foreach (var data in executionResult)
                    {
                        groupItemList.AddRange(AutoMapper.Mapper.Map<List<GroupItemModel>, List<GroupItem>>(data));
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while fetching the license plate details : {ex}");
            }

            return groupItemList;
        }

        #endregion Public Methods
    }
}
