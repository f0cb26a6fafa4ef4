/*
 * JSON stores variants by name; Device.ConfigureEvo accepts every variant except Unknown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Olfactometer.Data
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeviceVariant
    {
        Evolution=1,EvoEight=2,EvoNine=3, EvolutionEightSeat=4, Unknown=9999
    }
}
