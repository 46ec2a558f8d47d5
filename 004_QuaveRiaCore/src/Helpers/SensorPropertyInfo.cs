/*
 * Pairs a SensorProperty enum member with an integer value.
 */
using QuaveRia.Core.Enums;

namespace QuaveRia.Core.Helpers
{
    public class SensorPropertyInfo
    {
        public SensorProperty SensorProperty { get; set; }
        public int Value { get; set; }
    }
}
