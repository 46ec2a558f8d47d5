/*
 * Onboarding step between FinalTouches and Realign whose only job is to let the user move back or
 * forward. Each command sends a navigation request that only the NewOnboardingViewModel
 * coordinator receives, using a reverse slide for Back and a forward slide for Next. Both commands
 * are enabled only while CanInteract is true. Activate, called when the coordinator shows the
 * step, records the page view and sets CanInteract.
 */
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
    public class NewOnboardingVibrationsOnOffViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        #region Private Fields
        /// <summary>
        /// Created on the first read of each command property and kept for later reads.
        /// </summary>
        private RelayCommand _nextCommand;
        private RelayCommand _backCommand;
        private readonly ISensorManager _sensorManager;
        private readonly IAnalytics _analytics;
        private readonly ILog _log;
        private bool _canInteract;
        private readonly IDialog _dialog;
        private readonly ICurrentUserManager _currentUserManager;
        #endregion Private Fields

        #region Constructor
        public NewOnboardingVibrationsOnOffViewModel(ISensorManager sensorManager, IDialog dialog, ICurrentUserManager currentUserManager, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _dialog = dialog;
            _currentUserManager = currentUserManager;
            _analytics = analytics;
        }
        #endregion Constructor

        #region Commands

        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(() =>
                {
                    // Back leads to FinalTouches, whose Activate starts its firmware download
                    // again when the coordinator shows it.
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(
                    new NewOnboardingNavigation
                    {
                        OnboardingNavigationType =NewOnboardingNavigationType.FinalTouches, 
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
                    // Forward to Realign, the step whose Next command finishes onboarding.
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(
                    new NewOnboardingNavigation
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.Realign,
                        TransitionType = TransitionType.Slide
                    });
                }, () => (CanInteract)));
            }
        }
        #endregion Commands

        #region Public Properties

        public bool CanInteract
        {
            get { return _canInteract; }

            set
            {
                // No notification is raised when the value is unchanged.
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
            // The local copy keeps the null check and the invocation on the same handler list.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion OnPropertyChanged Methods

        #region Base Overrides

        /// <summary>
        /// Nothing in this class sets CanInteract back to false, so once this runs the commands
        /// stay enabled.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            _analytics.Page(AnalyticsPageEventsType.OnboardingVibrationsOnOff, null);
            CanInteract = true;
        }
        #endregion Base Overrides
    }
}
