using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Olfactometer
{
    /// <summary>
    /// Sends the actors' commands to the board over TCP, one at a time, and hands each reply to
    /// the handler that came with its command.
    /// </summary>
    public class CommandQueue : CommandQueueBase
    {
        /// <summary>
        /// The board's TMCL port.
        /// </summary>
        public static readonly int DevicePort = 50000;

        /// <summary>
        /// How long the worker waits for the reply to a command.
        /// </summary>
        public static readonly int ReplyTimeoutMs = 1000;

        private readonly BlockingCollection<CommandEventArgs> _commands = new BlockingCollection<CommandEventArgs>();
        private readonly BlockingCollection<TMCLReply> _replies = new BlockingCollection<TMCLReply>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private TcpSocket _socket;

        public override async Task Init(IPAddress remote)
        {
            _socket = new TcpSocket { MessageSize = 9 };
            _socket.IncomingEvent += (s, e) => _replies.Add(new TMCLReply { Packed = e.NetworkMessage });
            _socket.ConnectionLost += (s, e) =>
            {
                HaltQueue = true;
                ReportError($"connection to the board at {e.EndPoint} lost", Base.DeviceStateSeverity.Fatal);
            };
            await _socket.Connect(new IPEndPoint(remote, DevicePort));
            Logger.Info($"connected to the board at {remote}:{DevicePort}");
            new Thread(Work) { IsBackground = true, Name = "CommandQueue" }.Start();
        }

        public override void Enqueue(object sender, CommandEventArgs e)
        {
            e.Timestamp = DateTime.Now;
            _commands.Add(e);
        }

        private void Work()
        {
            try
            {
                foreach (var e in _commands.GetConsumingEnumerable(_stop.Token))
                {
                    if (HaltQueue) continue;
                    while (_replies.TryTake(out _)) { } // drop late replies to earlier commands
                    _socket.Send(e.Command.Packed);
                    if (!_replies.TryTake(out var reply, ReplyTimeoutMs, _stop.Token))
                    {
                        ReportError($"no reply to {e.Command}", Base.DeviceStateSeverity.Warning);
                    }
                    else
                    {
                        if (reply.Status != TMCL_STATUS.SUCCESS && reply.Status != TMCL_STATUS.COMMAND_LOADED)
                            ReportError($"board replied {reply.Status} to {e.Command}", Base.DeviceStateSeverity.Warning);
                        // whatever its status, a reply goes to its command's handler, which may
                        // keep track of the commands it is waiting for
                        if (e.FeedbackHandler != null)
                            OnActorFeedback(new ActorFeedbackEventArgs(e.Initiator, reply, e.FeedbackHandler));
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                HaltQueue = true;
                ReportError("sending to the board failed, " + ex.Message, Base.DeviceStateSeverity.Fatal, ex);
            }
        }

        private void ReportError(string message, Base.DeviceStateSeverity severity, Exception ex = null)
        {
            Logger.Warn(message);
            OnDeviceErrorEvent(new Base.DeviceStateEventArgs { Message = message, Severity = severity, Exception = ex });
        }

        public override void Dispose()
        {
            _stop.Cancel();
            _socket?.Disconnect();
        }
    }
}
