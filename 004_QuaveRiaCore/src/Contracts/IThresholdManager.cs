/*
 * Four read-only thresholds, a lower and an upper one for posture and for steps, plus an
 * InitThresholds call that has no parameters and no result.
 */
namespace QuaveRia.Core.Contracts
{
    public interface IThresholdManager
    {
        double PostureLowerThreshold { get; }
        double PostureUpperThreshold { get; }
        double StepsLowerThreshold { get; }
        double StepsUpperThreshold { get; }
        void InitThresholds();
    }
}
