/*
 * Activity levels. Initializing and Resting are aliases that share HoldOn's value 0 and AtRest's
 * value 2.
 */
namespace QuaveRia.Core.Enums
{
    public enum ActivityLevelType
    {
        HoldOn,
        NoData,
        AtRest,
        Active,
        SuperActive,
        Sit,
        Walk,
        Cycle,
        Run,
        Unknown,
        Initializing = HoldOn,
        Resting = AtRest
    }
}
