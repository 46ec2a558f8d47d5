/*
 * Drives the coaching screen. It shows the text and background color that arrive with the coach
 * manager's posture notifications. It also counts down the time left until the manager's session
 * end date. Activate and Leave form a pair: Activate subscribes to session changes and starts a
 * one-second timer that recomputes RemainingTime, and Leave undoes both. When the manager reports
 * a session that is not starting, or when BackCommand runs, a message sends the main window back
 * to the main view.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Models;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;

namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// Raises its own PropertyChanged through OnPropertyChanged at the end of the class. Every
    /// setter below returns early and raises nothing when the new value equals the stored one.
    /// </summary>
    public class CoachViewModel : MainNavigationBaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Commands are created on first read and cached here, so repeated reads by bindings return
        /// the same instance.
        /// </summary>
        private RelayCommand _alignCommand;
        private RelayCommand _backCommand;

        #region Private variables

        private readonly ILog _log;
        private bool _canInteract;
        private bool _animateText;
        private TimeSpan _remainingTime;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly ICoachManager _coachManager;
        private readonly IAnalytics _analytics;
        private string _mainCenteredText;
        private string _backgroundColor;
        /// <summary>
        /// Set by Activate and cleared by Leave. System.Threading.Timer callbacks run on a
        /// thread-pool thread, so RemainingTime changes are raised off the UI thread.
        /// </summary>
        private Timer _timeRemainingTimer;

        #endregion

        #region Constructor

        public CoachViewModel(IDialog dialog, ICurrentUserManager currentUserManager, ICoachManager coachManager, IAnalytics analytics)
        {
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _coachManager = coachManager;
            _analytics = analytics;

            // Both start enabled, and no other code in this class sets them, so the commands'
            // CanInteract checks pass for the object's life.
            CanInteract = true;
            AnimateText = true;

            // Attached once for the object's life and never detached, unlike the session handler
            // attached in Activate. The text is assigned before the color.
            _coachManager.CoachingPostureNotification += (sender, coachMessage) =>
                {
                    MainCenteredText = coachMessage.Text;
                    SetBackgroundColor(coachMessage.CoachMessageColorType);
                };
        }

        /// <summary>
        /// Maps the three known color types to WPF color names as strings. Any other value leaves
        /// the previous BackgroundColor unchanged.
        /// </summary>
        private void SetBackgroundColor(CoachMessageColorType coachMessageColorType)
        {
            switch (coachMessageColorType)
            {
                case CoachMessageColorType.Blue:
                    BackgroundColor = "Blue";
                    break;
                case CoachMessageColorType.Red:
                    BackgroundColor = "Red";
                    break;
                case CoachMessageColorType.Green:
                    BackgroundColor = "Green";
                    break;
            }
        }

        #endregion

        #region Properties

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

        public bool AnimateText
        {
            get { return _animateText; }
            set
            {
                if (value.Equals(_animateText)) { return; }
                _animateText = value;
                OnPropertyChanged();
            }
        }

        public TimeSpan RemainingTime
        {
            get { return _remainingTime; }
            set
            {
                if (value.Equals(_remainingTime)) { return; }
                _remainingTime = value;
                OnPropertyChanged();
            }
        }

        public string MainCenteredText
        {
            get { return _mainCenteredText; }
            set
            {
                if (value.Equals(_mainCenteredText)) { return; }
                _mainCenteredText = value;
                OnPropertyChanged();
            }
        }

        public string BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value.Equals(_backgroundColor)) { return; }
                _backgroundColor = value; 
                OnPropertyChanged();
            }
        }

        #endregion
        #region Commands

        public RelayCommand AlignCommand
        {
            get
            {
                // ?? returns the cached command. Otherwise the assignment both stores and returns
                // a new one. The second lambda is the can-execute test.
                return _alignCommand ??
                       (_alignCommand =
                        new RelayCommand(
                            () =>
                                {
                                    // Delivered only to recipients registered as AppManager,
                                    // asking for the align window.
                                    Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ShowAlignWindow);
                                },
                         () => CanInteract));
            }
        }

        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand ??
                        (_backCommand =
                        new RelayCommand(
                            () =>
                            {
                                // Delivered to MainWindowViewModel recipients. The same message is
                                // sent when the coaching session ends.
                                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.Main);
                            },
                            () => CanInteract));
            }
        }

        #endregion
        #region Activation

        public override void Activate()
        {
            // Seeds the countdown at once so the view does not wait for the first tick. For
            // example, an end date 90 seconds away gives 00:01:30, and an end date in the past
            // gives a negative span.
            RemainingTime = _coachManager.EndSessionDate-DateTime.Now;
            // Paired with the removal in Leave.
            _coachManager.CoachingSessionsChanged += CoachManagerOnCoachingSessionsChanged;
            
            // Disposing any earlier timer keeps a single countdown running when Activate is called
            // again.
            if (_timeRemainingTimer != null)
            {
                _timeRemainingTimer.Dispose();
                _timeRemainingTimer = null;
            }
            // The first tick comes after one second and then repeats every second, each time
            // recomputing from the current clock rather than subtracting.
            _timeRemainingTimer = new Timer(state =>
                {
                    RemainingTime = _coachManager.EndSessionDate-DateTime.Now;
                }, null ,TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            // Records a coach-start page event each time the screen activates.
            _analytics.Page(AnalyticsPageEventsType.CoachStart, null);
        }

        public override void Leave()
        {
            // Detaching here stops the session-end navigation once the screen has been left.
            _coachManager.CoachingSessionsChanged -= CoachManagerOnCoachingSessionsChanged;
            if (_timeRemainingTimer != null)
            {
                _timeRemainingTimer.Dispose();
                _timeRemainingTimer = null;
            }
        }

        /// <summary>
        /// Only an ending session (false) acts. It returns the main window to the main view, just
        /// as BackCommand does.
        /// </summary>
        private void CoachManagerOnCoachingSessionsChanged(object sender, bool isCoachSessionStarting)
        {
            if (isCoachSessionStarting) { return;}
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.Main);
        }

#endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters pass no argument.
        /// Copying the event to a local prevents a handler detached between the check and the call
        /// from causing a null call.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
