// STAND-IN: plays the olfactometer's TMCL motor board on 127.0.0.1 at CommandQueue.DevicePort,
// for the library's example and tests; the real board cannot be had here.
using System.Net;
using System.Net.Sockets;
using Olfactometer;

namespace DeviceStandIn;

/// <summary>
/// Answers each 9-byte TMCL command with a TMCLReply and keeps the board's state: motor
/// positions (moving towards their target over the next position queries), outputs, PWM values,
/// analog inputs and the 56 user variables with their EEPROM copy.
/// </summary>
public class BoardStandIn : IDisposable
{
    /// <summary>How far a motor moves (microsteps) each time its position is queried.</summary>
    public const int StepPerQuery = 3200;
    public const int UserVariables = 56;

    private readonly TcpListener _listener;
    private readonly List<TcpClient> _clients = new();

    public Dictionary<int, int> Actual { get; } = new();
    public Dictionary<int, int> Target { get; } = new();
    public Dictionary<(int Motor, int Type), int> AxisParameters { get; } = new();
    /// <summary>Motors that do not move whatever they are told (a stalled motor).</summary>
    public HashSet<int> Held { get; } = new();
    public Dictionary<int, int> Outputs { get; } = new();
    public Dictionary<int, int> Pwm { get; } = new();
    public Dictionary<int, int> AnalogInputs { get; } = new();
    public int[] Ram { get; } = new int[UserVariables];
    public int[] Eeprom { get; } = new int[UserVariables];
    /// <summary>Every command received; also the lock of the board's state.</summary>
    public List<TMCLCommand> Received { get; } = new();
    public Action<string> Log { get; set; } = Console.WriteLine;

    public BoardStandIn(IPAddress address = null)
    {
        _listener = new TcpListener(address ?? IPAddress.Loopback, CommandQueue.DevicePort);
    }

    public void Start()
    {
        _listener.Start();
        Log($"board listening on {_listener.LocalEndpoint}");
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                lock (_clients) _clients.Add(client);
                Log($"board: client {client.Client.RemoteEndPoint} connected");
                _ = Task.Run(() => Serve(client));
            }
        }
        catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
        {
        }
    }

    private async Task Serve(TcpClient client)
    {
        var stream = client.GetStream();
        var frame = new byte[9];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(frame);
                var cmd = new TMCLCommand { Packed = (byte[])frame.Clone() };
                var reply = Handle(cmd);
                await stream.WriteAsync(reply.Packed);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
        {
            Log("board: client gone");
        }
    }

    /// <summary>Carries out one command and builds its reply.</summary>
    public TMCLReply Handle(TMCLCommand cmd)
    {
        var reply = new TMCLReply { ReplyAddres = 2, Module = cmd.Module, CommandID = cmd.CommandID, Status = TMCL_STATUS.SUCCESS };
        lock (Received)
        {
            Received.Add(cmd);
            var value = 0;
            reply.Status = cmd.HasValidChecksum() ? Execute(cmd, out value) : TMCL_STATUS.CHECKSUM_ERROR;
            reply.Value = reply.Status == TMCL_STATUS.SUCCESS ? value : 0;
        }
        Log($"board: {cmd} -> {reply.Status} {reply.Value}");
        return reply;
    }

    private TMCL_STATUS Execute(TMCLCommand cmd, out int value)
    {
        int motor = cmd.MotorOrBank, type = cmd.Type;
        value = cmd.Value;
        switch (cmd.CommandID)
        {
            case TMCL_COMMAND.MOVE_TO_POSITION:
                Target[motor] = cmd.Value;
                break;
            case TMCL_COMMAND.SET_AXIS_PARAMETER:
                if (type == 1) Actual[motor] = cmd.Value;
                else if (type == 0) Target[motor] = cmd.Value;
                else AxisParameters[(motor, type)] = cmd.Value;
                break;
            case TMCL_COMMAND.GET_AXIS_PARAMETER:
                if (type == 1) value = Advance(motor);
                else if (type == 0) value = Target.GetValueOrDefault(motor);
                else value = AxisParameters.GetValueOrDefault((motor, type));
                break;
            case TMCL_COMMAND.SET_OUTPUT when motor == 2:
                Outputs[type] = cmd.Value;
                break;
            case TMCL_COMMAND.SET_OUTPUT when motor == 3:
                Pwm[type] = cmd.Value;
                break;
            case TMCL_COMMAND.GET_OUTPUT when motor == 2:
                value = Outputs.GetValueOrDefault(type);
                break;
            case TMCL_COMMAND.GET_OUTPUT when motor == 5:
                if (!AnalogInputs.TryGetValue(type, out value)) return TMCL_STATUS.TYPE_ERROR;
                break;
            case TMCL_COMMAND.SET_GLOBAL_PARAMETER when motor == 2 && type < UserVariables:
                Ram[type] = cmd.Value;
                break;
            case TMCL_COMMAND.GET_GLOBAL_PARAMETER when motor == 2 && type < UserVariables:
                value = Ram[type];
                break;
            case TMCL_COMMAND.STORE_GLOBAL_PARAMETER when motor == 2 && type < UserVariables:
                Eeprom[type] = Ram[type];
                break;
            case TMCL_COMMAND.RESTORE_GLOBAL_PARAMETER when motor == 2 && type < UserVariables:
                Ram[type] = Eeprom[type];
                break;
            case TMCL_COMMAND.SET_OUTPUT or TMCL_COMMAND.GET_OUTPUT or TMCL_COMMAND.SET_GLOBAL_PARAMETER
                or TMCL_COMMAND.GET_GLOBAL_PARAMETER or TMCL_COMMAND.STORE_GLOBAL_PARAMETER or TMCL_COMMAND.RESTORE_GLOBAL_PARAMETER:
                return TMCL_STATUS.TYPE_ERROR;
            default:
                return TMCL_STATUS.INVALID_COMMAND;
        }
        return TMCL_STATUS.SUCCESS;
    }

    /// <summary>Moves the motor one stretch towards its target and gives its new position.</summary>
    private int Advance(int motor)
    {
        var actual = Actual.GetValueOrDefault(motor);
        var target = Target.GetValueOrDefault(motor, actual);
        if (!Held.Contains(motor))
            actual += Math.Clamp(target - actual, -StepPerQuery, StepPerQuery);
        return Actual[motor] = actual;
    }

    /// <summary>Drops every board connection, as a board that is switched off.</summary>
    public void DropConnections()
    {
        lock (_clients)
        {
            _clients.ForEach(c => c.Close());
            _clients.Clear();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        DropConnections();
    }
}
