/*
 * Coordinates the main window. It swaps the displayed page when navigation messages arrive,
 * follows dongle and sensor connection state, and passes that state to the top menu, tray icon and
 * popup view models over the MvvmLight messenger. The constructor wires every handler. When no
 * sensor is connected yet, it starts InitSensorAsync, which initializes the sensor manager and
 * schedules an autoconnect attempt and a 25-second cutoff timer. Autoconnect results return
 * through AutoConnectResponseDelegate, which may schedule a retry through RetryAutoConnect. A
 * one-minute timer restarts the day's orbs after the date changes, and an install event from the
 * orbs manager starts a confirm-and-update flow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using static TalleRix.Core.LBSensor;
using static TalleRix.Core.LBSensorManager;
using static TalleRix.Core.LBSensorProperties;
using static TalleRix.Globals.LBConstants;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using log4net;

namespace QuaveRia.Wpf.ViewModels
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        #region private members

        private bool _canInteract;
        private MainNavigationBaseViewModel _currentViewModel;
        private readonly ILog _log;

        private Dictionary<MainNavigationType, MainNavigationBaseViewModel> _navigationDictionary;
        private readonly ISensorManager _sensorManager;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly IOrbsManager _orbsManager;
        private readonly IDialog _dialog;
        private readonly ICoachManager _coachManager;
        private readonly IThresholdManager _thresholdManager;
        private readonly ISyncController _syncController;
        private readonly IAnalytics _analytics;

        /// <summary>
        /// Last dongle state seen. It starts true and flips only on a real transition, so repeated
        /// DongleStateChanged events with the same value send nothing. It also decides whether a
        /// lost connection is reported as SensorDisconnected or DongleDisconnected.
        /// </summary>
        private bool _isDonglePoweredOn;
        private bool _isTopMost;
        private Timer _midnightTimer;
        /// <summary>
        /// Both autoconnect timers dispose themselves at the end of their callback. Re-arming one
        /// disposes the pending instance first.
        /// </summary>
        private Timer _autoconnectTimer;
        private Timer _stopAutoconnectTimer;
        /// <summary>
        /// Calendar date the orbs were last started for; the midnight timer compares it with
        /// today's date.
        /// </summary>
        private DateTime _previousDate;
        /// <summary>
        /// Set when InitSensorAsync succeeds and cleared by RetryAutoConnect, so a failed
        /// connection result triggers a retry only while it is still set.
        /// </summary>
        private bool _canRetryAutoconnect;

        #endregion
        public MainWindowViewModel(ISensorManager sensorManager, IOrbsManager orbsManager, IDialog dialog,
            ICurrentUserManager currentUserManager,
            ICoachManager coachManager, IThresholdManager thresholdManager, ISyncController syncController, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _orbsManager = orbsManager;
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _coachManager = coachManager;
            _thresholdManager = thresholdManager;
            _syncController = syncController;
            _analytics = analytics;

            CanInteract = true;
            _isDonglePoweredOn = true;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _previousDate = DateTime.Now.Date;
            InitNavigationDictionary();
            // Requires InitNavigationDictionary to have filled the dictionary; if the
            // ViewModelLocator resource is missing, the dictionary stays null and this indexer
            // throws.
            CurrentViewModel = _navigationDictionary[MainNavigationType.Main];

            Messenger.Default.Send<MainNavigationType, MainTopMenuViewModel>(MainNavigationType.Main);

            Messenger.Default.Register(this, true, (MainNavigationType type) =>
            {
                // Compared before the Coach redirect below. So a Coach request while
                // CoachExplanation is shown still runs Leave and Activate on that same page.
                if (_navigationDictionary[type] == CurrentViewModel) return;
                _log.DebugFormat("Navigation to: {0} ", type);
                // Leaving the main page tells the sync controller that today's orbs are no longer
                // displayed.
                if (type != MainNavigationType.Main)
                    _syncController.AreTodayOrbsDisplayed = false;
                if (type == MainNavigationType.Coach && !_coachManager.IsCoachingSessionActive)
                {
                    type = MainNavigationType.CoachExplanation;
                }
                // The old page leaves before the new one becomes current and is activated. Both
                // menus then receive the final type, which after a redirect is CoachExplanation
                // rather than Coach.
                CurrentViewModel.Leave();
                CurrentViewModel = _navigationDictionary[type];
                _navigationDictionary[type].Activate();

                Messenger.Default.Send<MainNavigationType, MainTopMenuViewModel>(type);
                Messenger.Default.Send<MainNavigationType, MainMenuViewModel>(type);
            });

            // Any bool message sent to this recipient sets the window's topmost flag.
            Messenger.Default.Register(this, true, (bool isTopMost) => { IsTopMost = isTopMost; });

            _sensorManager.DongleStateChanged += (sender, isDongleConnected) =>
            {
                // Only transitions act. When the dongle returns, the sensor is reported
                // disconnected and the top menu is asked to auto-reconnect. When the dongle is
                // removed, the dongle is reported disconnected.
                if (isDongleConnected)
                {
                    if (!_isDonglePoweredOn)
                    {
                        _isDonglePoweredOn = true;
                        Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
                        Messenger.Default.Send<AutoReconnectSensorMessage, MainTopMenuViewModel>(new AutoReconnectSensorMessage());
                    }
                }
                else
                {
                    if (_isDonglePoweredOn)
                    {
                        _isDonglePoweredOn = false;
                        Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.DongleDisconnected);
                    }
                }
            };

            // Ticks once a minute on a thread-pool thread, first after one minute. When the date
            // has moved past _previousDate, for example at 00:00:30 with yesterday stored, the
            // orbs data is refreshed and today's orbs are restarted once for the new day.
            _midnightTimer = new Timer(state =>
            {
                DateTime now = DateTime.Now;
                if (now.Date > _previousDate)
                {
                    _previousDate = DateTime.Now.Date;
                    _orbsManager.RefreshAllData();
                    _orbsManager.StartTodayOrbs();
                }
            }, null, new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0));

            _sensorManager.CanFirmwareBeUpdated = true;
            _sensorManager.CanAutoReconnect = true;
            // Without a connected sensor, the full startup runs: the top menu gets a
            // MyfitnesspalMessage, InitSensorAsync starts unawaited, and Identify is called on
            // analytics.
            if (!_sensorManager.IsSensorConnected)
            {
                Messenger.Default.Send<MyfitnesspalMessage, MainTopMenuViewModel>(new MyfitnesspalMessage());

                InitSensorAsync();

                _analytics.Identify();
            }
            else
            {
                // With a sensor already connected, initialization is skipped; only the dongle flag
                // and the orbs are brought up to date and the current state is reported.
                _isDonglePoweredOn = _sensorManager.IsDongleConnected;
                _orbsManager.Init();
                Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(_isDonglePoweredOn ? SensorConnectionStateType.SensorConnected : SensorConnectionStateType.DongleDisconnected);
            }

            _orbsManager.InstallNewApplication += (sender, filePath) => UpdateAppVersion(filePath);
        }
        #region private helpers

        /// <summary>
        /// Called on the UI thread through Dispatcher.Invoke from the autoconnect timer. Without a
        /// current user, no attempt is made and no result callback follows.
        /// </summary>
        private void AutoconnectSensor()
        {
            CurrentUser user = _currentUserManager.GetCurrentUser();
            if (user == null) return;
            _sensorManager.AutoConnectToSensor(user.HardwareId, user.Email, user.Password,
                AutoConnectResponseDelegate);
        }

        private void AutoConnectResponseDelegate(LBConnectionResult connectionResult)
        {
            _log.DebugFormat("AutoConnectResponseDelegate connectionResult:{0}", connectionResult);
            switch (connectionResult)
            {
                case LBConnectionResult.ConnectionBusy:
                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorReconnecting);
                    break;
                // On success, device-state monitoring from the timer is dropped, sync-progress and
                // recovery notifications are registered, owner metadata is sent and thresholds are
                // loaded. Disposing the stop timer keeps its 25-second check from later reporting
                // a disconnect.
                case LBConnectionResult.Success:
                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorConnected);
                    Messenger.Default.Send<SensorStateType, TrayIconViewModel>(SensorStateType.Connected);
					_sensorManager.UnregisterFromDeviceStateNotification();
                    _sensorManager.RegisterForDataSyncProgressUpdate();
                    _sensorManager.SendOwnerMetadataToSensor(_currentUserManager.GetCurrentUser().OwnerMetadata);
					_sensorManager.RegisterForDataRecoveryNotification();                    
                    _thresholdManager.InitThresholds();
                    if (_stopAutoconnectTimer != null)
                    {
                        _stopAutoconnectTimer.Dispose();
                        _stopAutoconnectTimer = null;
                    }
                    break;
				// Each listed failure removes the device-state callback, reports the sensor
				// disconnected, and retries only while _canRetryAutoconnect is set. Other results
				// are only logged.
				case LBConnectionResult.ConnectionFailed:
                case LBConnectionResult.OslInitFailed:
				case LBConnectionResult.FailedToGetCurrentUser:
				case LBConnectionResult.DeviceOffChargeMinLevel:
                    _sensorManager.UnregisterFromDeviceStateNotification();
                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
                    if (_canRetryAutoconnect)
                    {
                        RetryAutoConnect();
                    }
                    break;
            }
        }

        private async void InitSensorAsync()
        {
            // Returns at once in the XAML designer, so design-time rendering never touches the
            // sensor.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                return;

            // Interaction is disabled for as long as InitAsync is pending.
            CanInteract = false;
            var res = await _sensorManager.InitAsync(false);
            CanInteract = true;

            switch (res)
            {
                case StatusCodes.SUCCESS:
                    // On success, the data source and orbs are prepared, an autoconnect attempt is
                    // scheduled 1 s later with retry allowed, and the 25-second stop timer is
                    // armed.
                    var user = _currentUserManager.GetCurrentUser();
                    _sensorManager.InitDataSource(user.Email, user.Password, user.SensorId);
                    _orbsManager.Init();
                    _sensorManager.RegisterForDataRecoveryNotification();                    
                    _isDonglePoweredOn = _sensorManager.IsDongleConnected;
                    // Reconnecting is shown while the dongle is present, because the autoconnect
                    // timer is about to try. Without the dongle, the popup view model is sent
                    // true.
                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(_isDonglePoweredOn
                        ? SensorConnectionStateType.SensorReconnecting
                        : SensorConnectionStateType.DongleDisconnected);

                    if (!_isDonglePoweredOn)
                    {
                        Messenger.Default.Send<bool, PopupWindowViewModel>(true);
                    }
                    
                    _canRetryAutoconnect = true;
                    InitAutoconnnectTimer(1, true);
                    InitStopAutoconnnectTimer();
                    break;
                // A missing dongle ends the program: the message is shown, then the application
                // shuts down. Other status codes take no action.
                case StatusCodes.DONGLE_NOT_FOUND:
                    _dialog.ShowMessage(Properties.Resources.InitSensorFailedText, Properties.Resources.InitSensorFailedTitle);
                    Application.Current.Shutdown();
                    break;
            }
        }

        private void RetryAutoConnect()
        {
            // Clears the flag before scheduling. The retry waits 2 s and passes retryIfFailed
            // false, so a disconnect during the retry is reported instead of retried again.
            _canRetryAutoconnect = false;
            InitAutoconnnectTimer(2, false);
        }

        /// <summary>
        /// Replaces any pending autoconnect timer. The callback registers for device-state changes,
        /// runs AutoconnectSensor on the UI thread, then disposes its own timer, so the one-hour
        /// period gives no second tick once the first tick completes.
        /// </summary>
        private void InitAutoconnnectTimer(int delayBeforStart, bool retryIfFailed)
        {
            if (_autoconnectTimer != null)
            {
                _autoconnectTimer.Dispose();
                _autoconnectTimer = null;
            }

            _autoconnectTimer = new Timer(state =>
            {
                _sensorManager.RegisterForDeviceStateNotifications(currentState =>
                {
                    // Only Disconnected acts, and the callback unregisters itself first so later
                    // state changes do nothing. With retryIfFailed the disconnect leads to
                    // RetryAutoConnect; otherwise the final state is reported, taking the dongle
                    // into account.
                    if (currentState != State.Disconnected) return;
                    
                    _sensorManager.UnregisterFromDeviceStateNotification();                        

                    if (retryIfFailed)
                    {
                        RetryAutoConnect();
                        return;
                    }

                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(_isDonglePoweredOn ? SensorConnectionStateType.SensorDisconnected : SensorConnectionStateType.DongleDisconnected);
                });
                // Registration happens before the connect is dispatched, so a disconnect during
                // the attempt is already observed. With no Application.Current, the connect is
                // skipped.
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.Invoke(AutoconnectSensor);
                }

                if (_autoconnectTimer != null)
                {
                    _autoconnectTimer.Dispose();
                    _autoconnectTimer = null;
                }
            }, null, new TimeSpan(0, 0, delayBeforStart), new TimeSpan(1, 0, 0));
        }

        /// <summary>
        /// Sets a 25-second deadline for the whole autoconnect sequence. If the sensor is still not
        /// connected by then, device-state monitoring stops and the disconnect is reported. A
        /// successful connection disposes this timer before it fires.
        /// </summary>
        private void InitStopAutoconnnectTimer()
        {
            if (_stopAutoconnectTimer != null)
            {
                _stopAutoconnectTimer.Dispose();
                _stopAutoconnectTimer = null;
            }

            _stopAutoconnectTimer = new Timer(state =>
            {
                _sensorManager.UnregisterFromDeviceStateNotification();
                if (!_sensorManager.IsSensorConnected)
                {
                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(_isDonglePoweredOn ? SensorConnectionStateType.SensorDisconnected : SensorConnectionStateType.DongleDisconnected);
                }
                if (_stopAutoconnectTimer != null)
                {
                    _stopAutoconnectTimer.Dispose();
                    _stopAutoconnectTimer = null;
                }
            }, null, new TimeSpan(0, 0, 25), new TimeSpan(1, 0, 0));
		}

		private void InitNavigationDictionary()
        {
            // Page view models come from the application-level ViewModelLocator resource; if that
            // resource is missing or of another type, the dictionary is left unset.
            var locator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            if (locator == null) return;
            _navigationDictionary = new Dictionary<MainNavigationType, MainNavigationBaseViewModel>
            {
                {MainNavigationType.Main, locator.Main},
                {MainNavigationType.Coach, locator.Coach},
                {MainNavigationType.HourByHour, locator.HourByHour},
                {MainNavigationType.CoachExplanation, locator.CoachExplanation},
            };
        }

        #endregion

        #region public properties
        public MainNavigationBaseViewModel CurrentViewModel
        {
            get { return _currentViewModel; }
            set
            {
                if (value == _currentViewModel) return;
                _currentViewModel = value;
                OnPropertyChanged();
            }
        }

        public bool IsTopMost
        {
            get { return _isTopMost; }
            set
            {
                if (value.Equals(_isTopMost)) return;
                _isTopMost = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// False while InitSensorAsync awaits sensor initialization. Like the other properties,
        /// assigning an equal value raises no PropertyChanged.
        /// </summary>
        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                if (value.Equals(_canInteract)) return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }
        #endregion

        /// <summary>
        /// Runs when the orbs manager raises InstallNewApplication with an installer path.
        /// Declining the confirm does nothing.
        /// </summary>
        private void UpdateAppVersion(string filePath)
        {
            _dialog.ShowConfirm("A new version of QuaveRia is available. Do you want to install it ?", "New version available", confirm =>
            {
                if (!confirm)
                {
                    return;
                }

                _log.InfoFormat("New Version: App version updating");

                // CodeBase is a file URI, so AbsolutePath is percent-encoded. Unescaping turns %20
                // back into spaces before the directory is taken.
                string executablePath = new Uri(Assembly.GetExecutingAssembly().CodeBase).AbsolutePath;
                executablePath = Uri.UnescapeDataString(executablePath);
                string directory = System.IO.Path.GetDirectoryName(executablePath);

                if (directory == null)
                {
                    _log.WarnFormat("New Version: couldn't find QuaveRia current folder: {0}", executablePath);
                    return;
                }

                // The update runs through scripts\LiftSetup.bat next to the executable. If the
                // script is missing, the update is abandoned and the app keeps running.
                string batchPath = System.IO.Path.Combine(directory, @"scripts\LiftSetup.bat");
                if (!System.IO.File.Exists(batchPath))
                {
                    _log.DebugFormat("New Version: couldn't find batch setup : {0}", batchPath);
                    return;
                }

                _log.DebugFormat("Starting QuaveRiaSetup.exe directory:{0} filename:{1}",
                    System.IO.Path.GetDirectoryName(filePath), System.IO.Path.GetFileName(filePath));

                // The arguments are the installer's quoted directory and its bare file name. For
                // example, C:\Downloads\Setup.exe gives "C:\Downloads" Setup.exe.
                string batchParam = String.Format("\"{0}\" {1}", System.IO.Path.GetDirectoryName(filePath),
                    System.IO.Path.GetFileName(filePath));

                // The script is started, then the app shuts down without waiting for it.
                System.Diagnostics.Process.Start(batchPath, batchParam);
                Application.Current.Shutdown();
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
