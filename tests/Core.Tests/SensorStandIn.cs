using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Peldera.Session;
using TalleRix.Core;

namespace Core.Tests
{
    /// <summary>
    /// Stands in for the device until LBSensor talks to one: an LBSensor made current on the
    /// manager, whose registered handlers are called as LBSensor would call them when the device
    /// reports. Removed again on Dispose.
    /// </summary>
    public class SensorStandIn : IDisposable
    {
        public readonly LBSensor Sensor;
        private readonly LBSensorManager _manager = LBSensorManager.GetInstance();

        public SensorStandIn()
        {
            Sensor = new LBSensor(_manager) { BluetoothDevice = (IDevice)new NoDevice().GetTransparentProxy() };
            _manager.CurrentSensor = Sensor;
            var judgements = typeof(LBSensorManager).GetField("dataJudgementMgr", BindingFlags.NonPublic | BindingFlags.Instance);
            if (judgements.GetValue(_manager) == null) judgements.SetValue(_manager, new LBHourlyJudgements(_manager));
        }

        /// <summary>Calls the handler the program registered on the sensor under that field.</summary>
        public void Raise(string handler, params object[] args)
        {
            var registered = (Delegate)typeof(LBSensor).GetField(handler, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Sensor);
            registered.DynamicInvoke(args);
        }

        public void Dispose()
        {
            _manager.CurrentSensor = null;
        }

        /// <summary>The device behind the sensor: it takes every command and answers none.</summary>
        private class NoDevice : RealProxy
        {
            public NoDevice() : base(typeof(IDevice)) { }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                var type = ((MethodInfo)call.MethodBase).ReturnType;
                return new ReturnMessage(type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
