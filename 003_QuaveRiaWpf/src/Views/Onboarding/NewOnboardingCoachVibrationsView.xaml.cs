using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.Helpers;

namespace QuaveRia.Wpf.Views.Onboarding
{
    /// <summary>
    /// Coach vibrations onboarding step. While loaded it hides its rectangle over the
    /// seconds each HiddenRectangleAnimationInfo gives; 0 shows it whole again.
    /// </summary>
    public partial class NewOnboardingCoachVibrationsView : UserControl
    {
        public NewOnboardingCoachVibrationsView()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Register<HiddenRectangleAnimationInfo>(this, info => Dispatcher.BeginInvoke(new Action(() =>
                HiddenRectangle.BeginAnimation(ProgressBar.ValueProperty, info.AnimationDurationSeconds == 0
                    ? null
                    : new DoubleAnimation(100, 0, TimeSpan.FromSeconds(info.AnimationDurationSeconds))))));
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Unregister(this);
        }
    }
}
