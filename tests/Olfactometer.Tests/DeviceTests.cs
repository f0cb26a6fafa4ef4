/*
 * Configures full and base devices from evo.json against the loopback board. The tests check what
 * configuration builds, which records it refuses, and how failed moves and reads come back through
 * DeviceState.
 */
using System.Net;
using Olfactometer.Evo;
using Olfactometer.Motors;
using Xunit;

namespace Olfactometer.Tests;

public class DeviceTests : BoardTest
{
    [Fact]
    public async Task ConfigureEvoBuildsTheActorsFromTheRecordAndDisconnectReleasesThem()
    {
        var device = new Olfactometer.Device();
        var changed = new List<string>();
        device.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        await device.ConfigureEvo(Record(), IPAddress.Loopback);

        // Outputs, the single Pressure input, memory, PWM support and the seat mapping are all
        // built from the record.
        Assert.Equal(5, device.Outputs.Outputs.Count);
        Assert.Equal("Pressure", Assert.Single(device.Outputs.Inputs).Name);
        Assert.IsType<EvoMemory>(device.Memory);
        Assert.True(device.DilutionSystem.HasPWMSupport);
        Assert.Equal(1, device.PanelSelect.GetMappingForSeat(2).MotorPosition);
        // PanelCount is announced through PropertyChanged during configuration.
        Assert.Contains("PanelCount", changed);
        Assert.Equal(6, device.PanelCount);
        device.Disconnect();

        // the virtual seat port and the board are free again for the next configuration
        var again = await Connect();
        // A second device can bind again, which needs the first device's Disconnect to have
        // released the ports.
        Assert.NotNull(again.VirtualSeatService);
    }

    [Fact]
    public async Task ConfigureEvoRefusesABadAddressAndAnUnknownVariant()
    {
        var record = Record();
        // The fourth octet 300 does not fit a byte, so the address fails to parse.
        record.Address = "127.0.0.300";
        await Assert.ThrowsAsync<FormatException>(() => new Olfactometer.Device().ConfigureEvo(record, IPAddress.Loopback));
        await Assert.ThrowsAsync<FormatException>(() => new Base.Device().ConfigureEvo(record, bindTarget: IPAddress.Loopback));

        record = Record();
        // Both device kinds refuse a tO9 record. The base device also refuses an unknown type.
        record.Type = Data.DeviceRecord.TO9EvolutionTypeString;
        await Assert.ThrowsAsync<ArgumentException>(() => new Olfactometer.Device().ConfigureEvo(record, IPAddress.Loopback));
        await Assert.ThrowsAsync<ArgumentException>(() => new Base.Device().ConfigureEvo(record, bindTarget: IPAddress.Loopback));
        record.Type = "Evo";
        await Assert.ThrowsAsync<ArgumentException>(() => new Base.Device().ConfigureEvo(record, bindTarget: IPAddress.Loopback));
    }

    [Fact]
    public async Task BaseDeviceHonoursItsOptionsAndForwardsOneStateReportInFiveSeconds()
    {
        // Without an encoder or a pressure gauge, the base device has no inputs.
        var device = await ConnectBase(useEncoder: false, disablePressureGauge: true);
        var reports = new List<Base.DeviceStateEventArgs>();
        var statuses = new List<MotorStatusEventArgs>();
        device.DeviceState += (s, e) => reports.Add(e);
        device.Dilution1.MotorStatusChanged += (s, e) => statuses.Add(e);

        Assert.Empty(device.Outputs.Inputs);
        Assert.False(device.Dilution1.EnableEncoder);
        // Held motors accept a move but do not advance.
        Board.Held.Add(0);
        Board.Held.Add(1);
        device.DilutionSystem.FromRealData(Calibration());
        device.DilutionSystem.SetDilution(8); // both motors move, neither makes progress

        Assert.True(Until(() => statuses.Any(e => e.Status == Motors.MotorStatus.Failed)));
        // The wait gives a second report time to arrive. Only one is expected, although both
        // motors fail.
        Thread.Sleep(600);
        Assert.Equal(Motors.MotorStatus.Pending, statuses[0].Status);
        Assert.Contains("no progress", Assert.Single(reports).Message);

        lock (Board.Received) Board.Held.Clear();
        device.Dilution1.MoveTo(2); // the failed move has left the queue, so this one runs
        // Step 2 is 2 × 1600 = 3200 microsteps.
        Assert.True(Until(() => At(Board.Actual, 0) == 3200));
        Assert.True(Until(() => statuses.Any(e => e.Status == Motors.MotorStatus.Success)));
    }

    [Fact]
    public async Task AFailedReadIsReportedOnTheDeviceAndTheNextReadLandsInItsOwnInput()
    {
        var record = Record();
        record.Outputs.Add(new PowerOutputs.Output { Name = "Flow", Wired = 6, Bank = 5 });
        var device = await Connect(record);
        var reports = new List<Base.DeviceStateEventArgs>();
        device.DeviceState += (s, e) => reports.Add(e);

        device.Outputs.GetAnalogOutput(6); // the board has no wire 6
        Assert.True(Until(() => reports.Count == 1));
        // The board's TYPE_ERROR status reaches the device as a report.
        Assert.Contains("TYPE_ERROR", reports[0].Message);

        Board.AnalogInputs[0] = 845;
        device.Outputs.GetAnalogOutput(0);
        Assert.True(Until(() => device.Outputs.Inputs.Single(i => i.Name == "Pressure").Value == 845));
        // The Pressure value must not land in Flow, whose read failed earlier.
        Assert.NotEqual(845, device.Outputs.Inputs.Single(i => i.Name == "Flow").Value);
        // a report's text may hold braces
        Assert.Equal("{x} Warning", new DeviceStateEventArgs { Message = "{x}", Severity = DeviceStateSeverity.Warning }.ToString());
    }
}
