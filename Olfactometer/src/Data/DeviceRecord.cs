using System.Collections.Generic;
using Olfactometer.PowerOutputs;
using Newtonsoft.Json;
using Olfactometer.Motors;
using System;

namespace Olfactometer.Data;

public class DeviceRecord
{
    /// <summary>
    /// Not serialized. Set at runtime only.
    /// </summary>
    [JsonIgnore]
    public bool IsVirtualDevice { get; set; }
    public const string EvolutionTypeString = "Evolution";
    public const string TO8EvolutionTypeString = "TO8 Evolution";
    public const string TO9EvolutionTypeString = "TO9 Evolution";
    public const string EvolutionEightSeatTypeString = "Evolution 8-Seat";

    /// <summary>
    /// Address of the device
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// Descriptor of first dilution motor
    /// </summary>
    public EvoJsonMotorDescriptor Dilution1 { get; set; }

    /// <summary>
    /// Descriptor of second dilution motor
    /// </summary>
    public EvoJsonMotorDescriptor Dilution2 { get; set; }

    /// <summary>
    /// Descriptor of panels motor
    /// </summary>
    public EvoJsonMotorDescriptor PanelStepper { get; set; }

    /// <summary>
    /// list of valve outputs to be set prior to olfa use
    /// </summary>
    public List<Output> Outputs { get; init; } = new();

    /// <summary>
    /// delay between motor moves of dilution motors
    /// </summary>
    public int StageDelay { get; set; }

    /// <summary>
    /// Name of the output that DilutionSystem switches on for dilution ID 29 and off for all other
    /// IDs.
    /// </summary>
    public string Stage29Valve { get; set; }

    /// <summary>
    /// PWM value for the blank entry ID 0 that DilutionSystem adds to calibration sets.
    /// </summary>
    public int PWMBlank { get; set; }

    /// <summary>
    /// List of Dilution Settings for Calibration
    /// </summary>
    public List<DilutionSetting> Dilutions { get; init; } = new();
    
    /// <summary>
    /// Amount of Panels driven by the app
    /// </summary>
    public int PanelCount { get; set; } = 6;

    /// <summary>
    /// the serial number of the device
    /// </summary>
    public string Serial { get; set; } = string.Empty;

    /// <summary>
    /// How many masks to use
    /// </summary>
    public int MaskCount { get; set; } = 2;

    /// <summary>
    /// the type of the device according to the evo api
    /// </summary>
    public string Type { get; set; } = EvolutionTypeString;
    
    /// <summary>
    /// The attribute and the initializer should stay equal, so serialized defaults match new
    /// records.
    /// </summary>
    [System.ComponentModel.DefaultValue(2)]
    public int PanelPortVersion { get; set; } = 2;

    /// <summary>
    /// Compares case-insensitively. A null or unmatched Type gives Unknown.
    /// </summary>
    public DeviceVariant Variant
    {
        get
        {
            if (Type == null) return DeviceVariant.Unknown;
            if (Type.Equals(EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceVariant.Evolution;
            }
            if (Type.Equals(TO8EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceVariant.EvoEight;
            }

            if (Type.Equals(EvolutionEightSeatTypeString, StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceVariant.EvolutionEightSeat;
            }
            if (Type.Equals(TO9EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceVariant.EvoNine;
            }
        
            return DeviceVariant.Unknown;

        }
    }

    public bool SafeShutdownEnabled { get; set; }
    public override string ToString()
    {
        return $"{Type} ({Serial}, {Address})";
    }
}
