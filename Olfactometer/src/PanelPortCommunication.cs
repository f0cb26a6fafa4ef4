/*
 * Finds panels and talks to them: Broadcast sends a UDP discovery datagram carrying a serial,
 * waits 500 ms, then raises BroadcastReplyEvent for each reply. Connect opens one TcpSocket per
 * seat host, stored in a dictionary keyed by the host's address string. Incoming TCP data becomes
 * a ButtonEvent, ChangeProperty sends delimited text frames to a connected host, and a lost socket
 * is passed on as ConnectionLost. Broadcast closes and forgets every TCP connection first, so
 * seats have to be connected after the broadcast, not before.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using log4net;

namespace Olfactometer
{
    /// <summary>
    /// Communication class that handles the connection to panel ports.
    /// </summary>
    public sealed class PanelPortCommunication : IDisposable
    {
        public static readonly int PanelDiscoverPort = 50020;
        public static readonly int PanelControlPort = 50021;
        /// <summary>
        /// Key is IPAddress.ToString(), the same form ChangeProperty and Connect use for lookups,
        /// so each host has at most one socket.
        /// </summary>
        private readonly ConcurrentDictionary<string, TcpSocket> _connections;
        /// <summary>
        /// Local address the discovery UdpClient binds to, which picks the interface the broadcast
        /// leaves from.
        /// </summary>
        private IPAddress _address;
        private static readonly ILog Logger = LogManager.GetLogger("PanelPortCommunication");
        public PanelPortCommunication(IPAddress address) 
        {
            _connections = new ConcurrentDictionary<string, TcpSocket>();
            _address = address;
        }

        public event EventHandler<BroadcastReplyEventArgs> BroadcastReplyEvent;
        public event EventHandler<ButtonEventArgs> ButtonEvent;
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;
        public void Dispose() 
        {
            CloseConnections();
        }
        //notify panel of changes
        public void ChangeProperty(IPAddress ipaddr, string objectName, string propertyName, string value) 
        {
            // A host with no open connection is skipped without any log entry.
            if (!_connections.TryGetValue(ipaddr.ToString(), out var connection))
                return;

            if (objectName.Length == 0 || propertyName.Length == 0 || value.Length == 0) 
            {
                Logger.Warn("Attempt to send empty change property event, ignoring.");
                return;
            }

            // Byte 0x04 goes before, between and after the three UTF-8 fields. For example, "a",
            // "b", "c" becomes 04 61 04 62 04 63 04.
            var frame = new List<byte>();
            frame.Add(0x04);
            frame.AddRange(Encoding.UTF8.GetBytes(objectName));
            frame.Add(0x04);
            frame.AddRange(Encoding.UTF8.GetBytes(propertyName));
            frame.Add(0x04);
            frame.AddRange(Encoding.UTF8.GetBytes(value));
            frame.Add(0x04);

            connection.Send(frame.ToArray());
        }
        /// <summary>
        /// Connect to a specific panel port of the given seat. This opens
        /// a new socket which gets added to the connection register.
        /// </summary>
        /// <param name="seat">seat descriptor that includes the ip address</param>
        /// <returns>Task to wait for the connection to finish</returns>
        public async Task Connect(SeatDescriptor seat) 
        {
            // A second Connect to the same host replaces the entry; a failed disconnect is only
            // logged and does not stop the replacement.
            if (_connections.TryGetValue(seat.Host.ToString(), out var socket))
            {
                Logger.Warn("overwriting connection entry, try to close existing tcp connection");
                try
                {
                    socket.Disconnect();
                }
                catch (Exception ex)
                {
                    Logger.Error("failed to disconnect existing tcp connection " + ex.Message);
                }

            }
            // The incoming handler reads only the first byte of each message it receives from this
            // socket.
            _connections[seat.Host.ToString()] = new TcpSocket { MessageSize = 1 };
            await _connections[seat.Host.ToString()].Connect(new IPEndPoint(seat.Host, PanelControlPort));
            // Handlers are attached only after the connect task completes.
            _connections[seat.Host.ToString()].IncomingEvent += PanelPortCommunication_IncomingEvent;
            _connections[seat.Host.ToString()].ConnectionLost += PanelPortCommunication_ConnectionLost;
            
        }

        private void PanelPortCommunication_ConnectionLost(object sender, ConnectionLostEventArgs e)
        {
            try
            {
                Logger.Error(String.Format("Connection lost to port {0}", e.EndPoint.Address));
                if (ConnectionLost != null)
                    ConnectionLost(this, e);
            }
            catch (Exception ex) when (ex is KeyNotFoundException || ex is ArgumentNullException)
            {
                Logger.Error("connection lost to unknown seat");
            }

        }
        private void PanelPortCommunication_IncomingEvent(object sender, IncomingEventArgs e)
        {
            // The button number is the first byte of the message; First() throws on an empty
            // message.
            OnButtonEvent(new ButtonEventArgs(e.RemoteHost.Address, e.NetworkMessage.First()));
        }
        /// <summary>
        /// Broadcast message to all panels with a specific endpoint serial
        /// After sending the broadcast message, a timer is set to collect all the 
        /// answers, which are forwarded by the BroadcastReplyEvent.
        /// If the wait flag is set, the connection establishment will wait for another 350ms
        ///  before beginning the broadcast.
        /// </summary>
        /// <param name="serial"></param>
        public async void Broadcast(string serial, bool wait = false)
        {
            CloseConnections();
            if (wait)
                await Task.Delay(350);

            Task panelBCastTask = new Task(() =>
            {
                UdpClient udpClient = null;
                try
                {
                    // Port 0 gives an ephemeral local port, and replies sent back to that port are
                    // read later from this same client.
                    udpClient = new UdpClient(new IPEndPoint(_address, 0));
                    Logger.Info("Sending panel broadcast with serial " + serial);
                    byte[] sendbyte = Encoding.ASCII.GetBytes(serial);
                    udpClient.Send(sendbyte, sendbyte.Length, new IPEndPoint(IPAddress.Broadcast, PanelDiscoverPort));
                }
                catch (SocketException ex)
                {
                    // No broadcast left (no route, interface down): no seat can reply.
                    Logger.Error("panel broadcast failed, " + ex.Message);
                    // On a send failure the client is closed and no replies are collected.
                    udpClient?.Close();
                    return;
                }
                
                // The continuation task is never awaited, so awaiting panelBCastTask finishes as
                // soon as the delay is scheduled, not after the replies have been handled.
                Task.Delay(TimeSpan.FromMilliseconds(500))
                .ContinueWith(antec =>
                {
                    Logger.Info(string.Format("UDP client has {0} bytes available.", udpClient.Available));
                    // Drains the datagrams buffered during the 500 ms window; a reply arriving
                    // after this loop ends is not read.
                    while (udpClient.Available > 0)
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        try
                        {
                            var retmsg = udpClient.Receive(ref remote);
                            // Reply layout: byte 0 is the seat number and the remaining bytes are
                            // the ASCII serial. For example, 03 41 42 gives seat 3 and serial
                            // "AB". An empty reply throws here; the exception is logged and the
                            // loop goes on.
                            int seat = retmsg[0];
                            var replySerial = Encoding.ASCII.GetString(retmsg.Skip(1).ToArray());
                            Logger.Info(string.Format("Broadcast reply from {0}, Seat = {1}", replySerial, seat));
                            OnBroadcastReplyEvent(new BroadcastReplyEventArgs(remote.Address, replySerial, seat));
                        }
                        catch (Exception ex)
                        {
                            Logger.Info("Error while receiving and parsing panel broadcast replies " + ex.Message);
                        }
                    }
                    udpClient.Close();
                });
            });
            panelBCastTask.Start();
            await panelBCastTask;
        }

        private void CloseConnections()
        {
            // Each socket is handled in its own try block, so one failing disconnect does not stop
            // the others from being closed.
            foreach (TcpSocket tcpi in _connections.Values)
            {
                try
                {
                    tcpi.Disconnect();
                    // Unsubscribing keeps late events from a closed socket from reaching this
                    // object's events.
                    tcpi.IncomingEvent -= PanelPortCommunication_IncomingEvent;
                    tcpi.ConnectionLost -= PanelPortCommunication_ConnectionLost;
                }
                catch(Exception ex)
                {
                    Logger.Warn(String.Format("failed to close connection {0}, {1}", tcpi, ex.Message));
                }
            }
            // Runs even when a disconnect failed, so a later Connect starts from an empty
            // register.
            _connections.Clear();
        }

        private void OnBroadcastReplyEvent(BroadcastReplyEventArgs e)
        {
            if(BroadcastReplyEvent != null)
                BroadcastReplyEvent(this, e);
        }

        private void OnButtonEvent(ButtonEventArgs e)
        {
            if (ButtonEvent != null)
                ButtonEvent(this, e);
        }
    }
    public class BroadcastReplyEventArgs : EventArgs 
    {
        public readonly IPAddress Host;
        public readonly string Serial;
        /// <summary>
        /// Unlike Host and Serial, Seat is writable by event subscribers.
        /// </summary>
        public int Seat;
        public BroadcastReplyEventArgs(IPAddress host, string serial, int seat) 
        {
            Host = host;
            Serial = serial;
            Seat = seat;
        }
        public override string ToString()
        {
            return String.Format("Host {0}, Serial {1}, Seat {2}", Host, Serial, Seat);
        }
    }
    public class ButtonEventArgs : EventArgs
    {
        public readonly IPAddress Host;
        public readonly int Button;
        public ButtonEventArgs(IPAddress host, int button)
        {
            Host = host;
            Button = button;
        }
    }
}
