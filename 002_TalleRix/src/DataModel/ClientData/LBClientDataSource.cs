/*
 * Wraps one shared LBDataSource and turns its callback-based queries for posture, steps, calorie
 * and goal data into per-caller answers. Each numbered Request method asks the data source for
 * rows and passes one of the private delegates as the callback. It then files the caller's
 * ILBClientDataHandler in registeredHandlers under the number the data source returned. When the
 * data source answers, the matching delegate removes that handler, reshapes the results (adding
 * base calories, counting good-posture hours or filling in default goals) and calls it. Initialize
 * must run first; before that, and after Terminate, those methods return TicketError (or -1).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using TalleRix.Core;
using TalleRix.DataModel.Data;
using TalleRix.DataModel.DataSource;
using TalleRix.DataModel.Utils;
using log4net;
using System.Reflection;


namespace TalleRix.DataModel.ClientData
{
    /// <summary>
    /// Goal values for one day as handed to callers by RequestGoals, converted to whole numbers
    /// from the stored LBGoalData.
    /// </summary>
    public class LBGoal
    {

        public int GoodPostureSecondsGoal { get; set; }

        public int StepsGoal { get; set; }

        public DateTime Date { get; set; }
    }

    public class LBClientDataSource
    {
        /// <summary>
        /// Private so that the only way to get an instance is through Instance.
        /// </summary>
        private LBClientDataSource()
        {
            registeredHandlers = new ConcurrentDictionary<int, ILBClientDataHandler>();
            
            DBLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Lazily creates the single instance under instanceLock, so two threads asking at once
        /// still get the same object. After Terminate clears the field, the next call builds a
        /// fresh instance that needs Initialize again.
        /// </summary>
        public static LBClientDataSource Instance
        {
            get
            {

                lock (instanceLock)
                {
                    if (clientDataSource == null)
                    {
                        clientDataSource = new LBClientDataSource();
                    }
                    return clientDataSource;
                }
            }
        }

        /// <summary>
        /// Must be called before any request; every request method checks dataSource, and
        /// getBaseCalories uses sensorManager.
        /// </summary>
        public void Initialize(LBDataSource ds, LBSensorManager manager)
        {
            dataSource = ds;
            sensorManager = manager;

        }
        /// <summary>
        /// Shuts down the wrapped data source and drops the singleton. Callers holding the old
        /// reference keep an object whose requests now return TicketError.
        /// </summary>
        public void Terminate()
        {
            
            if(dataSource != null)
            {
                dataSource.Terminate();
                dataSource = null;
            }
            // Clearing the static field makes Instance create a new object on its next call.
            clientDataSource = null;
            
        }

        /// <summary>
        /// This and the following Begin/End methods forward to the data source and silently do
        /// nothing when it is not set.
        /// </summary>
        public void BeginCloudActRecovery(LBSensorManager.DataRecoveryCompletionDelegate callback)
        {
            
            if(dataSource != null)
            {
                dataSource.BeginCloudActRecovery(callback);
            }
        }

        public void EndCloudActRecovery()
        {
            if(dataSource != null)
            {
                dataSource.EndCloudActRecovery();
            }

        }

        public void BeginCloudActUpload()
        {
            if(dataSource != null)
            {
                dataSource.BeginCloudActUpload();
            }
        }

        public void EndCloudActUpload()
        {
            if(dataSource != null)
            {
                dataSource.EndCloudActUpload();
            }
        }


        public void BeginCloudActSync()
        {
            if(dataSource != null)
            {
                dataSource.BeginCloudActSync();
            }
        }

        public void EndCloudActSync()
        {
            if(dataSource != null)
            {
                dataSource.EndCloudActSync();
            }
        }

        public void BeginCloudGoalMerge()
        {
            if(dataSource != null)
            {
                dataSource.BeginCloudGoalMerge();
            }
        }

        public void EndCloudGoalMerge()
        {
            if(dataSource != null)
            {
                dataSource.EndCloudGoalMerge();
            }
        }
        /// <summary>
        /// Asks for the day's hourly rows with both posture and steps columns. HourlyDataDelegate
        /// later adds the day's calorie total to each row.
        /// </summary>
        public int RequestDailyHourlyData(ILBClientDataHandler h, int year, int month, int dayOfMonth)
        {
            int ret = LBClientDataSource.TicketError;

            lock (accessLock)
            {
                if(dataSource != null)
                {
                    // The column list is posture columns followed by steps columns; with 3 and 2
                    // columns the array holds 5 names, steps starting at index 3.
                    string[] preferredColumns = new string[LBDataSource.postureColumns.Length + LBDataSource.stepsColumns.Length];
                    LBDataSource.postureColumns.CopyTo(preferredColumns, 0);
                    LBDataSource.stepsColumns.CopyTo(preferredColumns, LBDataSource.postureColumns.Length);

                    // The lock is held across the request and the registration below, so a
                    // callback arriving on another thread waits on accessLock until the handler is
                    // in the dictionary.
                    ret = dataSource.RequestHourActivity(year, month, dayOfMonth, preferredColumns, HourlyDataDelegate);
                    // The warning is logged both when no handler was given and when the data
                    // source returned TicketError, so the message does not tell which case
                    // happened.
                    if(h != null && ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    } else {
                        DBLogger.Warn("RequestDailyHourlyData: Failed to register LBOrbHandler");
                    }

                }

                return ret;

            }

        }

        /// <summary>
        /// Same columns as RequestDailyHourlyData, but the data source is given an hour limit and
        /// the results go to the caller unchanged through LastFullHourlyDataDelegate.
        /// </summary>
        public int RequestDailyDataUptoLastFullHour(ILBClientDataHandler h, int year, int month, int dayOfMonth, int hour)
        {
            int ret = LBClientDataSource.TicketError;

            lock (accessLock)
            {
                if(dataSource != null)
                {
                    string[] preferredColumns = new string[LBDataSource.postureColumns.Length + LBDataSource.stepsColumns.Length];
                    LBDataSource.postureColumns.CopyTo(preferredColumns, 0);
                    LBDataSource.stepsColumns.CopyTo(preferredColumns, LBDataSource.postureColumns.Length);

                    ret = dataSource.RequestHourlyActivityUpto(year, month, dayOfMonth, hour, preferredColumns, LastFullHourlyDataDelegate);
                    if(h != null && ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    } else {
                        DBLogger.Warn("RequestDailyDataUptoLastFullHour: Failed to register LBOrbHandler");
                    }

                }

                return ret;
            }

        }


        /// <summary>
        /// Fetches daily and hourly rows between the two dates; RangeDataDelegate merges them into
        /// one row per day with calories and good-posture hour counts.
        /// </summary>
        public int RequestRangeData(ILBClientDataHandler h, DateTime startDate, DateTime endDate)
        {
            int ret = LBClientDataSource.TicketError;

            lock (accessLock)
            {
                if(dataSource != null)
                {

                    string[] preferredColumns = new string[LBDataSource.postureColumns.Length + LBDataSource.stepsColumns.Length];
                    LBDataSource.postureColumns.CopyTo(preferredColumns, 0);
                    LBDataSource.stepsColumns.CopyTo(preferredColumns, LBDataSource.postureColumns.Length);


                    ret = dataSource.RequestRangeActivity(startDate, endDate, preferredColumns, RangeDataDelegate);
                    if(h != null &&  ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    } else {
                        DBLogger.Warn("RequestRangeData: Failed to register LBOrbHandler");
                    }

                }

                return ret;
            }
        }


        // Steps: Total Calories For the given Hour
        public int RequestHourStepsOrbData(ILBClientDataHandler h, int year, int month, int dayOfMonth, int hour)
        {
            // Fetches one hour's steps columns; StepsOrbDataDelegate reduces the answer to a
            // single row with base calories added.
            int ret = LBClientDataSource.TicketError;


            lock(accessLock)
            {


                if (dataSource != null)
                {

                    ret = dataSource.RequestHourActivity(year, month, dayOfMonth, hour, LBDataSource.stepsColumns, StepsOrbDataDelegate);

                    if(h != null && ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    } else {
                        DBLogger.Warn("RequestHourStepsOrbData: Failed to register LBOrbHandler");
                    }

                }
                return ret;
            }
            

        }

        /// <summary>
        /// Fetches one hour's posture columns; PostureOrbDataDelegate reduces the answer to its
        /// first row.
        /// </summary>
        public int RequestHourPostureOrbData(ILBClientDataHandler h, int year, int month, int dayOfMonth, int hour)
        {
            int ret = LBClientDataSource.TicketError;

            lock (accessLock)
            {


                if (dataSource != null)
                {
                    ret =  dataSource.RequestHourActivity(year, month, dayOfMonth, hour, LBDataSource.postureColumns, PostureOrbDataDelegate);

                    if(h != null && ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    } else {
                        DBLogger.Warn("RequestHourPostureOrbData: Failed to register LBOrbHandler");
                    }

                }



                return ret;
            }
        
        }

        /// <summary>
        /// Daily counterpart of RequestHourStepsOrbData, sharing the same delegate.
        /// </summary>
        public int RequestDailyStepsOrbData(ILBClientDataHandler h, int year, int month, int dayOfMonth)
        {
            int ret = LBClientDataSource.TicketError;

            lock (accessLock)
            {


                if (dataSource != null)
                {
                    ret = dataSource.RequestDailyActivity(year, month, dayOfMonth, LBDataSource.stepsColumns, StepsOrbDataDelegate);

                    if(h != null && ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    } else {
                        DBLogger.Warn("RequestDailyStepsOrbData: Failed to register LBOrbHandler");
                    }


                }


                return ret;
            }

        

        }

        /// <summary>
        /// Daily counterpart of RequestHourPostureOrbData, sharing the same delegate.
        /// </summary>
        public int RequestDailyPostureOrbData(ILBClientDataHandler h, int year, int month, int dayOfMonth)
        {

            int ret = LBClientDataSource.TicketError;

            lock (accessLock)
            {


                if (dataSource != null)
                {

                    ret = dataSource.RequestDailyActivity(year, month, dayOfMonth, LBDataSource.postureColumns, PostureOrbDataDelegate);

                    if(h != null && ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    } else {
                        DBLogger.Warn("RequestDailyPostureOrbData: Failed to register LBOrbHandler");
                    }

                }


                return ret;
            }
        }

        /// <summary>
        /// Asks for the day's goals; if none are stored, StepsOrbGoalDelegate answers with the
        /// default steps goal. No warning is logged when registration is skipped.
        /// </summary>
        public int RequestDailyStepsOrbGoal(ILBClientDataHandler h, int year, int month, int dayOfMonth)
        {
            int ret;
            lock(accessLock)
            {
                
                int tlocal = LBDataSourceUtils.GetFirstBlockTimeOfDay(year, month, dayOfMonth);

                ret = LBClientDataSource.TicketError;
                if (dataSource != null)
                {
                    // The data source's callback supplies the day's local time, which the delegate
                    // uses when it has to build a default goal.
                    ret = dataSource.RequestDailyGoals(year, month, dayOfMonth, StepsOrbGoalDelegate);

                    if (h != null && ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    }




                }


                return ret;
            }


        }

        /// <summary>
        /// Posture twin of RequestDailyStepsOrbGoal; a missing goal becomes the default posture
        /// seconds goal.
        /// </summary>
        public int RequestDailyPostureOrbGoal(ILBClientDataHandler h, int year, int month, int dayOfMonth)
        {
            int ret;
            lock (accessLock)
            {
                
                int tlocal = LBDataSourceUtils.GetFirstBlockTimeOfDay(year, month, dayOfMonth);

                ret = LBClientDataSource.TicketError;
                if (dataSource != null)
                {
                    ret = dataSource.RequestDailyGoals(year, month, dayOfMonth, PostureOrbGoalDelegate);

                    if (h != null && ret != LBClientDataSource.TicketError)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    }




                }



                return ret;
            }

        }

        /// <summary>
        /// Here a failed or skipped request is -1 rather than TicketError, and success is tested as
        /// any number above -1.
        /// </summary>
        public int RequestOldestActivityTime(ILBClientDataHandler h)
        {
            int ret = -1;
            lock (accessLock)
            {


                if (dataSource != null)
                {

                    ret = dataSource.RequestOldestActivityTime(OldestActivityTimeDelegate);

                    if(h != null && ret > -1)
                    {
                        registeredHandlers.TryAdd(ret, h);
                    } else {
                        DBLogger.Warn("RequestOldestActivityTime: Failed to register LBOrbHandler");
                    }

                }
                return ret;
            }
        }


        /// <summary>
        /// Writes the goals straight to the data source under accessLock; unlike the request
        /// methods it does not check that Initialize has run.
        /// </summary>
        public void UpdateDailyGoal(int year, int month, int dayOfMonth, double newPostureGoal, double newStepsGoal)
        {
            lock (accessLock)
            {


                dataSource.InsertDailyGoal(year, month, dayOfMonth, newPostureGoal, newStepsGoal);



            }


        }

        /// <summary>
        /// Stores the goals for today's local date. The callback runs on the caller's thread after
        /// the insert call returns, and is skipped when null.
        /// </summary>
        public void UpdateCurrentGoals(int newPostureGoal, int newStepsGoal, Action updateDoneCallback = null)
        {

            DateTime currentLocalDate = DateTime.Now;
            this.UpdateDailyGoal(currentLocalDate.Year, currentLocalDate.Month, currentLocalDate.Day, newPostureGoal, newStepsGoal);
            if (updateDoneCallback != null)
            {
                updateDoneCallback();
            }






        }

        /// <summary>
        /// Reads all stored goals synchronously and maps each to an LBGoal, truncating the doubles
        /// and turning TLocal seconds into a UTC DateTime.
        /// </summary>
        public IEnumerable<LBGoal> RequestGoals()
        {
            lock(accessLock)
            {
            LinkedList<LBGoalData> rawGoals = this.dataSource.GetGoals();

            // Select is lazy, so the conversion runs when the caller enumerates the result,
            // outside accessLock.
            IEnumerable<LBGoal> formattedGoals = rawGoals.Select(p => new LBGoal { GoodPostureSecondsGoal = (int)p.GoodPostureSecondsGoal, StepsGoal = (int)p.StepsGoal, Date = LBDataSourceUtils.ToDateTime(p.TLocal) });


            return formattedGoals;
            }


        }

        // private delegates

        private void OldestActivityTimeDelegate(int ticket,
                                                DateTime dt)
        {
            // This and the delegates below use TryRemove, so each handler is called at most once
            // and a number with no registered handler is ignored.
            lock (accessLock)
            {
                ILBClientDataHandler requestHandler;

                if (registeredHandlers.TryRemove(ticket, out requestHandler))
                {
                    requestHandler.onOldestTLocalResults(ticket, dt);
                }
            }
        }

        /// <summary>
        /// Gives every hourly row the same TotalAdjustedCalories: the sum of all rows'
        /// TotalCalories plus base calories for the last row's DeltaWall. For rows of 10, 20 and 30
        /// with a base of 71.6, each row gets 60 + 72 = 132.
        /// </summary>
        private void HourlyDataDelegate(int ticket, LinkedList<LBAggregateData> results)
        {
            lock (accessLock)
            {
                ILBClientDataHandler requestHandler;

                if (registeredHandlers.TryRemove(ticket, out requestHandler))
                {
                    if(results != null)
                    {
                        if (results.Count > 0)
                        {
                            int adjustedCalories = 0;
                            int totalCalories = 0;
                            foreach (var sample in results)
                            {
                                totalCalories += sample.TotalCalories;
                            }
                            // Only the last row's DeltaWall is used for the base, not a sum over
                            // rows.
                            double baseCalories = getBaseCalories(results.Last.Value.DeltaWall);
                            // Math.Round rounds halves to even, so a base of 72.5 adds 72.
                            adjustedCalories += totalCalories + Convert.ToInt32(Math.Round(baseCalories));

                            foreach (var sample in results)
                            {
                                sample.TotalAdjustedCalories = adjustedCalories;
                            }
                        }

                    }
                    
                    // A null or empty list is passed through unchanged.
                    requestHandler.onHourlyDataResults(ticket, results);
                }
            }
        }

        /// <summary>
        /// Unlike HourlyDataDelegate, no calorie adjustment is made here.
        /// </summary>
        private void LastFullHourlyDataDelegate(int ticket, LinkedList<LBAggregateData> results)
        {
            lock (accessLock)
            {
                ILBClientDataHandler requestHandler;

                if (registeredHandlers.TryRemove(ticket, out requestHandler))
                {

                    requestHandler.onUptoLastFullHourlyDataResults(ticket, results);
                }
            }
        }

        /// <summary>
        /// Builds one row per day from the daily rows, adds a full day's base calories, and sets
        /// TotalGoodPostureHours to the number of hours whose good posture time is above the sensor
        /// manager's threshold. Both lists must be non-empty, otherwise the handler receives null.
        /// </summary>
        private void RangeDataDelegate(int ticket, LinkedList<LBAggregateData> dailyResults, LinkedList<LBAggregateData> hourlyResults)
        {
            lock (accessLock)
            {
                ILBClientDataHandler requestHandler;

                if (registeredHandlers.TryRemove(ticket, out requestHandler))
                {
                    // Days are keyed by ToShortDateString, which follows the current culture;
                    // daily and hourly rows match only when their dates print the same.
                    ConcurrentDictionary<string, LBAggregateData> datesDict = new ConcurrentDictionary<string, LBAggregateData>();

                    if (dailyResults != null && hourlyResults != null && dailyResults.Count > 0 && hourlyResults.Count > 0)
                    {
                        foreach (var sample in dailyResults)
                        {
                            // Every daily row gets 86400 seconds of base calories, whatever part
                            // of the day it covers. Convert.ToInt32 rounds to nearest, halves to
                            // even.
                            double baseCalories = getBaseCalories(LBDataSourceUtils.DeltaWallForPreviousDay); //Summing in deltaWall for the day
                            sample.TotalAdjustedCalories = sample.TotalCalories + Convert.ToInt32(baseCalories);
                            datesDict.TryAdd(sample.Date.ToShortDateString(), sample);
                        }

                        int hoursCount = 0;
                        for (int i = 0; i < hourlyResults.Count; i++)
                        {
                            var sample = hourlyResults.ElementAt(i);
                            var sampleDate = sample.Date;
                            // TotalGoodPostureTime is in seconds; 5400 seconds becomes 1.5 hours
                            // before comparing with the threshold.
                            double hoursTotalTime = sample.TotalGoodPostureTime / 3600.0; //convert to Hours

                            // A row counts only when strictly above the threshold, so an hour
                            // exactly at it is not counted.
                            if (hoursTotalTime > sensorManager.DefaultPostureLowerThreshold)
                            {
                                hoursCount++;
                            }

                            // The count is written when the next row has a different date or this
                            // is the last row, so the hourly rows of each day must be contiguous.
                            // With rows 9h, 10h on day A then 8h on day B, day A receives its
                            // count at the 10h row.
                            if (i == hourlyResults.Count - 1 || //Last
                                (!sampleDate.ToShortDateString().Equals(hourlyResults.ElementAt(i + 1).Date.ToShortDateString()))) //Date differs from next date
                            {
                                if (datesDict.ContainsKey(sampleDate.ToShortDateString()))
                                {
                                    datesDict[sampleDate.ToShortDateString()].TotalGoodPostureHours = hoursCount;
                                    hoursCount = 0;
                                }
                            }

                        }
                        // The order of the list follows the dictionary's enumeration, which is not
                        // specified to be by date.
                        requestHandler.onRangeDataResults(ticket, new LinkedList<LBAggregateData>(datesDict.Values));
                    }
                    else
                    {
                        // Called when either list is null or empty, even if the other has data.
                        requestHandler.onRangeDataResults(ticket, null);
                    }
                }
            }

        }


        /// <summary>
        /// Hands the handler one steps row: an empty LBAggregateData when there are no results,
        /// otherwise the first row with base calories for its DeltaWall added to TotalCalories.
        /// </summary>
        private void StepsOrbDataDelegate(int ticket, LinkedList<LBAggregateData> results)
        {
            LBAggregateData aggrData = new LBAggregateData(); //To avoid Null values tlocal will be zero for first hour

            lock (accessLock)
            {
                ILBClientDataHandler requestHandler;

                if (registeredHandlers.TryRemove(ticket, out requestHandler))
                {
                    if (results == null)
                    {
                        requestHandler.onOrbDataResults(ticket, aggrData, LBOrbType.Steps);
                    }
                    else
                    {
                        if (results.Count > 0)
                        {
                            // Only the first row is used; any other rows are dropped.
                            aggrData = results.First.Value;
                            double baseCalories = getBaseCalories(aggrData.DeltaWall);
                            // This changes the row object inside the results list, not a copy.
                            aggrData.TotalCalories = aggrData.TotalCalories + Convert.ToInt32(Math.Round(baseCalories));
                        }
                        requestHandler.onOrbDataResults(ticket, aggrData, LBOrbType.Steps);
                    }
                }
            }
        }

        /// <summary>
        /// Hands the handler the first posture row, or an empty LBAggregateData when results are
        /// null or empty, so the handler never receives null.
        /// </summary>
        private void PostureOrbDataDelegate(int ticket, LinkedList<LBAggregateData> results)
        {
            

            lock (accessLock)
            {
                ILBClientDataHandler requestHandler;

                if (registeredHandlers.TryRemove(ticket, out requestHandler))
                {
                    LBAggregateData aggrData;

                    if (results == null || results.Count == 0)
                    {
                        aggrData = new LBAggregateData();  //To avoid Null values tlocal will be zero for first hour
                    }
                    else
                    {
                        aggrData = results.First.Value;
                    }
                    requestHandler.onOrbDataResults(ticket, aggrData, LBOrbType.GoodPostureTime);
                }
            }

        }


        /// <summary>
        /// Passes a stored goal through as is. When none exists it builds one holding only TLocal
        /// and the default posture goal of 14400 seconds, leaving the steps goal at its default
        /// value.
        /// </summary>
        private void PostureOrbGoalDelegate(int ticket, LBGoalData data, int tlocal)
        {
            lock(accessLock)
            {
                ILBClientDataHandler requestHandler;

                if (registeredHandlers.TryRemove(ticket, out requestHandler)) {
                    if(data != null)
                    {
                        requestHandler.onGoalResults(ticket, data, LBOrbType.GoodPostureTime);
                    }
                    else
                    {
                        data = new LBGoalData();
                        data.TLocal = tlocal;
                        data.GoodPostureSecondsGoal = LBDataSourceUtils.defaultPostureSecondsGoal;

                        requestHandler.onGoalResults(ticket, data, LBOrbType.GoodPostureTime);
                    }
                


                }
            }
        }

        /// <summary>
        /// Steps twin of PostureOrbGoalDelegate; the fallback holds TLocal and the default steps
        /// goal of 10000.
        /// </summary>
        private void StepsOrbGoalDelegate(int ticket, LBGoalData data, int tlocal)
        {
            lock (accessLock)
            {
                ILBClientDataHandler requestHandler;

                if (registeredHandlers.TryRemove(ticket, out requestHandler))
                {
                    if(data != null)
                    {
                        requestHandler.onGoalResults(ticket, data, LBOrbType.Steps);
                    }
                    else
                    {
                        data = new LBGoalData();
                        data.TLocal = tlocal;
                        data.StepsGoal = LBDataSourceUtils.defaultStepsGoal;

                        requestHandler.onGoalResults(ticket, data, LBOrbType.Steps);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards a list of goals unchanged, including null.
        /// </summary>
        private void GoalRangeDataDelegate(int ticket, LinkedList<LBGoalData> results)
        {
            lock(accessLock)
            {
                ILBClientDataHandler requestHandler;
                if (registeredHandlers.TryRemove(ticket, out requestHandler))
                {
                    requestHandler.onGoalRangeResults(ticket, results);
                }
            }
        }

        /// <summary>
        /// Base calories are the seconds elapsed times the cloud manager's per-second rate; 3600
        /// seconds at a rate of 0.02 gives 72.
        /// </summary>
        private double getBaseCalories(int deltaWall)
        {
            double sMRInSec = sensorManager.CloudMgr.getSMRInSec();

            return deltaWall * sMRInSec;
        }

        public static int TicketCache = 0;
        public static int TicketError = LBDataSource.TicketError;

        /// <summary>
        /// Set only through Instance and cleared by Terminate.
        /// </summary>
        private static LBClientDataSource clientDataSource = null;
        private static object instanceLock = new object();
        private readonly log4net.ILog DBLogger;
        private LBDataSource dataSource;
        private LBSensorManager sensorManager;
        /// <summary>
        /// Static, so it is shared by every instance, including one created after Terminate while
        /// an old one still receives callbacks.
        /// </summary>
        private static readonly Object accessLock = new Object();
        /// <summary>
        /// Maps a request's returned number to the handler waiting for its answer; entries are
        /// added by the Request methods and removed by the delegates.
        /// </summary>
        private ConcurrentDictionary<int, ILBClientDataHandler> registeredHandlers;

    }
}
