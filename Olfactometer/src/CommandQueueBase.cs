/*
 * Abstract base for a command queue: subclasses accept commands through Enqueue, set up a
 * connection to a remote address in Init and clean up in Dispose. Replies tied to the queuing
 * actor go out on ActorFeedback and device status on DeviceState, both raised through the
 * protected helpers.
 */
using log4net;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Olfactometer
{
    public abstract class CommandQueueBase : IDeviceStateSupplier
    {
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(CommandQueueBase).Name);

        public event EventHandler<ActorFeedbackEventArgs> ActorFeedback;

        protected bool HaltQueue { get; set; }

        protected virtual void OnActorFeedback(ActorFeedbackEventArgs e)
        {
            // With no subscribers the null-conditional call raises nothing and throws nothing.
            ActorFeedback?.Invoke(this, e);
        }
        protected void OnDeviceErrorEvent(Base.DeviceStateEventArgs e)
        {
            DeviceState?.Invoke(this, e);
        }

        public event EventHandler<Base.DeviceStateEventArgs> DeviceState;

        public abstract void Enqueue(object sender, CommandEventArgs e);

        public abstract Task Init(IPAddress remote);

        public abstract void Dispose();
    }
}
