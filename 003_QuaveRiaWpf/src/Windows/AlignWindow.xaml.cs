using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using WPFMediaKit.DirectShow.Controls;

namespace QuaveRia.Wpf.Windows
{
    /// <summary>
    /// Interaction logic for AlignWindow.xaml
    /// </summary>
    public partial class AlignWindow
    {
        /// <summary>
        /// Hides instead of closing, because a closed Window cannot be shown again and this
        /// instance is kept for reuse.
        /// </summary>
        public AlignWindow()
        {
            InitializeComponent();

            // this message that is received when the operation is competed we need to hide this window
            Messenger.Default.Register(this, new Action<NotificationMessage>(message => Hide()));

        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void OnActivated(object sender, EventArgs e)
        {
            // Rewinds the video whenever the window becomes active, including each time it is
            // shown again.
            VideoElement.MediaPosition = 0;
        }
    }
}
