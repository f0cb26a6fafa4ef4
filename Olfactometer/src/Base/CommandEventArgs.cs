/*
 * Wraps a command raised as an event, with an optional initiating actor and feedback handler that
 * can later be passed on in an ActorFeedbackEventArgs; only Timestamp stays writable after
 * construction.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Olfactometer.Networking;

namespace Olfactometer.Base
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class CommandEventArgs : EventArgs
    {
        public readonly TMCLCommand Command;

        public readonly IActor Initiator;

        public readonly Action<ActorFeedbackEventArgs> FeedbackHandler;

        public DateTime? Timestamp;

        public CommandEventArgs(TMCLCommand cmd,  IActor initiator = null, Action<ActorFeedbackEventArgs> feedbackHandler = null)
        {
            Command = cmd;
            Initiator = initiator;
            FeedbackHandler = feedbackHandler;
        }
    }
}
