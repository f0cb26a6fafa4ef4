using System;

namespace Olfactometer
{
    /// <summary>
    /// Event when a command was queued by an actor.
    /// With optional OK/Fail (quittance) handler.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        /// <summary>
        /// The TMCL command that is queued to be sent.
        /// </summary>
        public readonly TMCLCommand Command;

        /// <summary>
        /// The actor that generated this event.
        /// </summary>
        public readonly IActor Initiator;

        /// <summary>
        /// Provides a mechanism to couple replies from the device to events by upper layers.
        /// </summary>
        public readonly ActorFeedbackHandler FeedbackHandler;

        /// <summary>
        /// Not readonly and not set by the constructor, so it stays default(DateTime) unless
        /// assigned after the command is queued.
        /// </summary>
        public DateTime Timestamp;

        /// <summary>
        /// Initiator and handler may both be null for commands queued without feedback; the
        /// timestamp is left at its default until set after construction.
        /// </summary>
        public CommandEventArgs(TMCLCommand cmd, IActor initiator = null, ActorFeedbackHandler feedbackHandler=null)
        {
            Command = cmd;
            Initiator = initiator;
            FeedbackHandler = feedbackHandler;
        }
    }
}
