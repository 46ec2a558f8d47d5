/*
 * Window that closes when any NotificationMessage is sent on the default messenger or when OnClose
 * runs. It can also be dragged with the left mouse button.
 */
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for CoachVibrationsWindow.xaml
    /// </summary>
    public partial class CoachVibrationsWindow : Window
    {
        public CoachVibrationsWindow()
        {
            InitializeComponent();
            
            Messenger.Default.Register<NotificationMessage>(this, message =>
            {
                Close();
            });
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be pressed, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
