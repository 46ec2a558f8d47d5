/*
 * Sets up and hands out one shared SQLite connection to a per-owner aggregate file that holds the
 * aggregate, goals and version tables. Instance creates the single object lazily under a lock, but
 * its connection stays null until Initialize builds the folder, creates the file if needed, opens
 * it, runs the schema script and then reads the version row. Terminate closes the connection and
 * drops the shared reference, so the next Instance call returns a new object that needs Initialize
 * again. The column-name constants are shared with LBAggregateData and LBGoalData, which match
 * reader columns by these names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using System.Data.SQLite;

namespace TalleRix.DataModel.Core {
    /** This represents the aggregate data database for Lumotrack.
     * This database contains only daily breakdown data, used for streaming display into the user interface.
     * It is intended to be "rebuildable" from raw data
     * It is intended to be written to once on average per day.
     **/
    public class LBAggregateDatabase {
        //Name of the DB file
        private const string AggregateDBFilename = "TalleRix.AggregateStorage";

        //Columns in the LBAggregateDatabase
        //note: this makes assumptions about the types of the columns!

        public static readonly string AggColumnSensorID = "sensorid"; //CHAR(32)
        /// <summary>
        /// The schema script puts a unique index on this column, so each time_stamp value can
        /// appear in only one aggregate row.
        /// </summary>
        public static readonly string AggColumnTimestamp = "time_stamp"; //INT
        /// <summary>
        /// Indexed without uniqueness in the aggregate table, so several aggregate rows may share
        /// one tlocal; LBAggregateData.Date converts this value to a DateTime.
        /// </summary>
        public static readonly string AggColumnTLocal = "tlocal"; //INT
        public static readonly string AggColumnDelta = "delta"; //INT
        public static readonly string AggColumnWalk = "walk"; //INT
        public static readonly string AggColumnRun = "run"; //INT
        public static readonly string AggColumnSitGood = "sit_good"; //INT
        public static readonly string AggColumnSitBadLeft = "sit_bad_left"; //INT
        public static readonly string AggColumnSitBadRight = "sit_bad_right"; //INT
        public static readonly string AggColumnSitBadSlouch = "sit_bad_slouch"; //INT
        public static readonly string AggColumnSitBadForward = "sit_bad_forward"; //INT
        public static readonly string AggColumnStandGood = "stand_good"; //INT
        public static readonly string AggColumnStandBadLeft = "stand_bad_left"; //INT
        public static readonly string AggColumnStandBadRight = "stand_bad_right"; //INT
        public static readonly string AggColumnStandBadSlouch = "stand_bad_slouch"; //INT
        public static readonly string AggColumnStandBadForward = "stand_bad_forward"; //INT
        /// <summary>
        /// Unlike most of the constants above, this name is not a column of the aggregate table
        /// created in Initialize and is not in AggIntColumnNames, so LBAggregateData holds a value
        /// for it only when a query returns a column under this name.
        /// </summary>
        public static readonly string AggColumnDeltaWall = "deltaWall"; //INT
        /// <summary>
        /// Like deltaWall, this name is neither in the created aggregate table nor in
        /// AggIntColumnNames, so the LBAggregateData indexer setter ignores it.
        /// </summary>
        public static readonly string AggColumnNSlots = "n_slots"; //INT
        public static readonly string AggColumnLieLeft = "lie_left"; //INT
        public static readonly string AggColumnLieRight = "lie_right"; //INT
        public static readonly string AggColumnLieFront = "lie_front"; //INT
        public static readonly string AggColumnLieBack = "lie_back"; //INT
        public static readonly string AggColumnCar = "car"; //INT
        public static readonly string AggColumnInactive = "inactive"; //INT
        public static readonly string AggColumnNotWorn = "not_worn"; //INT
        public static readonly string AggColumnTotalSteps = "total_steps"; //INT
        public static readonly string AggColumnRunSteps = "run_steps"; //INT
        public static readonly string AggColumnStandups = "standups"; //INT
        public static readonly string AggColumnTotalCalories = "total_calories"; //INT
        public static readonly string AggColumnTotalDistance = "total_distance"; //INT
        public static readonly string AggColumnRunCalories = "run_calories"; //INT
        public static readonly string AggColumnWalkCalories = "walk_calories"; //INT
        public static readonly string AggColumnRunDistance = "run_distance"; //INT
        public static readonly string AggColumnSubjectiveGood = "subjective_good"; //INT
        public static readonly string AggColumnSessionDuration = "session_duration"; //INT
        public static readonly string AggColumnSessionGood = "session_good"; //INT
        public static readonly string AggColumnCarGood = "car_good"; //INT
        public static readonly string AggColumnCarBadForward = "car_bad_forward"; //INT
        public static readonly string AggColumnCarBadBackward = "car_bad_backward"; //INT

        //Columns in the goals table
        public static readonly string GoalColumnTLocal = "tlocal"; //INT
        /// <summary>
        /// The goals table reuses the name "tlocal", and goals_tlocal_idx makes it unique there, so
        /// the table can hold only one goal row per tlocal value.
        /// </summary>
        public static readonly string GoalColumnT = "t"; //INT
        /// <summary>
        /// Declared real in the goals table, and LBGoalData reads this column and the steps column
        /// with GetDouble rather than GetInt32.
        /// </summary>
        public static readonly string GoalColumnGoodPostureSeconds = "good_posture_seconds"; //REAL
        public static readonly string GoalColumnSteps = "steps"; //REAL


        /// <summary>
        /// Maps 32 activity codes to aggregate column names, and each value is one of the int
        /// columns of the aggregate table. No code maps to the sensor, time_stamp, tlocal, delta or
        /// car columns. The dictionary is public, static and writable.
        /// </summary>
        public static Dictionary<string, string> ActCodeToColumnName = new Dictionary<string,string>() {
            { "C_STEPS" , AggColumnTotalSteps },
            { "C_STU" , AggColumnStandups },
            { "INACT" , AggColumnInactive },
            { "LB" , AggColumnLieBack },
            { "LF" , AggColumnLieFront },
            { "LL" , AggColumnLieLeft },
            { "LR" , AggColumnLieRight },
            { "NW" , AggColumnNotWorn },
            { "R" , AggColumnRun },
            { "SBF" , AggColumnSitBadForward },
            { "SBL" , AggColumnSitBadLeft },
            { "SBR" , AggColumnSitBadRight },
            { "SBS" , AggColumnSitBadSlouch },
            { "SG" , AggColumnSitGood },
            { "STBF" , AggColumnStandBadForward },
            { "STBL" , AggColumnStandBadLeft },
            { "STBR" , AggColumnStandBadRight },
            { "STBS" , AggColumnStandBadSlouch },
            { "STG" , AggColumnStandGood },
            { "W" , AggColumnWalk },
            { "C_RSTEPS" , AggColumnRunSteps },
            { "C_CALS" , AggColumnTotalCalories },
            { "C_DIST" , AggColumnTotalDistance },
            { "C_RDIST" , AggColumnRunDistance },
            { "C_RCALS" , AggColumnRunCalories },
            { "C_WCALS" , AggColumnWalkCalories },
            { "C_BGSEC" , AggColumnSubjectiveGood },
            { "F_BST" , AggColumnSessionGood },
            { "F_BSL" , AggColumnSessionDuration },
            { "CG" , AggColumnCarGood },
            { "CBF" , AggColumnCarBadForward },
            { "CBS" , AggColumnCarBadBackward }
        };


        /// <summary>
        /// Holds all 36 int columns of the aggregate table in the same order as the create script,
        /// which is every column except _id and sensorid. The LBAggregateData indexer setter stores
        /// a value only when its name is in this array.
        /// </summary>
        public static string[] AggIntColumnNames = {
            AggColumnTimestamp,
            AggColumnTLocal,
            AggColumnDelta,
            AggColumnWalk,
            AggColumnRun,
            AggColumnSitGood,
            AggColumnSitBadLeft,
            AggColumnSitBadRight,
            AggColumnSitBadSlouch,
            AggColumnSitBadForward,
            AggColumnStandGood,
            AggColumnStandBadLeft,
            AggColumnStandBadRight,
            AggColumnStandBadSlouch,
            AggColumnStandBadForward,
            AggColumnLieLeft,
            AggColumnLieRight,
            AggColumnLieFront,
            AggColumnLieBack,
            AggColumnCar,
            AggColumnNotWorn,
            AggColumnInactive,
            AggColumnTotalSteps,
            AggColumnRunSteps,
            AggColumnStandups,
            AggColumnTotalCalories,
            AggColumnTotalDistance,
            AggColumnRunCalories,
            AggColumnWalkCalories,
            AggColumnRunDistance,
            AggColumnSubjectiveGood,
            AggColumnSessionDuration,
            AggColumnSessionGood,
            AggColumnCarGood,
            AggColumnCarBadForward,
            AggColumnCarBadBackward
        };

        //This class implements a strong singleton design pattern.
        //http://en.wikipedia.org/wiki/Singleton_pattern

        //Singleton code
        //WARNING: C# singleton implementation is different than Java
        private static LBAggregateDatabase aggregateDB = null;
        /// <summary>
        /// Guards the lazy creation in Instance, so that concurrent first calls cannot build two
        /// objects.
        /// </summary>
        private static readonly object instanceLock = new object();
        /// <summary>
        /// Only the logger is set here, so the connection is null and isOpen is false until
        /// Initialize runs.
        /// </summary>
        private LBAggregateDatabase() {
            LBAggDBLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }
        /// <summary>
        /// Locks on every read. After Terminate has cleared aggregateDB, the next call builds a new
        /// object whose connection is null until Initialize is called again.
        /// </summary>
        public static LBAggregateDatabase Instance {
            get {
                lock (instanceLock) {
                    if (aggregateDB == null) {
                        aggregateDB = new LBAggregateDatabase();
                    }
                    return aggregateDB;
                }
            }
        }

        //MEMBERS

        //Database connection for SQLite
        private SQLiteConnection aggregateDBConnection;

        /// <summary>
        /// Set true right after the connection opens. The catch in Initialize does not reset it, so
        /// a failure in the schema script still leaves Open reporting true.
        /// </summary>
        private bool isOpen;

        //the logger
        private log4net.ILog LBAggDBLogger;

        /// <summary>
        /// The owner string becomes the last folder name, so each owner gets a separate database
        /// file. Calling this again on the same object replaces the connection field with a new
        /// one, and the old one is not closed here.
        /// </summary>
        public void Initialize(string owner) {

            string path = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // With owner "alice" the folder is ApplicationData/QuaveRia/Storage/alice, which is
            // created with any missing parent folders on the first call.
            path = Path.Combine(path, "QuaveRia", "Storage", owner);
            if(!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The file name is joined with a literal "/" rather than Path.Combine.
            string filepath = path + "/" + AggregateDBFilename;
            string flags = "Read Only=False";

            // Any exception from creating the file, opening the connection, running the schema or
            // reading the version is caught and logged, not rethrown. The caller can only notice a
            // failure through Open or DBConnection.
            try {
                if (!System.IO.File.Exists(filepath)) {
                    // if the database file does not exist, create it here
                    SQLiteConnection.CreateFile(filepath);
                }

                // if the database does exist, this will simply open it, otherwise it will have been created with the statement above
                aggregateDBConnection = new SQLiteConnection("Data Source=" + filepath + ";"+flags+";Version=3;Cache Size=32768;");
                // The connection string asks for read-write access, SQLite version 3 and a
                // 32768-page cache.
                aggregateDBConnection.Open();
                isOpen = true;

                // Every statement is written as "if not exists" or "insert or ignore", so running
                // the script on an existing file keeps its data. The unique index on
                // version(major, minor) means repeated runs still leave only the single (1, 0)
                // row. On the goal tlocal line, the SQL "--" comment ends at the newline that
                // starts the next verbatim string, so the following column definition is still
                // parsed.
                string sqlcreate = @"
                    create table if not exists aggregate (
                        _id integer primary key autoincrement
                        , " + AggColumnSensorID + @" char(32)
                        , " + AggColumnTimestamp + @" int
                        , " + AggColumnTLocal + @" int
                        , " + AggColumnDelta + @" int
                        , " + AggColumnWalk + @" int
                        , " + AggColumnRun + @" int
                        , " + AggColumnSitGood + @" int
                        , " + AggColumnSitBadLeft + @" int
                        , " + AggColumnSitBadRight + @" int
                        , " + AggColumnSitBadSlouch + @" int
                        , " + AggColumnSitBadForward + @" int
                        , " + AggColumnStandGood + @" int
                        , " + AggColumnStandBadLeft + @" int
                        , " + AggColumnStandBadRight + @" int
                        , " + AggColumnStandBadSlouch + @" int
                        , " + AggColumnStandBadForward + @" int
                        , " + AggColumnLieLeft + @" int
                        , " + AggColumnLieRight + @" int
                        , " + AggColumnLieFront + @" int
                        , " + AggColumnLieBack + @" int
                        , " + AggColumnCar + @" int
                        , " + AggColumnNotWorn + @" int
                        , " + AggColumnInactive + @" int
                        , " + AggColumnTotalSteps + @" int
                        , " + AggColumnRunSteps + @" int
                        , " + AggColumnStandups + @" int
                        , " + AggColumnTotalCalories + @" int
                        , " + AggColumnTotalDistance + @" int
                        , " + AggColumnRunCalories + @" int
                        , " + AggColumnWalkCalories + @" int
                        , " + AggColumnRunDistance + @" int
                        , " + AggColumnSubjectiveGood + @" int
                        , " + AggColumnSessionDuration + @" int
                        , " + AggColumnSessionGood + @" int
                        , " + AggColumnCarGood + @" int
                        , " + AggColumnCarBadForward + @" int
                        , " + AggColumnCarBadBackward + @" int);
                    create index if not exists aggregate_tlocal_idx on aggregate("+AggColumnTLocal+@");
                    create unique index if not exists aggregate_timestamp_idx on aggregate("+AggColumnTimestamp+@");
                    create table if not exists goals (
                        _id integer primary key autoincrement
                        , " + GoalColumnTLocal+" int -- first 5 minute block of day this goal is for" +
                        "" + @"
                        , " + GoalColumnT + @" int -- the time in gmt when this goal was set
                        , " + GoalColumnGoodPostureSeconds + @" real
                        , " + GoalColumnSteps + @" real
                    );
                    create unique index if not exists goals_tlocal_idx on goals(" + GoalColumnTLocal + @");
                    create table if not exists version (major int, minor int);
                    create unique index if not exists version_idx on version(major, minor);
                    insert or ignore into version (major, minor) values (1, 0);
                ";
                // The whole multi-statement script is passed as one command text on the
                // just-opened connection.
                SQLiteCommand cmd = new SQLiteCommand(sqlcreate, aggregateDBConnection);
                cmd.ExecuteNonQuery();
                
                // Runs only after the script has created the version table, so its select has a
                // table to read.
                Update();
            }
            catch (System.Exception e) {
                // Only the stack trace is logged, not the exception message.
                LBAggDBLogger.ErrorFormat("aggregate db create exception: {0}", e.StackTrace);
            }
        } // CreateDatabase

        /// <summary>
        /// Works even if Initialize was never called or failed before opening. Any caller still
        /// holding the old instance or its DBConnection keeps a closed connection.
        /// </summary>
        public void Terminate() {
            if (aggregateDBConnection != null) {
                aggregateDBConnection.Close();
            }
            isOpen = false;
            // Clearing the shared reference makes the next Instance call create a fresh,
            // uninitialized object.
            aggregateDB = null;

        }

        /// <summary>
        /// Any error goes to the debug log only.
        /// </summary>
        private void Update() {
            // Reads only the first version row; "limit 1" keeps the query to that single row even
            // if the table holds more.
            String query = @"select major, minor from version limit 1";
            try {
                using SQLiteCommand cmd = new SQLiteCommand(query, aggregateDBConnection);
                using SQLiteDataReader cursor = cmd.ExecuteReader();
                // With an empty version table, Read returns false and nothing else happens.
                if (cursor.Read()) {
                    int major = cursor.GetInt32(0);
                    int minor = cursor.GetInt32(1);
                }
            }
            catch (System.Exception e) {
                LBAggDBLogger.DebugFormat("aggregate db update exception: {0}", e.StackTrace);
            }
        }


        /// <summary>
        /// Reports the flag set in Initialize and cleared in Terminate, not the live state of the
        /// connection.
        /// </summary>
        public bool Open {
            get {
                return isOpen;
            }
        }

        /// <summary>
        /// Null before Initialize or if the connection could not be built, and closed after
        /// Terminate; callers must check before issuing commands.
        /// </summary>
        public SQLiteConnection DBConnection {
            get {
                return aggregateDBConnection;
            }
        }
    } // Class LBAggregateDatabase

} // namespace TalleRix.DataModel.Core
