using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for PelderaMessageBox.xaml
    /// </summary>
    public partial class PelderaMessageBox : Window
    {
        public PelderaMessageBox()
        {
            InitializeComponent();

            // Its view model sends a NotificationMessage to this type when it is done.
            Messenger.Default.Register(this, new Action<NotificationMessage>(message => Close()));
            Closed += (sender, e) => Messenger.Default.Unregister(this);
        }
    }
}
