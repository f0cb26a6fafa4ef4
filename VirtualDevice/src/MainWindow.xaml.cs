using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Olfactometer.Data;
using Olfactometer.Evo;

namespace VirtualDevice
{
    /// <summary>
    /// Shows the played device (its record, seats, outputs, inputs, memory and motors) and plays
    /// its motor board; a seat's buttons reach the library as virtual seat datagrams.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static readonly RoutedEvent ButtonCodeEvent = EventManager.RegisterRoutedEvent(
            "ButtonCode", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindow));

        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly BoardEmulator _board;

        public DeviceConfiguration Configuration { get; } = new DeviceConfiguration();
        public DeviceStatus Status { get; } = new DeviceStatus();

        public MainWindow()
        {
            InitializeComponent();
            Status.ConfigureOutputs(Configuration.DeviceRecord);
            DataContext = this;
            AddHandler(ButtonCodeEvent, new RoutedEventHandler(OnButtonCode));
            _board = new BoardEmulator(Configuration, Status, Dispatcher);
            _board.Start();
            Closed += (s, e) =>
            {
                _board.Stop();
                _udp.Close();
            };
        }

        /// <summary>
        /// A seat's numbered button raises ButtonCode with its seat (zero-based, as the library
        /// counts seats) and its number.
        /// </summary>
        private void SeatButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var seat = (SeatViewModel)button.DataContext;
            button.RaiseEvent(new ButtonCodeEventArgs(ButtonCodeEvent, seat.Number - 1, int.Parse((string)button.Content)));
        }

        /// <summary>
        /// Sends [seat, code] to the library's VirtualSeatService on loopback.
        /// </summary>
        private void OnButtonCode(object sender, RoutedEventArgs e)
        {
            var code = (ButtonCodeEventArgs)e;
            _udp.Send(new[] { (byte)code.Seat, (byte)code.Code }, 2, new IPEndPoint(IPAddress.Loopback, VirtualSeatService.ReceivePort));
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var record = JsonConvert.DeserializeObject<DeviceRecord>(File.ReadAllText(Configuration.DeviceFile));
                Configuration.Reconfigure(record);
                Status.ConfigureOutputs(record);
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is ArgumentException)
            {
                MessageBox.Show(this, ex.Message, "Device file");
            }
        }
    }
}
