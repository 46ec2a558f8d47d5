using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for ChangeGoalsWindow.xaml
    /// </summary>
    public partial class ChangeGoalsWindow : Window
    {
        public ChangeGoalsWindow()
        {
            InitializeComponent();

            // Its view model sends a NotificationMessage to this type when it is done.
            Messenger.Default.Register(this, new Action<NotificationMessage>(message => Close()));
            Closed += (sender, e) => Messenger.Default.Unregister(this);
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
