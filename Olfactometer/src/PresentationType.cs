/*
 * Flags enum with power-of-two values, so types can be combined; for example, Blank | Sample is 3.
 */
namespace Olfactometer
{
    [Flags]
    public enum PresentationType
    {
        Blank = 1, Sample = 2, Reference = 4
    }
}
