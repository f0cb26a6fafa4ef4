/*
 * Carries one device state report for event handlers: a text message, an optional exception and a
 * severity.
 */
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
            // Produces the message and the severity's enum name, separated by a space; a severity
            // value with no name adds nothing after the space.
            return Message + " " + Enum.GetName(typeof(DeviceStateSeverity), this.Severity);
        }
    }
}
