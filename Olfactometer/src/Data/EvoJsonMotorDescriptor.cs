namespace Olfactometer.Data
{
    /// <summary>
    /// describes a motor
    /// </summary>
    public class EvoJsonMotorDescriptor
    {
        /// <summary>
        /// the name of the motor
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// the port the motor is wired to
        /// </summary>
        public int Wired { get; set; }
        
        /// <summary>
        /// the resolution of the motor
        /// </summary>
        public int Resolution { get; set; }

        /// <summary>
        /// the number of steps in one revolution of the motor
        /// </summary>
        public int Steps { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return Name;
        }

    }
}
