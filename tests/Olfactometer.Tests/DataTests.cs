/*
 * Checks the data layer without a board: reading a device record from JSON, parsing a calibration,
 * building a dilution system's single and dual mask sets from it, and the value rules of seat
 * mappings and dilution settings. The helper builds each dilution system with a PWM output, an
 * 8-step descriptor and blank PWM 11, so every expected PWM value traces back to these inputs.
 */
using Newtonsoft.Json;
using Olfactometer.Data;
using Olfactometer.Evo;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;
using Xunit;

namespace Olfactometer.Tests;

public class DataTests
{
    [Fact]
    public void DeviceRecordReadsFromJsonWithVariantFromType()
    {
        var json = "{\"Address\":\"127.0.0.1\",\"Type\":\"tO8 evolution\",\"Serial\":\"S1\"," +
                   "\"Outputs\":[{\"Name\":\"MainValve\",\"Wired\":3,\"Bank\":2,\"OtherWired\":[4,5]}]," +
                   "\"Dilutions\":[{\"ID\":7,\"M1\":1,\"M2\":2,\"Value\":9.5}]}";
        // Type selects the Variant. PanelCount and PanelPortVersion are absent from this JSON, so
        // 6 and 2 are their defaults.
        var record = JsonConvert.DeserializeObject<DeviceRecord>(json);

        Assert.Equal(Data.DeviceVariant.EvoEight, record.Variant);
        Assert.Equal(new List<int> { 4, 5 }, record.Outputs[0].OtherWired);
        Assert.Equal(0, record.Dilutions[0].Value); // Value is not read from JSON
        Assert.Equal(6, record.PanelCount);
        Assert.Equal(2, record.PanelPortVersion);

        record.Type = DeviceRecord.EvolutionEightSeatTypeString;
        Assert.Equal(Data.DeviceVariant.EvolutionEightSeat, record.Variant);
        // A type string the record does not know, or a null one, gives Unknown.
        record.Type = "Evo";
        Assert.Equal(Data.DeviceVariant.Unknown, record.Variant);
        record.Type = null;
        Assert.Equal(Data.DeviceVariant.Unknown, record.Variant);
    }

    [Fact]
    public void CalibrationParsingLetsTheLastDuplicateWinAndNeedsACalibration()
    {
        var model = new DeviceModel
        {
            Serial_No = "S1",
            Calibration = new CalibrationSet { Json_Data = "[{\"id\":3,\"value1\":1.5,\"value2\":2.5,\"pwmOneMask\":40},{\"id\":3,\"value1\":4.0,\"value2\":-1}]" }
        };

        // Both entries have id 3 and the second wins, so Value1 is 4.0 and PWMOneMask is null
        // because that entry has none.
        var parsed = model.ParseCalibration();

        Assert.Single(parsed);
        Assert.Equal(4.0, parsed[3].Value1);
        Assert.Null(parsed[3].PWMOneMask);
        // A model without a calibration set throws rather than returning an empty result.
        Assert.Throws<InvalidOperationException>(() => new DeviceModel().ParseCalibration());
    }

    private static DilutionSystem NewDilutionSystem(params DilutionSetting[] known)
    {
        // Resolution 12800 over 8 steps is 1600 microsteps per step.
        var descriptor = new EvoJsonMotorDescriptor { Name = "m", Wired = 0, Resolution = 12800, Steps = 8 };
        var outputs = new EvoOutputAggregate();
        outputs.Outputs.Add(new Output { Name = StandardOutputNames.PWM, Wired = 7, Bank = 2 });
        // The blank stage gets PWMBlank 11 unless the calibration gives it a PWM in both masks.
        return new DilutionSystem(known.ToList(), new EvoMotorBase { Descriptor = descriptor }, new EvoMotorBase { Descriptor = descriptor }, outputs) { PWMBlank = 11 };
    }

    [Fact]
    public void FromRealDataBuildsMaskSetsWithBlankAndSwitchSetSelectsThem()
    {
        // The third argument is the ID, so the known IDs are 0, 5 and 6. Calibration id 99 matches
        // none of them.
        var ds = NewDilutionSystem(new DilutionSetting(0, 0, 0), new DilutionSetting(1, 2, 5), new DilutionSetting(3, 4, 6));
        var model = new DeviceModel { Calibration = new CalibrationSet { Json_Data =
            "[{\"id\":5,\"value1\":1.25,\"value2\":-1,\"pwmOneMask\":30},{\"id\":6,\"value1\":2,\"value2\":3,\"pwmTwoMask\":60},{\"id\":99,\"value1\":1,\"value2\":1}]" } };

        ds.FromRealData(model.ParseCalibration(), new Dictionary<string, IEnumerable<PerMethodSingleCalibration>>
        {
            ["triangle"] = new[] { new PerMethodSingleCalibration { ID = 6, Value = 8, PWM = 70 } }
        });

        Assert.True(ds.HasPWMSupport);
        Assert.Equal(new[] { 0, 5, 6 }, ds.Dilutions.Select(d => d.ID));
        // In the single mask set the blank takes PWMBlank 11, id 5 takes its pwmOneMask 30, and id
        // 99 is left out.
        Assert.Equal(11, ds.Dilutions[0].PWMValue);
        Assert.Equal(30, ds.Dilutions[1].PWMValue);
        Assert.False(ds.SingleMaskSet.ContainsKey(99));

        // Set 2 is the dual masks: id 5 has value2 -1 and drops out, while id 6 takes value2 3.
        ds.SwitchSet(2);
        Assert.Equal(new[] { 0, 6 }, ds.Dilutions.Select(d => d.ID));
        Assert.Equal(3.0, ds.Dilutions[1].Value);

        // A named method replaces the values with its own entries, giving id 6 PWM 70. A method
        // with no entries throws.
        ds.SwitchSet(1, "triangle");
        Assert.Equal(new[] { 0, 6 }, ds.Dilutions.Select(d => d.ID));
        Assert.Equal(70, ds.Dilutions[1].PWMValue);
        Assert.True(ds.HasSetForMethod("triangle"));
        Assert.Throws<ArgumentException>(() => ds.SwitchSet(1, "duo"));
    }

    [Fact]
    public void FromRealDataKeepsCalibratedBlankOnlyWhenBothMasksHaveIt()
    {
        var ds = NewDilutionSystem(new DilutionSetting(0, 0, 0));
        ds.FromRealData(new Dictionary<int, Data.SingleCalibration> { [0] = new Data.SingleCalibration { Id = 0, Value1 = 0, Value2 = 0, PWMOneMask = 5, PWMTwoMask = 6 } });
        // With a PWM in both masks, the blank keeps 5 and 6.
        Assert.Equal(5, ds.SingleMaskSet[0].PWMValue);
        Assert.Equal(6, ds.DualMaskSet[0].PWMValue);

        // With value2 -1 and only a one-mask PWM, the blank falls back to 11 and both sets hold
        // the same blank object.
        ds.FromRealData(new Dictionary<int, Data.SingleCalibration> { [0] = new Data.SingleCalibration { Id = 0, Value1 = 0, Value2 = -1, PWMOneMask = 5 } });
        Assert.Equal(11, ds.SingleMaskSet[0].PWMValue);
        Assert.Same(ds.SingleMaskSet[0], ds.DualMaskSet[0]);
    }

    [Fact]
    public void PanelMotorMappingRules()
    {
        // As the asserts read them: sample seat 2, reference seat 3, motor position 4, extra
        // sample seat 6 and extra reference seat 7.
        var mapping = new PanelMotorMapping(2, 3, 4, new List<int> { 6 }, new List<int> { 7 });

        Assert.True(mapping.Valid);
        Assert.False(new PanelMotorMapping().Valid);
        // Inverting over 6 positions swaps sample and reference and turns position 4 into 1.
        Assert.Equal(new PanelMotorMapping(3, 2, 1), mapping.Inverted(6));
        // The sample seat comes first with its extras, then the reference seat with its extras.
        Assert.Equal(new List<int> { 2, 6, 3, 7 }, mapping.AllSeatsWithPresentationOfType(PresentationType.Sample | PresentationType.Reference));
        Assert.Empty(mapping.AllSeatsWithPresentationOfType(PresentationType.Blank));
        // Seats 2 and 3 form pair 1, while seats 8 and 9 give -1.
        Assert.Equal(1, mapping.ZeroBasedSeatPair);
        Assert.Equal(-1, new PanelMotorMapping(8, 9, 0).ZeroBasedSeatPair);
    }

    [Fact]
    public void DilutionSettingRules()
    {
        // ID 0 makes the setting blank. Equality here ignores the first two arguments and Value:
        // (5,5,0) is equal, (1,2,3) is not.
        var setting = new DilutionSetting(1, 2, 0) { Value = 2.45 };

        Assert.True(setting.IsBlank);
        Assert.Equal(new DilutionSetting(5, 5, 0), setting);
        Assert.NotEqual(new DilutionSetting(1, 2, 3), setting);
        // 2.45 prints with one decimal as 2.5. Once set, a raw string replaces it.
        Assert.Equal("2.5", setting.ToString());
        setting.AsRawString = "raw";
        Assert.Equal("raw", setting.ToString());
        // Value is kept out of JSON in both directions, matching the record test above.
        Assert.DoesNotContain("Value", JsonConvert.SerializeObject(setting));
    }
}
