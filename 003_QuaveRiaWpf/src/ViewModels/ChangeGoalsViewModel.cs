/*
 * Loads the goals from IOrbsManager.TodayOrbs through Init, both in the constructor and on each
 * NotificationMessage delivered to this view model. SaveCommand turns CanInteract off, which also
 * disables the command, and passes both goals to SetCustomGoals with a callback. That callback
 * sends the close message to ChangeGoalsWindow on the UI dispatcher. Only Init turns CanInteract
 * back on, so Save stays disabled from a click until the next reload.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Core.Contracts;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// Edits today's posture-hours and steps goals. Each opening reloads them from today's orbs;
    /// Save sends them to the sensor and closes the window once the sensor has taken them.
    /// </summary>
    public class ChangeGoalsViewModel : INotifyPropertyChanged
    {
        private readonly IOrbsManager _orbsManager;
        private int _postureHoursGoal;
        private int _stepsGoal;
        private bool _canInteract;
        private RelayCommand _saveCommand;

        public ChangeGoalsViewModel(IOrbsManager orbsManager)
        {
            _orbsManager = orbsManager;
            // The window is first opened after AppManager's message, so the goals load here too.
            Init();
            // Catches NotificationMessages broadcast to all recipients or addressed to this type,
            // so any such broadcast reloads the goals and unlocks Save.
            Messenger.Default.Register<NotificationMessage>(this, message => Init());
        }

        public void Init()
        {
            PostureHoursGoal = _orbsManager.TodayOrbs.PostureOrb.GoalPostureHours;
            StepsGoal = _orbsManager.TodayOrbs.ActivityOrb.GoalSteps;
            CanInteract = true;
        }

        /// <summary>
        /// Created once on first read; its CanExecute reads CanInteract, so bindings see the
        /// command disabled after a click.
        /// </summary>
        public RelayCommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(() =>
        {
            CanInteract = false;
            _orbsManager.SetCustomGoals(PostureHoursGoal, StepsGoal, () =>
            {
                // The callback runs on whatever thread SetCustomGoals calls it from, so the close
                // message goes through the UI dispatcher; with no current Application nothing is
                // sent.
                Application.Current?.Dispatcher.Invoke(() =>
                    Messenger.Default.Send<NotificationMessage, ChangeGoalsWindow>(new NotificationMessage(string.Empty)));
            });
        }, () => CanInteract));

        public int PostureHoursGoal
        {
            get { return _postureHoursGoal; }
            set
            {
                // Unchanged values raise no PropertyChanged.
                if (value == _postureHoursGoal) return;
                _postureHoursGoal = value;
                OnPropertyChanged();
            }
        }

        public int StepsGoal
        {
            get { return _stepsGoal; }
            set
            {
                if (value == _stepsGoal) return;
                _stepsGoal = value;
                OnPropertyChanged();
            }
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
