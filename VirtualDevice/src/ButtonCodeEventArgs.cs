/*
 * Routed event arguments that carry a seat and a code, both fixed once constructed.
 */
using System.Windows;

namespace VirtualDevice
{
	public class ButtonCodeEventArgs : RoutedEventArgs
	{
		public ButtonCodeEventArgs(RoutedEvent routedEvent, int seat, int code) : base(routedEvent)
		{
			Seat = seat;
			Code = code;
		}

		public int Seat { get; }
		public int Code { get; }
	}
}
