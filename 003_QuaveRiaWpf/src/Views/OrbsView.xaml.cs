using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;

namespace QuaveRia.Wpf.Views
{
    /// <summary>
    /// Shows one orbs page. While loaded it tells the SyncController so (a bool sent to that type
    /// only), plays the arc and spin animations on its bars, and reports the balloon animation
    /// as done, which lets the sync count the new values up.
    /// </summary>
    public partial class OrbsView : UserControl
    {
        public OrbsView()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Register<OrbAnimationInfo>(this, info => Dispatcher.BeginInvoke(new Action(() =>
                Animate(info.OrbType == OrbType.Posture ? PostureArc : ActivityArc, info.OrbArcAnimationType, info.PercentageValue, info.StartFromZero))));
            Messenger.Default.Register<OrbSpinAnimationInfo>(this, info => Dispatcher.BeginInvoke(new Action(() =>
                SyncSpinner.IsIndeterminate = info.StartAnimation)));
            Messenger.Default.Register<OrbBalloonAnimationInfo>(this, info => info.AnimationDone?.Invoke());
            Messenger.Default.Send<bool, SyncController>(true);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Unregister(this);
            Messenger.Default.Send<bool, SyncController>(false);
        }

        /// <summary>
        /// Moves a bar to the percentage over the time the animation type stands for, then calls
        /// completed if one is given.
        /// </summary>
        public static void Animate(ProgressBar bar, OrbArcAnimationType type, int percent, bool startFromZero, Action completed = null)
        {
            var seconds = type == OrbArcAnimationType.NoAnimation ? 0 : type == OrbArcAnimationType.Fast ? 0.3 : type == OrbArcAnimationType.SlowWithEase ? 3.4 : 1;
            var animation = new DoubleAnimation(percent, TimeSpan.FromSeconds(seconds));
            if (startFromZero)
                animation.From = 0;
            if (type == OrbArcAnimationType.SlowWithEase)
                animation.EasingFunction = new QuadraticEase();
            if (completed != null)
                animation.Completed += (sender, e) => completed();
            bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, animation);
        }
    }
}
