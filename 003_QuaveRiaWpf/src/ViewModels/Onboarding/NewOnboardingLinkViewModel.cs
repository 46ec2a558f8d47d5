/*
 * Runs the sensor-pairing screen of onboarding as a small state machine, where SwitchDisplay turns
 * each LinkStep into a title, text, button label and image visibility. Activate resets the screen
 * and, after a short delay, may start pairing, and the Link, Relink and Back commands step through
 * the same path. StartListening registers callbacks with the sensor manager, starts listening and
 * arms a timeout timer. SensorAutoConnectCallback then either stores the sensor identity and
 * finishes, shows an error, or offers to erase a sensor owned by someone else. Thread-pool timer
 * callbacks and sensor callbacks share the timer fields and flags with the commands, so timers are
 * disposed and nulled before being replaced.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using TalleRix.Core;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.Windows;
using Application = System.Windows.Application;
using Timer = System.Threading.Timer;

namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    public class NewOnboardingLinkViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        private RelayCommand _linkCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _backCommand;
        private RelayCommand _relinkCommand;
        private readonly ISensorManager _sensorManager;
        private readonly IThresholdManager _thresholdManager;
        private readonly IAnalytics _analytics;
        private readonly ILog _log;
        /// <summary>
        /// Each value selects one screen layout in SwitchDisplay; Awake and PressToLink share the
        /// finger image and differ only in text and buttons.
        /// </summary>
        private enum LinkStep {Awake, PressToLink, Found, LinkSuccess, Reset}
        /// <summary>
        /// The CanExecute of all four commands returns this value; Activate sets it to true and
        /// nothing in this class sets it back to false.
        /// </summary>
        private bool _canInteract;
        /// <summary>
        /// Set true only by LinkSuccessStep and cleared by FirstStep and TimeoutStep; Link uses it
        /// to choose between navigating onward and starting a pairing attempt.
        /// </summary>
        private bool _isSensoredConnected;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;

        private string _subTitle;
        private string _subText;
        private string _nextButtonText;
       
        /// <summary>
        /// Set by Activate; when true, analytics page events are skipped, firmware updates are
        /// allowed after connecting, and a successful link closes the popup instead of showing the
        /// success screen.
        /// </summary>
        private bool _fromPopup;
        /// <summary>
        /// Armed by StartListening; its callback calls TimeoutStep and disposes the timer, so it
        /// fires at most once per attempt unless a connect result or a command disposes it first.
        /// </summary>
        Timer _sensorConnectionTimeout;
        /// <summary>
        /// Armed by OwnedByOtherCallback while the sensor is erased; it times out the same way as
        /// the connection timer.
        /// </summary>
        private Timer _sensorResetTimeout;
        private Timer _relinkTimer;
        private Timer _delayTimer;
        /// <summary>
        /// Cleared at the start of StartListening and set just before the erase begins; while it is
        /// true, a Connected device-state notification does not end the attempt with TimeoutStep.
        /// </summary>
        private bool _isSensorReseting;

        private Visibility _navigationButtonsVisibility;
        private Visibility _imageFingerVisibility;
        private Visibility _imageFoundVisibility;
        private Visibility _imageSuccessVisibility;
        private Visibility _progressBarVisibility;

        public NewOnboardingLinkViewModel(ISensorManager sensorManager, IDialog dialog, ICurrentUserManager currentUserManager, IThresholdManager thresholdManager, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _thresholdManager = thresholdManager;
            _analytics = analytics;
        }

        /// <summary>
        /// Image visibilities are derived from the step, so only one image or the progress bar
        /// shows: Found, for example, hides the finger and shows the found image. NextButtonText is
        /// set only for Awake and LinkSuccess; the other steps keep the previous label but hide the
        /// navigation buttons.
        /// </summary>
        void SwitchDisplay(LinkStep linkStep)
        {
            ImageFingerVisibility = linkStep == LinkStep.Awake || linkStep == LinkStep.PressToLink ? Visibility.Visible : Visibility.Hidden;
            ImageFoundVisibility = linkStep == LinkStep.Found ? Visibility.Visible : Visibility.Hidden;
            ImageSuccessVisibility = linkStep == LinkStep.LinkSuccess ? Visibility.Visible : Visibility.Hidden;
            ProgressBarVisibility = linkStep == LinkStep.Reset ? Visibility.Visible : Visibility.Hidden;

            switch (linkStep)
            {
                case LinkStep.Awake:
                    SubTitle = Properties.Resources.LinkWakeTitle;
                    SubText = Properties.Resources.LinkWakeText;
                    NextButtonText = Properties.Resources.LinkItsAwake;
                    NavigationButtonsVisibility = Visibility.Visible;
                    break;
                case LinkStep.PressToLink:
                    SubTitle = Properties.Resources.LinkPressTitle;
                    SubText = Properties.Resources.LinkPressText;
                    NavigationButtonsVisibility = Visibility.Hidden;
                    break;
                case LinkStep.Found:
                    SubTitle = Properties.Resources.LinkFoundTitle;
                    SubText = Properties.Resources.LinkFoundText;
                    NavigationButtonsVisibility = Visibility.Hidden;
                    break;
                case LinkStep.LinkSuccess:
                    SubTitle = Properties.Resources.LinkSuccessTitle;
                    SubText = Properties.Resources.LinkSuccessText;
                    NextButtonText = Properties.Resources.LinkContinue;
                    NavigationButtonsVisibility = Visibility.Visible;
                    break;
                case LinkStep.Reset:
                    SubTitle = Properties.Resources.LinkResetTitle;
                    SubText = Properties.Resources.LinkResetText;
                    NavigationButtonsVisibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// Returns the screen to Awake. Disconnect and Stop go through Dispatcher.Invoke, which
        /// blocks until the UI thread has run them, so the connected flag and display are reset
        /// only after the sensor is stopped. Callers include timer callbacks, so this can start on
        /// a non-UI thread.
        /// </summary>
        void FirstStep()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                DisconnectCurrentSensor();
                _sensorManager.Stop();
            });

            if (!_fromPopup)
                _analytics.Page(AnalyticsPageEventsType.Pairing1);
            _isSensoredConnected = false;
            SwitchDisplay(LinkStep.Awake);
        }

        /// <summary>
        /// Shows the "press to link" screen; the callers in this class follow it with
        /// StartListening.
        /// </summary>
        void SecondStep()
        {
            if (!_fromPopup)
                _analytics.Page(AnalyticsPageEventsType.Pairing2);
            SwitchDisplay(LinkStep.PressToLink);
        }
        void ResetStep()
        {
            SwitchDisplay(LinkStep.Reset);
        }
        /// <summary>
        /// Ends a pairing attempt as failed by stopping the sensor, returning to Awake through
        /// FirstStep, which stops it again, and then showing the link error dialog. It is reached
        /// from both timeout timers and from the Connected device-state handler.
        /// </summary>
        void TimeoutStep()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                DisconnectCurrentSensor();
                _sensorManager.Stop();
            });

            _isSensoredConnected = false;
            FirstStep();
            _dialog.ShowMessage(Properties.Resources.LinkErrorText,
                Properties.Resources.SensorConnectionErrorTitle);
        }
        /// <summary>
        /// Marking the sensor as connected turns the next Link press into navigation to the Wear
        /// page, and the success layout labels that button Continue.
        /// </summary>
        void LinkSuccessStep()
        {
            if (!_fromPopup)
                _analytics.Page(AnalyticsPageEventsType.Pairing3);
            _isSensoredConnected = true;
            SwitchDisplay(LinkStep.LinkSuccess);
        }

        #region Properties
        /// <summary>
        /// Like the other bindable properties below, the setter returns early on an equal value, so
        /// PropertyChanged fires only on a real change, and CallerMemberName supplies the property
        /// name.
        /// </summary>
        public string SubTitle
        {
            get { return _subTitle; }
            set
            {
                if (value == _subTitle) return;
                _subTitle = value;
                OnPropertyChanged();
            }
        }
        public string SubText
        {
            get { return _subText; }
            set
            {
                if (value == _subText) return;
                _subText = value;
                OnPropertyChanged();
            }
        }
        public string NextButtonText
        {
            get { return _nextButtonText; }
            set
            {
                if (value == _nextButtonText) return;
                _nextButtonText = value;
                OnPropertyChanged();
            }
        }
        public Visibility NavigationButtonsVisibility
        {
            get { return _navigationButtonsVisibility; }
            set
            {
                if (value == _navigationButtonsVisibility) return;
                _navigationButtonsVisibility = value;
                OnPropertyChanged();
            }
        }
        public Visibility ImageFingerVisibility
        {
            get { return _imageFingerVisibility; }
            set
            {
                if (value == _imageFingerVisibility) return;
                _imageFingerVisibility = value;
                OnPropertyChanged();
            }
        }
        public Visibility ImageFoundVisibility
        {
            get { return _imageFoundVisibility; }
            set
            {
                if (value == _imageFoundVisibility) return;
                _imageFoundVisibility = value;
                OnPropertyChanged();
            }
        }
        public Visibility ImageSuccessVisibility
        {
            get { return _imageSuccessVisibility; }
            set
            {
                if (value == _imageSuccessVisibility) return;
                _imageSuccessVisibility = value;
                OnPropertyChanged();
            }
        }
        public Visibility ProgressBarVisibility
        {
            get { return _progressBarVisibility; }
            set
            {
                if (value == _progressBarVisibility) return;
                _progressBarVisibility = value;
                OnPropertyChanged();
            }
        }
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
        /// <summary>
        /// Each command is created on first access and cached in its field, so bindings always get
        /// the same instance.
        /// </summary>
        public RelayCommand LinkCommand
        {
            get { return _linkCommand ?? (_linkCommand = new RelayCommand(Link, () => CanInteract)); }
        }
        public RelayCommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel, () => CanInteract)); }
        }
        /// <summary>
        /// Resets the screen to Awake, then PressToLink, and starts listening one second later on a
        /// timer thread. The callback disposes the timer after its first run, so in practice it
        /// fires once despite the one-hour period.
        /// </summary>
        public RelayCommand RelinkCommand
        {
            get { return _relinkCommand ?? (_relinkCommand = new RelayCommand(() =>
                    {
                        FirstStep();
                        SecondStep();
                        _relinkTimer = new Timer(state => 
                        {
                            StartListening();
                            if (_relinkTimer != null)
                            {
                                _relinkTimer.Dispose();
                                _relinkTimer = null;
                            }
                        }, null, new TimeSpan(0, 0, 1), TimeSpan.FromHours(1));

                    }, () => CanInteract)); }
        }
        /// <summary>
        /// Cancels both timeouts and unregisters the device-state handler so a late notification
        /// cannot call TimeoutStep after leaving. It then resets the screen and sends a
        /// reverse-slide navigation to the Personalize page.
        /// </summary>
        public RelayCommand BackCommand
        {
            get { return _backCommand ?? (_backCommand = new RelayCommand(() =>
            {
                if (_sensorConnectionTimeout != null)
                {
                    _sensorConnectionTimeout.Dispose();
                    _sensorConnectionTimeout = null;
                }
                if (_sensorResetTimeout != null)
                {
                    _sensorResetTimeout.Dispose();
                    _sensorResetTimeout = null;
                }

                _sensorManager.UnregisterFromDeviceStateNotification();
                FirstStep();
                Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation {OnboardingNavigationType = NewOnboardingNavigationType.Personalize, TransitionType = TransitionType.SlideReverse});

            },() => CanInteract)); }
        }
        #endregion

        #region Commands

        /// <summary>
        /// After a successful link, auto-reconnect is turned back on (Activate turned it off) and
        /// navigation to the Wear page is sent on the UI thread, but only if an Application exists.
        /// Otherwise the press starts a new pairing attempt.
        /// </summary>
        void Link()
        {
            if (_isSensoredConnected)
            {
                _sensorManager.CanAutoReconnect = true;
				 if(Application.Current==null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation { OnboardingNavigationType = NewOnboardingNavigationType.Wear, TransitionType = TransitionType.Slide });
                });
                           
            }
            else
            {
                SecondStep();
                StartListening();
            }
        }

        /// <summary>
        /// Disposes both timers so neither can later fire TimeoutStep, then returns to Awake;
        /// unlike BackCommand it leaves the device-state registration in place.
        /// </summary>
        void Cancel()
        {
            if (_sensorConnectionTimeout != null)
            {
                _sensorConnectionTimeout.Dispose();
                _sensorConnectionTimeout = null;
            }
            if (_sensorResetTimeout != null)
            {
                _sensorResetTimeout.Dispose();
                _sensorResetTimeout = null;
            }

            FirstStep();
        }
        #endregion

        #region private

        /// <summary>
        /// Order matters here: the reset flag is cleared and the user credentials and both
        /// callbacks are registered before the sensor manager starts listening, so early results
        /// reach SensorAutoConnectCallback. The timeout is armed last, replacing any earlier timer.
        /// </summary>
        void StartListening()
        {
            _isSensorReseting = false;
            _sensorManager.SetupUserAsync(_currentUserManager.GetCurrentUser().Email, _currentUserManager.GetCurrentUser().Password);
            _sensorManager.RegisterSensorAutoConnectHandler(SensorAutoConnectCallback);
            // A Connected state seen here while no erase is in progress ends the attempt through
            // TimeoutStep and cancels the connection timer; after a successful link this handler
            // is unregistered, so it no longer fires.
            _sensorManager.RegisterForDeviceStateNotifications(state =>
            {
                if (state == LBSensorProperties.State.Connected && !_isSensorReseting)
                {
                    TimeoutStep();
                    if (_sensorConnectionTimeout != null)
                    {
                        _sensorConnectionTimeout.Dispose();
                        _sensorConnectionTimeout = null;
                    }
                }
            });
            // Without an Application the sensor manager is not started, but the timeout below is
            // still armed.
            if (Application.Current != null)
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _sensorManager.StartListening();

                });


            if (_sensorConnectionTimeout != null)
            {
                _sensorConnectionTimeout.Dispose();
                _sensorConnectionTimeout = null;
            }
            // Due time and period are both SensorConnectionTimeoutSeconds, passed as the seconds
            // part of a TimeSpan; a value of 90 gives 1 minute 30 seconds. The callback disposes
            // the timer, so TimeoutStep runs once unless OkConnected, an error result or a command
            // disposes it first.
            _sensorConnectionTimeout = new Timer(state =>
            {
                TimeoutStep();

                if (_sensorConnectionTimeout != null)
                {
                    _sensorConnectionTimeout.Dispose();
                    _sensorConnectionTimeout = null;
                }

            }, null, new TimeSpan(0, 0, AppConstants.SensorConnectionTimeoutSeconds), new TimeSpan(0, 0, AppConstants.SensorConnectionTimeoutSeconds));
        }

        /// <summary>
        /// Handles each result the sensor manager reports for the auto-connect attempt; the result
        /// is logged first, and codes not listed fall through with no effect.
        /// </summary>
        void SensorAutoConnectCallback(LBSensor.LBConnectionResult connectionResult)
        {
            _log.DebugFormat("SensorAutoConnectCallback Return code: {0}", connectionResult);

            switch (connectionResult)
            {
                // On success both timeouts are cancelled and the device-state handler removed, so
                // nothing can call TimeoutStep afterward. The sensor is then set up for sync,
                // recovery and thresholds, and the other view models are told about the
                // connection.
                case LBSensor.LBConnectionResult.OkConnected:
                    if (_sensorConnectionTimeout != null)
                    {
                        _sensorConnectionTimeout.Dispose();
                        _sensorConnectionTimeout = null;
                    }
                    if (_sensorResetTimeout != null)
                    {
                        _sensorResetTimeout.Dispose();
                        _sensorResetTimeout = null;
                    }
                    _sensorManager.IsSensorConnected = true;
                    _sensorManager.UnregisterFromDeviceStateNotification();
                    Messenger.Default.Send<SensorStateType, TrayIconViewModel>(SensorStateType.Connected);
                    _sensorManager.RegisterForDataSyncProgressUpdate();
                    _sensorManager.SendOwnerMetadataToSensor(_currentUserManager.GetCurrentUser().OwnerMetadata);
                    _sensorManager.RegisterForDataRecoveryNotification();
                    _thresholdManager.InitThresholds();
                    // The sensor and hardware IDs are copied into the current user record and
                    // saved to application settings as a serialized string, so the pairing
                    // persists.
                    var userData = _currentUserManager.GetCurrentUser();
                    userData.SensorId = _sensorManager.GetSensorProperties().SensorId;
                    userData.HardwareId = _sensorManager.GetSensorProperties().HardwareId;
                    Properties.Settings.Default.CurrentUserData = CurrentUser.ToSerializedString(userData);
                    Properties.Settings.Default.Save();
                    // Firmware updates are allowed only when linking from the popup.
                    _sensorManager.CanFirmwareBeUpdated = _fromPopup;
                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorConnecting);
                    _analytics.Identify();
                    // From the popup, an empty NotificationMessage is sent to PopupWindow and the
                    // success screen is skipped; in onboarding, LinkSuccessStep shows it and waits
                    // for Link.
                    if (_fromPopup)
                    {
                        _sensorManager.CanAutoReconnect = true;
                        Messenger.Default.Send<NotificationMessage, PopupWindow>(new NotificationMessage(string.Empty));
                    }
                    else
                    {
                        LinkSuccessStep();
                    }
                                  
                    break;
                // Only the display changes; the connection timeout keeps running until a final
                // result arrives.
                case LBSensor.LBConnectionResult.Found:
                    SwitchDisplay(LinkStep.Found);
                    break;
                // Both errors cancel the connection timer, then show the error dialog and return
                // to Awake on the UI thread; the reset timer is left as it is.
                case LBSensor.LBConnectionResult.ErrorNoSessionManger:
                case LBSensor.LBConnectionResult.ErrorNoMatchingSensor:
                    if (_sensorConnectionTimeout != null)
                    {
                        _sensorConnectionTimeout.Dispose();
                        _sensorConnectionTimeout = null;
                    }
                    if (Application.Current != null)
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _dialog.ShowMessage(Properties.Resources.SensorConnectionErrorText,
                                Properties.Resources.SensorConnectionErrorTitle);
                            FirstStep();
                        });
                    break;
                // The stored sensor and hardware IDs are cleared and saved before the user is
                // asked, so a declined prompt leaves no pairing recorded. The answer arrives in
                // OwnedByOtherCallback.
                case LBSensor.LBConnectionResult.ErrorOwnerExclusivity:
                    if (_sensorConnectionTimeout != null)
                    {
                        _sensorConnectionTimeout.Dispose();
                        _sensorConnectionTimeout = null;
                    }
                    var userSensorData = _currentUserManager.GetCurrentUser();
                    userSensorData.SensorId = null;
                    userSensorData.HardwareId = null;
                    Properties.Settings.Default.CurrentUserData = CurrentUser.ToSerializedString(userSensorData);
                    Properties.Settings.Default.Save();
                    _dialog.ShowConfirm(Properties.Resources.SensorOwnedByOtherText,
                        Properties.Resources.SensorOwnedByOtherTitle, OwnedByOtherCallback);
                    break;
            }
        }

        /// <summary>
        /// Reads and clears the locator's new-account flag, so only the first call after it is set
        /// returns true; it returns false when no ViewModelLocator resource is found.
        /// </summary>
        bool IsNewAccount()
        {
            var locator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            if (locator != null)
            {
                var isNew = locator.AppManager.IsNewAccount;
                locator.AppManager.IsNewAccount = false;
                return isNew;
            }
            return false;
        }

        /// <summary>
        /// True only when the ViewModelLocator resource exists and its AppManager reports
        /// onboarding as completed.
        /// </summary>
        bool IsOnboardingCompleted()
        {
            var locator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            return locator != null && locator.AppManager.IsOnboardingCompleted;
        }

        /// <summary>
        /// On confirmation, shows the Reset progress screen, arms the reset timeout and sets the
        /// resetting flag before starting the erase, so a Connected state during the erase is
        /// ignored. On decline, returns to Awake and navigates back to SignIn.
        /// </summary>
        void OwnedByOtherCallback(bool result)
        {
            if (result)
            {
                ResetStep();
                _log.Info("Reseting Sensor");
                if (_sensorResetTimeout != null)
                {
                    _sensorResetTimeout.Dispose();
                    _sensorResetTimeout = null;
                }

                // Like the connection timer, it disposes itself after its first callback, so
                // TimeoutStep runs once after SensorResetTimeoutSeconds unless OkConnected or a
                // command disposes it first.
                _sensorResetTimeout = new Timer(state =>
                {
                    TimeoutStep();

                    if (_sensorResetTimeout != null)
                    {
                        _sensorResetTimeout.Dispose();
                        _sensorResetTimeout = null;
                    }
                }, null, new TimeSpan(0, 0, AppConstants.SensorResetTimeoutSeconds), new TimeSpan(0, 0, AppConstants.SensorResetTimeoutSeconds));
                _isSensorReseting = true;
                _sensorManager.EraseDataFromCurrentSensorAsync();
            }
            else
            {
                FirstStep();
                Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation { OnboardingNavigationType = NewOnboardingNavigationType.SignIn, TransitionType = TransitionType.SlideReverse });
            }
        }

        /// <summary>
        /// Tells the tray icon view model the sensor is disconnected after asking the sensor
        /// manager to disconnect.
        /// </summary>
        void DisconnectCurrentSensor()
        {
            _sensorManager.DisconnectCurrentSensor();
            Messenger.Default.Send<SensorStateType, TrayIconViewModel>(SensorStateType.Disconnected);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the handler to a local keeps a subscriber removed between the null check and the
        /// call from causing a null reference.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Turns auto-reconnect off during pairing, enables the commands, resets to Awake, then
        /// decides after 100 ms on a one-shot timer whether to start pairing automatically.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {

            _fromPopup = fromPopup;
            CanInteract = true;
            _sensorManager.CanAutoReconnect = false;
            FirstStep();

            _delayTimer = new Timer(state =>
            {
                // From the popup, pairing starts at once, and short-circuiting means IsNewAccount
                // is not called, so its flag is not consumed. For a new account the screen stays
                // on Awake until the user presses Link; for any other account pairing starts
                // immediately.
                if (_fromPopup || !IsNewAccount())
                {
                    SecondStep();
                    StartListening();
                }

                if (_delayTimer != null)
                {
                    _delayTimer.Dispose();
                    _delayTimer = null;
                }
            }, null, TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);

        }

     

    }
}
