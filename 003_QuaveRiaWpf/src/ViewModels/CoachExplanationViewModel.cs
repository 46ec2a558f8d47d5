/*
 * Backs the coach explanation screen. A session-length index from 0 to 3 is mapped to seconds,
 * written to the sensor's buzzer, and sent to the top menu in minutes. Durations come back in two
 * ways: an int message, or the sensor's current buzzer session read on Activate.
 * SetSessionDuration turns either into an index through that same setter. While the screen is
 * active it listens for coaching-session changes. When a session starts, it navigates to the Coach
 * screen and, half a second later on a timer, asks the app manager to show the align window.
 */
namespace QuaveRia.Wpf.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using log4net;
    using Wpf.Annotations;
    using Wpf.Enums;
    using Core.Contracts;
    using static TalleRix.Core.LBSensor;
    using QuaveRia.Core.Enums;

    public class CoachExplanationViewModel : MainNavigationBaseViewModel, INotifyPropertyChanged
    {
        private readonly ILog _log;
        private readonly ICoachManager _coachManager;
        private readonly ISensorManager _sensorManager;
        private readonly IAnalytics _analytics;
        private RelayCommand _alignCommand;
        private RelayCommand _backCommand;
        private bool _canInteract;
        /// <summary>
        /// Index into the four session lengths: 0 is 5 minutes, 1 is 15 minutes, 2 is 1 hour and 3
        /// is 4 hours.
        /// </summary>
        private int _sessionLengthSelectedIndex;
        /// <summary>
        /// One-shot timer created when a coaching session starts; its own callback disposes it and
        /// clears this field.
        /// </summary>
        private Timer _alignWindowTimer;

        public CoachExplanationViewModel(ICoachManager coachManager, ISensorManager sensorManager, IAnalytics analytics)
        {
            _coachManager = coachManager;
            _sensorManager = sensorManager;
            _analytics = analytics;
            _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
            CanInteract = true;

            // Any int sent to this view model is treated as a duration in seconds; for example,
            // 900 selects index 1.
            Messenger.Default.Register<int>(this, SetSessionDuration);
        }

        #region bindings

        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                if ( value.Equals(_canInteract) ) {
                    return;
                }
                _canInteract = value;
                OnPropertyChanged(nameof(CanInteract));
            }
        }

        public int SessionLengthSelectedIndex
        {
            get { return _sessionLengthSelectedIndex; }
            set
            {
                // An unchanged index returns here, so the sensor is not written again and no
                // minutes message goes out. This also keeps SetSessionDuration from echoing a
                // duration that is already selected.
                if ( value.Equals(_sessionLengthSelectedIndex) ) {
                    return;
                }

                _sessionLengthSelectedIndex = value;

                // An index outside 0 to 3 leaves this at 0, and that 0 is still sent to the sensor
                // and the top menu.
                int durationInSeconds = 0;
                switch ( _sessionLengthSelectedIndex ) {
                    case 0:
                        durationInSeconds = 5*60;
                        break;
                    case 1:
                        durationInSeconds = 15*60;
                        break;
                    case 2:
                        durationInSeconds = 60*60;
                        break;
                    case 3:
                        durationInSeconds = 4*60*60;
                        break;
                }

                _sensorManager.SetBuzzerSessionLengthOnSensor(durationInSeconds);
                // The top menu gets minutes: index 2 gives 3600 seconds, which is sent as 60.
                Messenger.Default.Send<int, MainTopMenuViewModel>(durationInSeconds / 60);

                OnPropertyChanged(nameof(SessionLengthSelectedIndex));
            }
        }

        public RelayCommand AlignCommand
        {
            get
            {
                // The command is built once and cached, and its CanExecute reads CanInteract each
                // time it is queried.
                return _alignCommand ?? (_alignCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send<AppManagerMessageType, Helpers.AppManager>(AppManagerMessageType.ShowAlignWindow);
                }, () => CanInteract));
            }
        }

        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.Main);
                }, () => CanInteract));
            }
        }

        #endregion

        /// <summary>
        /// Removes the handler that Activate added, so session changes are only acted on while this
        /// screen is active.
        /// </summary>
        public override void Leave()
        {
            _coachManager.CoachingSessionsChanged -= CoachManagerOnCoachingSessionsChanged;
        }

        public override void Activate()
        {
            _coachManager.CoachingSessionsChanged += CoachManagerOnCoachingSessionsChanged;

            // Only the duration from the sensor callback is used; the active flag, the remaining
            // time and the last value are ignored.
            _sensorManager.GetCurrentBuzzerSession((active, duration, remaining, tgood) =>
            {
                SetSessionDuration(duration);
            });

            _analytics.Page(AnalyticsPageEventsType.CoachInfo);
        }

        private void SetSessionDuration(int duration)
        {
            // Only these four exact second counts select an index; any other duration leaves the
            // selection unchanged. For example, 3600 selects index 2, whose setter then writes
            // 3600 back to the sensor unless index 2 was already selected.
            switch ( duration ) {
                case 5*60:       // 5 Minutes
                    SessionLengthSelectedIndex = 0;
                    break;
                case 15*60:      // 15 Minutes
                    SessionLengthSelectedIndex = 1;
                    break;
                case 60*60:      // 1 Hour
                    SessionLengthSelectedIndex = 2;
                    break;
                case 4*60*60:    // 4 Hour
                    SessionLengthSelectedIndex = 3;
                    break;
            }
        }

        private void CoachManagerOnCoachingSessionsChanged(object sender, bool isCoachSessionStarting)
        {
            // A false value, meaning no session is starting, does nothing.
            if ( isCoachSessionStarting ) {
                // Fires after 500 ms with a one-hour period, but the callback disposes the timer
                // on its first run, so it acts once. The callback runs off the UI thread, so the
                // message is marshalled through the dispatcher. When Application.Current is null
                // nothing is shown, but the timer is still disposed.
                _alignWindowTimer = new Timer(state =>
                {
                    if ( Application.Current != null ) {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Messenger.Default.Send<AppManagerMessageType, Helpers.AppManager>(AppManagerMessageType.ShowAlignWindow);
                        });
                    }

                    if ( _alignWindowTimer != null ) {
                        _alignWindowTimer.Dispose();
                        _alignWindowTimer = null;
                    }
                }, null, new TimeSpan(0, 0, 0, 0, 500), new TimeSpan(1, 0, 0));

                // Navigation to the Coach screen happens right away, before the timer shows the
                // align window.
                Messenger.Default.Send<MainNavigationType, MainWindowViewModel>(MainNavigationType.Coach);
            }
        }

        #region boilerplate

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if ( handler != null ) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
