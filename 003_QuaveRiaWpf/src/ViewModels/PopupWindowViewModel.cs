/*
 * Hosts the onboarding popup and chooses which child view model it shows, driven by
 * NewOnboardingNavigationType messages. Link watches the sensor dongle and shows the dongle screen
 * when it is disconnected or the link screen when it is connected. If the dongle is unusable, Link
 * shows a dialog and shuts the application down. Personalize shows a loading indicator, starts a
 * profile download for the current user and shows the personalize screen. Later dongle change
 * events are debounced by one second through a shared timer field and applied on the UI thread.
 * Close detaches the dongle handlers, and the download callback forwards the metadata or reports
 * an error.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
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
using QuaveRia.Wpf.ViewModels.Onboarding;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.ViewModels
{
    public class PopupWindowViewModel : INotifyPropertyChanged
    {
        private readonly ILog _log;
        private bool _canInteract;
        private Visibility _loadingVisibility ;
        /// <summary>
        /// The child screen now displayed. It is set only by the personalize branch and by
        /// ProcessDongleConnected.
        /// </summary>
        private NewOnboardingBaseViewModel _currentViewModel;
        private NewOnboardingLinkViewModel _onboardingLinkViewModel;
        private readonly ISensorManager _sensorManager;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly IDialog _dialog;
        /// <summary>
        /// All three child view models are fetched again from the ViewModelLocator resource on
        /// every navigation message.
        /// </summary>
        private NewOnboardingPersonalizeViewModel _onboardingPersonalizeViewModel;
        private DongleViewModel _dongleViewModel;
        /// <summary>
        /// The newest pending debounce timer. It is swapped atomically so that a newer dongle event
        /// replaces an older pending one.
        /// </summary>
        private Timer _bufferTimer;

        public PopupWindowViewModel(ISensorManager sensorManager, IDialog dialog, ICurrentUserManager currentUserManager)
        {
            _sensorManager = sensorManager;
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            CanInteract = true;
            // Collapsed hides the indicator and takes no layout space until a profile download
            // starts.
            LoadingVisibility = Visibility.Collapsed;
            Messenger.Default.Register<NewOnboardingNavigationType>(this, type =>
            {
                // Refreshed before the switch so the children are assigned before one is shown. If
                // the locator resource is missing, they keep their previous values, which are null
                // on the first message.
                InitViewModels();
                switch (type)
                {
                    case NewOnboardingNavigationType.Link:
                        // Any of the four unusable states shows a dialog and then shuts the
                        // application down. Other states match no case and do nothing.
                        _sensorManager.RegisterDongleConnectionState((update, description) =>
                        {
                            switch (update)
                            {
                                case LBSensorManager.DongleConnectionState.BadDongleConnectionState:
                                case LBSensorManager.DongleConnectionState.DongleIsNotConnected:
                                case LBSensorManager.DongleConnectionState.DongleNeedsFirmwareUpdate:
                                case LBSensorManager.DongleConnectionState.DongleNotSupported:
                                    _dialog.ShowMessage(Properties.Resources.DongleUnusableText, Properties.Resources.DongleUnusableTitle);
 
                                    Application.Current.Shutdown();
                                    break;
                            }
                        });
                        // Re-attached on every Link message; the handler is removed first so it is
                        // attached only once.
                        _sensorManager.DongleStateChanged -= SensorManagerOnDongleStateChanged;
                        _sensorManager.DongleStateChanged += SensorManagerOnDongleStateChanged;
                        // Applies the present state once immediately, without the one-second delay
                        // that later change events go through.
                        ProcessDongleConnected(_sensorManager.IsDongleConnected);
                        break;
                    case NewOnboardingNavigationType.Personalize:
                        // DownloadProfileCallback is the only code that hides the indicator again.
                        LoadingVisibility = Visibility.Visible;
                        var currentUser = _currentUserManager.GetCurrentUser();
                        if (currentUser != null)
                        {
                            // The outcome is handled in DownloadProfileCallback. With no current
                            // user, no download is started here.
                            _sensorManager.DownloadProfileMetadataAsync(currentUser.Email, currentUser.Password, DownloadProfileCallback);
                        }
                        CurrentViewModel = _onboardingPersonalizeViewModel;
                        // Activate(true) runs every time this branch runs, even when the
                        // personalize screen was already current and the setter raised nothing.
                        CurrentViewModel.Activate(true);
                        break;
                }

            });

        }

        /// <summary>
        /// Debounces dongle events. Each event starts a timer that fires once after one second, and
        /// a new event within that second replaces and disposes the pending timer, so only the last
        /// state is applied. For example, events for disconnected and then connected 300 ms apart
        /// give a single ProcessDongleConnected(true) about 1.3 s after the first event.
        /// </summary>
        private void SensorManagerOnDongleStateChanged(object sender, bool isDongleConnected)
        {
            // Declared before assignment so the callback can refer to its own timer.
            Timer timer = null;
            timer = new Timer((state) =>
                                            {
                                                // Skipped when no application object exists.
                                                // Dispatcher.Invoke runs the screen change on the UI
                                                // thread and blocks the timer thread until it
                                                // finishes.
                                                if (Application.Current != null)
                                                {
                                                    Application.Current.Dispatcher.Invoke(
                                                        () =>
                                                        ProcessDongleConnected(
                                                            isDongleConnected));
                                                }
                                                // The one-hour period never matters, because the
                                                // timer disposes itself after its first tick.
                                                timer.Dispose();
                                                // Clears the shared field only if it still holds
                                                // this timer, so a newer pending timer is left in
                                                // place.
                                                Interlocked.CompareExchange(ref _bufferTimer, null, timer);
                                            },
                                       null,
                                       TimeSpan.FromSeconds(1),
                                       TimeSpan.FromHours(1));
            // Publishes the new timer and takes the old one in a single atomic step. Disposing the
            // old one stops a tick that has not yet started.
            var previousTimer = Interlocked.Exchange(ref _bufferTimer, timer);
            if (previousTimer != null)
            {
                previousTimer.Dispose();
            }
        }

        private void ProcessDongleConnected(bool isDongleConnected)
        {
            if (!isDongleConnected)
            {
                // The dongle view model is sent false before it becomes current. On a connection,
                // only the link screen is activated.
                Messenger.Default.Send<bool, DongleViewModel>(false);
                CurrentViewModel = _dongleViewModel;
            }
            else
            {
                CurrentViewModel = _onboardingLinkViewModel;
                CurrentViewModel.Activate(true);
            }
        }

        /// <summary>
        /// Detaches both dongle handlers that the Link navigation attached.
        /// </summary>
        public void Close()
        {
            _sensorManager.DongleStateChanged -= SensorManagerOnDongleStateChanged;
            _sensorManager.UnregisterDongleConnectionStateHandler();
        }

        public void InitViewModels()
        {
            // Returns without changing anything when the resource is absent or is not a
            // ViewModelLocator.
            var vml = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            if (vml == null) { return; }
            _onboardingLinkViewModel = vml.NewOnboardingLink;
            _onboardingPersonalizeViewModel = vml.NewOnboardingPersonalize;
            _dongleViewModel = vml.Dongle;
        }

        #region Properties

        public NewOnboardingBaseViewModel CurrentViewModel
        {
            get { return _currentViewModel; }
            set
            {
                // Compares references, so setting the same child again raises no change.
                if (value == _currentViewModel) { return; }
                _currentViewModel = value;
                OnPropertyChanged();
            }
        }

        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                if (value.Equals(_canInteract)) { return; }
                _canInteract = value;
                OnPropertyChanged();
            }
        }

        public Visibility LoadingVisibility
        {
            get { return _loadingVisibility; }
            set
            {
                if (value.Equals(_loadingVisibility)) { return; }
                _loadingVisibility = value;
                OnPropertyChanged();
            }
        }

        #endregion

        /// <summary>
        /// Re-enables interaction and hides the loading indicator before checking the status,
        /// whatever the code.
        /// </summary>
        private void DownloadProfileCallback(LBConstants.StatusCodes code,
                                                   TalleRix.Core.LBOwnerMetadata metadataafterdownload)
        {
            _log.DebugFormat("PopupWindow.DownloadProfileCallback Status code: {0}", code);
            CanInteract = true;
            LoadingVisibility = Visibility.Collapsed;
            switch (code)
            {
                case LBConstants.StatusCodes.DownloadSucceeded:
                    // Only success forwards the downloaded metadata, and only to the personalize
                    // view model.
                    Messenger.Default.Send<LBOwnerMetadata, NewOnboardingPersonalizeViewModel>(metadataafterdownload);
                    break;
                case LBConstants.StatusCodes.OperationAbortedNoInternet:
                    _dialog.ShowMessage(Properties.Resources.NoInternetErrorText, Properties.Resources.NoInternetErrorTitle);
                    // Each failure path shows its own dialog and then sends PopupWindow recipients
                    // an empty notification.
                    Messenger.Default.Send<NotificationMessage, PopupWindow>(new NotificationMessage(string.Empty));
                    break;
                case LBConstants.StatusCodes.OperationFailed:
                    _dialog.ShowMessage(Properties.Resources.ErrorDownloadingInfoText, Properties.Resources.ErrorDownloadingInfoTitle);
                    Messenger.Default.Send<NotificationMessage, PopupWindow>(new NotificationMessage(string.Empty));
                    break;
                case LBConstants.StatusCodes.OperationFailedInvalidLogin:
                    _dialog.ShowMessage(Properties.Resources.ErrorDownloadingInfoInvalidLoginText, Properties.Resources.ErrorDownloadingInfoInvalidLoginTitle);
                    Messenger.Default.Send<NotificationMessage, PopupWindow>(new NotificationMessage(string.Empty));
                    break;
                default:
                    // An unlisted status code is formatted into the message text, with the same
                    // follow-up notification.
                    _dialog.ShowMessage(string.Format("Unknown code: {0}", code));
                    Messenger.Default.Send<NotificationMessage, PopupWindow>(new NotificationMessage(string.Empty));
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
