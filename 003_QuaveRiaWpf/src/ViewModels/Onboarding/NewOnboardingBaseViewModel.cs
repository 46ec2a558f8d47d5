/*
 * Abstract base whose subclasses each implement Activate, with an optional popup flag.
 */
namespace QuaveRia.Wpf.ViewModels.Onboarding
{
    public abstract class NewOnboardingBaseViewModel
    {
        public abstract void Activate(bool fromPopup = false);
    }
}
