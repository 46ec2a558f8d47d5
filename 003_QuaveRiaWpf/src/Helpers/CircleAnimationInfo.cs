using QuaveRia.Wpf.Enums;

namespace QuaveRia.Wpf.Helpers.GeneratedObjects
{
    public class CircleAnimationInfo
    {
        public OrbArcAnimationType OrbArcAnimationType { get; set; }

        public int PercentageValue { get; set; }

        public bool StartFromZero { get; set; }
    }

    /// <summary>
    /// Sent by the view when a circle animation has reached CurrentPercent.
    /// </summary>
    public class CircleAnimationDone
    {
        public int CurrentPercent { get; set; }
    }
}
