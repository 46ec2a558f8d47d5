/*
 * Watches for nearby devices over Bluetooth and turns manager callbacks into device records and
 * client notifications. The constructor registers this object as the client of both the manager
 * and its services cache, so all discovery, connection and state events arrive here. When the
 * manager reports powered-on, scanning starts for the primary service UUIDs built in the
 * constructor. Discovered peripherals are kept in a dictionary keyed by peripheral identifier and
 * reused on later advertisements. Start must be called after cacheDirectory is set, because that
 * is when the saved services cache is loaded, before the manager starts.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Peldera.Bluetooth;

namespace Peldera.Session
{

	internal class Monitor : IManagerClient, IServicesCacheClient, IMonitor, IDisposable
	{
		public const string ErrorDomain = "PelderaDeviceMonitor";

		public const string ManagerLoggingCategory = "CBCentralManager";

		public const UInt16 PELDERA_BASE_PRIMARY_SERVICE_UUID = 1;
		public const UInt16 PELDERA_BACK_PRIMARY_SERVICE_UUID = 1;
		/// <summary>
		/// Evaluates to 257, the same value the constructor loop produces for idx 1.
		/// </summary>
		public const UInt16 QUAVERIA_PRIMARY_SERVICE_UUID = 1 + (1 << 8);

		IMonitorClient _client;
		public IMonitorClient client { get { return _client; } set { _client = value; } }

		string _cacheDirectory;
		public string cacheDirectory
		{
			get { return _cacheDirectory; }
			set { _cacheDirectory = value; }
		}

		Error _connectivityError;
		public Error connectivityError { get { return _connectivityError; } }

		internal IManager _manager;
		public IManager manager { get { return _manager; } }

		/// <summary>
		/// Builds the custom UUIDs passed to the scan.
		/// </summary>
		internal Profile _profile;

		internal Uuid[] _primaryServiceUuids;

		/// <summary>
		/// One Device per peripheral identifier; entries are added on first discovery and never
		/// removed here.
		/// </summary>
		Dictionary<string, Device> _deviceByPeripheralIdentifier;

		#region IDisposable Implementation

		/// <summary>
		/// True if instance was disposed of, false otherwise.
		/// </summary>
		internal bool disposed;

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes of the resources (other than memory) used.
		/// </summary>
		/// <param name="disposing">
		/// True to release both managed and unmanaged resources;
		/// False to release only unmanaged resources.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
			{
				// Only the manager is released; the device dictionary and client are left as they
				// are.
				if (_manager != null) _manager.Dispose();
			}

			disposed = true;
		}
		#endregion

		public Monitor()
			: this(Bluetooth.Factory.newDefaultManager())
		{
		}

		public Monitor(IManager manager)
		{
			_manager = manager;
			// Both client assignments route manager and cache callbacks to this instance, so they
			// must happen before the manager is started.
			manager.client = this;
			manager.servicesCache.client = this;

			// Seeds the error from the manager's current state so connectivityError is meaningful
			// before any state-change callback arrives.
			_connectivityError = NewConnectivityError(manager.state);

			_profile = new Profile();

			List<Uuid> uuids = new List<Uuid>();
			// Eight values of the form 1 + idx * 256: idx 0 gives 1, idx 1 gives 257, idx 7 gives
			// 1793.
			for (int idx = 0; idx < 8; ++idx)
			{
				uuids.Add(_profile.CustomUuid((ushort)(1 + (idx << 8))));
			}
			_primaryServiceUuids = uuids.ToArray();

			_deviceByPeripheralIdentifier = new Dictionary<string, Device> ();
		}

		/// <summary>
		/// Maps a manager state to a descriptive Error with the state's integer as its code;
		/// PoweredOn is the one state that yields null, meaning no connectivity problem.
		/// </summary>
		Error NewConnectivityError(ManagerState state)
		{
			switch (state)
			{
			case ManagerState.Unknown:
				return new Error(
					ErrorDomain, (int)state,
					"Bluetooth communication is in an unknown state during initialization."
				);
			case ManagerState.Unusable:
				return new Error(
					ErrorDomain, (int)state,
					"Bluetooth communication is in an unusable state (unplug and replug dongle)."
				);
			case ManagerState.Resetting:
				return new Error(
					ErrorDomain, (int)state,
					"Bluetooth communication is in the reset state during initialization."
				);
			case ManagerState.Unsupported:
				return new Error(
					ErrorDomain, (int)state,
					"Bluetooth communication is not supported for the detected dongle."
				);
			case ManagerState.Unauthorized:
				return new Error(
					ErrorDomain, (int)state,
					"Bluetooth communication is unauthorized for the detected dongle."
				);
			case ManagerState.PoweredOff:
				return new Error(
					ErrorDomain, (int)state,
					"Bluetooth communication is unavailable, no Bluetooth dongle was found."
				);
			case ManagerState.PoweredOn:
				return null;
			default:
				return new Error(
					ErrorDomain, (int)state,
					"Bluetooth communication is in an unknown state."
				);
			}
		}

		#region IManagerClient implementation

		public void BluetoothManagerDidUpdateState(IManager manager)
		{
			Logging.Log(
				Monitor.ManagerLoggingCategory, Logging.Level.Information,
				string.Format("Bluetooth manager did update state to {0}", manager.state)
				);
			// Scanning is requested on every transition to PoweredOn, so it resumes after a power
			// cycle; other states start nothing here.
			switch (manager.state)
			{
			case ManagerState.PoweredOn:
				manager.ScanForPeripheralsWithServices(_primaryServiceUuids);
				break;
			}

			// Recomputed and reported on every state update, including PoweredOn, where the client
			// receives null to signal recovery.
			_connectivityError = NewConnectivityError(manager.state);
			if (_client != null)
			{
				_client.MonitorConnectivityChange(this, _connectivityError);
			}
		}
		#endregion

		#region IServicesCacheClient implementation

		/// <summary>
		/// Requires _cacheDirectory to be non-null; both callers check that first. The directory is
		/// created on demand, so the cache file can then be written or probed.
		/// </summary>
		string GetServicesCachePath()
		{
			if (!Directory.Exists(_cacheDirectory))
			{
				Directory.CreateDirectory(_cacheDirectory);
			}
			return Path.Combine(_cacheDirectory, "BluetoothServicesCache.txt");
		}

		public void
		BluetoothServicesCacheWasUpdated(IServicesCache servicesCache)
		{
			// With no cache directory set, cache updates are silently not persisted.
			if (_cacheDirectory != null)
			{
				string path = GetServicesCachePath();
				// Write failures are logged as warnings and swallowed so a cache problem never
				// interrupts Bluetooth handling.
				try
				{
					File.WriteAllText(path, servicesCache.GetContent());
				}
				catch (Exception e)
				{
					Logging.Log(
						Monitor.ManagerLoggingCategory, Logging.Level.Warning,
						string.Format("cannot write services cache {0} ({1})", path, e.Message)
						);
				}
			}
		}
		#endregion

		public void Start()
		{
			if (_cacheDirectory != null)
			{
				string path = GetServicesCachePath();
				if (File.Exists(path))
				{
					try 
					{
						// A read or parse failure only logs a warning; the manager then starts
						// with whatever cache it already had.
						_manager.servicesCache.SetContent(File.ReadAllText(path));
					}
					catch (Exception e)
					{
						Logging.Log(
							Monitor.ManagerLoggingCategory, Logging.Level.Warning,
							string.Format(
								"cannot read services cache {0} ({1})", path, e.Message)
							);
					}
				}
			}
			_manager.Start();
		}

		public void Stop()
		{
			_manager.Stop();
		}

		Device GetDeviceForPeripheral(IPeripheral peripheral)
		{
			Device device;
			if (_deviceByPeripheralIdentifier.TryGetValue(
				peripheral.identifier, out device))
				return device;
			return null;
		}

		void DevicePressChange(Device device)
		{
			if (client != null)
			{
				client.MonitorPressChange(this, device);
			}
		}

		/// <summary>
		/// A press stamps the current time and notifies every time it is seen; a release notifies
		/// only if a press date is set (nonzero ticks), then clears it, so repeated unpressed
		/// advertisements produce no notifications.
		/// </summary>
		void DeviceIsPressed(Device device, bool isPressed)
		{
			if (isPressed)
			{
				device._buttonPressDate = DateTime.Now;
				DevicePressChange(device);
			}
			else if (device.buttonPressDate.Ticks != 0)
			{
				device._buttonPressDate = new DateTime();
				DevicePressChange(device);
			}
		}

		#region IManagerClient implementation

		public void BluetoothManagerDidDiscoverPeripheral(
			IManager manager,
			IPeripheral peripheral,
			Dictionary<string, object> advertisementData,
			float rssi
			)
		{
			Logging.Debug(
				Monitor.ManagerLoggingCategory,
				string.Format(
					"did discover peripheral {0} {1}", peripheral.name, peripheral.identifier
				)
			);
			// The first sighting creates and registers the device and tells the client; later
			// sightings only refresh signal strength, advertisement data and discovery time.
			Device device = GetDeviceForPeripheral(peripheral);
			if (device == null)
			{
				device = new Device(this, peripheral);
				device._rssi = rssi;
				device._advertisementData = advertisementData;
				device._discoveryDate = DateTime.Now;
				_deviceByPeripheralIdentifier[peripheral.identifier] = device;
				if (client != null)
				{
					client.MonitorDiscoveredDevice(this, device);
				}
			}
			else
			{
				device._rssi = rssi;
				device._advertisementData = advertisementData;
				device._discoveryDate = DateTime.Now;
			}

			string name = peripheral.name;
			if (name != null)
			{
				// A name ending in "*" marks the device as pressed; for example "Key*" is pressed
				// and "Key" is released. Peripherals without a name leave the press state
				// untouched.
				bool isPressed = name.EndsWith("*");
				DeviceIsPressed(device, isPressed);
			}
		}

		public void
		BluetoothManagerDidConnectPeripheral(IManager manager, IPeripheral peripheral)
		{
			Logging.Debug(Monitor.ManagerLoggingCategory, "BluetoothManagerDidConnectPeripheral");
			Device device = GetDeviceForPeripheral(peripheral);
			// A connection clears any pending press state, notifying the client if it was set,
			// before the device is told it is connected.
			DeviceIsPressed(device, false);
			device.Connected();
		}

		public void BluetoothManagerDidFailToConnectPeripheral(
			IManager manager,
			IPeripheral peripheral,
			Error error
			)
		{
			Logging.Debug(
				Monitor.ManagerLoggingCategory,
				string.Format(
					"centralManager:didFailToConnectPeripheral{0} error:{1}",
					peripheral, error
				)
			);
			// Failure to connect is handled the same way as a disconnect.
			Device device = GetDeviceForPeripheral(peripheral);
			device.Disconnected();
		}

		public void BluetoothManagerDidDisconnectPeripheral(
			IManager manager,
			IPeripheral peripheral,
			Error error
			)
		{
			Logging.Debug(
				Monitor.ManagerLoggingCategory,
				string.Format(
					"centralManager:didDisconnectPeripheral:{0} error:{1}",
					peripheral, error
				)
			);
			Device device = GetDeviceForPeripheral(peripheral);
			device.Disconnected();
		}
		#endregion
	}
}
