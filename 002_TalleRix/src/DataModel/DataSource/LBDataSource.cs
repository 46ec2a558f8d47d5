using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalleRix.Core;
using TalleRix.DataModel.Core;
using TalleRix.DataModel.Utils;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.Worker;
using TalleRix.DataModel.Manager;
using TalleRix.Globals;

namespace TalleRix.DataModel.DataSource
{
    /// <summary>
    /// LBDataSource is a singleton class that abstracts away the complexities of aggregating and uploading/downloading act data.
    /// LBDataSource uses two LBDatabaseManager instances - one for querying its database cache act.db,
    /// and other for querying the processed aggregate database aggregate.db.
    /// Callers should interact with this class through public methods.
    /// A single instance of LBDataSource maintains the following timers:
    /// (1) CloudGoalMergeTask - every 15 minutes: manages downloading new goals from the cloud database, recognizing
    /// locally made goal changes, merging goals and updating both the cloud and local databases as needed
    /// (2) CloudActRecoveryTask: tasks for recovering historical activity data from the cloud. Triggered automatically after the disaggregation unit is setup,
    /// and continues working in the background until all available activity data has been recovered into local cache.
    /// (3) CloudActUploadTask - unconditional task that wakes up every 5 minutes to upload any data that has not been uploaded from local cache into the cloud
    /// (4) CloudActSyncTask - task that downloads and processes activity data that was uploaded to the cloud
    ///     by other sensors, rescheduling itself while more data is available
    /// </summary>  
    public class LBDataSource
    {     
        /// <summary>Maximum of 250 activities uploaded to cloud per timer event</summary>
        private static readonly int UploadBatchSize = 250;

        /// <summary>Maximum of 1000 activities downloaded from cloud per timer event</summary>
        private static readonly int DownloadBatchSize = 1000;

        /// <summary>Interval at which activity data is recovered from the cloud</summary>
        private static readonly int CloudRecoveryInterval = 250;

        /// <summary>Interval at which local goals are merged with cloud goals</summary>  
        private static readonly int CloudGoalMergeInterval = 900;

        /// <summary>Class encapsulating information about the PelderaBack user - Owner Name, Hashed Password, TLocal of last recovered activity etc.</summary>
        private class LBUserInfo
        {
            /// <summary>Construct LBUserInfo Instance with given name,hashed password and tlocal</summary>
            public LBUserInfo(string owner, string secret, int tlocal)
            {
                this.owner = owner;
                this.secret = secret;
                this.tlocal = tlocal;
            }
            public override string ToString()
            {
                // The secret is masked, so logging an LBUserInfo never writes the hash.
                return "Owner: "+owner+", Hashed Secret: ***, tlocal: "+tlocal;
            }

            /// <summary>
            /// Name of the PelderaBack user
            /// </summary>
            public string Owner
            {
                get { return owner; }
            }

            /// <summary>
            /// User's password Hashed with MD5 algorithm
            /// </summary>
            public string Secret
            {
                get { return secret; }
            }

            /// <summary>
            /// Local estimate of last recovered activity time
            /// </summary>
            public int TLocal
            {
                get { return tlocal; }
                set { tlocal = value; }
            }
            private string owner;
            private string secret;
            /// <summary>
            /// tlocal is the only mutable field. Each timer task owns its own instance and advances
            /// tlocal between runs as its download cursor.
            /// </summary>
            private int tlocal;           
        }

        /// <summary>Singleton instance of LBDataSource</summary>
        private static LBDataSource dataSource;

        /// <summary>LBDataSource Instance to Database Logger</summary>
        private readonly log4net.ILog DBLogger;       
       
        /// <summary>Local storage parameter indicating internet availability status</summary>
        private bool hasInternet;
        /// <summary>LBDatabaseManager Instance to Actdb</summary>
        private LBActDatabaseManager actManager;
        /// <summary>LBDatabaseManager Instance to Aggregatedb</summary>
        private LBAggregateDatabaseManager aggregateManager;

        /// <summary>Static members for thread-safe assignment of ticket numbers</summary>
        private static readonly object readLock = new object();
        /// <summary>
        /// Tickets start at 1, so a valid ticket never equals TicketError (-1).
        /// </summary>
        private static int readId = 1;
        
        /// <summary>Indicates whether or not each operation can be used without hitch</summary>
        private bool initialized;          

        /// <summary>Timer to trigger periodic goal merging between cloud and local</summary>
        private Timer cloudGoalMergeTimer;
        /// <summary>Timer to trigger periodic background recovery of data from the cloud</summary>
        private Timer cloudActRecoveryTimer;
        /// <summary>Timer to trigger periodic upload of sensor activity data to the cloud</summary>
        private Timer cloudActUploadTimer;
        /// <summary>Timer to trigger periodic download of activity data uploaded to the cloud by other sensors under same owner</summary>
        private Timer cloudActSyncTimer;

        /// <summary>Bools whether or not some goal merging execution task is currently in progress.</summary>
        private bool mergeExecuting;

        /// <summary>Object used to lock readings and writings to mergeExecuting.</summary>
        private Object mergeLock = new Object();

        /// <summary>Variables to store user authentication information which can be accessed by all timer tasks (owner, secret, sensorId)</summary>
        private string currentOwner = "";
        private string currentSensorID = "";
        private string currentSecret = "";

        /// <summary>Delegate to call at the completion of Business Logic data recovery task given FirstConnectTime and LatestConnectTime</summary>
        private LBSensorManager.DataRecoveryCompletionDelegate onDataRecoveryCompletion;

        /// <summary>Error indicator for ticket number queries - returned when setup is incomplete</summary>
        public static readonly int TicketError = -1;

        /// <summary>Activity column names from aggregate database relevant for providing posture information</summary>
        public static readonly string[] postureColumns = new string[]
            {
                LBAggregateDatabase.AggColumnSubjectiveGood ,
                LBAggregateDatabase.AggColumnCarGood,
                LBAggregateDatabase.AggColumnCarBadForward,
                LBAggregateDatabase.AggColumnCarBadBackward,
                LBAggregateDatabase.AggColumnStandBadForward,
                LBAggregateDatabase.AggColumnStandBadSlouch,
                LBAggregateDatabase.AggColumnStandGood,
                LBAggregateDatabase.AggColumnSitBadForward,
                LBAggregateDatabase.AggColumnSitBadSlouch ,
                LBAggregateDatabase.AggColumnSitGood };

        /// <summary>Activity column names relevant for providing steps information</summary>
        public static readonly string[] stepsColumns = new string[]
            {
                LBAggregateDatabase.AggColumnTotalSteps,
                LBAggregateDatabase.AggColumnTotalDistance,
                LBAggregateDatabase.AggColumnTotalCalories,
                LBAggregateDatabase.AggColumnWalkCalories,
                LBAggregateDatabase.AggColumnRunCalories};

        /// <summary>Callback delegate method executed in response to FetchDailyAggregatedRows, FetchHourlyAggregatedRows and RequestRangeActivity queries</summary>
        public delegate void LBDataSourceAggregateResult(int id, LinkedList<LBAggregateData> results);

        /// <summary>Callback delegate method executed in response to RequestRangeActivity queries</summary>
        public delegate void LBDataSourceRangeResult(int id, LinkedList<LBAggregateData> dailyRangeResults, LinkedList<LBAggregateData> hourlyRangeResults);

        /// <summary>Callback delegate method executed in response to RequestDailyGoal</summary>
        public delegate void LBDataSourceGoalResult(int id, LBGoalData result, int tlocal);

        /// <summary>Callback delegate method executed in response to RequestRangeGoal</summary>
        public delegate void LBDataSourceGoalRangeResult(int id, LinkedList<LBGoalData> results);

        /// <summary>Callback delegate method executed in response to RequestOldestActivityTime</summary>
        public delegate void LBDataSourceDateTimeResult(int id, DateTime result);

        /// <summary>Constructor to create a LBDataSource instance with corresponding LBDatabaseManagers for actdb and aggregatedb</summary>
        private LBDataSource()
        {
            this.actManager = LBActDatabaseManager.Instance;            
            this.aggregateManager = LBAggregateDatabaseManager.Instance;            
            this.DBLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }
       

        /// <summary>Accessor for singleton instance of LBDataSource.</summary>
        public static LBDataSource Instance
        {
            get
            {
                if (dataSource == null)
                {
                    dataSource = new LBDataSource();
                }
                return dataSource;
            }
        }
        
        /// <summary>Initialize the LBDataSource with given user credentials.</summary>
        /// <param name="owner">Name of PelderaBack user whose activity data is queried by the calling application</param>
        /// <param name="secret">PelderaBack user's password</param>
        /// <param name="sensorID">PelderaBack device id whose activity data is queried by the calling application. Not applicable if is PelderaBack midsole unit</param>
        /// <remarks>LBDataSource supports only a single user at a time. Given user's information encapsulated into instance for reuse in timer tasks.</remarks>        
        public void Initialize(string owner, string secret, string sensorID)
        {
            // Only the first call takes effect until Terminate runs. A second call with another
            // owner is ignored.
            if(!initialized)
            {
                // The parameter writes below go through actManager, so it is initialized first.
                actManager.Initialize(owner);
                aggregateManager.Initialize(owner);

                //initialize database managers and database communicators
                actManager.UpsertParameter(LBParamsDatabase.KeyLastSeenOwner, owner, null);
                actManager.UpsertParameter(LBParamsDatabase.KeyLastSeenSensorId, sensorID, null);

                currentOwner = owner;
                // Only the MD5 hash is kept; every cloud call sends it as passwd.
                currentSecret = LBKitUtil.MD5Hash(secret);
                currentSensorID = sensorID;
                initialized = true;
            }
            
        }


        /// <summary>Terminate the LBDataSource instance by setting the singleton dataSource to null.</summary>
        /// <remarks>Terminate should be called before initializing a session for a new user</remarks>  
        public void Terminate()
        {
            // Termination runs on its own thread, so Terminate returns before the databases are
            // closed and the timers are ended. A caller that starts a new session right away may
            // still see this instance.
            new Thread(new ThreadStart(() =>
            {
                actManager.Terminate();
                aggregateManager.Terminate();
                // Once this is false, reader threads created by the Request methods are never
                // started, so their callbacks never run.
                initialized = false;
                // Ending recovery here also reports false through the recovery completion
                // delegate, if one is still set.
                EndCloudActRecovery();
                EndCloudActUpload();
                EndCloudActSync();
                EndCloudGoalMerge();    
                // Clearing the singleton makes the next Instance call build a fresh object with
                // new database manager references. This object's timers have already been disposed
                // above.
                dataSource = null;
            }))
            { Name = "DataSource-Terminator" }.Start();
            
        }

        /// <summary>Accessor functions to get updated internet availability status from SensorManager</summary>
        public bool HasInternet
        {
            get
            {
                return hasInternet;
            }
            set
            {
                hasInternet = value;
                // Losing the connection ends all four tasks. Setting it back to true does not
                // restart them; the Begin methods must be called again.
                if (!hasInternet)
                {
                    EndCloudActRecovery();
                    EndCloudActUpload();
                    EndCloudActSync();
                    EndCloudGoalMerge();
                }
            }
        }
        
       
        /// <summary>
        /// Begin periodic goal merging on the LBDataSource instanceâ€™s cloudGoalMergeTask.
        /// Between calls to this method and EndCloudGoalMerge, goals will be periodically merged
        /// between local state and the cloud.
        /// </summary>
        public void BeginCloudGoalMerge()
        {
            // Each Begin method does nothing while offline or while its timer already exists, so
            // repeated calls start only one task.
            if (hasInternet && cloudGoalMergeTimer == null && aggregateManager!=null)
            {
                //Set up timer such that it fires on the beginning of next 5 minute countdown
                int minutesTo5 = 5 - (DateTime.Now.Minute % 10 % 5);
                int toFire = minutesTo5 * 60 - DateTime.Now.Second;
                if (toFire <= 0) toFire = 300 + toFire;
                //Fire immediately to start goal merging
                MergeGoalsTaskAsync(null);                 
                // The period is given in seconds, so CloudGoalMergeInterval = 900 means every 15
                // minutes.
                cloudGoalMergeTimer = new Timer(new TimerCallback(MergeGoalsTaskAsync), null, new TimeSpan(0, 0, toFire), new TimeSpan(0, 0, CloudGoalMergeInterval));
            }
        }

        /// <summary>
        /// Begin historical activity data recovery from the cloud as a background task on the LBDataSourceâ€™s cloudRecoveryTask. 
        /// This method starts up the cloud activity data recovery, which runs until all data is recovered or endCloudRecovery() is called.
        /// </summary>
        /// <remarks>Retrieve the TLocal information from aggregate database - which manages the recovery timestamps</remarks>
        public void BeginCloudActRecovery(LBSensorManager.DataRecoveryCompletionDelegate recoveryCompletionDelegate)
        {
            if (hasInternet && cloudActRecoveryTimer == null && aggregateManager!=null)
            {
                onDataRecoveryCompletion = recoveryCompletionDelegate;
                // A negative oldest tlocal is handled by the recovery task, which then starts from
                // 24 hours past current UTC.
                int tlocal = aggregateManager.FetchOldestTLocal();
                LBUserInfo info = new LBUserInfo(currentOwner, currentSecret, tlocal);
                
                DBLogger.DebugFormat("Recovering Historical Data starting from t = {0}", tlocal);
                
                // This is a one-shot timer, with a due time of 0 and no period.
                // CloudRecoveryTaskAsync re-arms it only after each download finishes, so recovery
                // runs never overlap.
                cloudActRecoveryTimer = new Timer(new TimerCallback(CloudRecoveryTaskAsync), info, 0, Timeout.Infinite);
            }
        }

        /// <summary>Begin activity data upload to the cloud as a background task on the LBDataSourceâ€™s cloudUploadTask</summary>  
        public void BeginCloudActUpload()
        {
            if (hasInternet && cloudActUploadTimer == null && actManager != null)
            {
                LBUserInfo info = new LBUserInfo(currentOwner, currentSecret, 0);
                // The first upload runs after 1 second, then every 5 minutes, whether or not the
                // previous upload has finished.
                cloudActUploadTimer = new Timer(new TimerCallback(CloudUploadTask), info, new TimeSpan(0, 0, 1), new TimeSpan(0, 5, 0));
            }
        }

        /// <summary>Begin activity data download from the cloud as a background task on the LBDataSourceâ€™s cloudSyncTask</summary>
        public void BeginCloudActSync()
        {
            if (hasInternet && cloudActSyncTimer == null && aggregateManager!=null)
            {               
                LBUserInfo info = new LBUserInfo(currentOwner,currentSecret,0);
                // Sync starts with a TLocal of 0, which is sent as min_tlocal. Each run then moves
                // it to the largest tlocal received.
                cloudActSyncTimer = new Timer(new TimerCallback(CloudSyncTask), info, 0, Timeout.Infinite);
            }
        }

        /// <summary>End periodic goal merging on the LBDataSource instance.</summary>
        public void EndCloudGoalMerge()
        {
            if (cloudGoalMergeTimer != null)
            {
                cloudGoalMergeTimer.Dispose();
                cloudGoalMergeTimer = null;
            }
        }

        /// <summary>End historical activity recovery on the LBDataSource instance.
        /// Also tells business logic that recovery ended before it was complete.</summary>
        public void EndCloudActRecovery()
        {
            if (cloudActRecoveryTimer != null)
            {
                cloudActRecoveryTimer.Dispose();
                cloudActRecoveryTimer = null;
                
                // Notify SensorManager(i.e. Business Logic) that this recovery instance was cut short
                if (onDataRecoveryCompletion != null)
                {
                    // false tells the business logic that recovery stopped early. The delegate is
                    // then cleared so this run reports only once.
                    onDataRecoveryCompletion(false);
                    onDataRecoveryCompletion = null;
                    DBLogger.Info("Ending Data Recovery. Sending notifications to client");
                }                 
            }
        }

        /// <summary>End activity data upload to the cloud on the LBDataSource instance.</summary>
        public void EndCloudActUpload()
        {
            if (cloudActUploadTimer != null)
            {
                cloudActUploadTimer.Dispose();
                cloudActUploadTimer = null;
            }
        }

        /// <summary>End activity data download from the cloud on the LBDataSource instance.</summary>
        public void EndCloudActSync()
        {
            if (cloudActSyncTimer != null)
            {
                cloudActSyncTimer.Dispose();
                cloudActSyncTimer = null;
            }
        }

        /// <summary>
        /// Request hour activity for specified timestamp and activity columns. Executes a query against aggregatedb to extract
        /// hour specific slice of data. The result of the query is returned to the caller through a LBDataSourceAggregateResult callback
        /// </summary>
        public int RequestHourActivity(int year, int month, int dom, int hour, string[] activityColumns, LBDataSourceAggregateResult callback)
        {
            int ticket = TicketError;
            if (aggregateManager != null)
            {
                lock (readLock)
                {
                    // Tickets are taken under a shared lock, so concurrent requests never receive
                    // the same number.
                    ticket = readId++;
                }                
                ThreadStart readerStart = () => {
                    DBLogger.DebugFormat("Created new thread for Requesting Hourly Activity");
                    // The caller's column array is copied when the reader thread runs, not when
                    // the request is made.
                    string[] colNames = new string[activityColumns.Length];
                    activityColumns.CopyTo(colNames, 0);
                    RequestHourActivityTask(year, month, dom, hour, colNames, ticket, callback);
                };
                Thread readerThread = new Thread(readerStart);
                readerThread.Name = "Reader-" + ticket;
                // When not initialized, the thread is never started, so the ticket is returned but
                // its callback never runs.
                if (initialized)
                {
                    readerThread.Start();
                }
            }
            return ticket;
        }

        /// <summary>
        /// Request activity between two aggregate timestamps. Timestamps are specified by DateTime instances.
        /// Query executed against both the daily and hourly aggregate columns, and results returned to caller through a LBDataSourceRangeResult callback.
        /// </summary>
        public int RequestRangeActivity(DateTime startDate, DateTime endDate, string[] activityColumns, LBDataSourceRangeResult callback)
        {
            int ticket = TicketError;
            if (aggregateManager != null)
            {
                lock (readLock)
                {
                    ticket = readId++;
                }                
                ThreadStart readerStart = () => {
                    string[] colNames = new string[activityColumns.Length];
                    activityColumns.CopyTo(colNames, 0);
                    RequestRangeActivityTask(startDate, endDate, colNames, ticket, callback);
                };
                Thread readerThread = new Thread(readerStart);
                readerThread.Name = "Reader-" + ticket;
                if (initialized)
                {
                    readerThread.Start();
                }
            }
            return ticket;
        }
        
        /// <summary>Request hour activity for specified timestamp and activity columns. Query result returned to caller through LBDataSourceAggregateResult callback</summary>
        /// <remarks> This method uses the relative aggregatedb column names in constructing the query. Ideally, this method should be allowed to access only column names
        /// that actually begin with the prefix: 'hour_'. Currently accepts any column name as valid.</remarks>
        public int RequestHourActivity(int year, int month, int dom, string[] activityColumns, LBDataSourceAggregateResult callback)
        {
            int ticket = TicketError;
            if (aggregateManager != null)
            {
                lock (readLock)
                {
                    ticket = readId++;
                }                
                ThreadStart readerStart = () => {
                    string[] colNames = new string[activityColumns.Length];
                    activityColumns.CopyTo(colNames, 0);
                    RequestHourlyActivityTask(year, month, dom, colNames, ticket, callback);
                };
                Thread readerThread = new Thread(readerStart);
                readerThread.Name = "Reader-" + ticket;
                if (initialized)
                {
                    readerThread.Start();
                }
            }
            return ticket;
        }

        /// <summary>Request total activity until given hour, extracts the slice (from midnight to the given hour). Activity columns are used to extract the selected information from aggregatedb</summary>
        public int RequestHourlyActivityUpto(int year, int month, int dom,int hour, string[] activityColumns, LBDataSourceAggregateResult callback)
        {
            int ticket = TicketError;
            if (aggregateManager != null)
            {
                lock (readLock)
                {
                    ticket = readId++;
                }                
                ThreadStart readerStart = () => {
                    string[] colNames = new string[activityColumns.Length];
                    activityColumns.CopyTo(colNames, 0);
                    RequestHourlyActivityTaskUpto(year, month, dom, hour, colNames, ticket, callback);
                };
                Thread readerThread = new Thread(readerStart);
                readerThread.Name = "Reader-" + ticket;
                if (initialized)
                {
                    readerThread.Start();
                }
            }
            return ticket;
        }
        /// <summary>Request activity result for a given day with given activity columns - uploaded from other sensors under same owner</summary>
        /// <remarks> This method uses the relative aggregatedb column names in constructing the query. Ideally, this method should be allowed to access only column names
        /// that actually begin with the prefix: 'day_'. Currently accepts any column name as valid.</remarks>
        public int RequestDailyActivity(int year, int month, int dom, string[] activityColumns, LBDataSourceAggregateResult callback)
        {
            int ticket = TicketError;
            if (aggregateManager != null)
            {
                lock (readLock)
                {
                    ticket = readId++;
                }                
                ThreadStart readerStart = () => {
                    string[] colNames = new string[activityColumns.Length];
                    activityColumns.CopyTo(colNames, 0);
                    RequestDailyActivityTask(year, month, dom, colNames, ticket, callback);
                };
                Thread readerThread = new Thread(readerStart);
                readerThread.Name = "Reader-" + ticket;
                if (initialized)
                {
                    readerThread.Start();
                }
            }
            return ticket;
        }
             
        /// <summary>Request daily goal result from goals columns in aggregatedb. TLocal of recently triggered LBSensor is also returned to caller in callback</summary>
        public int RequestDailyGoals(int year, int month, int dom, LBDataSourceGoalResult callback)
        {
            int ticket = TicketError;
            if (aggregateManager != null)
            {
                lock (readLock)
                {
                    ticket = readId++;
                }                
                ThreadStart readerStart = () =>
                {
                    RequestDailyGoalsTask(year, month, dom, ticket, callback);
                };
                Thread readerThread = new Thread(readerStart);
                readerThread.Name = "Reader-" + ticket;
                if (initialized)
                {
                    readerThread.Start();
                }
            }
            return ticket;
        }

        /// <summary>Request goal result within given index range of goal rows in aggregatedb. Calling callback with state variable ticket signifying number of operations</summary>
        public int RequestGoalRange(DateTime startDate, DateTime endDate, LBDataSourceGoalRangeResult callback)
        {
            int ticket = TicketError;
            if (aggregateManager != null)
            {
                lock (readLock)
                {
                    ticket = readId++;
                }                
                ThreadStart readerStart = () =>
                {
                    RequestGoalRangeTask(startDate, endDate, ticket, callback);
                };
                Thread readerThread = new Thread(readerStart);
                readerThread.Name = "Reader-" + ticket;
                if (initialized)
                {
                    readerThread.Start();
                }
            }
            return ticket;
        }

        /// <summary>Request the time of oldest activity uploaded by the sensor  from aggregatedb. Useful to update clients about data recovery completion status </summary>
        public int RequestOldestActivityTime(LBDataSourceDateTimeResult callback)
        {
            int ticket = TicketError;
            lock (readLock)
            {
                ticket = readId++;
            }
            Thread readerThread = new Thread(
                new ThreadStart(() => {
                    RequestOldestActivityTimeTask(ticket, callback);
                }))
            { Name = "Reader-" + ticket };
            if (initialized)
            {
                readerThread.Start();
            }
            return ticket;
        }

        /// <summary>Returns the merged goal list stored in aggregate database</summary>
        public LinkedList<LBGoalData> GetGoals()
        {
            // This reads every goal row on the caller's thread, with no ticket or callback.
            return aggregateManager.FetchDailyGoalRows(0, Int32.MaxValue);
        }

        #region Request_Activity_Implementation
        /// <summary>Task to aggregate daily activity data for given post-process sensor bit(s) and execute callback with results</summary>
        private void RequestDailyActivityTask(int year, int month, int dom, string[] colNames, int ticket, LBDataSourceAggregateResult callback)
        {
            if (aggregateManager != null)
            {
                int timeStart = LBDataSourceUtils.GetFirstBlockTimeOfDay(year, month, dom);
                int timeEnd = LBDataSourceUtils.GetLastBlockTimeOfDay(year, month, dom);
                LinkedList<LBAggregateData> results = aggregateManager.FetchDailyAggregatedRows(timeStart, timeEnd, colNames);

                if (callback != null)
                {
                    if (results != null && results.Count > 0)
                    {
                        callback(ticket, results);
                    }
                    else
                    {
                        // An empty result reaches the callback as null, never as an empty list.
                        callback(ticket, null);
                    }
                }
            }
        }

        /// <summary>Task to aggregate hour specific activity data for given post-process sensor bit(s) and execute callback with results</summary>
        private void RequestHourActivityTask(int year, int month, int dom, int hour, string[] colNames, int ticket, LBDataSourceAggregateResult callback)
        {
            if (aggregateManager != null)
            {
                int timeStart = LBDataSourceUtils.GetFirstBlockTimeOfHour(year, month, dom, hour);
                int timeEnd = LBDataSourceUtils.GetLastBlockTimeOfHour(year, month, dom, hour);                
                LinkedList<LBAggregateData> results = aggregateManager.FetchHourlyAggregatedRows(timeStart, timeEnd, colNames);                

                if (callback != null)
                {
                    if (results != null && results.Count > 0)
                    {
                        callback(ticket, results);
                    }
                    else
                    {
                        callback(ticket, null);
                    }
                }
            }
        }

        /// <summary>
        /// Task to fetch activity between two aggregate timestamps. Timestamps are specified by DateTime instances.
        /// Query executed against both the daily and hourly aggregate columns, and results returned to caller through a LBDataSourceRangeResult callback.
        /// </summary>
        private void RequestRangeActivityTask(DateTime startDate, DateTime endDate, string[] colNames, int ticket, LBDataSourceRangeResult callback)
        {
            if (aggregateManager != null)
            {
                int timeStart = LBDataSourceUtils.GetFirstBlockTimeOfHour(startDate.Year, startDate.Month, startDate.Day, startDate.Hour);
                // Both ends use the first block of their hour, so the end hour contributes only
                // its first block.
                int timeEnd = LBDataSourceUtils.GetFirstBlockTimeOfHour(endDate.Year, endDate.Month, endDate.Day, endDate.Hour);
                LinkedList<LBAggregateData> dailyResults = aggregateManager.FetchDailyAggregatedRows(timeStart, timeEnd, colNames);
                LinkedList<LBAggregateData> hourlyResults = aggregateManager.FetchHourlyAggregatedRows(timeStart, timeEnd, colNames);

                if (callback != null)
                {
                    // Empty lists are passed to the callback as null, as the other request tasks
                    // do.
                    if (dailyResults.Count == 0)
                        dailyResults = null;
                    if (hourlyResults.Count == 0)
                        hourlyResults = null;
                    callback(ticket, dailyResults, hourlyResults);
                }
            }
        }

        /// <summary>Task to aggregate hourly activity data of a day for given post-process sensor bit(s) and execute callback with results</summary>
        private void RequestHourlyActivityTask(int year, int month, int dom, string[] colNames, int ticket, LBDataSourceAggregateResult callback)
        {
            if (aggregateManager != null)
            {
                int timeStart = LBDataSourceUtils.GetFirstBlockTimeOfDay(year, month, dom);
                int timeEnd = LBDataSourceUtils.GetLastBlockTimeOfDay(year, month, dom);
                LinkedList<LBAggregateData> results = aggregateManager.FetchHourlyAggregatedRows(timeStart, timeEnd, colNames);

                if (callback != null)
                {
                    if (results != null && results.Count > 0)
                    {
                        callback(ticket, results);
                    }
                    else
                    {
                        callback(ticket, null);
                    }
                }
            }
        }

        /// <summary>Task to aggregate daily activity data upto given post-process sensor bit(s) and execute callback with statistics results </summary>
        private void RequestHourlyActivityTaskUpto(int year, int month, int dom, int hour, string[] colNames, int ticket, LBDataSourceAggregateResult callback)
        {
            if (aggregateManager != null)
            {
                // No hours come before midnight, so hour 0 returns a null result without querying.
                if (hour == 0)
                {
                    callback(ticket, null);
                    return;
                }
                int timeStart = LBDataSourceUtils.GetFirstBlockTimeOfDay(year, month, dom);
                // The end is 300 seconds before the first block of the given hour. For hour 9, the
                // range runs from the day's first block to 08:55.
                int timeEnd = LBDataSourceUtils.GetFirstBlockTimeOfHour(year, month, dom, hour) - 300;
                DBLogger.DebugFormat("Into RequestHourlyActivityTaskUpto startTime = {0} stopTime = {1}", timeStart, timeEnd);
                
				LinkedList<LBAggregateData> results = aggregateManager.FetchHourlyAggregatedRows(timeStart, timeEnd, colNames);

                if (callback != null)
                {
                    if (results != null && results.Count > 0)
                    {
                        callback(ticket, results);
                    }
                    else
                    {
						callback(ticket, null);
                    }
                }
            }

        }

        /// <summary>Task to aggregate goal data for time range and return callback with statistic results</summary>
        private void RequestGoalRangeTask(DateTime startDate, DateTime endDate, int ticket, LBDataSourceGoalRangeResult callback)
        {
            if (aggregateManager != null)
            {
                int timeStart = LBDataSourceUtils.GetFirstBlockTimeOfHour(startDate.Year, startDate.Month, startDate.Day, startDate.Hour);
                int timeEnd = LBDataSourceUtils.GetLastBlockTimeOfHour(endDate.Year, endDate.Month, endDate.Day, endDate.Hour);                
                LinkedList<LBGoalData> results = aggregateManager.FetchDailyGoalRows(timeStart, timeEnd);

                if (callback != null)
                {
                    if (results != null && results.Count > 0)
                    {
                        callback(ticket, results);
                    }
                    else
                    {
                        callback(ticket, null);
                    }
                }
            }
        }
        /// <summary>Task to aggregate daily goal data and return callback with goal data results</summary>
        private void RequestDailyGoalsTask(int year, int month, int dom, int ticket, LBDataSourceGoalResult callback)
        {
            if (aggregateManager != null)
            {
                int timeStart = LBDataSourceUtils.GetFirstBlockTimeOfDay(year, month, dom);                
                // A missing sync time converts to 0, which is always more than 900 seconds ago, so
                // a merge is started.
                int lastGoalSync = Convert.ToInt32(actManager.FetchParameter(LBParamsDatabase.KeyLastGoalSync));
                if(LBDataSourceUtils.ToUnixTimestamp(DateTime.UtcNow)-lastGoalSync>CloudGoalMergeInterval)
                {
                    // The merge is not awaited. The reads below see only what it has written by
                    // the time they run.
                    MergeGoalsAsync();
                }
                LBGoalData goal = aggregateManager.FetchMostRecentGoalRow(timeStart);
                if(goal==null) //This is the only time apps get the default platform default goals that are sent to cloud during migration.     
                {
                    MergeGoalsAsync();
                }
                // The goal is read again so that anything the merge has already stored can be
                // returned.
                goal = aggregateManager.FetchMostRecentGoalRow(timeStart);
                if (callback != null)
                {
                    if (goal  != null)
                    {
                        // The third argument is timeStart, the day's first block time, not a value
                        // from the goal row.
                        callback(ticket, goal,timeStart);
                    }
                    else
                    {
                        callback(ticket, null,timeStart);
                    }
                }
            }
        }

        /// <summary>Task to retrieve the first tlocal with data in aggregate database and call callback with that result. This is useful to know how far back cloud data recovery went</summary>
        private void RequestOldestActivityTimeTask(int ticket, LBDataSourceDateTimeResult callback)
        {
            if (aggregateManager != null)
            {
                int oldestTlocal = aggregateManager.FetchOldestTLocal();
                if (callback != null)
                {
                    // The oldest tlocal is converted with LBDataSourceUtils.ToDateTime, including
                    // when no data exists.
                    DateTime result = LBDataSourceUtils.ToDateTime(oldestTlocal);
                    callback(ticket, result);
                }
            }
        }

        #endregion

        #region Update_Activity_Implementation
        
        /// <summary>Task to insert activity data uploaded by sensor, and execute given DatabaseTaskCallback</summary>
        /// <remarks>All sensors now call InsertRawActs instead of insertActData. This allows LBDataSource to make decision about pivoted data insert, and to add
        /// additional timestamps to the actData json. For now this method serves as a glue between sensor code and the DataModel code.</remarks>
        public void InsertRawActs(LinkedList<JObject> acts, LBDatabaseTaskCallback callback)
        {
            // An empty list writes nothing, and the callback is never invoked.
            if (acts.Count > 0)
            {
                LinkedList<LBActData> actData = new LinkedList<LBActData>();
                int localTimeOffsetSec = Convert.ToInt32(LBDataSourceUtils.UtcOffsetSeconds());
                int tlocal = 0;
                JToken token = JToken.FromObject("trash");
                JArray arr = new JArray(); //Used for instantiating pivotEvent
                foreach (JObject jsonObject in acts)
                {
                    if (!jsonObject.TryGetValue("sensor_id", out token))
                    {
                        jsonObject.Add("sensor_id", JToken.FromObject(currentSensorID));
                    }
                    if (!jsonObject.TryGetValue("tlocal", out token))
                    {
                        // tlocal is the UTC timestamp shifted by the local offset. Example: t =
                        // 1,000,000 with an offset of -18000 gives 982,000. An existing tlocal is
                        // kept as it is.
                        tlocal = Convert.ToInt32(jsonObject["t"]) + localTimeOffsetSec;
                        jsonObject.Add("tlocal", JToken.FromObject(tlocal));                        
                    }
                    arr.Add(jsonObject);
                    LBActData record = new LBActData();
                    // The stored SensorID is always the current sensor, even when the JSON already
                    // carried a different sensor_id.
                    record.SensorID = currentSensorID;
                    record.Timestamp = (int)jsonObject["t"];
                    record.Json = jsonObject.ToString().Replace(Environment.NewLine, "").Replace(" ","");
                    actData.AddLast(record);
                }
                // The pivot is built from the same objects, after sensor_id and tlocal were added.
                LinkedList<LBAggregateData> pivotEvent = LBDataSourceUtils.PivotActData(arr, currentSensorID);
                // Both writes are queued at once; the callback waits until the aggregate write is
                // done too, as the callers read the aggregate next.
                ManualResetEvent aggregateDone = new ManualResetEvent(aggregateManager == null);
                if(actManager!=null)
                {
                    actManager.InsertActData(actData, (bool success) => {
                        // This blocks the thread running the act write's callback until the
                        // aggregate write reports back.
                        aggregateDone.WaitOne();
                        if (callback != null)
                        {
                            callback(success);
                        }
                    });
                }
                if(aggregateManager!=null)
                {
                    // A false return means the aggregate write was not queued. The event is set
                    // here, because its own callback will never run.
                    if (!aggregateManager.InsertAggregateData(pivotEvent, (bool success) => aggregateDone.Set()))
                    {
                        aggregateDone.Set();
                    }
                }
            }
        }
       
        /// <summary>Task to insert daily goal data</summary>
        public void InsertDailyGoal(int year, int month, int dom, double newPostureGoal, double newStepsGoal)
        {
            if (aggregateManager != null)
            {
                // Goals are keyed by GetFirstTimeOfDay, not by the first block time used by the
                // activity queries.
                int timeStart = LBDataSourceUtils.GetFirstTimeOfDay(year, month, dom);
                aggregateManager.InsertDailyGoalData(timeStart, newPostureGoal, newStepsGoal,
               (bool insertSuccess) => {
                   LBDatabaseTaskCallback onUpsertComplete = null;
                   if (insertSuccess)
                   {
                             if (onUpsertComplete == null)
                             {
                                 onUpsertComplete = delegate(bool upsertSuccess)
                                 {
                                     if (upsertSuccess)
                                     {
                                         Thread goalUpdater;
                                         ThreadStart start = () =>
                                         {
                                             MergeGoalsAsync();
                                         };
                                        goalUpdater = new Thread(start);
                                        goalUpdater.Name = "Goal Updater";
                                        // No merge thread is started when the instance is no
                                        // longer initialized.
                                        if (initialized)
                                            goalUpdater.Start();
                                     }
                                 };
                             }

                        // The dirty flag tells the next merge that local goals changed and must be
                        // pushed. The merge starts only after this flag is stored.
                        actManager.UpsertParameter(LBParamsDatabase.KeyDirtyLocalGoals, "1", onUpsertComplete);
                   }
               });
                
            }
        }
        #endregion
        #region Cloud_Communication_Implementation

        #region Cloud_Upload
        /// <summary>
        /// Task to upload data to cloud. Certain number of activities are uploaded each time to simplify testing from the dashboard. Larger batch sizes will be uploaded later to reduce the number of cloud interactions.
        /// Small batch sizes are chosen intentionally to lighten the load on cloud database while in testing
        /// </summary>
        private async void CloudUploadTask(Object state)
        {
            LBUserInfo info = (LBUserInfo)state;
            if (actManager != null)
            {
                DBLogger.DebugFormat(" Cloud Upload Task Triggered with Info: ", info.ToString());
                LinkedList<LBActData> results = actManager.FetchUnsynchedActs(UploadBatchSize);

                if (results!=null && results.Count>0)
                {
                    JObject lastAct = JObject.Parse(results.Last.Value.Json);
                    JObject firstAct = JObject.Parse(results.First.Value.Json);
                    int lastTLocal = (int)lastAct["tlocal"];
                    int firstTLocal = (int)firstAct["tlocal"];

                    JArray jsonArray = new JArray();
                    int lastUploadedId = 0;
                    foreach (LBActData record in results)
                    {
                        JObject jsonObject = JObject.Parse(record.Json);
                        int tlocal = (int)jsonObject["tlocal"];
                        // Records at the batch's last tlocal are held back, so a timeslot whose
                        // records cross the batch boundary is sent in a single later batch. The
                        // exception is a batch where every record has the same tlocal; without it,
                        // nothing would ever be sent. Example: tlocals 100, 100, 400, 400 send
                        // only the two records at 100.
                        if(tlocal!=lastTLocal || firstTLocal==lastTLocal)
                        { jsonArray.Add(jsonObject);
                        // lastUploadedId is the highest ID among the records actually sent, so
                        // held-back records are not counted as uploaded.
                        if (record.ID > lastUploadedId) lastUploadedId = record.ID;
                        }                        
                    }
                    JObject data = new JObject();
                    data.Add("clientos", JToken.FromObject("Windows"));                    
                    data.Add("app_id", JToken.FromObject("APP_ID_PLACEHOLDER"));
                    data.Add("app_version", JToken.FromObject("1.0"));
                    data.Add("records", jsonArray);
                    
                     try
                     {
                         StringBuilder activityBuilder = new StringBuilder();
                         activityBuilder = activityBuilder.Append("activities=").Append(data.ToString());
                         string activitiesJson = activityBuilder.ToString().Replace(Environment.NewLine, "").Replace(" ","");

                         string response = await LBCloud.SendJsonPostRequestAsync("upload", null, activitiesJson, false);
                         // Success is judged only by the response text. It must report exactly as
                         // many inserted records as were sent. Any other reply leaves
                         // KeyLastUploadedActId unchanged.
                         if (response != null && response.Contains("inserted "+ jsonArray.Count + " records"))
                         {
                             actManager.UpsertParameter(LBParamsDatabase.KeyLastUploadedActId, lastUploadedId.ToString(), null);
                             // CloudSyncTask reads KeyLastSuccessfulUploadTime back as its
                             // t_upload argument.
                             int now = LBDataSourceUtils.ToUnixTimestamp(DateTime.UtcNow);
                             //Also mark when was the time of last successful upload
                             actManager.UpsertParameter(LBParamsDatabase.KeyLastSuccessfulUploadTime, now.ToString(), null);
                         }
                         else
                         {
                             DBLogger.ErrorFormat("Failed to upload act records to cloud");
                         }
                     }
                     catch (WebException we)
                     {
                         DBLogger.Error(we.Message,we);
                     }
                     catch (HttpRequestException hre)
                     {
                         DBLogger.Error(hre.Message,hre);
                     }
                     catch (TaskCanceledException oce)
                     {
                         DBLogger.Error(oce.Message,oce);
                     }
                    
                }
                else
                {
                    DBLogger.DebugFormat("!!!! all data uploaded !!!!");
                }
            }
            
        }



        #endregion

        #region Cloud_Recovery
        /// <summary>Task to recover data from cloud in batches of DownloadBatchSize, rescheduled every CloudRecoveryInterval. Triggered automatically when a PelderaBack Sensor is succesfully connected to the calling application</summary>
        private async void CloudRecoveryTaskAsync(Object state)
        {
            LBUserInfo info = (LBUserInfo)state;
            DBLogger.DebugFormat("Started DataRecoveryAsyncTask for User: {0} ",info.ToString());
            try
            {
                int tLocal = info.TLocal;
                // A negative tlocal starts the backward walk from 24 hours past current UTC. No
                // local time stamp can be that late, so the most recent records are included.
                if (tLocal < 0)
                {
                    DateTime utc = DateTime.UtcNow;
                    tLocal = LBDataSourceUtils.ToUnixTimestamp(utc.AddHours(24.0));
                }
                Dictionary<String, String> endpointArgs = new Dictionary<String, String>();
                endpointArgs.Add("login", info.Owner);
                endpointArgs.Add("passwd", info.Secret);
                endpointArgs.Add("tlocal", tLocal.ToString());                
                endpointArgs.Add("app_id", "APP_ID_PLACEHOLDER");
                endpointArgs.Add("attach", "0");
                endpointArgs.Add("max_rows", DownloadBatchSize.ToString());
                // download_act_before walks backwards. smallest_tlocal of each batch becomes the
                // "before" point of the next request.
                int nextTLocal = await CloudDownloadAsync("download_act_before",endpointArgs,"smallest_tlocal");

                // A null timer means EndCloudActRecovery ran during the download. In that case the
                // completion delegate has already been told false, and nothing is re-armed.
                if(cloudActRecoveryTimer!=null)
                {
                    if (nextTLocal < 0)
                    {
                        if (onDataRecoveryCompletion != null)
                        {
                            // -1 means the cloud reported no more data, giving true. -2 means an
                            // error, giving false.
                            onDataRecoveryCompletion(nextTLocal == -1);
                        }
                        cloudActRecoveryTimer.Dispose();
                        cloudActRecoveryTimer = null;
                    }
                    else
                    {
                        // Timer.Change takes milliseconds, so the next batch is requested 250 ms
                        // after this one is stored.
                        cloudActRecoveryTimer.Change(CloudRecoveryInterval, Timeout.Infinite);
                        info.TLocal = nextTLocal;
                    }
                }

            }
            catch (TaskCanceledException te)
            {
                DBLogger.Error(te.Message,te);
            }
            catch (WebException we)
            {
                DBLogger.Error(we.Message,we);
            }
        }
        #endregion

        #region Cloud_Sync
        /// <summary>Task to download data uploaded from other sensors under same owner. Downloads results in batches of DownloadBatchSize per each timer event</summary>
        private async void CloudSyncTask(Object state)
        {
            LBUserInfo info = (LBUserInfo)state;
            try
            {
                int tLocal = info.TLocal;
                
                // When no upload has ever succeeded, t_upload becomes 24 hours past current UTC
                // instead.
                string tUpload = actManager.FetchParameter(LBParamsDatabase.KeyLastSuccessfulUploadTime);
				if(tUpload==null) {
				    DateTime utc = DateTime.UtcNow;
                    int uploadTime = LBDataSourceUtils.ToUnixTimestamp(utc.AddHours(24.0));
					tUpload = uploadTime.ToString();
				}
                DBLogger.DebugFormat(" Cloud Sync Task Trigerred with TLocal Value = {0}", tUpload);


                Dictionary<String, String> endpointArgs = new Dictionary<String, String>();
                endpointArgs.Add("login", info.Owner);
                endpointArgs.Add("passwd", info.Secret);
                endpointArgs.Add("min_tlocal", tLocal.ToString());
                endpointArgs.Add("t_upload", tUpload);
                endpointArgs.Add("app_id", "APP_ID_PLACEHOLDER");
                endpointArgs.Add("attach", "0");
                endpointArgs.Add("max_rows", DownloadBatchSize.ToString());
                // download_act_upl_since walks forwards. largest_tlocal becomes the next
                // min_tlocal.
                int nextTLocal = await CloudDownloadAsync("download_act_upl_since", endpointArgs, "largest_tlocal");

                if(cloudActSyncTimer!=null)
                {
                // Sync stops on error (-2), on end of data (-1), and also when the cloud returns a
                // cursor of 0.
                if (nextTLocal <=0 )
                {
                    cloudActSyncTimer.Dispose();
                    cloudActSyncTimer = null;
                }
                else
                {
                    info.TLocal = nextTLocal;
                    cloudActSyncTimer.Change(CloudRecoveryInterval, Timeout.Infinite);
                }
                }
            }
            catch (TaskCanceledException te)
            {
                DBLogger.Error(te.Message,te);
            }
            catch (WebException we)
            {
                DBLogger.Error(we.Message,we);
            }           

        }

        #endregion

        #endregion

        #region Helper_Methods

        /// <summary>
        /// goal merging algorithm.  necessary when two devices are collecting the same userâ€™s data: device A might make
        /// changes to goals overnight during the inter-day period before its data migrates to the userâ€™s cloud profile. Device B,
        /// meanwhile, may loyally pull down goal changes from the cloud based on the previous dayâ€™s goals + local updates.
        /// When device B requests its own goal update, instead of returning cloudâ€™s goals, which will be overwritten on
        /// the cloud, we allow merging between cloud goals and deviceâ€™s local goals. Aggregatedb maintains a DirtyBit to
        /// denote the status of its local data aggregations. The following method executes periodically on the background, and
        /// takes into account the DirtyBit status of the local goals.
        ///
        /// ************************************************************************************
        /// 
        /// Local DB  Cloud DB  Operation
        /// Empty     Empty     1. Insert defaults to local, push to cloud
        /// Empty     Exists    2. Insert cloud contents to local
        /// Exists    Empty     3. Push local contents to cloud
        /// Both      Equal     4. No-op
        /// Both      Different if local_tlocal < cloud_tlocal : insert cloud contents to local
        ///                   else if cloud_tlocal < local_tlocal : push local goals to cloud
        ///                   else {
        ///			 		      if local && cloud are equal then no-op
        ///						       else if cloud tupdate is more recent then create merged list with cloud having priority -> insert -> push to cloud
        ///	 					       else create merged list wilt local having priority -> insert -> push to cloud
        ///                   }
        /// ************************************************************************************
        /// </summary>
        public void MergeGoalsTaskAsync(Object obj)
        {
            MergeGoalsAsync();
        }

        public async void MergeGoalsAsync()
        {
            /* Ensure that only one merge task ever runs at any point of time. Concurrent merges were writing
             * to the same goals row at the same time, so a second merge returns immediately instead of
             * waiting on a lock in timer threads.*/
            lock (mergeLock)
            {
                // A merge that finds another one running returns at once instead of waiting. This
                // covers the timer, RequestDailyGoalsTask and InsertDailyGoal, which can all start
                // merges.
                if (!mergeExecuting)
                {
                    mergeExecuting = true;
                }
                else
                {
                    return;
                }
            }
            
            // The early returns inside this try still pass through the finally block, so
            // mergeExecuting is always cleared. The flag is never held across an await while
            // locked, because the lock only guards the test and the set.
            try
            {
                DBLogger.Debug("Merging goals...");
                if (actManager != null && aggregateManager != null)
                {
                    LinkedList<LBGoalData> ownGoals = aggregateManager.FetchDailyGoalRows(0, Int32.MaxValue);
                    string lastSync = actManager.FetchParameter(LBParamsDatabase.KeyLastGoalSync);
                    // A missing sync time is sent to the cloud as "0".
                    if (lastSync == null)
                        lastSync = "0";
                    string dirtyState = actManager.FetchParameter(LBParamsDatabase.KeyDirtyLocalGoals);
                    if (dirtyState == null)
                        dirtyState = "0";
                    var last_sync_dt = LBDataSourceUtils.ToDateTime(Convert.ToInt32(lastSync));
                    DBLogger.DebugFormat("lastGoalSync: " + last_sync_dt + " (" + lastSync + "), dirty state: " + dirtyState);

                    Dictionary<String, String> retrieveArgs = new Dictionary<String, String>();
                    retrieveArgs.Add("login", currentOwner);
                    retrieveArgs.Add("passwd", currentSecret);
                    retrieveArgs.Add("label", currentOwner + "#goals");
                    retrieveArgs.Add("app_id", "APP_ID_PLACEHOLDER");
                    retrieveArgs.Add("t_upload", lastSync);
                    string pullResult = await LBCloud.SendJsonPostRequestAsync("retrieve_owner_json", retrieveArgs, "", false);

                    // Any reply containing "err" counts as a failed pull. The merge stops without
                    // touching local goals or the sync time.
                    if (pullResult == null || pullResult.Contains("err"))
                    {
                        DBLogger.DebugFormat("merge pull error: {0}", pullResult);
                        return;
                    }
                    LinkedList<LBGoalData> cloudGoals = null;

                    // On "no_change", cloudGoals stays null. The branches below read it only when
                    // the reply was not "no_change".
                    if (!pullResult.Contains("no_change"))
                    {
                        cloudGoals = new LinkedList<LBGoalData>();
                        JArray goalArray = JArray.Parse(pullResult);
                        foreach (JObject goalObject in goalArray)
                        {
                            LBGoalData goal = new LBGoalData();
                            JToken token;
                            // Fields missing from a cloud goal object keep LBGoalData's default
                            // values.
                            if (goalObject.TryGetValue("tlocal", out token))
                                goal.TLocal = (int)goalObject["tlocal"];
                            if (goalObject.TryGetValue("t", out token))
                                goal.T = (int)goalObject["t"];
                            if (goalObject.TryGetValue("posture", out token))
                                goal.GoodPostureSecondsGoal = (double)goalObject["posture"];
                            if (goalObject.TryGetValue("steps", out token))
                                goal.StepsGoal = (double)goalObject["steps"];
                            cloudGoals.AddLast(goal);
                        }
                    }

                    if ((ownGoals == null || ownGoals.Count == 0))
                    {
                        if (!pullResult.Contains("no_change"))
                        {
                            // local goals are empty and cloud goals exist. insert into local
                            aggregateManager.InsertGoalData(cloudGoals, null);
                            DBLogger.DebugFormat("No local goals found, cloud goals found\noperation: localDB <- cloud goals");
                        }
                        else
                        {
                            //inserting the platform goal to local + cloud
                            LinkedList<LBGoalData> platformGoalList = new LinkedList<LBGoalData>();
                            LBGoalData defaultGoal = new LBGoalData();
                            defaultGoal.GoodPostureSecondsGoal = LBDataSourceUtils.defaultPostureSecondsGoal;
                            defaultGoal.StepsGoal = LBDataSourceUtils.defaultStepsGoal;
                            platformGoalList.AddLast(defaultGoal);
                            // The default goal gets no TLocal or T here, only the platform posture
                            // and steps defaults.
                            aggregateManager.InsertGoalData(platformGoalList, null);
                            var pushResult = await PushGoalsAsync(platformGoalList);

                            if (pushResult == null || pushResult.Contains("err"))
                            {
                                DBLogger.DebugFormat("Cloud merge push error: {0}", pushResult);
                                return;
                            }
                            // The stored sync time is two seconds past the current UTC time. The
                            // next pull sends this value as t_upload.
                            int syncTime = LBDataSourceUtils.ToUnixTimestamp(DateTime.UtcNow) + 2;
                            lastSync = syncTime.ToString();
                            actManager.UpsertParameter(LBParamsDatabase.KeyLastGoalSync, lastSync, null);
                            DBLogger.DebugFormat("No local goals and no cloud goals found\noperation: localDB <- default goals, cloudDB <- default goals");
                        }

                    }
                    else if (ownGoals != null && ownGoals.Count > 0)
                    {
                        
                        if (!pullResult.Contains("no_change"))
                        {
                            // need to do a merge
                            LinkedListNode<LBGoalData> itOwnGoals = ownGoals.First;
                            LinkedListNode<LBGoalData> itCloudGoals = cloudGoals.First;
                            LinkedList<LBGoalData> mergedGoals = new LinkedList<LBGoalData>();
                            bool dirtyData = false;
                            int lastOwnChecked = -1;
                            int lastCloudChecked = -1;

                            // This is a two-pointer merge of local and cloud goals. It relies on
                            // both lists being in ascending TLocal order. Last.Next is null, so
                            // each loop ends once its iterator has run off the end.
                            while ((itOwnGoals != ownGoals.Last.Next && itCloudGoals != cloudGoals.Last.Next))
                            {
                                // If either list goes backwards in TLocal, the merge is abandoned
                                // before anything is written. The dirty flag stays as it was.
                                if (itOwnGoals.Value.TLocal < lastOwnChecked || itCloudGoals.Value.TLocal < lastCloudChecked)
                                {
                                    DBLogger.Error("merge ordering assumption broken!!");
                                    return;
                                }
                                lastOwnChecked = itOwnGoals.Value.TLocal;
                                lastCloudChecked = itCloudGoals.Value.TLocal;

                                // For the same TLocal, the cloud row wins only when its T is
                                // strictly newer; a tie keeps the local row. A kept local row
                                // marks the result dirty only if it differs from the cloud row.
                                if (itOwnGoals.Value.TLocal == itCloudGoals.Value.TLocal)
                                {
                                    //CloudDB has priority
                                    if (itCloudGoals.Value.T > itOwnGoals.Value.T)
                                    {
                                        mergedGoals.AddLast(itCloudGoals.Value);
                                    }
                                    else
                                    {
                                        mergedGoals.AddLast(itOwnGoals.Value);
                                        if (!itCloudGoals.Value.Equals(itOwnGoals.Value))
                                        {
                                            dirtyData = true;
                                        }
                                    }
                                    itOwnGoals = itOwnGoals.Next;
                                    itCloudGoals = itCloudGoals.Next;
                                }
                                else if (itOwnGoals.Value.TLocal < itCloudGoals.Value.TLocal)
                                {
                                    mergedGoals.AddLast(itOwnGoals.Value);
                                    itOwnGoals = itOwnGoals.Next;
                                    dirtyData = true;
                                }
                                else
                                {
                                    // A goal that exists only in the cloud is just copied into the
                                    // merged list; it does not force a push.
                                    mergedGoals.AddLast(itCloudGoals.Value);
                                    itCloudGoals = itCloudGoals.Next;
                                }
                            }

                            while (itCloudGoals != cloudGoals.Last.Next)
                            {
                                mergedGoals.AddLast(itCloudGoals.Value);
                                itCloudGoals = itCloudGoals.Next;
                            }
                            while (itOwnGoals != ownGoals.Last.Next)
                            {
                                mergedGoals.AddLast(itOwnGoals.Value);
                                itOwnGoals = itOwnGoals.Next;
                                dirtyData = true;
                            }

                            // The merged list is always written locally, but it is pushed only
                            // when dirty. Example: local TLocals {10, 20} and cloud {20, 30} with
                            // equal rows at 20 give {10, 20, 30}. The row at 10 is local-only, so
                            // the list is pushed.
                            aggregateManager.InsertGoalData(mergedGoals, null);

                            if (dirtyData)
                            {
                                var pushResult = await PushGoalsAsync(mergedGoals);
                                if (pushResult == null || pushResult.Contains("err"))
                                {
                                    DBLogger.ErrorFormat("cloud merge push error: {0}", pushResult);
                                    return;
                                }
                            }
                            DBLogger.DebugFormat("local and cloud goals found\noperation: local goals <-> cloud goals.localDB <- merged goals. cloudDB <- merged goals");
                        }
                        else if (dirtyState.Equals("1"))
                        {
                            DBLogger.DebugFormat("dirty local goals found, no cloud goals found. operation: cloudDB <- local goals");
                            var pushResult = await PushGoalsAsync(ownGoals);
                            if (pushResult == null || pushResult.Contains("err"))
                            {
                                DBLogger.DebugFormat("cloud merge push error: {0}", pushResult);
                                return;
                            }
                        }
                        else
                        {
                            DBLogger.DebugFormat("clean local goals found, no cloud goals found. operation: none");
                        }
                    }

                    //Update the lastsync if we have pushed goals to the cloud or received goals from it. Lastsync corresponds to the time of most recent sync with cloud.
                    if (dirtyState.Equals("1") || !pullResult.Contains("no_change"))
                    {
                        int syncTime = LBDataSourceUtils.ToUnixTimestamp(DateTime.UtcNow) + 2;
                        lastSync = syncTime.ToString();
                        actManager.UpsertParameter(LBParamsDatabase.KeyLastGoalSync, lastSync, null);
                    }

                    dirtyState = "0";
                    // The dirty flag is cleared only when no early return happened above. After a
                    // failed pull or push it stays "1", so the next merge tries to push again.
                    actManager.UpsertParameter(LBParamsDatabase.KeyDirtyLocalGoals, "0", null);
                }
            }
            catch (LockRecursionException  lre)
            {
                DBLogger.Error(lre.Message, lre);
            }
            catch (Exception e)
            {
                DBLogger.Error(e.Message, e);
            }            
            finally
            {
                lock (mergeLock)
                {
                    mergeExecuting = false;
                }
            }
        }

        /// <summary>
        /// Method to push goal changes to cloud and receive callback with success/failure. Parameters login, passwd and app_id are the PelderaBack Owner Name, MD5 hash of user password and the app_id
        /// respectively. Label parameter is owner name canonicalized with "#goals" suffix.
        /// </summary>
        private async Task<string> PushGoalsAsync(LinkedList<LBGoalData> goals)
        {
            StringBuilder goalsBuilder = new StringBuilder(32768);

            //Make sure the LBGoalData.ToJson and LBGoalData.Constructor(JsonObject) are built with reading and writing the same labels to cloud in mind!

            goalsBuilder.Append("[");
            foreach (LBGoalData goal in goals)
            {
                goalsBuilder.Append(goal.ToJson()).Append(",");
            }
            // This drops the comma after the last goal before the array is closed.
            goalsBuilder.Remove(goalsBuilder.Length - 1, 1);
            goalsBuilder.Append("]");

            Dictionary<string, string> uplArgs = new Dictionary<string, string>();
            uplArgs.Add("login", currentOwner);
            uplArgs.Add("passwd", currentSecret);
            uplArgs.Add("app_id", "APP_ID_PLACEHOLDER");
            uplArgs.Add("label", currentOwner + "#goals");
            return await LBCloud.SendJsonPostRequestAsync("store_owner_json", uplArgs, goalsBuilder.ToString(), true);
        }

        /// <summary>Common method to recover data from Cloud - Used by DataRecoveryTask and CloudSyncTask.
        /// Returns the tlocal to go on from, -1 once the cloud has no more, -2 on an error.</summary>
        private async Task<int> CloudDownloadAsync(string endpointName, Dictionary<String, String> endpointArgs, string continueKey)
        {
            // These defaults make a reply without an "acts" field count as finished: over stays 1,
            // so -1 is returned.
            int tl = 0;
            int over = 1;
            try{
                string s = await LBCloud.SendJsonPostRequestAsync(endpointName, endpointArgs, "",false);

                if (s != null && !s.Contains("ERROR"))
                {
                    JObject j = JObject.Parse(s);
                    JToken token = null;
                    bool dataReceived = j.TryGetValue("acts",out token);
                    LinkedList<LBAggregateData> results = null;

                    if (dataReceived)
                    {
                        JArray pivotedData = (JArray)j["acts"];
                        // continueKey names the reply field that holds the next cursor. Recovery
                        // uses smallest_tlocal and sync uses largest_tlocal.
                        tl = (int)j[continueKey];
                        over = (int)j["over"];
                        results = LBDataSourceUtils.PivotActData(pivotedData, currentSensorID);                        
                    }

                    if (results != null && results.Count > 0)
                    {
                        // The returned cursor is the same whether or not this insert was accepted.
                        if (aggregateManager != null && aggregateManager.InsertAggregateData(results, null))
                        {
                            DBLogger.DebugFormat(" {0} Recovered {1} timeslots ", endpointName, results.Count);
                        }
                        else
                        {
                            DBLogger.ErrorFormat(" aggregate db closed during recovery ");
                        }
                    }
                    else
                    {
                        DBLogger.DebugFormat(" PivottedData Count is 0");
                    }
                }
                else
                {
                    DBLogger.ErrorFormat(" {0} Recovery Error: {1}",endpointName, s);
                    // -2 is reserved for failures, so callers can tell an error apart from a
                    // finished download.
                    return -2;
                }

                if(over==1)
                {
                    // When the cloud says over = 1, the cursor it sent is discarded and -1 is
                    // returned.
                    tl = -1;
                }
                return tl;
            }
            catch (WebException )
            {
                DBLogger.ErrorFormat("Web Exception During Recovery from endpoint: {0}", endpointName);
                return -2;
            }
            catch (HttpRequestException )
            {
                DBLogger.ErrorFormat("HttpRequestException During Recovery from endpoint: {0}", endpointName);
                return -2;
            }
            catch (Newtonsoft.Json.JsonReaderException) {
                DBLogger.ErrorFormat("JsonReaderException During Recovery from endpoint: {0}", endpointName);
                return -2;
            }
           
        }

        #endregion Helper_Methods
    }
}
