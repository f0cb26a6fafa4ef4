using System;
using System.Collections.Concurrent;
using System.Net;

namespace Olfactometer
{
    /// <summary>
    /// Event arguments that is passed for a received message
    /// </summary>
    public class IncomingEventArgs : EventArgs
    {
        /// <summary>
        /// Network message that was included in this event
        /// </summary>
        public readonly byte[] NetworkMessage;
        /// <summary>
        /// Remote host that sent this messsage
        /// </summary>
        public readonly IPEndPoint RemoteHost;

        /// <summary>
        /// The array and endpoint are kept as given, without copying.
        /// </summary>
        public IncomingEventArgs(byte[] data, IPEndPoint remoteHost)
        {
            this.NetworkMessage = data;
            this.RemoteHost = remoteHost;
        }
    }
}
