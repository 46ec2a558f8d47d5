/*
 * Hosts the onboarding window and switches between the onboarding and dongle view models according
 * to sensor and dongle state. The constructor takes both view models from the ViewModelLocator
 * resource, shows onboarding, and starts sensor initialization without awaiting it. When
 * initialization succeeds, RegisterDongleState shows the dongle screen whenever the dongle is
 * missing and returns to onboarding when it connects. Init and dongle errors show a dialog and
 * shut the application down. CurrentViewModel, CanInteract and LoadingVisibility raise
 * PropertyChanged for the bound window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using TalleRix.Core;
using TalleRix.Globals;
using log4net;
using QuaveRia.Core.Contracts;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Properties;
using QuaveRia.Wpf.ViewModels.Onboarding;
using Timer = System.Threading.Timer;

namespace QuaveRia.Wpf.ViewModels
{
    public class OnboardingWindowViewModel : INotifyPropertyChanged
    {
        private readonly ILog _log;
        private bool _canInteract;
        private object _currentViewModel;
        private NewOnboardingViewModel _onboardingViewModel;
        private readonly ISensorManager _sensorManager;
        private readonly IDialog _dialog;
        private DongleViewModel _dongleViewModel;
        private Visibility _loadingVisibility;
        /// <summary>
        /// One-shot timer that sends the delayed Link navigation and disposes itself after firing.
        /// </summary>
        private Timer _changeCrumblesTimer;

        public OnboardingWindowViewModel(ISensorManager sensorManager, IDialog dialog)
        {
            _sensorManager = sensorManager;
            _dialog = dialog;
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            InitViewModels();
            CurrentViewModel = _onboardingViewModel;
            InitSensorAsync();
        }

        /// <summary>
        /// Leaves both view model fields null when the ViewModelLocator resource is missing or of
        /// another type.
        /// </summary>
        public void InitViewModels()
        {
            var locator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            if (locator == null)
            {
                return;
            }

            _onboardingViewModel = locator.NewOnboarding;
            _dongleViewModel = locator.Dongle;
        }

        /// <summary>
        /// Skipped in the designer. Interaction is blocked and the loading indicator is shown until
        /// InitAsync completes. Only InitSuccess goes on to dongle handling, and an unsupported
        /// sensor or an init already in progress ends the application. Any other status leaves the
        /// window as it is, with no dongle handlers registered.
        /// </summary>
        private async void InitSensorAsync()
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                CanInteract = false;
                LoadingVisibility = Visibility.Visible;
                var status = await _sensorManager.InitAsync(true);
                CanInteract = true;
                LoadingVisibility = Visibility.Collapsed;

                switch (status)
                {
                    case LBConstants.StatusCodes.InitSuccess:
                        RegisterDongleState();
                        break;
                    case LBConstants.StatusCodes.InitFailNotSupportedSensor:
                        _dialog.ShowMessage(Resources.InitSensorFailedText, Resources.InitSensorFailedTitle);
                        Application.Current.Shutdown();
                        break;
                    case LBConstants.StatusCodes.InitAlreadyInProgress:
                        _dialog.ShowMessage(Resources.InitSensorFailedText, Resources.InitSensorFailedTitle);
                        Application.Current.Shutdown();
                        break;
                }

            }
        }

        /// <summary>
        /// Checks the dongle once at startup, then keeps the shown view in step with dongle connect
        /// and disconnect events, and shuts down on dongle configuration errors.
        /// </summary>
        public void RegisterDongleState()
        {
            // Check for dongle
            var dongleConnected = _sensorManager.IsDongleConnected;
            _log.DebugFormat("Dongle state startup value: {0}", dongleConnected);
            if (!dongleConnected)
            {
                // Sends the bool only to DongleViewModel recipients, before that view model
                // becomes current.
                Messenger.Default.Send<bool, DongleViewModel>(true);
                CurrentViewModel = _dongleViewModel;
            }

            _sensorManager.DongleStateChanged += (sender, isDongleConnected) =>
            {
                if (isDongleConnected)
                {
                    // A connect event while onboarding is already shown changes nothing.
                    if (CurrentViewModel == _dongleViewModel)
                    {
                        // Both branches return to onboarding; when stored user data is present,
                        // the onboarding view model is also sent to its Link step.
                        if (string.IsNullOrWhiteSpace(Settings.Default.CurrentUserData))
                        {
                            CurrentViewModel = _onboardingViewModel;
                        }
                        else
                        {
                            CurrentViewModel = _onboardingViewModel;
                            // Fires after 100 ms; the one-hour period never comes into play,
                            // because the callback disposes the timer after its first run.
                            _changeCrumblesTimer = new Timer(
                                x =>
                                {
                                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation
                                    {
                                        OnboardingNavigationType = NewOnboardingNavigationType.Link,
                                        TransitionType = TransitionType.SlideReverse,
                                    });

                                    if (_changeCrumblesTimer != null)
                                    {
                                        _changeCrumblesTimer.Dispose();
                                        _changeCrumblesTimer = null;
                                    }
                                },
                                null, new TimeSpan(0, 0, 0, 0, 100), new TimeSpan(1, 0, 0));
                        }
                    }
                }
                else
                {
                    // Same path as the startup check: notify DongleViewModel, then show it.
                    Messenger.Default.Send<bool, DongleViewModel>(true);
                    CurrentViewModel = _dongleViewModel;
                }
            };

            // Only the two key errors and the two firmware or dongle-type errors act; every other
            // state is only logged.
            _sensorManager.RegisterDongleConnectionState((update, description) =>
            {
                _log.DebugFormat("Dongle state changed to: {0}->{1} ", update, description);
                switch (update)
                {
                    case LBSensorManager.DongleConnectionState.ErrorIncorrectKeySet:
                    case LBSensorManager.DongleConnectionState.ErrorKeyNotSet:
                        _dialog.ShowMessage(Resources.DongleUnusableText,
                            Resources.DongleUnusableTitle);
                        Application.Current.Shutdown();
                        break;
                    case LBSensorManager.DongleConnectionState.ErrorIncorrectFirmware:
                    case LBSensorManager.DongleConnectionState.ErrorUnknownDongleType:
                        _dialog.ShowMessage(Resources.DongleUnsupportedText,
                            Resources.DongleUnsupportedTitle);
                        Application.Current.Shutdown();
                        break;
                }
            });
        }

        public object CurrentViewModel
        {
            get { return _currentViewModel; }
            set
            {
                // Uses reference comparison, so setting the same view model again raises no
                // change.
                if (value == _currentViewModel) return;
                _currentViewModel = value;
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

        public Visibility LoadingVisibility
        {
            get { return _loadingVisibility; }
            set
            {
                if (value.Equals(_loadingVisibility)) return;
                _loadingVisibility = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
