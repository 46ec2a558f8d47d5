/*
 * Direction for moving from the shown orb to its neighbour.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum OrbNavigationType
    {
        PreviousOrb,
        NextOrb
    }
}
