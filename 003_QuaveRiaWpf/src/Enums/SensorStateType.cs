/*
 * Three sensor states: disconnected, connected, and connected in good posture.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum SensorStateType
    {
        Disconnected,
        Connected,
        GoodPosture
    }
}
