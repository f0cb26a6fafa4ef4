using Newtonsoft.Json;

namespace Olfactometer.Data;

public class PerMethodSingleCalibration
{
    /// <summary>
    /// the id of the dilution setting
    /// </summary>
    public int ID { get; set; }

    /// <summary>
    /// the value
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// Null becomes PWM 0. An entry with ID 0 is replaced by the blank.
    /// </summary>
    public int? PWM { get; set; }
    
    public override string ToString()
    {
        return
            $"{nameof(PerMethodSingleCalibration)} Id={ID} Value={Value} PWM={PWM}";
    }
}
