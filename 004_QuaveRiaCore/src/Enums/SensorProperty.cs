/*
 * Four totals, each with a shorter alias that shares its value. For example, StepsCount equals
 * TotalSteps, which is 1, and Calories equals TotalCalories, which is 3.
 */
namespace QuaveRia.Core.Enums
{
    public enum SensorProperty
    {
        TotalGoodPostureHours,
        TotalSteps,
        TotalDistance,
        TotalCalories,
        GoodPostureHours = TotalGoodPostureHours,
        StepsCount = TotalSteps,
        Distance = TotalDistance,
        Calories = TotalCalories
    }
}
