// STAND-IN: the console program that plays the olfactometer (motor board, seat panels) on
// loopback. Usage: DeviceStandIn [--analog WIRE=VALUE]... [--seats 0,1] [--serial SERIAL]
// Input lines: "SEAT BUTTON" presses a button on that seat's panel, "drop SEAT" drops its
// connection, "quit" ends.
using DeviceStandIn;

var board = new BoardStandIn();
var seats = Array.Empty<int>();
var serial = "EVO-0001";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--analog")
    {
        var parts = args[i + 1].Split('=');
        board.AnalogInputs[int.Parse(parts[0])] = int.Parse(parts[1]);
    }
    else if (args[i] == "--seats") seats = args[i + 1].Split(',').Select(int.Parse).ToArray();
    else if (args[i] == "--serial") serial = args[i + 1];
}
board.Start();
var panels = seats.Length > 0 ? new PanelStandIn(serial, seats) : null;
panels?.Start();
Console.WriteLine("stand-in running; end with Ctrl+C or a line 'quit'");
string line;
while ((line = Console.ReadLine()) != "quit")
{
    if (line == null) Thread.Sleep(Timeout.Infinite); // no input: run until killed
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (panels == null || words.Length != 2) continue;
    if (words[0] == "drop") panels.Drop(int.Parse(words[1]));
    else panels.Press(int.Parse(words[0]), byte.Parse(words[1]));
}
panels?.Dispose();
board.Dispose();
