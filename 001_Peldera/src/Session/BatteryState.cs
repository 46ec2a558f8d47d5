/*
 * Snapshot of power status held as plain fields: battery voltage, currents, charge, temperature,
 * and the USB and charging flags.
 */
namespace Peldera.Session {
public class BatteryState {
    public double batteryVoltage;
    public bool hasUSBPower;
    public bool isCharging;
    public double chargeCurrent;
    public double systemCurrent;
    public double batteryCharge;
    public double temperature;
}
}
