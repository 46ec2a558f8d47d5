/*
 * Drives the onboarding page where a new user enters an email and a password twice and registers.
 * CreateAccount validates the input locally, locks the page and hands the credentials to the
 * sensor manager. CreateAccountCallback then either records the new user and moves to the
 * personalize page, or, when the account already exists, asks for the profile.
 * DownloadProfileCallback stores the downloaded owner data and moves on the same way. CanInteract
 * and LoadingVisibility form the shared busy state: they are set to false and Visible before each
 * request and restored at the top of each callback. Pages change only through messages sent with
 * the MvvmLight messenger to NewOnboardingViewModel.
 */
using System;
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
    public class NewOnboardingCreateAccountViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Bound form fields. They stay null until Activate sets them to empty strings. Their
        /// setters skip the change event when the new value equals the old one by ordinal string
        /// comparison.
        /// </summary>
        private string _email;
        private string _password;
        private string _passwordReentered;

        private RelayCommand _createAccountCommand;
        private RelayCommand _backCommand;

        /// <summary>
        /// Busy state read by both commands and every callback. While a request is pending,
        /// CanInteract is false, which makes both can-execute checks fail, and the loading
        /// indicator is shown.
        /// </summary>
        private Visibility _loadingVisibility;
        private bool _canInteract;

        private readonly ISensorManager _sensorManager;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly IAnalytics _analytics;
        private readonly ILog _log;
        private readonly IDialog _dialog;

        /// <summary>
        /// The logger is named after this class, which is read by reflection from the running
        /// constructor.
        /// </summary>
        public NewOnboardingCreateAccountViewModel(ISensorManager sensorManager, IDialog dialog, ICurrentUserManager currentUserManager, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _analytics = analytics;

            LoadingVisibility = Visibility.Hidden;
            CanInteract = true;
        }

        public string Email
        {
            get { return _email; }
            set
            {
                // Returning early avoids a PropertyChanged event, and so a binding update, when
                // the same text is assigned again.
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

        public string PasswordReentered
        {
            get { return _passwordReentered; }
            set
            {
                if (value == _passwordReentered)
                    return;
                _passwordReentered = value;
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
        /// Created lazily on first read and then reused, so the view always binds to one instance.
        /// CreateAccount can run only while CanInteract is true, which blocks a second submission
        /// while a request is pending.
        /// </summary>
        public RelayCommand CreateAccountCommand
        {
            get
            {
                return _createAccountCommand ??
                       (_createAccountCommand = new RelayCommand(CreateAccount, () => CanInteract));
            }
        }

        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand ??
                       (_backCommand = new RelayCommand(() =>
                       {
                           // The two type arguments make MvvmLight deliver this message only to
                           // recipients of type NewOnboardingViewModel that are registered for
                           // NewOnboardingNavigation. SlideReverse is used for this backward step;
                           // the forward steps use Slide.
                           Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                           {
                               OnboardingNavigationType = NewOnboardingNavigationType.Initial,
                               TransitionType = TransitionType.SlideReverse
                           });
                       }, () => CanInteract));
            }
        }

        /// <summary>
        /// Public, so it can also be called directly. If validation fails, it returns at once after
        /// a dialog; otherwise the result arrives later in CreateAccountCallback.
        /// </summary>
        public void CreateAccount()
        {
            if (!CreateAccountValidation())
                return;

            // Locking the page before the call keeps the user from editing or resubmitting while
            // the request is in flight; every callback branch unlocks it again.
            CanInteract = false;
            LoadingVisibility = Visibility.Visible;
            _sensorManager.CreateAccountAsync(Email, Password, CreateAccountCallback);
        }

        /// <summary>
        /// Handles the profile download started when the account already exists. On eOK the
        /// credentials and the downloaded metadata become the current user. They are serialized
        /// into the application settings together with the email as last username. The metadata is
        /// then sent to the personalize page before the navigation message moves there.
        /// </summary>
        private void DownloadProfileCallback(LBConstants.StatusCodes code, LBOwnerMetadata metadataafterdownload)
        {
            _log.DebugFormat("DownloadProfileCallback Status code: {0}", code);

            // Unlocked before the switch, so every status, including unknown ones, leaves the page
            // usable.
            CanInteract = true;
            LoadingVisibility = Visibility.Hidden;

            switch (code)
            {
                case LBConstants.StatusCodes.eOK:
                    // save password so that next time cloud connection (for bussiness queries) could be done
                    var user = new CurrentUser()
                    {
                        Email = Email,
                        Password = Password,
                        OwnerMetadata = metadataafterdownload
                    };
                    _currentUserManager.SetCurrentUser(user);
                    // Save persists CurrentUserData and LastUsername in the user settings; until
                    // it runs, the assignments exist only in memory.
                    Properties.Settings.Default.CurrentUserData = CurrentUser.ToSerializedString(user);
                    Properties.Settings.Default.LastUsername = Email;
                    Properties.Settings.Default.Save();

                    // sending some info to personalize page needed to show
                    Messenger.Default.Send<LBOwnerMetadata, NewOnboardingPersonalizeViewModel>(metadataafterdownload);

                    // go to personalize page
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.Personalize,
                        TransitionType = TransitionType.Slide
                    });

                    break;
                // Both a failed download and an empty result are reported with the same
                // download-error message.
                case LBConstants.StatusCodes.eFailure: // download error
                case LBConstants.StatusCodes.eDataEmpty:
                    CanInteract = true;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(Properties.Resources.ErrorDownloadingInfoText,
                        Properties.Resources.ErrorDownloadingInfoTitle);
                    break;
                case LBConstants.StatusCodes.eDisconnected: // no internet
                    CanInteract = true;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(Properties.Resources.NoInternetErrorText,
                        Properties.Resources.NoInternetErrorTitle);
                    break;
                // Any other status is shown raw, as "Unknown code: " followed by the enum value's
                // name.
                default:
                    _dialog.ShowMessage(string.Format("Unknown code: {0}", code));
                    break;
            }
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, so the user sees exactly
        /// one dialog per attempt. True means all five checks passed.
        /// </summary>
        private bool CreateAccountValidation()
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
            // 8, "pass123" (7 characters) fails and "pass1234" passes. Leading and trailing spaces
            // count toward the length.
            if (Password.Length < AppConstants.MinPasswordSize)
            {
                _dialog.ShowMessage(Properties.Resources.PasswordTooShortText,
                    Properties.Resources.PasswordTooShortTitle);
                return false;
            }

            if (string.IsNullOrWhiteSpace(PasswordReentered))
            {
                _dialog.ShowMessage(Properties.Resources.InvalidPasswordConfirmationText,
                    Properties.Resources.InvalidPasswordConfirmationTitle);
                return false;
            }

            // Ordinal, case-sensitive comparison, so "Secret1" and "secret1" fail this check.
            if (Password != PasswordReentered)
            {
                _dialog.ShowMessage(Properties.Resources.DifferentPasswordConfirmationText,
                    Properties.Resources.DifferentPasswordConfirmationTitle);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Receives the create-account result. The email and status code are logged; the password
        /// is not.
        /// </summary>
        private void CreateAccountCallback(LBConstants.StatusCodes statusCode)
        {
            _log.InfoFormat("CreateAccountCallback Email:{0} Return code:{1}", Email, statusCode);

            // Unlocked before the switch, so every status leaves the page usable again.
            CanInteract = true;
            LoadingVisibility = Visibility.Hidden;

            switch (statusCode)
            {
                case LBConstants.StatusCodes.eAccountCreated:

                    Properties.Settings.Default.LastUsername = Email; // store last username on app config
                    Properties.Settings.Default.Save();

                    // The locator is looked up in the application resources. If the key is missing
                    // or holds another type, as yields null and IsNewAccount is left unchanged.
                    var app = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
                    if (app != null)
                    {
                        app.AppManager.IsNewAccount = true;
                    }

                    // Unlike the download path, no OwnerMetadata is set and the user is not
                    // serialized into settings. Only LastUsername was persisted above.
                    _currentUserManager.SetCurrentUser(new CurrentUser() // storing password for other query types (download information, upload, etc)
                    {
                        Email = Email,
                        Password = Password
                    });

                    // Marks the application state so onboarding counts as unfinished for the newly
                    // created account.
                    SetOnboardingNotCompleted();
                    _analytics.Track(AnalyticsTrackEventsType.CreateAccount, null);

                    Messenger.Default.Send<LBOwnerMetadata, NewOnboardingPersonalizeViewModel>(null); // sending some info to personalize page needed to show (null: default)

                    // go to personalize page
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.Personalize,
                        TransitionType = TransitionType.Slide
                    });
                    break;
                // Both codes are treated as an account that already exists for these credentials.
                // After the message, the profile is downloaded with the same email and password,
                // and DownloadProfileCallback continues the flow.
                case LBConstants.StatusCodes.eFileAlreadyExists:
                case LBConstants.StatusCodes.eable2lock:
                    _dialog.ShowMessage(Properties.Resources.RegisterErrorAlreadyOwnedByYouText,
                        Properties.Resources.RegisterErrorAlreadyOwnedByYouTitle);

                    // populating next page data
                    _sensorManager.DownloadProfileMetadataAsync(Email, Password, DownloadProfileCallback);
                    break;
                // Both codes are reported with the password-mismatch message.
                case LBConstants.StatusCodes.eError_creating_account:
                case LBConstants.StatusCodes.eBadAccount:
                    _dialog.ShowMessage(Properties.Resources.MismatchPasswordText,
                        Properties.Resources.MismatchPasswordTitle);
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

        /// <summary>
        /// Does nothing when the locator resource is missing or has another type, as in
        /// CreateAccountCallback.
        /// </summary>
        private void SetOnboardingNotCompleted()
        {
            var app = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            if (app != null)
            {
                app.AppManager.IsOnboardingCompleted = false;
            }
        }

        #region events INotifyPropertyChanged events
        /// <summary>
        /// A change of a property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null reference. CallerMemberName supplies the calling
            // property's name.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Runs each time the page is shown. It records the page view, clears any busy state left
        /// from before, and empties all three fields so earlier input is not shown again.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            _analytics.Page(AnalyticsPageEventsType.OnboardCreateAccount, null);

            LoadingVisibility = Visibility.Hidden;
            CanInteract = true;

            Email = string.Empty;
            Password = string.Empty;
            PasswordReentered = string.Empty;
        }
    }
}
