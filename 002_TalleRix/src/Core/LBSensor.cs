using System;

using Peldera.Session;
using TalleRix.Globals;
using TalleRix.DataModel.DataSource;

namespace TalleRix.Core
{
    /// <summary>
    /// One discovered sensor, wrapping its Peldera device. The manager creates it on discovery and
    /// the application reaches the current one through LBSensorManager.CurrentSensor.
    /// Its types and members are those its callers use; the work over the device is still to be
    /// written, so the device requests below send nothing yet.
    /// </summary>
    public class LBSensor
    {
        public enum LBConnectionResult {
            Searching,
            Discovered,
            Found = Discovered,
            ConnectSuccess,
            Success = ConnectSuccess,
            OkConnected = ConnectSuccess,
            ConnectSuccessOwnedByOther,
            ErrorOwnerExclusivity = ConnectSuccessOwnedByOther,
            ConnectBusy,
            ConnectionBusy = ConnectBusy,
            ConnectSelective,
            ConnectionFailed,
            Timeout,
            Error,
            IncorrectSpeck,
            ErrorNoSessionManger,
            ErrorNoMatchingSensor,
            OslInitFailed,
            FailedToGetCurrentUser,
            DeviceOffChargeMinLevel
        }

        public enum DataSyncProgress {
            DataSyncProgressInProgress,
            AcquiringData = DataSyncProgressInProgress,
            DataSyncProgressComplete,
            DataSyncCompleted = DataSyncProgressComplete
        }

        public enum BuzzerMode {
            BuzzerModeMoveToGood,
            BuzzerModeCoach,
            COACHING = BuzzerModeCoach
        }

        public enum BuzzerState {
        }

        public enum CalibrationStatus {
            Good,
            Calibrated = Good,
            Failed
        }

        public enum PostureState {
            Unknown,
            Good,
            GoodPosture = Good,
            Fine = Good,
            Bad,
            Slouch = Bad,
            Hunched = Bad
        }

        public delegate void AutoConnectResponseDelegate(LBConnectionResult result);
        public delegate void ConnectResponseDelegate(LBConnectionResult result);
        public delegate void CalibrationResponseDelegate(CalibrationStatus status);
        public delegate void PostureChangeDelegate(PostureState state);
        public delegate void SessionStartDelegate(int sessionDurationSec);
        public delegate void SessionEndDelegate(int sessionDurationSec, int tgood);
        public delegate void SessionResponseDelegate(bool active, int durationSec, int remainingSec, int tgood);
        public delegate void DataSyncProgressDelegate(DataSyncProgress progress, int pagesLeft);
        public delegate void PropertyUpdateDelegate(object propertyName, object propertyValue);
        public delegate void RecArrivalDelegate();
        public delegate void BatteryChargeDelegate(double charge, double temperature, bool charging);
        public delegate void DownloadFirmwareCompletionDelegate(LBConstants.StatusCodes statusCode);
        public delegate void UpdateFirmwareCompletionDelegate(LBConstants.StatusCodes statusCode);
        public delegate void FirmwareUpdateProgressDelegate(double percent);
        public delegate void PostureAlertIsEnabledDelegate(bool isEnabled);
        public delegate void PostureAlertGetLengthDelegate(int seconds);
        public delegate void PostureAlertGetStartTimeDelegate(TimeSpan timeOfDay);
        public delegate void PostureAlertGetEndTimeDelegate(TimeSpan timeOfDay);
        public delegate void CoachVibrationsGetLengthDelegate(int seconds);

        private LBSensorManager sensorMgr;
        private LBDataSource dataSource;

        private PropertyUpdateDelegate propertyUpdateHandler;
        private PostureChangeDelegate postureChangeHandler;
        private CalibrationResponseDelegate calibrationHandler;
        private SessionStartDelegate sessionStartHandler;
        private SessionEndDelegate sessionEndHandler;
        private DataSyncProgressDelegate dataSyncProgressHandler;
        private RecArrivalDelegate recArrivalHandler;

        public LBSensor(LBSensorManager manager)
        {
            this.sensorMgr = manager;
            this.SensorProperties = new LBSensorProperties();
        }

        public IDevice BluetoothDevice { get; set; }

        public LBSensorProperties SensorProperties { get; private set; }

        public AutoConnectResponseDelegate AutoConnectDelegate { get; set; }

        public void attachDataSource(LBDataSource ds)
        {
            this.dataSource = ds;
        }

        public void OnDataRecoveryComplete()
        {
        }

        public void ConnectPromiscuousWithOwner(string owner, string password, ConnectResponseDelegate callback)
        {
        }

        public void Disconnect()
        {
        }

        public void SendCommandToSensor(string command, object args)
        {
        }

        public void EraseDataFromSensor()
        {
        }

        public void SubscribeForSensorPropertyUpdateNotifications(PropertyUpdateDelegate handler)
        {
            this.propertyUpdateHandler += handler;
        }

        public void UnsubscribeFromSensorPropertyNotifications(PropertyUpdateDelegate handler)
        {
            this.propertyUpdateHandler -= handler;
        }

        public void RegisterForCalibrationStatusUpdate(CalibrationResponseDelegate handler)
        {
            this.calibrationHandler = handler;
        }

        public void UnregisterCalibrationStatusUpdate()
        {
            this.calibrationHandler = null;
        }

        public void SubscribeForPostureChangeNotifications(PostureChangeDelegate handler)
        {
            this.postureChangeHandler += handler;
        }

        public void UnsubscribeFromPostureChangeNotifications(PostureChangeDelegate handler)
        {
            this.postureChangeHandler -= handler;
        }

        public void RegisterForBuzzerSessionUpdate(SessionEndDelegate handler)
        {
            this.sessionEndHandler = handler;
        }

        public void RegisterForBuzzerSessionStartUpdate(SessionStartDelegate handler)
        {
            this.sessionStartHandler += handler;
        }

        public void UnregisterFromBuzzerSessionStartUpdate(SessionStartDelegate handler)
        {
            this.sessionStartHandler -= handler;
        }

        public void RegisterForDataSyncProgressUpdate(DataSyncProgressDelegate handler)
        {
            this.dataSyncProgressHandler = handler;
        }

        public void RegisterForRecArrivalNotification(RecArrivalDelegate handler)
        {
            this.recArrivalHandler = handler;
        }

        public void StartBuzzerSession(int seconds, SessionStartDelegate callback)
        {
        }

        public void EndBuzzerSession()
        {
        }

        public void KillBuzzerSession()
        {
        }

        public void GetCurrentBuzzerSession(SessionResponseDelegate callback)
        {
        }

        public void SetBuzzerSessionLengthOnSensor(int seconds)
        {
        }

        public void SendOwnerMetadataToSensor(LBOwnerMetadata metadata)
        {
        }

        public void DownloadFirmware(DownloadFirmwareCompletionDelegate callback)
        {
        }

        public void UpdateFirmware(UpdateFirmwareCompletionDelegate callback, FirmwareUpdateProgressDelegate progress)
        {
        }

        public void GetBatteryState(BatteryChargeDelegate callback)
        {
        }

        public void GetBuzzerModeFromSensor()
        {
        }

        public void SetBuzzerModeOnSensor(BuzzerMode mode)
        {
        }

        public void BuzzSensor()
        {
        }

        public void GetPostureAlertFromSensor(PostureAlertIsEnabledDelegate callback)
        {
        }

        public void SetPostureAlertOnSensor(bool isEnabled)
        {
        }

        public void GetPostureAlertLengthFromSensor(PostureAlertGetLengthDelegate callback)
        {
        }

        public void SetPostureAlertLengthOnSensor(int seconds)
        {
        }

        public void GetPostureAlertStartTimeFromSensor(PostureAlertGetStartTimeDelegate callback)
        {
        }

        public void GetPostureAlertEndTimeFromSensor(PostureAlertGetEndTimeDelegate callback)
        {
        }

        public void SetPostureAlertStartAndEndTimeOnSensor(TimeSpan startTime, TimeSpan endTime)
        {
        }

        public void GetCoachVibrationsLengthFromSensor(CoachVibrationsGetLengthDelegate callback)
        {
        }

        public void SetCoachVibrationsLengthOnSensor(int seconds)
        {
        }
    }
}
