/*
 * Code-behind for a movable password-change window: each PasswordBox change copies its text into
 * the ChangePasswordViewModel, the first box takes focus on load, a left-button press drags the
 * window, and any NotificationMessage from the default Messenger closes it regardless of content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.ViewModels;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        public ChangePasswordWindow()
        {
            InitializeComponent();

            // this message that is received when the operation is competed we need to close this window
            Messenger.Default.Register(this, new Action<NotificationMessage>(message => Close()));
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so both boxes push their text by hand;
        /// DataContext must already be a ChangePasswordViewModel or the cast throws.
        /// </summary>
        private void PasswordBx_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((ChangePasswordViewModel) DataContext).Password = PasswordBx.Password;
        }

        private void RetypePasswordBx_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((ChangePasswordViewModel)DataContext).RetypePassword = RetypePasswordBx.Password;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            PasswordBx.Focus();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
