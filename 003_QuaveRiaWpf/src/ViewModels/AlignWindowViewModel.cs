/*
 * Runs the alignment window's calibration wait. When a NotificationMessage reaches this view
 * model, it subscribes to sensor calibration status updates and records a calibration page view.
 * Once the sensor reports Calibrated, it unsubscribes, tracks the event with the current hour, and
 * sends an empty NotificationMessage to AlignWindow.
 */
namespace QuaveRia.Wpf.ViewModels
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using GalaSoft.MvvmLight.Messaging;
    using Annotations;
    using Core.Contracts;
    using Wpf.Windows;
    using static TalleRix.Core.LBSensor;
    using QuaveRia.Core.Enums;

    public class AlignWindowViewModel : INotifyPropertyChanged
    {
        private readonly ISensorManager _sensorManager;
        private readonly IAnalytics _analytics;

        public AlignWindowViewModel(ISensorManager sensorManager, IAnalytics analytics)
        {
            _sensorManager = sensorManager;
            _analytics = analytics;

            // The message content is never read, so any NotificationMessage sent here calls
            // RegisterForCalibrationStatusUpdate again and logs another page view.
            Messenger.Default.Register<NotificationMessage>(this, (msg) =>
            {
                _sensorManager.RegisterForCalibrationStatusUpdate(CalibrationCallback);
                _analytics.Page(AnalyticsPageEventsType.Calibration);
            });
        }

        private void CalibrationCallback(CalibrationStatus calibrationStatus)
        {
            // Every status other than Calibrated is ignored, so the subscription stays in place
            // until calibration succeeds.
            if ( calibrationStatus != CalibrationStatus.Calibrated ) {
                return;
            }

            _sensorManager.UnregisterCalibrationStatusUpdate();
            // "Hour" holds the local hour of day, 0 to 23, at the moment calibration completed.
            _analytics.Track(AnalyticsTrackEventsType.Calibrated, new System.Collections.Generic.Dictionary<string, object> { { "Hour", System.DateTime.Now.Hour } });
            Messenger.Default.Send<NotificationMessage, AlignWindow>(new NotificationMessage(string.Empty));
        }

        #region boilerplate

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if ( handler != null ) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
