/*
 * Tracks whether a coaching vibration session is running and offers a command to bring up the
 * coach view. The flag starts from the manager's current state, and the manager's
 * CoachVibrationsStartedOrEnded event then keeps it current, with its bool argument being true
 * when a session starts. ShowCoachCommand only sends a message addressed to MainTopMenuViewModel
 * recipients and leaves any response to them.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using log4net;
using QuaveRia.Core.Contracts;
using System.Reflection;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.Annotations;

namespace QuaveRia.Wpf.ViewModels
{
    public class CoachNotificationViewModel : INotifyPropertyChanged
    {
        private readonly ILog _log;
        private readonly ICoachVibrationsManager _coachVibrationsManager;
        private readonly IDialog _dialog;
        private bool _isCoachingSessionOn;
        private RelayCommand _showCoachCommand;

        public CoachNotificationViewModel(IDialog dialog, ICoachVibrationsManager coachVibrationsManager)
        {
            _dialog = dialog;
            _coachVibrationsManager = coachVibrationsManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // The current state is read before subscribing, so the view is correct even if no
            // event fires later.
            IsCoachingSessionOn = _coachVibrationsManager.IsCoachVibrationsEnabled;
            // The lambda keeps this view model reachable from the manager for as long as the
            // manager raises the event.
            _coachVibrationsManager.CoachVibrationsStartedOrEnded += (sender, isCoachSessionStarting) => { IsCoachingSessionOn = isCoachSessionStarting; };
        }
        
        public bool IsCoachingSessionOn
        {
            get { return _isCoachingSessionOn; }
            set
            {
                if (value.Equals(_isCoachingSessionOn)) return;

                _isCoachingSessionOn = value;
                OnPropertyChanged();
            }
        }
        
        public RelayCommand ShowCoachCommand
        {
            get
            {
                return _showCoachCommand ?? (_showCoachCommand = new RelayCommand(() =>
                {
                    // This Send overload delivers only to registered recipients of type
                    // MainTopMenuViewModel; the empty notification text carries no data, so the
                    // message acts only as a signal.
                    Messenger.Default.Send<NotificationMessage, MainTopMenuViewModel>(new NotificationMessage(string.Empty));
                }));
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
