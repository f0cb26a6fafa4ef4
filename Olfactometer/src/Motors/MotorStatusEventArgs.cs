using System;

namespace Olfactometer.Motors
{
    /// <summary>
    /// event args containing motor status information
    /// </summary>
    public class MotorStatusEventArgs : EventArgs
    {
        /// <summary>
        /// the motor
        /// </summary>
        public readonly MotorType Type;

        /// <summary>
        /// the step of the motor
        /// </summary>
        public readonly int Step;

        /// <summary>
        /// the micro step of the motor
        /// </summary>
        public readonly int MicroStep;
   
        /// <summary>
        /// the encoder value of the motor
        /// </summary>
        public readonly int Encoder;

        /// <summary>
        /// the status of the motor
        /// </summary>
        public readonly MotorStatus Status;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="type">the motor</param>
        /// <param name="step">the step of the motor</param>
        /// <param name="status">the status of the motor</param>
        /// <param name="microSteps">the micro step of the motor</param>
        /// <param name="encoder">the encoder</param>
        public MotorStatusEventArgs(MotorType type, int step, MotorStatus status, int microSteps = 0, int encoder = 0)
        {
            // The constructor takes status third and micro steps fourth, unlike the field order.
            // Keep callers' argument order in mind.
            Type = type;
            Step = step;
            MicroStep = microSteps;
            Encoder = encoder;
            Status = status;
        }
    }
}
