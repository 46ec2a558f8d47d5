/*
 * Drives the onboarding sign-in page, with login and password reset. Login validates the form,
 * locks the page and asks the sensor manager to check the credentials. On eable2lock,
 * SignInCallback saves the email as last username and keeps the page locked while
 * DownloadProfileCallback fetches the profile. That callback stores the current user, records the
 * sign-in and moves to the personalize page. AskResendPassword needs only a valid email and the
 * user's confirmation before calling ResetPasswordAsync, whose callback reports the result.
 */
using System.ComponentModel;
using System.Windows;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;
using TalleRix.Core;
using TalleRix.Globals;
using QuaveRia.Core;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    public class NewOnboardingSignInViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Bound form fields. Activate prefills Email from the last saved username and always
        /// clears Password.
        /// </summary>
        private string _email;
        private string _password;

        private RelayCommand _forgotPasswordCommand;
        private RelayCommand _signInCommand;
        private RelayCommand _backCommand;

        private readonly ISensorManager _sensorManager;
        private readonly IAnalytics _analytics;

        private Visibility _loadingVisibility;
        private readonly ILog _log;

        /// <summary>
        /// While false, all three commands report that they cannot execute, so no second request
        /// can start before the current one answers.
        /// </summary>
        private bool _canInteract;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;

        /// <summary>
        /// The logger is named after this class, which is read by reflection from the running
        /// constructor.
        /// </summary>
        public NewOnboardingSignInViewModel(ISensorManager sensorManager, IDialog dialog, ICurrentUserManager currentUserManager, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _analytics = analytics;
        }

        public string Email
        {
            get { return _email; }
            set
            {
                // Equal values return early, so bindings get no redundant PropertyChanged event.
                if (value == _email)
                    return;
                _email = value;
                OnPropertyChanged();
            }
        }
        
        public string Password
        {
            get { return _password; }
            set
            {
                if (value == _password)
                    return;
                _password = value;
                OnPropertyChanged();
            }
        }
        
        public Visibility LoadingVisibility
        {
            get { return _loadingVisibility; }
            set
            {
                if (Equals(value, _loadingVisibility))
                    return;
                _loadingVisibility = value;
                OnPropertyChanged();
            }
        }

        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                if ((value.Equals(_canInteract)))
                    return;

                _canInteract = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created lazily once and then reused; it can execute only while CanInteract is true.
        /// </summary>
        public RelayCommand ForgotPasswordCommand
        {
            get
            {
                return _forgotPasswordCommand ??
                       (_forgotPasswordCommand =
                           new RelayCommand(AskResendPassword, () => CanInteract));
            }
        }

        public RelayCommand SignInCommand
        {
            get
            {
                return _signInCommand ?? (_signInCommand = new RelayCommand(Login, () => CanInteract));
            }
        }

        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(() =>
                {
                    // MvvmLight delivers this only to recipients of type NewOnboardingViewModel;
                    // SlideReverse marks the step back to the initial page.
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.Initial,
                        TransitionType = TransitionType.SlideReverse

                    });
                }, () => CanInteract));
            }
        }

        #region methods Signin

        /// <summary>
        /// Bound to SignInCommand; the result arrives later in SignInCallback.
        /// </summary>
        private void Login()
        {
            if (!LoginValidation())
                return;

            // On success the page stays locked across two requests, the credential check and the
            // profile download, and is unlocked only in DownloadProfileCallback.
            LoadingVisibility = Visibility.Visible;

            CanInteract = false;
            _sensorManager.CheckLoginAsync(Email, Password, SignInCallback);
        }
        #endregion

        #region methods AskForgotPassword
        /// <summary>
        /// Validation requires only a well-formed email; the password field is not used. Nothing is
        /// locked until the user confirms.
        /// </summary>
        private void AskResendPassword()
        {
            if (!ResendPasswordValidation())
                return;

            _dialog.ShowConfirm(Properties.Resources.ResendPasswordText,
                Properties.Resources.ResendPasswordTitle, (res) =>
                {
                    // A declined confirmation leaves the page as it was and sends no request.
                    if (!res)
                        return;

                    LoadingVisibility = Visibility.Visible;

                    CanInteract = false;
                    _sensorManager.ResetPasswordAsync(Email, ResetPasswordCallback);
                });
        }

        /// <summary>
        /// Every outcome first unlocks the page and then shows exactly one message; nothing but the
        /// busy state changes.
        /// </summary>
        private void ResetPasswordCallback(LBConstants.StatusCodes statusCode)
        {
            _log.InfoFormat("ResetPasswordCallback User: {0} / Return code: {1}", Email, statusCode);
            CanInteract = true;
            LoadingVisibility = Visibility.Hidden;

            switch (statusCode)
            {
                case LBConstants.StatusCodes.ePasswordResetOK:
                    _dialog.ShowMessage(Properties.Resources.ResetPasswordSuccessText,
                        Properties.Resources.ResetPasswordSuccessTitle);
                    break;
                // An email unknown to the service and a general reset failure each get their own
                // message.
                case LBConstants.StatusCodes.eEmailNotFoundFromWebservice:
                    _dialog.ShowMessage(Properties.Resources.ResetPasswordUnknownLoginText,
                        Properties.Resources.ResetPasswordUnknownLoginTitle);
                    break;
                case LBConstants.StatusCodes.eResetPasswordFailure:
                    _dialog.ShowMessage(Properties.Resources.ResetPasswordFailText,
                        Properties.Resources.ResetPasswordFailTitle);
                    break;
                case LBConstants.StatusCodes.eDisconnected:
                    _dialog.ShowMessage(Properties.Resources.NoInternetErrorText,
                        Properties.Resources.NoInternetErrorTitle);
                    break;
                default:
                    _dialog.ShowMessage(string.Format("Unknown code: {0}", statusCode));
                    break;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Uses the same email and password checks as account creation, without the confirmation
        /// field. The first failing check shows its dialog and stops, so a blank email reports the
        /// email error even if the password is also blank.
        /// </summary>
        private bool LoginValidation()
        {
            if (string.IsNullOrWhiteSpace(Email) || !BasicHelper.IsEmailValid(Email))
            {
                _dialog.ShowMessage(Properties.Resources.InvalidEmailText,
                    Properties.Resources.InvalidEmailTitle);
                return false;
            }

            if (string.IsNullOrWhiteSpace(Password))
            {
                _dialog.ShowMessage(Properties.Resources.InvalidPasswordText,
                    Properties.Resources.InvalidPasswordTitle);
                return false;
            }

            // Password is not null here, because a blank one was rejected above. With a minimum of
            // 8, a 7-character password fails.
            if (Password.Length < AppConstants.MinPasswordSize)
            {
                _dialog.ShowMessage(Properties.Resources.PasswordTooShortText,
                    Properties.Resources.PasswordTooShortTitle);
                return false;
            }

            return true;
        }

        private bool ResendPasswordValidation()
        {
            if (string.IsNullOrWhiteSpace(Email) || !BasicHelper.IsEmailValid(Email))
            {
                _dialog.ShowMessage(Properties.Resources.InvalidEmailText,
                    Properties.Resources.InvalidEmailTitle);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the other callbacks, this one does not unlock the page first. The eable2lock
        /// branch must keep it locked for the follow-up download, so every other branch unlocks the
        /// page itself before showing its message.
        /// </summary>
        private void SignInCallback(LBConstants.StatusCodes code)
        {
            _log.InfoFormat("SignInCallback User: {0} / Return code: {1}", Email, code);
            switch (code)
            {
                case LBConstants.StatusCodes.eable2lock:
                {
                    // LastUsername is persisted as soon as the credentials are accepted, before
                    // the profile arrives, so it is kept even if the download then fails.
                    Properties.Settings.Default.LastUsername = Email; // store last username on app config
                    Properties.Settings.Default.Save();

                    _sensorManager.DownloadProfileMetadataAsync(Email,
                        Password, DownloadProfileCallback);
                    break;
                }
                // Both codes share one message that names neither the email nor the password as
                // the wrong part.
                case LBConstants.StatusCodes.eNotFound:
                case LBConstants.StatusCodes.eBadAccount:
                {
                    CanInteract = true;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(Properties.Resources.EmailOrPasswordIncorrectText,
                        Properties.Resources.EmailOrPasswordIncorrectTitle);
                    break;
                }
                case LBConstants.StatusCodes.eDisconnected:
                {
                    CanInteract = true;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(Properties.Resources.NoInternetErrorText,
                        Properties.Resources.NoInternetErrorTitle);
                    break;
                }
                default:
                {
                    CanInteract = true;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(string.Format("Unknown code: {0}", code));
                    break;
                }
            }
        }

        /// <summary>
        /// Final step of a sign-in. On eOK the credentials and the downloaded metadata become the
        /// current user and are serialized into the settings. A SignIn analytics event is tracked,
        /// and the metadata is sent to the personalize page before the navigation message moves
        /// there.
        /// </summary>
        private void DownloadProfileCallback(LBConstants.StatusCodes code,
            LBOwnerMetadata metadataafterdownload)
        {
            _log.DebugFormat("DownloadProfileCallback Status code: {0}", code);

            // Unlocks, for every status, the page that Login locked and SignInCallback kept
            // locked.
            CanInteract = true;
            LoadingVisibility = Visibility.Hidden;

            switch (code)
            {
                case LBConstants.StatusCodes.eOK:

                    // save password so that next time cloud connection(for bussiness queries) could be done
                    var user = new CurrentUser()
                    {
                        Email = Email,
                        Password = Password,
                        OwnerMetadata = metadataafterdownload
                    };

                    _currentUserManager.SetCurrentUser(user);
                    Properties.Settings.Default.CurrentUserData = CurrentUser.ToSerializedString(user);
                    // Only CurrentUserData is newly saved here; LastUsername was already saved in
                    // SignInCallback.
                    Properties.Settings.Default.Save();

                    _analytics.Track(AnalyticsTrackEventsType.SignIn, null);

                    // sending some info to personalize page needed to show
                    Messenger.Default.Send<LBOwnerMetadata, NewOnboardingPersonalizeViewModel>(metadataafterdownload);

                    // go to personalize page
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.Personalize,
                        TransitionType = TransitionType.Slide
                    });
                    break;
                case LBConstants.StatusCodes.eDisconnected:
                    _dialog.ShowMessage(Properties.Resources.NoInternetErrorText,
                        Properties.Resources.NoInternetErrorTitle);
                    break;
                // Unlike account creation, a failed download and an empty result get different
                // messages; the empty result uses the invalid-login text.
                case LBConstants.StatusCodes.eFailure:
                    _dialog.ShowMessage(Properties.Resources.ErrorDownloadingInfoText,
                        Properties.Resources.ErrorDownloadingInfoTitle);
                    break;
                case LBConstants.StatusCodes.eDataEmpty:
                    _dialog.ShowMessage(Properties.Resources.ErrorDownloadingInfoInvalidLoginText,
                        Properties.Resources.ErrorDownloadingInfoInvalidLoginTitle);
                    break;
                // Unhandled codes are shown as "Unknown code: " followed by the enum value's name.
                default:
                    _dialog.ShowMessage(string.Format("Unknown code: {0}", code));
                    break;
            }
        }

        #endregion

        #region events INotifyPropertyChanged events
        /// <summary>
        /// A change of a property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Activate / DeActivate
        /// <summary>
        /// Runs each time the page is shown. It records the page view and clears any leftover busy
        /// state. It prefills Email from the last saved username when one is set; a blank saved
        /// value leaves Email as it was. Password is always cleared.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            _analytics.Page(AnalyticsPageEventsType.OnboardSignIn, null);

            LoadingVisibility = Visibility.Hidden;
            CanInteract = true;

            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastUsername))
            {
                Email = Properties.Settings.Default.LastUsername;
            }
            Password = string.Empty;
        }
        #endregion
    }
}
