namespace Olfactometer
{
	/// <summary>
	/// Allows for fast serialisation
	/// </summary>
	public enum MemoryLocation { RAM=0, EEPROM=1};

    /// <summary>
	/// The possible types of stepper motors on the olfactometer
	/// </summary>
	public enum MotorType : byte { Dilution1 = 0, Dilution2 = 1, Panel = 2};

    /// <summary>
    /// Pending is raised when a move starts; Success or Failed follow once feedback has been
    /// evaluated.
    /// </summary>
    public enum MotorStatus { None, Failed, Success, Pending };

    public enum MovementDirection {CW = 0, CCW = 1};

    /// <summary>
    /// Describes which nose should go to
    /// </summary>
    public enum NoseMask {None= 0, PrimaryLeft = 1, Right = 2}

    public enum DeviceStateSeverity {Informative , Warning, Fatal}

    /// <summary>
    /// Only EVOLUTION is matched by name in EvoPanelSelect.Setup; the 8-seat type is matched there
    /// by its display string.
    /// </summary>
    public enum DeviceVariant { EVOLUTION = 1, EVO_EIGHT = 2, UNKNOWN = 9999}
}
