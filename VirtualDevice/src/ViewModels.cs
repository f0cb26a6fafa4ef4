using System.ComponentModel;

namespace VirtualDevice
{
    /// <summary>
    /// A seat in the window's two-row seat grid.
    /// </summary>
    public class SeatViewModel
    {
        public int RowIndex { get; set; }
        public int ColumnIndex { get; set; }
        public int Number { get; set; }
    }

    /// <summary>
    /// An analog input of the played device; its value is edited in the window and read by the
    /// library through GET_OUTPUT bank 5.
    /// </summary>
    public class AnalogInViewModel : INotifyPropertyChanged
    {
        private int _value;
        public int Wired { get; set; }
        public string Name { get; set; }

        public int Value
        {
            get { return _value; }
            set
            {
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

namespace VirtualDevice
{
    /// <summary>
    /// Shows an array of memory cells as one line of numbers.
    /// </summary>
    public class CellsTextConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is int[] cells ? string.Join(" ", cells) : string.Empty;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
