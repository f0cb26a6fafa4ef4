/*
 * Connects to one endpoint, writes bytes straight to the stream, and reads on a background task in
 * chunks of MessageSize bytes. It raises IncomingEvent for each chunk on that task. Disconnect
 * sets _closing before closing the client, so the read failure that follows ends the loop quietly.
 * Any other read failure raises ConnectionLost once and ends reading.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using log4net;

namespace Olfactometer
{
    /// <summary>
    /// A TCP client that reads fixed-size messages (MessageSize bytes each) and raises one
    /// IncomingEvent per message; ConnectionLost is raised when the peer goes away.
    /// </summary>
    public class TcpSocket
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TcpSocket));
        private TcpClient _client;
        private NetworkStream _stream;
        private IPEndPoint _remote;
        /// <summary>
        /// Written by the caller of Disconnect and read by the receive task.
        /// </summary>
        private volatile bool _closing;

        public int MessageSize { get; set; } = 1;

        public event EventHandler<IncomingEventArgs> IncomingEvent;
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        public async Task Connect(IPEndPoint remote)
        {
            _remote = remote;
            _client = new TcpClient { NoDelay = true };
            await _client.ConnectAsync(remote.Address, remote.Port);
            _stream = _client.GetStream();
            _ = Task.Run(ReceiveLoop);
        }

        public void Send(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        public void Disconnect()
        {
            _closing = true;
            _client?.Close();
        }

        private async Task ReceiveLoop()
        {
            var stream = _stream;
            try
            {
                while (true)
                {
                    // A new array for each message lets handlers keep it after the next read.
                    var message = new byte[MessageSize];
                    // Waits for all MessageSize bytes; with 9, a reply that arrives as 4 and 5
                    // bytes still gives one event. MessageSize is read anew for each message.
                    await stream.ReadExactlyAsync(message, 0, MessageSize);
                    IncomingEvent?.Invoke(this, new IncomingEventArgs(message, _remote));
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                // A close started by Disconnect is not reported as a lost connection.
                if (_closing) return;
                Logger.Warn($"connection to {_remote} lost, {ex.Message}");
                ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(_remote));
            }
        }

        public override string ToString() => $"TcpSocket {_remote}";
    }
}
