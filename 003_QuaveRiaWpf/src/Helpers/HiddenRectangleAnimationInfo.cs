namespace QuaveRia.Wpf.Helpers
{
    /// <summary>
    /// Hides the countdown rectangle over AnimationDurationSeconds; 0 shows it again at once.
    /// </summary>
    public class HiddenRectangleAnimationInfo
    {
        public int AnimationDurationSeconds { get; set; }
    }
}
