using QuaveRia.Wpf.Enums;

namespace QuaveRia.Wpf.Helpers
{
    /// <summary>
    /// Messenger message that takes the onboarding container to another step.
    /// </summary>
    public class NewOnboardingNavigation
    {
        public NewOnboardingNavigationType OnboardingNavigationType { get; set; }

        public TransitionType TransitionType { get; set; }
    }
}
