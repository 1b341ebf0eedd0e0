/*
 * Holds the plugin's database settings: the storage folder, a size cap, the automatic cleanup
 * schedule, and the runtime state of a database move or error. GetDefaultConfig first calls
 * GetDefaultSettingsFromFile. That method reads a JSON file under the common Documents folder into
 * DefaultDbSettingJson and checks its folder with IsValidDirectoryPath. If no settings come back
 * from the file, GetDefaultConfig builds hard-coded values instead. RemoveDefaultDBSettingFile
 * deletes that same file, so later GetDefaultConfig calls use the hard-coded values. The copy
 * constructor passes every property to the full constructor, which puts the scheduled days into a
 * new list.
 */
using PriviTec.Log;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AICameraCommon
{
    public class DBSettings
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public enum ScheduleFrequency
        {
            Day,        //Day(일별)
            Weekday,    //평일 
            WeekendDay, //주말
            Custom,     //사용자 지정
        }

        /// <summary>
        /// Shape of the default settings JSON file. Json.NET fills it by property name, so any key
        /// missing from the file keeps its type default: null, 0, false or DateTime.MinValue.
        /// </summary>
        public class DefaultDbSettingJson
        {
            public string DBPath { get; set; }

            public int MaximumSizeInGB { get; set; }

            public bool EnableAutoCleanUp { get; set; }

            public int DBAutoCleanupAfterDays { get; set; }

            public System.DateTime CleanupTime { get; set; }

            public List<DayOfWeek> ScheduledDays { get; set; }

            public bool IsNewInstall { get; set; }  //New Plugin Install(Y)
        }

        //Previous Setting
        public string PreviousDBPath { get; set; } = "";

        //db folder path
        public string DBPath { get; set; } = "";

        //Automatically clean-up data and delete events after a certain number of dates
        public bool IsEnableAutoCleanUp { get; set; } = true;

        //Auto-Clean-Up After Days
        public int DBAutoCleanupAfterDays { get; set; } = 30;

        //db moving
        public bool IsDBMoving { get; set; }

        public int DBMovingProgress { get; set; }

        public bool IsDBError { get; set; }

        //error message 
        public string DBErrorMessage { get; set; } = "";

        //data cleanup time
        public DateTime CleanupTime { get; set; } = System.DateTime.Now.Date + new TimeSpan(0, 0, 0);

        /// <summary>
        /// Null after the parameterless constructor. The hard-coded fallback in GetDefaultConfig
        /// fills in all seven days, and the file path assigns the deserialized list as it is.
        /// </summary>
        public List<DayOfWeek> ScheduledDays { get; set; }

        public int MaximumSizeInGB { get; set; } = 500; // 기본값 500GB

        public DBSettings()
        {

        }

        public DBSettings(DBSettings other)
            : this(other.PreviousDBPath, other.DBPath, other.IsEnableAutoCleanUp, other.DBAutoCleanupAfterDays, other.IsDBMoving, other.DBMovingProgress,
            other.IsDBError, other.DBErrorMessage, other.CleanupTime, other.ScheduledDays, other.MaximumSizeInGB)
        {

        }

        /// <summary>
        /// Takes every property in declaration order. scheduledDays is copied with ToList so this
        /// instance owns its list; a null argument leaves ScheduledDays null.
        /// </summary>
        public DBSettings(
            string previousDBPath, string dbPath,
            bool isEnableAutoCleanUp, int dbAutoCleanupAfterDays,
            bool isDBMoving, int dbMovingProgress, bool isDBError, string dbErrorMessage,
            DateTime cleanupTime, List<DayOfWeek> scheduledDays,
            int maximumSizeInGB)
        {
            this.PreviousDBPath = previousDBPath;
            this.DBPath = dbPath;
            this.IsEnableAutoCleanUp = isEnableAutoCleanUp;
            this.DBAutoCleanupAfterDays = dbAutoCleanupAfterDays;
            this.IsDBMoving = isDBMoving;
            this.DBMovingProgress = dbMovingProgress;
            this.IsDBError = isDBError;
            this.DBErrorMessage = dbErrorMessage;
            this.CleanupTime = cleanupTime;

            if (scheduledDays != null)
                this.ScheduledDays = scheduledDays.ToList();

            this.MaximumSizeInGB = maximumSizeInGB;
        }


        //Validate Directory
        private static bool IsValidDirectoryPath(string path, out string validatedPath)
        {
            // Every false return leaves validatedPath empty, so callers must use it only after a
            // true result.
            validatedPath = "";

            if (string.IsNullOrWhiteSpace(path))
            {
                return false; // 공백일 경우 기본값
            }

            // Path.GetFullPath can throw on a malformed path; the catch logs the exception and
            // reports the path as invalid instead of passing the exception on.
            try
            {
                // 경로에 사용할 수 없는 문자가 포함되어 있는지 확인
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    PluginLoggerExtension.WriteDebug(m_logger, "Contains invalid characters");
                    return false; // 유효하지 않은 문자 포함
                }


                // 절대 경로가 아니면 false 반환
                if (!Path.IsPathRooted(path))
                {
                    PluginLoggerExtension.WriteDebug(m_logger, "Not a absolute path");
                    return false; // 상대 경로 방지
                }

                // 경로를 정규화하여 유효성 검사
                validatedPath = Path.GetFullPath(path);
                // The caller receives the GetFullPath result rather than the raw input, so
                // C:\data\..\db arrives as C:\db.
                return true;
            }
            catch (Exception ex)
            {
                PluginLoggerExtension.WriteError(m_logger, $"Exception: {ex}");
                // 경로가 잘못된 형식일 경우 예외 발생
                return false;
            }
        }


        /// <summary>
        /// Deletes the file that GetDefaultSettingsFromFile reads,
        /// CommonDocuments\plugin\default_dbsetting.json, and does nothing when that file is
        /// absent.
        /// </summary>
        public static void RemoveDefaultDBSettingFile()
        {
            var commonDocPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            var defaultAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElmebexVisionPlugin");

            var commonDocPluginPath = Path.Combine(commonDocPath, "plugin");
            var commonDocPluginSettingPath = Path.Combine(commonDocPluginPath, "default_dbsetting.json");

            if (File.Exists(commonDocPluginSettingPath))
                File.Delete(commonDocPluginSettingPath);
        }


        /// <summary>
        /// Returns null when the file is absent. It also returns null, after logging, when reading,
        /// parsing or creating the folder throws. A JSON body of null lands there too, because
        /// reading DBPath from the result then throws.
        /// </summary>
        public static DBSettings GetDefaultSettingsFromFile()
        {
            var commonDocPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            var defaultAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElmebexVisionPlugin");

            var commonDocPluginPath = Path.Combine(commonDocPath, "plugin");
            var commonDocPluginSettingPath = Path.Combine(commonDocPluginPath, "default_dbsetting.json");

            if (File.Exists(commonDocPluginSettingPath))
            {
                try
                {
                    var text = File.ReadAllText(commonDocPluginSettingPath);
                    var defaultDbSetting = JsonConvert.DeserializeObject<DefaultDbSettingJson>(text);

                    // A valid configured folder is created if needed and replaces the
                    // application-data folder. An empty or invalid one quietly keeps that folder.
                    if (IsValidDirectoryPath(defaultDbSetting.DBPath, out var validatedPath))
                    {
                        var validatedDBPath = System.IO.Path.Combine(validatedPath);
                        System.IO.Directory.CreateDirectory(validatedDBPath);
                        defaultAppFolder = validatedDBPath;
                    }

                    // DBPath and PreviousDBPath start equal, and the move and error state is
                    // reset. The other values come straight from the JSON, so a missing
                    // MaximumSizeInGB gives 0 rather than the 500 property default.
                    var rst = new DBSettings()
                    {
                        DBPath = defaultAppFolder,
                        IsEnableAutoCleanUp = defaultDbSetting.EnableAutoCleanUp,
                        DBAutoCleanupAfterDays = defaultDbSetting.DBAutoCleanupAfterDays,
                        MaximumSizeInGB = defaultDbSetting.MaximumSizeInGB,
                        ScheduledDays = defaultDbSetting.ScheduledDays,
                        CleanupTime = defaultDbSetting.CleanupTime,
                        PreviousDBPath = defaultAppFolder,
                        IsDBMoving = false,
                        DBMovingProgress = 0,
                        IsDBError = false,
                        DBErrorMessage = "",
                    };

                    return rst;
                }
                catch(Exception ex)
                {
                    PluginLoggerExtension.WriteError(m_logger, $"Exception: {ex}");
                }
            }

            return null;
        }

        /// <summary>
        /// File settings win. Only when GetDefaultSettingsFromFile returns null are hard-coded
        /// values used: the application-data folder for both paths, cleanup on after 30 days at
        /// midnight today, every day of the week, and a 500 GB cap.
        /// </summary>
        public static DBSettings GetDefaultConfig()
        {
            var dbSettings = GetDefaultSettingsFromFile();
            
            if(dbSettings == null)
            {
                dbSettings = new DBSettings(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElmebexVisionPlugin"),
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElmebexVisionPlugin"),
                            true,   //default value is true
                            30, //default value is 30 days
                            false,  //default value is false
                            0,
                            false,  //default value is false (no error)
                            "",     //default value is ""
                            System.DateTime.Now.Date + new TimeSpan(0, 0, 0),
                            new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday },
                            500 //Default 500 GB
                        );
            }

            return dbSettings;
        }
    }
}
