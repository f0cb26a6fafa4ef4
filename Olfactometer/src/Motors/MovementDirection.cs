/*
 * Rotation direction passed to IStepperMotor.MoveNext; JSON stores the member name rather than its
 * number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Olfactometer.Motors
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MovementDirection
    {
        /// <summary>
        /// cw
        /// </summary>
        Clockwise,
        /// <summary>
        /// ccw
        /// </summary>
        Counterclockwise
    }
}
