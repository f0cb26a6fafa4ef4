/*
 * Listens on a fixed UDP port for two-byte datagrams from virtual seats and forwards each one as a
 * seat event on the given aggregate. Activate starts the receive loop on a task; Deactivate
 * cancels the token and closes the socket.
 */
using System;
using System.Linq;
using Olfactometer.TouchInterface;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Olfactometer;

namespace Olfactometer.Evo
{ 
	/// <summary>
	/// Receiving the UDP Button Replies from Virtual seats and raising events on the seat aggregate for this
	/// </summary>
    public class VirtualSeatService
    {
        private static readonly ILog Logger = LogManager.GetLogger("VirtualSeatService");
        private readonly UdpClient _udpClient;

        public const int ReceivePort = 54321;

        private readonly SeatAggregateBase _seats;
        readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public VirtualSeatService(SeatAggregateBase seats)
        {
            // The port is bound in the constructor, so creating a second instance while the port
            // is taken throws.
            _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, ReceivePort));
            _seats = seats;
            
        }

        public void Activate() => Task.Factory.StartNew(ReceiveTask, _cancellationTokenSource.Token);

        public void Deactivate()
        {
            try
            {
                _cancellationTokenSource?.Cancel();
                _udpClient.Close();
            }
            catch (Exception e)
            {
                Logger.Warn("Failed to close/dispose VirtualSeatService Socket " + e.Message);
            }
        }


        /// <summary>
        /// The loop never checks the cancellation token. It ends when the socket is closed and the
        /// pending receive throws; that exception lands in the catch and is logged as an error.
        /// </summary>
        private async Task ReceiveTask()
        {
            Logger.Info("Receive Task up and running...");
            try
            {
                while (true)
                {
                    var inc = await _udpClient.ReceiveAsync();
                    // Byte 0 is the seat number and byte 1 the code; a datagram of any other
                    // length is logged and skipped.
                    if (inc.Buffer.Count() == 2)
                    {
                        var seat = (int) inc.Buffer[0];
                        var code = (int) inc.Buffer[1];
                        _seats?.TriggerSeatEvent(seat, code);
                        Logger.Info($"Forwarding virtual reply for seat {seat}, code {code}");
                    }
                    else
                    {
                        Logger.Warn($"unexpected buffer size (is {inc.Buffer.Count()}, expected 2.");
                    }
                }
            }
            catch (Exception error)
            {
                Logger.Error("Error in Virtual seat service task", error);
            }
        }


    }
}
