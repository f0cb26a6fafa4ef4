/*
 * Byte codes for the TMCL command IDs sent to the board and for the status values carried in its
 * replies.
 */
namespace Olfactometer
{
	public enum TMCL_COMMAND : byte
	{
		MOTOR_STOP = 3,
		MOVE_TO_POSITION = 4,
		SET_AXIS_PARAMETER = 5,
		GET_AXIS_PARAMETER = 6,
		SET_GLOBAL_PARAMETER = 9,
		GET_GLOBAL_PARAMETER = 10,
        STORE_GLOBAL_PARAMETER = 11,
        RESTORE_GLOBAL_PARAMETER = 12,
		REF_SEARCH = 13,
		SET_OUTPUT = 14,
		GET_OUTPUT = 15,
		REQUEST_FIRMWARE_VERSION = 0x88,
		REQUEST_TARGET_REACHED = 0x8A,
	}

	public enum TMCL_STATUS : byte
	{
		/// <summary>
		/// The two values from 100 up mark accepted commands; the low values name the kinds of
		/// error.
		/// </summary>
		SUCCESS = 100,
		COMMAND_LOADED = 101,
		CHECKSUM_ERROR = 1,
		INVALID_COMMAND = 2,
		TYPE_ERROR = 3,
		INVALID_VALUE = 4,
		EEPROM_LOCKED = 5,
		COMMAND_NOT_AVAILABLE = 6
	}
}
