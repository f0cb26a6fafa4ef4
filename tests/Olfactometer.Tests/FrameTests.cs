/*
 * Checks the TMCL byte layout: how a command packs its fields and checksum, and where a reply
 * keeps its fields. Parallel runs are off for the whole assembly because the board tests share the
 * loopback device port.
 */
using Olfactometer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Olfactometer.Tests;

public class FrameTests
{
    [Fact]
    public void CommandPacksFieldsBigEndianWithChecksum()
    {
        var cmd = new TMCLCommand { CommandID = TMCL_COMMAND.GET_AXIS_PARAMETER, Type = 0, MotorOrBank = 0, Value = 300 };

        // Address 1, command 6, type 0, bank 0, value 300 as 00 00 01 2C. The checksum 0x34 is the
        // byte sum 1 + 6 + 1 + 44 = 52.
        Assert.Equal(new byte[] { 0x01, 0x06, 0x00, 0x00, 0x00, 0x00, 0x01, 0x2C, 0x34 }, cmd.Packed);
        Assert.True(cmd.HasValidChecksum());

        cmd.Value = -2;
        // A negative value packs as two's complement.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE }, cmd.Packed[4..8]);
        Assert.Equal(-2, cmd.Value);
    }

    [Fact]
    public void ReplyReadsItsOwnFieldPositionsAndMatchesOnHeader()
    {
        // Reply address 2, module 1, status 100, command 6, value 0x1000 = 4096, and a checksum of
        // 0, which is not the sum.
        var reply = new TMCLReply { Packed = new byte[] { 0x02, 0x01, 100, 0x06, 0x00, 0x00, 0x10, 0x00, 0x00 } };
        var cmd = new TMCLCommand { CommandID = TMCL_COMMAND.GET_AXIS_PARAMETER, Type = 1, MotorOrBank = 2 };

        Assert.Equal(TMCL_STATUS.SUCCESS, reply.Status);
        Assert.Equal(TMCL_COMMAND.GET_AXIS_PARAMETER, reply.CommandID);
        Assert.Equal(4096, reply.Value);
        Assert.False(reply.HasValidChecksum());
        // The reply matches although it holds no type or bank, but it fails once the command ID
        // differs. Eight bytes are refused.
        Assert.True(reply.Matches(cmd));

        cmd.CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER;
        Assert.False(reply.Matches(cmd));
        Assert.Throws<ArgumentException>(() => reply.Packed = new byte[8]);
    }
}
