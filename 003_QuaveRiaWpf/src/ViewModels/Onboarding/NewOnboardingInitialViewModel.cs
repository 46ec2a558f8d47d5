/*
 * Serves the first onboarding page, which offers only two choices. Each command is created once on
 * first use and sends a navigation message through the MvvmLight messenger to
 * NewOnboardingViewModel. The message selects either the create-account page or the sign-in page
 * with a forward slide. Activate starts a new analytics session each time the page is shown.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Windows;
using log4net;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    public class NewOnboardingInitialViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        private readonly ILog _log;
        private readonly IAnalytics _analytics;

        private RelayCommand _createNewAccountCommand;
        private RelayCommand _signInCommand;

        public NewOnboardingInitialViewModel(IAnalytics analytics)
        {
            _analytics = analytics;
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Neither command has a can-execute check, so both are always available on this page.
        /// </summary>
        public RelayCommand CreateNewAccountCommand
        {
            get
            {
                return _createNewAccountCommand ??
                       (_createNewAccountCommand = new RelayCommand(() =>
                       {
                           // Only recipients of type NewOnboardingViewModel that are registered
                           // for NewOnboardingNavigation receive this message; its navigation type
                           // picks the target page.
                           Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                           {
                               OnboardingNavigationType = NewOnboardingNavigationType.CreateAccount,
                               TransitionType = TransitionType.Slide
                           });
                       }));
            }
        }

        public RelayCommand SignInCommand
        {
            get
            {
                return _signInCommand ?? (_signInCommand = new RelayCommand(() =>
                {
                    Messenger.Default.Send<NewOnboardingNavigation, NewOnboardingViewModel>(new NewOnboardingNavigation()
                    {
                        OnboardingNavigationType = NewOnboardingNavigationType.SignIn,
                        TransitionType = TransitionType.Slide
                    });
                }));
            }
        }

        #region events INotifyPropertyChanged events
        /// <summary>
        /// A change of a property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Resets analytics first, then stamps the onboarding start with the local time and records
        /// the page view. Every time this page is shown, the timed onboarding therefore starts
        /// over.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
            _analytics.Reset();
            _analytics.OnboardingStartDate = DateTime.Now;
            _analytics.Page(AnalyticsPageEventsType.OnboardInitPage, null);
        }
    }
}
