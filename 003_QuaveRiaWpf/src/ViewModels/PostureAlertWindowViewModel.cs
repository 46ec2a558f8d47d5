using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Core.Contracts;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// Edits the posture alert kept on the sensor: on or off, the delay before it vibrates and the
    /// hours of the day it is active. The fields read and write the manager's values; each
    /// opening asks the sensor for them again, and Save sends them and closes the window.
    /// </summary>
    public class PostureAlertWindowViewModel : INotifyPropertyChanged
    {
        private readonly IPostureAlertManager _postureAlertManager;
        private RelayCommand _saveCommand;

        public PostureAlertWindowViewModel(IPostureAlertManager postureAlertManager)
        {
            _postureAlertManager = postureAlertManager;
            // The window is first opened after AppManager's message, so the sensor is read here too.
            Init();
            Messenger.Default.Register<NotificationMessage>(this, message => Init());
        }

        public void Init()
        {
            _postureAlertManager.GetValuesFromSensor();
            OnPropertyChanged(string.Empty);
        }

        public RelayCommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(() =>
        {
            _postureAlertManager.SendCurrentValuesToSensor();
            Messenger.Default.Send<NotificationMessage, PostureAlertWindow>(new NotificationMessage(string.Empty));
        }));

        public bool IsPostureAlertEnabled
        {
            get { return _postureAlertManager.IsPostureAlertEnabled; }
            set
            {
                _postureAlertManager.IsPostureAlertEnabled = value;
                OnPropertyChanged();
            }
        }

        public int SecondsBeforeVibrate
        {
            get { return _postureAlertManager.SecondsBeforeVibrate; }
            set
            {
                _postureAlertManager.SecondsBeforeVibrate = value;
                OnPropertyChanged();
            }
        }

        public TimeSpan StartTime
        {
            get { return _postureAlertManager.StartTime; }
            set
            {
                _postureAlertManager.StartTime = value;
                OnPropertyChanged();
            }
        }

        public TimeSpan EndTime
        {
            get { return _postureAlertManager.EndTime; }
            set
            {
                _postureAlertManager.EndTime = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
