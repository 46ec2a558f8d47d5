/*
 * Backs the personalization screen, which shows a user's name, birth date, weight, height, gender
 * and profile picture and sends them to the sensor service. Personal data arrives as an
 * LBOwnerMetadata message and is copied into bindable properties and into the current user's
 * OwnerMetadata. Activate records whether the screen runs in a popup and starts an async picture
 * download. Saving uploads a newly chosen picture first and chains to the metadata upload from its
 * callback. The metadata callback persists the user and navigates onward, and CanInteract gates
 * all four commands while an upload runs.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using TalleRix.Core;
using TalleRix.Globals;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Properties;
using QuaveRia.Wpf.Windows;
using Microsoft.Win32;

#endregion

namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    /// <summary>
    /// Raises its own PropertyChanged for the bound fields and overrides the base view model's
    /// Activate.
    /// </summary>
    public class NewOnboardingPersonalizeViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        private string _firstName;
        private string _lastName;
        private RelayCommand _saveCommand;
        private RelayCommand _validationErrorCommand;
        private RelayCommand _backCommand;
        private RelayCommand _uploadImageCommand;
        private readonly ISensorManager _sensorManager;
        private DateTime? _birthDate;
        private double? _weight;
        private double? _height;
        private byte[] _imageData;
        private readonly ILog _log;
        private Visibility _loadingVisibility;
        /// <summary>
        /// False while an upload is in flight; every command's canExecute reads it.
        /// </summary>
        private bool _canInteract;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly IAnalytics _analytics;
        private bool _isMale;
        private Visibility _isBackButtonVisible;
        /// <summary>
        /// Stored by Activate and read after a successful save to choose between moving on in
        /// onboarding and closing the popup.
        /// </summary>
        private bool _fromPopup;
        /// <summary>
        /// One-shot timer that applies a downloaded picture 500 ms after the download callback; it
        /// disposes itself on its first run.
        /// </summary>
        private Timer _imageRefreshTimer;

        public NewOnboardingPersonalizeViewModel(ISensorManager sensorManager,
            IDialog dialog,
            ICurrentUserManager currentUserManager,
            IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _analytics = analytics;

            // The true argument also delivers messages whose type derives from LBOwnerMetadata to
            // SetPersonalData.
            Messenger.Default.Register<LBOwnerMetadata>(this, true, SetPersonalData);

            // The screen starts with the spinner hidden and the commands enabled.
            LoadingVisibility = Visibility.Hidden;
            CanInteract = true;
        }


        /// <summary>
        /// A null message clears the fields and records a skipped personalization. IsMale is not
        /// reset on that path, so it keeps its previous value.
        /// </summary>
        private void SetPersonalData(LBOwnerMetadata info)
        {
            if (info == null)
            {
                _log.DebugFormat("Personalize Screen: SetPersonalizeData() with info == null");
                FirstName = null;
                LastName = null;
                BirthDate = null;
                Weight = null;
                Height = null;
                ImageData = null;
                _analytics.Identify();
                _analytics.Track(AnalyticsTrackEventsType.PersonalizationDoneSkipped);
                return;
            }

            _log.DebugFormat("Personalize Screen: SetPersonalizeData() with info: {0}/{1}/{2}/{3}/{4}/{5} ",
                info.GetFname(),
                info.GetLname(),
                info.GetBirthDate(),
                info.GetHeight(),
                info.GetWeight(),
                info.GetGender());

            FirstName = info.GetFname();
            LastName = info.GetLname();
            DateTime birthday;
            // Parsing uses the invariant culture (month/day/year). If the string cannot be parsed, BirthDate keeps
            // whatever value it already had instead of being cleared.
            if (DateTime.TryParse(info.GetBirthDate(), CultureInfo.InvariantCulture, DateTimeStyles.None, out birthday))
            {
                BirthDate = birthday;
            }
            Weight = info.GetWeight();
            Height = info.GetHeight();
            // Only an exact lowercase "m" gives male; "M", null or any other string gives female.
            IsMale = info.GetGender() == "m";
            // The picture is never taken from this message; it is filled separately by the
            // download started in Activate.
            ImageData = null;
            // The stored metadata is rebuilt from the screen properties rather than taken from
            // info. The birth date is therefore rewritten as MM/dd/yyyy, and an unparseable date
            // is replaced by whatever BirthDate already held.
            var metadata = GetOnScreenData();
            _currentUserManager.GetCurrentUser().OwnerMetadata = metadata;
            _analytics.Identify();
            _analytics.Track(AnalyticsTrackEventsType.PersonalizationDoneWithInformation);
        }


        public string FirstName
        {
            get { return _firstName; }
            set
            {
                if (value == _firstName)
                    return;
                _firstName = value;
                OnPropertyChanged();
            }
        }

        public string LastName
        {
            get { return _lastName; }
            set
            {
                if (value == _lastName)
                    return;
                _lastName = value;
                OnPropertyChanged();
            }
        }

        public DateTime? BirthDate
        {
            get { return _birthDate; }
            set
            {
                // Nullable Equals compares values, so setting the same date again raises no
                // notification.
                if (value.Equals(_birthDate))
                    return;
                _birthDate = value;
                OnPropertyChanged();
            }
        }

        public double? Weight
        {
            get { return _weight; }
            set
            {
                if (value == _weight)
                    return;
                _weight = value;
                OnPropertyChanged();
            }
        }
        public double? Height
        {
            get { return _height; }
            set
            {
                if (value == _height)
                    return;
                _height = value;
                OnPropertyChanged();
            }
        }

        public byte[] ImageData
        {
            get { return _imageData; }
            set
            {
                // This compares array references only, so a new array with identical bytes still
                // raises PropertyChanged.
                if (value == _imageData)
                    return;
                _imageData = value;
                OnPropertyChanged();
            }
        }

        public bool IsMale
        {
            get { return _isMale; }
            set
            {
                if (value.Equals(_isMale))
                    return;
                _isMale = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsBackButtonVisible
        {
            get { return _isBackButtonVisible; }
            set
            {
                if(value.Equals(_isBackButtonVisible))
                    return;
                _isBackButtonVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility LoadingVisibility
        {
            get { return _loadingVisibility; }
            set
            {
                if (value.Equals(_loadingVisibility))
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
                if (value.Equals(_canInteract))
                    return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand UploadImageCommand
        {
            // Each command is created on first access and cached, so the view always binds to the
            // same instance.
            get { return _uploadImageCommand ?? (_uploadImageCommand = new RelayCommand(UploadImage, () => CanInteract)); }
        }

        public RelayCommand SaveCommand
        {
            get { return _saveCommand ?? (_saveCommand = new RelayCommand(SaveProfile, () => CanInteract)); }
        }

        public RelayCommand ValidationErrorCommand
        {
            get
            {
                return _validationErrorCommand ?? (_validationErrorCommand = new RelayCommand(() => _dialog.ShowMessage("Please fill out all required fields.", "Validation"), () => CanInteract));
            }
        }

        public RelayCommand BackCommand
        {
            get
            {
                // Send with a target type delivers the message only to recipients of type
                // NewOnboardingViewModel. It asks for the SignIn step with a reverse slide.
                return _backCommand ?? (_backCommand = new RelayCommand(() => Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation
                {
                    OnboardingNavigationType = NewOnboardingNavigationType.SignIn,
                    TransitionType = TransitionType.SlideReverse
                }), () => CanInteract));
            }
        }

        /// <summary>
        /// Set when the user picks a file and cleared after a successful picture upload. Together
        /// with a non-null ImageData, it decides whether saving uploads the picture first.
        /// </summary>
        public bool NewPicture { get; set; }

        private void SaveProfile()
        {
            if (!SaveProfileValidation())
            {
                return;
            }

            // Commands are disabled and the spinner shown before the async call. Each path through
            // the two upload callbacks restores them, including the chained success path.
            CanInteract = false;
            LoadingVisibility = Visibility.Visible;
            if (ImageData != null && NewPicture)
            {
                _log.DebugFormat("Personalize Screen: New picture, Uploading it..");
                // Credentials are read from the current user for each call; the metadata upload
                // follows from UploadUserImageCallback once the picture succeeds.
                _sensorManager.UploadUserImageAsync(_currentUserManager.GetCurrentUser().Email, _currentUserManager.GetCurrentUser().Password, ImageData,
                    UploadUserImageCallback);
            }
            else
            {
                // Without a new picture, the metadata is stored on the current user and uploaded
                // at once.
                var metadata = GetOnScreenData();
                _currentUserManager.GetCurrentUser().OwnerMetadata = metadata;
                _sensorManager.UploadProfileMetadataAsync(_currentUserManager.GetCurrentUser().Email, _currentUserManager.GetCurrentUser().Password, metadata, UploadProfileCallback);
            }
        }

        /// <summary>
        /// Names are passed as they are, even when null. Height, weight and birth date are set only
        /// when they have a value, so missing ones stay unset on the new metadata.
        /// </summary>
        private LBOwnerMetadata GetOnScreenData()
        {
            var metadata = new LBOwnerMetadata();
            metadata.SetFname(FirstName);
            metadata.SetLname(LastName);
            if (Height.HasValue)
            {
                metadata.SetHeight(Height.Value);
            }
            if (Weight.HasValue)
            {
                metadata.SetWeight(Weight.Value);
            }
            if (BirthDate.HasValue)
            {
                // Month and day are zero-padded to two digits and the year is written unpadded, so
                // month 3, day 7 produce "03/07/" followed by the year.
                metadata.SetBirthDate(string.Format("{0}/{1}/{2}", BirthDate.Value.Month.ToString("00"), BirthDate.Value.Day.ToString("00"), BirthDate.Value.Year));
            }
            // Gender is always written; when IsMale is false it becomes "f".
            metadata.SetGender(IsMale ? "m" : "f");
            return metadata;
        }

        private void UploadProfileCallback(LBConstants.StatusCodes statusCode)
        {
            _log.DebugFormat("UploadProfileCallback Status code: {0}", statusCode);
            // The screen is re-enabled before the outcome is handled, so the user can retry after
            // any failure with the entered values intact.
            CanInteract = true;
            LoadingVisibility = Visibility.Hidden;
            switch (statusCode)
            {
                case LBConstants.StatusCodes.SensorUploadUserMetadataSuccess:
                    // The current user, now holding the uploaded metadata, is serialized into the
                    // application settings and saved, so the profile persists across restarts.
                    Settings.Default.CurrentUserData = CurrentUser.ToSerializedString(_currentUserManager.GetCurrentUser());
                    Settings.Default.Save();
                    _analytics.Identify();
                    if (!_fromPopup)
                    {
                        Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation
                        {
                            OnboardingNavigationType = NewOnboardingNavigationType.Link,
                            TransitionType = TransitionType.Slide
                        });
                    }
                    else
                    {
                        // In popup mode an empty NotificationMessage is sent only to PopupWindow
                        // recipients instead of navigating.
                        Messenger.Default.Send<NotificationMessage, PopupWindow>(new NotificationMessage(String.Empty));
                    }
                    break;
                case LBConstants.StatusCodes.SensorUploadUserMetadataFail:
                    _dialog.ShowMessage(Resources.UploadProfileErrorText, Resources.UploadProfileErrorTitle);
                    break;
                case LBConstants.StatusCodes.SensorNoInternet:
                    _dialog.ShowMessage(Resources.NoInternetErrorText, Resources.NoInternetErrorTitle);
                    break;
                default:
                    _dialog.ShowMessage(string.Format("Unknown code: {0}", statusCode));
                    break;
            }
        }

        /// <summary>
        /// On success the commands stay disabled, because the chained metadata upload's callback
        /// re-enables them.
        /// </summary>
        private void UploadUserImageCallback(LBConstants.StatusCodes statusCode)
        {
            _log.DebugFormat("UploadUserImageCallback Status code: {0}", statusCode);

            switch (statusCode)
            {
                case LBConstants.StatusCodes.SensorUploadUserImageSuccess:
                    // Clearing the flag means that a retry after a failed metadata upload does not
                    // send the picture again.
                    NewPicture = false;
                    var metadata = GetOnScreenData();
                    _currentUserManager.GetCurrentUser().OwnerMetadata = metadata;
                    _sensorManager.UploadProfileMetadataAsync(_currentUserManager.GetCurrentUser().Email, _currentUserManager.GetCurrentUser().Password, metadata, UploadProfileCallback);
                    break;
                // The size message is formatted with AppConstants.ImageSizeMax, and the rejected
                // picture is dropped so the user must choose another.
                case LBConstants.StatusCodes.SensorUploadUserImageFailSizeTooLarge:
                    CanInteract = true;
                    ImageData = null;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(String.Format(Resources.UploadImageErrImageTooLargeText, AppConstants.ImageSizeMax), Resources.UploadImageErrImageTooLargeTitle);
                    break;
                case LBConstants.StatusCodes.SensorUploadUserImageFail:
                    CanInteract = true;
                    ImageData = null;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(Resources.UploadImageFailureText, Resources.UploadImageFailureTitle);
                    break;
                // Unlike the other failures, a lost connection keeps ImageData and NewPicture, so
                // the next save tries the same picture again.
                case LBConstants.StatusCodes.SensorNoInternet:
                    CanInteract = true;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(Resources.NoInternetErrorText, Resources.NoInternetErrorTitle);
                    break;
                default:
                    CanInteract = true;
                    ImageData = null;
                    LoadingVisibility = Visibility.Hidden;
                    _dialog.ShowMessage(string.Format("Unknown code: {0}", statusCode));
                    break;
            }
        }

        /// <summary>
        /// Only a successful download changes state; every other status is just logged.
        /// </summary>
        private void DownloadUserImageCallback(LBConstants.StatusCodes statusCode, byte[] downloadedImageData)
        {
            _log.DebugFormat("DownloadUserImageCallback Status code: {0}", statusCode);

            switch (statusCode)
            {
                case LBConstants.StatusCodes.SensorDownloadUserImageSuccess:
                    // The due time is 500 ms and the period one hour, but the callback disposes
                    // the timer on its first run, so it fires once. It runs on a thread-pool
                    // thread, so ImageData and its PropertyChanged are set off the UI thread.
                    _imageRefreshTimer = new Timer(state =>
                    {
                        // NewPicture is not touched, so a downloaded picture is shown but not
                        // uploaded again on save.
                        ImageData = downloadedImageData;
                        if (_imageRefreshTimer != null)
                        {
                            _imageRefreshTimer.Dispose();
                            _imageRefreshTimer = null;
                        }
                    }, null, new TimeSpan(0,0,0,0,500), new TimeSpan(1,0,0));
                    break;
            }
        }

        private bool SaveProfileValidation()
        {
            return true;
        }

        /// <summary>
        /// Offers jpg, png and jpeg files with a single selection; cancelling the dialog changes
        /// nothing.
        /// </summary>
        private void UploadImage()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Filter = "jpg files (*.jpg)|*.jpg|png files (*.png)|*.png|jpeg files (*.jpeg)|*.jpeg",
                Multiselect = false
            };
            if (openFileDialog.ShowDialog() == true)
            {
                NewPicture = true;
                // The chosen file is loaded and resized by BasicHelper, and only the resulting
                // bytes are kept as ImageData.
                var img = new Bitmap(openFileDialog.FileName);
                ImageData = BasicHelper.ResizeImageForProfile(img);
                _log.DebugFormat("UploadImage Path: {0}", openFileDialog.FileName);
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the handler to a local prevents a subscriber removed between the null check
            // and the call from causing a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The analytics page event differs between popup and onboarding use. The back button is
        /// collapsed in a popup, and each activation starts a new picture download.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            if (fromPopup)
            {
                _analytics.Page(AnalyticsPageEventsType.PersonalizeScreen);
            }
            else
            {
                _analytics.Page(AnalyticsPageEventsType.OnboardingPersonalizeScreen);
            }

            _fromPopup = fromPopup;
            IsBackButtonVisible = fromPopup ? Visibility.Collapsed : Visibility.Visible;
            _sensorManager.DownloadUserImageAsync(_currentUserManager.GetCurrentUser().Email, _currentUserManager.GetCurrentUser().Password, DownloadUserImageCallback);
        }
    }
}
