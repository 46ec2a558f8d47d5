/*
 * Activate logs the OnboardingWear page with IAnalytics and turns CanInteract on; until then both
 * commands report that they cannot run. BackCommand and NextCommand each send a
 * NewOnboardingNavigation addressed to NewOnboardingViewModel. Back goes to Link with
 * SlideReverse, and Next goes to CoachVibrations with Slide.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;

namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    /// <summary>
    /// Onboarding step between Link and CoachVibrations that shows how to wear the sensor; it
    /// only logs the page view and navigates.
    /// </summary>
    public class NewOnboardingWearViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        #region Private Fields
        private RelayCommand _nextCommand;
        private RelayCommand _backCommand;
        private readonly IAnalytics _analytics;
        /// <summary>
        /// Starts false. Nothing in this class sets it false again, so once activated the commands
        /// stay enabled.
        /// </summary>
        private bool _canInteract;
        #endregion Private Fields

        #region Constructor
        public NewOnboardingWearViewModel(IAnalytics analytics)
        {
            _analytics = analytics;
        }
        #endregion Constructor

        #region Commands

        public RelayCommand BackCommand
        {
            get
            {
                // Built once on first read and reused; CanExecute reads CanInteract each time it
                // is queried.
                return _backCommand ?? (_backCommand = new RelayCommand(() =>
                {
                    // Because the target type is given, Messenger delivers only to registered
                    // recipients of type NewOnboardingViewModel.
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(
                    new NewOnboardingNavigation
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.Link,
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
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(
                    new NewOnboardingNavigation
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.CoachVibrations,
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
                // Equal values return early, so no PropertyChanged is raised.
                if (value.Equals(_canInteract)) return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }
        #endregion Public Properties

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copied to a local so that a handler detached between the null check and the call
            // cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public override void Activate(bool fromPopup = false)
        {
            _analytics.Page(AnalyticsPageEventsType.OnboardingWear, null);
            CanInteract = true;
        }
    }
}
