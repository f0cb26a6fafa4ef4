/*
 * Identifies which of the three motors an actor drives; the enum is byte-backed and stored by name
 * in JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Olfactometer.Motors
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MotorType : byte
    {
        Dilution1 = 0,
        Dilution2 = 1,
        Panel = 2
    }
}
