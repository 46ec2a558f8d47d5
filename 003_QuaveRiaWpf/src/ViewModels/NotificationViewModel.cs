/*
 * Drives a notification banner and a progress bar from messenger messages. String messages set the
 * banner text, and the text setter also shows or hides the banner. Tuple messages carry either
 * remaining seconds, which start a timed bar animation, or a percentage, which moves the bar to
 * that value. The progress handling stamps _lastNotificationReceivedDate. A timer ticking every 2
 * s hides the bar and clears the text once that stamp is more than 3 s old.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using static TalleRix.Core.LBSensorManager;
using static TalleRix.Globals.LBConstants;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Annotations;
using log4net;

namespace QuaveRia.Wpf.ViewModels
{
    public class NotificationViewModel : INotifyPropertyChanged
    {
        #region private members

        private readonly ISensorManager _sensorManager;
        private readonly ILog _log;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;
        private string _notificationText;
        private Visibility _notificationVisibility;
        private Visibility _waitingBarVisibility;
        private bool _startWaitingBar;
        private Duration _waitingBarDuration;
        private int _waitingBarValue;
        private Timer _hideNotificationTimer;
        /// <summary>
        /// For RemainingTime this is set ahead to the expected end of the bar animation, so the
        /// hide timer waits for it.
        /// </summary>
        private DateTime _lastNotificationReceivedDate;
        #endregion

        public NotificationViewModel(ISensorManager sensorManager,
            IDialog dialog, ICurrentUserManager currentUserManager)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            NotificationVisibility = Visibility.Collapsed;
            WaitingBarVisibility = Visibility.Collapsed;

            Messenger.Default.Register<String>(this, (string s) =>
            {
                NotificationText = s;
            });

            Messenger.Default.Register<Tuple<int, NotificationMessageType>>(this, (tuple) =>
            {
                switch (tuple.Item2)
                {
                    case NotificationMessageType.RemainingTime:
                        // Two seconds are held back. A value of 2 or less hides the bar and clears
                        // the text at once. Otherwise, 10 s gives an 8 s bar duration and a stamp
                        // 8 s ahead, so the bar is cleared about 3–5 s after it should finish.
                        if (tuple.Item1 <= 2)
                        {
                            WaitingBarVisibility = Visibility.Collapsed;
                            NotificationText = String.Empty;
                            return;
                        }

                        WaitingBarVisibility = Visibility.Visible;
                        int remainingTime = (tuple.Item1 - 2) < 0 ? 0 : tuple.Item1 - 2;
                        _lastNotificationReceivedDate = DateTime.Now.AddSeconds(remainingTime);
                        WaitingBarDuration = new Duration(new TimeSpan(0, 0, remainingTime));
                        StartWaitingBar = true;
                        break;
                    case NotificationMessageType.Percentage:
                        // Stopping here and starting at the end makes StartWaitingBar change on
                        // every percentage message below 100, so each of them raises
                        // PropertyChanged for it.
                        StartWaitingBar = false;
                        // At 100 or more, the bar is pinned full and left visible. The stamp is
                        // not refreshed, so the hide timer removes the bar within a few seconds.
                        if (tuple.Item1 >= 100)
                        {
                            WaitingBarValue = 100;
                            WaitingBarVisibility = Visibility.Visible;
                            return;
                        }

                        _lastNotificationReceivedDate = DateTime.Now;

                        WaitingBarVisibility = Visibility.Visible;
                        // Compared before WaitingBarValue is overwritten. A rise animates over 500
                        // ms; an equal or lower value jumps within 1 ms.
                        WaitingBarDuration = tuple.Item1 > WaitingBarValue
                            ? new Duration(new TimeSpan(0, 0, 0, 0, 500))
                            : new Duration(new TimeSpan(0, 0, 0, 0, 1));
                        WaitingBarValue = tuple.Item1;
                        StartWaitingBar = true;
                        break;
                }
            });

            // Runs on a thread-pool thread every 2 s, first after 2 s. String messages do not
            // touch the stamp, so text arriving after more than 3 s without progress is cleared at
            // the next tick.
            _hideNotificationTimer = new Timer(state =>
            {
                if (DateTime.Now - _lastNotificationReceivedDate > new TimeSpan(0, 0, 3))
                {
                    WaitingBarVisibility = Visibility.Collapsed;
                    NotificationText = String.Empty;
                }
            }, null, new TimeSpan(0, 0, 2), new TimeSpan(0, 0, 2));
        }

        #region public properties
        public string NotificationText
        {
            get { return _notificationText; }
            set
            {
                if (value == _notificationText) return;
                _notificationText = value;

                // Blank or whitespace text hides the banner and anything else shows it; only
                // non-blank text is logged.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _log.DebugFormat("New NotificationText: {0}", value);
                }
                
                NotificationVisibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
                OnPropertyChanged();
            }
        }

        public int WaitingBarValue
        {
            get { return _waitingBarValue; }
            set
            {
                if (value == _waitingBarValue) return;
                _waitingBarValue = value;
                OnPropertyChanged();
            }
        }
        public Visibility NotificationVisibility
        {
            get { return _notificationVisibility; }
            set
            {
                if (value == _notificationVisibility) return;
                _notificationVisibility = value;
                OnPropertyChanged();
            }
        }

        public Visibility WaitingBarVisibility
        {
            get { return _waitingBarVisibility; }
            set
            {
                if (value.Equals(_waitingBarVisibility)) return;
                _waitingBarVisibility = value;
                OnPropertyChanged();
            }
        }

        public bool StartWaitingBar
        {
            get { return _startWaitingBar; }
            set
            {
                if (value.Equals(_startWaitingBar)) return;
                _startWaitingBar = value;
                OnPropertyChanged();
            }
        }

        public Duration WaitingBarDuration
        {
            get { return _waitingBarDuration; }
            set
            {
                if (value.Equals(_waitingBarDuration)) return;
                _waitingBarDuration = value;
                OnPropertyChanged();
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
