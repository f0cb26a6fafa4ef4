/*
 * Holds the configuration and live state of a simulated device for WPF-style data binding.
 * DeviceConfiguration loads a device record from an embedded JSON resource when constructed, and
 * its properties read and write straight through to that record, raising change notifications.
 * Setting the panel count rebuilds the seat grid. DeviceStatus turns a device record's outputs
 * into bank-filtered view-model lists, and keeps RAM and ROM cell arrays and three motor
 * positions, announcing every write through PropertyChanged.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace VirtualDevice
{
    public class DeviceConfiguration : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// This collection instance is never replaced here, only cleared and refilled by
        /// UpdateSeatList, so bindings to it stay attached.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SeatViewModel> Seats { get; set; } =
            new System.Collections.ObjectModel.ObservableCollection<SeatViewModel>();

        /// <summary>
        /// Kept outside DeviceRecord, so Reconfigure leaves the file name untouched.
        /// </summary>
        private string _deviceFile;

        public DeviceConfiguration()
        {
            var devJson = Encoding.UTF8.GetString(VirtualDevice.Properties.Resources.evo);
            // Every property getter dereferences DeviceRecord, so this call must succeed before
            // any binding reads them; a null record makes Reconfigure throw on its first property
            // access.
            Reconfigure(JsonConvert.DeserializeObject<Olfactometer.Data.DeviceRecord>(devJson));
        }

        public Olfactometer.Data.DeviceRecord DeviceRecord { get; private set; }

        public void Reconfigure(Olfactometer.Data.DeviceRecord deviceRecord)
        {
            DeviceRecord = deviceRecord;

            // Writing the record's own values back through the setters raises PropertyChanged for
            // each, and the PanelCount setter rebuilds Seats for the new record; PanelPortVersion
            // gets no notification here.
            PanelCount = DeviceRecord.PanelCount;
            MaskCount = DeviceRecord.MaskCount;
            Serial = DeviceRecord.Serial;
        }

        public int PanelPortVersion
        {
            get { return DeviceRecord.PanelPortVersion; }
            set
            {
                DeviceRecord.PanelPortVersion = value;
                OnPropertyChanged();
            }
        }

        public string DeviceFile
        {
            get { return _deviceFile; }
            set
            {
                _deviceFile = value;
                OnPropertyChanged();
            }
        }

        public int PanelCount
        {
            get { return DeviceRecord.PanelCount; }
            set
            {
                DeviceRecord.PanelCount = value;
                UpdateSeatList();

                OnPropertyChanged();
            }
        }


        public int MaskCount
        {
            get { return DeviceRecord.MaskCount; }
            set
            {
                DeviceRecord.MaskCount = value;
                OnPropertyChanged();
            }

        }

        public string Serial
        {
            get { return DeviceRecord.Serial; }
            set
            {
                DeviceRecord.Serial = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lays seats out in two rows and up to three columns, numbered down each column. For
        /// example, PanelCount 3 passes the "&gt; 2" test but not "&gt; 4", giving seats 1 to 4 in
        /// columns 0 and 1. Any count of 2 or less, including 0, still yields seats 1 and 2.
        /// Clearing first keeps repeated calls from piling up seats.
        /// </summary>
        protected void UpdateSeatList()
        {
            Seats.Clear();
            Seats.Add(new SeatViewModel()
            {
                RowIndex = 0,
                ColumnIndex = 0,
                Number = 1
            });

            Seats.Add(new SeatViewModel()
            {
                RowIndex = 1,
                ColumnIndex = 0,
                Number = 2
            });

            if (PanelCount > 2)
            {
                Seats.Add(new SeatViewModel()
                {
                    RowIndex = 0,
                    ColumnIndex = 1,
                    Number = 3
                });

                Seats.Add(new SeatViewModel()
                {
                    RowIndex = 1,
                    ColumnIndex = 1,
                    Number = 4
                });
            }

            if (PanelCount > 4)
            {
                Seats.Add(new SeatViewModel()
                {
                    RowIndex = 0,
                    ColumnIndex = 2,
                    Number = 5
                });

                Seats.Add(new SeatViewModel()
                {
                    RowIndex = 1,
                    ColumnIndex = 2,
                    Number = 6
                });
            }

            // ObservableCollection already raises collection events; this extra notification is
            // for listeners watching the Seats property itself.
            OnPropertyChanged("Seats");
        }
    }

   

    /// <summary>
    /// One switchable output. Wired is the key SetOutput matches on; only State raises a
    /// notification, so later changes to Name or Wired are not announced.
    /// </summary>
    public class OutputViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _state;
        public int Wired { get; set; }
        public string Name { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnOutputChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public bool State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                OnOutputChanged("State");
            }
        }
    }

    public class DeviceStatus : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Slots 0, 1 and 2 back Motor1Pos, Motor2Pos and PanelMotor respectively.
        /// </summary>
        private readonly int[] _motorPosition = new int[3];
        /// <summary>
        /// RAM and ROM are indexed directly by WriteRAM and WriteROM, so any pos outside 0 to
        /// CellCount - 1 throws IndexOutOfRangeException.
        /// </summary>
        public int[] RAM { get; } = new int[Olfactometer.Evo.EvoMemory.CellCount];
        public int[] ROM { get; } = new int[Olfactometer.Evo.EvoMemory.CellCount];
        public System.Collections.Generic.List<OutputViewModel> Outputs { get; private set; } = new System.Collections.Generic.List<OutputViewModel>();

        public System.Collections.Generic.List<AnalogInViewModel> AnalogInputs { get; private set; } = new System.Collections.Generic.List<AnalogInViewModel>();

        /// <summary>
        /// Bank 2 entries become outputs and bank 5 entries become analog inputs; entries in other
        /// banks are dropped. Both lists are replaced with new instances, with outputs reset to off
        /// and inputs to 0, so earlier states are lost. The explicit notifications below tell
        /// bindings to pick up the new lists.
        /// </summary>
        public void ConfigureOutputs(Olfactometer.Data.DeviceRecord devRec)
        {
            Outputs = devRec.Outputs.Where(o => o.Bank == 2).Select(o => new OutputViewModel()
            {
                Name = o.Name,
                State = false,
                Wired = o.Wired
            }).ToList();


            AnalogInputs = devRec.Outputs.Where(o => o.Bank == 5)
                .Select(o => new AnalogInViewModel()
                {
                    Name = o.Name,
                    Value = 0,
                    Wired = o.Wired
                }).ToList();

            OnPropertyChanged("AnalogInputs");
            OnPropertyChanged("Outputs");
        }

        public void SetOutput(int which, bool state)
        {
            // Only the first output with a matching wire number changes; an unknown number does
            // nothing.
            var output = Outputs.FirstOrDefault(o => o.Wired == which);

            if( output != null )
                output.State = state;
        }

        public void WriteRAM(int pos, int value)
        {
            RAM[pos] = value;
            // The notification names the whole array, so listeners must re-read every cell to find
            // the change.
            OnPropertyChanged("RAM");
        }

        public void WriteROM(int pos, int value)
        {
            ROM[pos] = value;
            OnPropertyChanged("ROM");
        }

        public int Motor1Pos
        {
            get { return _motorPosition[0]; }
            set
            {
                _motorPosition[0] = value;
                OnPropertyChanged();
            }
        }

        public int Motor2Pos
        {
            get { return _motorPosition[1]; }
            set
            {
                _motorPosition[1] = value;
                OnPropertyChanged();
            }
        }

        public int PanelMotor
        {
            get { return _motorPosition[2]; }
            set
            {
                _motorPosition[2] = value;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
