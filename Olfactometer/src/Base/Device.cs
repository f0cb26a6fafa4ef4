/*
 * Builds the actors of an Evo-family olfactometer from a DeviceRecord, wires them together, and
 * tears them down again. ConfigureEvo connects a CommandQueue to the record's IP address and
 * creates the two dilution motors and the panel motor, each with a fixed step map. It fills the
 * output aggregate from the record and creates the seat, panel-select and dilution-system objects.
 * Motors and outputs raise CommandEvent, which goes into the queue's Enqueue, and the queue's
 * ActorFeedback is passed back to the handler carried in each feedback event. State events from
 * the queue, the motors and the seats all go through one throttle into the public DeviceState
 * event, and Disconnect removes this wiring.
 */
using Olfactometer.Evo;
using Olfactometer.PowerOutputs;
using Olfactometer.TouchInterface;
using System.Net;

namespace Olfactometer.Base
{
    using Olfactometer.Data;
    using Olfactometer.Motors;

    public class Device : IDeviceStateSupplier
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(Device));
        public bool Status { get; set; }
        public DeviceModel ModelData { get; set; }
        /// <summary>
        /// Reads and writes through MetaData, so the value follows whichever record is assigned;
        /// ConfigureEvo replaces MetaData with the passed record near its end.
        /// </summary>
        public int PanelCount
        {
            get
            {
                return MetaData.PanelCount;
            }

            private set
            {
                MetaData.PanelCount = value;
            }
        }

        /// <summary>
        /// Null until ConfigureEvo creates it; Disconnect disposes the queue but leaves this
        /// reference set.
        /// </summary>
        private CommandQueue? CommandQueue
        {
            get;
            set;
        }

        /// <summary>
        /// Device Outputs combine valve and analog output and inputs
        /// </summary>
        public OutputAggregateBase? Outputs
        {
            get;
            private set;
        }


        /// <summary>
        /// Dilution system is the aggregate of two stepper motors and associated logic for the panel
        /// </summary>
        public DilutionSystem? DilutionSystem
        {
            get;
            private set;
        }

        /// <summary>
        /// Seat aggregat is a collection of touch/button signals
        /// </summary>
        public SeatAggregateBase? SeatAggregate
        {
            get;
            private set;
        }

        /// <summary>
        /// Panel Select is actor and logic to rotate the panel motor
        /// </summary>
        public PanelSelectBase? PanelSelect
        {
            get;
            private set;
        }

        /// <summary>
        /// Runs the callback stored in the event args, so each feedback reaches the handler that
        /// came with its command rather than a fixed handler here.
        /// </summary>
        protected void OnActorFeedback(object sender, Olfactometer.ActorFeedbackEventArgs e)
        {

            e.FeedbackHandler.Invoke(e);
        }


        /// <summary>
        /// Dilution 1 motor actor
        /// </summary>
        public IStepperMotor? Dilution1
        {
            get;
            private set;
        }

        /// <summary>
        /// Dilution 2 motor actor
        /// </summary>
        public IStepperMotor? Dilution2
        {
            get;
            private set;
        }

        /// <summary>
        /// Panel  stepper motor
        /// </summary>
        public IStepperMotor? PanelStepper
        {
            get;
            private set;
        }

        /// <summary>
        /// Starts as a default mapping and is replaced only when PanelSelect raises
        /// PanelIndexChanged.
        /// </summary>
        public PanelMotorMapping CurrentPanel { get; private set; } = new PanelMotorMapping();

        private void OnPanelIndexChanged(object sender, PanelIndexChangedEventArgs e)
        {
            this.CurrentPanel = e.NewPanelIndex;
        }


        public event EventHandler<DeviceStateEventArgs>? DeviceState;
        public DeviceRecord MetaData { get; private set; } = new DeviceRecord();

        /// <summary>
        /// Queue, motor and seat state events all arrive here, so they share one throttle window.
        /// </summary>
        private void DeviceStateEvent(object sender, DeviceStateEventArgs e)
        {
            OnDeviceError(e);
        }
        /// <summary>
        /// Null until the first event is raised, so the first event always passes the throttle.
        /// </summary>
        private DateTimeOffset? _lastMessageTimeStamp;
        /// <summary>
        /// Raises DeviceState at most once per 5 seconds and drops the events in between without
        /// queuing them. The stamp moves only when an event is raised: with events at 0 s, 3 s, 5 s
        /// and 6 s, the ones at 0 s and 6 s are raised. The one at 5 s is dropped because the test
        /// is strictly greater than last + 5.
        /// </summary>
        private void OnDeviceError(DeviceStateEventArgs e)
        {
       
            var stamp = DateTimeOffset.UtcNow;
            if (!_lastMessageTimeStamp.HasValue || (_lastMessageTimeStamp.Value.AddSeconds(5) < stamp))
            {

                DeviceState?.Invoke(this, e);
                _lastMessageTimeStamp = stamp;
            }
        }

        /// <summary>
        /// IPAddress.Parse throws on an address that is not an IP literal before any motor is
        /// built. useEncoder is passed to all three motors, disablePressureGauge skips the analog
        /// inputs, and bindTarget and skipSerial go to the seat aggregate.
        /// </summary>
        public async Task ConfigureEvo(DeviceRecord devRecord, bool useEncoder = true, bool disablePressureGauge = false
            , IPAddress bindTarget = null, bool skipSerial = false)
        {

            CommandQueue = new();
            await CommandQueue.Init(IPAddress.Parse(devRecord.Address));

            Logger.Info($"Encoder usage {useEncoder}");

            // Both dilution maps hold eight positions 1600 steps apart, from 0 to 11200.
            this.Dilution1 = new EvoMotorBase
            {
                Descriptor = devRecord.Dilution1, Type = MotorType.Dilution1,
                StepMap = new int[] { 0, 1600, 3200, 4800, 6400, 8000,9600,11200 }.ToList(),
                EnableEncoder = useEncoder
                
            };

            this.Dilution2 = new EvoMotorBase
            {
                Descriptor = devRecord.Dilution2,
                Type = MotorType.Dilution2,
                StepMap = new int[] { 0,1600,3200,4800,6400,8000, 9600, 11200 }.ToList(),
                EnableEncoder = useEncoder
             };

            List<int> stepMap = new();
            // Only these four variants are accepted, and all share one six-position panel map.
            // Each entry is k·6400/3 rounded down, for example 2133 for k = 1 and 4266 for k = 2;
            // any other variant, including Unknown, goes to the else branch.
            if (devRecord.Variant == DeviceVariant.Evolution ||
                devRecord.Variant == DeviceVariant.EvoEight ||
                devRecord.Variant == DeviceVariant.EvoNine || 
                devRecord.Variant == DeviceVariant.EvolutionEightSeat)
            {
                stepMap.AddRange(new int[] { 0, 2133, 4266, 6400, 8533, 10666 });
            }
            else
            {
                // The command queue is already connected, so it is released before the throw.
                CommandQueue.Dispose();
                throw new ArgumentException($"unknown device variant/type {devRecord.Variant}");
            }
            this.PanelStepper = new EvoPanelMotor
            {
                Descriptor = devRecord.PanelStepper,
                Type = MotorType.Panel, StepMap = stepMap,
                EnableEncoder = useEncoder
            };

            Logger.Info("Device Type is " + Enum.GetName(typeof(DeviceVariant), devRecord.Variant));

            // The joined maps are used only in the log lines below, for example "0,1600,3200,...".
            string stepMapD1 = string.Join(",", this.Dilution1.StepMap.Select(x => x.ToString()));
            string stepMapD2 = string.Join(",", this.Dilution2.StepMap.Select(x => x.ToString()));
            string stepMapPM = string.Join(",", this.PanelStepper.StepMap.Select(x => x.ToString()));
           

            Logger.Info("Step Map Dilution 1: " + stepMapD1);
            Logger.Info("Step Map Dilution 2: " + stepMapD2);
            Logger.Info("Step Map Panel Motor: " + stepMapPM);

            this.Outputs = new EvoOutputAggregate();
            // Only bank 2 entries become power outputs, each copied into a new Output with State
            // false, so every output starts off whatever the record says.
            devRecord.Outputs.Where(o => o.Bank == 2).Select(o => new Output { Wired = o.Wired, State = false, Name = o.Name, Bank = o.Bank, OtherWired = o.OtherWired }).ToList()
                .ForEach((o) => {
                    Logger.Info($"configured power output {o}");
                    this.Outputs.Outputs.Add(o);
                });

            if (!disablePressureGauge)
            {
                // Bank 5 entries become analog inputs with Value 0.
                devRecord.Outputs.Where(o => o.Bank == 5).Select(o => new AnalogInput { Wired = o.Wired, Value = 0, Name = o.Name }).ToList()
                    .ForEach((o) =>
                    {
                        Logger.Info($"configured analog input {o}");
                        this.Outputs.Inputs.Add(o);
                    });
            }
            else
            {
                Logger.Info($"pressure input ignored/disabled");
            }

            this.SeatAggregate = new EvoSeatAggregate(bindTarget) { DeviceSerial = devRecord.Serial, SkipSerialCheck = skipSerial };
            // PanelSelect drives the panel motor; its PanelIndexChanged event is subscribed
            // further down to keep CurrentPanel current.
            this.PanelSelect = new EvoPanelSelect(PanelStepper);
            this.PanelSelect.Setup(devRecord);
            // Keeps the record's dilution order when copying into the list handed to the
            // DilutionSystem.
            List<DilutionSetting> dilutions = new();
            foreach (var d in devRecord.Dilutions)
            {
                dilutions.Add(d);
                Logger.Debug("adding dilution " + d.Detail);
            }
            // The DilutionSystem constructor takes the concrete Evo aggregate, so Outputs is cast
            // back to it.
            EvoOutputAggregate? evo = this.Outputs as EvoOutputAggregate;
            if (evo == null)
            {
                throw new InvalidOperationException("EvoOut object expected.");
            }
            this.DilutionSystem = new(dilutions, this.Dilution1, this.Dilution2, evo)
            {
                StageDelay = devRecord.StageDelay,
                PWMBlank = devRecord.PWMBlank,
                Stage29Valve = devRecord.Stage29Valve
            };
            /*
             * wire things up
             */
            this.CommandQueue.ActorFeedback += OnActorFeedback;
            // Motors and outputs push their commands into the queue through Enqueue; Disconnect
            // removes these same handlers.
            this.Dilution1.CommandEvent += this.CommandQueue.Enqueue;
            this.Dilution2.CommandEvent += this.CommandQueue.Enqueue;
            this.PanelStepper.CommandEvent += this.CommandQueue.Enqueue;
            this.Outputs.CommandEvent += this.CommandQueue.Enqueue;
            // Assigned only after every actor is built, so an exception earlier in this method
            // leaves the previous MetaData in place.
            this.MetaData = devRecord;
            this.PanelSelect.PanelIndexChanged += this.OnPanelIndexChanged;
            // These five subscriptions are the full set of sources that reach the throttled
            // DeviceState event.
            this.CommandQueue.DeviceState += DeviceStateEvent;
            this.Dilution1.DeviceState += DeviceStateEvent;
            this.Dilution2.DeviceState += DeviceStateEvent;
            this.PanelStepper.DeviceState += DeviceStateEvent;
            this.SeatAggregate.DeviceState += DeviceStateEvent;
         }
        /// <summary>
        /// Unhooks the events and disposes the queue and seat aggregate. Any failure is logged and
        /// not rethrown, so if a step throws, the unhooking after it is skipped; the queue and seat
        /// aggregate are released all the same.
        /// </summary>
        public void Disconnect()
        {
            // Cleared first, so Status is false even if a later step throws.
            this.Status = false;
            try
            {
                Logger.Info("Disconnecting from device.");
                // Dilution1 is dereferenced without a null check. If ConfigureEvo never ran, this
                // line throws, and only the error log and the finally block run.
                this.Dilution1.CommandEvent -= this.CommandQueue.Enqueue;
                this.Dilution2.CommandEvent -= this.CommandQueue.Enqueue;
                this.PanelStepper!.CommandEvent -= this.CommandQueue.Enqueue;
                this.Outputs!.CommandEvent -= this.CommandQueue.Enqueue;
                this.CommandQueue.DeviceState -= DeviceStateEvent;
                this.Dilution1.DeviceState -= DeviceStateEvent;
                this.Dilution2.DeviceState -= DeviceStateEvent;
                this.PanelStepper.DeviceState -= DeviceStateEvent;
                this.SeatAggregate.DeviceState -= DeviceStateEvent;
                // Only DilutionSystem and Outputs are set to null; the motor, seat and
                // panel-select references stay set.
                DilutionSystem = null;
                Outputs = null;
                PanelSelect.PanelIndexChanged -= this.OnPanelIndexChanged;
                CommandQueue!.ActorFeedback -= OnActorFeedback;
            }
            catch (Exception ex)
            {
                Logger.Error("failed to dispose actors, " + ex.Message);
            }
            finally
            {
                // Null-conditional, because the queue and seats exist only after ConfigureEvo has
                // run.
                CommandQueue?.Dispose();
                this.SeatAggregate?.Dispose();
            }
          
        }
 
    }
}
