/*
 * Backs a message box window whose texts and Cancel button come from the last Show call.
 * ShowMessage and ShowConfirm both fill the same fields through Show. The OK and Cancel commands
 * both lead to Answer, which takes the stored callback, sends the box its close message and then
 * runs the callback. The callback field is the state shared between one Show and the next answer,
 * so a second Show before the answer replaces the first callback.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Windows;

namespace QuaveRia.Wpf.ViewModels
{
    /// <summary>
    /// Holds the text of the next PelderaMessageBox. A confirm shows a Cancel button as well, and
    /// its callback gets true for OK and false for Cancel; either button closes the box.
    /// </summary>
    public class PelderaMessageBoxViewModel : INotifyPropertyChanged
    {
        private string _title;
        private string _message;
        private string _message2;
        private string _message3;
        private Visibility _cancelVisibility;
        /// <summary>
        /// Set only by Show and cleared in Answer; null means a plain message.
        /// </summary>
        private Action<bool> _callback;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;

        public void ShowMessage(string message, string title = null, string message2 = null, string message3 = null)
        {
            // No callback is passed, so Cancel is collapsed and OK only closes the box.
            Show(message, title, message2, message3, null);
        }

        public void ShowConfirm(string message, string title, Action<bool> callback, string message2 = null, string message3 = null)
        {
            Show(message, title, message2, message3, callback);
        }

        private void Show(string message, string title, string message2, string message3, Action<bool> callback)
        {
            Message = message;
            Title = title;
            Message2 = message2;
            Message3 = message3;
            _callback = callback;
            // The callback doubles as the confirm flag: null gives only OK, and any callback makes
            // Cancel visible.
            CancelVisibility = callback == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Made once, on first read, and reused, so the binding keeps one command object.
        /// </summary>
        public RelayCommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(() => Answer(true)));

        public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(() => Answer(false)));

        /// <summary>
        /// The box is closed before the callback runs, so a callback may open the next box.
        /// </summary>
        private void Answer(bool confirmed)
        {
            // Taken and cleared before anything else, so a later answer cannot run this callback
            // again, and a Show called inside the callback keeps the callback it sets.
            var callback = _callback;
            _callback = null;
            // Goes only to receivers registered as PelderaMessageBox, which close on it.
            Messenger.Default.Send<NotificationMessage, PelderaMessageBox>(new NotificationMessage(string.Empty));
            // Null for a plain message, in which case nothing more happens.
            callback?.Invoke(confirmed);
        }

        public string Title
        {
            get { return _title; }
            set
            {
                // An equal value raises no PropertyChanged, so a Show with the same text leaves
                // that binding alone.
                if (value == _title) return;
                _title = value;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                if (value == _message) return;
                _message = value;
                OnPropertyChanged();
            }
        }

        public string Message2
        {
            get { return _message2; }
            set
            {
                if (value == _message2) return;
                _message2 = value;
                OnPropertyChanged();
            }
        }

        public string Message3
        {
            get { return _message3; }
            set
            {
                if (value == _message3) return;
                _message3 = value;
                OnPropertyChanged();
            }
        }

        public Visibility CancelVisibility
        {
            get { return _cancelVisibility; }
            set
            {
                if (value == _cancelVisibility) return;
                _cancelVisibility = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the calling setter's name, for example Title.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
