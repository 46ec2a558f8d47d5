/*
 * Plain window whose only code-behind action is closing itself when its close button's click
 * handler runs.
 */
using System.Windows;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
