using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;

using log4net;
using Newtonsoft.Json.Linq;

using Peldera.Session;
using TalleRix.Globals;
using TalleRix.DataModel.DataSource;

namespace TalleRix.Core
{
    /// <summary>
    /// One discovered sensor, wrapping its Peldera device. The manager creates it on discovery and
    /// the application reaches the current one through LBSensorManager.CurrentSensor.
    /// It observes the device, opens and closes it, reads its properties and battery, and drives
    /// the firmware update. Everything else is a JSON command sent with TxJson: the command name,
    /// then its arguments separated by spaces (e.g. "SET_BUZZER_MODE 1"). The sensor answers with
    /// a JSON object whose "CMD" names the command; single values come under "value". It reports
    /// on its own in the same form: POSTURE (posture change), START_SESSION and END_SESSION
    /// (buzzer session), CALIBRATE (calibration status) and REC (new activity records).
    /// </summary>
    public class LBSensor : DeviceClientObservable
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
        private readonly ILog KitLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The monitor reports discoveries on the dispatcher its device runs on, so the sensor is
        /// built there; calls from other threads are handed to it.
        /// </summary>
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        private PropertyUpdateDelegate propertyUpdateHandler;
        private PostureChangeDelegate postureChangeHandler;
        private CalibrationResponseDelegate calibrationHandler;
        private SessionStartDelegate sessionStartHandler;
        private SessionEndDelegate sessionEndHandler;
        private DataSyncProgressDelegate dataSyncProgressHandler;
        private RecArrivalDelegate recArrivalHandler;

        /// <summary>
        /// Set while a connect waits for the device to open and the owner to be accepted; the
        /// last one is kept to connect again after a firmware update restarts the sensor.
        /// </summary>
        private ConnectResponseDelegate connectHandler;
        private ConnectResponseDelegate lastConnectHandler;
        /// <summary>Set when the sensor answered that another owner holds it; an erase frees it.</summary>
        private ConnectResponseDelegate ownedByOtherHandler;

        /// <summary>One queue of reply callbacks per command, answered in the order sent.</summary>
        private readonly Dictionary<string, Queue<Action<Dictionary<string, object>>>> replyHandlers =
            new Dictionary<string, Queue<Action<Dictionary<string, object>>>>();
        private readonly Queue<BatteryChargeDelegate> batteryHandlers = new Queue<BatteryChargeDelegate>();

        private bool observing;
        private bool syncing;
        private int syncedRecords;
        private LinkedList<JObject> syncRecords = new LinkedList<JObject>();

        private FirmwareUpdate firmwareUpdate;

        public LBSensor(LBSensorManager manager)
        {
            this.sensorMgr = manager;
            this.SensorProperties = new LBSensorProperties();
        }

        public IDevice BluetoothDevice { get; set; }

        public LBSensorProperties SensorProperties { get; private set; }

        public AutoConnectResponseDelegate AutoConnectDelegate { get; set; }

        /// <summary>
        /// Records are pulled once a data source is attached to a connected sensor. The replies
        /// come on the device's dispatcher, so they follow the connect callbacks that attach it.
        /// </summary>
        public void attachDataSource(LBDataSource ds)
        {
            this.dataSource = ds;
            if (SensorProperties.IsConnected) {
                PullRecords();
            }
        }

        /// <summary>
        /// The totals shown are read again once the cloud history is in.
        /// </summary>
        public void OnDataRecoveryComplete()
        {
            if (SensorProperties.IsConnected) {
                SendCommandToSensor("GET_LIVE", null);
            }
        }

        /// <summary>
        /// Stores the owner and password, opens the device and, once it is open, asks the sensor
        /// to take this owner. The result reaches the callback: ConnectSuccess, the sensor owned by
        /// another, or ConnectionFailed when the device closes first.
        /// </summary>
        public void ConnectPromiscuousWithOwner(string owner, string password, ConnectResponseDelegate callback)
        {
            SensorProperties.SensorOwner = owner;
            SensorProperties.SensorPassword = password;
            this.connectHandler = callback;
            this.lastConnectHandler = callback;

            OnDevice(device => {
                if (!this.observing) {
                    this.observing = true;
                    device.observable.AddObserver(this);
                }

                if (device.state == DeviceState.Open) {
                    ClaimSensor();
                } else {
                    device.Open();
                }
            });
        }

        public void Disconnect()
        {
            OnDevice(device => device.Close());
        }

        /// <summary>
        /// Sends "command args" as the JSON command; null args send the command alone.
        /// </summary>
        public void SendCommandToSensor(string command, object args)
        {
            string json = args == null ? command : command + " " + args;
            OnDevice(device => device.TxJson(json));
        }

        public void EraseDataFromSensor()
        {
            Request("ERASE", null, reply => {
                // A sensor held by another owner is free after the erase, so the pending connect
                // goes on to claim it.
                if (this.ownedByOtherHandler != null) {
                    this.connectHandler = this.ownedByOtherHandler;
                    this.ownedByOtherHandler = null;
                    ClaimSensor();
                }
            });
        }

        public void SubscribeForSensorPropertyUpdateNotifications(PropertyUpdateDelegate handler)
        {
            this.propertyUpdateHandler += handler;
        }

        public void UnsubscribeFromSensorPropertyNotifications(PropertyUpdateDelegate handler)
        {
            this.propertyUpdateHandler -= handler;
        }

        /// <summary>
        /// Starts a calibration; the sensor reports its status with CALIBRATE.
        /// </summary>
        public void RegisterForCalibrationStatusUpdate(CalibrationResponseDelegate handler)
        {
            this.calibrationHandler = handler;
            SendCommandToSensor("CALIBRATE", null);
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

        /// <summary>
        /// Every handler registered hears each session end, once however often it registered.
        /// </summary>
        public void RegisterForBuzzerSessionUpdate(SessionEndDelegate handler)
        {
            this.sessionEndHandler -= handler;
            this.sessionEndHandler += handler;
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
            Request("START_SESSION", seconds, reply => {
                if (callback != null) {
                    callback(Int(reply, "duration"));
                }
            });
        }

        public void EndBuzzerSession()
        {
            SendCommandToSensor("END_SESSION", null);
        }

        /// <summary>
        /// Drops the session at once; unlike EndBuzzerSession no session end is reported.
        /// </summary>
        public void KillBuzzerSession()
        {
            SendCommandToSensor("KILL_SESSION", null);
        }

        public void GetCurrentBuzzerSession(SessionResponseDelegate callback)
        {
            Request("GET_SESSION", null, reply => callback(Convert.ToBoolean(reply["active"]), Int(reply, "duration"), Int(reply, "remaining"), Int(reply, "tgood")));
        }

        public void SetBuzzerSessionLengthOnSensor(int seconds)
        {
            SendCommandToSensor("SET_SESSION_LENGTH", seconds);
        }

        /// <summary>
        /// Age, gender, height, weight and standing desk, in that order; a gender with spaces is
        /// sent without them.
        /// </summary>
        public void SendOwnerMetadataToSensor(LBOwnerMetadata metadata)
        {
            string gender = (metadata.GetGender() ?? "").Replace(" ", "");
            SendCommandToSensor("SET_META", String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}",
                metadata.GetAge(), gender.Length > 0 ? gender : "-", metadata.GetHeight(), metadata.GetWeight(), metadata.GetStandingDesk()));
        }

        /// <summary>
        /// The device compares its firmware with the images bundled with Peldera when it opens and
        /// transfers newer ones on its own; a newer image is reported as LBNewAppAvailable.
        /// </summary>
        public void DownloadFirmware(DownloadFirmwareCompletionDelegate callback)
        {
            bool outOfDate = BluetoothDevice.baseOutOfDate || BluetoothDevice.pluginOutOfDate;
            callback(outOfDate ? LBConstants.StatusCodes.LBNewAppAvailable : LBConstants.StatusCodes.kLBStatusSuccess);
        }

        /// <summary>
        /// Reports the transfer's progress page by page and commits it once the device has it all.
        /// A base image makes the sensor restart; it is then connected again.
        /// </summary>
        public void UpdateFirmware(UpdateFirmwareCompletionDelegate callback, FirmwareUpdateProgressDelegate progress)
        {
            if (!(BluetoothDevice.baseOutOfDate || BluetoothDevice.pluginOutOfDate)) {
                callback(LBConstants.StatusCodes.LBFirmwareUpdateFailure);
                return;
            }
            OnDevice(device => {
                this.firmwareUpdate = new FirmwareUpdate(this, callback, progress);
                device.executor.observable.AddObserver(this.firmwareUpdate);
                if (device.isUpdateReady) {
                    this.firmwareUpdate.Commit();
                }
            });
        }

        public void GetBatteryState(BatteryChargeDelegate callback)
        {
            lock (this.batteryHandlers) {
                this.batteryHandlers.Enqueue(callback);
            }
            // Capability bit 2 of the version selects the V2 battery property, as in the hello.
            OnDevice(device => {
                Peldera.Session.Version version = device.version;
                device.TxGetProperty(new byte[] { (byte)(version != null && (version.capabilities & 4) != 0 ? Constants.PROPERTY_BATTERY_STATE_V2 : Constants.PROPERTY_BATTERY_STATE) });
            });
        }

        /// <summary>
        /// The mode comes back as the BuzzerMode property update, reported even when unchanged.
        /// </summary>
        public void GetBuzzerModeFromSensor()
        {
            Request("GET_BUZZER_MODE", null, reply => {
                BuzzerMode mode = (BuzzerMode)Int(reply, "value");
                SensorProperties.BuzzerMode = mode;
                NotifyProperty(LBSensorProperties.PropertyName.BuzzerMode, mode);
            });
        }

        public void SetBuzzerModeOnSensor(BuzzerMode mode)
        {
            SendCommandToSensor("SET_BUZZER_MODE", (int)mode);
        }

        public void BuzzSensor()
        {
            OnDevice(device => device.TxMotorOn(0.5, 255, false));
        }

        public void GetPostureAlertFromSensor(PostureAlertIsEnabledDelegate callback)
        {
            Request("GET_ALERT", null, reply => callback(Convert.ToBoolean(reply["value"])));
        }

        public void SetPostureAlertOnSensor(bool isEnabled)
        {
            SendCommandToSensor("SET_ALERT", isEnabled ? 1 : 0);
        }

        public void GetPostureAlertLengthFromSensor(PostureAlertGetLengthDelegate callback)
        {
            Request("GET_ALERT_LENGTH", null, reply => callback(Int(reply, "value")));
        }

        public void SetPostureAlertLengthOnSensor(int seconds)
        {
            SendCommandToSensor("SET_ALERT_LENGTH", seconds);
        }

        public void GetPostureAlertStartTimeFromSensor(PostureAlertGetStartTimeDelegate callback)
        {
            Request("GET_ALERT_START", null, reply => callback(TimeSpan.FromSeconds(Int(reply, "value"))));
        }

        public void GetPostureAlertEndTimeFromSensor(PostureAlertGetEndTimeDelegate callback)
        {
            Request("GET_ALERT_END", null, reply => callback(TimeSpan.FromSeconds(Int(reply, "value"))));
        }

        /// <summary>
        /// Both times go as seconds since midnight.
        /// </summary>
        public void SetPostureAlertStartAndEndTimeOnSensor(TimeSpan startTime, TimeSpan endTime)
        {
            SendCommandToSensor("SET_ALERT_TIME", (int)startTime.TotalSeconds + " " + (int)endTime.TotalSeconds);
        }

        public void GetCoachVibrationsLengthFromSensor(CoachVibrationsGetLengthDelegate callback)
        {
            Request("GET_COACH_LENGTH", null, reply => callback(Int(reply, "value")));
        }

        public void SetCoachVibrationsLengthOnSensor(int seconds)
        {
            SendCommandToSensor("SET_COACH_LENGTH", seconds);
        }

        #region Sensor protocol
        private void OnDevice(Action<IDevice> action)
        {
            if (this.dispatcher.CheckAccess()) {
                action(BluetoothDevice);
            } else {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => action(BluetoothDevice)));
            }
        }

        private void Request(string command, object args, Action<Dictionary<string, object>> onReply)
        {
            lock (this.replyHandlers) {
                Queue<Action<Dictionary<string, object>>> queue;
                if (!this.replyHandlers.TryGetValue(command, out queue)) {
                    queue = new Queue<Action<Dictionary<string, object>>>();
                    this.replyHandlers[command] = queue;
                }
                queue.Enqueue(onReply);
            }
            SendCommandToSensor(command, args);
        }

        private static int Int(Dictionary<string, object> message, string key)
        {
            return Convert.ToInt32(message[key]);
        }

        /// <summary>
        /// Identity from the device's hello, then the owner claim: SET_OWNER answers "ok" or
        /// "owned_by_other".
        /// </summary>
        private void ClaimSensor()
        {
            UpdateIdentity();
            Request("SET_OWNER", SensorProperties.SensorOwner, reply => {
                ConnectResponseDelegate handler = this.connectHandler;
                this.connectHandler = null;
                if (handler == null) {
                    return;
                }
                this.sensorMgr.CurrentSensor = this;
                if ((string)reply["value"] != "ok") {
                    this.ownedByOtherHandler = handler;
                    handler(LBConnectionResult.ConnectSuccessOwnedByOther);
                    return;
                }
                SensorProperties.IsConnected = true;
                handler(LBConnectionResult.ConnectSuccess);
                ReportState(LBSensorProperties.State.Open);
                SendCommandToSensor("GET_LIVE", null);
                PullRecords();
            });
        }

        private void UpdateIdentity()
        {
            IDevice device = BluetoothDevice;
            SensorProperties.SensorId = device.hardwareId;
            if (device.version != null) {
                UpdateProperty(LBSensorProperties.PropertyName.SensorPlatform, device.version.major + "." + device.version.minor);
                SensorProperties.BaseFirmwareCapabilities = device.version.capabilities.ToString();
            }
            if (device.baseMetadata != null) {
                UpdateProperty(LBSensorProperties.PropertyName.BaseFirmwareVersion, device.baseMetadata.revision.ToString());
            }
            if (device.pluginMetadata != null) {
                UpdateProperty(LBSensorProperties.PropertyName.PrmFirmwareVersion, device.pluginMetadata.revision.ToString());
            }
        }

        /// <summary>
        /// GET_RECS answers one page: "recs" (t, delta, act, pct) and "pages", the pages still
        /// left on the sensor, which drop what they sent.
        /// </summary>
        private void PullRecords()
        {
            if (this.dataSource != null && !this.syncing) {
                this.syncing = true;
                this.syncedRecords = 0;
                SendCommandToSensor("GET_RECS", null);
            }
        }

        /// <summary>
        /// The aggregate keeps the first write of a slot, whose records may fall on two pages, so a
        /// sync's pages are stored together once its last page is in.
        /// </summary>
        private void RecordsReceived(Dictionary<string, object> message)
        {
            LinkedList<JObject> acts = this.syncRecords;
            foreach (object rec in (object[])message["recs"]) {
                acts.AddLast(JObject.FromObject(rec));
            }
            int pages = Int(message, "pages");
            this.syncedRecords = acts.Count;
            if (pages > 0) {
                SendCommandToSensor("GET_RECS", null);
            } else {
                this.syncing = false;
            }

            if (pages == 0 && acts.Count > 0 && this.dataSource != null) {
                this.syncRecords = new LinkedList<JObject>();
                this.dataSource.InsertRawActs(acts, stored => RecordsStored(pages));
            } else {
                RecordsStored(pages);
            }
        }

        private void RecordsStored(int pages)
        {
            if (this.dataSyncProgressHandler != null) {
                this.dataSyncProgressHandler(pages > 0 ? DataSyncProgress.DataSyncProgressInProgress : DataSyncProgress.DataSyncProgressComplete, pages);
            }
            if (pages > 0) {
                return;
            }
            UpdateProperty(LBSensorProperties.PropertyName.FlashEmpty, true);
            UpdateProperty(LBSensorProperties.PropertyName.LastSynced, DateTime.Now);
            if (this.syncedRecords > 0 && this.recArrivalHandler != null) {
                this.recArrivalHandler();
            }
        }

        /// <summary>
        /// GET_LIVE: today's totals, the steps up to the last full hour, this hour's good posture
        /// and elapsed seconds, and the current activity and angle.
        /// </summary>
        private void LiveValuesReceived(Dictionary<string, object> message)
        {
            UpdateProperty(LBSensorProperties.PropertyName.TotalSteps, Int(message, "steps"));
            UpdateProperty(LBSensorProperties.PropertyName.TotalDistance, Int(message, "distance"));
            UpdateProperty(LBSensorProperties.PropertyName.TotalCalories, Int(message, "calories"));
            UpdateProperty(LBSensorProperties.PropertyName.TotalGoodPostureHours, Int(message, "good_hours"));
            UpdateProperty(LBSensorProperties.PropertyName.GoodPostureSecsInCurrHour, Int(message, "good_sec_hour"));
            UpdateProperty(LBSensorProperties.PropertyName.SecondsInCurrentHour, Int(message, "sec_hour"));
            SensorProperties.HasStepsUntilLastFullHour = true;
            SensorProperties.NewestStepsTLocal = LBKitUtil.GetNowInSeconds();
            UpdateProperty(LBSensorProperties.PropertyName.StepsUntilLastFullHour, Int(message, "steps_hour"));
            PostureReceived(message);
        }

        private void PostureReceived(Dictionary<string, object> message)
        {
            string activity = (string)message["act"];
            UpdateProperty(LBSensorProperties.PropertyName.CurrentSensorActivity, activity);
            LBHourlyJudgements judgements = this.sensorMgr.DataJudgementMgr;
            if (judgements != null) {
                judgements.UpdatePostureForSensor(activity, Int(message, "angle"));
            }
        }

        private void UpdateProperty(string name, object value)
        {
            PropertyInfo property = typeof(LBSensorProperties).GetProperty(name);
            if (Object.Equals(property.GetValue(SensorProperties), value)) {
                return;
            }
            property.SetValue(SensorProperties, value);
            NotifyProperty(name, value);
        }

        private void NotifyProperty(string name, object value)
        {
            PropertyUpdateDelegate handler = this.propertyUpdateHandler;
            if (handler != null) {
                handler(name, value);
            }
        }

        private void ReportState(LBSensorProperties.State state)
        {
            UpdateProperty(LBSensorProperties.PropertyName.SensorState, state);
            LBSensorManager.DeviceStateDelegate handler = this.sensorMgr.appCallbackForDeviceStateNotification;
            if (handler != null) {
                handler(state);
            }
        }
        #endregion

        #region IDeviceClient
        /// <summary>
        /// The sensor counts as Open once its owner is accepted; until then an open device is
        /// still Opening.
        /// </summary>
        public override void DeviceStateChanged(IDevice device, DeviceState state)
        {
            switch (state) {
            case DeviceState.Opening:
                ReportState(LBSensorProperties.State.Opening);
                break;
            case DeviceState.Open:
                if (this.connectHandler != null) {
                    ClaimSensor();
                }
                break;
            case DeviceState.Closing:
                ReportState(LBSensorProperties.State.Closing);
                break;
            case DeviceState.Closed:
                SensorProperties.IsConnected = false;
                lock (this.replyHandlers) {
                    this.replyHandlers.Clear();
                }
                this.syncing = false;
                ConnectResponseDelegate handler = this.connectHandler;
                this.connectHandler = null;
                FirmwareUpdate update = this.firmwareUpdate;
                ReportState(update != null && update.Committed ? LBSensorProperties.State.ClosedOnFirmwareUpdate : LBSensorProperties.State.Closed);
                if (handler != null) {
                    handler(LBConnectionResult.ConnectionFailed);
                }
                if (update != null) {
                    update.DeviceClosed();
                }
                break;
            }
        }

        public override void DeviceBatteryState(IDevice device, BatteryState batteryState)
        {
            BatteryReceived(batteryState);
        }

        public override void DeviceBatteryStateV2(IDevice device, BatteryState batteryState)
        {
            BatteryReceived(batteryState);
        }

        private void BatteryReceived(BatteryState batteryState)
        {
            UpdateProperty(LBSensorProperties.PropertyName.BatteryCharge, batteryState.batteryCharge);
            UpdateProperty(LBSensorProperties.PropertyName.IsBatteryCharging, batteryState.isCharging);
            UpdateProperty(LBSensorProperties.PropertyName.BatteryTemperature, batteryState.temperature);
            List<BatteryChargeDelegate> handlers;
            lock (this.batteryHandlers) {
                handlers = this.batteryHandlers.ToList();
                this.batteryHandlers.Clear();
            }
            foreach (BatteryChargeDelegate handler in handlers) {
                handler(batteryState.batteryCharge, batteryState.temperature, batteryState.isCharging);
            }
        }

        public override void DeviceUpdateTransfer(IDevice device)
        {
            if (this.firmwareUpdate != null) {
                this.firmwareUpdate.PageSent();
            }
        }

        public override void DeviceUpdateReady(IDevice device)
        {
            if (this.firmwareUpdate != null) {
                this.firmwareUpdate.Commit();
            }
        }

        public override void DeviceJsonMessage(IDevice device, JsonMessage jsonMessage)
        {
            Dictionary<string, object> message = jsonMessage.message;
            if (message == null || !message.ContainsKey("CMD")) {
                KitLogger.WarnFormat("Unexpected message from sensor: {0}", jsonMessage.jsonString);
                return;
            }
            string command = (string)message["CMD"];

            Action<Dictionary<string, object>> reply = null;
            lock (this.replyHandlers) {
                Queue<Action<Dictionary<string, object>>> queue;
                if (this.replyHandlers.TryGetValue(command, out queue) && queue.Count > 0) {
                    reply = queue.Dequeue();
                }
            }
            if (reply != null) {
                reply(message);
            }

            switch (command) {
            case "GET_LIVE":
                LiveValuesReceived(message);
                break;
            case "GET_RECS":
                RecordsReceived(message);
                break;
            case "REC":
                UpdateProperty(LBSensorProperties.PropertyName.FlashEmpty, false);
                PullRecords();
                break;
            case "POSTURE":
                PostureReceived(message);
                if (this.postureChangeHandler != null) {
                    string posture = (string)message["value"];
                    this.postureChangeHandler(posture == "good" ? PostureState.Good : posture == "bad" ? PostureState.Bad : PostureState.Unknown);
                }
                break;
            case "START_SESSION":
                if (this.sessionStartHandler != null) {
                    this.sessionStartHandler(Int(message, "duration"));
                }
                break;
            case "END_SESSION":
                if (this.sessionEndHandler != null) {
                    this.sessionEndHandler(Int(message, "duration"), Int(message, "tgood"));
                }
                break;
            case "CALIBRATE":
                if (this.calibrationHandler != null) {
                    this.calibrationHandler((string)message["value"] == "good" ? CalibrationStatus.Good : CalibrationStatus.Failed);
                }
                break;
            }
        }
        #endregion

        /// <summary>
        /// Follows one firmware update: progress from the pages the device takes, the commit once
        /// the transfer is ready, and the result when the commit task ends (or, for a base image,
        /// when the sensor restarts).
        /// </summary>
        private class FirmwareUpdate : Executor.ClientObservable
        {
            private readonly LBSensor sensor;
            private readonly UpdateFirmwareCompletionDelegate completion;
            private readonly FirmwareUpdateProgressDelegate progress;
            private readonly double pages;
            private int pagesSent;

            public bool Committed { get; private set; }

            public FirmwareUpdate(LBSensor sensor, UpdateFirmwareCompletionDelegate completion, FirmwareUpdateProgressDelegate progress)
            {
                this.sensor = sensor;
                this.completion = completion;
                this.progress = progress;
                IDevice device = sensor.BluetoothDevice;
                this.pages = (device.baseOutOfDate ? Pages(device.baseFirmware) : 0) + (device.pluginOutOfDate ? Pages(device.pluginFirmware) : 0);
            }

            private static int Pages(Firmware firmware)
            {
                return (int)((firmware.data.Length + firmware.eepromPageSize - 1) / firmware.eepromPageSize);
            }

            public void PageSent()
            {
                this.pagesSent++;
                if (this.progress != null) {
                    this.progress(Math.Min(100.0, 100.0 * this.pagesSent / this.pages));
                }
            }

            public void Commit()
            {
                if (this.progress != null) {
                    this.progress(100.0);
                }
                this.Committed = true;
                this.sensor.BluetoothDevice.SubmitUpdateCommit();
            }

            public override void ExecutorCompleted(Executor executor, Executor.ITask task)
            {
                UpdateTransferTask transfer = task as UpdateTransferTask;
                UpdateCommitTask commit = task as UpdateCommitTask;
                if ((transfer != null && !transfer.Result) || (commit != null && !commit.Result)) {
                    Finish(LBConstants.StatusCodes.LBFirmwareUpdateFailure);
                } else if (commit != null && !this.sensor.BluetoothDevice.baseOutOfDate) {
                    Finish(LBConstants.StatusCodes.kLBStatusSuccess);
                }
            }

            /// <summary>
            /// A committed base image restarts the sensor, which is then connected again.
            /// </summary>
            public void DeviceClosed()
            {
                if (this.Committed) {
                    Finish(LBConstants.StatusCodes.kLBStatusSuccess);
                    if (this.sensor.lastConnectHandler != null) {
                        this.sensor.ConnectPromiscuousWithOwner(this.sensor.SensorProperties.SensorOwner, this.sensor.SensorProperties.SensorPassword, this.sensor.lastConnectHandler);
                    }
                } else {
                    Finish(LBConstants.StatusCodes.LBFirmwareUpdateFailure);
                }
            }

            private void Finish(LBConstants.StatusCodes code)
            {
                if (this.sensor.firmwareUpdate != this) {
                    return;
                }
                this.sensor.firmwareUpdate = null;
                this.sensor.BluetoothDevice.executor.observable.RemoveObserver(this);
                this.completion(code);
            }
        }
    }
}
