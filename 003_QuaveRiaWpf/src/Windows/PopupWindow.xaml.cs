using System;
using System.ComponentModel;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.ViewModels;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Hosts the personalize or link step outside onboarding. It closes on any NotificationMessage
    /// sent to it, and tells its view model when it closes.
    /// </summary>
    public partial class PopupWindow : Window
    {
        public PopupWindow()
        {
            InitializeComponent();

            Messenger.Default.Register(this, new Action<NotificationMessage>(message => Close()));
        }

        /// <summary>
        /// True once the window has started closing, which may happen before it is shown.
        /// </summary>
        public bool IsClosing { get; private set; }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            IsClosing = true;
            Messenger.Default.Unregister(this);
            ((PopupWindowViewModel)DataContext).Close();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
