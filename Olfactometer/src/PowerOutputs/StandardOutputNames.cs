/*
 * Fixed name strings for the device's outputs and inputs, kept in one place so code refers to them
 * without repeating literals.
 */
namespace Olfactometer.PowerOutputs
{
    public static class StandardOutputNames
    {
        public const string MainValve = "MainValve";
        public const string ExtraValve = "ExtraValve";
        public const string FlushValve = "FlushValve";
        public const string Heating = "Heating";
        public const string PWM = "PWM";
        public const string Pressure = "Pressure";
    }
}
