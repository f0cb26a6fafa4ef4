/*
 * Carries a reply back to the actor that issued a command, with the handler meant to process it;
 * all three values are fixed at construction.
 */
using System;
using Olfactometer.Networking;

namespace Olfactometer.Base
{
    public class ActorFeedbackEventArgs : EventArgs
    {
        public readonly IActor Initiator;

        public readonly TMCLReply Reply;

        public readonly Action<ActorFeedbackEventArgs> FeedbackHandler;
        
        public ActorFeedbackEventArgs(IActor initiator, TMCLReply reply, Action<ActorFeedbackEventArgs> feedbackHandler)
        {
            Initiator = initiator;
            Reply = reply;
            FeedbackHandler = feedbackHandler;
        }
    }
}
