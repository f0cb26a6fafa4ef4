// STAND-IN: plays the seats' touch panels on loopback for the library's example and tests; the
// real panels cannot be had here. Seat n answers from its own address 127.0.0.(10 + n).
using System.Net;
using System.Net.Sockets;
using System.Text;
using Olfactometer;

namespace DeviceStandIn;

/// <summary>
/// Answers the discovery broadcast on PanelDiscoverPort for each of its seats with the seat byte
/// and its serial, takes the panel-port connection of each seat, sends button bytes on it and
/// prints the property frames that arrive.
/// </summary>
public class PanelStandIn : IDisposable
{
    private readonly UdpClient _discovery;
    private readonly Dictionary<int, TcpListener> _listeners = new();
    private readonly Dictionary<int, TcpClient> _connections = new();

    public string Serial { get; set; }
    public IReadOnlyList<int> Seats { get; }
    /// <summary>Property frames received: seat, object, property, value.</summary>
    public List<(int Seat, string Object, string Property, string Value)> Frames { get; } = new();
    public Action<string> Log { get; set; } = Console.WriteLine;

    public static IPAddress AddressOf(int seat) => new(new byte[] { 127, 0, 0, (byte)(10 + seat) });

    public PanelStandIn(string serial, params int[] seats)
    {
        Serial = serial;
        Seats = seats;
        // bound to every address: a broadcast reaches no socket bound to one address
        _discovery = new UdpClient(new IPEndPoint(IPAddress.Any, PanelPortCommunication.PanelDiscoverPort));
        foreach (var seat in seats.Distinct())
            _listeners[seat] = new TcpListener(AddressOf(seat), PanelPortCommunication.PanelControlPort);
    }

    public void Start()
    {
        foreach (var (seat, listener) in _listeners)
        {
            listener.Start();
            _ = Task.Run(() => Accept(seat, listener));
        }
        _ = Task.Run(Discover);
        Log($"panels of seats {string.Join(",", Seats)} ready, serial {Serial}");
    }

    private async Task Discover()
    {
        try
        {
            while (true)
            {
                var request = await _discovery.ReceiveAsync();
                Log($"panels: discovery for serial {Encoding.ASCII.GetString(request.Buffer)} from {request.RemoteEndPoint}");
                foreach (var seat in Seats)
                {
                    using var reply = new UdpClient(new IPEndPoint(AddressOf(seat), 0));
                    var message = new[] { (byte)seat }.Concat(Encoding.ASCII.GetBytes(Serial)).ToArray();
                    reply.Send(message, message.Length, request.RemoteEndPoint);
                }
            }
        }
        catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
        {
        }
    }

    private async Task Accept(int seat, TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (_connections) _connections[seat] = client;
                Log($"panels: seat {seat} connected");
                _ = Task.Run(() => Read(seat, client));
            }
        }
        catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
        {
        }
    }

    private async Task Read(int seat, TcpClient client)
    {
        var buffer = new byte[1024];
        var pending = new List<byte>();
        try
        {
            int n;
            while ((n = await client.GetStream().ReadAsync(buffer)) > 0)
            {
                pending.AddRange(buffer.Take(n));
                // a frame is 0x04 object 0x04 property 0x04 value 0x04
                while (pending.Count(b => b == 0x04) >= 4)
                {
                    var ends = Enumerable.Range(0, pending.Count).Where(i => pending[i] == 0x04).Take(4).ToArray();
                    string Part(int k) => Encoding.UTF8.GetString(pending.GetRange(ends[k] + 1, ends[k + 1] - ends[k] - 1).ToArray());
                    var frame = (seat, Part(0), Part(1), Part(2));
                    lock (Frames) Frames.Add(frame);
                    Log($"panels: seat {seat} property {frame.Item2}.{frame.Item3} = {frame.Item4}");
                    pending.RemoveRange(0, ends[3] + 1);
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
        {
        }
    }

    /// <summary>Sends a button byte on the seat's panel connection.</summary>
    public void Press(int seat, byte button)
    {
        lock (_connections)
        {
            if (!_connections.TryGetValue(seat, out var client)) { Log($"panels: seat {seat} is not connected"); return; }
            client.GetStream().Write(new[] { button });
        }
        Log($"panels: seat {seat} pressed {button}");
    }

    /// <summary>Closes the seat's panel connection, as a panel that is switched off.</summary>
    public void Drop(int seat)
    {
        lock (_connections)
        {
            if (_connections.Remove(seat, out var client)) client.Close();
        }
        Log($"panels: seat {seat} dropped");
    }

    public void Dispose()
    {
        _discovery.Close();
        foreach (var listener in _listeners.Values) listener.Stop();
        lock (_connections) foreach (var client in _connections.Values) client.Close();
    }
}
