using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Olfactometer.Tests;

public class QueueTests : BoardTest
{
    private readonly List<Base.DeviceStateEventArgs> _reports = new();

    /// <summary>
    /// Each queue adds its reports to _reports and is disposed by the rig after the test.
    /// </summary>
    private async Task<CommandQueue> Queue()
    {
        var queue = new CommandQueue();
        queue.DeviceState += (s, e) => { lock (_reports) _reports.Add(e); };
        await queue.Init(IPAddress.Loopback);
        Cleanup.Add(queue.Dispose);
        return queue;
    }

    private static CommandEventArgs ReadCell(int cell, ActorFeedbackHandler handler) =>
        new(new TMCLCommand { CommandID = TMCL_COMMAND.GET_GLOBAL_PARAMETER, Type = (byte)cell, MotorOrBank = 2 }, new Evo.EvoMemory(), handler);

    [Fact]
    public async Task EachReplyGoesToTheHandlerThatCameWithItsCommand()
    {
        Board.Ram[1] = 11;
        Board.Ram[2] = 22;
        var queue = await Queue();
        var got = new List<string>();
        queue.ActorFeedback += (s, e) => e.FeedbackHandler(e);

        queue.Enqueue(this, ReadCell(1, e => got.Add($"a{e.Reply.Value}")));
        // The SET_OUTPUT in between carries no handler, yet each read still gets its own reply, in
        // order.
        queue.Enqueue(this, new CommandEventArgs(new TMCLCommand { CommandID = TMCL_COMMAND.SET_OUTPUT, Type = 3, MotorOrBank = 2, Value = 1 }));
        queue.Enqueue(this, ReadCell(2, e => got.Add($"b{e.Reply.Value}")));

        Assert.True(Until(() => got.Count == 2));
        Assert.Equal(new[] { "a11", "b22" }, got);
        Assert.Equal(1, At(Board.Outputs, 3));
        Assert.Empty(_reports);
    }

    [Fact]
    public async Task AnErrorStatusIsReportedAndItsReplyHandedOnAndALostConnectionIsReported()
    {
        var queue = await Queue();
        TMCL_STATUS? handled = null;
        queue.ActorFeedback += (s, e) => handled = e.Reply.Status;

        queue.Enqueue(this, new CommandEventArgs(new TMCLCommand { CommandID = TMCL_COMMAND.REF_SEARCH }, null, e => { }));
        Assert.True(Until(() => _reports.Count == 1));
        Assert.Contains("INVALID_COMMAND", _reports[0].Message);
        Assert.Equal(Base.DeviceStateSeverity.Warning, _reports[0].Severity);
        Assert.True(Until(() => handled == TMCL_STATUS.INVALID_COMMAND));

        // A dropped connection is reported as Fatal.
        Board.DropConnections();
        Assert.True(Until(() => _reports.Count == 2));
        Assert.Equal(Base.DeviceStateSeverity.Fatal, _reports[1].Severity);
    }

    [Fact]
    public async Task AMissingReplyIsReported()
    {
        Board.Dispose();
        // The listener accepts the connection but never answers.
        var silent = new TcpListener(IPAddress.Loopback, CommandQueue.DevicePort);
        silent.Start();
        Cleanup.Add(silent.Stop);
        var queue = await Queue();

        queue.Enqueue(this, ReadCell(1, e => { }));

        Assert.True(Until(() => _reports.Count == 1));
        Assert.Contains("no reply", _reports[0].Message);
    }

    [Fact]
    public async Task InitFailsWhenNoBoardListens()
    {
        Board.Dispose();
        // With nothing listening, both Init and ConfigureEvo fail with a SocketException.
        await Assert.ThrowsAnyAsync<SocketException>(() => new CommandQueue().Init(IPAddress.Loopback));
        await Assert.ThrowsAnyAsync<SocketException>(() => new Olfactometer.Device().ConfigureEvo(Record(), IPAddress.Loopback));
    }
}
