/*
 * Base class for a device's seat panels. It holds the seats found by discovery, raises button
 * events for derived classes and for TriggerSeatEvent, and reports a lost panel twice: first as
 * ConnectionLost, then as a Warning DeviceState. Discovery and panel changes are left to derived
 * classes. Dispose does nothing here.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Olfactometer.TouchInterface
{
    /// <summary>
    /// The seats' panels: which seats are there, and the buttons pressed on them.
    /// </summary>
    public abstract class SeatAggregateBase : IDeviceStateSupplier, IDisposable
    {
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(SeatAggregateBase));

        /// <summary>
        /// Derived classes fill this list. SeatDescriptor equality compares seat, host and serial
        /// together.
        /// </summary>
        public List<SeatDescriptor> Seats { get; } = new List<SeatDescriptor>();

        public event EventHandler<SeatButtonPressedEventArgs> SeatButtonPressedEvent;

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        public event EventHandler<Base.DeviceStateEventArgs> DeviceState;

        protected void OnSeatButtonPressedEvent(int seat, int button)
        {
            SeatButtonPressedEvent?.Invoke(this, new SeatButtonPressedEventArgs(seat, button));
        }

        /// <summary>
        /// Raises the seat event as if the seat's panel had sent the code (virtual seats).
        /// </summary>
        public void TriggerSeatEvent(int seat, int code)
        {
            // Takes the same path as a press from a real panel, so subscribers cannot tell the two
            // apart.
            OnSeatButtonPressedEvent(seat, code);
        }

        protected void RaiseConnectionLost(ConnectionLostEventArgs e)
        {
            // ConnectionLost handlers run before the DeviceState message is raised. The message
            // reads seat 0 unless the raiser set SeatNumber.
            ConnectionLost?.Invoke(this, e);
            DeviceState?.Invoke(this, new Base.DeviceStateEventArgs
            {
                Message = $"connection lost to seat {e.SeatNumber} at {e.EndPoint}",
                Severity = Base.DeviceStateSeverity.Warning
            });
        }

        public abstract void ChangePanelPropertySingle(string objectName, string propertyName, string value, int seatNum);

        public abstract void DiscoverSeats(string serial, bool wait = false);

        public virtual void Dispose()
        {
        }
    }

    public class SeatButtonPressedEventArgs : EventArgs
    {
        public readonly int Seat;
        public readonly int Button;

        public SeatButtonPressedEventArgs(int seat, int button)
        {
            Seat = seat;
            Button = button;
        }
    }
}
