using System;
using System.Net;

namespace Olfactometer
{
    /// <summary>
    /// Raised when a TCP connection to the board or a panel ends without being closed here.
    /// </summary>
    public class ConnectionLostEventArgs : EventArgs
    {
        public readonly IPEndPoint EndPoint;

        /// <summary>
        /// The seat whose panel was lost, where a seat is known.
        /// </summary>
        public int SeatNumber { get; set; }

        public ConnectionLostEventArgs(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
        }
    }
}
