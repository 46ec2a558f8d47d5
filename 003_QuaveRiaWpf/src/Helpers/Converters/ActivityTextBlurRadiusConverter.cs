/*
 * Two binding converters turn an ActivityLevelType into a blur radius as a boxed double. Every
 * level, including undefined ones, gets 1 except Run, which gets 7 here and 14 in the highlight
 * converter. Input that is not the enum passes through unchanged, and converting back always
 * throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QuaveRia.Core.Enums;

namespace QuaveRia.Wpf.Helpers.Converters
{
    public class ActivityTextBlurRadiusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not ActivityLevelType, null included, go back to the binding as they
            // came.
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType)value;

            // The 0 is always overwritten, because every branch, including default, assigns a
            // radius.
            double radius = 0;

            switch (activityLevelType)
            {
                case ActivityLevelType.Sit:
                    radius = 1;
                    break;
                case ActivityLevelType.Walk:
                    radius = 1;
                    break;
                case ActivityLevelType.Cycle:
                    radius = 1;
                    break;
                case ActivityLevelType.Run:
                    radius = 7;
                    break;
                case ActivityLevelType.Unknown:
                    radius = 1;
                    break;
                default:
                    radius = 1;
                    break;
            }

            // The result is boxed as a double. For example, Run gives 7.0 and Walk gives 1.0.
            return radius;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Identical to the base converter except that Run gets a radius of 14 instead of 7.
    /// </summary>
    public class ActivityTextBlurRadiusHighlightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType)value;

            double radius = 0;

            switch (activityLevelType)
            {
                case ActivityLevelType.Sit:
                    radius = 1;
                    break;
                case ActivityLevelType.Walk:
                    radius = 1;
                    break;
                case ActivityLevelType.Cycle:
                    radius = 1;
                    break;
                case ActivityLevelType.Run:
                    // Run is the only level whose radius differs from 1.
                    radius = 14;
                    break;
                case ActivityLevelType.Unknown:
                    radius = 1;
                    break;
                default:
                    radius = 1;
                    break;
            }

            return radius;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
