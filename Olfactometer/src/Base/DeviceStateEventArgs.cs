/*
 * Carries a device state report: a message, an optional exception, a severity, and a UTC timestamp
 * taken when the args object is created.
 */
namespace Olfactometer.Base
{
    public class DeviceStateEventArgs : EventArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public DateTimeOffset TimeStamp { get; } = DateTimeOffset.UtcNow;
        public  DeviceStateSeverity Severity { get; set; }

        public override string ToString()
        {
            // Gives the message followed by the severity name, separated by one space.
            return Message +" "+ Enum.GetName(typeof(DeviceStateSeverity),Severity);
        }
    }

    public enum DeviceStateSeverity
    {
        Informative,
        Warning,
        Fatal
    }
}
