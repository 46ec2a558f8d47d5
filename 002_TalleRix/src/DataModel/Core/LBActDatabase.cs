/*
 * Manages one process-wide SQLite connection to an owner's activity store. Instance lazily creates
 * the object under a lock. Initialize must then create the owner's folder and database file, open
 * the connection and run one batch that creates the act, diag, params and version tables if
 * absent, before DBConnection is usable. Errors during Initialize are logged rather than thrown.
 * Terminate closes the connection and drops the singleton, so the next Instance call builds a
 * fresh object that needs Initialize again.
 */
using TalleRix.Globals;
using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Text;

namespace TalleRix.DataModel.Core
{
    public class LBActDatabase
    {
        /// <summary>
        /// Singleton slot, set on first Instance access and reset to null by Terminate.
        /// </summary>
        private static LBActDatabase actDB = null;

        /// <summary>
        /// Guards the check-and-create in Instance so two threads cannot each build an object.
        /// </summary>
        private static readonly Object instanceLock = new Object();

        /// <summary>
        /// Private, so objects come only from Instance; it only sets up the logger and opens
        /// nothing.
        /// </summary>
        private LBActDatabase()
        {
            LBActDBLogger = log4net.LogManager.GetLogger(
                MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Creates the object on first use; the lock covers only the null check and creation.
        /// </summary>
        public static LBActDatabase Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (LBActDatabase.actDB == null)
                    {
                        LBActDatabase.actDB = new LBActDatabase();
                    }
                }
                return LBActDatabase.actDB;
            }
        }

        public void Initialize(string owner)
        {
            // A unique index on md5act makes inserting a second act row with the same md5act fail.
            const String ACT_MD5_INDEX =
                "create unique index if not exists act_md5act_idx on act(md5act);";
            // The unique index plus insert or ignore keep a single (1, 0) row however often
            // Initialize runs.
            const String CREATE_VERSION = 
                "create table if not exists version (major int, minor int);" +
                "create unique index if not exists version_idx on version(major, minor);" +
                "insert or ignore into version (major, minor) values (1, 0);";
            // Not const because it concatenates static readonly column names, which are not
            // compile-time constants.
            String CREATE_ACT =
                "create table if not exists act (" +
                "    " + ActColumnID + " integer primary key autoincrement" +
                "    , " + ActColumnSensorID + " char(32)" +
                "    , " + ActColumnTimestamp + " int" +
                "    , " + ActColumnJson + " varchar(250)" +
                "    , " + ActColumnMd5Act + " char(16));";
            String CREATE_DIAG =
                "create table if not exists diag (" +
                "    " + DiagColumnSensorID + " char(32)" +
                "    , " + DiagColumnTimestamp + " int" +
                "    , " + DiagColumnJson + " varchar(1024));";
            const String CREATE_PARAMS =
                "create table if not exists params (key char(64), value char(128));" +
                "create unique index if not exists param_key on params(key);";

            StringBuilder createStr = new StringBuilder();
            // Create dir path
            string datastoragePath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
                "QuaveRia",
                "Storage",
                owner);

            // The path is ApplicationData, then an app folder, Storage and the owner; owner is
            // used unchanged as a path segment.
            if (!Directory.Exists(datastoragePath))
            {
                Directory.CreateDirectory(datastoragePath);
            }

            string dbPath = datastoragePath + "/" + LBActDatabase.ActDBFilename;

            string connectionStringOptions = "Read Only=" + false;

            // CreateFile makes an empty database only when none exists, so an existing file and
            // its data are kept.
            if (!File.Exists(dbPath))
                SQLiteConnection.CreateFile(dbPath);

            try
            {
                this.actDBConnection =
                    new SQLiteConnection("Data Source=" + dbPath + ";" +
                    connectionStringOptions + ";Version=3;Cache Size=" + CACHE_SIZE_KILOBYTES + ";");
                this.actDBConnection.Open();
                // isOpen becomes true only after Open succeeds; a later error in the schema batch
                // or in Update leaves it true.
                this.isOpen = true;

                // Order matters: the act table must exist before its md5act index is created.
                // Every statement uses if not exists or insert or ignore, so rerunning the batch
                // changes nothing.
                createStr.Append(CREATE_ACT);
                createStr.Append(ACT_MD5_INDEX);
                createStr.Append(CREATE_DIAG);
                createStr.Append(CREATE_PARAMS);
                createStr.Append(CREATE_VERSION);

                SQLiteCommand createDbCmd = new SQLiteCommand(createStr.ToString(), this.actDBConnection);

                // All statements of the concatenated batch run through this one command.
                createDbCmd.ExecuteNonQuery();

                Update();
            }
            catch (SQLiteException e)
            {
                // Errors are logged and swallowed, so the caller gets no exception and must check
                // Open.
                LBActDBLogger.ErrorFormat("act db core SQLiteException: {0}", e.Message);
            }
            catch (InvalidOperationException e)
            {
                LBActDBLogger.ErrorFormat(
                    "act db core InvalidOperationException: {0}",
                    e.Message);
            }
            catch (Exception e)
            {
                LBActDBLogger.ErrorFormat("act db core Exception: {0}", e.Message);
            }
        } // Init

        /// <summary>
        /// Closes the connection if there is one and clears the singleton. A later Instance call
        /// then returns a new object that needs Initialize again.
        /// </summary>
        public void Terminate()
        {
            if (this.actDBConnection != null)
            {
                this.actDBConnection.Close();
            }

            this.isOpen = false;
            LBActDatabase.actDB = null;
            this.actDBConnection = null;
        }

        public static readonly string ActColumnID = "_id";

        public static readonly string ActColumnSensorID = "sensorid";

        public static readonly string ActColumnTimestamp = "time_stamp";

        public static readonly string ActColumnJson = "json";

        public static readonly string ActColumnMd5Act = "md5act";

        public static readonly string DiagColumnSensorID = "sensorid";

        public static readonly string DiagColumnTimestamp = "time_stamp";

        public static readonly string DiagColumnJson = "json";

        private SQLiteConnection actDBConnection;

        private const String ActDBFilename = "TalleRix.ActStorage";

        /// <summary>
        /// Passed as the Cache Size connection-string value.
        /// </summary>
        private const int CACHE_SIZE_KILOBYTES = 32768;

        private bool isOpen;

        private readonly log4net.ILog LBActDBLogger;

        /// <summary>
        /// Reads major and minor from the first version row. Any error is logged with its stack
        /// trace and not rethrown.
        /// </summary>
        private void Update()
        {
            const string SELECT_VERSION_STRING =
                "select major, minor from version limit 1";

            try
            {
                using SQLiteCommand selectVersionCommand =
                    new SQLiteCommand(SELECT_VERSION_STRING, this.actDBConnection);

                using SQLiteDataReader reader = selectVersionCommand.ExecuteReader();

                // An empty version table skips the read without error.
                if (reader.Read())
                {
                    int major = reader.GetInt32(0);
                    int minor = reader.GetInt32(1);
                }
            }
            catch (Exception e)
            {
                LBActDBLogger.ErrorFormat("act db update exception: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// True from a successful connection open until Terminate.
        /// </summary>
        public bool Open
        {
            get
            {
                return this.isOpen;
            }
        }

        public SQLiteConnection DBConnection
        {
            get
            {
                return this.actDBConnection;
            }
        }
    }
}
