/*
 * Events a command queue raises: feedback for issued commands, and device state reports.
 */
using Olfactometer.Evo;

namespace Olfactometer.Base
{
    public interface IDeviceCommandQueue
    {
        public event EventHandler<ActorFeedbackEventArgs> ActorFeedback;
        public event EventHandler<DeviceStateEventArgs> DeviceState;
    }
}
