using System.Collections.Generic;
using Olfactometer.Motors;

namespace Olfactometer
{
	/// <summary>
	/// To be able to raise CommandEvents (for the debug log)
	/// </summary>
	public interface IActor
	{
		event System.EventHandler<CommandEventArgs> CommandEvent;
	}

	/// <summary>
	/// To be able to register for device state events
	/// </summary>
	public interface IDeviceStateSupplier
	{
		event System.EventHandler<Base.DeviceStateEventArgs> DeviceState;
	}

    /// <summary>
    /// To be able to register for Evo Messages
    /// </summary>
    public interface IEvoMessageProvider
    {
        event System.EventHandler<EvoMessageEventArgs> EvoMessageEvent;
    }

    /// <summary>
    /// Defines a stepper motor on the olfactometer
    /// </summary>
    public interface IStepperMotor : IActor
    {
        /// <summary>
        /// current position
        /// </summary>
        int PositionSteps { get; }

        /// <summary>
        /// the motor type
        /// </summary>
        MotorType Type { get; set; }

        /// <summary>
        /// The microsteps per step resolution, this shouldnt be required may be computed from <see cref="StepMap"/>
        /// </summary>
        int Resolution { get; }

        /// <summary>
        /// Ther modulo of the motor, i.e how many seps it has
        /// </summary>
        int StepModulo { get; }

        /// <summary>
        /// Maps logical position to physical step places, we assume that the resolution is always constant, so this is kind of superflous
        /// </summary>
        List<int> StepMap { get; set; }

        /// <summary>
        /// Does this motor revert the flowdirection
        /// </summary>
        bool InvertFlow { get; set; }

        /// <summary>
        /// Moves directly to the stpeped (logical)
        /// </summary>
        /// <param name="step"></param>
        void MoveTo(int step);

        /// <summary>
        /// Main motion method, for motors of type panel this moves in panel jumps
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="mappings"></param>
        /// <param name="panelIndex"></param>
        /// <returns></returns>
        PanelMotorMapping MoveNext(MovementDirection dir, IList<PanelMotorMapping> mappings, int panelIndex);

        /// <summary>
        /// This syncs logical position to the real position on the motor. Do this after a slowdown, or invert. else we do not know where we are
        /// </summary>
        void SyncToHardware();

        /// <summary>
        /// Event to register to for status message, this is returned from the remote device
        /// </summary>
        event System.EventHandler<MotorStatusEventArgs> MotorStatusChanged;
    }
}
