using System;

namespace Olfactometer
{
    /// <summary>
    /// Used to respond with an quittance that can be used to "undo" a queued event.
    /// </summary>
    public class ActorFeedbackEventArgs : EventArgs
    {
        /// <summary>
        /// The actor that caused that initiator event to be queued
        /// </summary>
        public readonly IActor Initiator;

        /// <summary>
        /// The reply received from the device.
        /// </summary>
        public readonly TMCLReply Reply;

        /// <summary>
        /// The handler that was attached to the queued command.
        /// </summary>
        public readonly ActorFeedbackHandler FeedbackHandler;

        /// <summary>
        /// Built from the queued command's initiator and handler together with the device reply, so
        /// a listener can route the reply back to the actor that queued it and its handler.
        /// </summary>
        public ActorFeedbackEventArgs(IActor initiator, TMCLReply reply, ActorFeedbackHandler feedbackHandler)
        {
            Initiator = initiator;
            Reply = reply;
            FeedbackHandler = feedbackHandler;
        }
    }
}
