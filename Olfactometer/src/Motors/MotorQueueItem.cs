using Olfactometer.Networking;

namespace Olfactometer.Motors
{
    /// <summary>
    /// an item in the command queue of a motor
    /// </summary>
    public class MotorQueueItem
    {
        /// <summary>
        /// the target micro step
        /// </summary>
        public int TargetMicro { get; set; }

        /// <summary>
        /// the command to execute
        /// </summary>
        public TMCLCommand Command { get; set; }

        /// <summary>
        /// Shows only the target position, not the command.
        /// </summary>
        public override string ToString()
        {
            return $"[Micro-Step {TargetMicro}]";
        }
    }
}
