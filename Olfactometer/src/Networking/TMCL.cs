/*
 * TMCL command identifiers sent in requests and status codes returned in replies, each carried as
 * a single byte.
 */
namespace Olfactometer.Networking
{
    public enum TMCLCommandId : byte
    {
        MotorStop = 3,
        MoveToPosition = 4,
        SetAxisParameter = 5,
        GetAxisParameter = 6,
        SetGlobalParameter = 9,
        GetGlobalParameter = 10,
        StoreGlobalParameter = 11,
        RestoreGlobalParameter = 12,
        RefSearch = 13,
        SetOutput = 14,
        GetOutput = 15,
        RequestFirmwareVersion = 136,
        RequestTargetReached = 138
    }

    public enum TMCLStatus : byte
    {
        /// <summary>
        /// Values 100 and 101 report success; values 1 to 6 report errors.
        /// </summary>
        Success = 100,
        CommandLoaded = 101,
        ChecksumError = 1,
        InvalidCommand = 2,
        TypeError = 3,
        InvalidValue = 4,
        EepromLocked = 5,
        CommandNotAvailable = 6,
    }
}
