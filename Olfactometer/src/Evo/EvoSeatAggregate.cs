/*
 * Discovers panel seats by broadcasting a device serial and connects to each seat whose reply
 * carries that serial, or to any seat when SkipSerialCheck is set. Connected seats are kept in
 * Seats. Button events are forwarded by matching the sender's host, and property changes go to the
 * host of a given seat number. A lost connection removes the seat and re-raises the loss with its
 * seat number. Dispose detaches the three communication events before disposing the communication
 * object.
 */
using System;
using System.Net;
using System.Linq;
using Olfactometer.TouchInterface;

namespace Olfactometer.Evo
{
	public sealed class EvoSeatAggregate : SeatAggregateBase, IDisposable
    {
        public string DeviceSerial { get; set; }


        private readonly PanelPortCommunication _seatComm;

        /// <summary>
        /// Seats whose connection is still in progress, guarded by locking Seats, so a repeated
        /// broadcast reply during the await does not connect the same seat twice.
        /// </summary>
        private readonly HashSet<SeatDescriptor> _connecting = new HashSet<SeatDescriptor>();

        public bool SkipSerialCheck { get; set; }

        public EvoSeatAggregate(IPAddress address=null)
        {
            SkipSerialCheck = false;
            // Without an address, the communication object is created with IPAddress.Any.
            if (address == null) address = IPAddress.Any;
            _seatComm = new PanelPortCommunication(address);
            _seatComm.BroadcastReplyEvent += BroadcastReply;
            _seatComm.ButtonEvent += OnButtonEvent;
            _seatComm.ConnectionLost += _seatComm_ConnectionLost;
        }

        private void _seatComm_ConnectionLost(object sender, ConnectionLostEventArgs e)
        {
            // Seats are matched by host address only; a loss from an unknown host is ignored.
            var item =
                Seats.FirstOrDefault(x => Equals(x.Host, e.EndPoint.Address));
            if (item == null) return;
            var num = item.Seat;
            Seats.Remove(item);
            RaiseConnectionLost(new ConnectionLostEventArgs(e.EndPoint) { SeatNumber = num });
        }

        private void OnButtonEvent(object sender, ButtonEventArgs buttonEventArgs)
        {
            var item = Seats.FirstOrDefault(x => x.Host.Equals(buttonEventArgs.Host));
            if (item != null)
            {
                Logger.Debug($"Seat reply from {item} => {buttonEventArgs.Button}");
                OnSeatButtonPressedEvent(item.Seat, buttonEventArgs.Button);
            }
            else
            {
                Logger.Warn($"Button event from unknown seat {buttonEventArgs.Host}");
            }
        }

       /// <summary>
       /// Runs as an async event handler. Connection errors are caught and logged inside, so
       /// nothing is thrown back to the broadcaster.
       /// </summary>
       async void BroadcastReply(object sender, BroadcastReplyEventArgs e)
        {
            if (e.Serial.Equals(DeviceSerial) || SkipSerialCheck)
            {
                var sd = new SeatDescriptor { Seat = e.Seat, Host = e.Host, Serial = e.Serial };
                // A seat already in Seats, or one whose connection is still being made, is a
                // duplicate (SeatDescriptor equality: seat, host and serial).
                bool duplicate;
                lock (Seats) duplicate = Seats.Contains(sd) || !_connecting.Add(sd);
                if (duplicate)
                {
                    Logger.Warn($"duplicate seat {sd}");
                }
                else
                {
                    Logger.Info($"seat reply with matching serial {sd}, connecting");
                    try
                    {
                        // The seat is added only after the connection succeeds; on failure it is
                        // logged and left out. Replies of several seats connect at once, so the
                        // list is locked while adding.
                        await _seatComm.Connect(sd);
                        lock (Seats) Seats.Add(sd);
                    }
                    catch (Exception exp)
                    {
                        Logger.Error($"failed to connect to {sd}, {exp.Message}");
                    }
                    finally
                    {
                        // Runs on success and on failure alike, so a seat that failed to connect
                        // can be tried again on a later reply.
                        lock (Seats) _connecting.Remove(sd);
                    }
                }

            }
            else
            {
                Logger.Warn($"seat reply without matching serial {e}");
            }
        }

        public override void ChangePanelPropertySingle(string objectName, string propertyName, string value, int seatNum)
        {
            // If several entries share a seat number, the first one is used.
            var desc = Seats.FirstOrDefault(x => x.Seat == seatNum);
            if (desc != null)
            {
                Logger.Info($"ChangeProperty {objectName}.{propertyName} = {value}, {desc}");
                _seatComm.ChangeProperty(desc.Host, objectName, propertyName, value);
            }
            else
            {
                Logger.Warn($"specified seat not found {seatNum}");
            }
        }


        public override void DiscoverSeats(string serial, bool wait = false)
        {
            // Known seats are cleared before broadcasting; seats come back only through
            // BroadcastReply as replies arrive.
            Seats.Clear();
            _seatComm.Broadcast(serial, wait);
        }

        public override void Dispose()
        {
            _seatComm.BroadcastReplyEvent -= BroadcastReply;
            _seatComm.ButtonEvent -= OnButtonEvent;
            _seatComm.ConnectionLost -= _seatComm_ConnectionLost;
            _seatComm.Dispose();
        }
    }
}
