/*
 * Picks a text blur color from an ActivityLevelType. Run gets its own hex code, while every other
 * level and any undefined value gets "#000000". The code is parsed with ColorConverter and
 * returned as a Color, not a brush, with black as the fallback.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using QuaveRia.Core.Enums;

namespace QuaveRia.Wpf.Helpers.Converters
{
    public class ActivityTextColorBlurConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Input that is not the enum, null included, passes through unchanged.
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType)value;
            var colorCode = string.Empty;

            switch (activityLevelType)
            {
                case ActivityLevelType.Sit:
                    colorCode = "#000000";
                    break;

                case ActivityLevelType.Walk:
                    colorCode = "#000000";
                    break;

                case ActivityLevelType.Cycle:
                    colorCode = "#000000";
                    break;

                case ActivityLevelType.Run:
                    colorCode = "#FEEAFF";
                    break;

                case ActivityLevelType.Unknown:
                    colorCode = "#000000";
                    break;

                default:
                    colorCode = "#000000";
                    break;
            }

            // The parsed object is unboxed to Color. A null parse result falls back to RGB 0, 0,
            // 0.
            var brush = ColorConverter.ConvertFromString(colorCode);
            return brush != null
                ? (Color)brush
                : Color.FromRgb(0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotImplementedException();
        }
    }
}
