/*
 * Sensor connection states, plus low battery and a disconnected dongle.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum SensorConnectionStateType
    {
        SensorConnecting,
        SensorConnected,
        SensorDisconnected,
        SensorReconnecting,
        SensorLowBattery,
        DongleDisconnected
    }
}
