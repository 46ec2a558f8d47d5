/*
 * Three coach message colors, with implicit values Blue 0, Green 1 and Red 2.
 */
namespace QuaveRia.Core.Enums
{
    public enum CoachMessageColorType
    {
        Blue,
        Green,
        Red
    }
}
