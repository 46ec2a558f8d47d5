/*
 * Plain window whose code-behind only closes it when the click handler of its close button runs.
 */
using System.Windows;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for MfpWindow.xaml
    /// </summary>
    public partial class MfpWindow : Window
    {
        public MfpWindow()
        {
            InitializeComponent();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
