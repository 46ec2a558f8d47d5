/*
 * The on/off flag is read and written straight on ICoachVibrationsManager. The delay instead goes
 * through the manager's SecondsBeforeVibrateBuffer, which is seeded from SecondsBeforeVibrate when
 * this view model is built. TestDelayCommand sends a TestDelay navigation to
 * CoachVibrationsViewModel. SaveCommand copies the buffer into SecondsBeforeVibrate, sends the
 * manager's values to the sensor and closes CoachVibrationsWindow. Activate logs the page and
 * refreshes both bindings from the manager.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// First view of the coach vibrations window: turns the vibrations on or off and edits the
    /// delay. The delay is edited in SecondsBeforeVibrateBuffer, which the test view counts down;
    /// both reach the sensor on Save.
    /// </summary>
    public class CoachVibrationsSettingsViewModel : CoachVibrationsBaseViewModel, INotifyPropertyChanged
    {
        private readonly ICoachVibrationsManager _coachVibrationsManager;
        private readonly IAnalytics _analytics;
        private RelayCommand _testDelayCommand;
        private RelayCommand _saveCommand;

        public CoachVibrationsSettingsViewModel(ICoachVibrationsManager coachVibrationsManager, IAnalytics analytics)
        {
            _coachVibrationsManager = coachVibrationsManager;
            _analytics = analytics;
            // Seeded only here, so an edit left unsaved stays in the buffer and is shown again on
            // the next Activate.
            _coachVibrationsManager.SecondsBeforeVibrateBuffer = _coachVibrationsManager.SecondsBeforeVibrate;
        }

        public bool IsCoachVibrationsEnabled
        {
            get { return _coachVibrationsManager.IsCoachVibrationsEnabled; }
            set
            {
                // This flag has no buffer: the change reaches the manager at once and goes to the
                // sensor with the next Save.
                _coachVibrationsManager.IsCoachVibrationsEnabled = value;
                OnPropertyChanged();
            }
        }

        public int SecondsBeforeVibrate
        {
            get { return _coachVibrationsManager.SecondsBeforeVibrateBuffer; }
            set
            {
                _coachVibrationsManager.SecondsBeforeVibrateBuffer = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand TestDelayCommand => _testDelayCommand ?? (_testDelayCommand = new RelayCommand(() =>
        {
            Messenger.Default.Send<CoachVibrationsNavigation, CoachVibrationsViewModel>(new CoachVibrationsNavigation { CoachVibrationsNavigationType = CoachVibrationsNavigationType.TestDelay, TransitionType = TransitionType.Slide });
        }));

        public RelayCommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(() =>
        {
            // Must come before SendCurrentValuesToSensor, so the manager holds the edited delay
            // when its values are sent.
            _coachVibrationsManager.SecondsBeforeVibrate = SecondsBeforeVibrate;
            _coachVibrationsManager.SendCurrentValuesToSensor();
            Messenger.Default.Send<NotificationMessage, CoachVibrationsWindow>(new NotificationMessage(string.Empty));
        }));

        public override void Activate(bool fromPopup = false)
        {
            _analytics.Page(AnalyticsPageEventsType.CoachVibrationMainScreen, null);
            // Both values live in the manager and can change while this view is hidden, so the
            // bindings are told to read them again.
            OnPropertyChanged(nameof(IsCoachVibrationsEnabled));
            OnPropertyChanged(nameof(SecondsBeforeVibrate));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
