using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using H.NotifyIcon;
using log4net.Config;
using QuaveRia.Core.Impls;
using QuaveRia.Wpf.ViewModels;

namespace QuaveRia.Wpf
{
    /// <summary>
    /// Starts the tray program: windows only hide, and only an explicit Shutdown ends it.
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // log4net takes its configuration from the app's config file before anything logs.
            XmlConfigurator.Configure();
        }

        private ViewModelLocator Locator
        {
            get { return (ViewModelLocator)Resources["ViewModelLocator"]; }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherHelper.Initialize();
            Locator.Analytics.Init();
            // Shown without the package's efficiency mode, which would slow the process down.
            ((TaskbarIcon)Resources["TrayIcon"]).ForceCreate(false);
            // AppManager registers for its messages when it is built; Start opens onboarding or
            // the main window.
            Locator.AppManager.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Saves today's orbs (and the current user) to the user settings.
            Messenger.Default.Send<bool, MainViewModel>(true);
            Locator.Analytics.Flush();
            Locator.Analytics.Dispose();
            TalleRixSensorManager.DisposeInstance();
            base.OnExit(e);
        }
    }
}
