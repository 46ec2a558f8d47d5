using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;

using System.Data.SQLite;

using log4net;

using TalleRix.Globals;

using TalleRix.DataModel;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.Core;
using TalleRix.DataModel.Worker;
using TalleRix.DataModel.Manager;
using System.Data;

namespace TalleRix.DataModel.Manager
{
    /// <summary>
    /// Singleton that owns the act database: writes are queued on one LBDatabaseWorker thread,
    /// while FetchParameter and FetchUnsynchedActs read directly on the calling thread. Reads hold
    /// one permit of readSemaphore so termination can wait for them, and reads and writes lock the
    /// connection, which is not safe to use from two threads at once.
    /// </summary>
    public class LBActDatabaseManager
    {
        private static volatile LBActDatabaseManager actManager;
        private static object singletonLock = new Object();

        private LBDatabaseWorker actWorker;
        private Semaphore readSemaphore;
        private LBActDatabase actDB;
        private const int MaxPermits = 100;

        private string currentOwner = "none";

        private ILog ActDBMgrLogger;

        /// <summary>
        /// Private so that Instance is the only way to create the manager; the semaphore starts
        /// with all MaxPermits free.
        /// </summary>
        private LBActDatabaseManager()  // private default constructor:
        {
            this.actDB = LBActDatabase.Instance;

            this.readSemaphore = new Semaphore(MaxPermits, MaxPermits, "Act-DB-Semaphore");
            this.ActDBMgrLogger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        public static LBActDatabaseManager Instance
        {
            get
            {
                // The lock makes the null check and the creation one step, so two threads cannot
                // each build a manager.
                lock (singletonLock)
                {
                    if (actManager == null)
                    {
                        actManager = new LBActDatabaseManager();
                    }

                    return actManager;
                }
            }
        }

        /// <summary>
        /// Closes any open database before reopening it for the new owner, and keeps the existing
        /// worker if there is one, so jobs already queued still run on it.
        /// </summary>
        public void Initialize(String owner)
        {
            if (actDB != null)
            {
                if (actDB.Open)
                {
                    actDB.Terminate();
                }

                currentOwner = owner;
                actDB.Initialize(owner);
                if (actWorker == null)
                {
                    actWorker = new LBDatabaseWorker("Act-DB", TerminationHelper);
                }
            }
        }

        /// <summary>
        /// Clears the singleton at once, so the next Instance call builds a fresh manager while the
        /// old worker may still be draining its queue.
        /// </summary>
        public void Terminate()
        {
            lock (singletonLock)
            {
                actManager = null;
            }

            if (actWorker != null)
            {
                // Forces the work to stop when all tasks are complete

                actWorker.Terminate();
            }

            // The database itself is closed later, in TerminationHelper, once the worker has run
            // every queued job.
            ActDBMgrLogger.Info("ActDBManager Terminated");
        }

        /****************************************************************************/
        /****************************************************************************/

        // routine to read the params database:
        public String FetchParameter(String key) 
        {
            // Returns null when the database is not open, when the key is missing, or when the
            // stored value is NULL.
            String result = null;
            if (actDB == null || actDB.DBConnection == null)
            {
                return (result);
            }

            string sql = "select value from params where key=@key";
            readSemaphore.WaitOne();
            try
            {
                lock (actDB.DBConnection)
                {
                    using SQLiteCommand command = new SQLiteCommand(sql, actDB.DBConnection);
                    command.Parameters.AddWithValue("@key", key);

                    using SQLiteDataReader reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        if(!reader.IsDBNull(0)) { 
                            result = reader.GetString(0);
                        }
                    }
                }
            }
            finally
            {
                readSemaphore.Release();
            }
            return (result);
        }

        // routine to write the params database:
        public void UpsertParameter(String key, String value, LBDatabaseTaskCallback callback = null)
        {
            // When the database is not open the write is dropped without notice and the callback
            // never fires.
            if (actDB != null && actDB.DBConnection != null)
            {
                actWorker.AddTaskWithResult(this.UpsertParameterDelegate, callback, new object[] { actDB.DBConnection, key, value });
            }
        }
        
        // routine to store 1 set of 5-in-1 data 
        // (each for Position, Activity, Temperature, Light, and Proximity)
        // into the local act data database:
        public bool InsertActData(LinkedList<LBActData> data, LBDatabaseTaskCallback callback = null)
        {
            // True means only that the batch was queued, not that it was written; the callback
            // gets the real task result.
            bool success = false;

            if (actDB != null && actDB.DBConnection != null) // run routine to store sets in the local database
            {
                actWorker.AddTaskWithResult(this.InsertActDataDelegate, callback, new object[] { actDB.DBConnection, data });
                success = true;
            }

            return (success);
        }

        public LinkedList<LBActData> FetchUnsynchedActs(int maxRecords)
        {
            LinkedList<LBActData> result = null;

            if (actDB != null && actDB.DBConnection != null)
            {
                // Rows are read after the last uploaded id, so the upload cursor must be saved
                // with UpsertParameter after each successful upload.
                String lastId = FetchParameter(LBParamsDatabase.KeyLastUploadedActId);
                int id = 0;
                // int.Parse throws on a stored value that is not a whole number; a missing value
                // starts from id 0, meaning all rows.
                if (lastId != null) id = int.Parse(lastId);

                // Ordering by _id ascending with a limit returns the oldest unsent rows first, so
                // repeated calls page forward once the cursor advances.
                string sql = "select * from act where _id > @id order by _id asc limit @limit";
                readSemaphore.WaitOne();
                try
                {
                    lock (actDB.DBConnection)
                    {
                        using SQLiteCommand command = new SQLiteCommand(sql, actDB.DBConnection);
                        command.Parameters.AddWithValue("@id", id); 
                        command.Parameters.AddWithValue("@limit", maxRecords); 

                        using SQLiteDataReader reader = command.ExecuteReader();
                        result = new LinkedList<LBActData>();
                        while(reader.Read())
                        {
                            result.AddLast(new LBActData(reader));
                        }
                    }
                }
                finally
                {
                    readSemaphore.Release();
                }
            }

            return (result);
        }

        /// <summary>
        /// Runs on the worker thread; args must be connection, key and value, in that order.
        /// </summary>
        private bool UpsertParameterDelegate(params object[] args)
        {
            SQLiteConnection conn = (SQLiteConnection)args[0];
            String key = (String)args[1];
            String value = (String)args[2];

            // "insert or replace" makes repeated writes of a key overwrite its value instead of
            // failing on a duplicate.
            string sql = "insert or replace into params (key, value) values (@key, @value)";
            lock (conn)
            {
                SQLiteCommand command = new SQLiteCommand(sql, conn);
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@value", value);
                command.ExecuteNonQuery();
            }
            return true;
        }

        /// <summary>
        /// Runs on the worker thread; the whole batch is inserted in one transaction, which is far
        /// faster in SQLite than committing each row.
        /// </summary>
        private bool InsertActDataDelegate(params object[] args)
        {
            SQLiteConnection conn = (SQLiteConnection)args[0];
            LinkedList<LBActData> data = (LinkedList<LBActData>)args[1];

            lock (conn)
            {
                // Disposing the transaction rolls it back if a statement fails before the commit.
                using SQLiteTransaction dbTransaction = conn.BeginTransaction();

                foreach (LBActData row in data)
                {
                    // The hash is computed here and also written back onto the caller's row object.
                    row.Md5Act = LBKitUtil.MD5Hash(row.Json);

                    // "insert or ignore" skips any row that would break a unique constraint, so
                    // resending the same readings does not add duplicates.
                    String Sql = "insert or ignore into act (sensorid, time_stamp, json, md5act) " +
                        "values (@sensorid, @timestamp, @json, @md5act)";
                    SQLiteCommand command = new SQLiteCommand(Sql, conn);
                    command.Parameters.AddWithValue("@sensorid", row.SensorID);
                    command.Parameters.AddWithValue("@timestamp", row.Timestamp);
                    command.Parameters.AddWithValue("@json", row.Json);
                    command.Parameters.AddWithValue("@md5act", row.Md5Act);
                    command.ExecuteNonQuery();
                }

                dbTransaction.Commit();
            }

            return true;
        }

        // Purpose: handle post-termination tasks not specific to the ActDB worker
        // subscribe to the callback handler of the actDB worker (LBDatabaseWorkerCallback):
        private void TerminationHelper(bool terminated)
        {
            try
            {
                // build up number of permits
                for (int acquireCount = 0; acquireCount < MaxPermits; acquireCount++)
                {
                    readSemaphore.WaitOne();
                }

                // Begin delete code
                // Terminate has cleared the singleton already. A manager built since then shares
                // this database object and reopens it in its own Initialize, so it is left open
                // for that manager.
                lock (singletonLock)
                {
                    if (actDB != null && actManager == null)
                    {
                        actDB.Terminate();
                    }
                }
                actDB = null;

                // Assign worker to null
                actWorker = null;

                currentOwner = "none";

                // All permits are handed back so the named semaphore returns to its full count.
                readSemaphore.Release(MaxPermits);

                ActDBMgrLogger.Info("ActDB Manager Terminated");
            }
            catch (Exception ex)
            {
                ActDBMgrLogger.Error(ex.Message, ex);
            }
        }
    }
}
