/*
 * ChangePasswordCommand checks the two boxes through PasswordValidation and needs a current user
 * from ICurrentUserManager. It then turns CanInteract off and calls ISensorManager.ChangePassword
 * with the user's email, the stored password and the new one. The callback turns CanInteract back
 * on and acts on the status code. eOK writes the new password into the user, saves the serialized
 * user to Settings.Default and closes ChangePasswordWindow; eDisconnected shows the no-internet
 * dialog; any other code is shown raw. Each NotificationMessage delivered here empties both boxes
 * and unlocks the command.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using TalleRix.Globals;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Properties;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// Changes the current user's password in the cloud. The window copies its two password boxes
    /// into Password and RetypePassword; the old password is the stored one, which is replaced
    /// once the cloud has taken the new one.
    /// </summary>
    public class ChangePasswordViewModel : INotifyPropertyChanged
    {
        private readonly ISensorManager _sensorManager;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly IDialog _dialog;
        private readonly ILog _log;
        private bool _canInteract;
        private RelayCommand _changePasswordCommand;

        public ChangePasswordViewModel(ISensorManager sensorManager, ICurrentUserManager currentUserManager, IDialog dialog)
        {
            _sensorManager = sensorManager;
            _currentUserManager = currentUserManager;
            _dialog = dialog;
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            CanInteract = true;
            // Sent before the window opens: a new window starts with empty boxes.
            Messenger.Default.Register<NotificationMessage>(this, message =>
            {
                Password = string.Empty;
                RetypePassword = string.Empty;
                CanInteract = true;
            });
        }

        /// <summary>
        /// Plain auto-properties without change notification: the window writes them, and this
        /// class only reads them or resets them to empty.
        /// </summary>
        public string Password { get; set; }

        public string RetypePassword { get; set; }

        public RelayCommand ChangePasswordCommand => _changePasswordCommand ?? (_changePasswordCommand = new RelayCommand(() =>
        {
            if (!PasswordValidation())
                return;

            var currentUser = _currentUserManager.GetCurrentUser();
            // With no signed-in user the command ends silently, without a dialog.
            if (currentUser == null)
                return;

            CanInteract = false;
            // Captured before the call, so the password stored on eOK is the one that was sent,
            // even if the box changes in the meantime.
            var newPassword = Password;
            _sensorManager.ChangePassword(currentUser.Email, currentUser.Password, newPassword, code =>
            {
                _log.InfoFormat("ChangePasswordCallback User: {0} / Return code: {1}", currentUser.Email, code);
                // Re-enabled for every status code, so the user can retry after a failure.
                CanInteract = true;
                switch (code)
                {
                    // DownloadSucceeded has the same value, so it also lands here; in the same way
                    // OperationAbortedNoInternet and SensorNoInternet match eDisconnected.
                    case LBConstants.StatusCodes.eOK:
                        currentUser.Password = newPassword;
                        // Saved to the user settings so the stored copy of the user holds the new
                        // password too.
                        Settings.Default.CurrentUserData = CurrentUser.ToSerializedString(currentUser);
                        Settings.Default.Save();
                        Application.Current?.Dispatcher.Invoke(() =>
                            Messenger.Default.Send<NotificationMessage, ChangePasswordWindow>(new NotificationMessage(string.Empty)));
                        break;
                    case LBConstants.StatusCodes.eDisconnected:
                        _dialog.ShowMessage(Resources.NoInternetErrorText, Resources.NoInternetErrorTitle);
                        break;
                    default:
                        _dialog.ShowMessage(string.Format("Unknown code: {0}", code));
                        break;
                }
            });
        }, () => CanInteract));

        private bool PasswordValidation()
        {
            // Checks run in order and stop at the first failure. A whitespace-only entry reports
            // invalid and a short one reports too short; only after that are the two boxes
            // compared, so a short, mismatched pair reports too short.
            if (string.IsNullOrWhiteSpace(Password))
            {
                _dialog.ShowMessage(Resources.InvalidPasswordText, Resources.InvalidPasswordTitle);
                return false;
            }

            if (Password.Length < AppConstants.MinPasswordSize)
            {
                _dialog.ShowMessage(Resources.PasswordTooShortText, Resources.PasswordTooShortTitle);
                return false;
            }

            // Ordinal, case-sensitive comparison of the two boxes.
            if (Password != RetypePassword)
            {
                _dialog.ShowMessage(Resources.DifferentPasswordConfirmationText, Resources.DifferentPasswordConfirmationTitle);
                return false;
            }

            return true;
        }

        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                if (value == _canInteract) return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
