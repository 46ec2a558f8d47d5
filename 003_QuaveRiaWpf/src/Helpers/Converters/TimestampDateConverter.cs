/*
 * Formats an hour number as a culture-aware hour range for the hours view. Three converters map
 * ActivityLevelType to a highlight text brush, a plain text brush and a lower-cased label, and one
 * loads a file path into a BitmapImage. All are stateless IValueConverters: Convert passes back
 * values of the wrong type unchanged, and every ConvertBack throws, so they suit only bindings
 * that never write back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QuaveRia.Core.Enums;

namespace QuaveRia.Wpf.Helpers.Converters
{
    #region HOURS.ELEMENTS

    public class HoursDateConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Int32))
                return value;

            var hours = (Int32) value;

            // The hour must be 0 to 23, or the DateTime constructor throws
            // ArgumentOutOfRangeException. The date itself never reaches the output; only the hour
            // is formatted.
            var startTime = new DateTime(2000, 1, 1, hours, 0, 0);     

            // A short-time pattern containing 'H' means the culture uses a 24-hour clock. Patterns
            // written with 'h' take the 12-hour branch below.
            var uses24HourClock = culture.DateTimeFormat.ShortTimePattern.Contains("H");

            if (!uses24HourClock)
            {   
                // "h " carries a trailing space because a lone "h" would be read as a standard
                // format string and throw FormatException; Trim then removes the space. "ht" gives
                // the hour plus the first letter of the current culture's AM/PM designator,
                // lower-cased. For example, 13 gives "1 - 2p".
                return string.Format("{0} - {1}",
                    startTime.ToString("h ").Trim(),
                    startTime.AddHours(1).ToString("ht").ToLower());
            }

            // The 24-hour form appends a literal "h". For example, 13 gives "13 - 14h", and 23
            // gives "23 - 0h" because AddHours rolls into the next day.
            return string.Format("{0} - {1}{2}", 
                startTime.ToString("H ").Trim(),
                startTime.AddHours(1).ToString("H ").Trim(), "h"); 
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    #endregion

    #region ACTIVITY.ELEMENTS

    /// <summary>
    /// Active and SuperActive share one highlight color; NoData, Resting, Initializing and unnamed
    /// values get black.
    /// </summary>
    public class HoursActivityTextColorConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activeType = (ActivityLevelType) value;

            string color;

            switch (activeType)
            {
                case ActivityLevelType.NoData:
                    color = "#000000";
                    break;

                case ActivityLevelType.Resting:
                    color = "#000000";
                    break;

                case ActivityLevelType.Active:
                    color = "#EF2DDC";
                    break;

                case ActivityLevelType.SuperActive:
                    color = "#EF2DDC";
                    break;

                case ActivityLevelType.Initializing:
                    color = "#000000";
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
    /// Only SuperActive gets a non-black text color. Active stays black here, unlike in
    /// HoursActivityTextColorConverter.
    /// </summary>
    public class ActivityTextColorConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activeType = (ActivityLevelType) value;

            string color;

            switch (activeType)
            {
                case ActivityLevelType.NoData:
                    color = "#000000";
                    break;

                case ActivityLevelType.Resting:
                    color = "#000000";
                    break;

                case ActivityLevelType.Active:
                    color = "#000000";
                    break;

                case ActivityLevelType.SuperActive:
                    color = "#FEEAFF";
                    break;

                case ActivityLevelType.Initializing:
                    color = "#000000";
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
    /// Lower-cases the activity labels. For example, SuperActive gives "super active" and
    /// Initializing gives the two-line "hold on..." message; enum values with no case give an empty
    /// string.
    /// </summary>
    public class ActivityTextToLowerConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ActivityLevelType))
                return value;

            var activityType = (ActivityLevelType) value;

            string text;

            switch (activityType)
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

            return text.ToLower();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    /// <summary>
    /// Turns a file system path string into a BitmapImage. It returns null if the URI cannot be
    /// built or the image fails to load.
    /// </summary>
    public class ImageSourceConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is string))
                return value;

            var path = (string) value;

            // An unescaped '#' would start a URI fragment and cut the path short, so it is
            // percent-encoded as %23 first.
            path = path.Replace("#", "%23");

            // A new Guid, encoded as base64, supplies a query value unique to this call. The '='
            // padding and '+' signs are stripped, while '/' may remain.
            Guid obj = Guid.NewGuid();

            string guid_string = System.Convert.ToBase64String(obj.ToByteArray());

            guid_string = guid_string.Replace("=", "");
            guid_string = guid_string.Replace("+", "");

            var iconImage = new System.Windows.Media.Imaging.BitmapImage();
            try
            {
                iconImage.BeginInit();
                // OnLoad reads the whole image into memory during EndInit, so the file is not held
                // open afterwards.
                iconImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                iconImage.UriSource = new Uri(@"file:///" + path + "?r=" + guid_string);
                iconImage.EndInit();
            }
            catch (Exception)
            {
                // Any failure while building the URI or loading the image, such as a missing file,
                // yields null instead of an exception reaching the binding.
                return null;
            }

            return iconImage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }

    #endregion
}
