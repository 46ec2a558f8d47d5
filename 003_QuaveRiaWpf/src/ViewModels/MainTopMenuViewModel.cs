/*
 * Backs the main window's top menu. It turns sensor, battery, coaching and navigation events into
 * bindable menu state, and turns menu clicks into Messenger messages and sensor calls. The
 * constructor does all the wiring: it subscribes to orbs manager events and registers Messenger
 * handlers. The most important of these is the SensorConnectionStateType handler, which applies
 * most connection states to the menu, the orbs and the sensor manager. This class's own event
 * handlers, commands and timers usually change connection state by sending a
 * SensorConnectionStateType message to this type rather than setting the property directly.
 * Automatic reconnection uses two thread-pool timers and a one-shot retry flag. Coaching lengths
 * go out to the sensor in seconds and come back as minutes through an int message that updates the
 * four session check marks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using log4net;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Helpers;
using QuaveRia.Core.Impls;
using QuaveRia.Core.Models;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Properties;

using LBSensorProperties = TalleRix.Core.LBSensorProperties;
using QuaveRia.Wpf.ViewModels.Onboarding;

namespace QuaveRia.Wpf.ViewModels
{
	public class MainTopMenuViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Menu captions applied by the connection-state handler: SensorName when connected or
		/// disconnected, SensorSearchingName while reconnecting, and DongleName, with the sensor
		/// caption blanked, when the dongle is missing.
		/// </summary>
		private const string SensorName = "Sensor";
		private const string SensorSearchingName = "Searching...";
		private const string DongleName = "Insert USB dongle";

		private readonly ILog _log;
		private readonly ISensorManager _sensorManager;
		private readonly IDialog _dialog;
		private readonly IOrbsManager _orbsManager;
		private readonly ICoachManager _coachManager;
		private readonly ICoachVibrationsManager _coachVibrationsManager;
		private readonly ICurrentUserManager _currentUserManager;
		private readonly ISyncController _syncController;
		private readonly IAnalytics _analytics;
		private readonly IMyfitnesspalManager _myfitnesspalManager;

		/// <summary>
		/// After the connection-state handler applies a state, one of _dongleMenuText and
		/// _sensorMenuText holds a caption and the other is set to an empty string; before the
		/// first state arrives both are null.
		/// </summary>
		private string _dongleMenuText;
		private string _sensorMenuText;
		private string _sensorIconPath;
		private bool _isTopMost;
		private bool _isMyfitnesspalConnected;
		private bool _canInteract;
		private bool _isOrbViewSelected;
		private bool _isCoachViewSelected;
		private bool _isHourByHourViewSelected;
		private bool _isCoachMenuEnabled;
		private bool _isPulseModeSelected;
		private bool _isBuzzOnceModeSelected;
		private bool _is5MinutesCoachSessionSelected;
		private bool _is15MinutesCoachSessionSelected;
		private bool _is1HourCoachSessionSelected;
		private bool _is4HoursCoachSessionSelected;
		/// <summary>
		/// Written both from the BatteryValueChanged event as a raw value and from
		/// GetBatteryChargeValue as a rounded, capped percent.
		/// </summary>
		private int _batteryPercent;
		/// <summary>
		/// Visibility.Visible is the enum's zero value, so both the connect and disconnect items
		/// show until the first connection state is applied.
		/// </summary>
		private Visibility _connectSensorMenuVisibility;
		private Visibility _disconnectSensorMenuVisibility;
		private SensorConnectionStateType _sensorConnectionState;

		/// <summary>
		/// Each command field is created on the first read of its property and reused afterwards,
		/// so bindings always see the same instance.
		/// </summary>
		private RelayCommand _setTopMostCommand;
		private RelayCommand _showPersonalizeWindowCommand;
		private RelayCommand _showChangePasswordCommand;
		private RelayCommand _showChangeGoalsCommand;
		private RelayCommand _showLearnCommand;
		private RelayCommand _showPostureAlertCommand;
		private RelayCommand _myFitnessPalCommand;
		private RelayCommand _signoutCommand;
		private RelayCommand _exitCommand;
		private RelayCommand _orbViewCommand;
		private RelayCommand _coachViewCommand;
		private RelayCommand _hourByHourViewCommand;
		private RelayCommand _supportLinkCommand;
		private RelayCommand _showAboutWindowCommand;
		private RelayCommand _connectSensorCommand;
		private RelayCommand _disconnectSensorCommand;
		private RelayCommand _setPulseModeCommand;
		private RelayCommand _setBuzzOnceModeCommand;
		private RelayCommand _set5MinutesCommand;
		private RelayCommand _set15MinutesCommand;
		private RelayCommand _set1HourCommand;
		private RelayCommand _set4HoursCommand;
		private RelayCommand _alignCommand;
		private RelayCommand _coachVibrationsCommand;
		private RelayCommand _referralsCommand;

		/// <summary>
		/// System.Threading timers, so their callbacks run on the thread pool rather than the UI
		/// thread. _autoReconnecTimer delays a reconnect attempt by 2 seconds.
		/// _autoReconnecTimeoutTimer gives up 20 seconds after the listener passed to
		/// StartListeningForAutoReconnect is called.
		/// </summary>
		private Timer _autoReconnecTimer;
		private Timer _autoReconnecTimeoutTimer;
		/// <summary>
		/// Allows one retry per arming. It is set when a Disconnected sensor event is handled or an
		/// AutoReconnectSensorMessage arrives. RetryAutoReconnectSensor clears it before retrying,
		/// so a second failure in a row stops the retry chain unless the flag has been re-armed in
		/// the meantime.
		/// </summary>
		private bool _canRetryAutoConnect;

		#region Constructor
		/// <summary>
		/// Only stores dependencies and subscribes; nothing is read from the sensor here, so menu
		/// state stays at its defaults until an event or state message arrives. CanInteract starts
		/// true, so the commands guarded by it can execute from the start.
		/// </summary>
		public MainTopMenuViewModel(ISensorManager sensorManager, IDialog dialog, IOrbsManager orbsManager, ICoachManager coachManager, ICurrentUserManager currentUserManager,
			ISyncController syncController, IAnalytics analytics, IMyfitnesspalManager myfitnesspalManager, ICoachVibrationsManager coachVibrationsManager)
		{
			_sensorManager = sensorManager;
			_dialog = dialog;
			_orbsManager = orbsManager;
			_coachManager = coachManager;
			_currentUserManager = currentUserManager;
			_syncController = syncController;
			_myfitnesspalManager = myfitnesspalManager;
			_coachVibrationsManager = coachVibrationsManager;
			_analytics = analytics;
			_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
			CanInteract = true;

			// Translates low-level sensor states. Disconnected and Warning are ignored while
			// already in a disconnected or dongle-missing state, so repeated notifications neither
			// rerun teardown nor restart reconnection.
			_orbsManager.SensorStateChanged += delegate (object sender, LBSensorProperties.State state)
			{
				switch (state)
				{
					case LBSensorProperties.State.Disconnected:
						if (SensorConnectionState == SensorConnectionStateType.DongleDisconnected ||
							SensorConnectionState == SensorConnectionStateType.SensorDisconnected) break;
						// Sending to this type runs the SensorDisconnected branch of the handler
						// below synchronously, which means full teardown happens before the retry
						// flag is armed and AutoReconnectSensor is started.
						Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
						_canRetryAutoConnect = true;
						AutoReconnectSensor();
						break;
					case LBSensorProperties.State.Warning:
						if (SensorConnectionState == SensorConnectionStateType.DongleDisconnected ||
							SensorConnectionState == SensorConnectionStateType.SensorDisconnected) break;
						// Warning only marks the menu disconnected and stops the orbs; unlike
						// Disconnected, it does not release the sensor or start reconnection.
						// Because the state is set directly here, a later Disconnected event for
						// the same loss is ignored by the check above.
						SensorConnectionState = SensorConnectionStateType.SensorDisconnected;
						SensorIconPath = "../Resources/Images/icon-notconnected.png";

						// Reset readings.
						_orbsManager.StopTodayOrbs();
						break;
					case LBSensorProperties.State.Connected:
						// Skipped when already connected, so a repeated Connected event does not
						// rerun the registrations in the SensorConnected branch.
						if (SensorConnectionState == SensorConnectionStateType.SensorConnected) break;
						Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorConnected);
						break;
				}
			};

			// Battery readings also drive the connection state: a value below
			// AppConstants.BatteryLowerValueThreshold selects SensorLowBattery with the
			// low-battery icon, and any other value selects SensorConnected. These assignments
			// bypass the message handler, so no registrations or menu visibility changes happen
			// here.
			_orbsManager.BatteryValueChanged += delegate (object sender, int batteryPercent)
			{
				BatteryPercent = batteryPercent;
				if (batteryPercent < AppConstants.BatteryLowerValueThreshold)
				{
					SensorConnectionState = SensorConnectionStateType.SensorLowBattery;
					SensorIconPath = "../Resources/Images/icon-lowbattery.png";
				}
				else if (batteryPercent >= AppConstants.BatteryLowerValueThreshold)
				{
					SensorConnectionState = SensorConnectionStateType.SensorConnected;
					SensorIconPath = "../Resources/Images/icon-connected.png";
				}
			};

			_orbsManager.SensorModeReceived += delegate (object sender, TalleRix.Core.LBSensor.BuzzerMode buzzerMode)
			{
				// The two buzzer-mode check marks are set from the same reported mode, so at most
				// one is checked; a mode that matches neither clears both.
				IsBuzzOnceModeSelected = buzzerMode == TalleRix.Core.LBSensor.BuzzerMode.BuzzerModeMoveToGood;
				IsPulseModeSelected = buzzerMode == TalleRix.Core.LBSensor.BuzzerMode.BuzzerModeCoach;
			};

			// Re-arms the one-shot retry flag before starting an attempt, matching what the
			// Disconnected sensor event does.
			Messenger.Default.Register<AutoReconnectSensorMessage>(this, true, (AutoReconnectSensorMessage msg) =>
			{
				_canRetryAutoConnect = true;
				AutoReconnectSensor();
			});

			// Any NotificationMessage addressed to this type, including derived message types
			// because of the true argument, opens the coach through StartCoach with its firmware
			// and connection checks.
			Messenger.Default.Register<NotificationMessage>(this, true, (NotificationMessage msg) =>
			{
				StartCoach();
			});

			Messenger.Default.Register<bool>(this, true, (bool isTopMost) =>
			{
				// Receives the echo sent by SetTopMostCommand; the setter's equality check means
				// an unchanged value raises no notification.
				IsTopMost = isTopMost;
			});

			Messenger.Default.Register<MainNavigationType>(this, true, (MainNavigationType selectedViewType) =>
			{
				// Mirrors the view the main window reports, and CoachExplanation counts as the
				// coach view. IsCoachMenuEnabled is recomputed from the current state, so
				// SensorLowBattery still allows coaching.
				IsOrbViewSelected = selectedViewType == MainNavigationType.Main;
				IsHourByHourViewSelected = selectedViewType == MainNavigationType.HourByHour;
				IsCoachViewSelected = selectedViewType == MainNavigationType.Coach || selectedViewType == MainNavigationType.CoachExplanation;
				IsCoachMenuEnabled = SensorConnectionState == SensorConnectionStateType.SensorConnected || SensorConnectionState == SensorConnectionStateType.SensorLowBattery;
			});

			Messenger.Default.Register<MyfitnesspalMessage>(this, true, delegate (MyfitnesspalMessage p)
			{
				CheckMyfitnesspalConnection();
			});

			Messenger.Default.Register<SensorConnectionStateType>(this, true, delegate(SensorConnectionStateType state)
			{
				// The state is stored first, so anything reacting to the property change sees the
				// new value before the side effects below run. MVVM Light sends are synchronous,
				// so a branch that sends another state re-enters this handler before it returns.
				SensorConnectionState = state;

				switch (state)
				{
					case SensorConnectionStateType.SensorConnecting:
						// Connecting refreshes and initializes the orbs and registers for data
						// recovery, then promotes itself to SensorConnected. That send re-enters
						// this handler and runs the branch below.
						_orbsManager.RefreshAllData();
						_orbsManager.Init();
						_sensorManager.RegisterForDataRecoveryNotification();
						Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorConnected);
						break;

					case SensorConnectionStateType.SensorConnected:
						// Sync is flagged on before the sensor registrations and reads that
						// follow.
						_syncController.IsSyncing = true;

						SensorMenuText = SensorName;
						DongleMenuText = string.Empty;
						SensorIconPath = "../Resources/Images/icon-connected.png";
						_coachVibrationsManager.RegisterToSensor(() => _analytics.Identify());
						// Coach durations arrive in seconds and are sent back to this type in
						// whole minutes. For example, 900 seconds becomes 15 and checks the
						// 15-minute item, while 600 becomes 10 and clears all four.
						_coachManager.RegisterToSensor(duration => Messenger.Default.Send<int, MainTopMenuViewModel>(duration / 60));
						_orbsManager.RegisterSensor();
						// Asks the sensor for its battery level and buzzer mode so the menu
						// reflects them; the battery value is applied in GetBatteryChargeValue's
						// callback.
						GetBatteryChargeValue();
						_sensorManager.GetBuzzerModeFromSensor();
						_sensorManager.IsSensorConnected = true;
						_orbsManager.StartTodayOrbs();
						_sensorManager.RegisterForCalibrationStatusUpdate(CalibrationCallback);
						ConnectSensorMenuVisibility = Visibility.Collapsed;
						DisconnectSensorMenuVisibility = Visibility.Visible;
						IsCoachMenuEnabled = true;

						// The link status is queried only when a user is signed in; otherwise
						// IsMyfitnesspalConnected keeps its previous value.
						var user = _currentUserManager.GetCurrentUser();
						if (user != null)
							_myfitnesspalManager.IsEmailConnectedToMfp(user.Email, delegate (bool isConnected)
							{
								IsMyfitnesspalConnected = isConnected;
							});
						break;

					case SensorConnectionStateType.SensorDisconnected:
						SensorMenuText = SensorName;
						DongleMenuText = string.Empty;
						SensorIconPath = "../Resources/Images/icon-notconnected.png";
						// Teardown order: first stop the orbs and coach registrations, then
						// disconnect and stop the sensor on the UI thread, then notify the tray
						// icon and swap the connect and disconnect items. The sensor step is
						// skipped when Application.Current is null.
						_orbsManager.StopTodayOrbs();
						_coachVibrationsManager.UnregisterToSensor();
						_coachManager.UnregisterToSensor();

						if (Application.Current != null)
						{
							// Dispatcher.Invoke blocks until the UI thread has run the delegate,
							// so the tray notification and menu changes below happen only after
							// the sensor is stopped.
							Application.Current.Dispatcher.Invoke(() =>
							{
								_sensorManager.DisconnectCurrentSensor();
								_sensorManager.Stop();
							});
						}

						Messenger.Default.Send<SensorStateType, TrayIconViewModel>(SensorStateType.Disconnected);
						ConnectSensorMenuVisibility = Visibility.Visible;
						DisconnectSensorMenuVisibility = Visibility.Collapsed;
						IsCoachMenuEnabled = false;
						_syncController.IsSyncing = false;
						break;

					case SensorConnectionStateType.SensorReconnecting:
						// Hides both the connect and disconnect items so neither can be chosen
						// during an attempt, and keeps sync flagged on.
						SensorMenuText = SensorSearchingName;
						DongleMenuText = string.Empty;
						SensorIconPath = "../Resources/Images/icon-reconnecting.png";
						ConnectSensorMenuVisibility = Visibility.Collapsed;
						DisconnectSensorMenuVisibility = Visibility.Collapsed;
						_syncController.IsSyncing = true;
						break;

					case SensorConnectionStateType.DongleDisconnected:
						// A missing dongle stops the orbs and shows the insert prompt. Unlike
						// SensorDisconnected, it does not unregister coaching, release the sensor
						// or change IsCoachMenuEnabled.
						SensorMenuText = string.Empty;
						DongleMenuText = DongleName;
						SensorIconPath = "../Resources/Images/icon-notconnected.png";
						_orbsManager.StopTodayOrbs();
						Messenger.Default.Send<SensorStateType, TrayIconViewModel>(SensorStateType.Disconnected);
						ConnectSensorMenuVisibility = Visibility.Visible;
						DisconnectSensorMenuVisibility = Visibility.Collapsed;
						_syncController.IsSyncing = false;
						break;
				}
			});

			Messenger.Default.Register<int>(this, delegate (int coachingSessionTime)
			{
				// Receives coaching lengths in minutes; only 5, 15, 60 and 240 map to a check
				// mark, and any other value clears all four. Every received value is also tracked
				// as a CoachChange event with its minutes.
				Is5MinutesCoachSessionSelected = coachingSessionTime == 5;
				Is15MinutesCoachSessionSelected = coachingSessionTime == 15;
				Is1HourCoachSessionSelected = coachingSessionTime == 60;
				Is4HoursCoachSessionSelected = coachingSessionTime == 240;
				_analytics.Track(AnalyticsTrackEventsType.CoachChange, new Dictionary<string, object> { { "Time", coachingSessionTime }});
			});
		}

		/// <summary>
		/// Refreshes IsMyfitnesspalConnected through the manager's callback for the signed-in user
		/// and does nothing when there is no current user.
		/// </summary>
		private void CheckMyfitnesspalConnection()
		{
			var user = _currentUserManager.GetCurrentUser();
			if (user != null)
				_myfitnesspalManager.IsEmailConnectedToMfp(user.Email,
					delegate (bool isConnected)
					{
						IsMyfitnesspalConnected = isConnected;
					});
		}

		/// <summary>
		/// Retries at most once per arming of _canRetryAutoConnect. It is called from the sensor
		/// result handler and the timeout timer callback, so it schedules AutoReconnectSensor back
		/// onto the UI thread.
		/// </summary>
		private void RetryAutoReconnectSensor()
		{
			if (!_canRetryAutoConnect)
			{
				return;
			}

			_canRetryAutoConnect = false;
			_log.DebugFormat("Retrying autoreconnect...");
			DispatcherHelper.CheckBeginInvokeOnUI(AutoReconnectSensor);
		}

		/// <summary>
		/// Schedules one reconnect attempt. It returns early when the sensor manager does not allow
		/// auto-reconnect, or when nobody is signed in, because the listener needs the user's
		/// hardware id, email and password. The attempt runs in a timer callback 2 seconds later.
		/// It registers the result handler before listening starts, so any result from the listener
		/// has a handler ready.
		/// </summary>
		private void AutoReconnectSensor()
		{
			_log.DebugFormat("AutoReconnectSensor()->CanAutoReconnect: {0}", _sensorManager.CanAutoReconnect);

			if (!_sensorManager.CanAutoReconnect)
			{
				return;
			}

			var user = _currentUserManager.GetCurrentUser();
			if (user == null)
			{
				return;
			}

			// The period is one hour, but the callback disposes the timer when it finishes, so
			// normally only the first tick runs.
			_autoReconnecTimer = new Timer(delegate (object p)
			{
				_sensorManager.RegisterSensorAutoConnectHandler(delegate (TalleRix.Core.LBSensor.LBConnectionResult result)
				{
					_log.DebugFormat(result.ToString());
					switch (result)
					{
						case TalleRix.Core.LBSensor.LBConnectionResult.Success:
							// Success cancels any pending 20-second timeout so it cannot later
							// report a disconnect. It then stops device-state notifications,
							// applies SensorConnected, restarts the orbs, tells the tray icon, and
							// sends the owner metadata to the sensor.
							_log.DebugFormat("Sensor back in range: {0}", result.ToString());
							if (_autoReconnecTimeoutTimer != null)
							{
								_autoReconnecTimeoutTimer.Dispose();
								_autoReconnecTimeoutTimer = null;
							}
							_sensorManager.UnregisterFromDeviceStateNotification();
							Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorConnected);
							_orbsManager.RegisterSensor();
							_orbsManager.StartTodayOrbs();
							_sensorManager.IsSensorConnected = true;
							Messenger.Default.Send<SensorStateType, TrayIconViewModel>(SensorStateType.Connected);
							_sensorManager.RegisterForDataSyncProgressUpdate();
							_sensorManager.SendOwnerMetadataToSensor(_currentUserManager.GetCurrentUser().OwnerMetadata);
							_sensorManager.RegisterForDataRecoveryNotification();
							break;
						case TalleRix.Core.LBSensor.LBConnectionResult.IncorrectSpeck:
						case TalleRix.Core.LBSensor.LBConnectionResult.Timeout:
						case TalleRix.Core.LBSensor.LBConnectionResult.Error:
							// Every failure result applies SensorDisconnected, which means full
							// teardown. It then disposes the attempt timer and tries once more
							// through the retry gate.
							_log.DebugFormat("Sensor back in range: {0}", result.ToString());
							_sensorManager.UnregisterFromDeviceStateNotification();
							Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
							if (_autoReconnecTimer != null)
							{
								_autoReconnecTimer.Dispose();
								_autoReconnecTimer = null;
							}
							RetryAutoReconnectSensor();
							break;
					}
						});

				if (Application.Current != null)
				{
					// The timer callback runs off the UI thread, so StartListeningForAutoReconnect
					// is called through the dispatcher. With no Application the attempt never
					// starts listening.
					Application.Current.Dispatcher.Invoke(() =>
					{
						_sensorManager.StartListeningForAutoReconnect(user.HardwareId, user.Email, user.Password,
							delegate ()
							{
								// Each call moves the menu to SensorReconnecting and restarts the
								// 20-second timeout. Any earlier timeout timer is disposed first,
								// so only one can be pending.
								Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorReconnecting);

								if (_autoReconnecTimeoutTimer != null)
								{
									_autoReconnecTimeoutTimer.Dispose();
									_autoReconnecTimeoutTimer = null;
								}

								// If the sensor is out of range, let's stop trying to reconnect and set as disconnected to avoid confusion.
								_autoReconnecTimeoutTimer = new Timer(delegate (object q)
								{
									// On expiry it stops device-state notifications, applies
									// SensorDisconnected, takes the gated retry, and then disposes
									// this timer so its one-hour period never repeats.
									_sensorManager.UnregisterFromDeviceStateNotification();
									Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
									RetryAutoReconnectSensor();

									if (_autoReconnecTimeoutTimer != null)
									{
										_autoReconnecTimeoutTimer.Dispose();
										_autoReconnecTimeoutTimer = null;
									}

								}, null, new TimeSpan(0, 0, 20) /*Wait 20 seconds*/, new TimeSpan(1, 0, 0));
							});
					});
				}

				// Disposing a System.Threading.Timer from inside its own callback is allowed and
				// prevents further ticks.
				if (_autoReconnecTimer != null)
				{
					_autoReconnecTimer.Dispose();
					_autoReconnecTimer = null;
				}

			}, null, new TimeSpan(0, 0, 2) /*Wait 2 seconds*/, new TimeSpan(1, 0, 0));
		}

		private void GetBatteryChargeValue()
		{
			// Treats charge as a fraction of full, rounds half up and caps at 100. For example,
			// 0.874 gives 87.9 and then 87, 0.876 gives 88.1 and then 88, and 1.02 gives 102.5 and
			// is capped to 100.
			_sensorManager.GetBatteryState(delegate (double charge, double temperature, bool charging)
			{
				BatteryPercent = (int)(Math.Min((100 * charge) + 0.5, 100));
			});
		}
		#endregion

		#region Methods
		private void StartCoach()
		{
			// A firmware update takes priority: the coach is refused with a message before the
			// connection flag is even consulted.
			if (_sensorManager.IsFirmwareUpdating)
			{
				_dialog.ShowMessage(Resources.FirmwareUpdateInProgressText, Resources.FirmwareUpdateInProgressTitle);
				return;
			}

			// IsCoachMenuEnabled is set by the connection-state and navigation handlers; when it
			// is false, the user gets the not-connected message instead of navigation.
			if (IsCoachMenuEnabled)
			{
				Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.Coach);
			}
			else
			{
				_dialog.ShowMessage(Resources.CoachLiftNotConnectedText, Resources.CoachLiftNotConnectedTitle);
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Every property setter here returns early on an equal value, so PropertyChanged fires
		/// only on real changes; this also keeps echoed messages from raising repeated
		/// notifications.
		/// </summary>
		public string DongleMenuText
		{
			get
			{
				return _dongleMenuText;
			}

			set
			{
				if (value == _dongleMenuText)
				{
					return;
				}

				_dongleMenuText = value;
				OnPropertyChanged();
			}
		}

		public string SensorMenuText
		{
			get
			{
				return _sensorMenuText;
			}

			set
			{
				if (value == _sensorMenuText)
				{
					return;
				}

				_sensorMenuText = value;
				OnPropertyChanged();
			}
		}

		public string SensorIconPath
		{
			get
			{
				return _sensorIconPath;
			}

			set
			{
				if (value == _sensorIconPath)
				{
					return;
				}

				_sensorIconPath = value;
				OnPropertyChanged();
			}
		}

		public bool CanInteract
		{
			get { return _canInteract; }
			set
			{
				if (value.Equals(_canInteract))
				{
					return;
				}

				_canInteract = value;
				OnPropertyChanged();
			}
		}

		public bool IsTopMost
		{
			get { return _isTopMost; }
			set
			{
				if (value.Equals(_isTopMost))
				{
					return;
				}

				_isTopMost = value;
				OnPropertyChanged();
			}
		}

		public bool IsMyfitnesspalConnected
		{
			get { return _isMyfitnesspalConnected; }
			set
			{
				if (value.Equals(_isMyfitnesspalConnected))
				{
					return;
				}

				_isMyfitnesspalConnected = value;
				OnPropertyChanged();
			}
		}

		public bool IsOrbViewSelected
		{
			get { return _isOrbViewSelected; }
			set
			{
				if (value.Equals(_isOrbViewSelected))
				{
					return;
				}

				_isOrbViewSelected = value;
				OnPropertyChanged();
			}
		}

		public bool IsHourByHourViewSelected
		{
			get { return _isHourByHourViewSelected; }
			set
			{
				if (value.Equals(_isHourByHourViewSelected))
				{
					return;
				}

				_isHourByHourViewSelected = value;
				OnPropertyChanged();
			}
		}

		public bool IsCoachViewSelected
		{
			get { return _isCoachViewSelected; }
			set
			{
				if (value.Equals(_isCoachViewSelected))
				{
					return;
				}

				_isCoachViewSelected = value;
				OnPropertyChanged();
			}
		}

		public bool IsCoachMenuEnabled
		{
			get { return _isCoachMenuEnabled; }
			set
			{
				if (value.Equals(_isCoachMenuEnabled))
				{
					return;
				}

				_isCoachMenuEnabled = value;
				OnPropertyChanged();
			}
		}

		public int BatteryPercent
		{
			get
			{
				return _batteryPercent;
			}

			set
			{
				if (value == _batteryPercent)
				{
					return;
				}

				_batteryPercent = value;
				OnPropertyChanged();
			}
		}

		public bool IsBuzzOnceModeSelected
		{
			get { return _isBuzzOnceModeSelected; }
			set
			{
				if (value.Equals(_isBuzzOnceModeSelected))
				{
					return;
				}

				_isBuzzOnceModeSelected = value;
				OnPropertyChanged();
			}
		}

		public bool IsPulseModeSelected
		{
			get { return _isPulseModeSelected; }
			set
			{
				if (value.Equals(_isPulseModeSelected))
				{
					return;
				}

				_isPulseModeSelected = value;
				OnPropertyChanged();
			}
		}

		public bool Is5MinutesCoachSessionSelected
		{
			get { return _is5MinutesCoachSessionSelected; }
			set
			{
				if (value.Equals(_is5MinutesCoachSessionSelected))
				{
					return;
				}

				_is5MinutesCoachSessionSelected = value;
				OnPropertyChanged();
			}
		}

		public bool Is15MinutesCoachSessionSelected
		{
			get { return _is15MinutesCoachSessionSelected; }
			set
			{
				if (value.Equals(_is15MinutesCoachSessionSelected))
				{
					return;
				}

				_is15MinutesCoachSessionSelected = value;
				OnPropertyChanged();
			}
		}

		public bool Is1HourCoachSessionSelected
		{
			get { return _is1HourCoachSessionSelected; }
			set
			{
				if (value.Equals(_is1HourCoachSessionSelected))
				{
					return;
				}

				_is1HourCoachSessionSelected = value;
				OnPropertyChanged();
			}
		}

		public bool Is4HoursCoachSessionSelected
		{
			get { return _is4HoursCoachSessionSelected; }
			set
			{
				if (value.Equals(_is4HoursCoachSessionSelected))
				{
					return;
				}

				_is4HoursCoachSessionSelected = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Changed through the message handler and also directly by the orbs manager event
		/// handlers; only the message path runs the side effects that go with a new state.
		/// </summary>
		public SensorConnectionStateType SensorConnectionState
		{
			get
			{
				return _sensorConnectionState;
			}

			set
			{
				if (value == _sensorConnectionState)
				{
					return;
				}

				_sensorConnectionState = value;
				OnPropertyChanged();
			}
		}

		public Visibility ConnectSensorMenuVisibility
		{
			get { return _connectSensorMenuVisibility; }
			set
			{
				if (value.Equals(_connectSensorMenuVisibility))
				{
					return;
				}

				_connectSensorMenuVisibility = value;
				OnPropertyChanged();
			}
		}

		public Visibility DisconnectSensorMenuVisibility
		{
			get { return _disconnectSensorMenuVisibility; }
			set
			{
				if (value.Equals(_disconnectSensorMenuVisibility))
				{
					return;
				}

				_disconnectSensorMenuVisibility = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Most commands forward to AppManager through messages addressed to its type; only some
		/// are gated by CanInteract.
		/// </summary>
		public RelayCommand ConnectSensorCommand
		{
			get
			{
				return _connectSensorCommand ??
						(_connectSensorCommand = new RelayCommand(() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowLinkWindow)));
			}
		}

		public RelayCommand ShowAboutWindowCommand
		{
			get
			{
				return _showAboutWindowCommand ??
						(_showAboutWindowCommand = new RelayCommand(() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowAboutWindow)));
			}
		}

		public RelayCommand SupportLinkCommand
		{
			get
			{
				return _supportLinkCommand ??
						(_supportLinkCommand = new RelayCommand(() =>
						{
							// The click is tracked before the support page is opened through the
							// shell.
							_analytics.Page(AnalyticsPageEventsType.SupportLiftSoftwareLinkClicked);
							Process.Start("http://www.vendor.example/lift-app-support-win/");
						})
						);
			}
		}

		public RelayCommand OrbViewCommand
		{
			get
			{
				return _orbViewCommand ??
						(_orbViewCommand = new RelayCommand(
							() =>
							{
								Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.Main);
							},
							() => CanInteract));
			}
		}

		public RelayCommand HourByHourViewCommand
		{
			get
			{
				return _hourByHourViewCommand ??
						(_hourByHourViewCommand = new RelayCommand(
							() =>
							{
								Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.HourByHour);
							},
							() => CanInteract));
			}
		}

		public RelayCommand CoachViewCommand
		{
			get
			{
				// Shares StartCoach with the NotificationMessage handler, so both entry points
				// apply the same firmware and connection checks.
				return _coachViewCommand ??
						(_coachViewCommand = new RelayCommand(StartCoach, () => CanInteract));
			}
		}

		public RelayCommand ExitCommand
		{
			get
			{
				return _exitCommand ??
						(_exitCommand = new RelayCommand(
					() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ExitApplication), () => CanInteract));
			}
		}

		public RelayCommand SignoutCommand
		{
			get
			{
				// Sign-out runs only after confirmation and after ClientDataSourceTerminate calls
				// back. The email is logged before CurrentUserData is cleared, and the persisted
				// orb data is wiped and saved before the user data is. SensorDisconnected then
				// tears the sensor down before the app switches to onboarding at its initial page.
				return _signoutCommand ??
						(_signoutCommand = new RelayCommand(
							() => _dialog.ShowConfirm("Do you really want to Sign Out ?", "Sign Out ?", confirmation =>
							{
								if (!confirmation)
								{
									return;
								}

								_sensorManager.ClientDataSourceTerminate(() =>
								{
									_log.InfoFormat("Signed Out. (Email:{0})", _currentUserManager.GetCurrentUser().Email);

									_syncController.AreTodayOrbsDisplayed = false;
									_syncController.IsSyncing = false;

									_orbsManager.TodayOrbs.PostureOrb.ResetValues();
									_orbsManager.TodayOrbs.ActivityOrb.ResetValues();
									Settings.Default.CurrentOrbsData = string.Empty;
									Settings.Default.Save();

									Messenger.Default.Send<NotificationMessage, MainViewModel>(new NotificationMessage(string.Empty));
									Settings.Default.CurrentUserData = string.Empty;
									Settings.Default.Save();

									// The locator is looked up by resource key; if the key is
									// missing or holds another type, the onboarding flag is left
									// unchanged.
									var locator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
									if (locator != null)
									{
										locator.AppManager.IsOnboardingCompleted = false;
									}

									Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
									Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.SwitchToOnbloarding);
									Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation{OnboardingNavigationType = NewOnboardingNavigationType.Initial, TransitionType = TransitionType.SlideReverse});
								});
							})));
			}
		}

		public RelayCommand SetTopMostCommand
		{
			get
			{
				return _setTopMostCommand ??
						(_setTopMostCommand = new RelayCommand(
							delegate
							{
								// Broadcasts the current _isTopMost to the tray icon as 1 or 0,
								// and as a bool to this view model, the main window view model and
								// the window. The copy sent to this type reaches the
								// Register<bool> handler above.
								Messenger.Default.Send<int, TrayIconViewModel>(_isTopMost ? 1 : 0);
								Messenger.Default.Send<bool, MainTopMenuViewModel>(_isTopMost);
								Messenger.Default.Send<bool, MainWindowViewModel>(_isTopMost);
								Messenger.Default.Send<bool, Windows.MainWindow>(_isTopMost);
							}));
			}
		}

		public RelayCommand ShowPersonalizeWindowCommand
		{
			get
			{
				return _showPersonalizeWindowCommand ??
						(_showPersonalizeWindowCommand = new RelayCommand(() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowPersonalizeWindow)));
			}
		}

		public RelayCommand ShowChangePasswordCommand
		{
			get
			{
				return _showChangePasswordCommand ??
						(_showChangePasswordCommand = new RelayCommand(() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowChangePasswordWindow)));
			}
		}

		public RelayCommand ShowChangeGoalsCommand
		{
			get
			{
				return _showChangeGoalsCommand ??
						(_showChangeGoalsCommand = new RelayCommand(() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowChangeGoalsWindow)));
			}
		}

		public RelayCommand ShowLearnCommand
		{
			get
			{
				return _showLearnCommand ??
						(_showLearnCommand = new RelayCommand(() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowLearnWindow)));
			}
		}

		public RelayCommand ShowPostureAlertCommand
		{
			get
			{
				return _showPostureAlertCommand ??
						(_showPostureAlertCommand = new RelayCommand(() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowPostureAlertWindow)));
			}
		}

		public RelayCommand MyFitnessPalCommand
		{
			get
			{
				return _myFitnessPalCommand ?? (
					_myFitnessPalCommand = new RelayCommand(() =>
					{
						// Checks run in order: internet connection, then signed-in user, then link
						// state. A linked account is unlinked only after confirmation. Otherwise
						// the link window is requested, and the status is queried once that send
						// returns, with a message for either outcome.
						if (!NetworkHelper.CheckForInternetConnection())
						{
							MessageBox.Show("No Internet connection found. Please check if you are connected and try again..");
							return;
						}

						var user = _currentUserManager.GetCurrentUser();
						if (user == null)
						{
							return;
						}

						if (IsMyfitnesspalConnected)
						{
							_dialog.ShowConfirm("Do you want to unlink your MyFitnessPal account with QuaveRia?", "Unlink MyFitnessPal?", delegate (bool confirm)
							{
								if (!confirm)
								{
									return;
								}

								_myfitnesspalManager.DisconnectEmailToMfp(user.Email, delegate	()
								{
									IsMyfitnesspalConnected = false;
								});
							});
							return;
						}

						Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowMyFitnessPalWindow);
						_myfitnesspalManager.IsEmailConnectedToMfp(user.Email, delegate (bool isConnected)
						{
							IsMyfitnesspalConnected = isConnected;

							if (isConnected)
							{
								_dialog.ShowMessage("You're now connected to MyFitnessPal!", "Connected to MyFitnessPal");
							}
							else
							{
								_dialog.ShowMessage("Connection failed. Please try again.", "Connection fail");
							}
						});
					}));
			}
		}

		public RelayCommand DisconnectSensorCommand
		{
			get
			{
				return _disconnectSensorCommand ??
						(_disconnectSensorCommand = new RelayCommand(() => _dialog.ShowConfirm("Do you want to unlink your QuaveRia ?", "Unlink QuaveRia ?", confirmation =>
						{
							// After confirmation, applies SensorDisconnected for full teardown and
							// returns the main window to the Main view.
							if (confirmation)
							{
								Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
								Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.Main);
							}
						})));
			}
		}

		public RelayCommand SetPulseModeCommand
		{
			get
			{
				// Only writes the mode to the sensor; the check marks change only in the
				// SensorModeReceived handler, not here.
				return _setPulseModeCommand ??
						(_setPulseModeCommand = new RelayCommand(() => _sensorManager.SetBuzzerModeOnSensor(TalleRix.Core.LBSensor.BuzzerMode.BuzzerModeCoach)));
			}
		}

		public RelayCommand SetBuzzOnceModeCommand
		{
			get
			{
				return _setBuzzOnceModeCommand ??
						(_setBuzzOnceModeCommand = new RelayCommand(() => _sensorManager.SetBuzzerModeOnSensor(TalleRix.Core.LBSensor.BuzzerMode.BuzzerModeMoveToGood)));
			}
		}

		public RelayCommand Set5MinutesCommand
		{
			get
			{
				// Lengths are passed in seconds: 5 * 60 = 300, 15 * 60 = 900, 60 * 60 = 3600 and 4
				// * 60 * 60 = 14400.
				return _set5MinutesCommand ??
						(_set5MinutesCommand = new RelayCommand(() => SetNewSessionLength(5 * 60)));
			}
		}

		public RelayCommand Set15MinutesCommand
		{
			get
			{
				return _set15MinutesCommand ??
						(_set15MinutesCommand = new RelayCommand(() => SetNewSessionLength(15 * 60)));
			}
		}

		public RelayCommand Set1HourCommand
		{
			get
			{
				return _set1HourCommand ??
						(_set1HourCommand = new RelayCommand(() => SetNewSessionLength(60 * 60)));
			}
		}

		public RelayCommand Set4HoursCommand
		{
			get
			{
				return _set4HoursCommand ??
						(_set4HoursCommand = new RelayCommand(() => SetNewSessionLength(4 * 60 * 60)));
			}
		}

		public RelayCommand AlignCommand
		{
			get
			{
				return _alignCommand ?? (
					_alignCommand = new RelayCommand(
									() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowAlignWindow),
									() => CanInteract));
			}
		}

		public RelayCommand CoachVibrationsCommand
		{
			get
			{
				return _coachVibrationsCommand ?? (
					_coachVibrationsCommand = new RelayCommand(
						() => Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowCoachVibrations),
						() => CanInteract));
			}
		}

		public RelayCommand ReferralsCommand
		{
			get
			{
				return _referralsCommand ?? (
					_referralsCommand = new RelayCommand(() =>
					{
						_analytics.Track(AnalyticsTrackEventsType.LiftPromotionViewed);
						var email = Uri.EscapeDataString(_currentUserManager.GetCurrentUser().Email);

						Process.Start(string.Format("https://www.vendor.example/referrals?email={0}", email));
					}));
			}
		}
		#endregion

		#region Private member
		private void SetNewSessionLength(int lengthSeconds)
		{
			// Tracks the length in minutes (300 gives 5), writes it to the sensor, forwards the
			// seconds to CoachExplanationViewModel, and then reads the current session back. From
			// that reply the coach end time becomes now plus duration seconds. Duration / 60 is
			// sent to this type, so the check marks follow what the sensor reports: a reported
			// 14400 checks the 4-hour item.
			_analytics.Track(AnalyticsTrackEventsType.CoachChange, new Dictionary<string, object> { { "Time", lengthSeconds / 60 } });
			_sensorManager.SetBuzzerSessionLengthOnSensor(lengthSeconds);
			Messenger.Default.Send<int, CoachExplanationViewModel>(lengthSeconds);
			_sensorManager.GetCurrentBuzzerSession(delegate (bool active, int duration, int remaining, int tgood)
			{
				_coachManager.EndSessionDate = DateTime.Now.AddSeconds(duration);
				Messenger.Default.Send<int, MainTopMenuViewModel>(duration / 60);
			});
		}

		private void CalibrationCallback(TalleRix.Core.LBSensor.CalibrationStatus calibrationStatus)
		{
			// Only a Good calibration is tracked, tagged with the local hour; every other status
			// is ignored.
			if (calibrationStatus != TalleRix.Core.LBSensor.CalibrationStatus.Good)
			{
				return;
			}

			_analytics.Track(AnalyticsTrackEventsType.OnboardingAlignmentSuccess, new Dictionary<string, object> { { "Hour", DateTime.Now.Hour } });
		}
		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// Copying the delegate to a local first means a handler removed on another thread
			// between the null check and the call cannot cause a null reference.
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
	}
}
