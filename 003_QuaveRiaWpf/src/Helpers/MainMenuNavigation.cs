using QuaveRia.Wpf.Enums;

namespace QuaveRia.Wpf.Helpers
{
    /// <summary>
    /// Swaps the visible orbs page of the main view in the given direction.
    /// </summary>
    public class MainMenuNavigation
    {
        public TransitionType TransitionType { get; set; }
    }
}
