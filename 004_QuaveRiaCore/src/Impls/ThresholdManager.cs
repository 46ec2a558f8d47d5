/*
 * Holds four posture and steps thresholds that start at built-in defaults and can be replaced once
 * by values fetched through the sensor manager. The constructor seeds the defaults, so the
 * properties are readable before InitThresholds runs. InitThresholds asks the sensor manager for a
 * string-keyed table and, inside its callback, overwrites only the entries that are present and
 * parse as numbers. Replaced values show up only once the sensor manager invokes that callback.
 */
using System.Globalization;
using TalleRix.Globals;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Helpers;

namespace QuaveRia.Core.Impls
{
    public class ThresholdManager : IThresholdManager
    {
        #region Properties

        public double PostureLowerThreshold { get; private set; }
        
        public double PostureUpperThreshold { get; private set; }
        
        public double StepsLowerThreshold { get; private set; }
        
        public double StepsUpperThreshold { get; private set; }

        #endregion

        #region Fields

        private readonly ISensorManager _sensorManager;
        
        private bool _isInitiated;

        #endregion

        public ThresholdManager(ISensorManager sensorManager)
        {
            _sensorManager = sensorManager;

            SetDefaultValues();
        }

        private void SetDefaultValues()
        {
            PostureLowerThreshold = CoreConstants.DefaultPostureLowerThreshold;
            PostureUpperThreshold = CoreConstants.DefaultPostureUpperThreshold;
            StepsLowerThreshold = CoreConstants.DefaultStepsLowerThreshold;
            StepsUpperThreshold = CoreConstants.DefaultStepsUpperThreshold;
        }

        public void InitThresholds()
        {
            if (_isInitiated) return;
            // Set before the request is made, so any later call returns at once even when the
            // callback reported a failure and the defaults were kept.
            _isInitiated = true;

            _sensorManager.GetDefaultPostureAndActivityThresholds((code, thresholds) =>
            {
                // Any status other than success leaves all four thresholds at their current
                // values.
                if (code != LBConstants.StatusCodes.kLBStatusSuccess) return;

                double doubleValue;
                // Each key is handled on its own: a missing key or text that fails to parse keeps
                // that threshold unchanged. The invariant culture with Float and AllowThousands
                // reads "1,250.5" as 1250.5 whatever the device locale.
                if (thresholds.ContainsKey(LBConstants.DefaultThresholds.kLBCloudClassificationPostureLowerThreshold) && double.TryParse(thresholds[LBConstants.DefaultThresholds.kLBCloudClassificationPostureLowerThreshold], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out doubleValue))
                    PostureLowerThreshold = doubleValue;

                if (thresholds.ContainsKey(LBConstants.DefaultThresholds.kLBCloudClassificationPostureUpperThreshold) && double.TryParse(thresholds[LBConstants.DefaultThresholds.kLBCloudClassificationPostureUpperThreshold], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out doubleValue))
                    PostureUpperThreshold = doubleValue;

                // The movement entries feed the steps thresholds.
                if (thresholds.ContainsKey(LBConstants.DefaultThresholds.kLBCloudClassificationMovementLowerThreshold) && double.TryParse(thresholds[LBConstants.DefaultThresholds.kLBCloudClassificationMovementLowerThreshold], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out doubleValue))
                    StepsLowerThreshold = doubleValue;

                if (thresholds.ContainsKey(LBConstants.DefaultThresholds.kLBCloudClassificationMovementUpperThreshold) && double.TryParse(thresholds[LBConstants.DefaultThresholds.kLBCloudClassificationMovementUpperThreshold], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out doubleValue))
                    StepsUpperThreshold = doubleValue;
            });
        }
    }
}
