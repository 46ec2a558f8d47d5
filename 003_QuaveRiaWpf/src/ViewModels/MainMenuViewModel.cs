/*
 * Backs the main menu. It shows orb navigation arrows, centered text and the last sync time, and
 * turns its three commands into messenger messages for the main and hour-by-hour view models.
 * State arrives from two sides. The orbs manager's availability events toggle the arrows'
 * visibility. Messenger broadcasts of type string, DateTime, bool and MainNavigationType update
 * the text, the sync time, interactivity and the remembered navigation. All registrations are made
 * in the constructor and are not removed in this class. The commands are enabled only while
 * CanInteract is true, which the bool broadcasts recompute.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.ViewModels
{
    public class MainMenuViewModel : INotifyPropertyChanged
    {
        private readonly ISensorManager _sensorManager;
        private readonly IOrbsManager _orbsManager;
        private readonly ILog _log;
        private bool _canInteract;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;
        private string _centeredText;
        /// <summary>
        /// Changed only by DateTime broadcasts on the default messenger.
        /// </summary>
        private DateTime _lastSyncedDate;

        private RelayCommand _navigateToTodayOrbsCommand;
        private RelayCommand _previousCommand;
        private RelayCommand _nextCommand;
        /// <summary>
        /// Stored as Visibility rather than bool so the view binds them directly. Hidden keeps the
        /// arrow's layout space, whereas Collapsed would not.
        /// </summary>
        private Visibility _isNextNavigationAvailable;
        private Visibility _isPreviousNavigationAvailable;
        /// <summary>
        /// The last MainNavigationType broadcast received, starting at the enum's zero value. The
        /// bool handler reads it to decide CanInteract.
        /// </summary>
        private MainNavigationType _mainNavigationType;

        public MainMenuViewModel(ISensorManager sensorManager, IDialog dialog, ICurrentUserManager currentUserManager, IOrbsManager orbsManager)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _orbsManager = orbsManager;

            // Reads the current availability first so the arrows are correct before any change
            // event fires.
            IsPreviousNavigationAvailable = _orbsManager.IsPreviousOrbAvailable ? Visibility.Visible : Visibility.Hidden;
            IsNextNavigationAvailable = _orbsManager.IsNextOrbAvailable ? Visibility.Visible : Visibility.Hidden;
            // Each event carries the new availability as a bool. These anonymous handlers cannot
            // be detached later.
            _orbsManager.PreviousOrbsAvailabilityChanged += delegate(object sender, bool b)
            {
                IsPreviousNavigationAvailable = b ? Visibility.Visible : Visibility.Hidden;
            };
            _orbsManager.NextOrbsAvailabilityChanged += delegate(object sender, bool b)
            {
                IsNextNavigationAvailable = b ? Visibility.Visible : Visibility.Hidden;
            };

            // The true argument asks for derived message types too, which cannot occur for string
            // or DateTime. Any string sent on the default messenger without a target replaces the
            // centered text.
            Messenger.Default.Register<string>(this, true, txt =>
                                                          CenteredText = txt);

            Messenger.Default.Register<DateTime>(this, true, date =>
            {
                _log.DebugFormat("New LastSynced Time: {0} ", date.ToShortTimeString());
                LastSyncedDate = date;
            });

            // Interaction stays on during hour-by-hour navigation and otherwise only while no
            // animation runs. For example, HourByHour with animation running gives true, while
            // Main with animation running gives false.
            Messenger.Default.Register<bool>(this, isAnimationRunning =>
                                                      CanInteract = _mainNavigationType == MainNavigationType.HourByHour || !isAnimationRunning
                                                  );

            // Only stores the value. CanInteract is not recomputed until the next bool broadcast.
            Messenger.Default.Register<MainNavigationType>(this, navigation =>
                                                                 { _mainNavigationType = navigation; });

            // Set after the registrations so the commands start enabled. A later bool broadcast
            // may turn them off.
            CanInteract = true;
                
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

        public string CenteredText
        {
            get { return _centeredText; }
            set
            {
                // String == compares null values without throwing.
                if (value == _centeredText) { return; }
                _centeredText = value;
                OnPropertyChanged();
            }
        }

        public DateTime LastSyncedDate
        {
            get { return _lastSyncedDate; }
            set
            {
                if (value.Equals(_lastSyncedDate)) { return; }
                _lastSyncedDate = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand NavigateToTodayOrbsCommand
        {
            get
            {
                // The action sends an empty-text NotificationMessage first to MainViewModel
                // recipients, then to HourByHourViewModel recipients.
                return _navigateToTodayOrbsCommand ??
                       (_navigateToTodayOrbsCommand =
                        new RelayCommand(
                            () =>
                                {
                                    Messenger.Default.Send<NotificationMessage, MainViewModel>(new NotificationMessage(string.Empty));
                                    Messenger.Default.Send<NotificationMessage, HourByHourViewModel>(new NotificationMessage(string.Empty));
                                },
                         () => CanInteract));
            }
        }

        public RelayCommand PreviousCommand
        {
            get
            {
                return _previousCommand ??
                       (_previousCommand =
                        new RelayCommand(
                            () =>
                                {
                                    // The orb step goes to the main view model as an
                                    // OrbNavigationType, followed by the same empty notification
                                    // to hour-by-hour that the today command sends.
                                    Messenger.Default.Send<OrbNavigationType, MainViewModel>(OrbNavigationType.PreviousOrb);
                                    Messenger.Default.Send<NotificationMessage, HourByHourViewModel>(new NotificationMessage(string.Empty));
                                },
                         () => CanInteract));
            }
        }

        public RelayCommand NextCommand
        {
            get
            {
                return _nextCommand ??
                       (_nextCommand =
                        new RelayCommand(
                            () =>
                                {
                                    // Same as PreviousCommand, but with NextOrb.
                                    Messenger.Default.Send<OrbNavigationType, MainViewModel>(OrbNavigationType.NextOrb);
                                    Messenger.Default.Send<NotificationMessage, HourByHourViewModel>(new NotificationMessage(string.Empty));
                                },
                         () => CanInteract));
            }
        }

        public Visibility IsNextNavigationAvailable
        {
            get { return _isNextNavigationAvailable; }
            set
            {
                if (value.Equals(_isNextNavigationAvailable)) { return; }
                _isNextNavigationAvailable = value;
                OnPropertyChanged();
            }
        }

        public Visibility IsPreviousNavigationAvailable
        {
            get { return _isPreviousNavigationAvailable; }
            set
            {
                if (value.Equals(_isPreviousNavigationAvailable)) { return; }
                _isPreviousNavigationAvailable = value;
                OnPropertyChanged();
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
