/*
 * Contract for a stepper motor actor. It reports its position and holds a list of target step
 * positions, and it moves absolutely, relatively or to the next panel mapping. It raises command,
 * state and status events.
 */
using Olfactometer.Base;
using Olfactometer.Evo;

namespace Olfactometer.Motors
{
    public interface IStepperMotor : IActor, IDeviceStateSupplier
    {
        public int PositionSteps { get; }
  
        public bool EnableEncoder { get; set; }
        public int PositionMicroSteps { get; }
        public MotorType Type { get; set; }
        public int Resolution { get; }
        public int StepModulo { get; }
        /// <summary>
        /// Filled by Device.ConfigureEvo with absolute step positions, for example eight entries
        /// 1600 apart for each dilution motor.
        /// </summary>
        public List<int> StepMap { get; set; }
        public bool InvertFlow { get; }

        public void MoveTo(int step);
        public void MoveToRelative(int step);

        public PanelMotorMapping MoveNext(MovementDirection dir, IList<PanelMotorMapping> mappings, int panelIndex);

        public void SyncToHardware();

        event EventHandler<MotorStatusEventArgs> MotorStatusChanged;
    }
}
