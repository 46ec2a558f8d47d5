/*
 * Gathers what an about window shows: the signed-in user's email, the entry assembly's version,
 * and the sensor's firmware details. The constructor fills every property once through
 * InitInformation, then registers with the default Messenger so that any NotificationMessage it
 * receives repeats that refresh. Each setter raises PropertyChanged only when the new string
 * differs, so a refresh that finds the same data updates no bindings. A missing user or missing
 * sensor properties turn the related fields into empty strings rather than null.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Core.Contracts;
using QuaveRia.Wpf.Annotations;
using System.Diagnostics;

namespace QuaveRia.Wpf.ViewModels
{
    public class AboutWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fallback value shown whenever the user or the sensor data is not available.
        /// </summary>
        private const string EmptyString = "";
        private readonly ISensorManager _sensorManager;
        private readonly ICurrentUserManager _currentUserManager;
        private string _email;
        private string _applicationVersion;
        private string _applicationRevision;
        private string _firmwarePlatform;
        private string _firmwarePrmVersion;
        private string _firmwareBaseVersion;
        private RelayCommand _openSourcesLicencesLinkCommand;

        public AboutWindowViewModel(ISensorManager sensorManager, ICurrentUserManager currentUserManager)
        {
            _sensorManager = sensorManager;
            _currentUserManager = currentUserManager;
            InitInformation();
            // The message content is ignored; receiving one simply re-reads the user, version and
            // firmware values, for example after another user signs in.
            Messenger.Default.Register<NotificationMessage>(this, msg => InitInformation());
        }

        private void InitInformation()
        {
            var sensorView = _sensorManager.GetSensorProperties();
            // With no current user the email shows as empty instead of null.
            Email = _currentUserManager.GetCurrentUser() != null ? _currentUserManager.GetCurrentUser().Email : EmptyString;

            ApplicationVersion = $"{Assembly.GetEntryAssembly().GetName().Version.Major}.{Assembly.GetEntryAssembly().GetName().Version.Minor}.{Assembly.GetEntryAssembly().GetName().Version.Build}";
            ApplicationRevision = Assembly.GetEntryAssembly().GetName().Version.Revision.ToString();

            // A null sensorView blanks all three firmware fields together, so none of them keeps
            // an older value.
            FirmwareBaseVersion = sensorView != null ? sensorView.BaseFirmwareVersion : EmptyString;
            FirmwarePrmVersion = sensorView != null ? sensorView.PrmFirmwareVersion : EmptyString;
            FirmwarePlatform = sensorView != null ? sensorView.SensorPlatform : EmptyString;
        }

        public string Email
        {
            get { return _email; }
            set
            {
                // String equality compares by value, so setting the same text again raises no
                // notification.
                if (value == _email) return;

                _email = value;
                OnPropertyChanged();
            }
        }
        
        public string ApplicationVersion
        {
            get { return _applicationVersion; }
            set
            {
                if (value == _applicationVersion) return;

                _applicationVersion = value;
                OnPropertyChanged();
            }
        }

        public string ApplicationRevision
        {
            get { return _applicationRevision; }
            set
            {
                if (value == _applicationRevision) return;

                _applicationRevision = value;
                OnPropertyChanged();
            }
        }

        public string FirmwareBaseVersion
        {
            get { return _firmwareBaseVersion; }
            set
            {
                if (value == _firmwareBaseVersion) return;

                _firmwareBaseVersion = value;
                OnPropertyChanged();
            }
        }
        
        public string FirmwarePrmVersion
        {
            get { return _firmwarePrmVersion; }
            set
            {
                if (value == _firmwarePrmVersion) return;

                _firmwarePrmVersion = value;
                OnPropertyChanged();
            }
        }
        
        public string FirmwarePlatform
        {
            get { return _firmwarePlatform; }
            set
            {
                if (value == _firmwarePlatform) return;

                _firmwarePlatform = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand OpenSourcesLicencesLinkCommand
        {
            // The command is created on first access and then reused; running it hands a fixed web
            // address to Process.Start, which opens it through the system shell.
            get { return _openSourcesLicencesLinkCommand ?? (_openSourcesLicencesLinkCommand = new RelayCommand(() => Process.Start("http://www.devicevendor.example/licences/open-sources/lift-windows/"))); }
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion INotifyPropertyChanged
    }
}
