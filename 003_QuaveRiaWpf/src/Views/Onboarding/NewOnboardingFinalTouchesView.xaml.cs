using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.Helpers.GeneratedObjects;
using QuaveRia.Wpf.ViewModels.Onboarding;

namespace QuaveRia.Wpf.Views.Onboarding
{
    /// <summary>
    /// Firmware step of onboarding. While loaded it moves its circle to each CircleAnimationInfo
    /// and answers with CircleAnimationDone once the circle has got there.
    /// </summary>
    public partial class NewOnboardingFinalTouchesView : UserControl
    {
        public NewOnboardingFinalTouchesView()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Register<CircleAnimationInfo>(this, info => Dispatcher.BeginInvoke(new Action(() =>
            {
                var percent = info.PercentageValue;
                OrbsView.Animate(Circle, info.OrbArcAnimationType, percent, info.StartFromZero, () =>
                    Messenger.Default.Send<CircleAnimationDone, NewOnboardingFinalTouchesViewModel>(new CircleAnimationDone { CurrentPercent = percent }));
            })));
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Unregister(this);
        }
    }
}
