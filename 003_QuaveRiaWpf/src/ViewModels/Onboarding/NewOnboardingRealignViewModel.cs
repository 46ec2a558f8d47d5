/*
 * Last onboarding step: Back returns to VibrationsOnOff and Next finishes onboarding. Next first
 * asks the coordinator to switch to the main window. It then allows firmware updates and automatic
 * reconnects on the sensor, pushes the coach vibration settings to the sensor, and stores the
 * completed flag in both the user settings and the AppManager. Finally it records how long
 * onboarding took as an analytics event. Activate records the page view and enables both commands
 * through CanInteract.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using TalleRix;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.Views.Onboarding;
using QuaveRia.Wpf.ViewModels;

namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    public class NewOnboardingRealignViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        #region Private Fields
        /// <summary>
        /// Both commands are created on first read and reused afterwards.
        /// </summary>
        private RelayCommand _nextCommand;
        private RelayCommand _backCommand;
        private readonly ISensorManager _sensorManager;
        private readonly IAnalytics _analytics;
        private readonly ILog _log;
        private bool _canInteract;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;
        private readonly ICoachVibrationsManager _coachVibrationsManager;
        #endregion Private Fields

        #region Constructor
        public NewOnboardingRealignViewModel(ISensorManager sensorManager, IDialog dialog, ICurrentUserManager currentUserManager, IAnalytics analytics, ICoachVibrationsManager coachVibrationsManager)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _analytics = analytics;
            _coachVibrationsManager = coachVibrationsManager;
        }
        #endregion Constructor

        #region Commands

        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(() =>
                {
                    // Goes back one step, to VibrationsOnOff, with a reverse slide.
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(
                    new NewOnboardingNavigation
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.VibrationsOnOff,
                        TransitionType = TransitionType.SlideReverse
                    });
                }, () => (CanInteract)));
            }
        }

        public RelayCommand NextCommand
        {
            get
            {
                return _nextCommand ?? (_nextCommand = new RelayCommand(() =>
                {
                    //last screen, send user to main window. Finished
                    //go to main menu here
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(
                        new NewOnboardingNavigation
                            {
                                OnboardingNavigationType = NewOnboardingNavigationType.MainWindow,
                                TransitionType = TransitionType.SlideReverse
                            });

                    // The messenger delivers the navigation message above synchronously, so the
                    // coordinator has already asked for the main window before these flags and
                    // settings are set.
                    _sensorManager.CanFirmwareBeUpdated = true;
                    _sensorManager.CanAutoReconnect = true;
                    SetOnboardingCompleted();

                    var keyValuePairs = new Dictionary<string, object>();

                    // Time is the whole number of seconds since the onboarding start date held by
                    // the analytics service; the int cast truncates, so 187.9 seconds is sent as
                    // 187.
                    var totalTime = (DateTime.Now - _analytics.OnboardingStartDate).TotalSeconds;
                    keyValuePairs.Add("Time", (int) totalTime );

                    _analytics.Track(AnalyticsTrackEventsType.OnboardingCompleted, keyValuePairs);
                    
                }, () => (CanInteract)));
            }
        }

        /// <summary>
        /// The sensor receives the vibration values before the completion flag is written, and Save
        /// persists the user setting so it holds on the next start.
        /// </summary>
        private void SetOnboardingCompleted()
        {
            _log.InfoFormat("Onboarding Completed");
            ForceCoachVibrationsValueToSensor();
            Properties.Settings.Default.IsNewOnboardingCompleted = true;
            Properties.Settings.Default.Save();

            //weird: after onboarding app manager is not aware of the change
            //changing it directly
            var locator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            // When the ViewModelLocator resource is missing, only the saved setting records
            // completion.
            if (locator != null)
                locator.AppManager.IsOnboardingCompleted = true;
        }

        /// <summary>
        /// Copies the buffered delay into SecondsBeforeVibrate and sends all current values.
        /// SendAnalytics is off during the push and is then set to true, whatever its value was
        /// before.
        /// </summary>
        private void ForceCoachVibrationsValueToSensor()
        {
            _coachVibrationsManager.SendAnalytics = false;
            _coachVibrationsManager.SecondsBeforeVibrate = _coachVibrationsManager.SecondsBeforeVibrateBuffer;
            _coachVibrationsManager.SendCurrentValuesToSensor();
            _coachVibrationsManager.SendAnalytics = true;
        }

        #endregion Commands

        #region Public Properties

        public bool CanInteract
        {
            get { return _canInteract; }

            set
            {
                // Raises PropertyChanged only on a real change.
                if (value.Equals(_canInteract)) return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }
        #endregion Public Properties

        #region Implementation of INotifyPropertyChanged

        /// <summary>    
        /// Occurs when a property value changes.    
        /// </summary>    
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region OnPropertyChanged Methods

        /// <summary>    
        /// Raises the <see cref="E:PropertyChanged" /> event.    
        /// </summary>    
        /// <param name="propertyName">Name of the property.</param>    
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The local copy keeps the null check and the call on the same delegate instance.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion OnPropertyChanged Methods

        #region Base Overrides

        /// <summary>
        /// Called by the coordinator each time this step is shown; setting CanInteract lets both
        /// commands run.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            _analytics.Page(AnalyticsPageEventsType.OnboardingISeeMyOrbsNow, null);

            CanInteract = true;
        }
        #endregion Base Overrides
    }
}
