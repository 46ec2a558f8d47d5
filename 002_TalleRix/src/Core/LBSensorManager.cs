/*
 * Manages a Bluetooth sensor session through one shared instance: it watches for the dongle, runs
 * a device monitor that reports sensors, keeps them in a list sorted by signal strength, and
 * connects to a chosen sensor with stored owner credentials. Init can check the application id
 * with the cloud and loads threshold defaults; StartListening or StartListeningForAutoReconnect
 * then resets per-session state and starts a fresh monitor whose callbacks drive discovery and
 * connection. Connection attempts run from timers or a background thread and end in
 * ConnectPromiscuousResponseHandler, which on success sets up the data sources and starts the
 * cloud recovery, upload, sync and goal-merge work. Integer flags holding 0 or 1 gate one-shot
 * steps within a session, and FlushOldState clears them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Text;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using log4net;

using Peldera;
using Peldera.Session;
using Peldera.Bluetooth;
using TalleRix.Globals;
using TalleRix.DataModel.DataSource;
using TalleRix.DataModel.ClientData;

namespace TalleRix.Core
{
	/// <summary>
	/// Used as a single instance from GetInstance; it acts as client of the device monitor, raises
	/// PropertyChanged for view binding, and releases the monitor and dongle listener on Dispose.
	/// </summary>
	public class LBSensorManager : IMonitorClient , System.ComponentModel.INotifyPropertyChanged, System.IDisposable {
		public enum DongleConnectionState {
			Unknown,
			Unusable,
			Resetting,
			Unsupported,
			Unauthorized,
			PoweredOff,
			PoweredOn,
			/// <summary>
			/// These four alias names take the numeric value of the member they are set to, so
			/// DongleConnectionStateSuccess and PoweredOn compare equal, as do the other three
			/// pairs.
			/// </summary>
			DongleConnectionStateSuccess = PoweredOn,
			DongleIsNotConnected = PoweredOff,
			DongleNotSupported = Unsupported,
			BadDongleConnectionState = Unusable,
			DongleNeedsFirmwareUpdate,
			ErrorIncorrectKeySet,
			ErrorKeyNotSet,
			ErrorIncorrectFirmware,
			ErrorUnknownDongleType
		}
		
		/// <summary>
		/// Holds the instance that GetInstance creates on its first call and returns on every later
		/// call.
		/// </summary>
		private static LBSensorManager sensorMgr = null;

		/// <summary>
		/// Set by MonitorConnectivityChange from the monitor's manager state; GetDongleState does
		/// not read it and answers from dongle presence instead.
		/// </summary>
		private LBSensorManager.DongleConnectionState dongleState = LBSensorManager.DongleConnectionState.PoweredOff;
		public LBSensorManager.DongleConnectionState DongleState {
			get {
				return this.dongleState;
			}
			set {
				this.dongleState = value;
			}
		}

		private DongleNotification DongleNotificationClient;

		private Thread autoconnectThread;

		private bool internetAvailable = true;
		/// <summary>
		/// Every read queries Windows again and overwrites the cached field, so a value written
		/// through the setter holds only until the next read.
		/// </summary>
		public bool HasInternet
		{			
			get
			{
				this.internetAvailable = LBSensorManager.IsConnectedToInternet ();
				return this.internetAvailable;
			}
			set
			{
				this.internetAvailable = value;
			}
		}

		/// <summary>
		/// The four threshold defaults start at these values; InitThresholdDefaults resets them to
		/// the same numbers and then replaces them with any values the cloud returns.
		/// </summary>
		private double defaultPostureLowerThreshold = 0.4;
		public double DefaultPostureLowerThreshold
		{
			get {
				return this.defaultPostureLowerThreshold;
			}

			set {
				this.defaultPostureLowerThreshold = value;
			}
		}

		private double defaultPostureUpperThreshold = 0.6;
		public double DefaultPostureUpperThreshold
		{
			get {
				return this.defaultPostureUpperThreshold;
			}

			set {
				this.defaultPostureUpperThreshold = value;
			}
		}

		private int defaultStepsLowerThreshold = 500;
		public int DefaultStepsLowerThreshold
		{
			get {
				return this.defaultStepsLowerThreshold;
			}

			set {
				this.defaultStepsLowerThreshold = value;
			}
		}

		private int defaultStepsUpperThreshold = 1500;
		public int DefaultStepsUpperThreshold
		{
			get {
				return this.defaultStepsUpperThreshold;
			}

			set {
				this.defaultStepsUpperThreshold = value;
			}
		}

		/// <summary>
		/// Static, so every reference reaches the same monitor; StartListening and
		/// StartListeningForAutoReconnect replace it, and FlushOldState disposes it and sets it to
		/// null.
		/// </summary>
		private static IMonitor deviceMonitor;
		public IMonitor DeviceMonitor
		{			
			get
			{				
				return deviceMonitor;
			}
		}

		private string applicationId;
		public string ApplicationId
		{			
			get
			{				
				return applicationId;
			}
			set
			{				
				applicationId = value;
			}
		}

		private LBSensor currentSensor = null;
		public LBSensor CurrentSensor 
		{
			get 
			{
				return currentSensor;
			}

			set 
			{
				currentSensor = value;
			}
		}

		private List<LBSensor> discoveredSensors = null;
		/// <summary>
		/// The setter raises PropertyChanged, so assigning a new list, as the RSSI re-sort does,
		/// refreshes bound views; Add and Clear on the existing list raise nothing.
		/// </summary>
		public List<LBSensor> DiscoveredSensors
		{
			set
			{
				discoveredSensors = value;
				notifyPropertyChanged("DiscoveredSensors");
			}
			get
			{
				return discoveredSensors;
			}
		}

		private LBDataSource dataSource = null;

		private LBClientDataSource clientDataSource = null;
		public LBClientDataSource ClientDataSource
		{			
			get
			{
				return clientDataSource;
			}
		}

		private LBCloudManager cloudMgr = null;
		public LBCloudManager CloudMgr
		{
			get
			{
				return cloudMgr;
			}
		}

		private LBHourlyJudgements dataJudgementMgr = null;
		public LBHourlyJudgements DataJudgementMgr 
		{ 
			get 
			{
				return dataJudgementMgr;
			}
		}

		/// <summary>
		/// Guards discoveredSensors while it is cleared, added to, re-sorted or scanned by the
		/// autoconnect thread.
		/// </summary>
		private object listSyncLock = new object ();

		/// <summary>
		/// Temp solution for duplicate device list initialized by different EventHandler
		/// It's not a good one since the discoveredUUIDs is a state variable to memorize the updated list...but it works for now.
		/// </summary>
		private List<String> discoveredUUIDs = null;

		/// <summary>
		/// Credentials used for promiscuous connects in MonitorPressChange and
		/// ProcessAutoReconnect; Stop and SignOut set both to null.
		/// </summary>
		private string lastKnownUsername = null;
		private string lastKnownPassword = null;

		/// <summary>
		/// Each flag holds 0 or 1 and is changed with Interlocked; monitorStopped lets Stop stop
		/// the monitor once per session, monitorPressChangeInvoked lets a press connect once, and
		/// autoConnectToSensor allows the discovery timer to start.
		/// </summary>
		private int monitorStopped = 0;
		private int monitorPressChangeInvoked = 0;
		private int autoConnectToSensor = 0;

		#region Pseudo-Timer code for Scanning
		/// <summary>
		/// discoveredEventWasSet makes sure discoveredEvent is set at most once per session; the
		/// event wakes the autoconnect thread once the 7000 ms discovery timer fires.
		/// </summary>
		private int discoveredEventWasSet = 0;
		private AutoResetEvent discoveredEvent = null;
		private System.Timers.Timer discoveryTimer = null;
		#endregion

		/// <summary>
		/// One-shot timer that delays the auto-reconnect connect by 5 seconds after the awaited
		/// sensor reappears.
		/// </summary>
		private System.Threading.Timer waitForAutoReconnectIsInRangeTimer = null;

		/// <summary>
		/// Peripheral identifier that ProcessAutoReconnect waits for; it is null when no reconnect
		/// is pending.
		/// </summary>
		private string autoreconnectHardwareId = null;

		private readonly ILog KitLogger;

		#region Callback delegates
		private LBSensor.AutoConnectResponseDelegate applicationCallbackForConnect = null;

		public event PropertyChangedEventHandler PropertyChanged;

		public delegate void DataRecoveryCompletionDelegate(bool recoveryResult);
		private DataRecoveryCompletionDelegate appCallbackForDataRecoveryCompletion = null;

		public delegate void DeviceStateDelegate(LBSensorProperties.State currentState);
		public DeviceStateDelegate appCallbackForDeviceStateNotification = null;

		public delegate void SensorBackInRangeDelegate();
		private SensorBackInRangeDelegate appCallbackFoSensorBackInRange = null;
		#endregion

		private LBSensorManager() {

			// The logger is named after the declaring type, which MethodBase reports from inside
			// the constructor.
			KitLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
			
			// register for NetworkStateUpdates
			NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(InternetStateChanged);

			// Starts unsignaled; a Set with no thread waiting stays signaled until the next
			// WaitOne takes it, since an AutoResetEvent resets itself after releasing one waiter.
			this.discoveredEvent = new AutoResetEvent(false);

			// Start observing dongle
			this.DongleNotificationClient = new DongleNotification ();
			// The dongle listener starts as soon as the instance exists, so dongle plug and unplug
			// events are seen before Init or StartListening.
			this.DongleNotificationClient.Initialize ();
			this.DongleNotificationClient.StartListening ();
			// Forwards dongle presence changes to the handler registered with
			// RegisterDongleConnectedStateHandler.
			this.DongleNotificationClient.DongleNotificationChanged += (object sender, bool isDongleConnected) => {
				if(applicationCallbackForDongleConnectedUpdates != null) {
					this.applicationCallbackForDongleConnectedUpdates(isDongleConnected);
				}
			};
		}
		
		public void Dispose()
		{
			// Passing true also disposes the monitor and flushes session state; SuppressFinalize
			// follows since nothing more is left for finalization.
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region Provide data source for Windows mvvm bind.
		/// <summary>
		/// Copies the handler to a local first, so a subscriber removed between the null check and
		/// the call cannot cause a null invocation.
		/// </summary>
		private void notifyPropertyChanged(string name)
		{			
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null) {
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}
		}
		#endregion

		#region private bool disposed = false;
		internal bool disposed = false;

		/// <summary>
		/// Releases resources held by the device Manager. Notain that to stop monitoring
		/// you need to call manager.Stop() explicitly.
		/// </summary>
		/// <param name="disposing"></param>
		private void Dispose(bool disposing)
		{
			// A second Dispose returns here, so the listener is stopped and the network handler
			// removed only once.
			if (this.disposed)
				return;

			if (disposing)
			{
				if (deviceMonitor != null)
				{
					deviceMonitor.Dispose();
				}

				this.FlushOldState();
			}

			// The dongle listener is stopped whatever disposing is, since the constructor started
			// it unconditionally.
			this.DongleNotificationClient.StopListening ();

			// un-register for NetworkStateUpdates 
			NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(InternetStateChanged);

			this.disposed = true;
		}

		/// <summary>
		/// Resets everything a listening session built: it disposes the monitor, drops the data
		/// source, cloud manager and judgement manager, puts the one-shot flags back to 0 and stops
		/// the discovery timer, leaving the next session a clean start. autoConnectToSensor is not
		/// reset here.
		/// </summary>
		private void FlushOldState() {
			if (deviceMonitor != null) {
				deviceMonitor.Dispose();
			}
			deviceMonitor = null;

			this.dataSource = null;
			this.cloudMgr = null;
			this.dataJudgementMgr = null;

			// Object.Equals compares the boxed ints by value, so this is true only while the flag
			// is 1; the decrement takes it back to 0.
			if(Object.Equals(this.monitorStopped, 1) == true) {
				Interlocked.Decrement(ref this.monitorStopped);
			}

			if(Object.Equals(this.monitorPressChangeInvoked, 1) == true) {
				Interlocked.Decrement(ref this.monitorPressChangeInvoked);
			}

			if(Object.Equals(this.discoveredEventWasSet, 1) == true) {
				Interlocked.Decrement(ref this.discoveredEventWasSet);
			}

			if(this.discoveryTimer != null) {
				this.discoveryTimer.Stop();
				this.discoveryTimer.Dispose();
				this.discoveryTimer = null;
			}
		}

		/// <summary>
		/// Ends a session without disposing the instance: it stops the monitor, the discovery and
		/// reconnect timers and the autoconnect thread, then drops the connect and back-in-range
		/// handlers, the pending reconnect id and the stored credentials. The monitor object stays
		/// until FlushOldState or Dispose.
		/// </summary>
		public void Stop()
		{
			// Only the first Stop in a session stops the monitor; the flag stays 1 until
			// FlushOldState or StartListeningForAutoReconnect clears it.
			if(Object.Equals(this.monitorStopped, 0) == true) {
				if(deviceMonitor != null) {
					deviceMonitor.Stop();
				}

				Interlocked.Increment(ref this.monitorStopped);
			}

			//Ensure my "Timers" are stopped
			if(this.discoveryTimer != null) {
				this.discoveryTimer.Stop();
				this.discoveryTimer.Dispose();
				this.discoveryTimer = null;
			}

			//Ensure my "Timers" are stopped
			if(this.waitForAutoReconnectIsInRangeTimer != null) {
				this.waitForAutoReconnectIsInRangeTimer.Dispose();
				this.waitForAutoReconnectIsInRangeTimer = null;
			}

			// A thread that has already stopped or aborted is skipped; for other states Abort is
			// attempted and a ThreadStateException is ignored.
			if(this.autoconnectThread != null && 
				this.autoconnectThread.ThreadState != ThreadState.Stopped && 
				this.autoconnectThread.ThreadState != ThreadState.Aborted) //Check if thread is already stopped before trying to abort
			{
				try {
					this.autoconnectThread.Abort();
				}
				catch(System.Threading.ThreadStateException tsex) {
					//Cannot abort thread that is currently sleeping.
				}
			}
			

			this.applicationCallbackForConnect = null;
			this.autoreconnectHardwareId = null;
			this.lastKnownUsername = null;
			this.lastKnownPassword = null;
			this.appCallbackFoSensorBackInRange = null;
		}
		#endregion

		public delegate void DongleConnectionStateDelegate(LBSensorManager.DongleConnectionState stateUpdate, string description);

		public delegate void DongleConnectedDelegate(bool isDongleConnected);

		/// <summary>
		/// Windows reports whether any internet connection is present; the flags it returns through
		/// the out parameter are not used.
		/// </summary>
		[DllImport("wininet.dll")]
		private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

		/// <summary>
		/// Both dongle handlers start as no-op delegates, so they stay non-null until an Unregister
		/// call sets them to null; the null checks at their call sites cover that case.
		/// </summary>
		private DongleConnectionStateDelegate applicationCallbackForDongleStateUpdates = (LBSensorManager.DongleConnectionState param0, string param1) => {};
		private DongleConnectedDelegate applicationCallbackForDongleConnectedUpdates = (bool param0) => {};

		/// <summary>
		/// Turns the Bluetooth library's dongle found and removed callbacks into one bool event and
		/// records presence in IsDongleConnected, which GetDongleState reads.
		/// </summary>
		class DongleNotification : IDongleClient {

			public event EventHandler<bool> DongleNotificationChanged;

			private IDongle dongle;
			public bool IsDongleConnected { get; set; }


			public void Initialize() {
				dongle = Peldera.Bluetooth.Factory.newDongle();
				// Setting the client makes the dongle call DongleFound and DongleRemoved on this
				// object.
				dongle.client = this;
			}

			public void StartListening() {
				dongle.Start();
			}

			public void StopListening() {
				dongle.Stop();
			}

			public void DongleFound(string serialPort) {
				this.IsDongleConnected = true;
				if(this.DongleNotificationChanged != null) {
					this.DongleNotificationChanged (this, this.IsDongleConnected);
				}
			}

			public void DongleRemoved(string serialPort) {
				this.IsDongleConnected = false;
				if(this.DongleNotificationChanged != null) {
					this.DongleNotificationChanged (this, this.IsDongleConnected);
				}
			}
		}

		public static LBSensorManager GetInstance()
		{
			// The instance is created lazily here, and its constructor starts dongle listening and
			// network change tracking at that point.
			if(LBSensorManager.sensorMgr == null) {
				LBSensorManager.sensorMgr = new LBSensorManager ();
			}

			return LBSensorManager.sensorMgr;
		}

		/// <summary>
		/// Returns InitSuccess after storing the id, getting a cloud manager and loading
		/// thresholds. With forceCheckAppIdWithCloud false that happens without a network call;
		/// otherwise it needs internet and a cloud reply that does not begin with NOT_FOUND or
		/// INACTIVE.
		/// </summary>
		public async Task<LBConstants.StatusCodes> Init(string appId, bool forceCheckAppIdWithCloud = true) 
		{ 
			// Only null is rejected; an empty id passes through to the cloud check.
			if (appId == null) {
				throw new ArgumentException ("Application ID cannot be null");
			}

			// Probes the connection once and passes the result to the data source and later the
			// cloud manager, so they start out with the same view.
			this.internetAvailable = LBSensorManager.IsConnectedToInternet ();

            this.dataSource = LBDataSource.Instance;
            this.dataSource.HasInternet = this.internetAvailable;

            if (forceCheckAppIdWithCloud == false) {

                this.applicationId = appId;
                this.cloudMgr = LBCloudManager.GetInstance(appId);
                this.cloudMgr.InternetAvailable = this.internetAvailable;
                
                // Get the latest posture and steps threshold defaults.
                InitThresholdDefaults ();

                return LBConstants.StatusCodes.InitSuccess;
            }

            if (this.internetAvailable == false)
            {
                // With the cloud check requested but no connection, the id is not stored and no
                // cloud manager is created.
                return LBConstants.StatusCodes.NoInternetError;
            }

			// send http request to "/check_app_id"
			var sb = new StringBuilder();

			// Trailing slashes are trimmed from the base address so exactly one slash joins it to
			// the path.
			sb = sb.Append (LBCloud.BaseAddress.TrimEnd('/')).Append("/check_app_id");
			var parameters = new Dictionary<string, string> ();
			parameters.Add ("app_id", appId);

			var result = await LBCloud.SendWebRequestAsync (LBCloud.RequestType.POST, sb.ToString (), parameters, null);
			// after decode the result, if app_id status is active, create a cloudMgr instance
			// and return result to client.
			// Otherwise return error to client.

			if (result != null) {
				// Any other non-null reply, including an empty one, counts as an active id; a null
				// reply means the request produced no result and is a failure.
				if (result.StartsWith ("NOT_FOUND") || result.StartsWith ("INACTIVE")) {
					return LBConstants.StatusCodes.InitFailure;
				} else {
					this.applicationId = appId;
					this.cloudMgr = LBCloudManager.GetInstance (appId);
					this.cloudMgr.InternetAvailable = this.internetAvailable;

					// Get the latest posture and steps threshold defaults.
					InitThresholdDefaults ();

					return LBConstants.StatusCodes.InitSuccess;
				}
			} else {
				return LBConstants.StatusCodes.InitFailure;
			}            
		}

		/// <summary>
		/// Begins a fresh discovery session: it discards the previous monitor and flags, refreshes
		/// the data source and cloud manager with current internet state, empties the sensor and
		/// uuid lists, creates a new judgement manager, and starts a new monitor that reports back
		/// through this object.
		/// </summary>
		public void StartListening()
		{
			//clear old state if there was any
			FlushOldState();

			// A cached true is trusted without probing again; only a cached false triggers a new
			// check.
			if (this.internetAvailable == false) {
				//perform one internet check;
				this.internetAvailable = LBSensorManager.IsConnectedToInternet ();
			}

            this.dataSource = LBDataSource.Instance;
            this.dataSource.HasInternet = this.internetAvailable;
            
			// Uses the stored application id, so Init is expected to have run before.
			cloudMgr = LBCloudManager.GetInstance(applicationId);
            cloudMgr.InternetAvailable = this.internetAvailable;
		
			if (this.discoveredSensors == null) {
				this.discoveredSensors = new List<LBSensor> ();
			} else {
				// The existing list is cleared in place under the lock rather than replaced, so
				// bound views keep the same list object.
				lock (this.listSyncLock) {
					this.discoveredSensors.Clear ();
				}
			}

			if (this.discoveredUUIDs == null) {
				this.discoveredUUIDs = new List<string> ();
			} else {
				this.discoveredUUIDs.Clear ();
			}


			dataJudgementMgr = new LBHourlyJudgements(this);
			
			deviceMonitor = Peldera.Session.Factory.newMonitor ();

			deviceMonitor.client = this;
				
			// The monitor's service cache is kept in a fixed folder under the user's roaming
			// application data.
			deviceMonitor.cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaveRia", "BLEServiceCache");
				
			// Reports the monitor's current manager state to the dongle state handler before
			// Start, so the application gets an initial state even if no change follows.
			MonitorConnectivityChange (deviceMonitor, deviceMonitor.connectivityError);
			deviceMonitor.Start();
		}

		/// <summary>
		/// Starts a monitor that waits for one known sensor to come back into range: it performs
		/// the same resets as FlushOldState but keeps the data source, cloud manager and judgement
		/// manager, then stores the hardware id, credentials and handler used by
		/// ProcessAutoReconnect.
		/// </summary>
		public void StartListeningForAutoReconnect(string hardwareId, string username, string password, LBSensorManager.SensorBackInRangeDelegate handler)
		{
			if (deviceMonitor != null) {
				deviceMonitor.Dispose();
			}
			deviceMonitor = null;

			//clear old state if there was any
			if(Object.Equals(this.monitorStopped, 1) == true) {
				Interlocked.Decrement(ref this.monitorStopped);
			}
			if(Object.Equals(this.monitorPressChangeInvoked, 1) == true) {
				Interlocked.Decrement(ref this.monitorPressChangeInvoked);
			}
			if(Object.Equals(this.discoveredEventWasSet, 1) == true) {
				Interlocked.Decrement(ref this.discoveredEventWasSet);
			}

			if(this.discoveryTimer != null) {
				this.discoveryTimer.Stop();
				this.discoveryTimer.Dispose();
				this.discoveryTimer = null;
			}

			if (this.discoveredSensors == null) {
				this.discoveredSensors = new List<LBSensor> ();
			} else {
				lock (this.listSyncLock) {
					this.discoveredSensors.Clear ();
				}
			}

			if (this.discoveredUUIDs == null) {
				this.discoveredUUIDs = new List<string> ();
			} else {
				this.discoveredUUIDs.Clear ();
			}
			 

			// A non-null handler here sends each new discovery through ProcessAutoReconnect
			// instead of the timer-based autoconnect path.
			this.appCallbackFoSensorBackInRange = handler;

			this.autoreconnectHardwareId = hardwareId;
			this.lastKnownUsername = username;
			this.lastKnownPassword = password;

			deviceMonitor = Peldera.Session.Factory.newMonitor ();

			deviceMonitor.client = this;
			deviceMonitor.cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaveRia", "BLEServiceCache");
				
			MonitorConnectivityChange (deviceMonitor, deviceMonitor.connectivityError);
			deviceMonitor.Start();
		}
			
		public void RegisterForDataRecoveryNotification(LBSensorManager.DataRecoveryCompletionDelegate handler)
		{
			this.appCallbackForDataRecoveryCompletion = handler;
		}
			
		public void UnregisterFromDataRecoveryNotification()
		{
			this.appCallbackForDataRecoveryCompletion = null;
		}
			
		public void RegisterForDeviceStateNotifications(LBSensorManager.DeviceStateDelegate handler)
		{
			this.appCallbackForDeviceStateNotification = handler;
		}
			
		public void UnregisterFromDeviceStateNotification()
		{
			this.appCallbackForDeviceStateNotification = null;
		}

		/// <summary>
		/// Monitor callback for each advertised device. A new sensor object is built for every
		/// call, but only a device uuid not yet seen in this session is added, reported as
		/// Searching, and considered for reconnect or autoconnect.
		/// </summary>
		public void MonitorDiscoveredDevice(IMonitor monitor, IDevice device) {
			LBSensor sensor = new LBSensor (sensorMgr);
			sensor.BluetoothDevice = device;
			sensor.SensorProperties.HardwareId = sensor.BluetoothDevice.peripheral.identifier;
			sensor.SensorProperties.PeripheralName = sensor.BluetoothDevice.peripheral.name;

			// The uuid list stops the same device from being added twice when it is reported more
			// than once.
			if (!this.discoveredUUIDs.Contains (device.uuid)) {
				//Save new uuids and skip already discovered ones.
				discoveredUUIDs.Add (device.uuid);

				lock(listSyncLock) {
					this.DiscoveredSensors.Add (sensor);
				}
					
				if(this.applicationCallbackForConnect != null) {
					this.applicationCallbackForConnect(LBSensor.LBConnectionResult.Searching);
				}
				
				lock(this.listSyncLock) {
					// Strongest signal first: rssi values -45, -70 and -60 come out as -45, -60,
					// -70. The sorted copy goes through the property setter, which raises
					// PropertyChanged.
					List<LBSensor> orderedSensors = this.DiscoveredSensors.OrderByDescending(o => o.BluetoothDevice.rssi).ToList();
					this.DiscoveredSensors = orderedSensors;
				}
					
				// To facilitate auto-reconnect while app is running.
				if(this.appCallbackFoSensorBackInRange != null) {
					this.ProcessAutoReconnect (sensor);
				}
				else {
					//Service old autoconnect path for Windows
					if(this.discoveryTimer == null && Object.Equals(this.autoConnectToSensor, 1)) {
						this.discoveryTimer = new System.Timers.Timer ();
						this.discoveryTimer.Interval = 7000;
						this.discoveryTimer.Elapsed += new ElapsedEventHandler (this.OnDiscoveryComplete);
						this.discoveryTimer.Enabled = true;
					}
				}
			}
		}

		/// <summary>
		/// Acts only on the sensor whose peripheral identifier equals autoreconnectHardwareId. It
		/// calls the back-in-range handler once and clears it, so later discoveries take the other
		/// path, then schedules the connect through a one-shot timer.
		/// </summary>
		private void ProcessAutoReconnect(LBSensor sensor) {
			
			if (sensor == null || sensor.BluetoothDevice == null || sensor.BluetoothDevice.peripheral == null || sensor.BluetoothDevice.peripheral.identifier != this.autoreconnectHardwareId) {
				return;
			}
			
			// The handler is called before the connect is scheduled, so the application hears the
			// sensor is back in range before any connection result.
			this.appCallbackFoSensorBackInRange ();
			this.appCallbackFoSensorBackInRange = null;
			
			//Dispose any existing wait_for_range_timer.  Should no be one.
			if (this.waitForAutoReconnectIsInRangeTimer != null) {
				this.waitForAutoReconnectIsInRangeTimer.Dispose ();
				this.waitForAutoReconnectIsInRangeTimer = null;
			}

			/*
				In the case where multiple sensors are discovered, all of them have to be connected to in order to determine RSSI values.  
				Wait 5 seconds for all the sensors to be probed for RSSI values, then proceed to connect to the strongest one.
			*/
			this.waitForAutoReconnectIsInRangeTimer = 
				new System.Threading.Timer(
					(object state) => {
						// The callback disposes its own timer first, so with a 5 second due time
						// and a one-hour period it runs only once; Stop disposing the timer
						// earlier cancels the connect.
						this.waitForAutoReconnectIsInRangeTimer.Dispose ();
						this.waitForAutoReconnectIsInRangeTimer = null;
						sensor.SensorProperties.PromiscousMode = true;
						sensor.AutoConnectDelegate = this.applicationCallbackForConnect;
						// The credentials are read before the three fields below are cleared, so
						// the connect receives the values stored by StartListeningForAutoReconnect
						// or SetUserCredentials.
						sensor.ConnectPromiscuousWithOwner (this.lastKnownUsername, this.lastKnownPassword, this.ConnectPromiscuousResponseHandler);
						this.autoreconnectHardwareId = null;
						this.lastKnownUsername = null;
						this.lastKnownPassword = null;
					}, 
					null,
					new TimeSpan (
					0, //Hours
					0,  //Minutes
					5),
					TimeSpan.FromHours (1.0));
		}

		/// <summary>
		/// Timer callback 7000 ms after the first discovery. It wakes the autoconnect thread once
		/// per session and reports Discovered, clears autoConnectToSensor so no further timer is
		/// started, and disposes the timer.
		/// </summary>
		public void OnDiscoveryComplete(object sender, ElapsedEventArgs e) {
			if(Object.Equals(this.discoveredEventWasSet, 0)) {
				Interlocked.Increment(ref this.discoveredEventWasSet);
				// Releases the autoconnect thread's WaitOne before its 8000 ms timeout if the
				// thread is still waiting.
				this.discoveredEvent.Set();
				
				if(this.applicationCallbackForConnect != null) {
					this.applicationCallbackForConnect(LBSensor.LBConnectionResult.Discovered);
				}
			}

			if(Object.Equals(this.autoConnectToSensor, 1)) {
				Interlocked.Decrement(ref this.autoConnectToSensor);
			}
			
			this.discoveryTimer.Stop();
			this.discoveryTimer.Dispose();
			this.discoveryTimer = null;
		}

		/// <summary>
		/// Monitor callback when a device reports a press. The first press in a session from a
		/// listed sensor connects it with the stored credentials; the flag then ignores later
		/// presses until state is flushed.
		/// </summary>
		public void MonitorPressChange(IMonitor monitor, IDevice device) {
			if(Object.Equals(this.monitorPressChangeInvoked, 0)) {
				foreach(LBSensor sensor in this.DiscoveredSensors) {
					// Sensors listed before the pressed one have promiscuous mode turned off;
					// sensors after it are untouched because the loop stops at the match.
					if(sensor.BluetoothDevice.peripheral.identifier.Equals(device.peripheral.identifier)) {

						Interlocked.Increment(ref this.monitorPressChangeInvoked);

						if(this.applicationCallbackForConnect != null) {
							this.applicationCallbackForConnect(LBSensor.LBConnectionResult.Discovered);
						}
						
						sensor.SensorProperties.PromiscousMode = true;
						sensor.AutoConnectDelegate = this.applicationCallbackForConnect;
						// The stored credentials are copied into the sensor's properties, so the
						// connect and later InitDataSource use the same owner and password.
						sensor.SensorProperties.SensorOwner = this.lastKnownUsername;
						sensor.SensorProperties.SensorPassword = this.lastKnownPassword;
						sensor.ConnectPromiscuousWithOwner(sensor.SensorProperties.SensorOwner, sensor.SensorProperties.SensorPassword, this.ConnectPromiscuousResponseHandler);
						break;
					}
					else {
						sensor.SensorProperties.PromiscousMode = false;
					}
				}
			}
		}

		/// <summary>
		/// Resets to built-in defaults and then asks the cloud for current values. A null
		/// thresholds dictionary leaves the defaults in place; a dictionary missing any of the four
		/// keys makes its indexer throw KeyNotFoundException.
		/// </summary>
		private void InitThresholdDefaults(){
			DefaultPostureLowerThreshold = 0.4;
			DefaultPostureUpperThreshold = 0.6;
			DefaultStepsLowerThreshold = 500;
			DefaultStepsUpperThreshold = 1500;

			CloudMgr.GetDefaultPostureAndActivityThresholds (delegate(LBConstants.StatusCodes statusCode, Dictionary<LBConstants.DefaultThresholds, string> thresholds) {

				if(thresholds != null){
					// Doubles are parsed with the invariant culture, so a value such as "0.45"
					// reads the same whatever the machine's decimal separator; the step counts are
					// plain integers.
					DefaultPostureLowerThreshold = Convert.ToDouble(thresholds[LBConstants.DefaultThresholds.DefaultPostureLowerThreshold], System.Globalization.CultureInfo.InvariantCulture);
					DefaultPostureUpperThreshold = Convert.ToDouble(thresholds[LBConstants.DefaultThresholds.DefaultPostureUpperThreshold], System.Globalization.CultureInfo.InvariantCulture);
					DefaultStepsLowerThreshold = Convert.ToInt32(thresholds[LBConstants.DefaultThresholds.DefaultStepsLowerThreshold]);
					DefaultStepsUpperThreshold = Convert.ToInt32(thresholds[LBConstants.DefaultThresholds.DefaultStepsUpperThreshold]);
				}
			});
		}

		/// <summary>
		/// Ignores network changes until a current sensor exists and logs an error when that
		/// happens. Otherwise it updates the cached flag in this object, the data source and the
		/// cloud manager, and on regaining a connection starts the four cloud jobs.
		/// </summary>
		private void InternetStateChanged(object sender, NetworkAvailabilityEventArgs e)
		{			
			if(e == null || currentSensor == null) {
				this.KitLogger.Error("InternetStateChanged called but currentSensor is null!");
				return;
			}
			
			internetAvailable = e.IsAvailable;			
			dataSource.HasInternet = this.internetAvailable;
			cloudMgr.InternetAvailable = this.internetAvailable;

			if(e.IsAvailable) {
				this.clientDataSource.BeginCloudActRecovery(DataRecoveryComplete);
				this.clientDataSource.BeginCloudActUpload();
				this.clientDataSource.BeginCloudActSync();
				this.clientDataSource.BeginCloudGoalMerge();
			}
		}

		/// <summary>
		/// For WPF only not Windows CE.
		/// </summary>
		/// <returns></returns>
		private static bool IsConnectedToInternet()
		{
			int Desc;
			return InternetGetConnectedState(out Desc, 0);
		}

		/// <summary>
		/// Maps the monitor manager's state onto the member of DongleConnectionState with the same
		/// name, stores it in DongleState and passes it with the error text, which is empty when
		/// error is null. Nothing happens without a handler, a monitor or a manager, and an
		/// unmatched state changes nothing.
		/// </summary>
		public void MonitorConnectivityChange(IMonitor monitor, Peldera.Error error) {

			string err_desc = (error != null) ? error.ToString() : "";

			if (applicationCallbackForDongleStateUpdates != null && deviceMonitor !=null && deviceMonitor.manager != null) {
				switch (deviceMonitor.manager.state) {
				case ManagerState.Unknown:
					DongleState = DongleConnectionState.Unknown;
					applicationCallbackForDongleStateUpdates(DongleState, err_desc);
					break;
				case ManagerState.Unauthorized:
					DongleState = DongleConnectionState.Unauthorized;
					applicationCallbackForDongleStateUpdates(DongleState, err_desc);
					break;
				case ManagerState.Unsupported:
					DongleState = DongleConnectionState.Unsupported;
					applicationCallbackForDongleStateUpdates(DongleState, err_desc);
					break;
				case ManagerState.PoweredOff:
					DongleState = DongleConnectionState.PoweredOff;
					applicationCallbackForDongleStateUpdates(DongleState, err_desc);
					break;
				case ManagerState.Resetting:
					DongleState = DongleConnectionState.Resetting;
					applicationCallbackForDongleStateUpdates(DongleState, err_desc);
					break;
				case ManagerState.PoweredOn:
					DongleState = DongleConnectionState.PoweredOn;
					applicationCallbackForDongleStateUpdates(DongleState, err_desc);

					break;
				case ManagerState.Unusable:
					DongleState = DongleConnectionState.Unusable;
					applicationCallbackForDongleStateUpdates(DongleState, err_desc);
					break;
				default:
					break;
				}
			}
		}

		/// <summary>
		/// Answers from dongle presence alone, PoweredOn when a dongle is present and PoweredOff
		/// otherwise, whatever DongleState holds.
		/// </summary>
		public DongleConnectionState GetDongleState()
		{
			if(!DongleNotificationClient.IsDongleConnected)
			{
				return DongleConnectionState.PoweredOff;
			}
			else
			{
				return DongleConnectionState.PoweredOn;
			}
		}

		/// <summary>
		/// Each Register call replaces the previous handler, since a single delegate is kept rather
		/// than a subscription list.
		/// </summary>
		public void RegisterDongleConnectedStateHandler(DongleConnectedDelegate applicationCallback)
		{
			this.applicationCallbackForDongleConnectedUpdates = applicationCallback;
		}

		public void UnregisterDongleConnectedStateHandler()
		{
			this.applicationCallbackForDongleConnectedUpdates = null;
		}

		public void RegisterDongleConnectionStateHandler(DongleConnectionStateDelegate applicationCallback)
		{
			this.applicationCallbackForDongleStateUpdates = applicationCallback;
		}
			
		public void UnregisterDongleConnectionStateHandler()
		{
			this.applicationCallbackForDongleStateUpdates = null;
		}

		public void RegisterSensorAutoConnectHandler(LBSensor.AutoConnectResponseDelegate applicationCallback)
		{
			this.applicationCallbackForConnect = applicationCallback;
		}

		public void UnregisterSensorAutoConnectHandler(LBSensor.AutoConnectResponseDelegate applicationCallback)
		{
			this.applicationCallbackForConnect = null;
		}

		/// <summary>
		/// The credentials are kept until Stop or SignOut and are used by later press-triggered and
		/// reconnect connects.
		/// </summary>
		public void SetUserCredentials(string username, string password) 
		{
			this.lastKnownUsername = username;
			this.lastKnownPassword = password;
		}

		public void SignOut() {
			// Disconnects only a sensor that reports itself connected; the stored credentials are
			// cleared either way.
			if (this.CurrentSensor != null && this.CurrentSensor.SensorProperties.IsConnected) {
				this.CurrentSensor.Disconnect ();
			}

			this.lastKnownUsername = null;
			this.lastKnownPassword = null;
		}

		/// <summary>
		/// Sets up the shared data source with the sensor's owner, password and id, wraps it in the
		/// client data source, and attaches it to the current sensor. A fresh internet probe
		/// decides whether the four cloud jobs start now.
		/// </summary>
		public void InitDataSource(string sensorOwner, string sensorPasswd, string sensorId)
		{
			dataSource = LBDataSource.Instance;
			dataSource.Initialize (sensorOwner, sensorPasswd, sensorId);
            dataSource.HasInternet = LBSensorManager.IsConnectedToInternet();

            clientDataSource = LBClientDataSource.Instance;
			// clientDataSource is first assigned here, so the cloud jobs started elsewhere in this
			// class rely on this call having run.
			clientDataSource.Initialize(dataSource, this);

			if(currentSensor != null) {
				currentSensor.attachDataSource (dataSource);
			}

			if(dataSource.HasInternet) {
				this.clientDataSource.BeginCloudActRecovery(DataRecoveryComplete);
				this.clientDataSource.BeginCloudActUpload();
				this.clientDataSource.BeginCloudActSync();
				this.clientDataSource.BeginCloudGoalMerge();
			}
		}

		/// <summary>
		/// Connects to the sensor with hardwareId once scanning has had time to run. A new
		/// listening session starts, the first discovery starts a 7000 ms timer, and a background
		/// thread waits up to 8000 ms for that timer's signal, then scans the discovered list.
		/// </summary>
		public void AutoConnectToSensor(string hardwareId, string username, string password, LBSensor.AutoConnectResponseDelegate applicationCallback) 
		{
			this.applicationCallbackForConnect = applicationCallback;
			// FlushOldState, called inside StartListening, does not reset this flag, so it
			// survives into the new session; a repeated call raises it to 1 again.
			Interlocked.Exchange (ref this.autoConnectToSensor, 1);
			StartListening ();

            this.autoconnectThread = new Thread(() => {

                try {
                    //The 8s timeout will allow for a scan to complete.
                    this.discoveredEvent.WaitOne(8000);

                    // The lock stops a discovery from re-sorting the list while it is being
                    // scanned.
                    lock (this.listSyncLock) {

                        foreach(LBSensor sensor in this.DiscoveredSensors) {
                            // Only the first sensor with a matching identifier is connected; with
                            // no match the thread ends quietly and no result is reported.
                            if(sensor.BluetoothDevice.peripheral.identifier.Equals(hardwareId)) {
                                sensor.SensorProperties.PromiscousMode = true;
                                sensor.AutoConnectDelegate = this.applicationCallbackForConnect;
                                sensor.ConnectPromiscuousWithOwner(username, password, this.ConnectPromiscuousResponseHandler);
                                break;
                            }
                        }
                    }
                }
                catch(System.ObjectDisposedException ode) { 
                    //Thread was killed in AbandonedMutexException WaitOne() while thread was waiting for mutex 
                }
                catch(System.Threading.AbandonedMutexException ame) { 
                    //Thread was killed in AbandonedMutexException WaitOne() while thread was waiting for mutex 
                }
                catch(System.InvalidOperationException toe) {
                    //Mutex or event is being used by another thread.
                }
                catch(System.Threading.ThreadAbortException tae) {
                    //WaitOne was aborted.
                    //Don't need to do anything here, since this happens on re-connect after timeout, app shutdown, or successful connection.
                    //Just need to catch this gracefully
                }
            });

			this.autoconnectThread.Start();
		}			

		/// <summary>
		/// Results are reported through currentSensor's delegate, not through the sensor that
		/// connected. Nothing is reported while currentSensor is null, except the error results,
		/// which go to the application's connect handler.
		/// </summary>
		private void ConnectPromiscuousResponseHandler(LBSensor.LBConnectionResult connectResult)
		{
			// Errors and results not listed below go to the application's connect handler, whether
			// or not currentSensor is set.
			switch (connectResult) 
			{
				// These three results share one block and go to the current sensor's delegate
				// without touching the data sources.
				case LBSensor.LBConnectionResult.ConnectSuccessOwnedByOther:
				case LBSensor.LBConnectionResult.ConnectBusy:
				case LBSensor.LBConnectionResult.ConnectSelective:
				{
					if (currentSensor != null && currentSensor.AutoConnectDelegate != null)
					{
						currentSensor.AutoConnectDelegate(connectResult);
					}
				}
				break;
				case LBSensor.LBConnectionResult.ConnectSuccess:
				{
					if (currentSensor != null && currentSensor.AutoConnectDelegate != null)
					{
						// The data source must be set up first, because it creates the client data
						// source used by the cloud jobs below.
						InitDataSource (currentSensor.SensorProperties.SensorOwner, currentSensor.SensorProperties.SensorPassword, currentSensor.SensorProperties.SensorId);

                        var parameters = new Dictionary<string, string>();

                        parameters.Add("login", currentSensor.SensorProperties.SensorOwner);
                        // The password is sent only as the value LBKitUtil.MD5Hash returns, along
                        // with the sensor's platform and firmware revisions.
                        parameters.Add("passwd", LBKitUtil.MD5Hash(currentSensor.SensorProperties.SensorPassword));
                        parameters.Add("app_id", this.applicationId);
                        parameters.Add("app_version", "1.0");
                        parameters.Add("platform", currentSensor.SensorProperties.SensorPlatform);
                        parameters.Add("base_revision", currentSensor.SensorProperties.BaseFirmwareVersion);
                        parameters.Add("revision", currentSensor.SensorProperties.PrmFirmwareVersion);
                        parameters.Add("sensor_id", currentSensor.SensorProperties.SensorId);

                        // The firmware check runs without waiting for its reply, and the reply is
                        // ignored.
                        this.cloudMgr.CheckForFirmwareUpdates(parameters, delegate (Dictionary<string, string> responseDict) { 
                            // we don't need to handle the response here
                        });

						clientDataSource.BeginCloudActRecovery(DataRecoveryComplete);
						clientDataSource.BeginCloudActUpload();
						clientDataSource.BeginCloudActSync();
						clientDataSource.BeginCloudGoalMerge();

						KitLogger.InfoFormat ("Connected to Sensor with username: {0}", currentSensor.SensorProperties.SensorOwner);

						// Success is reported last, so the application sees ConnectSuccess only
						// after the data sources and cloud jobs have been set up.
						currentSensor.AutoConnectDelegate(connectResult);
					}
				}
				break;
				default:
					if (this.applicationCallbackForConnect != null) {
						this.applicationCallbackForConnect(connectResult);
					}
				break;
			}
		}

		/// <summary>
		/// Called when cloud activity recovery finishes; the application's recovery handler is told
		/// first, then the current sensor.
		/// </summary>
		private void DataRecoveryComplete(bool result)
		{
			if (this.appCallbackForDataRecoveryCompletion != null) {
				this.appCallbackForDataRecoveryCompletion(result);
			}

			if (currentSensor != null) {
				currentSensor.OnDataRecoveryComplete ();
			}
		}
	}
}
