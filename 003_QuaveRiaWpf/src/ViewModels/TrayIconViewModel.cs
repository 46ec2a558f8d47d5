/*
 * Backs the tray icon menu: it mirrors the sensor's state into a SensorStateType property for the
 * icon and turns menu choices into messenger messages for the application manager, the top menu
 * and the main window. The constructor registers for three message types: a SensorStateType starts
 * or stops the posture subscription, a bool enables or disables the menu, and an int sets the
 * top-most check. While subscribed, each posture report overwrites SensorStateType. Sign-out first
 * ends the client data source if one is open, and only then clears the stored user and sends the
 * app back to onboarding.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using TalleRix.Core;
using static TalleRix.Core.LBSensor;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Core;
using QuaveRia.Core.Contracts;
using log4net;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.ViewModels.Onboarding;
using QuaveRia.Wpf.Properties;

namespace QuaveRia.Wpf.ViewModels
{
    public class TrayIconViewModel : INotifyPropertyChanged
    {
        #region Private Fields
        private readonly ILog _log;
        private RelayCommand _exitCommand;
        private RelayCommand _showAboutWindowCommand;
        private RelayCommand _showPersonalizeWindowCommand;
        private RelayCommand _showCurrentWindowCommand;
        private RelayCommand _disconnectSensorCommand;
        private SensorStateType _sensorStateType;
        private RelayCommand _setTopMostCommand;
        private readonly ISensorManager _sensorManager;
        private bool _isSubscribedForPostureChange;
        private RelayCommand _signoutCommand;
        private bool _isMenuEnabled;
        private bool _isTopMostChecked;
        private Visibility _hideWindowVisibility;
        private Visibility _showWindowVisibility;
        #endregion

        #region Constructors
        public TrayIconViewModel(ISensorManager sensorManager)
        {
            // The flag records whether PostureChangeDelegate is currently handed to the sensor
            // manager, so a Disconnected message only unsubscribes what was subscribed.
            _isSubscribedForPostureChange = false;
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            Messenger.Default
                .Register<SensorStateType>(this, SensorStateChanged);

            // MvvmLight routes by message type, so this handler gets bool messages sent without a
            // target type; the bools sent by SetTopMostCommand name other recipient types and do
            // not arrive here.
            Messenger.Default
                .Register<bool>(this, enableMenu =>
                {
                    IsMenuEnabled = enableMenu;
                });

            Messenger.Default.Register<int>(this, isTopMost =>
            {
                // Only the value 1 checks the top-most item; 0 or any other number clears it.
                IsTopMostChecked = isTopMost == 1;
            });

            SensorStateType = SensorStateType.Disconnected;
            HideWindowVisibility = Visibility.Visible;
            ShowWindowVisibility = Visibility.Collapsed;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The subscription is adjusted before the state is stored; states other than Connected and
        /// Disconnected leave the subscription as it is and are just stored.
        /// </summary>
        private void SensorStateChanged(SensorStateType sensorStateType)
        {
            switch (sensorStateType)
            {
                case SensorStateType.Disconnected:
                    if (_isSubscribedForPostureChange)
                    {
                        // The same method group is passed as on subscribe, so the manager receives
                        // a delegate equal to the one it registered.
                        _sensorManager.UnsubscribeFromPostureChangeNotifications(PostureChangeDelegate);
                        _isSubscribedForPostureChange = false;
                    }
                    break;

                case SensorStateType.Connected:
                    // Only unsubscribing checks the flag; every Connected message reaches this
                    // subscribe call.
                    _sensorManager.SubscribeForPostureChangeNotifications(PostureChangeDelegate);
                    _isSubscribedForPostureChange = true;
                    break;
            }
            SensorStateType = sensorStateType;
        }

        /// <summary>
        /// Posture reports set the property directly rather than through SensorStateChanged, so
        /// they change the icon state without touching the subscription: Good shows GoodPosture,
        /// Bad falls back to Connected, and Unknown shows Disconnected while the delegate stays
        /// subscribed.
        /// </summary>
        private void PostureChangeDelegate(PostureState postureState)
        {
            switch (postureState)
            {
                case PostureState.Good:
                    SensorStateType = SensorStateType.GoodPosture;
                    break;

                case PostureState.Bad:
                    SensorStateType = SensorStateType.Connected;
                    break;

                case PostureState.Unknown:
                    SensorStateType = SensorStateType.Disconnected;
                    break;
            }
        }
        #endregion

        #region Public Fields

        public SensorStateType SensorStateType
        {
            get { return _sensorStateType; }
            set
            {
                // Repeating the current state, such as a second Good report, raises no
                // PropertyChanged.
                if (value == _sensorStateType) return;
                _sensorStateType = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand ExitCommand
        {
            get
            {
                return _exitCommand ?? (_exitCommand = new RelayCommand(() =>
                {
                    // These menu commands only send messages; the second type argument limits
                    // delivery to AppManager recipients, which carry out the exit or open the
                    // window.
                    Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ExitApplication);

                }));
            }
        }

        public RelayCommand ShowAboutWindowCommand
        {
            get
            {
                return _showAboutWindowCommand ?? (_showAboutWindowCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowAboutWindow);
                }));
            }
        }

        public RelayCommand ShowPersonalizeWindowCommand
        {
            get
            {
                return _showPersonalizeWindowCommand ?? (_showPersonalizeWindowCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowPersonalizeWindow);
                }));
            }
        }

        public RelayCommand DisconnectSensorCommand
        {
            get
            {
                return _disconnectSensorCommand ?? (_disconnectSensorCommand = new RelayCommand(() =>
                {
                    // Disconnecting from the tray is handed to MainTopMenuViewModel with the same
                    // message the sign-out sends.
                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
                }));
            }
        }

        public RelayCommand ShowCurrentWindowCommand
        {
            get
            {
                return _showCurrentWindowCommand ??
                       (_showCurrentWindowCommand = new RelayCommand(() =>
                       {
                           // Restores the pair to the state the constructor set; nothing else in
                           // this class changes them.
                           HideWindowVisibility = Visibility.Visible;
                           ShowWindowVisibility = Visibility.Collapsed;
                           Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowCurrentWindow);
                       }));
            }
        }

        public RelayCommand SignoutCommand
        {
            get
            {
                // The settings and navigation steps run inside the callback, so they wait until
                // TerminateDataSource reports that the data source is gone.
                return _signoutCommand ?? (_signoutCommand = new RelayCommand(() => TerminateDataSource(() =>
                {
                    // As the top menu's sign-out: the stored user is cleared once the data source
                    // has terminated.
                    Settings.Default.CurrentUserData = string.Empty;
                    // Both settings change before Save, so they are persisted together.
                    Settings.Default.IsOnboardingComplete = false;
                    Settings.Default.Save();
                    // The three crumb animation messages go to every CrumbAnimationType listener
                    // in this order, before the sensor is disconnected and onboarding is shown.
                    Messenger.Default.Send<CrumbAnimationType>(CrumbAnimationType.HideCrumbsStoryboard);
                    Messenger.Default.Send<CrumbAnimationType>(CrumbAnimationType.ExpandMainCrumbStoryboard);
                    Messenger.Default.Send<CrumbAnimationType>(CrumbAnimationType.CenterInitializeStoryboard);
                    Messenger.Default.Send<SensorConnectionStateType, MainTopMenuViewModel>(SensorConnectionStateType.SensorDisconnected);
                    Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.SwitchToOnbloarding);
                    // The onboarding view model is sent back to its initial page with a reverse
                    // slide transition.
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation() { OnboardingNavigationType = NewOnboardingNavigationType.Initial, TransitionType = TransitionType.SlideReverse });
                })));
            }
        }

        /// <summary>
        /// The tray is enabled as the main window shows, before its InitAsync has opened the store.
        /// With no store open there is nothing to terminate, and the sign-out goes on at once.
        /// </summary>
        private void TerminateDataSource(Action dataSourceTerminatedCallback)
        {
            // The check reads the LBSensorManager singleton while the terminate call goes through
            // the injected manager; in the null case the callback runs at once on the calling
            // thread, otherwise whenever the manager invokes it.
            if (LBSensorManager.GetInstance().ClientDataSource == null)
                dataSourceTerminatedCallback();
            else
                _sensorManager.ClientDataSourceTerminate(dataSourceTerminatedCallback);
        }

        public RelayCommand SetTopMostCommand
        {
            get
            {
                return _setTopMostCommand ?? (_setTopMostCommand = new RelayCommand(() =>
                {
                    // Sends the value IsTopMostChecked holds when the command runs to each of the
                    // three recipient types in turn.
                    Messenger.Default.Send<bool, MainTopMenuViewModel>(IsTopMostChecked);
                    Messenger.Default.Send<bool, MainWindowViewModel>(IsTopMostChecked);
                    Messenger.Default.Send<bool, Windows.MainWindow>(IsTopMostChecked);
                }));
            }
        }

        public bool IsMenuEnabled
        {
            get { return _isMenuEnabled; }
            set
            {
                // Setting the same bool again raises no notification, so repeated enable messages
                // do not refresh the menu binding.
                if (value.Equals(_isMenuEnabled)) return;
                _isMenuEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool IsTopMostChecked
        {
            get { return _isTopMostChecked; }
            set
            {
                if (value.Equals(_isTopMostChecked)) return;
                _isTopMostChecked = value;
                OnPropertyChanged();
            }
        }

        public Visibility HideWindowVisibility
        {
            get { return _hideWindowVisibility; }
            set
            {
                if (value.Equals(_hideWindowVisibility)) return;
                _hideWindowVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility ShowWindowVisibility
        {
            get { return _showWindowVisibility; }
            set
            {
                if (value.Equals(_showWindowVisibility)) return;
                _showWindowVisibility = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the calling property's name, so each setter calls this
            // with no argument.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
