/*
 * Hosts the coach-vibrations screens and switches between them on request. The constructor takes
 * the Settings and TestDelay sub view models from the application's ViewModelLocator resource and
 * shows Settings first. It then registers for CoachVibrationsNavigation messages from the default
 * messenger. Each message activates the target sub view model, sets the transition and makes the
 * target current, raising PropertyChanged for the bound view.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;

namespace QuaveRia.Wpf.ViewModels
{
    public class CoachVibrationsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Maps each navigation type to its sub view model instance taken from the locator; only
        /// Settings and TestDelay are mapped.
        /// </summary>
        private Dictionary<CoachVibrationsNavigationType, CoachVibrationsBaseViewModel> _navigationDictionary;
        private TransitionType _transitionType;
        private CoachVibrationsBaseViewModel _currentView;
        private readonly ILog _log;
        private bool _canInteract;

        public CoachVibrationsViewModel()
        {
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            CanInteract = true;
            InitNavigationDictionary();
            CurrentSubViewModel = _navigationDictionary[CoachVibrationsNavigationType.Settings];
            // The true argument also delivers messages of types derived from
            // CoachVibrationsNavigation.
            Messenger.Default.Register<CoachVibrationsNavigation>(this, true, NavigateTo);
        }

        private void InitNavigationDictionary()
        {
            var locator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            if (locator == null) return;

            _navigationDictionary = new Dictionary<CoachVibrationsNavigationType, CoachVibrationsBaseViewModel>
            {
                { CoachVibrationsNavigationType.Settings, locator.CoachVibrationsSettings},
                { CoachVibrationsNavigationType.TestDelay, locator.CoachVibrationsTestDelay}
            };
        }

        /// <summary>
        /// A navigation type with no entry in the dictionary makes the lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private void NavigateTo(CoachVibrationsNavigation coachVibrationsNavigation)
        {
            _log.DebugFormat("CoachVibrationsViewModel Navigation to: {0} ", coachVibrationsNavigation.CoachVibrationsNavigationType);
            // Activate runs before the sub view model becomes current, so its state is set before
            // the view shows it.
            _navigationDictionary[coachVibrationsNavigation.CoachVibrationsNavigationType].Activate();
            // The transition is assigned before the content changes, so it is already in place
            // when CurrentSubViewModel raises PropertyChanged.
            CurrentTransition = coachVibrationsNavigation.TransitionType;
            CurrentSubViewModel = _navigationDictionary[coachVibrationsNavigation.CoachVibrationsNavigationType];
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

        public CoachVibrationsBaseViewModel CurrentSubViewModel
        {
            get { return _currentView; }
            set
            {
                // Uses reference comparison, so navigating to the screen already shown re-runs
                // Activate but raises no change.
                if (value == _currentView) return;
                _currentView = value;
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
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
