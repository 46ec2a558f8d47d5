/*
 * Orb kinds. Posture is 0, which also makes it the default value.
 */
namespace QuaveRia.Core.Enums
{
    public enum OrbType
    {
        Posture,
        Activity
    }
}
