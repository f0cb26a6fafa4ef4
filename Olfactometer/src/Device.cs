/*
 * Connects to a device at the IP address in a DeviceRecord and builds the objects that drive it: a
 * command queue, two dilution stepper motors, a panel stepper, power outputs and analog inputs,
 * memory, seats, panel selection and a dilution system. ConfigureEvo must run before anything
 * else, because every other member reads what it creates. It routes each actor's commands into the
 * one shared queue, and it re-raises motor status and device state events through this class's own
 * events. Disconnect removes that wiring and releases the queue and the seat aggregate.
 */
using Newtonsoft.Json;
using Olfactometer.Data;
using Olfactometer.Evo;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;
using Olfactometer.TouchInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Olfactometer
{
    public class Device : INotifyPropertyChanged, IDeviceStateSupplier
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised with the motor as sender, so subscribers can tell which of the three steppers
        /// changed.
        /// </summary>
        public event EventHandler<MotorStatusEventArgs> MotorStatusChanged;
        /// <summary>
        /// Raised with this device as sender, whichever component reported the state.
        /// </summary>
        public event EventHandler<Base.DeviceStateEventArgs> DeviceState;
        internal CommandQueueBase CommandQueue { get; set; }
        public VirtualSeatService VirtualSeatService { get; set; }

        /// <summary>
        /// Static and public, so one logger is shared by all Device instances and can be used from
        /// outside the class.
        /// </summary>
        public static readonly log4net.ILog Logger = log4net.LogManager.GetLogger("Device");

        DeviceRecord _record = new DeviceRecord();

        /// <summary>
        /// Holds one flag per seat index 0 to 5; its fixed count of six sets the range that
        /// UpdateSeatAvailability checks.
        /// </summary>
        public List<bool> AvailableSeats { get; set; } = new List<bool> { false,false,false,false,false,false };

        bool _status = false;
        public bool Status { get { return _status; } set { _status = value; NotifyPropertyChanged("Status"); } }
        public DeviceRecord MetaData { get { return _record; } private set { _record = value; NotifyPropertyChanged("MetaData"); } }

        /// <summary>
        /// Needs ConfigureEvo to have set SeatAggregate first. For example, seats with Seat values
        /// 0 and 3 give [true, false, false, true, false, false]. A seat whose index is 6 or higher
        /// is never shown.
        /// </summary>
        public void UpdateSeatAvailability()
        {
            for (var seat = 0; seat < AvailableSeats.Count; seat++)
            {
                AvailableSeats[seat] = SeatAggregate.Seats.Exists(x => x.Seat == seat);
            }
            NotifyPropertyChanged("AvailableSeats");
        }
        public DeviceModel ModelData { get; set; }
        /// <summary>
        /// Reads and writes the current record object, so replacing MetaData also changes this
        /// value without raising a notification for it.
        /// </summary>
        public int PanelCount { get { return _record.PanelCount; } private set { _record.PanelCount = value; NotifyPropertyChanged("PanelCount"); } }

        PanelMotorMapping _currentPanel = new PanelMotorMapping();
        public PanelMotorMapping CurrentPanel { get { return _currentPanel; } private set { _currentPanel = value; NotifyPropertyChanged("CurrentPanel"); } }

        OutputAggregateBase _outputs;
        public OutputAggregateBase Outputs { get { return _outputs; } private set { _outputs = value; NotifyPropertyChanged("Outputs"); } }

        DilutionSystem _dilutionSystemActor;
        public DilutionSystem DilutionSystem { get { return _dilutionSystemActor; } private set { _dilutionSystemActor = value; NotifyPropertyChanged("DilutionSystem"); } }
        public MemoryBase Memory { get; private set; }
        public SeatAggregateBase SeatAggregate { get; private set; }
        public PanelSelectBase PanelSelect { get; private set; }

        public async Task ConfigureEvo(DeviceRecord devRecord, IPAddress bindTarget = null, bool skipSerial=false)
        {
            //
            // Command Queue
            //
            CommandQueue = new CommandQueue();
            // Connects before any actor is built. An address string that is not a valid IP makes
            // IPAddress.Parse throw at this point, before any actor exists.
            await CommandQueue.Init(IPAddress.Parse(devRecord.Address));

            //
            // Dilution 1 & 2
            //
            Dilution1 = new EvoMotorBase { Descriptor = devRecord.Dilution1, Type = Motors.MotorType.Dilution1, InvertFlow = true, StepMap = new[] { 0, 1600, 3200, 4800, 6400, 8000, 9600, 11200 }.ToList()  };
            // Both dilution motors use eight positions, evenly spaced 1600 steps apart from 0 to
            // 11200, with inverted flow.
            Dilution2 = new EvoMotorBase { Descriptor = devRecord.Dilution2, Type = Motors.MotorType.Dilution2, InvertFlow = true, StepMap = new[] { 0, 1600, 3200, 4800, 6400, 8000, 9600, 11200 }.ToList()  };

            List<int> panelStepMap = new List<int>();

            //
            // Panel Stepper
            //
            if (devRecord.Variant == Data.DeviceVariant.Evolution)
            {
            // Six panel positions about 2133 steps apart; the EvoEight branch uses the same
            // values.
            panelStepMap .AddRange(new []{ 0, 2133, 4266, 6400, 8533, 10666});
            }
            else if (devRecord.Variant == Data.DeviceVariant.EvoEight)
            {
                panelStepMap .AddRange( new [] { 0, 2133, 4266, 6400, 8533, 10666 });
            }
            else
            {
                // The command queue is already connected, so it is released before the throw.
                CommandQueue.Dispose();
                throw new ArgumentException($"unknown device variant/type {devRecord.Variant}");
            }

            PanelStepper = new EvoPanelMotor { Descriptor = devRecord.PanelStepper, Type = Motors.MotorType.Panel, StepMap  = panelStepMap };
            Device.Logger.Info($"Device Type is {Enum.GetName(typeof(Data.DeviceVariant), devRecord.Variant ) }" );

            
            var dil1 = string.Join(",", Dilution1.StepMap.Select(x => x.ToString()));
            var dil2 = string.Join(",", Dilution2.StepMap.Select(x => x.ToString()));
            var pan = string.Join(",", PanelStepper.StepMap.Select(x => x.ToString()));
            Device.Logger.Info($"Step Map Dilution 1: {dil1}");
            Device.Logger.Info($"Step Map Dilution 2: {dil2}");
            Device.Logger.Info($"Step Map Panel Motor: {pan}");

            Outputs = new EvoOutputAggregate();
            // Only bank 2 records become power outputs, all starting switched off; records in
            // other banks are skipped here.
            devRecord.Outputs.Where(o => o.Bank == 2).Select(o => new Output {Wired=o.Wired, State=false, Name=o.Name, Bank=o.Bank, OtherWired=o.OtherWired }).ToList().ForEach(o =>
            {
            Device.Logger.Debug($"configured power output {o}");
            Outputs.Outputs.Add(o);
            });
            // Bank 5 records become analog inputs, each starting at value 0.
            devRecord.Outputs.Where(o => o.Bank == 5).Select( o => new AnalogInput {Wired=o.Wired, Value=0, Name = o.Name }).ToList().ForEach(o =>
            {
            Device.Logger.Debug($"configured analog input {o}");
            Outputs.Inputs.Add(o);
            });
            //
            // Memory
            //
            Memory = new EvoMemory();

            //
            // Seats
            //
            SeatAggregate = new EvoSeatAggregate(bindTarget) { DeviceSerial = devRecord.Serial, SkipSerialCheck=skipSerial };

            //
            // Panel Select
            //
            PanelSelect = new EvoPanelSelect(PanelStepper);
            // The panel selector drives the panel stepper built above and takes its panel setup
            // from the record.
            PanelSelect.Setup(devRecord);

            //
            // Dilution Stages
            //
            var ds = new List<DilutionSetting>();

            // Copies the dilution list so the dilution system gets its own list object rather than
            // the record's collection.
            foreach (var dil in devRecord.Dilutions)
            {
                ds.Add(dil);
                Logger.Debug($"adding dilution {dil.Detail}");
            }

            // The cast succeeds because Outputs was created as an EvoOutputAggregate above.
            DilutionSystem = new DilutionSystem(ds, Dilution1, Dilution2, Outputs as EvoOutputAggregate) { StageDelay=devRecord.StageDelay, PWMBlank=devRecord.PWMBlank };

            //
            // Hook up events
            //
            Dilution1.MotorStatusChanged += OnMotorStatusChangedEvent;
            Dilution2.MotorStatusChanged += OnMotorStatusChangedEvent;
            PanelStepper.MotorStatusChanged += OnMotorStatusChangedEvent;

            // Feedback from the queue is passed back to the handler carried in each event's
            // arguments.
            CommandQueue.ActorFeedback += OnActorFeedback;

            //
            // Command Queue
            //
            Dilution1.CommandEvent += CommandQueue.Enqueue;
            // From here on, actors send their commands only through the shared queue's Enqueue.
            Dilution2.CommandEvent += CommandQueue.Enqueue;
            PanelStepper.CommandEvent += CommandQueue.Enqueue;
            Memory.CommandEvent += CommandQueue.Enqueue;
            Outputs.CommandEvent += CommandQueue.Enqueue;

            CommandQueue.DeviceState += DeviceStateEvent;
            Dilution1.DeviceState += DeviceStateEvent;
            Dilution2.DeviceState += DeviceStateEvent;
            PanelStepper.DeviceState += DeviceStateEvent;
            SeatAggregate.DeviceState += DeviceStateEvent;

            // Assigned only after all wiring is done. PanelCount reads from this record, so its
            // change is announced separately on the next line.
            MetaData = devRecord;
            NotifyPropertyChanged("PanelCount");
            PanelSelect.PanelIndexChanged += OnPanelIndexChanged;
            VirtualSeatService = new VirtualSeatService(SeatAggregate);
            // Activated last, once the seat aggregate and all the event wiring exist.
            VirtualSeatService.Activate();
        }

        protected virtual void OnActorFeedback(object sender, ActorFeedbackEventArgs e)
        {
            // Only checked in debug builds; in release builds a null handler fails on the next
            // line instead.
            Debug.Assert(e.Initiator != null && e.FeedbackHandler != null);
            e.FeedbackHandler(e);
        }

        protected virtual void OnMotorStatusChangedEvent(object sender, MotorStatusEventArgs e)
        {
            MotorStatusChanged?.Invoke(sender, e);
        }
      
        public Motors.IStepperMotor Dilution1 { get; set; }
        public Motors.IStepperMotor Dilution2 { get; set; }
        public Motors.IStepperMotor PanelStepper { get; set; }

        protected void OnPanelIndexChanged(object sender, PanelIndexChangedEventArgs e)
        {
            CurrentPanel = e.NewPanelIndex;
        }

        private void DeviceStateEvent(object sender, Base.DeviceStateEventArgs e) => OnDeviceError(e);

        protected void OnDeviceError(Base.DeviceStateEventArgs e) => DeviceState?.Invoke(this,e);

        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is given; the setters here
        /// pass explicit names.
        /// </summary>
        void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Disconnect()
        {
            // Set before the try block, so the device reads as disconnected even if a later step
            // fails.
            Status = false;
            try
            {
                Logger.Info("Disconnecting from device.");
                VirtualSeatService.Deactivate();
                // Handlers are detached before the actors and the queue are released, so no actor
                // can enqueue into a disposed queue. Any exception stops the remaining steps up to
                // the release below and is only logged, not rethrown.
                Dilution1.CommandEvent -= CommandQueue.Enqueue;
                Dilution2.CommandEvent -= CommandQueue.Enqueue;
                PanelStepper.CommandEvent -= CommandQueue.Enqueue;
                Memory.CommandEvent -= CommandQueue.Enqueue;
                Outputs.CommandEvent -= CommandQueue.Enqueue;
                Dilution1.MotorStatusChanged -= OnMotorStatusChangedEvent;
                Dilution2.MotorStatusChanged -= OnMotorStatusChangedEvent;
                PanelStepper.MotorStatusChanged -= OnMotorStatusChangedEvent;
                CommandQueue.DeviceState -= DeviceStateEvent;
                Dilution1.DeviceState -= DeviceStateEvent;
                Dilution2.DeviceState -= DeviceStateEvent;
                PanelStepper.DeviceState -= DeviceStateEvent;
                SeatAggregate.DeviceState -= DeviceStateEvent;
                // Clearing DilutionSystem and Outputs raises PropertyChanged for each of them,
                // while Memory's setter raises nothing.
                DilutionSystem = null;
                Outputs = null;
                Memory = null;
                PanelSelect.PanelIndexChanged -= OnPanelIndexChanged;
                CommandQueue.ActorFeedback -= OnActorFeedback;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace, and the exception is swallowed.
                Logger.Error("failed to dispose actors, " + ex.Message);
            }
            finally
            {
                // Released after the CommandEvent subscriptions to Enqueue were removed above, and
                // also when a step failed or the device was configured only in part.
                CommandQueue?.Dispose();
                // The null checks cover a device that was never configured or only partly
                // configured.
                SeatAggregate?.Dispose();
            }
        }
    }
}
