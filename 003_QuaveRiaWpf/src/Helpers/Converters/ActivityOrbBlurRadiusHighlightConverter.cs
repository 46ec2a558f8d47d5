/*
 * Maps posture, activity and sensor enum values from view-model bindings to display values:
 * brushes, plain or lower-cased labels, blur radii and font sizes as doubles, and tray-icon path
 * strings. Each class is a stateless IValueConverter. Its Convert checks the incoming type, passes
 * any other value back unchanged, picks a constant in a switch and wraps it in the type the target
 * property needs. The brush converters parse a hex string through the WPF ColorConverter and fall
 * back to a black brush if that yields null. Every ConvertBack throws, so these converters only
 * work on bindings that never write back to the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QuaveRia.Core.Enums;
using QuaveRia.Wpf.Enums;

namespace QuaveRia.Wpf.Helpers.Converters
{
    #region ACTIVITY.ELEMENTS

    /// <summary>
    /// Picks a text brush by posture level: Good and Remarkable share one color, and every other
    /// level, including enum values no case names, gets black (#000000) through its own case or the
    /// default.
    /// </summary>
    public class HoursPostureTextColorConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value of any other type, null included, is handed back as is, so the binding
            // receives it unconverted instead of a brush.
            if (!(value is PostureLevelType))
                return value;

            var activeType = (PostureLevelType) value;

            string color;

            switch (activeType)
            {
                case PostureLevelType.NoData:
                    color = "#000000";
                    break;

                case PostureLevelType.Slouchy:
                    color = "#000000";
                    break;

                case PostureLevelType.Good:
                    color = "#139F44";
                    break;

                case PostureLevelType.Remarkable:
                    color = "#139F44";
                    break;

                case PostureLevelType.Initializing:
                    color = "#000000";
                    break;

                default:
                    color = "#000000";
                    break;
            }

            // ConvertFromString returns the parsed color boxed as object, hence the cast to Color
            // below; a new brush is created on every call.
            var converter = System.Windows.Media.ColorConverter.ConvertFromString(color);

            // If parsing yields null, an opaque black brush is returned, the same color the
            // default case picks.
            if (converter == null)
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));

            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color) converter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throwing here means any binding that pushes a value back to the source fails, so
            // only source-to-target use works.
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Picks a brush by sensor connection state: reconnecting, connected and low battery each have
    /// their own color, both disconnect states share one, and any other state is black.
    /// </summary>
    public class SensorStatusColorConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is SensorConnectionStateType))
                return value;

            var activeType = (SensorConnectionStateType) value;

            string color;

            switch (activeType)
            {
                case SensorConnectionStateType.SensorReconnecting:
                    color = "#3B93ED";
                    break;

                case SensorConnectionStateType.SensorConnected:
                    color = "#1FA722";
                    break;

                case SensorConnectionStateType.SensorLowBattery:
                    color = "#D37913";
                    break;

                // The two disconnect cases fall through to one assignment, so a lost sensor and a
                // lost dongle get the same color.
                case SensorConnectionStateType.SensorDisconnected:                
                case SensorConnectionStateType.DongleDisconnected:
                    color = "#C90004";
                    break;

                default:
                    color = "#000000";
                    break;
            }

            var converter = System.Windows.Media.ColorConverter.ConvertFromString(color);

            if (converter == null)
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));

            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color) converter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Gives a lower-cased posture label. For example, Slouchy gives "slouchy" and NoData gives "no
    /// data".
    /// </summary>
    public class PostureTextToLowerConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is PostureLevelType))
                return value;

            var postureLevelType = (PostureLevelType) value;

            string text;

            switch (postureLevelType)
            {
                case PostureLevelType.NoData:
                    text = "No Data";
                    break;

                case PostureLevelType.Slouchy:
                    text = "Slouchy";
                    break;

                case PostureLevelType.Good:
                    text = "Good";
                    break;

                case PostureLevelType.Remarkable:
                    text = "Remarkable";
                    break;

                case PostureLevelType.Initializing:
                    // The embedded \r\n splits the initializing message over two lines; after
                    // lower-casing it reads "hold on...\r\n getting lift data.".
                    text = "Hold on...\r\n Getting Lift data.";
                    break;

                default:
                    // Enum values with no case yield an empty string, which ToLower leaves empty.
                    text = string.Empty;
                    break;
            }

            // The parameterless ToLower uses the thread's current culture, not the culture
            // argument passed to Convert.
            return text.ToLower();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Gives the same activity labels as ActivityTextToLowerConverter but in their original casing.
    /// For example, Resting gives "At Rest" and SuperActive gives "Super Active".
    /// </summary>
    public class ActivityTextConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType) value;

            string text;

            switch (activityLevelType)
            {
                case ActivityLevelType.NoData:
                    text = "No Data";
                    break;

                case ActivityLevelType.Resting:
                    text = "At Rest";
                    break;

                case ActivityLevelType.Active:
                    text = "Active";
                    break;

                case ActivityLevelType.SuperActive:
                    text = "Super Active";
                    break;

                case ActivityLevelType.Initializing:
                    text = "Hold on...\r\n Getting Lift data.";
                    break;

                default:
                    text = string.Empty;
                    break;
            }

            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Sets the activity orb's blur radius: Active and SuperActive give 7, and every other level,
    /// including values no case names, gives 1, which the inline comments mark as off.
    /// </summary>
    public class ActivityOrbBlurRadiusConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType) value;

            int blur;
            switch (activityLevelType)
            {
                case ActivityLevelType.NoData:
                    blur = 1; // OFF
                    break;

                case ActivityLevelType.Resting:
                    blur = 1; // OFF
                    break;

                case ActivityLevelType.Active:
                    blur = 7; //HIGH
                    break;

                case ActivityLevelType.SuperActive:
                    blur = 7; //HIGH
                    break;

                case ActivityLevelType.Initializing:
                    blur = 1; // OFF
                    break;

                default:
                    blur = 1; // OFF
                    break;
            }

            // The int is boxed as a double so it matches a double-typed radius property; the
            // font-size converters below do the same.
            return (double) blur;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// A stronger variant of ActivityOrbBlurRadiusConverter. Active and SuperActive give 14, twice
    /// its 7. NoData and Resting give 2 instead of 1, while Initializing and unnamed values still
    /// give 1.
    /// </summary>
    public class ActivityOrbBlurRadiusHighlightConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType) value;

            int blur;
            switch (activityLevelType)
            {
                case ActivityLevelType.NoData:
                    blur = 2; // LOW
                    break;

                case ActivityLevelType.Resting:
                    blur = 2; // LOW
                    break;

                case ActivityLevelType.Active:
                    blur = 14; //HIGH
                    break;

                case ActivityLevelType.SuperActive:
                    blur = 14; //HIGH
                    break;

                case ActivityLevelType.Initializing:
                    blur = 1; // OFF
                    break;

                default:
                    blur = 1; // OFF
                    break;
            }

            return (double) blur;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Only Initializing shrinks the text to 24, and every other level gets 52. Initializing is
    /// also the state for which the text converters return a two-line message.
    /// </summary>
    public class ActivityTextFontSizeConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activityLevelType = (ActivityLevelType) value;

            int fontSize;
            switch (activityLevelType)
            {
                case ActivityLevelType.NoData:
                    fontSize = 52;
                    break;

                case ActivityLevelType.Resting:
                    fontSize = 52;
                    break;

                case ActivityLevelType.Active:
                    fontSize = 52;
                    break;

                case ActivityLevelType.SuperActive:
                    fontSize = 52;
                    break;

                case ActivityLevelType.Initializing:
                    fontSize = 24;
                    break;

                default:
                    fontSize = 52;
                    break;
            }

            // The size is returned as a double so it can feed a double-typed font-size property.
            return (double) fontSize;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// The posture counterpart of ActivityTextFontSizeConverter: 24 for Initializing, 52 for every
    /// other level and for values no case names.
    /// </summary>
    public class PostureTextFontSizeConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is PostureLevelType))
                return value;

            var activeType = (PostureLevelType) value;

            int fontSize;
            switch (activeType)
            {
                case PostureLevelType.NoData:
                    fontSize = 52;
                    break;

                case PostureLevelType.Slouchy:
                    fontSize = 52;
                    break;

                case PostureLevelType.Good:
                    fontSize = 52;
                    break;

                case PostureLevelType.Remarkable:
                    fontSize = 52;
                    break;

                case PostureLevelType.Initializing:
                    fontSize = 24;
                    break;

                default:
                    fontSize = 52;
                    break;
            }

            return (double) fontSize;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Returns a relative icon path string starting with "../", not a loaded image. Disconnected,
    /// Connected and GoodPosture each have their own icon.
    /// </summary>
    public class TrayIconConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is SensorStateType))
                return value;

            var activeType = (SensorStateType) value;

            switch (activeType)
            {             
                case SensorStateType.Disconnected:
                    return "../Resources/Images/trayicon-disconnected.ico";

                case SensorStateType.Connected:
                    return "../Resources/Images/trayicon-connected.ico";
                
                case SensorStateType.GoodPosture:
                    return "../Resources/Images/trayicon-goodposture.ico";
                    
                // Any state not listed shows the disconnected icon, the same file as the
                // Disconnected case.
                default:
                    return "../Resources/Images/trayicon-disconnected.ico";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Only Remarkable gets a visible glow, radius 7. NoData, Slouchy, Good, Initializing and
    /// unnamed values all stay at 1.
    /// </summary>
    public class PostureTextBlurRadiusConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is PostureLevelType))
                return value;

            var activeType = (PostureLevelType) value;

            int blur;
            switch (activeType)
            {
                case PostureLevelType.NoData:
                    blur = 1; // OFF
                    break;

                case PostureLevelType.Slouchy:
                    blur = 1; // OFF
                    break;

                case PostureLevelType.Good:
                    blur = 1; // OFF
                    break;

                case PostureLevelType.Remarkable:
                    blur = 7; // HIGH
                    break;

                case PostureLevelType.Initializing:
                    blur = 1; // OFF
                    break;

                default:
                    blur = 1; // OFF
                    break;
            }

            return (double) blur;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// The highlight version of PostureTextBlurRadiusConverter: Remarkable gets 14, double the 7
    /// there, and every other level gets 1.
    /// </summary>
    public class PostureTextBlurRadiusHighlightConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is PostureLevelType))
                return value;

            var activeType = (PostureLevelType) value;

            int blur;
            switch (activeType)
            {
                case PostureLevelType.NoData:
                    blur = 1; // OFF
                    break;

                case PostureLevelType.Slouchy:
                    blur = 1; // OFF
                    break;

                case PostureLevelType.Good:
                    blur = 1; // OFF
                    break;

                case PostureLevelType.Remarkable:
                    blur = 14; // HIGHEST
                    break;

                case PostureLevelType.Initializing:
                    blur = 1; // OFF
                    break;

                default:
                    blur = 1; // OFF
                    break;
            }

            return (double) blur;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Picks the orb's main brush by posture level. NoData and Slouchy share one color, Good and
    /// Remarkable share another, Initializing has a third, and values no case names get black.
    /// </summary>
    public class PostureOrbColorMainConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is PostureLevelType))
                return value;

            var activeType = (PostureLevelType) value;

            string color;

            switch (activeType)
            {
                case PostureLevelType.NoData:
                    color = "#7898C4";
                    break;

                case PostureLevelType.Slouchy:
                    color = "#7898C4";
                    break;

                case PostureLevelType.Good:
                    color = "#F2FFE9";
                    break;

                case PostureLevelType.Remarkable:
                    color = "#F2FFE9";
                    break;

                case PostureLevelType.Initializing:
                    color = "#709EC8";
                    break;

                default:
                    color = "#000000";
                    break;
            }

            var converter = System.Windows.Media.ColorConverter.ConvertFromString(color);

            if (converter == null)
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));

            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color) converter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    #endregion
}
