using System.ComponentModel;
using System.Windows;
using QuaveRia.Wpf.ViewModels;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The program lives on in the tray: closing only hides the window, so the tray can show
        /// it again. Application.Shutdown still closes it.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            var locator = Application.Current.Resources["ViewModelLocator"] as ViewModelLocator;
            if (locator == null)
                return;

            e.Cancel = true;
            locator.AppManager.HideCurrentWindow();
            // The tray offers to show the window again; its Show command sets these back.
            locator.TrayIcon.HideWindowVisibility = Visibility.Collapsed;
            locator.TrayIcon.ShowWindowVisibility = Visibility.Visible;
        }
    }
}
