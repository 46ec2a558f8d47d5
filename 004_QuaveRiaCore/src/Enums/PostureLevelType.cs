/*
 * Posture levels. Initializing aliases HoldOn, so both equal 0, the default value.
 */
namespace QuaveRia.Core.Enums
{
    public enum PostureLevelType
    {
        HoldOn,
        NoData,
        Slouchy,
        Good,
        Remarkable,
        Initializing = HoldOn
    }
}
