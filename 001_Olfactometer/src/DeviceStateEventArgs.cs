using System;

namespace Olfactometer
{
    public class DeviceStateEventArgs : EventArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public DeviceStateSeverity Severity { get; set; }

        public override string ToString()
        {
            // The joined text is used as a format string, so braces inside Message can make
            // string.Format throw.
            return string.Format(Message + " " + Enum.GetName(typeof(DeviceStateSeverity), this.Severity));
        }
    }
}
