/*
 * Stores AI camera events in two places: per-type tables reached through one shared connection
 * factory and a set of handler objects, and per-day SQLite files kept under a root folder given to
 * SetDBPath. The constructor builds the factory and handlers and registers the Dapper date handler
 * and the AutoMapper maps that every write and read depends on, so it must run before any Add,
 * Update or query call. SetDatabaseInformation later pushes connection settings into the factory
 * that every handler shares. Add methods map an AICameraEvent to a type-specific model and insert
 * it. AddObjectInfo writes image records into a day file chosen from the event's camera and date.
 * GetAllEventsWithFilters walks those day files backwards from the end date and streams matching
 * rows in batches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using AICameraCommon.Filters;
using AICameraCommon.Models;
using AICameraServer.Persistence.Contracts;
using AICameraServer.Persistence.Handlers;
using AICameraServer.Persistence.Models;
using Dapper;
using DapperExtensions;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Plugin.Objects;
using PriviTec.Log;

namespace AICameraServer.Persistence.Modules
{
    public class DbManager : DatabaseManager, IDbManager
    {
        /// <summary>
        /// One static logger for the class. Every caught exception in this class goes to it instead
        /// of reaching the caller.
        /// </summary>
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The only connection factory. Every handler below gets this same instance, so one
        /// UpdateInformation call in SetDatabaseInformation changes the connection settings for all
        /// of them.
        /// </summary>
        IConnectionFactory m_connectionFactory;

        /// <summary>
        /// One handler per event table. Each call passes its table name, for example
        /// "AICameraPersonEventModel", together with the model it inserts, updates, selects or
        /// deletes.
        /// </summary>
        AICameraPersonEventHandler m_aicameraPersonEventHandler;
        AICameraFaceEventHandler m_aicameraFaceEventHandler;

        AICameraVehicleEventHandler m_aicameraVehicleEventHandler;
        AICameraLicensePlateEventHandler m_aicameraLicensePlateEventHandler;

        AICameraFFEventHandler m_aicameraFFEventHandler;
        AICameraWDEventHandler m_aicameraWDEventHandler;
        AICameraWisePackEventHandler m_aicameraWisePackEventHandler;

        /// <summary>
        /// Used only by AddObjectInfo for writes. Searches create their own instance for each day
        /// file, so reads never reuse this open handle.
        /// </summary>
        SQLiteDbManager m_SQLiteDbManager;
        /// <summary>
        /// Root folder of the per-day SQLite files. It stays empty until SetDBPath is called, so
        /// GetDBPathName and GetLstDBPathName build paths that start with a backslash before then.
        /// </summary>
        private string _path = "";
        
        public DbManager()
        {
            // The factory starts without configuration. It gets its connection details only when
            // the host calls SetDatabaseInformation, so GetStatus and the handler calls depend on
            // that call happening first.
            m_connectionFactory = new ConnectionFactory(null);

            //Map datetime column to custom format.
            SqlMapper.AddTypeHandler(new Helpers.DateTimeTypeHandler());

            // Every handler gets the same factory reference, so none of them keeps its own
            // connection settings.
            m_aicameraPersonEventHandler = new AICameraPersonEventHandler(m_connectionFactory);
            m_aicameraFaceEventHandler = new AICameraFaceEventHandler(m_connectionFactory);
            m_aicameraVehicleEventHandler = new AICameraVehicleEventHandler(m_connectionFactory);
            m_aicameraLicensePlateEventHandler = new AICameraLicensePlateEventHandler(m_connectionFactory);
            m_aicameraFFEventHandler = new AICameraFFEventHandler(m_connectionFactory);
            m_aicameraWDEventHandler = new AICameraWDEventHandler(m_connectionFactory);
            m_aicameraWisePackEventHandler = new AICameraWisePackEventHandler(m_connectionFactory);

            m_SQLiteDbManager = new SQLiteDbManager();

            // AutoMapper.Mapper.Initialize sets up the static mapper. Each Map call in this class
            // works only after this has run.
            InitializeMapDbModels();
        }

        /// <summary>
        /// Runs CheckAndCreateTable on the FF and WD handlers, in that order. An exception is only
        /// logged, so when the FF call throws, the WD call is skipped.
        /// </summary>
        public void CheckAndCreateTable()
        {
            try
            {
                m_aicameraFFEventHandler.CheckAndCreateTable("AICameraFFEventModel");
                m_aicameraWDEventHandler.CheckAndCreateTable("AICameraWDEventModel");

            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Exception {ex}");
            }
        }
        /// <summary>
        /// Replaces every "DATABASE_NAME" placeholder in the embedded creation script with the
        /// given name, so a database called "Events" turns each placeholder into "Events".
        /// </summary>
        public override string GetSpecificCreationScript(string databaseName)
        {
            return Scripts.Resources.CreateDatabase.Replace("DATABASE_NAME", databaseName);
        }

        /// <summary>
        /// Forwards the configuration to the shared factory, so every handler uses the new settings
        /// on its next connection.
        /// </summary>
        public override void SetDatabaseInformation(DatabaseConfiguration databaseConfiguration)
        {
            m_connectionFactory.UpdateInformation(databaseConfiguration);
        }

        /// <summary>
        /// Reports a single threshold named "Regular". The host later passes that name and a
        /// retention period back into DatabaseCleanup.
        /// </summary>
        public override IEnumerable<DatabaseCleanupThreshold> GetDatabaseCleanupThresholds()
        {
            yield return new DatabaseCleanupThreshold("Regular", "Regular Cleanup", true, 90);
        }

        /// <summary>
        /// Only the "Regular" name triggers deletion, and any other name does nothing. For each
        /// handler the cutoff is the current UTC time minus retentionPeriod days, so 90 gives a
        /// cutoff 90 days ago. Each line reads UtcNow again, so the seven cutoffs can differ by the
        /// time the earlier deletes took.
        /// </summary>
        public override void DatabaseCleanup(string name, int retentionPeriod)
        {
            if (name == "Regular")
            {
                m_aicameraPersonEventHandler.DeleteWithRetentionDatetime(DateTime.UtcNow.AddDays(-retentionPeriod), "AICameraPersonEventModel");
                m_aicameraFaceEventHandler.DeleteWithRetentionDatetime(DateTime.UtcNow.AddDays(-retentionPeriod), "AICameraFaceEventModel");
                m_aicameraVehicleEventHandler.DeleteWithRetentionDatetime(DateTime.UtcNow.AddDays(-retentionPeriod), "AICameraVehicleEventModel");
                m_aicameraLicensePlateEventHandler.DeleteWithRetentionDatetime(DateTime.UtcNow.AddDays(-retentionPeriod), "AICameraLicensePlateEventModel");
                m_aicameraFFEventHandler.DeleteWithRetentionDatetime(DateTime.UtcNow.AddDays(-retentionPeriod), "AICameraFFEventModel");
                m_aicameraWDEventHandler.DeleteWithRetentionDatetime(DateTime.UtcNow.AddDays(-retentionPeriod), "AICameraWDEventModel");
                m_aicameraWisePackEventHandler.DeleteWithRetentionDatetime(DateTime.UtcNow.AddDays(-retentionPeriod), "AICameraWisePackEventModel");
            }
        }

        /// <summary>
        /// Creates a two-way map between AICameraEvent and each stored model. Add and Update use
        /// the forward direction. The reverse EventImgModel map turns search results back into
        /// events.
        /// </summary>
        private void InitializeMapDbModels()
        {
            AutoMapper.Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<AICameraEvent, AICameraPersonEventModel>();
                cfg.CreateMap<AICameraPersonEventModel, AICameraEvent>();

                cfg.CreateMap<AICameraEvent, AICameraFaceEventModel>();
                cfg.CreateMap<AICameraFaceEventModel, AICameraEvent>();

                cfg.CreateMap<AICameraEvent, AICameraVehicleEventModel>();
                cfg.CreateMap<AICameraVehicleEventModel, AICameraEvent>();

                cfg.CreateMap<AICameraEvent, AICameraLicensePlateEventModel>();
                cfg.CreateMap<AICameraLicensePlateEventModel, AICameraEvent>();

                cfg.CreateMap<AICameraEvent, AICameraFFEventModel>();
                cfg.CreateMap<AICameraFFEventModel, AICameraEvent>();

                cfg.CreateMap<AICameraEvent, AICameraWDEventModel>();
                cfg.CreateMap<AICameraWDEventModel, AICameraEvent>();

                cfg.CreateMap<AICameraEvent, AICameraWisePackEventModel>();
                cfg.CreateMap<AICameraWisePackEventModel, AICameraEvent>();

                cfg.CreateMap<AICameraEvent, EventImgModel>();
                cfg.CreateMap<EventImgModel, AICameraEvent>();
            });

        }

        /// <summary>
        /// Ready only means that getting a connection and disposing it threw nothing. Any
        /// exception, including one caused by missing configuration, is reported as Error and is
        /// not logged.
        /// </summary>
        public DbStatus GetStatus()
        {
            try
            {
                using (var conn = m_connectionFactory.GetNewConnection())
                {
                    return DbStatus.Ready;
                }
            }
            catch (Exception)
            {
                return DbStatus.Error;
            }
        }

        /// <summary>
        /// Stores the root and creates it right away, so later writes can build day-file paths
        /// under it. An empty path makes Directory.CreateDirectory throw ArgumentException, and
        /// that exception reaches the caller.
        /// </summary>
        public void SetDBPath(string path)
        {
            _path = path;
            CreateDirectory();
        }
        private void CreateDirectory()
        {
            // Directory.CreateDirectory also creates any missing parent folders, so a nested root
            // such as a folder two levels below an existing drive folder is created in one call.
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }
        }

        /// <summary>
        /// Builds
        /// &lt;root&gt;\&lt;CameraName&gt;\&lt;year&gt;\&lt;month&gt;\&lt;day&gt;\pluginDB.db.
        /// Month and day are plain ints with no zero padding, so an event on the 5th day of month 3
        /// by camera "Cam1" goes to &lt;root&gt;\Cam1\&lt;year&gt;\3\5\pluginDB.db.
        /// </summary>
        private string GetDBPathName(AICameraEvent aiCameraEvent)
        {
            return $"{_path}\\{aiCameraEvent.CameraName}\\{aiCameraEvent.EventDateTime.Year}\\{aiCameraEvent.EventDateTime.Month}\\{aiCameraEvent.EventDateTime.Day}\\pluginDB.db";
        }

        /// <summary>
        /// Returns one day-file path per calendar day from the end day back to the start day,
        /// newest first. Example: a start on day 10 at 22:00 and an end on day 12 at 01:00 give the
        /// paths for days 12, 11 and 10, in that order. Only the dates are compared, so a range
        /// within one day gives one path. If the end date is before the start date, the list is
        /// empty. The folder comes from the camera Guid's string form.
        /// </summary>
        private List<string> GetLstDBPathName(Guid camGuid, DateTime startDateTime, DateTime endDateTime)
        {
            var lstDbName = new List<string>();

            // Kiểm tra sự kiện giảm từng ngày được thực hiện nếu startTime và endTime khác ngày
            for (DateTime indexTime = endDateTime; DateTime.Compare(startDateTime.Date, indexTime.Date) <= 0; indexTime = indexTime.AddDays(-1))
            {
                // Uses the same unpadded year, month and day layout as GetDBPathName, so both
                // methods must build folder names the same way for a day's file to be found.
                var lstDbPath =
                    $"{_path}\\{camGuid}\\{indexTime.Year}\\{indexTime.Month}\\{indexTime.Day}\\pluginDB.db";
                lstDbName.Add(lstDbPath);
            }

            return lstDbName;
        }

        /// <summary>
        /// Maps the event to the person model and inserts it. The handler's id is stored before the
        /// check, so a failed insert returns whatever value below 1 the handler produced. An
        /// exception thrown during mapping or inside the handler leaves the result at 0. Every
        /// failure is logged and not thrown, so callers must treat any result below 1 as a failure.
        /// </summary>
        public int AddPersonEvent(AICameraEvent aicameraEvent)
        {
            int id = 0;

            try
            {
                var personEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraPersonEventModel>(aicameraEvent);

                id = m_aicameraPersonEventHandler.Insert(personEventModel);

                // Row ids start at 1, so any value below 1 is treated as a failed insert. The
                // throw only sends control to the logging catch below.
                if (id < 1)
                {
                    throw new DataException("Add event: Insert did not return valid index");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while adding event to the table {ex}");
            }

            return id;
        }

        /// <summary>
        /// Same flow as AddPersonEvent, but for the face table. The return value follows the same
        /// rules: the handler's id, or 0 when an exception came before it.
        /// </summary>
        public int AddFaceEvent(AICameraEvent aicameraEvent)
        {
            int id = 0;

            try
            {
                var faceEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraFaceEventModel>(aicameraEvent);

                id = m_aicameraFaceEventHandler.Insert(faceEventModel);

                if (id < 1)
                {
                    throw new DataException("Add event: Insert did not return valid index");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while adding event to the table {ex}");
            }

            return id;
        }

        /// <summary>
        /// Same flow as AddPersonEvent, but for the vehicle table and its model.
        /// </summary>
        public int AddVehicleEvent(AICameraEvent aicameraEvent)
        {
            int id = 0;

            try
            {
                var vehicleEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraVehicleEventModel>(aicameraEvent);

                id = m_aicameraVehicleEventHandler.Insert(vehicleEventModel);

                if (id < 1)
                {
                    throw new DataException("Add event: Insert did not return valid index");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while adding event to the table {ex}");
            }

            return id;
        }

        /// <summary>
        /// Same flow as AddPersonEvent, but for the license plate table and its model.
        /// </summary>
        public int AddLicensePlateEvent(AICameraEvent aicameraEvent)
        {
            int id = 0;

            try
            {
                var licencePlateEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraLicensePlateEventModel>(aicameraEvent);

                id = m_aicameraLicensePlateEventHandler.Insert(licencePlateEventModel);

                if (id < 1)
                {
                    throw new DataException("Add event: Insert did not return valid index");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while adding event to the table {ex}");
            }

            return id;
        }

        /// <summary>
        /// Same flow as AddPersonEvent, but for the FF table. This is also one of the two tables
        /// that CheckAndCreateTable prepares.
        /// </summary>
        public int AddFFEvent(AICameraEvent aicameraEvent)
        {
            int id = 0;

            try
            {
                var ffEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraFFEventModel>(aicameraEvent);

                id = m_aicameraFFEventHandler.Insert(ffEventModel);

                if (id < 1)
                {
                    throw new DataException("Add event: Insert did not return valid index");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while adding event to the table {ex}");
            }

            return id;
        }

        /// <summary>
        /// Same flow as AddPersonEvent, but for the WD table. This is also one of the two tables
        /// that CheckAndCreateTable prepares.
        /// </summary>
        public int AddWDEvent(AICameraEvent aicameraEvent)
        {
            int id = 0;

            try
            {
                var wdEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraWDEventModel>(aicameraEvent);

                id = m_aicameraWDEventHandler.Insert(wdEventModel);

                if (id < 1)
                {
                    throw new DataException("Add event: Insert did not return valid index");
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while adding event to the table {ex}");
            }

            return id;
        }

        /// <summary>
        /// Writes the event as an EventImgModel into its camera's day file, in a table chosen from
        /// the event type. Returns -1 if the file cannot be opened and otherwise the value returned
        /// by Insert. An exception during mapping leaves the result at 0, and it is logged rather
        /// than thrown.
        /// </summary>
        public int AddObjectInfo(AICameraEvent aiCameraEvent)
        {
            string tableName = "";
            // The switch is case-sensitive. "WisenetRoadAI Vehicle" is stored in the "RoadAI"
            // table, which is what the FF-group search reads. Any type that is not listed,
            // including null, falls through to "WiseDetector".
            switch (aiCameraEvent.EventType)
            {
                case "Person":
                    tableName = "Person";
                    break;
                case "Face":
                    tableName = "Face";
                    break;
                case "Vehicle":
                    tableName = "Vehicle";
                    break;
                case "LicensePlate":
                    tableName = "LicensePlate";
                    break;
                case "WisenetRoadAI Vehicle":
                    tableName = "RoadAI";
                    break;
                case "WisePack":
                    tableName = "WisePack";
                    break;
                default:
                    tableName = "WiseDetector";
                    break;
            }

            int result = 0;
            try
            {
                // The target file is chosen from the event's CameraName and EventDateTime, so two
                // events from the same camera on the same day share one file.
                string imageDB = GetDBPathName(aiCameraEvent);
                if (m_SQLiteDbManager.Open(imageDB) < 0)
                {
                    return -1;
                }

                var eventImgModel 
                    = AutoMapper.Mapper.Map<AICameraEvent, EventImgModel>(aiCameraEvent);
                result = m_SQLiteDbManager.GetTable<Models.EventImgModel>(tableName)
                    .Insert(eventImgModel);
                // A negative Insert result is logged through the catch below. result still holds
                // that negative value, so the caller sees it.
                if (result < 0)
                {
                    throw new DataException("Add event image : Insert did not return valid index");
                }
                m_SQLiteDbManager.Close();
            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while adding event image to the table {ex}");
            }

            return result;
        }

        /// <summary>
        /// An iterator method, so nothing runs until the caller enumerates it. Each yielded item is
        /// one batch from the SQLite Select, converted to events. The camera order follows
        /// selectedCameras, and within each camera the days run from newest to oldest.
        /// </summary>
        public IEnumerable<List<AICameraEvent>> GetAllEventsWithFilters(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, AICameraReportFilter filter, int maxResultCount)
        {
            // The first checked flag wins, in the order person, face, vehicle, license plate, FF
            // group, WD, WisePack. The FF group reads the "RoadAI" table that AddObjectInfo fills
            // for "WisenetRoadAI Vehicle" events.
            string strTypeTable = "";
            if (filter.IsCheckedPerson)
            {
                strTypeTable = "Person";
            }
            else if (filter.IsCheckedFace)
            {
                strTypeTable = "Face";
            }
            else if (filter.IsCheckedVehicle)
            {
                strTypeTable = "Vehicle";
            }
            else if (filter.IsCheckedLicensePlate)
            {
                strTypeTable = "LicensePlate";
            }
            else if (filter.IsCheckedFFGroup)
            {
                strTypeTable = "RoadAI";
            }
            else if (filter.IsCheckedWDEvent)
            {
                strTypeTable = "WiseDetector";
            }
            else if (filter.IsCheckedWisePack)
            {
                strTypeTable = "WisePack";
            }

            foreach (Guid selectedCamera in selectedCameras)
            {
                var lstDbName = GetLstDBPathName(selectedCamera, startDateTime, endDateTime);
                for (int i = 0; i < lstDbName.Count; i++)
                {
                    // Each day file gets its own manager, which the finally block closes. This
                    // also happens when the caller stops enumerating early, because disposing the
                    // iterator runs pending finally blocks.
                    var sqliteDbManagerforSearch = new SQLiteDbManager();
                    try
                    {
                        // Only the day folder is checked, not the file itself, so days with no
                        // folder are skipped without an open attempt or a log entry.
                        if (CheckExist(lstDbName[i]))
                        {
                            // A failed open throws out of the iterator to the caller. The finally
                            // block still closes the manager first.
                            if (sqliteDbManagerforSearch.Open(lstDbName[i]) < 0)
                            {
                                throw new DataException("Get event image: Cannot open db.");
                            }

                            string eventTimeStr = "";
                            string startTimeStr = "00:00:00";
                            string endTimeStr = "23:59:59";
                            // Index 0 is the end day, because GetLstDBPathName lists newest first,
                            // so only that day is cut off at the end time. The last index is the
                            // start day and gets the start time. A single-day range gets both.
                            if (i == 0)
                            {
                                endTimeStr = endDateTime.ToString("HH:mm:ss");
                            }
                            else
                            {
                                endTimeStr = "23:59:59";
                            }

                            if (i == lstDbName.Count - 1)
                            {
                                startTimeStr = startDateTime.ToString("HH:mm:ss");
                            }
                            else
                            {
                                startTimeStr = "00:00:00";
                            }

                            // Compares EventTime as text against zero-padded 24-hour "HH:mm:ss"
                            // bounds, and that format makes text order match time order. Example:
                            // a start at 22:00 on the start day gives "EventTime >= '22:00:00' and
                            // EventTime <= '23:59:59'". The ORDER BY is added onto the same
                            // string, so newest ids come first.
                            eventTimeStr = "EventTime >= " + "'" + startTimeStr + "'" 
                                + " and EventTime <= " + "'" + endTimeStr + "'";
                            eventTimeStr += " ORDER BY Id DESC";

                            IEnumerator<List<EventImgModel>> eventListIterator;

                            // A failure to get the table or start the Select is logged, and then
                            // that day is skipped. The continue still runs the finally block, so
                            // the file is closed.
                            try
                            {
                                var eventListEnum = sqliteDbManagerforSearch.GetTable<Models.EventImgModel>(strTypeTable).Select("*", eventTimeStr, "");
                                eventListIterator = eventListEnum.GetEnumerator();
                            }
                            catch (Exception ex)
                            {
                                m_logger.WriteError($"Get event image: GetTable func did not return valid value: {lstDbName[i]} {strTypeTable} \nexception {ex}");
                                continue;
                            }

                            if (eventListIterator != null)
                            {
                                // MoveNext sits in its own try because C# does not allow yield
                                // return inside a try that has a catch. This way a read error can
                                // be logged and the loop left while the yield stays outside the
                                // catch.
                                for (bool hasNext = true; hasNext;)
                                {
                                    try
                                    {
                                        hasNext = eventListIterator.MoveNext();
                                    }
                                    catch (Exception ex)
                                    {
                                        m_logger.WriteError($"Get event image: Select func did not return valid values: {lstDbName[i]} {strTypeTable} \nexception {ex}");
                                        break;
                                    }
                                    
                                    if (hasNext)
                                    {
                                        // Uses the reverse EventImgModel map from
                                        // InitializeMapDbModels, so each stored row becomes an
                                        // AICameraEvent.
                                        List<AICameraEvent> aiCameraEvents = AutoMapper.Mapper.Map<List<EventImgModel>, List<AICameraEvent>>(eventListIterator.Current);

                                        yield return aiCameraEvents;
                                    }
                                }

                                eventListIterator.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        sqliteDbManagerforSearch.Close();
                    }
                }
                // Clears the list only after every day for this camera is done. The next camera
                // gets a new list from GetLstDBPathName.
                lstDbName.Clear();
            }
        }

        /// <summary>
        /// Returns true when the file's parent directory exists. Path.GetDirectoryName throws on
        /// malformed paths, and that case is reported as false.
        /// </summary>
        private bool CheckExist(string dbName)
        {
            try
            {
                var path = Path.GetDirectoryName(dbName);
                return Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the person table name and a single camera to the handler's query. Filtering by
        /// camera and time happens inside the handler.
        /// </summary>
        private IEnumerable<AICameraPersonEventModel> GetPersonEvent(Guid selectedCamera, DateTime startDateTime, DateTime endDateTime)
        {
            return m_aicameraPersonEventHandler.SelectQuery("AICameraPersonEventModel", selectedCamera, startDateTime, endDateTime);
        }

        /// <summary>
        /// Multi-camera form of the same query, with a result limit given by maxResultCount.
        /// </summary>
        private IEnumerable<AICameraPersonEventModel> GetPersonEvent(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, int maxResultCount)
        {
            return m_aicameraPersonEventHandler.SelectQuery("AICameraPersonEventModel", selectedCameras, startDateTime, endDateTime, maxResultCount);
        }

        /// <summary>
        /// Single-camera query on the face table, passed straight to the face handler.
        /// </summary>
        private IEnumerable<AICameraFaceEventModel> GetFaceEvent(Guid selectedCamera, DateTime startDateTime, DateTime endDateTime)
        {
            return m_aicameraFaceEventHandler.SelectQuery("AICameraFaceEventModel", selectedCamera, startDateTime, endDateTime);
        }

        /// <summary>
        /// Multi-camera query on the face table, with the maxResultCount limit.
        /// </summary>
        private IEnumerable<AICameraFaceEventModel> GetFaceEvent(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, int maxResultCount)
        {
            return m_aicameraFaceEventHandler.SelectQuery("AICameraFaceEventModel", selectedCameras, startDateTime, endDateTime, maxResultCount);
        }

        /// <summary>
        /// Single-camera query on the vehicle table, passed straight to the vehicle handler.
        /// </summary>
        private IEnumerable<AICameraVehicleEventModel> GetVehicleEvent(Guid selectedCamera, DateTime startDateTime, DateTime endDateTime)
        {
            return m_aicameraVehicleEventHandler.SelectQuery("AICameraVehicleEventModel", selectedCamera, startDateTime, endDateTime);
        }

        /// <summary>
        /// Multi-camera query on the vehicle table, with the maxResultCount limit.
        /// </summary>
        private IEnumerable<AICameraVehicleEventModel> GetVehicleEvent(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, int maxResultCount)
        {
            return m_aicameraVehicleEventHandler.SelectQuery("AICameraVehicleEventModel", selectedCameras, startDateTime, endDateTime, maxResultCount);
        }

        /// <summary>
        /// Single-camera query on the license plate table, passed straight to its handler.
        /// </summary>
        private IEnumerable<AICameraLicensePlateEventModel> GetLicensePlateEvent(Guid selectedCamera, DateTime startDateTime, DateTime endDateTime)
        {
            return m_aicameraLicensePlateEventHandler.SelectQuery("AICameraLicensePlateEventModel", selectedCamera, startDateTime, endDateTime);
        }

        /// <summary>
        /// Multi-camera query on the license plate table, with the maxResultCount limit.
        /// </summary>
        private IEnumerable<AICameraLicensePlateEventModel> GetLicensePlateEvent(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, int maxResultCount)
        {
            return m_aicameraLicensePlateEventHandler.SelectQuery("AICameraLicensePlateEventModel", selectedCameras, startDateTime, endDateTime, maxResultCount);
        }

        /// <summary>
        /// Single-camera query on the FF table, passed straight to the FF handler.
        /// </summary>
        private IEnumerable<AICameraFFEventModel> GetFFEvent(Guid selectedCamera, DateTime startDateTime, DateTime endDateTime)
        {
            return m_aicameraFFEventHandler.SelectQuery("AICameraFFEventModel", selectedCamera, startDateTime, endDateTime);
        }

        /// <summary>
        /// Multi-camera query on the FF table, with the maxResultCount limit.
        /// </summary>
        private IEnumerable<AICameraFFEventModel> GetFFEvent(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, int maxResultCount)
        {
            return m_aicameraFFEventHandler.SelectQuery("AICameraFFEventModel", selectedCameras, startDateTime, endDateTime, maxResultCount);
        }

        /// <summary>
        /// Single-camera query on the WD table, passed straight to the WD handler.
        /// </summary>
        private IEnumerable<AICameraWDEventModel> GetWDEvent(Guid selectedCamera, DateTime startDateTime, DateTime endDateTime)
        {
            return m_aicameraWDEventHandler.SelectQuery("AICameraWDEventModel", selectedCamera, startDateTime, endDateTime);
        }

        /// <summary>
        /// Multi-camera query on the WD table, with the maxResultCount limit.
        /// </summary>
        private IEnumerable<AICameraWDEventModel> GetWDEvent(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime, int maxResultCount)
        {
            return m_aicameraWDEventHandler.SelectQuery("AICameraWDEventModel", selectedCameras, startDateTime, endDateTime, maxResultCount);
        }

        /// <summary>
        /// Asks the WD handler for the object types found on the selected cameras in the time
        /// range. GetAllObjectTypesWithFilters is the only caller.
        /// </summary>
        private IEnumerable<string> GetWDObjectTypesWithManyCameras(IList<Guid> selectedCameras, DateTime startDateTime, DateTime endDateTime)
        {
            return m_aicameraWDEventHandler.GetObjectTypesWithManyCamerasQuery("AICameraWDEventModel", selectedCameras, startDateTime, endDateTime);
        }

        /// <summary>
        /// Maps the event to the model for the checked type and updates that table. The person flag
        /// is tested on its own. Of the remaining flags, only the first checked one is handled, in
        /// the order face, vehicle, license plate, FF group, WD, WisePack. The result is that of
        /// the last update run, false when no flag is set, and false after any logged exception.
        /// </summary>
        public bool UpdateEvent(AICameraEvent aicameraEvent, AICameraReportFilter filter)
        {
            bool isUpdated = false;

            try
            {


                if (filter.IsCheckedPerson)
                {
                    var personEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraPersonEventModel>(aicameraEvent);

                    isUpdated = m_aicameraPersonEventHandler.Update(personEventModel);

                    // A false update result is turned into an exception so that it gets logged by
                    // the catch at the end of the method.
                    if (!isUpdated)
                    {
                        throw new DataException("Update person event: Update did not return valid result");
                    }
                }

                if (filter.IsCheckedFace)
                {
                    var faceEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraFaceEventModel>(aicameraEvent);

                    isUpdated = m_aicameraFaceEventHandler.Update(faceEventModel);

                    if (!isUpdated)
                    {
                        throw new DataException("Update face event: Update did not return valid result");
                    }
                }
                else if (filter.IsCheckedVehicle)
                {
                    var vehicleEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraVehicleEventModel>(aicameraEvent);

                    isUpdated = m_aicameraVehicleEventHandler.Update(vehicleEventModel);

                    if (!isUpdated)
                    {
                        throw new DataException("Update vehicle event: Update did not return valid result");
                    }
                }
                else if (filter.IsCheckedLicensePlate)
                {
                    var licensePlateEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraLicensePlateEventModel>(aicameraEvent);

                    isUpdated = m_aicameraLicensePlateEventHandler.Update(licensePlateEventModel);

                    if (!isUpdated)
                    {
                        throw new DataException("Update license plate event: Update did not return valid result");
                    }
                }
                else if (filter.IsCheckedFFGroup)
                {
                    var ffEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraFFEventModel>(aicameraEvent);

                    isUpdated = m_aicameraFFEventHandler.Update(ffEventModel);

                    if (!isUpdated)
                    {
                        throw new DataException("Update FF event: Update did not return valid result");
                    }
                }
                else if (filter.IsCheckedWDEvent)
                {
                    var wdEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraWDEventModel>(aicameraEvent);

                    isUpdated = m_aicameraWDEventHandler.Update(wdEventModel);

                    if (!isUpdated)
                    {
                        throw new DataException("Update WD event: Update did not return valid result");
                    }
                }
                else if(filter.IsCheckedWisePack)
                {
                    var wisePackEventModel = AutoMapper.Mapper.Map<AICameraEvent, AICameraWisePackEventModel>(aicameraEvent);

                    isUpdated = m_aicameraWisePackEventHandler.Update(wisePackEventModel);

                    if (!isUpdated)
                    {
                        throw new DataException("Update WisePack event: Update did not return valid result");
                    }
                }


            }
            catch (Exception ex)
            {
                m_logger.WriteError($"Error while updating event to the table {ex}");
            }

            return isUpdated;
        }

        public void DatabaseCleanup(int retentionPeriod)
        {
            
        }

        public void DeleteWithRetentionTimestamp(DateTime retentionTimeStamp)
        {
            
        }

        /// <summary>
        /// Only the WD flag produces a list. For any other filter the method returns null, so
        /// callers must check for null before enumerating.
        /// </summary>
        public  IEnumerable<string> GetAllObjectTypesWithFilters(IList<Guid> selectedCameras, AICameraReportFilter filter, DateTime startDateTime, DateTime endDateTime)
        {
            if (filter.IsCheckedWDEvent)
            {
                // Copying into a List runs the handler's query now rather than when the caller
                // enumerates, so any query exception is raised inside this method.
                var wdObjectTypes = new List<string>(GetWDObjectTypesWithManyCameras(selectedCameras, startDateTime, endDateTime));

                return wdObjectTypes;
            }

            return null;
        }
    }
}
