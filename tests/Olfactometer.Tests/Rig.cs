using System.Net;
using DeviceStandIn;
using Newtonsoft.Json;
using Olfactometer.Data;

namespace Olfactometer.Tests;

/// <summary>
/// Starts the board stand-in on loopback for each test and stops it afterwards.
/// </summary>
public abstract class BoardTest : IDisposable
{
    protected readonly BoardStandIn Board = new() { Log = _ => { } };
    protected readonly List<Action> Cleanup = new();

    protected BoardTest(bool start = true)
    {
        if (start) Board.Start();
        // Analog wire 0 reads 734 unless a test changes it.
        Board.AnalogInputs[0] = 734;
    }

    protected static DeviceRecord Record() => JsonConvert.DeserializeObject<DeviceRecord>(File.ReadAllText("evo.json"));

    protected async Task<Olfactometer.Device> Connect(DeviceRecord record = null)
    {
        var device = new Olfactometer.Device();
        await device.ConfigureEvo(record ?? Record(), IPAddress.Loopback);
        Cleanup.Add(device.Disconnect);
        return device;
    }

    protected async Task<Base.Device> ConnectBase(bool useEncoder = true, bool disablePressureGauge = false)
    {
        var device = new Base.Device();
        await device.ConfigureEvo(Record(), useEncoder, disablePressureGauge, IPAddress.Loopback);
        Cleanup.Add(device.Disconnect);
        return device;
    }

    /// <summary>
    /// The calibrated ids are 3, 8 and 29. Only 3 and 29 carry a single-mask PWM.
    /// </summary>
    protected static Dictionary<int, Data.SingleCalibration> Calibration() => new DeviceModel
    {
        Calibration = new CalibrationSet { Json_Data = "[{\"id\":3,\"value1\":0.5,\"value2\":0.4,\"pwmOneMask\":60},{\"id\":8,\"value1\":2,\"value2\":2},{\"id\":29,\"value1\":8,\"value2\":7,\"pwmOneMask\":90}]" }
    }.ParseCalibration();

    /// <summary>Waits up to five seconds for the condition.</summary>
    protected static bool Until(Func<bool> condition, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        // Polls every 20 ms. Returning false on timeout lets Assert.True fail instead of the test
        // hanging.
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    protected int At(Dictionary<int, int> state, int key)
    {
        lock (Board.Received) return state.GetValueOrDefault(key);
    }

    protected List<TMCLCommand> Sent(TMCL_COMMAND id)
    {
        lock (Board.Received) return Board.Received.Where(c => c.CommandID == id).ToList();
    }

    public void Dispose()
    {
        // Devices and queues disconnect before the board stops.
        Cleanup.ForEach(a => a());
        Board.Dispose();
    }
}
