using System.Net;
using System.Net.Sockets;
using DeviceStandIn;
using Olfactometer.TouchInterface;
using Xunit;

namespace Olfactometer.Tests;

public class SeatTests : BoardTest
{
    /// <summary>
    /// Filled from the event handler under a lock, so tests read it only after Until or a sleep has
    /// let the events arrive.
    /// </summary>
    private readonly List<SeatButtonPressedEventArgs> _buttons = new();

    private PanelStandIn Panels(string serial, params int[] seats)
    {
        var panels = new PanelStandIn(serial, seats) { Log = _ => { } };
        panels.Start();
        Cleanup.Add(panels.Dispose);
        return panels;
    }

    private async Task<Olfactometer.Device> Discover(bool skipSerial = false)
    {
        var device = new Olfactometer.Device();
        await device.ConfigureEvo(Record(), IPAddress.Loopback, skipSerial);
        Cleanup.Add(device.Disconnect);
        device.SeatAggregate.SeatButtonPressedEvent += (s, e) => { lock (_buttons) _buttons.Add(e); };
        device.SeatAggregate.DiscoverSeats(device.MetaData.Serial);
        // The fixed wait lets discovery replies land, so tests that assert no seat joined see the
        // settled result rather than an early empty list.
        Thread.Sleep(1000);
        return device;
    }

    [Fact]
    public async Task DiscoveryConnectsTheSeatsAndTheirButtonsBecomeSeatEvents()
    {
        var panels = Panels("EVO-0001", 1, 2);
        var device = await Discover();

        Assert.True(Until(() => device.SeatAggregate.Seats.Count == 2));
        device.UpdateSeatAvailability();
        Assert.Equal(new[] { false, true, true, false, false, false }, device.AvailableSeats);
        Assert.Equal(PanelStandIn.AddressOf(2), device.SeatAggregate.Seats.Single(s => s.Seat == 2).Host);

        panels.Press(2, 7);
        Assert.True(Until(() => _buttons.Count == 1));
        Assert.Equal((2, 7), (_buttons[0].Seat, _buttons[0].Button));

        // a broadcast that cannot be sent (no IPv4 route from ::1) finds no seat and throws nowhere
        using var unreachable = new Evo.EvoSeatAggregate(IPAddress.IPv6Loopback);
        unreachable.DiscoverSeats("EVO-0001");
        Thread.Sleep(700);
        Assert.Empty(unreachable.Seats);
    }

    [Fact]
    public async Task ChangePanelPropertySingleSendsTheFrameToThatPanelOnly()
    {
        var panels = Panels("EVO-0001", 1, 2);
        var seats = (await Discover()).SeatAggregate;
        Assert.True(Until(() => seats.Seats.Count == 2));

        // Only the third call may produce a frame: the empty value and seat 4, which was never
        // discovered, are expected to send nothing, and the umlauts must arrive unchanged.
        seats.ChangePanelPropertySingle("label", "Text", "", 2);
        seats.ChangePanelPropertySingle("label", "Text", "x", 4);
        seats.ChangePanelPropertySingle("label", "Text", "Grüße", 2);

        Assert.True(Until(() => panels.Frames.Count > 0));
        Thread.Sleep(200);
        Assert.Equal((2, "label", "Text", "Grüße"), Assert.Single(panels.Frames));
    }

    [Fact]
    public async Task ALostPanelLeavesTheSeatsWithConnectionLostAndAStateReport()
    {
        var panels = Panels("EVO-0001", 1, 2);
        var device = await ConnectBase();
        var lost = new List<ConnectionLostEventArgs>();
        var reports = new List<Base.DeviceStateEventArgs>();
        device.SeatAggregate.ConnectionLost += (s, e) => lost.Add(e);
        device.DeviceState += (s, e) => reports.Add(e);
        device.SeatAggregate.DiscoverSeats("EVO-0001");
        Assert.True(Until(() => device.SeatAggregate.Seats.Count == 2));

        // Dropping seat 1 must raise one ConnectionLost and one DeviceState report and remove only
        // that seat, leaving seat 2.
        panels.Drop(1);

        Assert.True(Until(() => lost.Count == 1 && reports.Count == 1));
        Assert.Equal(1, lost[0].SeatNumber);
        Assert.Equal(2, Assert.Single(device.SeatAggregate.Seats).Seat);
    }

    [Fact]
    public async Task RepliesWithAnotherSerialAreSkippedUnlessTheCheckIsOffAndADuplicateJoinsOnce()
    {
        Panels("EVO-0002", 3, 3);
        var device = await Discover();
        Assert.Empty(device.SeatAggregate.Seats);
        device.Disconnect();

        device = await Discover(skipSerial: true);
        Assert.True(Until(() => device.SeatAggregate.Seats.Count > 0));
        // Gives the duplicate reply time to arrive, so the single-seat assertion shows it joined
        // once rather than not yet.
        Thread.Sleep(300);
        Assert.Equal("EVO-0002", Assert.Single(device.SeatAggregate.Seats).Serial);
    }

    [Fact]
    public async Task VirtualSeatDatagramsOfTwoBytesRaiseTheSeatEvent()
    {
        await Discover();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, Evo.VirtualSeatService.ReceivePort);

        // The three-byte datagram is expected to be ignored. Only the two-byte one, read as seat 3
        // and button 9, raises an event.
        udp.Send(new byte[] { 4, 1, 1 }, 3, target);
        udp.Send(new byte[] { 3, 9 }, 2, target);

        Assert.True(Until(() => _buttons.Count == 1));
        // Waits for any late extra event before asserting that exactly one was raised.
        Thread.Sleep(200);
        Assert.Equal((3, 9), (_buttons[0].Seat, _buttons[0].Button));
        Assert.Single(_buttons);
    }
}
