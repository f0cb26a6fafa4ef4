// STAND-IN: the console program that plays the olfactometer (motor board, seat panels) on
// loopback. Usage: DeviceStandIn [--analog WIRE=VALUE]...
using DeviceStandIn;

var board = new BoardStandIn();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--analog")
    {
        var parts = args[i + 1].Split('=');
        board.AnalogInputs[int.Parse(parts[0])] = int.Parse(parts[1]);
    }
}
board.Start();
Console.WriteLine("stand-in running; end with Ctrl+C or a line 'quit'");
string line;
while ((line = Console.ReadLine()) != "quit")
{
    if (line == null) Thread.Sleep(Timeout.Infinite); // no input: run until killed
}
board.Dispose();
