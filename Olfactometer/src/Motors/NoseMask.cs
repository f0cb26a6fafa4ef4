/*
 * Nose mask choices: none, primary left, or right.
 */
namespace Olfactometer.Motors
{
    public enum NoseMask
    {
        None, PrimaryLeft, Right
    }
}
