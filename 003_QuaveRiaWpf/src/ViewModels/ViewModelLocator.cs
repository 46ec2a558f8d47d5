/*
 * Fills the MvvmLight SimpleIoc default container when constructed, and exposes one property per
 * service or view model for XAML bindings to read. Each getter only calls GetInstance, so the
 * constructor must run before any property is read. SimpleIoc caches what it builds, so repeated
 * reads return the same object for a given type and key. In the designer, OrbsViewModel is
 * registered once without a key and CoachTextFromFile is built by the container. At runtime, two
 * keyed OrbsViewModel instances, "A" and "B", are created by factories, and coach text comes from
 * an embedded resource.
 */
using System.Reflection;
using System.IO;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.ViewModels.Onboarding;
using CommonServiceLocator;

namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // Points CommonServiceLocator at SimpleIoc.Default, so code that resolves through
            // ServiceLocator.Current sees these same registrations.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // These map interfaces to classes. SimpleIoc builds a class when it is first requested
            // and fills its constructor parameters from other registrations, so order only matters
            // for registrations that build their instance right away.
            SimpleIoc.Default.Register<ISensorManager, TalleRixSensorManager>();
            SimpleIoc.Default.Register<IDialog, PelderaMessageBoxHelper>();
            SimpleIoc.Default.Register<ICurrentUserManager, CurrentUserManager>();
            SimpleIoc.Default.Register<ICallbacksMonitor, DataSourceCallbacksMonitor>();
            SimpleIoc.Default.Register<IAppDownloader, S3AppDownloader>();
            SimpleIoc.Default.Register<IOrbsManager, OrbsManager>();
            SimpleIoc.Default.Register<IAnalytics, AnalyticsSegmentIo>();
            SimpleIoc.Default.Register<IThresholdManager, ThresholdManager>();
            SimpleIoc.Default.Register<IApplicationInformation, ApplicationInformation>();
            
            // IsInDesignModeStatic is true inside the XAML designer. There the container builds
            // both types itself, instead of using the factories with services and embedded text
            // below.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                SimpleIoc.Default.Register<OrbsViewModel>();
                SimpleIoc.Default.Register<ICoachTextManager, CoachTextFromFile>();
            }
            else
            {
                // Passing true runs this factory now, during the constructor. That resolves the
                // sensor, dialog, user and analytics services at this point, so those must already
                // be registered above.
                SimpleIoc.Default.Register<OrbsViewModel>(() => new OrbsViewModel(SimpleIoc.Default.GetInstance<ISensorManager>(),
                    SimpleIoc.Default.GetInstance<IDialog>(), SimpleIoc.Default.GetInstance<ICurrentUserManager>(),
                    SimpleIoc.Default.GetInstance<IAnalytics>()), "A", true);
                // Key "B" gives an instance separate from "A". Because services are cached, both
                // instances receive the very same service objects.
                SimpleIoc.Default.Register<OrbsViewModel>(() => new OrbsViewModel(SimpleIoc.Default.GetInstance<ISensorManager>(),
                    SimpleIoc.Default.GetInstance<IDialog>(), SimpleIoc.Default.GetInstance<ICurrentUserManager>(),
                    SimpleIoc.Default.GetInstance<IAnalytics>()), "B", true);
                // The embedded text is read when ICoachTextManager is first requested, not at
                // registration.
                SimpleIoc.Default.Register<ICoachTextManager>(() => new CoachTextFromFile(GetCoachMessages()));
            }
            // Registered after the coach text manager, though lazy creation means this order is
            // not required.
            SimpleIoc.Default.Register<ICoachManager, CoachManager>();
            SimpleIoc.Default.Register<IPostureAlertManager, PostureAlertManager>();
            SimpleIoc.Default.Register<ICoachVibrationsManager, CoachVibrationsManager>();
            SimpleIoc.Default.Register<ISyncController, SyncController>();
            SimpleIoc.Default.Register<IMyfitnesspalManager, MyfitnesspalManager>();

            SimpleIoc.Default.Register<OnboardingWindowViewModel>();
            SimpleIoc.Default.Register<NewOnboardingViewModel>();
            SimpleIoc.Default.Register<NewOnboardingInitialViewModel>();
            SimpleIoc.Default.Register<NewOnboardingCreateAccountViewModel>();
            SimpleIoc.Default.Register<NewOnboardingSignInViewModel>();
            SimpleIoc.Default.Register<NewOnboardingPersonalizeViewModel>();
            SimpleIoc.Default.Register<NewOnboardingLinkViewModel>();
            SimpleIoc.Default.Register<NewOnboardingWearViewModel>();
            SimpleIoc.Default.Register<NewOnboardingCoachVibrationsViewModel>();
            SimpleIoc.Default.Register<NewOnboardingFinalTouchesViewModel>();
            SimpleIoc.Default.Register<NewOnboardingVibrationsOnOffViewModel>();
            SimpleIoc.Default.Register<NewOnboardingRealignViewModel>();

            // The true argument builds MainMenuViewModel during this constructor, so any service
            // its constructor needs has to be registered above this line. The same applies to the
            // tray icon, popup and top menu registrations below.
            SimpleIoc.Default.Register<MainMenuViewModel>(true);
            SimpleIoc.Default.Register<MainWindowViewModel>();
            SimpleIoc.Default.Register<NotificationViewModel>();
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<CoachViewModel>();
            SimpleIoc.Default.Register<DongleViewModel>();
            SimpleIoc.Default.Register<TrayIconViewModel>(true);
            SimpleIoc.Default.Register<AppManager>();

            SimpleIoc.Default.Register<AboutWindowViewModel>();
            SimpleIoc.Default.Register<PopupWindowViewModel>(true);
            
            SimpleIoc.Default.Register<HourByHourViewModel>();
            SimpleIoc.Default.Register<MainTopMenuViewModel>(true);
            SimpleIoc.Default.Register<CoachNotificationViewModel>();
            SimpleIoc.Default.Register<CoachExplanationViewModel>();
            SimpleIoc.Default.Register<AlignWindowViewModel>();
            SimpleIoc.Default.Register<LearnWindowViewModel>();
            SimpleIoc.Default.Register<PelderaMessageBoxViewModel>();
            SimpleIoc.Default.Register<ChangePasswordViewModel>();
            SimpleIoc.Default.Register<PostureAlertWindowViewModel>();
            SimpleIoc.Default.Register<ChangeGoalsViewModel>();
            SimpleIoc.Default.Register<CoachVibrationsViewModel>();
            SimpleIoc.Default.Register<CoachVibrationsSettingsViewModel>();
            SimpleIoc.Default.Register<CoachVibrationsTestDelayViewModel>();
        }

        /// <summary>
        /// Reads the embedded resource by its full manifest name. If no resource has that name, the
        /// stream is null and an empty string is returned instead of an exception.
        /// </summary>
        private string GetCoachMessages()
        {
            var currentAssembly = Assembly.GetExecutingAssembly();
            using (var stream = currentAssembly.GetManifestResourceStream("QuaveRia.Wpf.Resources.CoachingOrbText.txt"))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            return string.Empty;
        }

        public OrbsViewModel OrbsA
        {
            // Resolves the instance created by the "A" factory at construction time.
            get { return SimpleIoc.Default.GetInstance<OrbsViewModel>("A"); }
        }

        public OrbsViewModel OrbsB
        {
            // Resolves the "B" instance, a different object from OrbsA that shares the same
            // injected services.
            get { return SimpleIoc.Default.GetInstance<OrbsViewModel>("B"); }
        }

        public MainMenuViewModel MainMenu
        {
            get
            {
                // This instance already exists, because it was registered with immediate creation.
                return SimpleIoc.Default.GetInstance<MainMenuViewModel>();
            }
        }

        public MainWindowViewModel MainWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<MainWindowViewModel>();
            }
        }

        public NotificationViewModel Notification
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NotificationViewModel>();
            }
        }

        public TrayIconViewModel TrayIcon
        {
            get
            {
                // Also built during the constructor, so reading this does not trigger
                // construction.
                return SimpleIoc.Default.GetInstance<TrayIconViewModel>();
            }
        }

        public DongleViewModel Dongle
        {
            get
            {
                return SimpleIoc.Default.GetInstance<DongleViewModel>();
            }
        }

        /// <summary>
        /// The CoachManager registered under ICoachManager.
        /// </summary>
        public CoachManager CoachManager
        {
            get
            {
                // The cast works only while ICoachManager is mapped to CoachManager; mapping it to
                // another class would make this throw InvalidCastException.
                return (CoachManager)SimpleIoc.Default.GetInstance<ICoachManager>();
            }
        }

        public ISensorManager SensorManager
        {
            get
            {
                // Returns the cached sensor manager, the same object passed to both OrbsViewModel
                // instances and to any other view model that asks for ISensorManager.
                return SimpleIoc.Default.GetInstance<ISensorManager>();
            }
        }

        public CoachViewModel Coach
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CoachViewModel>();
            }
        }

        public HourByHourViewModel HourByHour
        {
            get
            {
                return SimpleIoc.Default.GetInstance<HourByHourViewModel>();
            }
        }

        public MainViewModel Main
        {
            get
            {
                return SimpleIoc.Default.GetInstance<MainViewModel>();
            }
        }

        public AppManager AppManager
        {
            get
            {
                // AppManager is registered by its own class with no interface, so it is resolved
                // by that type.
                return SimpleIoc.Default.GetInstance<AppManager>();
            }
        }

        public AboutWindowViewModel AboutWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AboutWindowViewModel>();
            }
        }

        public PopupWindowViewModel PopupWindow
        {
            get
            {
                // Built eagerly in the constructor like the main menu.
                return SimpleIoc.Default.GetInstance<PopupWindowViewModel>();
            }
        }

        public MainTopMenuViewModel MainTopMenu
        {
            get
            {
                // Built eagerly in the constructor as well.
                return SimpleIoc.Default.GetInstance<MainTopMenuViewModel>();
            }
        }
        
        public CoachNotificationViewModel CoachNotification
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CoachNotificationViewModel>();
            }
        }

        public CoachExplanationViewModel CoachExplanation
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CoachExplanationViewModel>();
            }
        }

        public AlignWindowViewModel AlignWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AlignWindowViewModel>();
            }
        }
        
        public LearnWindowViewModel LearnWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<LearnWindowViewModel>();
            }
        }
    
        public PelderaMessageBoxViewModel PelderaMessageBox
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PelderaMessageBoxViewModel>();
            }
        }
        
        public ChangePasswordViewModel ChangePassword
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ChangePasswordViewModel>();
            }
        }
        
        public ChangeGoalsViewModel ChangeGoals
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ChangeGoalsViewModel>();
            }
        }

        public PostureAlertWindowViewModel PostureAlertWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PostureAlertWindowViewModel>();
            }
        }

        public ISyncController SyncController
        {
            get
            {
                // Built on first read if nothing has requested it yet, and shared after that.
                return SimpleIoc.Default.GetInstance<ISyncController>();
            }
        }

        public IAnalytics Analytics
        {
            get
            {
                // At runtime this object already exists, since the OrbsViewModel factories
                // resolved it during construction.
                return SimpleIoc.Default.GetInstance<IAnalytics>();
            }
        }

        public CoachVibrationsViewModel CoachVibrationsWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CoachVibrationsViewModel>();
            }
        }

        public NewOnboardingViewModel NewOnboarding
        {
            get
            {
                // Each onboarding step type has one shared instance, so reading a step again
                // returns the same object with whatever state it kept.
                return SimpleIoc.Default.GetInstance<NewOnboardingViewModel>();
            }
        }

        public NewOnboardingInitialViewModel NewOnboardingInitial
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingInitialViewModel>();
            }
        }

        public NewOnboardingCreateAccountViewModel NewOnboardingCreateAccount
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingCreateAccountViewModel>();
            }
        }

        public NewOnboardingSignInViewModel NewOnboardingSignIn
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingSignInViewModel>();
            }
        }

        public NewOnboardingPersonalizeViewModel NewOnboardingPersonalize
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingPersonalizeViewModel>();
            }
        }

        public NewOnboardingLinkViewModel NewOnboardingLink
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingLinkViewModel>();
            }
        }

        public NewOnboardingWearViewModel NewOnboardingWear
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingWearViewModel>();
            }
        }

        public NewOnboardingCoachVibrationsViewModel NewOnboardingCoachVibrations
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingCoachVibrationsViewModel>();
            }
        }

        public NewOnboardingFinalTouchesViewModel NewOnboardingFinalTouches
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingFinalTouchesViewModel>();
            }
        }

        public NewOnboardingVibrationsOnOffViewModel NewOnboardingVibrationsOnOff
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingVibrationsOnOffViewModel>();
            }
        }

        public NewOnboardingRealignViewModel NewOnboardingRealign
        {
            get
            {
                return SimpleIoc.Default.GetInstance<NewOnboardingRealignViewModel>();
            }
        }

        public CoachVibrationsSettingsViewModel CoachVibrationsSettings
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CoachVibrationsSettingsViewModel>();
            }
        }

        public CoachVibrationsTestDelayViewModel CoachVibrationsTestDelay
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CoachVibrationsTestDelayViewModel>();
            }
        }

        public OnboardingWindowViewModel OnboardingWindow
        {
            get
            {
                // Resolves the onboarding window view model, cached after its first creation like
                // every other unkeyed registration here.
                return SimpleIoc.Default.GetInstance<OnboardingWindowViewModel>();
            }
        }
    }
}
