/*
 * Data holder naming an orb, a target value and whether counting starts from zero.
 */
using QuaveRia.Core.Enums;

namespace QuaveRia.Wpf.Helpers
{
    public class TextAnimationInfo
    {
        public OrbType OrbType { get; set; }

        public int ToValue { get; set; }

        public bool StartFromZero { get; set; }
    }
}
