/*
 * Turns an AnalyticsPageEventsType value into the text of its Description attribute by reflection
 * on the enum field, or an empty string when the member has none.
 */
using System.ComponentModel;

namespace QuaveRia.Core.Helpers
{
    public static class AnalyticsPageEventsExtensions
    {
        public static string ToDescriptionString(this Enums.AnalyticsPageEventsType val)
        {
            var attributes = (DescriptionAttribute[])val.GetType().GetField(val.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : string.Empty;
        }
    }
}
