// The library's example: configures an Olfactometer.Device from a device record against the
// board at the record's address and shows what comes back from each job.
// Usage: Example [device-record.json] [seconds to listen for seat buttons, default 10]
using System.Net;
using Newtonsoft.Json;

using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;

// The default path is relative to the working directory, so the example is meant to run from the
// folder holding VirtualDevice.
var path = args.Length > 0 ? args[0] : Path.Combine("VirtualDevice", "src", "Properties", "evo.json");
var record = JsonConvert.DeserializeObject<DeviceRecord>(File.ReadAllText(path));
Console.WriteLine($"device record {record}");

var device = new Olfactometer.Device();
await device.ConfigureEvo(record, IPAddress.Loopback);
// Subscribed after ConfigureEvo, so state events raised while configuring are not printed.
device.DeviceState += (s, e) => Console.WriteLine($"device state {e.Severity}: {e.Message}");

// Waits until every motor of the given types has reported Success or Failed.
async Task Moved(Action move, params MotorType[] motors)
{
    // Holds the motors still to finish. The lock keeps removing one and checking the count
    // together if statuses arrive on several threads.
    var pending = new HashSet<MotorType>(motors);
    var done = new TaskCompletionSource();
    EventHandler<MotorStatusEventArgs> handler = (s, e) =>
    {
        if (e.Status is MotorStatus.Success or MotorStatus.Failed)
        {
            Console.WriteLine($"  {e.Type}: {e.Status} at step {e.Step}");
            // A motor that reports twice is removed only once, and TrySetResult ignores any later
            // completions.
            lock (pending) if (pending.Remove(e.Type) && pending.Count == 0) done.TrySetResult();
        }
    };
    device.MotorStatusChanged += handler;
    move();
    // Gives up after 10 s without an error, so Moved returns either way.
    await Task.WhenAny(done.Task, Task.Delay(10000));
    // Unsubscribing keeps later moves from reaching this pending set.
    device.MotorStatusChanged -= handler;
}

// The calibration normally comes from the database service.
var model = new DeviceModel { Serial_No = record.Serial, Calibration = new CalibrationSet { Json_Data =
    "[{\"id\":3,\"value1\":0.5,\"value2\":0.4,\"pwmOneMask\":60,\"pwmTwoMask\":70},{\"id\":29,\"value1\":8.0,\"value2\":7.5}]" } };
device.DilutionSystem.FromRealData(model.ParseCalibration());
Console.WriteLine("dilution 3:");
await Moved(() => device.DilutionSystem.SetDilution(3), MotorType.Dilution1, MotorType.Dilution2);
Console.WriteLine($"  motors at steps {device.Dilution1.PositionSteps}, {device.Dilution2.PositionSteps}");

// The found flag is ignored; if no output has that name, mainValve is -1 and First below throws.
device.Outputs.GetOutputByName(StandardOutputNames.MainValve, out var mainValve);
device.Outputs.SetOutput(mainValve, true);
Console.WriteLine($"output switched: {device.Outputs.Outputs.First(o => o.Wired == mainValve)}");

// First throws InvalidOperationException when the record lists no input with this name.
var pressure = device.Outputs.Inputs.First(i => i.Name == StandardOutputNames.Pressure);
device.Outputs.GetAnalogOutput(pressure.Wired);
// GetAnalogOutput only queues the command, so the fixed wait lets the reply update Value before it
// is printed.
await Task.Delay(300);
Console.WriteLine($"pressure input read: {pressure}");

var read = new TaskCompletionSource<Olfactometer.MemoryReadEventArgs>();
device.Memory.MemoryReadEvent += (s, e) => read.TrySetResult(e);
// Sends SET and then STORE; the RAM read after it sends only GET, which the queue sends
// afterwards, so it reads back 42.
device.Memory.WriteCell(5, 42, Olfactometer.MemoryLocation.EEPROM);
device.Memory.ReadCell(5, Olfactometer.MemoryLocation.RAM);
await Task.WhenAny(read.Task, Task.Delay(2000));
// Result is read only when the task has completed, so a missing reply prints a message and does
// not block.
Console.WriteLine(read.Task.IsCompleted ? $"memory cell {read.Task.Result.Cell} reads {read.Task.Result.Content}" : "memory read: no reply");

Console.WriteLine("panel to seat 2:");
await Moved(() => device.PanelSelect.MoveTo(2), MotorType.Panel);
Console.WriteLine($"  current panel: {device.CurrentPanel}");

device.SeatAggregate.SeatButtonPressedEvent += (s, e) => Console.WriteLine($"seat {e.Seat}: button {e.Button}");
device.SeatAggregate.DiscoverSeats(record.Serial);
// Gives discovery 1.5 s to find panels before seat availability is updated.
await Task.Delay(1500);
device.UpdateSeatAvailability();
Console.WriteLine($"seats found: {string.Join("; ", device.SeatAggregate.Seats)}");
// int.Parse throws FormatException on a second argument that is not a number.
var listen = args.Length > 1 ? int.Parse(args[1]) : 10;
Console.WriteLine($"listening {listen} s for seat buttons");
await Task.Delay(TimeSpan.FromSeconds(listen));

device.Disconnect();
Console.WriteLine("disconnected");
