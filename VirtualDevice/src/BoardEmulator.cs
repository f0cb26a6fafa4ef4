/*
 * Accepts TCP clients on loopback at the command queue's port and serves each one on its own task.
 * Each 9-byte TMCL frame gets one 9-byte reply. Every command runs synchronously on the window's
 * dispatcher, so DeviceStatus changes only on the UI thread, one command at a time, even with
 * several clients. Each reply has status SUCCESS, and its value is either read from the status or
 * echoes the command. Stop closes the listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Threading;
using Olfactometer;

namespace VirtualDevice
{
    /// <summary>
    /// Plays the device's TMCL motor board for the library's command queue: listens on loopback
    /// at CommandQueue.DevicePort, answers each 9-byte command with a TMCLReply of status
    /// SUCCESS and carries it out on the DeviceStatus, on the UI thread.
    /// </summary>
    public class BoardEmulator
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, CommandQueue.DevicePort);
        private readonly DeviceConfiguration _configuration;
        private readonly DeviceStatus _status;
        private readonly Dispatcher _dispatcher;

        public BoardEmulator(DeviceConfiguration configuration, DeviceStatus status, Dispatcher dispatcher)
        {
            _configuration = configuration;
            _status = status;
            _dispatcher = dispatcher;
        }

        public void Start()
        {
            _listener.Start();
            // Start returns at once, and accepting runs on the thread pool.
            Task.Run(AcceptLoop);
        }

        public void Stop() => _listener.Stop();

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    // Closing the listener makes this throw, which the filter below catches to end
                    // the loop.
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                // One buffer is reused for every frame, so the Clone below gives each command
                // bytes the next read cannot overwrite.
                var frame = new byte[9];
                try
                {
                    while (true)
                    {
                        await stream.ReadExactlyAsync(frame, 0, frame.Length);
                        var command = new TMCLCommand { Packed = (byte[])frame.Clone() };
                        // Blocks this client's task until the UI thread has run Execute, so a busy
                        // window delays the reply.
                        var value = _dispatcher.Invoke(() => Execute(command));
                        var reply = new TMCLReply
                        {
                            ReplyAddres = 2, Module = command.Module, Status = TMCL_STATUS.SUCCESS,
                            CommandID = command.CommandID, Value = value
                        };
                        // Writing the reply before reading the next frame keeps replies in the
                        // order of their commands, as CommandQueue expects one reply per command
                        // sent.
                        await stream.WriteAsync(reply.Packed, 0, 9);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Carries out one command on the DeviceStatus and gives the value of its reply.
        /// </summary>
        private int Execute(TMCLCommand command)
        {
            // MotorOrBank is the bank for output and global-parameter commands and the motor
            // number for axis commands.
            int type = command.Type, bank = command.MotorOrBank;
            // For example, with 56 cells, type 60 is not a user variable, so a GET falls through
            // and echoes the command's value (0 from EvoMemory) with SUCCESS.
            bool userVariable = bank == 2 && type < _status.RAM.Length;
            switch (command.CommandID)
            {
                // SET_OUTPUT on any other bank changes nothing, but still replies SUCCESS.
                case TMCL_COMMAND.SET_OUTPUT when bank == 2:
                    _status.SetOutput(type, command.Value != 0);
                    break;
                case TMCL_COMMAND.GET_OUTPUT when bank == 5:
                    // A wire with no matching input reads 0.
                    return _status.AnalogInputs.FirstOrDefault(i => i.Wired == type)?.Value ?? 0;
                case TMCL_COMMAND.SET_GLOBAL_PARAMETER when userVariable:
                    _status.WriteRAM(type, command.Value);
                    break;
                case TMCL_COMMAND.GET_GLOBAL_PARAMETER when userVariable:
                    return _status.RAM[type];
                case TMCL_COMMAND.STORE_GLOBAL_PARAMETER when userVariable:
                    // STORE copies RAM into ROM, and RESTORE below copies ROM back into RAM.
                    _status.WriteROM(type, _status.RAM[type]);
                    break;
                case TMCL_COMMAND.RESTORE_GLOBAL_PARAMETER when userVariable:
                    _status.WriteRAM(type, _status.ROM[type]);
                    break;
                // A move of any type, or setting axis parameter 1, puts the motor at the new
                // position at once; there is no gradual travel.
                case TMCL_COMMAND.MOVE_TO_POSITION:
                case TMCL_COMMAND.SET_AXIS_PARAMETER when type == 1:
                    SetMotor(bank, command.Value);
                    break;
                // Only axis parameter 1 is read from the status. Other axis parameters reach the
                // final return and echo the command's value.
                case TMCL_COMMAND.GET_AXIS_PARAMETER when type == 1:
                    return GetMotor(bank);
            }
            // Any command not handled above replies with its own value.
            return command.Value;
        }

        /// <summary>
        /// The motors are told apart by the wiring of the record's motor descriptors.
        /// </summary>
        private void SetMotor(int wired, int position)
        {
            // Dilution1 is checked first, then Dilution2, then PanelStepper. The first match wins,
            // and a motor number that matches none is ignored.
            var record = _configuration.DeviceRecord;
            if (record.Dilution1?.Wired == wired) _status.Motor1Pos = position;
            else if (record.Dilution2?.Wired == wired) _status.Motor2Pos = position;
            else if (record.PanelStepper?.Wired == wired) _status.PanelMotor = position;
        }

        private int GetMotor(int wired)
        {
            var record = _configuration.DeviceRecord;
            // A motor number matching no descriptor reads as position 0.
            if (record.Dilution1?.Wired == wired) return _status.Motor1Pos;
            if (record.Dilution2?.Wired == wired) return _status.Motor2Pos;
            if (record.PanelStepper?.Wired == wired) return _status.PanelMotor;
            return 0;
        }
    }
}
