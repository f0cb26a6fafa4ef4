/*
 * Pairs a calibration ID with two values and two optional PWM masks, read and written under
 * lower-camel JSON keys. ToString gives "4 -> 1.5/2" for ID 4, Value1 1.5 and Value2 2.
 */
using Newtonsoft.Json;

namespace Olfactometer
{
    public class SingleCalibration
    {
        [JsonProperty("id")]
        public int ID { get; set; }

        [JsonProperty("value1")]
        public double Value1 { get; set; }

        [JsonProperty("value2")]
        public double Value2 { get; set; }

        [JsonProperty("pwmOneMask")]
        public int? PWMOneMask { get; set; }

        [JsonProperty("pwmTwoMask")]
        public int? PWMTwoMask { get; set; }

        public override string ToString()
        {
            return string.Format("{0} -> {1}/{2}", ID, Value1, Value2);
        }
    }
}
