using QuaveRia.Wpf.Enums;

namespace QuaveRia.Wpf.Helpers
{
    /// <summary>
    /// Messenger message that takes the coach vibrations window to another view.
    /// </summary>
    public class CoachVibrationsNavigation
    {
        public CoachVibrationsNavigationType CoachVibrationsNavigationType { get; set; }

        public TransitionType TransitionType { get; set; }
    }
}
