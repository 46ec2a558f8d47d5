/*
 * View model for an onboarding step whose exit button can be shown or hidden by message. Any bool
 * sent through the default Messenger switches it: true shows the button and false hides it.
 * Running ExitCommand sends ExitApplication to AppManager recipients, and Activate does nothing
 * for this step.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using QuaveRia.Wpf.Annotations;
using QuaveRia.Wpf.Enums;
using QuaveRia.Wpf.Helpers;
using QuaveRia.Wpf.ViewModels.Onboarding;

namespace QuaveRia.Wpf.ViewModels
{
    public class DongleViewModel : NewOnboardingBaseViewModel, INotifyPropertyChanged
    {
        private RelayCommand _exitCommand;
        private Visibility _exitCommandVisibility;

        public event PropertyChangedEventHandler PropertyChanged;

        public DongleViewModel()
        {
            // The button starts visible, so it appears even if no bool message is ever sent.
            ExitCommandVisibility = Visibility.Visible;
            Messenger.Default.Register<bool>(this, showExitButton =>
            {
                // Hidden, unlike Collapsed, keeps the button's layout space, so the surrounding
                // controls do not shift when it disappears.
                ExitCommandVisibility = showExitButton ? Visibility.Visible : Visibility.Hidden;
            });
        }

        public Visibility ExitCommandVisibility
        {
            get { return _exitCommandVisibility; }
            set
            {
                if (value == _exitCommandVisibility) return;

                _exitCommandVisibility = value;
                OnPropertyChanged();
            }
        }

        public RelayCommand ExitCommand
        {
            get
            {
                return _exitCommand ?? (_exitCommand = new RelayCommand(() =>
                {
                    // Only recipients of type AppManager get this message; the view model itself
                    // does not close anything.
                    Messenger.Default.Send<AppManagerMessageType, AppManager>(AppManagerMessageType.ExitApplication);
                }));
            }
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Showing this step, from a popup or not, changes no state here.
        /// </summary>
        public override void Activate(bool fromPopup = false)
        {
        }
    }
}
