using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for LearnWindow.xaml
    /// </summary>
    public partial class LearnWindow
    {
        /// <summary>
        /// Any NotificationMessage on the default messenger closes this window, not only ones meant
        /// for it.
        /// </summary>
        public LearnWindow()
        {
            InitializeComponent();

            // this message that is received when the operation is competed we need to close this window
            Messenger.Default.Register(this, new Action<NotificationMessage>(message => Close()));
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
