/*
 * Code-behind for shared onboarding templates that routes a PasswordBox's text by its DataContext.
 * A sign-in step gets it as Password; a create-account step gets Password from a box with no Tag
 * and PasswordReentered from a box with one.
 */
using System.Windows;
using System.Windows.Controls;
using QuaveRia.Wpf.ViewModels.Onboarding;

namespace QuaveRia.Wpf.Views.Onboarding
{
    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied into the step's view model.
    /// </summary>
    public partial class OnboardingTemplates : ResourceDictionary
    {
        public OnboardingTemplates()
        {
            InitializeComponent();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            var signIn = box.DataContext as NewOnboardingSignInViewModel;
            if (signIn != null)
                signIn.Password = box.Password;

            var createAccount = box.DataContext as NewOnboardingCreateAccountViewModel;
            // Any non-null Tag marks the box as the re-entry box.
            if (createAccount != null && box.Tag == null)
                createAccount.Password = box.Password;
            else if (createAccount != null)
                createAccount.PasswordReentered = box.Password;
        }
    }
}
