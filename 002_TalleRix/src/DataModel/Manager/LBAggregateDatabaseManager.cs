/*
 * Keeps one shared manager over the aggregate SQLite database, holding summed activity slots and
 * daily goals. Reads run on the caller's thread: each takes a permit of readSemaphore, locks the
 * connection and returns null or -1 when the database is not open. Inserts are queued through
 * Initialize's LBDatabaseWorker and run as delegates on its thread inside one transaction.
 * Terminate clears the singleton and stops the worker; once the queue drains, TerminationDelegate
 * takes every permit to wait out running reads, then closes the database and drops the worker,
 * leaving this instance unusable.
 */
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
using TalleRix.DataModel.Utils;

/**
 * 
 * !!!!!!!!!!!!!!! CAUTION: THIS MANAGER FILE ALSO GENERATES Goals !!!!!!!!!!!!!
 * 
 */  

namespace TalleRix.DataModel.Manager
{
    /// <summary>
    /// Singleton that owns the aggregate database, holding hourly and daily summary data and daily
    /// goals. Writes go through one worker thread; reads hold one permit of readSemaphore so
    /// termination can wait for them. Reads and writes lock the connection, which is not safe to
    /// use from two threads at once.
    /// </summary>
    public class LBAggregateDatabaseManager
    {
        /// <summary>
        /// Cleared by Terminate, so the next Instance call builds a new manager instead of
        /// returning the terminated one.
        /// </summary>
        private static volatile LBAggregateDatabaseManager aggregateManager;
        private static object singletonLock = new Object();

        /// <summary>
        /// Created by the first Initialize and reset to null by TerminationDelegate; every insert
        /// method queues through it.
        /// </summary>
        private LBDatabaseWorker aggregateWorker;
        /// <summary>
        /// Each read holds one of the MaxPermits permits; TerminationDelegate takes all of them to
        /// know no read is in progress, which also caps concurrent reads at MaxPermits.
        /// </summary>
        private Semaphore readSemaphore;
        private LBAggregateDatabase aggregateDB;
        private const int MaxPermits = 100;

        /// <summary>
        /// Set by Initialize or the Owner setter and reset to "none" once termination completes.
        /// </summary>
        private string currentOwner = "none";

        private ILog AggrDBMgrLogger;

        private LBAggregateDatabaseManager()  // private default constructor:
        {
            // LBAggregateDatabase.Instance is shared, so a manager created after Terminate works
            // on this same database object.
            this.aggregateDB = LBAggregateDatabase.Instance;

            this.readSemaphore = new Semaphore(MaxPermits, MaxPermits, "Aggregate-DB-Semaphore");
            this.AggrDBMgrLogger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        public static LBAggregateDatabaseManager Instance
        {
            get
            {
                lock (singletonLock)
                {
                    if (aggregateManager == null)
                    {
                        aggregateManager = new LBAggregateDatabaseManager();
                    }

                    return aggregateManager;
                }
            }
        }

        /// <summary>
        /// An open database is closed before reopening for the new owner. The worker is created
        /// only once. After TerminationDelegate has set aggregateDB to null this does nothing, so a
        /// terminated manager needs Instance to get a fresh one.
        /// </summary>
        public void Initialize(String owner)
        {
            if (aggregateDB != null)
            {
                if (aggregateDB.Open)
                {
                    aggregateDB.Terminate();
                }

                currentOwner = owner;
                aggregateDB.Initialize(owner);
                if (aggregateWorker == null)
                {
                    aggregateWorker = new LBDatabaseWorker("Aggregate-DB", TerminationDelegate);
                }
            }
        }

        /// <summary>
        /// The singleton is cleared before the worker is stopped, so that TerminationDelegate finds
        /// aggregateManager null and closes the database. The worker calls TerminationDelegate at
        /// once when no worker thread is running, otherwise after its queue has drained.
        /// </summary>
        public void Terminate()
        {
            lock (singletonLock)
            {
                aggregateManager = null;
            }

            if (aggregateWorker != null)
            {
                // Forces the work to stop when all tasks are complete
                aggregateWorker.Terminate();
            }

            AggrDBMgrLogger.Info("AggregateDBManager Terminated");
        }

        /// <summary>
        /// Returns the newest goal row whose tlocal is at or before reference: with rows at 1000
        /// and 2000 and reference 1500, the 1000 row. Returns null when no row qualifies or the
        /// database is not open.
        /// </summary>
        public LBGoalData FetchMostRecentGoalRow(int reference)
        {
            LBGoalData result = null;

            if (aggregateDB != null && aggregateDB.DBConnection != null)
            {
                // Each read holds one permit, so TerminationDelegate cannot close the database in
                // the middle of it. The permit is released even when the query throws.
                readSemaphore.WaitOne();

                string sql = @"
                    select 
                        tlocal
                        , t
                        , good_posture_seconds
                        , steps
                    from
                        goals
                    where 
                        tlocal <= @reference
                    order by
                        tlocal desc
                    limit 1
                ";
                try
                {
                    lock (aggregateDB.DBConnection)
                    {
                        using SQLiteCommand command = new SQLiteCommand(sql, aggregateDB.DBConnection);
                        command.Parameters.AddWithValue("@reference", reference);
                        using SQLiteDataReader reader = command.ExecuteReader();

                        if (reader.Read())
                        {
                            result = new LBGoalData(reader);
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

        // Pull goal data between two timestamps
        public LinkedList<LBGoalData> FetchDailyGoalRows(int start, int stop)
        {
            // Null means the database was not open; an open database with no matching rows gives
            // an empty list. The between test includes both start and stop.
            LinkedList<LBGoalData> result = null;

            if (aggregateDB != null && aggregateDB.DBConnection != null)
            {
                readSemaphore.WaitOne();

                string sql = @"
                    select 
                        tlocal
                        , t
                        , good_posture_seconds
                        , steps  
                    from 
                        goals
                    where 
                        tlocal between @start and @stop
                    order by
                        tlocal asc
                ";
                try
                {
                    lock (aggregateDB.DBConnection)
                    {
                        using SQLiteCommand command = new SQLiteCommand(sql, aggregateDB.DBConnection);
                        command.Parameters.AddWithValue("@start", start);
                        command.Parameters.AddWithValue("@stop", stop);
                        using SQLiteDataReader reader = command.ExecuteReader();

                        result = new LinkedList<LBGoalData>();
                        while (reader.Read())
                        {
                            result.AddLast(new LBGoalData(reader));

                        }
                    }
                }
                finally
                {
                    readSemaphore.Release();
                }
            }

            return result;
        }

        /// <summary>
        /// activityColNames must not be null, since its Length is read before any check. Each named
        /// column is summed per clock hour, and one row per hour comes back with the hour's first
        /// tlocal, the smallest delta, the shared deltaWall and the count of distinct slots.
        /// </summary>
        public LinkedList<LBAggregateData> FetchHourlyAggregatedRows(int start, int end, String[] activityColNames)
        {
            LinkedList<LBAggregateData> result = null; 
            String[] aggregatedCols = new String[activityColNames.Length];

            if (aggregateDB != null && aggregateDB.DBConnection != null)
            {
                readSemaphore.WaitOne();

                // Set up query columns
                for (int i = 0; i < aggregatedCols.Length; i++)
                {
                    // Column names cannot be bound as parameters, so they are quoted into the SQL
                    // text; "steps" becomes sum("steps") as "steps".
                    aggregatedCols[i] = "sum(" + QuoteIdentifier(activityColNames[i]) + ") as " + QuoteIdentifier(activityColNames[i]);
                }

                //-- At the moment the server needs at least 10 minutes after a block end_time, 
                // and php uses IS NEW clause "WHERE end_time < date_sub(now(), INTERVAL 10 MINUTE)"
                // For now use 5 minutes since the backend still has 10 mins needed

                var now = LBDataSourceUtils.ToUnixTimestamp(DateTime.Now);
                // adjust down to 5-minute boundary
                now = now - (now % 300);
                // now is floored to a 300-second boundary and then capped at end, so it never
                // passes the queried range: 10:07:30 becomes 10:05:00, and an end of 09:00 would
                // replace it.
                if (now > end)
                {
                    now = end;
                }

                //--
                // The visualization app determines chart for a given day based on first and last tick
                // Thinking it will be better to write the deltaWall value as budget of what should be the
                // length of the last record to complete the hour, or the entire day. 
                // Client app should rely on the provided deltaWall value since it is the only valid past data.
                var deltaWall = now - start + 300; // Take the smallest number

                // deltaWall is the same integer literal on every row: with start 36000 and now
                // 39000 it is 39000 - 36000 + 300 = 3300 seconds. Because now is capped at end, it
                // never exceeds end - start + 300.
                var timePart = "min(tlocal) as tlocal, min(delta) as delta, " + deltaWall + " as deltaWall, count(distinct tlocal) as n_slots, " + String.Join(", ", aggregatedCols);

                // Grouping on tlocal - 300 puts a slot stamped exactly on the hour into the
                // previous hour, e.g. tlocal 36000 (10:00 by unixepoch, which formats as UTC)
                // groups under hour 09. Both bounds are bound as parameters; only the column list
                // and deltaWall are built into the text.
                string sql = @"
                    select " + timePart + @"
                    from
                        aggregate
                    where
                        tlocal between @start and @stop
                    group by
                        strftime('%Y-%m-%d %H', tlocal - 300, 'unixepoch')
                    order by
                        tlocal asc
                ";
                try
                {
                    lock (aggregateDB.DBConnection)
                    {
                        using SQLiteCommand command = new SQLiteCommand(sql, aggregateDB.DBConnection);
                        command.Parameters.AddWithValue("@start", start);
                        command.Parameters.AddWithValue("@stop", end);
                        using SQLiteDataReader reader = command.ExecuteReader();

                        // Created only after the query succeeds, so an exception leaves result
                        // null and propagates once the permit is released.
                        result = new LinkedList<LBAggregateData>();
                        while (reader.Read())
                        {
                            result.AddLast(new LBAggregateData(reader));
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
        /// Same as FetchHourlyAggregatedRows, except that rows are grouped per calendar day instead
        /// of per hour; deltaWall is still measured from start.
        /// </summary>
        public LinkedList<LBAggregateData> FetchDailyAggregatedRows(int start, int end, String[] activityColNames)
        {
            LinkedList<LBAggregateData> result = null;
            String[] aggregatedCols = new String[activityColNames.Length];

            if (aggregateDB != null && aggregateDB.DBConnection != null)
            {
                readSemaphore.WaitOne();

                // Begin select
                for (int i = 0; i < aggregatedCols.Length; i++)
                {
                    aggregatedCols[i] = "sum(" + QuoteIdentifier(activityColNames[i]) + ") as " + QuoteIdentifier(activityColNames[i]);
                }

                var now = LBDataSourceUtils.ToUnixTimestamp(DateTime.Now);
                // adjust down to 5-minute boundary
                now = now - (now % 300);

                if (now > end)
                {
                    now = end;
                }

                var deltaWall = now - start + 300; // Take the smallest number
                var timePart = "min(tlocal) as tlocal, min(delta) as delta, " + deltaWall + " as deltaWall, count(distinct tlocal) as n_slots, " + String.Join(", ", aggregatedCols);

                // Subtracting 300 assigns a slot stamped exactly at midnight to the day before, as
                // in the hourly query.
                string sql = @"
                    select " + timePart + @"
                    from
                        aggregate
                    where
                        tlocal between @start and @stop
                    group by
                        strftime('%Y-%m-%d', tlocal - 300, 'unixepoch')
                    order by
                        tlocal asc
                ";
                try
                {
                    lock (aggregateDB.DBConnection)
                    {
                        using SQLiteCommand command = new SQLiteCommand(sql, aggregateDB.DBConnection);
                        command.Parameters.AddWithValue("@start", start);
                        command.Parameters.AddWithValue("@stop", end);
                        using SQLiteDataReader reader = command.ExecuteReader();

                        result = new LinkedList<LBAggregateData>();
                        while (reader.Read())
                        {
                            result.AddLast(new LBAggregateData(reader));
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
        /// Returns -1 when the database is not open or no row has tlocal above the constant in the
        /// query; smaller tlocal values are ignored.
        /// </summary>
        public int FetchOldestTLocal()
        {
            int result = -1;

            if (aggregateDB != null && aggregateDB.DBConnection != null)
            {
                readSemaphore.WaitOne();

                string sql = "select min(tlocal) as tlocal from aggregate where tlocal > 946684800";
                try
                {
                    lock (aggregateDB.DBConnection)
                    {
                        using SQLiteCommand command = new SQLiteCommand(sql, aggregateDB.DBConnection);

                        using SQLiteDataReader reader = command.ExecuteReader();

                        // min() over no matching rows still yields one row holding NULL, so Read
                        // succeeds and the IsDBNull check is what keeps the -1.
                        if (reader.Read())
                        {
                            // Is there a possibility that the result set is null, resulting in a null exception?
                            if (!reader.IsDBNull(0))
                            {
                                result = reader.GetInt32(0);
                            }
                        }
                    }
                }
                finally
                {
                    readSemaphore.Release(1);
                }
            }

            return (result);
        }



        /// <summary>
        /// True only when the worker accepted the job, so it is false after Terminate has stopped
        /// it accepting. It means queued, not written: the callback later gets the delegate's
        /// result on the worker thread.
        /// </summary>
        public bool InsertAggregateData(LinkedList<LBAggregateData> data, LBDatabaseTaskCallback callback = null)
        {
            bool success = false;

            if (aggregateDB != null && aggregateDB.DBConnection != null) // run routine to store sets in the local database
            {
                success = aggregateWorker.AddTaskWithResult(this.InsertAggregateDataDelegate, callback, new object[] { aggregateDB.DBConnection, data });
            }

            return (success);
        }


        /// <summary>
        /// Wraps one goal into a single-row list: TLocal is the given startTime, and T is the
        /// current UTC time as a Unix timestamp. Returns true whenever the database is open.
        /// </summary>
        public bool InsertDailyGoalData(int startTime, double postureGoal, double stepsGoal, LBDatabaseTaskCallback callback = null)
        {
            bool success = false;
            if (aggregateDB != null && aggregateDB.DBConnection != null) // run routine to store sets in the local database
            {
                LinkedList<LBGoalData> data = new LinkedList<LBGoalData>();

                LBGoalData goalRow = new LBGoalData();

                goalRow.TLocal = startTime;

                goalRow.T = LBDataSourceUtils.ToUnixTimestamp(DateTime.UtcNow);

                goalRow.GoodPostureSecondsGoal = postureGoal;
                goalRow.StepsGoal = stepsGoal;

                data.AddLast(goalRow);

                // The connection is captured when the job is queued, so the delegate uses it even
                // if aggregateDB changes before it runs.
                aggregateWorker.AddTaskWithResult(this.InsertGoalDataDelegate, callback, new object[] { aggregateDB.DBConnection, data });
                success = true;
            }

            return (success);
        }

        /// <summary>
        /// Returns true whenever the database is open; the callback receives the write's actual
        /// result.
        /// </summary>
        public bool InsertGoalData(LinkedList<LBGoalData> data, LBDatabaseTaskCallback callback = null)
        {
            bool success = false;

            if (aggregateDB != null && aggregateDB.DBConnection != null) // run routine to store sets in the local database
            {
                aggregateWorker.AddTaskWithResult(this.InsertGoalDataDelegate, callback, new object[] { aggregateDB.DBConnection, data });
                success = true;
            }

            return (success);
        }

        /// <summary>
        /// Setting this changes only the recorded name; the database is reopened for an owner only
        /// by Initialize.
        /// </summary>
        public string Owner
        {
            get { return currentOwner; }
            set { currentOwner = value; }
        }

        /// <summary>
        /// Runs on the worker thread. The connection lock keeps reads out while the transaction is
        /// open, and all rows commit together or not at all. "insert or replace" overwrites any
        /// existing row that conflicts on a unique key, so a repeated goal replaces the stored one.
        /// An exception reaches the worker, which logs it and passes false to the callback.
        /// </summary>
        private bool InsertGoalDataDelegate(params object[] args)
        {
            SQLiteConnection conn = (SQLiteConnection)args[0];
            LinkedList<LBGoalData> goalData = (LinkedList<LBGoalData>)args[1];

            lock (conn)
            {
                // Disposing the transaction rolls it back if a statement fails before the commit.
                using SQLiteTransaction dbTransaction = conn.BeginTransaction();

                foreach (LBGoalData goalRow in goalData)
                {
                    string sql = @"
                    insert or replace into goals
                        (tlocal, t, good_posture_seconds, steps)
                    values
                        (@tlocal, @t, @good_posture_seconds, @steps);
                ";

                    SQLiteCommand command = new SQLiteCommand(sql, conn);

                    command.Parameters.AddWithValue("@tlocal", goalRow.TLocal);
                    command.Parameters.AddWithValue("@t", goalRow.T);
                    command.Parameters.AddWithValue("@good_posture_seconds", goalRow.GoodPostureSecondsGoal);
                    command.Parameters.AddWithValue("@steps", goalRow.StepsGoal);

                    command.ExecuteNonQuery();
                }

                dbTransaction.Commit();
            }

            return true;
        }

        private bool InsertAggregateDataDelegate(params object[] args)
        {
            SQLiteConnection conn = (SQLiteConnection)args[0];
            LinkedList<LBAggregateData> data = (LinkedList<LBAggregateData>)args[1];

            lock (conn)
            {
                // Disposing the transaction rolls it back if a statement fails before the commit.
                using SQLiteTransaction dbTransaction = conn.BeginTransaction();

                string Sql = "";

                foreach (LBAggregateData row in data)
                {
                    if (row.ColumnNames.Length > 0)
                    {
                        String[] quotedCols = new String[row.ColumnNames.Length];
                        String[] paramNames = new String[row.ColumnNames.Length];
                        for (int i = 0; i < row.ColumnNames.Length; i++)
                        {
                            quotedCols[i] = QuoteIdentifier(row.ColumnNames[i]);
                            paramNames[i] = "@p" + i;
                        }

                        Sql = "insert or ignore into aggregate (sensorid, " + String.Join(", ", quotedCols) + ")" +
                            "values (@sensorid, " + String.Join(", ", paramNames) + ");";
                        SQLiteCommand command = new SQLiteCommand(Sql, conn);
                        command.Parameters.AddWithValue("@sensorid", row.SensorID);
                        for (int i = 0; i < row.ColumnNames.Length; i++)
                        {
                            // ColumnValues is read by the same index as ColumnNames, so it needs
                            // at least as many entries.
                            command.Parameters.AddWithValue(paramNames[i], row.ColumnValues[i]);
                        }
                        command.ExecuteNonQuery();
                    }
                }

                dbTransaction.Commit();
            }

            return true;
        }

        //////////// UTILS ////////////

        private static String QuoteIdentifier(String name)
        {
            // Wraps the name in double quotes and doubles any quote inside it, so ab"c becomes
            // "ab""c"; null becomes the empty quoted name "".
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }

        // Purpose: handle post-termination tasks not specific to the DataSource worker
        // subscribe to the callback handler or the dataSource worker (LBDatabaseWorkerCallback)
        private void TerminationDelegate(Boolean terminated)
        {
            // Runs on the worker thread after its last job, or on the thread calling Terminate
            // when no worker thread is alive. The permits are taken one at a time, so this blocks
            // until every running read has released its permit, and new reads wait meanwhile.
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
                    if (aggregateDB != null && aggregateManager == null)
                    {
                        aggregateDB.Terminate();
                    }
                }
                // Left null for good: Initialize and all reads and writes of this instance then do
                // nothing or return their empty result.
                aggregateDB = null;

                // Assign worker to null
                aggregateWorker = null;

                currentOwner = "none";

                // Hands back every permit so reads blocked during termination can continue.
                readSemaphore.Release(MaxPermits);

                AggrDBMgrLogger.Info("AggregateDB Manager Terminated.");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, because this runs as the worker's callback.
                AggrDBMgrLogger.Error(ex.Message, ex);
            }

        }
    }
}
