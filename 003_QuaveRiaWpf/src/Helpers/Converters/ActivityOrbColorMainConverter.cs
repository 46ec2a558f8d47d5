/*
 * Two WPF binding converters map an ActivityLevelType to an orb color. The main one returns a
 * SolidColorBrush and the sub one returns a bare Color. Both pick a hex string per level, parse it
 * with ColorConverter and fall back to black. Input that is not the enum passes through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using QuaveRia.Core.Enums;

namespace QuaveRia.Wpf.Helpers.Converters
{
    public class ActivityOrbColorMainConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not an ActivityLevelType, null included, is handed back unchanged
            // to the binding.
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType)value;
            var colorCode = string.Empty;

            // Sit and Walk share one code, Cycle and Run share another, Unknown has its own, and
            // any undefined enum value falls to "#000000".
            switch (activityLevelType)
            {
                case ActivityLevelType.Sit:
                    colorCode = "#7898C4";
                    break;

                case ActivityLevelType.Walk:
                    colorCode = "#7898C4";
                    break;

                case ActivityLevelType.Cycle:
                    colorCode = "#FEEAFF";
                    break;

                case ActivityLevelType.Run:
                    colorCode = "#FEEAFF";
                    break;

                case ActivityLevelType.Unknown:                                        
                    colorCode = "#709EC8";
                    break;

                default:
                    colorCode = "#000000";
                    break;
            }

            var brush = ColorConverter.ConvertFromString(colorCode);
            // A null parse result gives a black brush built from RGB 0, 0, 0.
            if (brush == null)
            {
                return new SolidColorBrush(Color.FromRgb(0, 0, 0));
            }

            return new SolidColorBrush((Color)brush);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back always throws, so these converters only fit one-way bindings.
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Same mapping as the main converter except for the code used by Cycle and Run. It returns a
    /// Color rather than a brush, for properties typed as Color.
    /// </summary>
    public class ActivityOrbColorSubConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType)value;
            var colorCode = string.Empty;

            switch (activityLevelType)
            {
                case ActivityLevelType.Sit:
                    colorCode = "#7898C4";
                    break;

                case ActivityLevelType.Walk:
                    colorCode = "#7898C4";
                    break;

                case ActivityLevelType.Cycle:
                    colorCode = "#A083CA";
                    break;

                case ActivityLevelType.Run:
                    colorCode = "#A083CA";
                    break;

                case ActivityLevelType.Unknown:
                    colorCode = "#709EC8";
                    break;

                default:
                    colorCode = "#000000";
                    break;
            }

            // The parsed object is unboxed to Color, with black as the fallback when the parse
            // yields null.
            var brush = ColorConverter.ConvertFromString(colorCode);
            return brush != null
                ? (Color)brush
                : Color.FromRgb(0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
