/*
 * Provides two WPF binding validation rules, one for a weight and one for an age typed as text.
 * Each rule removes a unit word, rejects blank input with a message that quotes the allowed range,
 * rejects text that does not parse, and then checks the number against inclusive limits from
 * AppConstants. The weight rule uses the region of the supplied culture to pick both the unit word
 * and the metric or imperial limits.
 */
using System;
using System.Globalization;
using System.Windows.Controls;


namespace QuaveRia.Wpf.Helpers
{
    public class WeightRangeRule : ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Any non-string value, including null, fails with the generic message.
            if (!(value is string))
                return new System.Windows.Controls.ValidationResult(false, "Invalid weight");

            string result = (string)value;

            RegionInfo regionInfo = new RegionInfo(cultureInfo.Name);
            // Only the unit that matches the region is removed. Under a metric region "80kg"
            // becomes "80", while "176lb" keeps its "lb" and then fails the parse.
            result = result.Replace(regionInfo.IsMetric ? "kg" : "lb", string.Empty);

            double min = regionInfo.IsMetric ? AppConstants.WeightMetricMin : AppConstants.WeightImperialMin;
            double max = regionInfo.IsMetric ? AppConstants.WeightMetricMax : AppConstants.WeightImperialMax;
            if (string.IsNullOrWhiteSpace(result))
                return new System.Windows.Controls.ValidationResult(false, string.Format("Please enter a weight in the range: {0} - {1}.", min, max));

            double number;
            // TryParse is called without a format provider, so it uses the thread's current
            // culture for the decimal separator rather than the cultureInfo argument.
            if (!double.TryParse(result, out number))
                return new System.Windows.Controls.ValidationResult(false, "Invalid weight");

            // Both limits are inclusive: a value equal to min or max passes.
            if (number < min || number > max)
                return new System.Windows.Controls.ValidationResult(false,
                    string.Format("Please enter a weight in the range: {0} - {1}.", min, max));

            return new System.Windows.Controls.ValidationResult(true, null);
        }
    }

    public class AgeRangeRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!(value is string))
                return new ValidationResult(false, "Invalid age");

            string result = (string)value;

            // "years" is removed wherever it appears; the integer parse then allows leading and
            // trailing whitespace, so "30 years" becomes "30 " and parses as 30. "30.5" is not an
            // integer and fails.
            result = result.Replace("years", string.Empty);

            int min = AppConstants.AgeMin;
            int max = AppConstants.AgeMax;
            if (string.IsNullOrWhiteSpace(result))
                return new ValidationResult(false, string.Format("Please enter an age in the range: {0} - {1}.", min, max));

            int number;
            if (!Int32.TryParse(result, out number))
                return new ValidationResult(false, "Invalid age");

            if (number < min || number > max)
                return new ValidationResult(false,
                    string.Format("Please enter an age in the range: {0} - {1}.", min, max));

            return new ValidationResult(true, null);
        }
    }
}
