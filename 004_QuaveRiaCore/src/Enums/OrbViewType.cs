/*
 * Orb view modes. default(OrbViewType) is Qualitative, which has the value 0.
 */
namespace QuaveRia.Core.Enums
{
    public enum OrbViewType
    {
        Qualitative,
        Quantitative
    }
}
