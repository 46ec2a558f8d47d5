using System;

namespace Peldera
{
    /// <summary>
    /// Device time: seconds since 2000-01-01 00:00, in the same clock as the DateTime given.
    /// </summary>
    public static class Epoch
    {
        static readonly DateTime Reference = new DateTime(2000, 1, 1);

        public static DateTime ToDateTime(double seconds)
        {
            return Reference.AddSeconds(seconds);
        }

        public static double ToDouble(DateTime date)
        {
            return (date - Reference).TotalSeconds;
        }

        public static UInt32 ToUInt32(DateTime date)
        {
            return (UInt32)ToDouble(date);
        }
    }
}
