/*
 * Decides which top-level window is showing and opens modal dialogs in response to
 * AppManagerMessageType messages registered in the constructor. Start reads the saved user and
 * onboarding flags from application settings and calls SwitchToMainWindow or
 * SwitchToOnboardingWindow. Those two methods are the only places that set CurrentWindow, which
 * then becomes the Owner of every dialog and the target of ShowCurrentWindow and
 * HideCurrentWindow, so one of them must run first. Many dialog cases first send an empty
 * NotificationMessage to the dialog's view model, and some bracket the blocking ShowDialog call
 * with false and true messages to TrayIconViewModel.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Helpers;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Properties;
using QuaveRia.Wpf.ViewModels;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.Helpers
{
    public class AppManager
    {        
        /// <summary>
        /// Kept in a field so that HideCurrentWindow and ShowCurrentWindow can hide and re-show an
        /// open About dialog together with the current window.
        /// </summary>
        private AboutWindow _aboutWindow;
        private PopupWindow _popupWindow;
        private MfpWindow _mfpWindow;
        /// <summary>
        /// Created once in the constructor and reused for every ShowAlignWindow message, while the
        /// other dialogs are created anew each time.
        /// </summary>
        private readonly AlignWindow _alignWindow;
        private LearnWindow _learnWindow;
        private ChangePasswordWindow _changePasswordWindow;
        private ChangeGoalsWindow _changeGoalsWindow;
        private MainWindow _mainWindow;
        private OnboardingWindow _onboardingWindow;
        private PostureAlertWindow _postureAlertWindow;
        private CoachVibrationsWindow _coachVibrationsWindow;

        private readonly ICurrentUserManager _currentUserManager;
        private readonly ISensorManager _sensorManager;

        /// <summary>
        /// Null until SwitchToMainWindow or SwitchToOnboardingWindow has run; both switch methods
        /// and the dialog cases read it.
        /// </summary>
        public Window CurrentWindow { get; private set; }

        /// <summary>
        /// Backed by application settings, and the setter saves at once, so the flag persists
        /// across runs.
        /// </summary>
        public bool IsOnboardingCompleted
        {
            get { return Settings.Default.IsOnboardingComplete; }
            set
            {
                Settings.Default.IsOnboardingComplete = value;
                Settings.Default.Save();
            }
        }

        public bool IsNewAccount { get; set; }

        public AppManager(ICurrentUserManager currentUserManager, ISensorManager sensorManager)
        {
            _currentUserManager = currentUserManager;
            _sensorManager = sensorManager;

            _alignWindow = new AlignWindow();

            // MVVM Light delivers the message synchronously on the sender's thread, and ShowDialog
            // blocks until the dialog closes, so every step after ShowDialog in a case runs only
            // after the user has closed that dialog.
            Messenger.Default.Register<AppManagerMessageType>(this, (message) =>
            {
                switch (message)
                {
                    case AppManagerMessageType.ShowCurrentWindow:
                        ShowCurrentWindow();
                        break;

                    case AppManagerMessageType.SwitchToMainWindow:
                        SwitchToMainWindow();
                        break;

                    case AppManagerMessageType.SwitchToOnbloarding:
                        SwitchToOnboardingWindow();
                        break;

                    case AppManagerMessageType.ShowAboutWindow:
                        // False goes to the tray view model before the modal dialog opens and true
                        // after it closes, so the tray sees the dialog's whole lifetime bracketed.
                        Messenger.Default.Send<bool, TrayIconViewModel>(false);
                        // The empty notification is sent before the window is built, so the view
                        // model has handled it before the dialog appears.
                        Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.NotificationMessage, AboutWindowViewModel>(new GalaSoft.MvvmLight.Messaging.NotificationMessage(string.Empty));
                        _aboutWindow = new AboutWindow()
                        {
                            Owner = CurrentWindow
                        };
                        _aboutWindow.ShowDialog();
                        Messenger.Default.Send<bool, TrayIconViewModel>(true);
                        break;

                    case AppManagerMessageType.ShowPostureAlertWindow:
                        Messenger.Default.Send<bool, TrayIconViewModel>(false);
                        Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.NotificationMessage, PostureAlertWindowViewModel>(new GalaSoft.MvvmLight.Messaging.NotificationMessage(string.Empty));
                        _postureAlertWindow = new PostureAlertWindow()
                        {
                            Owner = CurrentWindow
                        };
                        _postureAlertWindow.ShowDialog();
                        Messenger.Default.Send<bool, TrayIconViewModel>(true);
                        break;

                    case AppManagerMessageType.ShowAlignWindow:
                        Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.NotificationMessage, AlignWindowViewModel>(new GalaSoft.MvvmLight.Messaging.NotificationMessage(string.Empty));
                        _alignWindow.Owner = CurrentWindow;
                        _alignWindow.ShowDialog();
                        break;

                    case AppManagerMessageType.ShowLearnWindow:
                        Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.NotificationMessage, LearnWindowViewModel>(new GalaSoft.MvvmLight.Messaging.NotificationMessage(string.Empty));

                        // If building the window with CurrentWindow as owner throws, a LearnWindow
                        // with no owner is created instead, so the dialog still opens.
                        try
                        {
                            _learnWindow = new LearnWindow()
                            {
                                Owner = CurrentWindow
                            };
                        }
                        catch (Exception)
                        {
                            _learnWindow = new LearnWindow();
                        }

                        _learnWindow.ShowDialog();
                        break;

                    case AppManagerMessageType.ShowChangePasswordWindow:
                        Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.NotificationMessage, ChangePasswordViewModel>(new GalaSoft.MvvmLight.Messaging.NotificationMessage(string.Empty));
                        _changePasswordWindow = new ChangePasswordWindow()
                        {
                            Owner = CurrentWindow
                        };
                        _changePasswordWindow.ShowDialog();
                        break;

                    case AppManagerMessageType.ShowPersonalizeWindow:
                        _popupWindow = new PopupWindow()
                        {
                            Owner = CurrentWindow
                        };

                        // The navigation message is sent after the window is created, and
                        // IsClosing is checked afterwards. If the window is marked closing by
                        // then, ShowDialog is skipped, but the tray still receives true.
                        Messenger.Default.Send<bool, TrayIconViewModel>(false);
                        Messenger.Default.Send<NewOnboardingNavigationType, PopupWindowViewModel>(NewOnboardingNavigationType.Personalize);

                        if (!_popupWindow.IsClosing)
                        {
                            _popupWindow.ShowDialog();
                        }

                        Messenger.Default.Send<bool, TrayIconViewModel>(true);

                        break;

                    case AppManagerMessageType.ShowLinkWindow:
                        _popupWindow = new PopupWindow()
                        {
                            Owner = CurrentWindow
                        };

                        Messenger.Default.Send<NewOnboardingNavigationType, PopupWindowViewModel>(NewOnboardingNavigationType.Link);
                        _popupWindow.ShowDialog();

                        // Runs after the link dialog has closed. If no sensor ended up connected,
                        // the sensor manager is disconnected and stopped on the UI dispatcher.
                        // This step is skipped when there is no running Application.
                        if (!_sensorManager.IsSensorConnected && Application.Current != null)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                _sensorManager.DisconnectCurrentSensor();
                                _sensorManager.Stop();
                            });
                        }
                        break;

                    case AppManagerMessageType.ShowMyFitnessPalWindow:

                        // The connectivity check comes first, so when offline only a message box
                        // appears and the tray state is left untouched.
                        if (!NetworkHelper.CheckForInternetConnection())
                        {
                            MessageBox.Show("No Internet connection found. Please check if you are connected and try again..");
                            break;
                        }

                        Messenger.Default.Send<bool, TrayIconViewModel>(false);

                        _mfpWindow = new MfpWindow()
                        {
                            Owner = CurrentWindow
                        };
                        _mfpWindow.ShowDialog();

                        Messenger.Default.Send<bool, TrayIconViewModel>(true);
                        break;

                    case AppManagerMessageType.ShowChangeGoalsWindow:
                        Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.NotificationMessage, ChangeGoalsViewModel>(new GalaSoft.MvvmLight.Messaging.NotificationMessage(string.Empty));
                        _changeGoalsWindow = new ChangeGoalsWindow()
                        {
                            Owner = CurrentWindow
                        };
                        _changeGoalsWindow.ShowDialog();
                        break;

                    case AppManagerMessageType.ShowCoachVibrations:
                        Messenger.Default.Send<GalaSoft.MvvmLight.Messaging.NotificationMessage, CoachVibrationsViewModel>(new GalaSoft.MvvmLight.Messaging.NotificationMessage(string.Empty));
                        _coachVibrationsWindow = new CoachVibrationsWindow()
                        {
                            Owner = CurrentWindow
                        };
                        _coachVibrationsWindow.ShowDialog();
                        break;

                    case AppManagerMessageType.ExitApplication:
                        ExitApplication();
                        break;
                }
            });
        }

        public void Start()
        {
            // Blank or whitespace saved data gives a null user, which always leads to onboarding
            // below.
            var currentUser = string.IsNullOrWhiteSpace(Settings.Default.CurrentUserData)
                ? null
                : CurrentUser.FromSerializedString(Settings.Default.CurrentUserData);

            // An unfinished new onboarding clears the older completion flag, and the setter saves
            // that change, which forces onboarding even if the flag was true.
            if (Settings.Default.IsNewOnboardingCompleted == false)
            {
                IsOnboardingCompleted = false;
            }

            // The main window needs all four conditions. For example, a saved user with a SensorId
            // but a blank HardwareId is still sent to onboarding.
            if (IsOnboardingCompleted && currentUser != null && !string.IsNullOrWhiteSpace(currentUser.SensorId) && !string.IsNullOrWhiteSpace(currentUser.HardwareId))
            {
                // Send user to the main window
                var serializedCurrentUserData = Settings.Default.CurrentUserData;
                // The settings string is parsed again and handed to the user manager before the
                // main window is created, so the window starts with a current user set.
                _currentUserManager.SetCurrentUser(CurrentUser.FromSerializedString(serializedCurrentUserData));
                SwitchToMainWindow();
            }
            else
            {
                // Send user to the onboarding window
                SwitchToOnboardingWindow();
            }
        }

        /// <summary>
        /// CurrentWindow must already be set. A loaded, visible About dialog is hidden first so it
        /// does not stay on screen alone.
        /// </summary>
        public void HideCurrentWindow()
        {
            if (_aboutWindow != null && _aboutWindow.IsLoaded && _aboutWindow.IsVisible)
            {
                _aboutWindow.Hide();
            }

            CurrentWindow.Hide();
        }

        /// <summary>
        /// The About dialog is re-shown only if it is loaded and was hidden. WindowState is reset
        /// to Normal before Show and Activate so that a minimized window comes back to the front.
        /// </summary>
        public void ShowCurrentWindow()
        {
            if (_aboutWindow != null && _aboutWindow.IsLoaded && !_aboutWindow.IsVisible)
            {
                _aboutWindow.Show();
            }

            CurrentWindow.WindowState = WindowState.Normal;
            CurrentWindow.Show();
            CurrentWindow.Activate();
        }

        /// <summary>
        /// A loaded main window is reused and re-initialised through InitMessage to MainViewModel.
        /// A new window is created only when none exists or the old one is no longer loaded.
        /// </summary>
        public void SwitchToMainWindow()
        {
            if (_mainWindow == null || !_mainWindow.IsLoaded)
            {
                _mainWindow = new MainWindow();
            }
            else
            {
                Messenger.Default.Send<InitMessage, MainViewModel>(new InitMessage());
            }

            _mainWindow.Show();

            if (_onboardingWindow != null)
            {
                _onboardingWindow.Hide();
            }

            // Showing the main window sends true to the tray view model, whereas
            // SwitchToOnboardingWindow sends false.
            Messenger.Default.Send<bool, TrayIconViewModel>(true);
            CurrentWindow = _mainWindow;
        }

        /// <summary>
        /// Mirrors SwitchToMainWindow, but it sends no init message when reusing the onboarding
        /// window and tells the tray false.
        /// </summary>
        public void SwitchToOnboardingWindow()
        {
            if (_onboardingWindow == null || !_onboardingWindow.IsLoaded)
            {
                _onboardingWindow = new OnboardingWindow();
            }

            _onboardingWindow.Show();

            if (_mainWindow != null)
            {
                _mainWindow.Hide();
            }

            Messenger.Default.Send<bool, TrayIconViewModel>(false);
            CurrentWindow = _onboardingWindow;
        }        

        /// <summary>
        /// Ends the WPF application through the current Application instance.
        /// </summary>
        public void ExitApplication()
        {
            Application.Current.Shutdown();
        }
    }
}
