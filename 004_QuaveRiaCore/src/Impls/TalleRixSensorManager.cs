/*
 * Wraps the shared LBSensorManager singleton behind ISensorManager, sending account calls to its
 * CloudMgr, device calls to its CurrentSensor and data requests to its ClientDataSource. Most
 * sensor calls check CurrentSensor and log a warning instead of acting when it is null. Data
 * requests are counted on an ICallbacksMonitor: each request that is let through increments it,
 * ReleaseIfNoTicket takes the count back when no ticket is issued, and ClientDataSourceTerminate
 * blocks new requests and holds Terminate back until the monitor reports all callbacks returned.
 * Login, account creation, InitAsync and InitDataSource reopen requests by clearing
 * IsTerminatedCalled. Sensor, dongle and recovery callbacks update flags here and are raised again
 * as this class's events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using TalleRix.Core;
using TalleRix.DataModel.ClientData;
using TalleRix.Globals;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Helpers;

namespace QuaveRia.Core.Impls
{
    /// <summary>
    /// Keeps only flags and bookkeeping of its own. The device handle lives in the static
    /// _sensorManager, which every instance shares and which each constructor reassigns from
    /// LBSensorManager.GetInstance().
    /// </summary>
    public class TalleRixSensorManager : ISensorManager
    {
        /// <summary>
        /// Event raised when data recovery completed.
        /// </summary>
        public event EventHandler DataRecoveryCompleted;

        /// <summary>
        /// Event raised when data sync progress is updated.
        /// </summary>
        public event EventHandler<Tuple<LBSensor.DataSyncProgress, int>> DataSyncProgressUpdated;

        /// <summary>
        /// Event raised when the dongle state has changed.
        /// </summary>
        public event EventHandler<bool> DongleStateChanged;

        /// <summary>
        /// Static, so all instances and DisposeInstance act on the same manager object;
        /// constructing another instance overwrites it with whatever GetInstance returns.
        /// </summary>
        private static LBSensorManager _sensorManager;
        /// <summary>
        /// Created in InitAsync before the PropertyChanged handler is attached, so the handler
        /// never finds it null; the shown code only adds to it.
        /// </summary>
        private List<LBSensor> _discoveredSensorsList;

        private readonly ILog _log;

        /// <summary>
        /// Is the current sensor connected. Depreciation should occur when TalleRix is changed to Model code coverage
        /// </summary>
        public bool IsSensorConnected { get; set; }

        /// <summary>
        /// Keeps track of whether or not the sensormanager has been started, so we can Stop / Start the monitor and access
        /// the dongle, if the app becomes inactive.
        /// </summary>
        private bool _isMonitorStarted;

        /// <summary>
        /// Set at the start of InitAsync and cleared only when Init throws; a status code returned
        /// without an exception, success or not, leaves it set.
        /// </summary>
        private bool _isInitDone;

        /// <summary>
        /// This flag is set by the Firmware updater, the downloader service will read this flag before downloading
        /// files from the cloud. Changes are the service will register an event handler for the update ui to fire
        /// so that it is alerted when this flag changes.
        /// </summary>
        public bool IsFirmwareUpdating { get; set; }

        /// <summary>
        /// This flag can be consumed to suppress certain firmware related UI elements. It currently is set from within the SensorProperties
        /// object of the LBSensors in the discovered sensors collection on PelderaProto's LBSensorManager (this).  Since it is wired to changes on the collection
        /// it will be updated whenever a new sensor is added or removed from the collection.
        /// </summary>
        public bool CanFirmwareBeUpdated { get; set; }

        public bool CanAutoReconnect { get; set; }

        /// <summary>
        /// Is the dongle active currently? Dervied from dongle connect / disconnect events from TalleRix
        /// </summary>
        public bool IsDongleConnected { get; set; }

        /// <summary>
        /// Only RegisterForDataRecoveryNotification writes this, resetting it to false and then
        /// taking the recovery callback's result.
        /// </summary>
        public bool IsRecoveryComplete { get; private set; }

        /// <summary>
        /// Becomes true when the sensor reports a complete sync, or at once when its flash is
        /// already empty at registration time.
        /// </summary>
        public bool IsDataSyncComplete { get; private set; }

        /// <summary>
        /// Counts outstanding data-source callbacks; this class increments it per request and
        /// listens to its AllCallbacksReturnedChanged event to decide when Terminate may run.
        /// </summary>
        private readonly ICallbacksMonitor _callbacksMonitor;
        
        /// <summary>
        /// Both handlers attached here stay registered for as long as the shared manager and the
        /// monitor hold them; nothing in this class detaches them.
        /// </summary>
        public TalleRixSensorManager(ICallbacksMonitor callbacksMonitor)
        {
            _callbacksMonitor = callbacksMonitor;
            _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
            _sensorManager = LBSensorManager.GetInstance();
            // Seeds the flag from the manager's current state so it is correct before any change
            // is reported to the handler below.
            IsDongleConnected = _sensorManager.GetDongleState() == LBSensorManager.DongleConnectionState.DongleConnectionStateSuccess;
            _sensorManager.RegisterDongleConnectedStateHandler(
                connected =>
                {
                    IsDongleConnected = connected;
                    // Raised after the property is updated, so a subscriber that reads
                    // IsDongleConnected sees the same value it was passed.
                    if (DongleStateChanged != null) DongleStateChanged(this, connected);
                });

            // Starts true so that ClientDataSourceTerminate can terminate immediately when no
            // request has been counted yet.
            _allCallbacksReturned = true;
            // Finishes a deferred termination. When the monitor reports that all callbacks have
            // returned and a callback is waiting, it runs Terminate, then that callback, then
            // clears the field.
            _callbacksMonitor.AllCallbacksReturnedChanged += (sender, b) =>
            {
                _allCallbacksReturned = b;
                if(_allCallbacksReturned && _dataSourceTerminatedCallback != null)
                {
                    _sensorManager.ClientDataSource.Terminate();
                    _dataSourceTerminatedCallback();
                    // Clearing the field means a later true report from the monitor neither
                    // terminates again nor repeats the caller's callback.
                    _dataSourceTerminatedCallback = null;
                }
            };
        }

        public async Task<LBConstants.StatusCodes> InitAsync(bool forceCheckAppIdWithCloud = true)
        {
            // Guards against repeated calls from several places in the app. The flag is set before
            // the await, so a second call made while the first is still in flight also gets
            // AlreadyInit. It is cleared again when Init throws, so a later retry calls Init
            // again.
            if (_isInitDone)
            {
                // Don't call Init multiple times. This method can be called multiple times from our code base.
                return LBConstants.StatusCodes.AlreadyInit;
            }
            _isInitDone = true;

            // A new list for each attempt that gets past the guard, so a retry after a failed Init
            // starts empty.
            _discoveredSensorsList = new List<LBSensor>();

            // Detect when the a new hardwared has been detected
            TalleRixSensorManager._sensorManager.PropertyChanged +=
                SensorManagerPropertyChanged;

            LBConstants.StatusCodes statusCode;
            try
            {
                 // ConfigureAwait(false) means the lines after the await can run on a thread-pool
                 // thread rather than the caller's context.
                 statusCode = await TalleRixSensorManager._sensorManager.Init("LB0100-4", forceCheckAppIdWithCloud).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.Error("SensorManager.Init failed:", e);
                // The handler is detached before the flag is cleared. Without this, a retried
                // InitAsync would attach it a second time, and each DiscoveredSensors change would
                // then run it twice.
                TalleRixSensorManager._sensorManager.PropertyChanged -= SensorManagerPropertyChanged;
                _isInitDone = false;
                return LBConstants.StatusCodes.Fail;
            }

            // Requests blocked by an earlier ClientDataSourceTerminate are allowed again only
            // after Init returns without throwing.
            _callbacksMonitor.IsTerminatedCalled = false;
            return statusCode;
        }

        /// <summary>
        /// Detect when a new sensor connects so we can queue it for Transmit notifications from other users
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SensorManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the DiscoveredSensors property matters here; changes to any other property are
            // ignored.
            if (e.PropertyName.Equals("DiscoveredSensors"))
            {
                // The manager's whole list is read each time and merged. Contains relies on
                // LBSensor equality to skip sensors already held: if the manager reports A and B
                // and the list holds A, only B is added.
                List<LBSensor> sensors = _sensorManager.DiscoveredSensors;
                foreach (var sensor in sensors)
                {
                    if (!_discoveredSensorsList.Contains(sensor))
                    {
                        _discoveredSensorsList.Add(sensor);
                    }
                }
            }
        }

        #region Login

        /// <summary>
        /// IsTerminatedCalled is cleared before the cloud call, so logging in reopens data requests
        /// after a terminate.
        /// </summary>
        public void CheckLoginAsync(string username, string password, LBCloudManager.LoginDelegate callback)
        {
            _callbacksMonitor.IsTerminatedCalled = false;
            _sensorManager.CloudMgr.CheckLogin(username, password, callback);
        }

        /// <summary>
        /// Like CheckLoginAsync, this reopens data requests before the account call is made.
        /// </summary>
        public void CreateAccountAsync(string username, string password,LBCloudManager.CreateAccountDelegate callback)
        {
            _callbacksMonitor.IsTerminatedCalled = false;
            _sensorManager.CloudMgr.CreateAccount(username, password, callback);
        }

        public void DownloadProfileMetadataAsync(string username, string password, LBCloudManager.DownloadUserMetadataDelegate callback)
        {
            // Returns at once; the metadata arrives only through callback, and none of the cloud
            // calls here touch the callback monitor.
            _sensorManager.CloudMgr.DownloadProfileMetadata(username, password, null, callback);
        }

        public void UploadProfileMetadataAsync(string username, string password, LBOwnerMetadata dataToUpload, LBCloudManager.UploadUserMetadataDelegate callback)
        {
            _sensorManager.CloudMgr.UploadProfileMetadata(username, password, null, dataToUpload, callback);
        }

        public void ResetPasswordAsync(string username, LBCloudManager.ResetPasswordDelegate callback)
        {
            _sensorManager.CloudMgr.ResetPassword(username, null, callback);
        }

        public void DownloadUserImageAsync(string username, string password, LBCloudManager.DownloadUserImageDelegate callback)
        {
            _sensorManager.CloudMgr.DownloadUserImage(username, password, callback);
        }

        public void UploadUserImageAsync(string username, string password, byte[] fileData, LBCloudManager.UploadUserImageDelegate callback)
        {
            _sensorManager.CloudMgr.UploadUserImage(username, password, fileData, callback);
        }

        /// <summary>
        /// Despite its name this is a synchronous call to SetUserCredentials, and it returns
        /// nothing to wait on.
        /// </summary>
        public void SetupUserAsync(string username, string password)
        {
            _sensorManager.SetUserCredentials(username, password);
        }

        public void RegisterSensorAutoConnectHandler(LBSensor.AutoConnectResponseDelegate callback)
        {
            _sensorManager.RegisterSensorAutoConnectHandler(callback);
        }

        #endregion



        #region Sensor Interactions

        /// <summary>
        /// This routine is for destructive erasing of all
        /// the locally stored data (owner metadata
        /// and uploaded data array).
        /// </summary>
        public void EraseDataFromCurrentSensorAsync()
        {
            // Acts only when a sensor is current and otherwise just logs. Most sensor methods
            // below follow the same pattern.
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.EraseDataFromSensor();
            }
            else
            {
                _log.Warn("EraseDataFromCurrentSensorAsync called but CurrentSensor was NULL!");
            }
        }

        /// <summary>
        /// Register for Dongle Connection State Changes
        /// </summary>
        /// <param name="callback"></param>
        public void RegisterDongleConnectionState(LBSensorManager.DongleConnectionStateDelegate callback)
        {
            // Registers on the manager itself, separately from the handler the constructor
            // installs with RegisterDongleConnectedStateHandler; no current sensor is needed.
            _sensorManager.RegisterDongleConnectionStateHandler(callback);
        }

        /// <summary>
        /// Stop watching dongle changes.
        /// </summary>
        public void UnregisterDongleConnectionStateHandler()
        {
            _sensorManager.UnregisterDongleConnectionStateHandler();
        }

        /// <summary>
        /// DisconnectSensor allows our system to disconnect from the
        /// currently connected sensor.
        /// </summary>
        public void DisconnectCurrentSensor()
        {
            // Both conditions must hold. A call while IsSensorConnected is false does nothing,
            // even when a CurrentSensor exists.
            if (IsSensorConnected && _sensorManager.CurrentSensor != null)
            {
                // Both flags are cleared before the disconnect runs. Callers see the sensor as
                // disconnected at once, and a later Stop no longer reaches the manager's Stop.
                IsSensorConnected = false;
                _isMonitorStarted = false;
                // Disconnect runs on the thread pool so this method returns without waiting.
                // CurrentSensor is checked again inside the task because it can change before the
                // task runs.
                Task.Run(() =>
                {
                    if (_sensorManager.CurrentSensor != null)
                    {
                        _sensorManager.CurrentSensor.Disconnect();
                    }
                });
            }
        }

        #endregion

        #region Client Data Source

        /// <summary>
        /// This routine requests the daily ORB posture data. 
        /// </summary>
        /// <param name="clientDataHandler"></param>
        public void RequestQuantitativePostureForToday(ILBClientDataHandler clientDataHandler)
        {
            // Once ClientDataSourceTerminate has set IsTerminatedCalled, requests return here
            // without touching the monitor, so no new callback can hold back the pending
            // terminate.
            if (_callbacksMonitor.IsTerminatedCalled) { return; }
            // Counted before the request is made; ReleaseIfNoTicket gives the count back if no
            // ticket comes out.
            _callbacksMonitor.IncrementCallbackCalls();

            // Uses local time. At 14:37, for example, hour 14 is passed along with today's year,
            // month and day.
            var now = DateTime.Now;
            // The null-conditional yields a null ticket when ClientDataSource is null, and
            // ReleaseIfNoTicket treats that the same as TicketError.
            ReleaseIfNoTicket(_sensorManager.ClientDataSource?.RequestDailyDataUptoLastFullHour(clientDataHandler, now.Year, now.Month,
                now.Day, now.Hour));
        }

        /// <summary>
        /// This routine requests the DailyStepData.
        /// </summary>
        /// <param name="clientDataHandler">Whenever the AVAIL is ready to send data
        /// it looks for a delegate as defined by LBClientDataHandler. This client data handler
        /// is added here.</param>
        public void RequestQuantitativeStepsForToday(ILBClientDataHandler clientDataHandler)
        {
            // not implemented
        }

        public void SubscribeForSensorPropertyUpdateNotifications(LBSensor.PropertyUpdateDelegate propertyUpdateDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SubscribeForSensorPropertyUpdateNotifications(propertyUpdateDelegate);
            }
            else
            {
                _log.Warn("SubscribeForSensorPropertyUpdateNotifications called but CurrentSensor was NULL!");
            }
        }

        public void UnsubscribeFromSensorPropertyNotifications(LBSensor.PropertyUpdateDelegate propertyUpdateDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.UnsubscribeFromSensorPropertyNotifications(propertyUpdateDelegate);
            }
            else
            {
                _log.Warn("UnsubscribeFromSensorPropertyNotifications called but CurrentSensor was NULL!");
            }
        }

        /// <summary>
        /// Request the HourOrbData.
        /// </summary>
        /// <param name="clientDataHandler">Whenever the AVAIL is ready to send data
        /// it looks for a delegate as defined by LBClientDataHandler. This client data handler
        /// is added here.</param>
        public void RequestQualitativePostureForToday(ILBClientDataHandler clientDataHandler)
        {
            // Same guard, count and release as RequestQuantitativePostureForToday, with the
            // current local date and hour.
            if (_callbacksMonitor.IsTerminatedCalled) { return; }
            _callbacksMonitor.IncrementCallbackCalls();

            var now = DateTime.Now;
            ReleaseIfNoTicket(_sensorManager.ClientDataSource?.RequestHourPostureOrbData(clientDataHandler,now.Year, now.Month, now.Day, now.Hour));
        }

        /// <summary>
        /// Request the HourStepsOrbData.
        /// </summary>
        /// <param name="clientDataHandler">Whenever the AVAIL is ready to send data
        /// it looks for a delegate as defined by LBClientDataHandler. This client data handler 
        /// is added here.</param>
        public void RequestQualitativeStepsForToday(ILBClientDataHandler clientDataHandler)
        {
            // Same count-then-release pattern again; only the data-source method called differs.
            if (_callbacksMonitor.IsTerminatedCalled) { return; }
            _callbacksMonitor.IncrementCallbackCalls();

            var now = DateTime.Now;
            ReleaseIfNoTicket(_sensorManager.ClientDataSource?.RequestHourStepsOrbData(clientDataHandler, now.Year, now.Month, now.Day, now.Hour));
        }

        public void RegisterForCalibrationStatusUpdate(LBSensor.CalibrationResponseDelegate calibrationResponseDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.RegisterForCalibrationStatusUpdate(calibrationResponseDelegate);
            }
            else
            {
                _log.Warn("RegisterForCalibrationStatusUpdate called but CurrentSensor was NULL!");
            }
        }

        public void UnregisterCalibrationStatusUpdate()
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.UnregisterCalibrationStatusUpdate();
            }
            else
            {
                _log.Warn("UnregisterCalibrationStatusUpdate called but CurrentSensor was NULL!");
            }
        }

        public void RegisterForBuzzerSessionUpdate(LBSensor.SessionEndDelegate sessionEndDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.RegisterForBuzzerSessionUpdate(sessionEndDelegate);
            }
            else
            {
                _log.Warn("RegisterForBuzzerSessionUpdate called but CurrentSensor was NULL!");
            }
        }

        public void StartCoachingSession(int duration, LBSensor.PostureChangeDelegate postureChangeDelegate,
            LBSensor.SessionEndDelegate sessionEndDelegate, LBSensor.SessionStartDelegate sessionStartDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                // Both listeners are attached before the session is started, so events that arrive
                // as soon as it begins have somewhere to go.
                _sensorManager.CurrentSensor.SubscribeForPostureChangeNotifications(postureChangeDelegate);
                _sensorManager.CurrentSensor.RegisterForBuzzerSessionUpdate(sessionEndDelegate);
                _sensorManager.CurrentSensor.StartBuzzerSession(duration, sessionStartDelegate);
            }
            else
            {
                _log.Warn("StartCoachingSession called but CurrentSensor was NULL!");
            }
        }

        public void ContinueCoachingSession(LBSensor.PostureChangeDelegate postureChangeDelegate,
            LBSensor.SessionEndDelegate sessionEndDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                // Attaches the listeners to a session already running on the sensor; no new buzzer
                // session is started.
                _sensorManager.CurrentSensor.SubscribeForPostureChangeNotifications(postureChangeDelegate);
                _sensorManager.CurrentSensor.RegisterForBuzzerSessionUpdate(sessionEndDelegate);
            }
            else
            {
                _log.Warn("ContinueCoachingSession called but CurrentSensor was NULL!");
            }
        }

        public void StopCoachingSession(LBSensor.PostureChangeDelegate postureChangeDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                // Only the posture listener is removed here; the session-end delegate registered
                // by StartCoachingSession or ContinueCoachingSession stays with the sensor.
                _sensorManager.CurrentSensor.UnsubscribeFromPostureChangeNotifications(postureChangeDelegate);
                _sensorManager.CurrentSensor.EndBuzzerSession();
            }
            else
            {
                _log.Warn("StopCoachingSession called but CurrentSensor was NULL!");
            }
        }

        public LBHourlyJudgements.HourlyJudgementConstant GetActivityJudgementForCurrentHour(int liveSteps,
            int stepsUntilHour,
            int numberOfSlots,
            double lowerThreshold,
            double upperThreshold)
        {
            // The sensor check only gates the call. The judgement itself comes from the manager's
            // DataJudgementMgr, and NA is returned when no sensor is current.
            if (_sensorManager.CurrentSensor != null)
            {
                return _sensorManager.DataJudgementMgr.GetActivityJudgementForCurrentHour(liveSteps, stepsUntilHour,
                    numberOfSlots, lowerThreshold, upperThreshold);
            }
            else
            {
                _log.Warn("GetActivityJudgementForCurrentHour called but CurrentSensor was NULL!");
                return LBHourlyJudgements.HourlyJudgementConstant.NA;
            }
        }

        public LBHourlyJudgements.HourlyJudgementConstant GetPostureJudgementForCurrentHour()
        {
            if (_sensorManager.CurrentSensor != null)
            {
                return _sensorManager.DataJudgementMgr.GetPostureJudgementForCurrentHour();
            }
            else
            {
                _log.Warn("GetPostureJudgementForCurrentHour called but CurrentSensor was NULL!");
                return LBHourlyJudgements.HourlyJudgementConstant.NA;
            }
        }

        public void SendOwnerMetadataToSensor(LBOwnerMetadata lbOwnerMetadata)
        {
            if (lbOwnerMetadata == null)
            {
                return;
            }

            DateTime birthdate;
            // Age is recomputed from the birth date, which is parsed with the invariant culture so
            // the device locale has no effect. If the string does not parse, the age already in
            // the metadata is left unchanged.
            if (DateTime.TryParse(lbOwnerMetadata.GetBirthDate(), CultureInfo.InvariantCulture, DateTimeStyles.None, out birthdate))
            {
                lbOwnerMetadata.SetAge(CalculateAge.FromDateTime(birthdate));
            }
            // By this point the metadata object already carries the new age, even when no sensor
            // is current and nothing is sent.
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SendOwnerMetadataToSensor(lbOwnerMetadata);
            }
            else
            {
                _log.Warn("SendOwnerMetadataToSensor called but CurrentSensor was NULL!");
            }
        }

        public void RegisterForDataSyncProgressUpdate()
        {
            if (_sensorManager.CurrentSensor != null)
            {
                // When FlashEmpty is true there is nothing to sync: the flag is set and no
                // progress handler is registered, so DataSyncProgressUpdated is not raised in that
                // case.
                IsDataSyncComplete = _sensorManager.CurrentSensor.SensorProperties.FlashEmpty;
                _log.DebugFormat("IsDataSyncComplete : {0}", IsDataSyncComplete);
                if (IsDataSyncComplete) //nothing to sync so get out of here
                {
                    return;
                }
                _log.DebugFormat("RegisterForDataSyncProgressUpdate()->RegisterForDataSyncProgressUpdate");
                _sensorManager.CurrentSensor.RegisterForDataSyncProgressUpdate((progress, pages) =>
                {
                    // Only InProgress and Complete are handled. Any other progress value is still
                    // passed on to subscribers below, and the flag is left unchanged.
                    switch (progress)
                    {
                        case LBSensor.DataSyncProgress.DataSyncProgressInProgress:
                            _log.DebugFormat("*** DataSync In Progress (pages:{0}) ***", pages);
                            break;
                        case LBSensor.DataSyncProgress.DataSyncProgressComplete:
                            _log.Debug("*** DataSync Complete ***");
                            // Set before the event is raised, so a subscriber that reads
                            // IsDataSyncComplete in its handler sees true.
                            IsDataSyncComplete = true;
                            break;
                    }

                    if (DataSyncProgressUpdated != null)
                    {
                        DataSyncProgressUpdated(this, new Tuple<LBSensor.DataSyncProgress, int>(progress, pages));
                    }
                });
            }
            else
            {
                _log.Warn("RegisterForDataSyncProgressUpdate called but CurrentSensor was NULL!");
            }
        }

        public void GetCurrentBuzzerSession(LBSensor.SessionResponseDelegate sessionResponseDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.GetCurrentBuzzerSession(sessionResponseDelegate);
            }
            else
            {
                _log.Warn("GetCurrentBuzzerSession called but CurrentSensor was NULL!");
            }
        }

        public void SetBuzzerSessionLengthOnSensor(int durationInSeconds)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SetBuzzerSessionLengthOnSensor(durationInSeconds);
            }
            else
            {
                _log.Warn("SetBuzzerSessionLengthOnSensor called but CurrentSensor was NULL!");
            }
        }

        public void StartListening()
        {
            _sensorManager.StartListening();
            // Marks the monitor as started so that a later Stop reaches the manager.
            _isMonitorStarted = true;
        }

        public void Stop()
        {
            // The manager's Stop runs only after StartListening, AutoConnectToSensor or
            // StartListeningForAutoReconnect has set the flag. The flag is cleared first, so a
            // second Stop, or a Stop after DisconnectCurrentSensor, does nothing.
            if (_isMonitorStarted)
            {
                _isMonitorStarted = false;
                _sensorManager.Stop();
            }
        }

        public void RegisterForBuzzerSessionStartUpdate(LBSensor.SessionStartDelegate sessionStartDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.RegisterForBuzzerSessionStartUpdate(sessionStartDelegate);
            }
            else
            {
                _log.Warn("RegisterForBuzzerSessionStartUpdate called but CurrentSensor was NULL!");
            }
        }

        public void UnregisterFromBuzzerSessionStartUpdate(LBSensor.SessionStartDelegate sessionStartDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.UnregisterFromBuzzerSessionStartUpdate(sessionStartDelegate);
            }
            else
            {
                _log.Warn("UnregisterFromBuzzerSessionStartUpdate called but CurrentSensor was NULL!");
            }
        }

        public void SubscribeForPostureChangeNotifications(LBSensor.PostureChangeDelegate postureChangeDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SubscribeForPostureChangeNotifications(postureChangeDelegate);
            }
            else
            {
                _log.Warn("SubscribeForPostureChangeNotifications called but CurrentSensor was NULL!");
            }
        }

        public void UnsubscribeFromPostureChangeNotifications(LBSensor.PostureChangeDelegate postureChangeDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.UnsubscribeFromPostureChangeNotifications(postureChangeDelegate);
            }
            else
            {
                _log.Warn("UnsubscribeFromPostureChangeNotifications called but CurrentSensor was NULL!");
            }
        }

        public void ConnectPromiscuousWithOwner(string username, string password, LBSensor.ConnectResponseDelegate connectResponseDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.ConnectPromiscuousWithOwner(username, password, connectResponseDelegate);
            }
            else
            {
                _log.Warn("ConnectPromiscuousWithOwner called but CurrentSensor was NULL!");
            }
        }

        public void RequestRangeData(DateTime startTime, DateTime endTime, ILBClientDataHandler clientDataHandler)
        {
            if (_callbacksMonitor.IsTerminatedCalled) { return; }
            _callbacksMonitor.IncrementCallbackCalls();

            // Same counting as the daily requests; the start and end times are passed through
            // unchanged.
            ReleaseIfNoTicket(_sensorManager.ClientDataSource?.RequestRangeData(clientDataHandler, startTime, endTime));
        }

        public LBSensorProperties GetSensorProperties()
        {
            // Unlike the other methods, this also checks _sensorManager itself, and it returns
            // null without logging when no sensor is current.
            return _sensorManager != null && _sensorManager.CurrentSensor != null
                ? _sensorManager.CurrentSensor.SensorProperties
                : null;
        }

        public void DownloadFirmware(LBSensor.DownloadFirmwareCompletionDelegate downloadFirmwareCompletionDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                // The firmware calls report only through their delegates; nothing in this class
                // sets IsFirmwareUpdating or CanFirmwareBeUpdated.
                _sensorManager.CurrentSensor.DownloadFirmware(downloadFirmwareCompletionDelegate);
            }
            else
            {
                _log.Warn("DownloadFirmware called but CurrentSensor was NULL!");
            }
        }

        public void UpdateFirmware(LBSensor.UpdateFirmwareCompletionDelegate updateFirmwareCompletionDelegate,
            LBSensor.FirmwareUpdateProgressDelegate firmwareUpdateProgressDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.UpdateFirmware(updateFirmwareCompletionDelegate,
                    firmwareUpdateProgressDelegate);
            }
            else
            {
                _log.Warn("UpdateFirmware called but CurrentSensor was NULL!");
            }
        }

        /// <summary>
        /// Request Daily Hourly Data.
        /// </summary>
        /// <param name="lbClientDataHandler">Whenever the AVAIL is ready to send data
        /// it looks for a delegate as defined by LBClientDataHandler. This client data handler 
        /// is added here.</param>
        /// <param name="date"></param>
        public void RequestDailyHourlyData(ILBClientDataHandler lbClientDataHandler, DateTime date)
        {
            if (_callbacksMonitor.IsTerminatedCalled) { return; }
            _callbacksMonitor.IncrementCallbackCalls();

            // Only the Year, Month and Day of date are passed on; its time of day plays no part.
            ReleaseIfNoTicket(_sensorManager.ClientDataSource?.RequestDailyHourlyData(lbClientDataHandler, date.Year, date.Month, date.Day));
        }

        public void RegisterForDataRecoveryNotification()
        {
            // Cleared before registering, so a true left over from an earlier recovery is not
            // reported while this one is running.
            IsRecoveryComplete = false;
            _sensorManager.RegisterForDataRecoveryNotification(
                result =>
                {
                    _log.Debug("** Recovery Complete **");
                    // The flag takes the callback's result, so it can end up false.
                    // DataRecoveryCompleted is raised either way, with null as its event args.
                    IsRecoveryComplete = result;
                    if (DataRecoveryCompleted != null)
                    {
                        DataRecoveryCompleted(this, null);
                    }
                });
        }

        public void UnregisterFromDataRecoveryNotification()
        {
            _sensorManager.UnregisterFromDataRecoveryNotification();
        }

        public void InitDataSource(string sensorOwner, string password, string sensorId)
        {
            _sensorManager.InitDataSource(sensorOwner, password, sensorId);
            // Reopens data requests only after the manager's InitDataSource call has returned.
            _callbacksMonitor.IsTerminatedCalled = false;
        }

        /// <summary>
        /// Mirrors the last value from the monitor's AllCallbacksReturnedChanged event; both
        /// ClientDataSourceTerminate and the constructor's handler read it.
        /// </summary>
        private bool _allCallbacksReturned;
        /// <summary>
        /// Holds a terminate callback that must wait for outstanding callbacks; it is set only when
        /// termination could not run immediately.
        /// </summary>
        private Action _dataSourceTerminatedCallback;

        /// <summary>
        /// A request that got no ticket (no data source, or none initialized) never calls back, so
        /// it is taken off the monitor again.
        /// </summary>
        private void ReleaseIfNoTicket(int? ticket)
        {
            if (ticket == null || ticket == LBClientDataSource.TicketError)
            {
                _callbacksMonitor.DecrementCallbackCalls();
            }
        }

        public void ClientDataSourceTerminate(Action dataSourceTerminatedCallback)
        {
            // Set first, so any request made from now on returns early instead of adding a
            // callback the terminate would have to wait for.
            _callbacksMonitor.IsTerminatedCalled = true;
            if (_allCallbacksReturned)
            {
                // With nothing outstanding, the data source is terminated now and the callback
                // runs synchronously on this thread.
                _sensorManager.ClientDataSource.Terminate();
                if (dataSourceTerminatedCallback != null) dataSourceTerminatedCallback();
            }
            else
            {
                // Otherwise the callback waits for the constructor's handler. A second call before
                // then replaces the stored callback, so only the latest one runs.
                _dataSourceTerminatedCallback = dataSourceTerminatedCallback;
            }
        }

        public void GetDefaultPostureAndActivityThresholds(LBCloudManager.DownloadLiftThresholdsDelegate downloadLiftThresholdsDelegate)
        {
            _sensorManager.CloudMgr.GetDefaultPostureAndActivityThresholds(downloadLiftThresholdsDelegate);
        }

        /// <summary>
        /// Reads ClientDataSource directly, without the null-conditional the ticket requests use,
        /// so a data source must be present.
        /// </summary>
        public IEnumerable<LBGoal> RequestGoals()
        {
            return _sensorManager.ClientDataSource.RequestGoals();
        }

        public void SetCustomGoals(int postureGoalSeconds, int stepsGoal, Action valuesInTheCloudCallback = null)
        {
            // The wrapper gives UpdateCurrentGoals a non-null action even when the caller supplies
            // none, and calls the caller's callback only if one was given.
            _sensorManager.ClientDataSource.UpdateCurrentGoals(postureGoalSeconds, stepsGoal, () =>
            {
                if (valuesInTheCloudCallback != null)
                {
                    valuesInTheCloudCallback();
                }
            });
        }

        /// <summary>
        /// Request Get Battery State.
        /// </summary>
        /// <param name="batteryChargeDelegate">Battery Charge Callback. Battery Charge value is between 0 and 100.</param>
        public void GetBatteryState(LBSensor.BatteryChargeDelegate batteryChargeDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.GetBatteryState(batteryChargeDelegate);
            }
            else
            {
                _log.Warn("GetBatteryState called but CurrentSensor was NULL!");
            }
        }

        /// <summary>
        /// Request Auto Connect To Sensor. This is similar to ConnectPromiscuousWithOwner except that
        /// <B>ConnectPromiscuousWithOwner</B> requires <B>all three properties</B> for the sensor to 
        /// be able to connect.<P>
        /// Auto Connect on the other hand, requires only the <B>Hardware Id</B>. It will connect
        /// with full functionality if the <B>username and password are both null</B>, or 
        /// <P>
        /// If the Hardware Id does not match, we disconnect and search until found (Re-triggers connection Timer)<P>
        /// with <B>restricted functionality if the username and password.</B>
        /// </summary>
        /// <param name="hardwareId">Hardware Id of Sensor to Connect to</param>
        /// <param name="username">Username to Connect to</param>
        /// <param name="password">Password for the Username</param>
        /// <param name="autoConnectResponseDelegate">Delegate to return response.</param>
        public void AutoConnectToSensor(string hardwareId, string username, string password,
            LBSensor.AutoConnectResponseDelegate autoConnectResponseDelegate)
        {
            // Counts as starting the monitor, so a later Stop shuts the manager's listening down.
            _isMonitorStarted = true;
            _sensorManager.AutoConnectToSensor(hardwareId, username, password, autoConnectResponseDelegate);
        }

        public void GetBuzzerModeFromSensor()
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.GetBuzzerModeFromSensor();
            }
            else
            {
                _log.Warn("GetBuzzerModeFromSensor called but CurrentSensor was NULL!");
            }
        }

        public void SetBuzzerModeOnSensor(LBSensor.BuzzerMode buzzerMode)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SetBuzzerModeOnSensor(buzzerMode);
                // The mode is read back right after it is set. That read takes no delegate, so
                // this method gets no value from it.
                _sensorManager.CurrentSensor.GetBuzzerModeFromSensor();
            }
            else
            {
                _log.Warn("SetBuzzerModeOnSensor called but CurrentSensor was NULL!");
            }
        }

        public void ChangePassword(string username, string oldPassword, string newPassword, LBCloudManager.ChangePasswordDelegate changePasswordDelegate)
        {
            _sensorManager.CloudMgr.ChangePassword(username, oldPassword, newPassword, changePasswordDelegate);
        }

        public void GetPostureAlertFromSensor(LBSensor.PostureAlertIsEnabledDelegate postureAlertIsEnabledDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.GetPostureAlertFromSensor(postureAlertIsEnabledDelegate);
            }
            else
            {
                _log.Warn("GetPostureAlertFromSensor called but CurrentSensor was NULL!");
            }
        }

        public void SetPostureAlertOnSensor(bool isEnabled)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SetPostureAlertOnSensor(isEnabled);
            }
            else
            {
                _log.Warn("SetPostureAlertOnSensor called but CurrentSensor was NULL!");
            }
        }

        public void GetPostureAlertLengthFromSensor(LBSensor.PostureAlertGetLengthDelegate postureAlertGetLengthDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.GetPostureAlertLengthFromSensor(postureAlertGetLengthDelegate);
            }
            else
            {
                _log.Warn("GetPostureAlertLengthFromSensor called but CurrentSensor was NULL!");
            }
        }

        public void SetPostureAlertLengthOnSensor(int seconds)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SetPostureAlertLengthOnSensor(seconds);
            }
            else
            {
                _log.Warn("SetPostureAlertLengthOnSensor called but CurrentSensor was NULL!");
            }
        }

        public void GetPostureAlertStartTimeFromSensor(LBSensor.PostureAlertGetStartTimeDelegate postureAlertGetStartTimeDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.GetPostureAlertStartTimeFromSensor(postureAlertGetStartTimeDelegate);
            }
            else
            {
                _log.Warn("postureAlertGetStartTimeDelegate called but CurrentSensor was NULL!");
            }
        }

        public void GetPostureAlertEndTimeFromSensor(LBSensor.PostureAlertGetEndTimeDelegate postureAlertGetEndTimeDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.GetPostureAlertEndTimeFromSensor(postureAlertGetEndTimeDelegate);
            }
            else
            {
                _log.Warn("GetPostureAlertEndTimeFromSensor called but CurrentSensor was NULL!");
            }
        }

        /// <summary>
        /// Both times go to the sensor in one call; this method does not check that the start is
        /// before the end.
        /// </summary>
        public void SetPostureAlertStartAndEndTimeOnSensor(TimeSpan startTime, TimeSpan endTime)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SetPostureAlertStartAndEndTimeOnSensor(startTime, endTime);
            }
            else
            {
                _log.Warn("SetPostureAlertStartAndEndTimeOnSensor called but CurrentSensor was NULL!");
            }
        }

        public void StartListeningForAutoReconnect(string hardwareId, string username, string password, LBSensorManager.SensorBackInRangeDelegate sensorBackInRangeDelegate)
        {
            // Like AutoConnectToSensor, this marks the monitor as started so that Stop reaches the
            // manager.
            _isMonitorStarted = true;
            _sensorManager.StartListeningForAutoReconnect(hardwareId, username, password, sensorBackInRangeDelegate);
        }

        public void RegisterForRecArrivalNotification(LBSensor.RecArrivalDelegate arrivalDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.RegisterForRecArrivalNotification(arrivalDelegate);
            }
            else
            {
                _log.Warn("RegisterForRecArrivalNotification called but CurrentSensor was NULL!");
            }
        }

        public void RegisterForDeviceStateNotifications(
            LBSensorManager.DeviceStateDelegate deviceStateDelegate)
        {
            // Registers on the manager rather than on the current sensor, so no sensor needs to be
            // connected, as with the dongle and recovery registrations.
            _sensorManager.RegisterForDeviceStateNotifications(deviceStateDelegate);
        }

        public void UnregisterFromDeviceStateNotification()
        {
            _sensorManager.UnregisterFromDeviceStateNotification();
        }

        public void GetCoachVibrationsLengthFromSensor(LBSensor.CoachVibrationsGetLengthDelegate coachVibrationsGetLengthDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.GetCoachVibrationsLengthFromSensor(coachVibrationsGetLengthDelegate);
            }
            else
            {
                _log.Warn("GetCoachVbrationsLengthFromSensor called but CurrentSensor was NULL!");
            }
        }

        public void SetCoachVibrationsLengthOnSensor(int seconds)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.SetCoachVibrationsLengthOnSensor(seconds);
            }
            else
            {
                _log.Warn("SetCoachVibrationsLengthOnSensor called but CurrentSensor was NULL!");
            }
        }

        public void SetCoachVibrations(bool enable, LBSensor.SessionStartDelegate sessionStartDelegate)
        {
            if (_sensorManager.CurrentSensor != null)
            {
                if (enable)
                {
                    // Enabling starts a buzzer session that lasts
                    // CoreConstants.CoachingVibrationTValue. Disabling calls the same
                    // EndBuzzerSession that StopCoachingSession uses, but leaves the posture
                    // listeners attached.
                    _sensorManager.CurrentSensor.StartBuzzerSession(CoreConstants.CoachingVibrationTValue, sessionStartDelegate);
                }
                else
                {
                    _sensorManager.CurrentSensor.EndBuzzerSession();
                }
            }
            else
            {
                _log.Warn("SetCoachVibrations called but CurrentSensor was NULL!");
            }
        }

        public void KillBuzzerSession()
        {
            if (_sensorManager.CurrentSensor != null)
            {
                // A separate sensor call from EndBuzzerSession; unlike StopCoachingSession, it
                // detaches no listeners.
                _sensorManager.CurrentSensor.KillBuzzerSession();
            }
            else
            {
                _log.Warn("KillBuzzerSession called but CurrentSensor was NULL!");
            }
        }

        #endregion

        #region BuzzSensor

        public void BuzzSensor()
        {
            if (_sensorManager.CurrentSensor != null)
            {
                _sensorManager.CurrentSensor.BuzzSensor();
            }
            else
            {
                _log.Warn("BuzzSensor called but CurrentSensor was NULL!");
            }
        }
        #endregion

        #region Dispose

        private static Action _disposeAction;

        /// <summary>
        /// Static, so it can run without an instance; it disposes the single manager that every
        /// instance shares through _sensorManager.
        /// </summary>
        public static void DisposeInstance()
        {
            if (_sensorManager != null)
            {
                _sensorManager.Dispose();
            }
        }

        #endregion
    }
}
