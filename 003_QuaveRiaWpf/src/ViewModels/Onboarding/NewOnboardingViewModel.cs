/*
 * Coordinates the onboarding screens by mapping each navigation type to a step view model taken
 * from the application's ViewModelLocator. It shows one step at a time through CurrentSubViewModel
 * and chooses the slide animation through CurrentTransition. Steps move the flow by sending
 * NewOnboardingNavigation messages, which NavigateTo handles by activating the target step before
 * making it current. The MainWindow type leaves onboarding instead, marking today's orbs as
 * displayed and asking the AppManager to switch windows.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;

namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    public class NewOnboardingViewModel : INotifyPropertyChanged
    {
        #region Private Fields
        /// <summary>
        /// Keys are the navigation types a step can request. MainWindow is not a key and is handled
        /// separately in NavigateTo.
        /// </summary>
        private Dictionary<NewOnboardingNavigationType, NewOnboardingBaseViewModel> _navigationDictionary;
        private TransitionType _transitionType;
        private NewOnboardingBaseViewModel _currentView;
        private readonly ILog _log;
        private readonly ISyncController _syncController;
        private bool _canInteract;
        #endregion Private Fields

        #region Constructor

        public NewOnboardingViewModel(ISyncController syncController)
        {
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            _syncController = syncController;
            InitNavigationDictionary();

            // If InitNavigationDictionary returned early because the locator was missing, the
            // dictionary is still null and this lookup throws.
            CurrentSubViewModel = _navigationDictionary[NewOnboardingNavigationType.Initial];
            CurrentSubViewModel.Activate(false);
            CurrentTransition = TransitionType.Slide;

            // Passing true also delivers messages whose type derives from NewOnboardingNavigation.
            Messenger.Default.Register<NewOnboardingNavigation>(this, true, NavigateTo);

            CanInteract = true;
        }

        private void InitNavigationDictionary()
        {
            // The step instances stored here are built once and reused on every visit, and each
            // visit runs that step's Activate again.
            var locator = System.Windows.Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            if (locator == null)
                return;

            _navigationDictionary = new Dictionary<NewOnboardingNavigationType, NewOnboardingBaseViewModel>
            {
                {NewOnboardingNavigationType.Initial, locator.NewOnboardingInitial},
                {NewOnboardingNavigationType.CreateAccount, locator.NewOnboardingCreateAccount},
                {NewOnboardingNavigationType.SignIn, locator.NewOnboardingSignIn},
                {NewOnboardingNavigationType.Personalize, locator.NewOnboardingPersonalize},
                {NewOnboardingNavigationType.Link, locator.NewOnboardingLink},
                {NewOnboardingNavigationType.Wear, locator.NewOnboardingWear},
                {NewOnboardingNavigationType.CoachVibrations, locator.NewOnboardingCoachVibrations},
                {NewOnboardingNavigationType.FinalTouches, locator.NewOnboardingFinalTouches},
                {NewOnboardingNavigationType.VibrationsOnOff, locator.NewOnboardingVibrationsOnOff},
                {NewOnboardingNavigationType.Realign, locator.NewOnboardingRealign}
            };
        }

        #endregion Constructor

        #region Public Properties
        public bool CanInteract
        {
            get { return _canInteract; }
            set
            {
                if (value.Equals(_canInteract)) return;
                _canInteract = value;
                OnPropertyChanged();
            }
        }
        public TransitionType CurrentTransition
        {
            get { return _transitionType; }
            set
            {
                if (value == _transitionType) return;
                _transitionType = value;
                OnPropertyChanged();
            }
        }
        #endregion Public Properties

        private void NavigateTo(NewOnboardingNavigation onboardingNavigation)
        {
            _log.DebugFormat("NewOnBoarding Navigation to: {0} ", onboardingNavigation.OnboardingNavigationType);

            // Leaving onboarding does not change CurrentSubViewModel; the last step stays set.
            if (onboardingNavigation.OnboardingNavigationType == NewOnboardingNavigationType.MainWindow)
            {
                //show my orbs now!
                _syncController.AreTodayOrbsDisplayed = true;
                Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.SwitchToMainWindow);
            }
            else
            {
                // Activate runs before the step becomes current, so its reset state is in place
                // when the view shows it. A navigation type that is not in the dictionary throws
                // KeyNotFoundException.
                _navigationDictionary[onboardingNavigation.OnboardingNavigationType].
                    Activate(false);
                // The transition is set before the step swap, so anything reacting to the
                // CurrentSubViewModel change already sees the new direction.
                CurrentTransition = onboardingNavigation.TransitionType;
                CurrentSubViewModel = _navigationDictionary[onboardingNavigation.OnboardingNavigationType];
            }
        }

        public NewOnboardingBaseViewModel CurrentSubViewModel
        {
            get { return _currentView; }
            set
            {
                // Setting the step that is already current raises no change, so navigating to the
                // current step re-runs Activate without swapping the view.
                if(value == _currentView)
                    return;

                _currentView = value;
                OnPropertyChanged();
            }
        }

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
            // The delegate is copied before the null check, so removing a handler in between
            // cannot lead to invoking null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion OnPropertyChanged Methods
    }
}
