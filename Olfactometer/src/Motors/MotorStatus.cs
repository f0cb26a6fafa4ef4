/*
 * Outcome of a motor operation: none yet, failed, succeeded, or still pending.
 */
namespace Olfactometer.Motors
{
    public enum MotorStatus
    {
        None, Failed, Success, Pending
    }
}
