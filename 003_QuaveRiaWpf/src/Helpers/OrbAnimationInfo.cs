/*
 * Message payload for one orb's arc animation: which orb, the animation style, the target
 * percentage and whether the arc restarts from zero.
 */
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Enums;

namespace QuaveRia.Wpf.Helpers
{
    public class OrbAnimationInfo
    {
        public OrbType OrbType { get; set; }
        
        public OrbArcAnimationType OrbArcAnimationType { get; set; }

        public int PercentageValue { get; set; }

        public bool StartFromZero { get; set; }
    }
}
