using System.Net;

namespace Olfactometer
{
    /// <summary>
    /// A seat's panel as found by discovery: its seat number, address and device serial.
    /// </summary>
    public class SeatDescriptor
    {
        public int Seat { get; set; }

        public IPAddress Host { get; set; }

        public string Serial { get; set; }

        public override bool Equals(object obj)
        {
            return obj is SeatDescriptor other && other.Seat == Seat && Equals(other.Host, Host) && other.Serial == Serial;
        }

        public override int GetHashCode() => System.HashCode.Combine(Seat, Host, Serial);

        public override string ToString()
        {
            return $"Seat {Seat} at {Host} ({Serial})";
        }
    }
}
