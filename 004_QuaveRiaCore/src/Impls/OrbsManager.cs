/*
 * Keeps one OrbsGroup per calendar day of posture and activity results, lets callers step between
 * days, and turns live sensor updates for today into events. Init starts a background app-version
 * check and requests the last month of range data with this object as the result handler. It also
 * hooks the recovery and sync events. Each onRangeDataResults batch fills the per-day dictionary,
 * then starts the request for the next older month until the month counter passes
 * HistoricalMaxMonthsOfDate. RegisterSensor subscribes to sensor property notifications, which
 * SensorPropertyUpdateCallBack maps to events. onRangeDataResults and the navigation methods read
 * or insert days under LockedObject, and navigation searches a copy of the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using log4net;
using TalleRix.Core;
using TalleRix.DataModel.ClientData;
using TalleRix.DataModel.Data;
using TalleRix.Globals;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;
using QuaveRia.Core.Models;

namespace QuaveRia.Core.Impls
{
    /// <summary>
    /// Implements IOrbsManager and is also the ILBClientDataHandler passed to RequestRangeData, so
    /// range results come back through its on...Results methods.
    /// </summary>
    public class OrbsManager : IOrbsManager, ILBClientDataHandler
    {
        #region Fields

        /// <summary>
        /// Upper bound on the month counter. The chained history requests stop once a result
        /// arrives with the counter above 24, which covers 25 one-month windows going back from
        /// now.
        /// </summary>
        private const int HistoricalMaxMonthsOfDate = 24;

        private readonly ILog _log;
        private readonly ISensorManager _sensorManager;
        private readonly IThresholdManager _thresholdManager;
        private readonly IDialog _dialog;
        private readonly IAppDownloader _appDownloader;
        private readonly IApplicationInformation _applicationInformation;
        private readonly ICallbacksMonitor _callbacksMonitor;
        /// <summary>
        /// Per-day groups keyed by midnight of their date. Today's entry is TodayOrbs itself, so
        /// navigation finds today among the keys.
        /// </summary>
        private readonly Dictionary<DateTime, OrbsGroup> _orbs;
        /// <summary>
        /// Backing field of LastSyncedDate. The LastSynced sensor notification raises
        /// LastSyncedTimeChanged without updating it.
        /// </summary>
        private DateTime _lastSyncedDate;
        /// <summary>
        /// True while the next AcquiringData progress message should record the total page count
        /// instead of reporting a percentage. It starts false and is set by RegisterSensor and
        /// after each completed sync.
        /// </summary>
        private bool _firstProgressMessage;
        /// <summary>
        /// Number of one-month windows requested so far in the current history chain. It is reset
        /// to 0 before each new chain and incremented after each request.
        /// </summary>
        private int _historicalNumberMonthsLoaded;
        private bool _isPreviousOrbAvailable;
        private bool _isNextOrbAvailable;
        /// <summary>
        /// Guards RegisterSensor so its subscriptions are made once, until UnregisterSensor clears
        /// it.
        /// </summary>
        private bool _isRegisterSensorCalled;
        /// <summary>
        /// Page count from the first AcquiringData message of a sync, used as the 0% reference for
        /// the counts that follow.
        /// </summary>
        private int _maxPagesDataSync;
        /// <summary>
        /// Goals ordered newest first, set by InitGoals. It stays null until then, and
        /// GetGoalsByDate falls back to the default goals in that case.
        /// </summary>
        private IEnumerable<LBGoal> _goals;

        #endregion

        #region Construct

        /// <summary>
        /// Creates today's group. Its posture and activity percentage changes are forwarded as
        /// TodayOrbsPercentageChanged, tagged with the orb type, and its sensor property changes
        /// are forwarded unchanged. These handlers are attached only here, so RefreshAllData
        /// re-dates the same TodayOrbs object rather than replacing it.
        /// </summary>
        public OrbsManager(
            ISensorManager sensorManager,
            IThresholdManager thresholdManager,
            IDialog dialog,
            IAppDownloader appDownloader,
            IApplicationInformation applicationInformation,
            ICallbacksMonitor callbacksMonitor)
        {
            _sensorManager = sensorManager;
            _thresholdManager = thresholdManager;
            _dialog = dialog;
            _appDownloader = appDownloader;
            _applicationInformation = applicationInformation;
            _callbacksMonitor = callbacksMonitor;
            _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

            IsNextOrbAvailable = false;
            IsPreviousOrbAvailable = false;

            // Stays -1 until the first BatteryCharge notification sets a value from 0 to 100.
            BatteryValue = -1;
            TodayOrbs = new OrbsGroup(DateTime.Now.Date, _thresholdManager, _sensorManager, _callbacksMonitor);
            TodayOrbs.PostureOrb.PercentageChanged += (sender, newPercent) =>
            {
                if (TodayOrbsPercentageChanged != null)
                    TodayOrbsPercentageChanged(this, new Tuple<OrbType, int>(OrbType.Posture, newPercent));
            };
            TodayOrbs.ActivityOrb.PercentageChanged += (sender, newPercent) =>
            {
                if (TodayOrbsPercentageChanged != null)
                    TodayOrbsPercentageChanged(this, new Tuple<OrbType, int>(OrbType.Activity, newPercent));
            };
            TodayOrbs.SensorPropertyValueChanged += (sender, info) =>
            {
                if (SensorPropertyValueChanged != null)
                    SensorPropertyValueChanged(this, info);
            };
            // Navigation starts at today, with neither next nor previous available until history
            // results add earlier days.
            CurrentOrbs = TodayOrbs;
            _orbs = new Dictionary<DateTime, OrbsGroup>
                {
                    {TodayOrbs.Date, TodayOrbs}
                };
        }

        #endregion

        #region Properties

        public OrbsGroup TodayOrbs { get; private set; }
        public OrbsGroup CurrentOrbs { get; private set; }
        public OrbViewType CurrentView { get; set; }
        public int BatteryValue { get; set; }

        #endregion

        #region Events

        public event EventHandler<DateTime> LastSyncedTimeChanged;
        public event EventHandler<Tuple<int, int>> GoalsChanged;
        public event EventHandler<bool> PreviousOrbsAvailabilityChanged;
        public event EventHandler<bool> NextOrbsAvailabilityChanged;
        public event EventHandler<Tuple<string, int, NotificationMessageType>> NotificationMessageChanged;
        public event EventHandler<LBSensorProperties.State> SensorStateChanged;
        public event EventHandler<int> BatteryValueChanged;
        public event EventHandler<LBSensor.BuzzerMode> SensorModeReceived;
        public event EventHandler<string> InstallNewApplication;
        public event EventHandler<Tuple<OrbType, int>> TodayOrbsPercentageChanged;
        public event EventHandler<SensorPropertyInfo> SensorPropertyValueChanged;

        #endregion

        #region Methods

        /// <summary>
        /// The first history request is made at once. Recovery and sync handlers are attached only
        /// while those phases are still running, so their completion repeats the request. Goals are
        /// read last, so history results arriving before InitGoals sets _goals get the default
        /// goals from GetGoalsByDate.
        /// </summary>
        public void Init()
        {
            CheckAndDownloadNewAppVersion();

            _log.DebugFormat("OrbManager: IsRecoveryComplete:{0}", _sensorManager.IsRecoveryComplete);

            // Resetting to 0 first makes RequestRangeDataSafe count this request as window 1 of a
            // new chain.
            ChangeHistoricalNumberMonthsLoadedValue(0);
            //Get historical orbs
            RequestRangeDataSafe(DateTime.Now.AddMonths(-1), DateTime.Now);

            #region Init Handle Callback for DataRecovery

            // If recovery is still running, the history and today's totals are requested again
            // once it completes, because the first request may have seen partial data. Each
            // handler is attached once, however often Init runs.
            if (!_sensorManager.IsRecoveryComplete)
            {
                _sensorManager.DataRecoveryCompleted -= DataRecoveryCompleted;
                _sensorManager.DataRecoveryCompleted += DataRecoveryCompleted;
            }

            #endregion

            _log.DebugFormat("OrbManager: IsDataSyncComplete:{0}", _sensorManager.IsDataSyncComplete);
            if (!_sensorManager.IsDataSyncComplete)
            {
                #region Init Handle Callback for DataSync

                _sensorManager.DataSyncProgressUpdated -= DataSyncProgressUpdated;
                _sensorManager.DataSyncProgressUpdated += DataSyncProgressUpdated;

                #endregion
            }

            InitGoals();
        }

        /// <summary>
        /// Once sensor data recovery finishes, restarts the history chain from the last month and
        /// refreshes today's stored totals.
        /// </summary>
        private void DataRecoveryCompleted(object sender, EventArgs args)
        {
            _log.DebugFormat("DataRecoveryCompleted, now Requesting Historical orbs again!");

            ChangeHistoricalNumberMonthsLoadedValue(0);
            //Get historical orbs
            RequestRangeDataSafe(DateTime.Now.AddMonths(-1), DateTime.Now);
            //Get Saved values after sync
            TodayOrbs.RequestQuantitativeValues();
        }

        /// <summary>
        /// Item1 is the progress stage and Item2 the remaining page count.
        /// </summary>
        private void DataSyncProgressUpdated(object sender, Tuple<LBSensor.DataSyncProgress, int> tuple)
        {
            DataSyncResponseDelegate(tuple.Item1, tuple.Item2);
        }

        /// <summary>
        /// Drops every cached day and rebuilds the dictionary around TodayOrbs with the current
        /// date, which also moves today's group forward after midnight. Today's requests are
        /// stopped before its date changes. Both availability flags are cleared, and the history
        /// chain restarts from month 0.
        /// </summary>
        public void RefreshAllData()
        {
            IsNextOrbAvailable = false;
            IsPreviousOrbAvailable = false;
            _orbs.Clear();
            TodayOrbs.StopRequestData();
            TodayOrbs.Date = DateTime.Now.Date;
            _orbs.Add(TodayOrbs.Date, TodayOrbs);
            ChangeHistoricalNumberMonthsLoadedValue(0);
            //Get historical orbs
            RequestRangeDataSafe(DateTime.Now.AddMonths(-1), DateTime.Now);
        }

        /// <summary>
        /// Repeated calls, such as those from SensorState notifications, do nothing until
        /// UnregisterSensor runs. Sets _firstProgressMessage so the next sync's first AcquiringData
        /// message records the page total.
        /// </summary>
        public void RegisterSensor()
        {
            if (!_isRegisterSensorCalled)
            {
                _isRegisterSensorCalled = true;
                // The firmware download runs on a pool thread, and its status goes to
                // DownloadFirmwareCompletionDelegate.
                if (_sensorManager.CanFirmwareBeUpdated)
                    Task.Run(() =>
                        {
                            _sensorManager.DownloadFirmware(DownloadFirmwareCompletionDelegate);
                        });

                _firstProgressMessage = true;

                #region Subscribe to update notifications

                _sensorManager.SubscribeForSensorPropertyUpdateNotifications(SensorPropertyUpdateCallBack);
                _sensorManager.RegisterForRecArrivalNotification(() =>
                    {
                        //REC arrived, now update orbs group with updated values.
                        TodayOrbs.RequestQualitativeValues();
                    });

                #endregion
            }
        }

        /// <summary>
        /// Clears the guard so a later RegisterSensor subscribes again.
        /// </summary>
        public void UnregisterSensor()
        {
            if (_isRegisterSensorCalled)
            {
                _isRegisterSensorCalled = false;
                _sensorManager.UnsubscribeFromSensorPropertyNotifications(SensorPropertyUpdateCallBack);
            }
        }

        /// <summary>
        /// Only the new-version status code prompts the user, and any other code is ignored.
        /// Confirming calls UpdateFirmware with true; declining calls it with false, which returns
        /// at once.
        /// </summary>
        private void DownloadFirmwareCompletionDelegate(LBConstants.StatusCodes downloadResultCode)
        {
            switch (downloadResultCode)
            {
                case LBConstants.StatusCodes.LBNewAppAvailable:
                    _dialog.ShowConfirm("A new firmware is available. Do you want to install it ?", "New firmware available", UpdateFirmware);

                    break;
            }
        }

        /// <summary>
        /// Stops the coaching session, ignoring its result, and marks the firmware as updating.
        /// That flag suppresses the history progress notifications in DataSyncResponseDelegate
        /// until the progress callback clears it.
        /// </summary>
        private void UpdateFirmware(bool update)
        {
            if (!update)
                return;

            _sensorManager.StopCoachingSession(delegate
                {
                });
            _sensorManager.IsFirmwareUpdating = true;
            _sensorManager.UpdateFirmware(delegate(LBConstants.StatusCodes code)
                {
                    if (code == LBConstants.StatusCodes.LBFirmwareUpdateFailure)
                        _dialog.ShowMessage("Failed to update Firmware. Please restart your QuaveRia App and try again.", "Update Firmware Failed");

                    _log.DebugFormat("UpdateFirmware: Return Code:{0}", code);
                },
                                          delegate(double progress)
                                              {
                                                  _log.DebugFormat("UpdateFirmware: Progress:{0}", progress);
                                                  // Below the threshold, progress is shown as a
                                                  // percentage via Convert.ToInt32, which rounds to
                                                  // nearest with ties to even: 42.5 shows 42 and 43.5
                                                  // shows 44. The first report at or above the
                                                  // threshold clears the updating flag and shows 100.
                                                  if (progress < CoreConstants.MaxPercentFirmwareBeforeHidingNotification)
                                                  {
                                                      if (NotificationMessageChanged != null)
                                                          NotificationMessageChanged(this, new Tuple<string, int, NotificationMessageType>(
                                                                                                                                           "Updating firmware...",
                                                                                                                                           Convert.ToInt32(progress), NotificationMessageType.Percent));
                                                  }
                                                  else
                                                  {
                                                      _sensorManager.IsFirmwareUpdating = false;

                                                      if (NotificationMessageChanged != null)
                                                          NotificationMessageChanged(this, new Tuple<string, int, NotificationMessageType>(
                                                                                                                                           "Updating firmware...",
                                                                                                                                           100, NotificationMessageType.Percent));
                                                      _log.InfoFormat("UpdateFirmware: Completed");
                                                  }
                                              });
        }

        /// <summary>
        /// Uses the newest goal for today. Posture seconds are divided by 3600 with integer
        /// division, so 30600 seconds (8.5 hours) becomes 8. With no goals the method returns
        /// early, leaving TodayOrbs unchanged and raising no GoalsChanged.
        /// </summary>
        private void InitGoals()
        {
            // OrderByDescending is deferred, so _goals enumerates and sorts the sequence
            // RequestGoals returned each time it is read, here and in GetGoalsByDate.
            _goals = _sensorManager.RequestGoals().OrderByDescending(p => p.Date);
            var goal = _goals.FirstOrDefault();
            if (goal == null)
                return;

            TodayOrbs.PostureOrb.GoalPostureHours = goal.GoodPostureSecondsGoal / 3600;
            TodayOrbs.ActivityOrb.GoalSteps = goal.StepsGoal;
            if (GoalsChanged != null)
                GoalsChanged(this, new Tuple<int, int>(TodayOrbs.PostureOrb.GoalPostureHours, TodayOrbs.ActivityOrb.GoalSteps));
        }

        /// <summary>
        /// Runs on a pool thread. The download is skipped when offline or already on the latest
        /// version, and InstallNewApplication is raised only when the download reports a non-null
        /// file path.
        /// </summary>
        private void CheckAndDownloadNewAppVersion()
        {
            Task.Run(() =>
                {
                    if (!NetworkHelper.CheckForInternetConnection())
                        return;

                    if (_appDownloader.IsLatestVersion(_applicationInformation.Version))
                        return;

                    _appDownloader.DownloadLatestVersion(filePath =>
                        {
                            if (filePath != null && InstallNewApplication != null)
                                InstallNewApplication(this, filePath);
                        });
                });
        }

        /// <summary>
        /// The first AcquiringData message of a sync records the remaining page count as the total.
        /// A first message with fewer than 3 pages is skipped, and the next message is treated as
        /// the first. Later messages report the share of pages already received.
        /// </summary>
        private void DataSyncResponseDelegate(LBSensor.DataSyncProgress progress, int numberOfPages)
        {
            _log.DebugFormat("DataSyncResponseDelegate progress:{0}", progress);
            switch (progress)
            {
                case LBSensor.DataSyncProgress.AcquiringData:
                    if (_firstProgressMessage)
                    {
                        if (numberOfPages < 3)
                            break;

                        _firstProgressMessage = false;
                        _maxPagesDataSync = numberOfPages;
                        break;
                    }

                    // Example: a first message of 40 pages and 10 pages left now gives (1 - 10/40)
                    // * 100 = 75. The cast to double keeps 10/40 from truncating to 0.
                    var percent = (int)((1 - (numberOfPages / (double)_maxPagesDataSync)) * 100);
                    // Shown only when no firmware update runs and CurrentOrbs is a day other than
                    // today.
                    if (NotificationMessageChanged != null && !_sensorManager.IsFirmwareUpdating && CurrentOrbs != TodayOrbs)
                        NotificationMessageChanged(this, new Tuple<string, int, NotificationMessageType>(
                                                                                                         "Getting Historical Data...", percent,
                                                                                                         NotificationMessageType.Percent));
                    break;
                // On completion the bar shows 100 and the flag is reset, so the next sync records
                // a new total. Then today's stored totals are refreshed and the history chain
                // restarts from month 0.
                case LBSensor.DataSyncProgress.DataSyncCompleted:
                    if (NotificationMessageChanged != null && !_sensorManager.IsFirmwareUpdating && CurrentOrbs != TodayOrbs)
                        NotificationMessageChanged(this, new Tuple<string, int, NotificationMessageType>(
                                                                                                         "Getting Historical Data...", 100,
                                                                                                         NotificationMessageType.Percent));

                    _firstProgressMessage = true;

                    //Get Saved values after sync
                    TodayOrbs.RequestQuantitativeValues();

                    _log.DebugFormat("DataSyncCompleted, now Requesting Historical orbs again!");

                    ChangeHistoricalNumberMonthsLoadedValue(0);
                    //Get Historical orbs again
                    RequestRangeDataSafe(DateTime.Now.AddMonths(-1), DateTime.Now);
                    break;
            }
        }

        /// <summary>
        /// Only TodayOrbs is started or stopped here; past days' groups are filled by
        /// onRangeDataResults.
        /// </summary>
        public void StartTodayOrbs()
        {
            TodayOrbs.RequestData();
        }

        public void StopTodayOrbs()
        {
            TodayOrbs.StopRequestData();
        }

        /// <summary>
        /// The setter raises LastSyncedTimeChanged on every assignment, even of the same value, and
        /// before storing it, so a handler reading LastSyncedDate still sees the old value.
        /// </summary>
        public DateTime LastSyncedDate
        {
            get { return _lastSyncedDate; }

            set
            {
                //Raise event
                if (LastSyncedTimeChanged != null)
                    LastSyncedTimeChanged(this, value);


                _lastSyncedDate = value;
            }
        }

        /// <summary>
        /// Makes today current. Previous is available when any earlier key exists, and next is set
        /// to false.
        /// </summary>
        public OrbsGroup GetTodayOrbsGroup()
        {
            _log.DebugFormat("GetTodayOrbsGroup current:{0} next:Today", CurrentOrbs.Date.ToShortDateString());
            CurrentOrbs = TodayOrbs;
            DateTime? previousDate;
            // The lock keeps the key search from overlapping an insert in onRangeDataResults.
            lock (LockedObject)
                previousDate = DateTimeHelper.FindNearestBefore(CurrentOrbs.Date, _orbs.Keys);
            IsNextOrbAvailable = false;
            IsPreviousOrbAvailable = (previousDate.HasValue);
            _log.DebugFormat("IsPreviousOrbAvailable({0}) [GetTodayOrbsGroup:previousDate.HasValue]", IsPreviousOrbAvailable);
            return CurrentOrbs;
        }

        /// <summary>
        /// Searches a copy of the dictionary taken under the lock, so the search and the lookup see
        /// the same keys even if results add days meanwhile. Returns null and clears next
        /// availability when no later day exists. Otherwise it moves to the nearest later day and
        /// sets previous to true, since the day just left lies before it.
        /// </summary>
        public OrbsGroup GetNextOrbsGroup()
        {
            //Get next date
            Dictionary<DateTime, OrbsGroup> orbs;
            lock (LockedObject)
                orbs = new Dictionary<DateTime, OrbsGroup>(_orbs);
            DateTime? nextDate = DateTimeHelper.FindNearestAfter(CurrentOrbs.Date, orbs.Keys);
            _log.DebugFormat("GetNextOrbsGroup current:{0} next:{1}", CurrentOrbs.Date.ToShortDateString(), nextDate.HasValue ? nextDate.Value.ToShortDateString() : "n/a");

            if (!nextDate.HasValue)
            {
                IsNextOrbAvailable = false;
                return null;
            }
            // The key comes from the copy's keys, so this lookup finds its entry.
            CurrentOrbs = orbs[nextDate.Value];
            // Example: keys for days 1, 3 and 7 with day 1 current gives day 3, and next stays
            // true because day 7 follows.
            IsNextOrbAvailable = DateTimeHelper.FindNearestAfter(nextDate.Value, orbs.Keys).HasValue;
            IsPreviousOrbAvailable = true;
            _log.DebugFormat("IsPreviousOrbAvailable(True) [GetNextOrbsGroup]");
            return CurrentOrbs;
        }

        /// <summary>
        /// Mirror of GetNextOrbsGroup. It moves to the nearest earlier day, sets next to true
        /// because the day just left lies after it, and returns null with previous cleared when
        /// nothing earlier exists.
        /// </summary>
        public OrbsGroup GetPreviousOrbsGroup()
        {
            //Get previous date
            Dictionary<DateTime, OrbsGroup> orbs;
            lock (LockedObject)
                orbs = new Dictionary<DateTime, OrbsGroup>(_orbs);
            DateTime? previousDate = DateTimeHelper.FindNearestBefore(CurrentOrbs.Date, orbs.Keys);
            _log.DebugFormat("GetPreviousOrbsGroup current:{0} previous:{1}",
                             CurrentOrbs.Date.ToShortDateString(),
                             previousDate.HasValue ? previousDate.Value.ToShortDateString() : "n/a");

            if (!previousDate.HasValue)
            {
                IsPreviousOrbAvailable = false;
                _log.DebugFormat("IsPreviousOrbAvailable(False) [GetPreviousOrbsGroup:!previousDate.HasValue]");

                return null;
            }

            CurrentOrbs = orbs[previousDate.Value];
            IsNextOrbAvailable = true;

            // Example: keys for days 1, 3 and 7 with day 7 current gives day 3, and previous stays
            // true because day 1 precedes it.
            IsPreviousOrbAvailable = DateTimeHelper.FindNearestBefore(previousDate.Value, orbs.Keys).HasValue;
            _log.DebugFormat("IsPreviousOrbAvailable({0}) [GetPreviousOrbsGroup:FindNearestBefore()]", IsPreviousOrbAvailable);

            return CurrentOrbs;
        }

        /// <summary>
        /// Raises NextOrbsAvailabilityChanged only on a real change, and before storing it, so
        /// handlers reading the property during the event still see the old value.
        /// </summary>
        public bool IsNextOrbAvailable
        {
            get { return _isNextOrbAvailable; }
            set
            {
                if (_isNextOrbAvailable == value)
                    return;

                //Raise event
                if (NextOrbsAvailabilityChanged != null)
                    NextOrbsAvailabilityChanged(this, value);

                _isNextOrbAvailable = value;
            }
        }

        /// <summary>
        /// Follows the same rule as IsNextOrbAvailable: the event is raised only on change, before
        /// the field is updated.
        /// </summary>
        public bool IsPreviousOrbAvailable
        {
            get { return _isPreviousOrbAvailable; }
            set
            {
                if (_isPreviousOrbAvailable == value)
                    return;

                //Raise event
                if (PreviousOrbsAvailabilityChanged != null)
                    PreviousOrbsAvailabilityChanged(this, value);

                _isPreviousOrbAvailable = value;
            }
        }

        #endregion

        /// <summary>
        /// Goal, orb, hourly and last-full-hour results are not used here. Each one only counts one
        /// pending callback down in the monitor.
        /// </summary>
        public void onGoalResults(int id, LBGoalData data, LBOrbType type)
        {
            _callbacksMonitor.DecrementCallbackCalls();
        }

        public void onGoalRangeResults(int id, LinkedList<LBGoalData> data)
        {
            _callbacksMonitor.DecrementCallbackCalls();
        }

        public void onOrbDataResults(int id, LBAggregateData data, LBOrbType type)
        {
            _callbacksMonitor.DecrementCallbackCalls();
        }

        public void onHourlyDataResults(int id, LinkedList<LBAggregateData> data)
        {
            _callbacksMonitor.DecrementCallbackCalls();
        }

        public void onUptoLastFullHourlyDataResults(int id, LinkedList<LBAggregateData> data)
        {
            _callbacksMonitor.DecrementCallbackCalls();
        }

        /// <summary>
        /// Goals are ordered newest first, so the first goal dated on or before the day is the one
        /// in effect then. For goals set on day 1 and day 10, asking for day 5 gives the day 1
        /// goal. Returns the default goals when InitGoals has not run or no goal is old enough.
        /// </summary>
        public Tuple<int, int> GetGoalsByDate(DateTime date)
        {
            var goal = _goals == null ? null : _goals.FirstOrDefault(p => p.Date.Date <= date.Date);
            return goal == null ? new Tuple<int, int>(CoreConstants.DefaultPostureGoal, CoreConstants.DefaultStepsGoal) : new Tuple<int, int>(goal.GoodPostureSecondsGoal / 3600, goal.StepsGoal);
        }

        /// <summary>
        /// Counts the callback down first, then turns each aggregate into the group for its day. An
        /// existing group is reused, so a repeated range updates it in place. Today's aggregate is
        /// skipped, since TodayOrbs is filled through its own requests and sensor updates.
        /// </summary>
        public void onRangeDataResults(int id, LinkedList<LBAggregateData> data)
        {
            _callbacksMonitor.DecrementCallbackCalls();

            if (data != null && data.Count != 0)
                foreach (LBAggregateData aggData in data)
                {
                    if (aggData.Date.Date == DateTime.Today.Date)
                        continue;

                    OrbsGroup item;
                    lock (LockedObject)
                    {
                        if (_orbs.ContainsKey(aggData.Date.Date))
                            item = _orbs[aggData.Date.Date];
                        else
                        {
                            // A new day gets the goals in effect on its date, so past days are
                            // rated against the goals they had, not today's.
                            item = new OrbsGroup(aggData.Date.Date, _thresholdManager, _sensorManager, _callbacksMonitor);
                            var goals = GetGoalsByDate(aggData.Date);
                            item.PostureOrb.GoalPostureHours = goals.Item1;
                            item.ActivityOrb.GoalSteps = goals.Item2;
                            _orbs.Add(aggData.Date.Date, item);
                        }
                    }

                    // Negative totals are stored as 0.
                    item.PostureOrb.GoodPostureHours = aggData.TotalGoodPostureHours > 0 ? aggData.TotalGoodPostureHours : 0;

                    item.ActivityOrb.StepsCount = aggData.TotalSteps > 0 ? aggData.TotalSteps : 0;
                    item.ActivityOrb.Distance = aggData.TotalDistance;
                    item.ActivityOrb.Calories = aggData.TotalAdjustedCalories;

                    // A day with NSlots of 0 or less is marked NoData whatever its totals.
                    if (aggData.NSlots <= 0)
                    {
                        item.PostureOrb.PostureLevelType = PostureLevelType.NoData;
                        item.ActivityOrb.ActivityLevelType = ActivityLevelType.NoData;
                    }
                    else
                    {
                        // Meeting the goal gives the top level, and at least half the goal the
                        // middle one. Example: with a goal of 8 hours, 5 good hours is Good. With
                        // a goal of 10000 steps, 4000 steps is below 5000 and gives AtRest.
                        if (aggData.TotalGoodPostureHours >= item.PostureOrb.GoalPostureHours)
                            item.PostureOrb.PostureLevelType = PostureLevelType.Remarkable;
                        else if (aggData.TotalGoodPostureHours >= (item.PostureOrb.GoalPostureHours / 2))
                            item.PostureOrb.PostureLevelType = PostureLevelType.Good;
                        else
                            item.PostureOrb.PostureLevelType = PostureLevelType.Slouchy;

                        if (aggData.TotalSteps >= item.ActivityOrb.GoalSteps)
                            item.ActivityOrb.ActivityLevelType = ActivityLevelType.SuperActive;
                        else if (aggData.TotalSteps >= (item.ActivityOrb.GoalSteps / 2))
                            item.ActivityOrb.ActivityLevelType = ActivityLevelType.Active;
                        else
                            item.ActivityOrb.ActivityLevelType = ActivityLevelType.AtRest;
                    }

                    // Each stored past day sets previous availability to true.
                    IsPreviousOrbAvailable = true;
                }

            // Chains the next older month on a new thread, and the lambda reads the counter when
            // that thread runs. After the first request the counter is 1, so it asks for 2 months
            // back to 1 month back and the counter becomes 2. The last request covers 25 to 24
            // months back, and its result sees 25 and ends the chain. Empty or null results still
            // continue it.
            if (_historicalNumberMonthsLoaded <= HistoricalMaxMonthsOfDate)
                new Thread(() => RequestRangeDataSafe(DateTime.Now.AddMonths(-1 * (_historicalNumberMonthsLoaded + 1)), DateTime.Now.AddMonths(-1 * _historicalNumberMonthsLoaded))).Start();
        }

        // To prevent concurrency problems
        private static readonly object LockedObject = new object();
        /// <summary>
        /// Both lock objects are static, so they are shared by every OrbsManager instance. This one
        /// guards only the assignment of the month counter.
        /// </summary>
        private static readonly object LockedObjectHistoricalNumber = new object();

        private void ChangeHistoricalNumberMonthsLoadedValue(int newValue)
        {
            lock (LockedObjectHistoricalNumber)
            {
                _historicalNumberMonthsLoaded = newValue;
            }
        }

        /// <summary>
        /// The counter is incremented after the request is issued, so it counts the windows already
        /// asked for.
        /// </summary>
        private void RequestRangeDataSafe(DateTime startDate, DateTime endDate)
        {
            _sensorManager.RequestRangeData(startDate, endDate, this);
            ChangeHistoricalNumberMonthsLoadedValue(_historicalNumberMonthsLoaded + 1);
        }

        public void onOldestTLocalResults(int id, DateTime tlocal)
        {
        }

        public void RequestDailyHourlyDataForCurrentOrbs(OrbsGroup.HourlyFeedDelegate hourlyFeedCallback)
        {
            // Called directly: the calling thread's own dispatcher would only have run it inline.
            if (hourlyFeedCallback != null)
                CurrentOrbs.RequestDailyHourlyData(hourlyFeedCallback);
        }

        /// <summary>
        /// Sends the posture goal to the sensor in seconds, so 8 hours goes as 28800. TodayOrbs is
        /// updated in hours only when the sensor's callback runs. Past days keep the goals they
        /// were created with, and GetGoalsByDate still reads the goals InitGoals loaded.
        /// </summary>
        public void SetCustomGoals(int postureHoursGoal, int stepsGoal, Action goalsSetCallback)
        {
            _sensorManager.SetCustomGoals(postureHoursGoal * 3600, stepsGoal, () =>
                {
                    TodayOrbs.PostureOrb.GoalPostureHours = postureHoursGoal;
                    TodayOrbs.ActivityOrb.GoalSteps = stepsGoal;
                    if (goalsSetCallback != null)
                        goalsSetCallback();
                });
        }

        /// <summary>
        /// Maps sensor property names to events, and names not listed are ignored. Values are
        /// unboxed with direct casts, so each listed property must arrive boxed as exactly the type
        /// cast here, or an InvalidCastException is thrown. Posture hours and steps below 0 are
        /// reported as 0, while distance and calories pass through as they are.
        /// </summary>
        private void SensorPropertyUpdateCallBack(object propertyName, object propertyValue)
        {
            switch ((string)propertyName)
            {
                case "TotalGoodPostureHours":
                    if (SensorPropertyValueChanged != null)
                        SensorPropertyValueChanged(this, new SensorPropertyInfo
                            {
                                SensorProperty = SensorProperty.TotalGoodPostureHours,
                                Value = (int)propertyValue <= 0 ? 0 : (int)propertyValue
                            });
                    break;

                case "TotalSteps":
                    if (SensorPropertyValueChanged != null)
                        SensorPropertyValueChanged(this, new SensorPropertyInfo
                            {
                                SensorProperty = SensorProperty.TotalSteps,
                                Value = (int)propertyValue <= 0 ? 0 : (int)propertyValue
                            });
                    break;

                case "TotalDistance":
                    if (SensorPropertyValueChanged != null)
                        SensorPropertyValueChanged(this, new SensorPropertyInfo
                            {
                                SensorProperty = SensorProperty.TotalDistance,
                                Value = (int)propertyValue
                            });
                    break;

                case "TotalCalories":
                    if (SensorPropertyValueChanged != null)
                        SensorPropertyValueChanged(this, new SensorPropertyInfo
                            {
                                SensorProperty = SensorProperty.TotalCalories,
                                Value = (int)propertyValue
                            });
                    break;

                // Raises LastSyncedTimeChanged directly, leaving LastSyncedDate unchanged.
                case "LastSynced":
                    if (LastSyncedTimeChanged != null)
                        LastSyncedTimeChanged(this, (DateTime)propertyValue);

                    break;

                case "StepsUntilLastFullHour":
                    // Stored on TodayOrbs with no event raised here.
                    TodayOrbs.StepsUntilLastFullHour = (int)propertyValue;
                    break;

                case "SensorState":
                    var state = (LBSensorProperties.State)propertyValue;
                    switch (state)
                    {
                        // Property notifications stay subscribed in both states, so later state
                        // changes still arrive. The state event is still raised in both
                        // cases.
                        case LBSensorProperties.State.Wearing:
                            RegisterSensor();
                            break;

                        case LBSensorProperties.State.Gone:
                            RegisterSensor();

                            break;
                    }

                    if (SensorStateChanged != null)
                        SensorStateChanged(this, state);

                    break;

                case "BatteryCharge":
                    // The charge is scaled by 100 and rounded to a whole percent capped at 100.
                    // For example, 0.456 gives 45.6 + 0.5 = 46.1, truncated to 46, and 1.02 gives
                    // 102.5, capped to 100. Values that are not doubles are ignored.
                    if (propertyValue is double)
                    {
                        var num = (double)propertyValue;
                        var charge = (int)Math.Min((100.0 * num) + 0.5, 100.0);

                        BatteryValue = charge;
                        if (BatteryValueChanged != null)
                            BatteryValueChanged(this, charge);
                    }

                    break;

                case "BuzzerMode":
                    // Raised only when the value is a BuzzerMode; any other value is ignored.
                    if (propertyValue is LBSensor.BuzzerMode)
                        if (SensorModeReceived != null)
                            SensorModeReceived(this, (LBSensor.BuzzerMode)propertyValue);

                    break;
            }
        }
    }
}
