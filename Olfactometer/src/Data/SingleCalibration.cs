using Newtonsoft.Json;

namespace Olfactometer.Data;

/// <summary>
/// holds the calibration value and relative mass flow control for one dilution setting
/// </summary>
public class SingleCalibration
{
    /// <summary>
    /// the id of the dilution setting
    /// </summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>
    /// the sample value
    /// </summary>
    [JsonProperty("value1")]
    public double Value1 { get; set; }

    /// <summary>
    /// the reference value
    /// </summary>
    [JsonProperty("value2")]
    public double Value2 { get; set; }

    /// <summary>
    /// Null becomes PWM 0 in DilutionSystem. A negative Value1 or Value2 keeps this ID out of that
    /// mask's set.
    /// </summary>
    [JsonProperty("pwmOneMask")]
    public int? PWMOneMask { get; set; }

    [JsonProperty("pwmTwoMask")]
    public int? PWMTwoMask { get; set; }

    public override string ToString()
    {
        return $"{Id} -> {Value1}/{Value2}";
    }
}
