/*
 * A single event through which a component reports device state; Device implements it and also
 * subscribes to it on its motors.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Olfactometer.Data;
using Olfactometer.Evo;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;

namespace Olfactometer.Base
{
    public interface IDeviceStateSupplier
    {
        public event EventHandler<DeviceStateEventArgs> DeviceState;

    }
}
