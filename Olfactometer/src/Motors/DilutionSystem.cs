/*
 * Drives two dilution stepper motors, and optionally a PWM output, to the settings of a selected
 * dilution id. FromRealData builds single-mask, dual-mask and per-method calibration tables keyed
 * by dilution id, then calls SwitchSet(1). SwitchSet picks one table and writes its values and PWM
 * into the matching KnownDilutionSettings objects, which then form Dilutions. SetDilution accepts
 * only entries of Dilutions, so until SwitchSet has run the id overload logs an unknown dilution.
 * DriveTo sets the PWM, moves both motors (optionally delaying one of them by StageDelay) and
 * switches the Stage29Valve output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Olfactometer.Data;
using Olfactometer.Evo;
using Olfactometer.PowerOutputs;
using log4net;

namespace Olfactometer.Motors;

public class DilutionSystem
{
    /// <summary>
    /// Set only by SwitchSet; holds the same objects as KnownDilutionSettings, filtered to the ids
    /// present in the active calibration table. Null before the first SwitchSet.
    /// </summary>
    public List<DilutionSetting> Dilutions { get; private set; }
    /// <summary>
    /// Held by reference from the constructor; SwitchSet overwrites Value and PWMValue of its
    /// entries in place, so callers sharing this list see the active calibration.
    /// </summary>
    public List<DilutionSetting> KnownDilutionSettings { get; }

    /// <summary>
    /// Filled by FromRealData from entries whose Value1 is non-negative, with PWMOneMask or 0.
    /// </summary>
    public readonly Dictionary<int, DilutionSetting> SingleMaskSet =
        new Dictionary<int, DilutionSetting>();

    /// <summary>
    /// Filled by FromRealData from entries whose Value2 is non-negative, with PWMTwoMask or 0.
    /// </summary>
    public readonly Dictionary<int, DilutionSetting> DualMaskSet =
        new Dictionary<int, DilutionSetting>();

    /// <summary>
    /// Keyed by method name; each table is keyed by dilution id and always holds a blank at id 0.
    /// </summary>
    public readonly Dictionary<string, Dictionary<int, DilutionSetting>> PerMethodSets =
        new Dictionary<string, Dictionary<int, DilutionSetting>>();
    /// <summary>
    /// PWM given to the artificial blank at id 0; FromRealData reads it, so it must be set before
    /// that call.
    /// </summary>
    public int PWMBlank { get; set; }

    /// <summary>
    /// Delay in milliseconds passed to Task.Delay; zero or less disables the delayed stage.
    /// </summary>
    public int StageDelay { get; set; }
    /// <summary>
    /// Cancelled by the next dilution, so a delayed stage that has not moved yet is dropped.
    /// </summary>
    private CancellationTokenSource _delayedStage = new CancellationTokenSource();
    private IStepperMotor DilutionMotor1 { get; }
    private IStepperMotor DilutionMotor2 { get; }
    
    /// <summary>
    /// Any method loaded by FromRealData has at least its blank, so this is true for every loaded
    /// method name.
    /// </summary>
    public bool HasSetForMethod(string specialCalibrationName) => PerMethodSets.TryGetValue(specialCalibrationName, out var set) && set.Count > 0;

    private EvoOutputAggregate Outputs { get; set; }
    /// <summary>
    /// Stays -1 when no PWM output exists; DriveTo and HasPWMSupport test for a non-negative value.
    /// </summary>
    private int PWMWired { get; } = -1;

    public DilutionSystem(List<DilutionSetting> dilutions, IStepperMotor dm1, IStepperMotor dm2,
        EvoOutputAggregate outputs)
    {
        KnownDilutionSettings = dilutions;

        DilutionMotor1 = dm1;
        DilutionMotor2 = dm2;
        Outputs = outputs;

        if (Outputs.GetOutputByName(StandardOutputNames.PWM, out var output))
        {
            PWMWired = output;
            Logger.Info($"Dilution System with PWM-Out {PWMWired}");
        }
        else
        {
            Logger.Info("No outputs provided. (No PWM Support)");
        }
    }

    /// <summary>
    /// Name of an output that DriveTo switches on only while dilution id 29 is set, and off for
    /// every other id.
    /// </summary>
    public string Stage29Valve { get; set; }

    public void SetDilution(int dilutionId, bool absolute = true)
    {
        var ds = Dilutions?.FirstOrDefault(d => d.ID == dilutionId);
        if (ds != null)
        {
            DriveTo(ds, absolute);
        }
        else
        {
            Logger.Error($"Unknown dilution requested {dilutionId}");
        }
    }

    public void SetDilution(DilutionSetting dilutionSetting, bool absolute = true)
    {
        if (Dilutions.Contains(dilutionSetting))
        {
            DriveTo(dilutionSetting, absolute);
        }
        else
        {
            Logger.Error($"Unknown dilution requested {dilutionSetting}");
        }
    }

    public void SetToBlank(bool absolute = true)
    {
        // Id 0 is the blank that FromRealData adds to every table unless both mask tables already
        // hold one.
        SetDilution(0, absolute);
    }

    private void DriveTo(DilutionSetting setting, bool absolute)
    {
        Logger.Info($"Setting dilution {setting.Detail}, with Delay {StageDelay}," +
                    $" M1-Delay {setting.DelayFirstStage}, M2-Delay {setting.DelaySecondStage}");
        // Cancelling the previous source drops a delayed stage still waiting; the lambdas capture
        // the local stage, so each checks only its own token.
        _delayedStage.Cancel();
        var stage = _delayedStage = new CancellationTokenSource();
        // PWM is set only when both the setting's value and the output index are non-negative;
        // LastSetPWM then reports the value.
        if (setting.PWMValue >= 0 && PWMWired >= 0)
        {
            Outputs.SetPWM(PWMWired, setting.PWMValue);
            LastSetPWM?.Invoke(this, setting.PWMValue);
            Logger.Info($"DilutionSystem: adjust pwm to {setting.PWMValue}");
        }

        // When both delay flags are set, the DelayFirstStage branch runs, so only DilutionMotor1
        // waits and DilutionMotor2 moves at once.
        if ((setting.DelayFirstStage || setting.DelaySecondStage) && StageDelay > 0)
        {
            Logger.Debug(
                $"Delaying Stage One: {setting.DelayFirstStage} Two: {setting.DelaySecondStage} by {StageDelay}");
            if (setting.DelayFirstStage)
            {
                // Started without being awaited, so DriveTo returns before the delayed move is
                // issued; a dilution set meanwhile drops it.
                new Task(async () =>
                {
                    await Task.Delay(StageDelay);
                    if (stage.IsCancellationRequested) return;
                    if (absolute) DilutionMotor1.MoveTo(setting.M1);
                    else
                        DilutionMotor1.MoveToRelative(setting.M1);
                }).Start();

                // The undelayed motor is moved right away, while the task above is still waiting.
                if (absolute)
                    DilutionMotor2.MoveTo(setting.M2);
                else
                    DilutionMotor2.MoveToRelative(setting.M2);
            }
            else
            {
                // Reached only when DelaySecondStage alone is set: DilutionMotor2 waits and
                // DilutionMotor1 moves at once.
                new Task(async () =>
                {
                    await Task.Delay(StageDelay);
                    if (stage.IsCancellationRequested) return;
                    if (absolute)
                        DilutionMotor2.MoveTo(setting.M2);
                    else
                        DilutionMotor2.MoveToRelative(setting.M2);
                }).Start();

                if (absolute)
                    DilutionMotor1.MoveTo(setting.M1);
                else
                    DilutionMotor1.MoveToRelative(setting.M1);
            }
        }
        else if (absolute)
        {
            DilutionMotor1.MoveTo(setting.M1);
            DilutionMotor2.MoveTo(setting.M2);
        }
        else
        {
            DilutionMotor1.MoveToRelative(setting.M1);
            DilutionMotor2.MoveToRelative(setting.M2);
        }

        // Skipped when no valve name is set or no output of that name exists.
        if (!string.IsNullOrEmpty(Stage29Valve))
        {
            if (Outputs.GetOutputByName(Stage29Valve, out var output))
            {
                Outputs.SetOutput(output, setting.ID == 29);
            }
        }
    }

    public bool HasPWMSupport => PWMWired >= 0;

    public event EventHandler<int> LastSetPWM;

    /// <summary>
    /// All three tables are cleared first, so each call replaces any earlier calibration.
    /// </summary>
    public void FromRealData(Dictionary<int, Data.SingleCalibration> calibSet,
        Dictionary<string, IEnumerable<PerMethodSingleCalibration>> perMethodSets = null)
    {
        SingleMaskSet.Clear();
        DualMaskSet.Clear();
        PerMethodSets.Clear();

        foreach (var key in calibSet.Keys)
        {
            // Keys not among KnownDilutionSettings are skipped; the stored entries take their ID
            // from the calibration's Id, not from the key.
            var ds = KnownDilutionSettings.FirstOrDefault(x => x.ID == key);
            if (ds == null)
            {
                Logger.Error("setting calibration values, unknown dilution id requested");
                continue;
            }

            // A negative value leaves that mask without the id: Value1 -1 and Value2 0.4 put the
            // id only into DualMaskSet.
            if (calibSet[key].Value1 >= 0)
            {
                SingleMaskSet[key] = new DilutionSetting
                {
                    ID = calibSet[key].Id,
                    Value = calibSet[key].Value1,
                    PWMValue = calibSet[key].PWMOneMask ?? 0
                };
            }

            if (calibSet[key].Value2 >= 0)
            {
                DualMaskSet[key] = new DilutionSetting
                {
                    ID = calibSet[key].Id,
                    Value = calibSet[key].Value2,
                    PWMValue = calibSet[key].PWMTwoMask ?? 0
                };
            }
        }

        // If only one table holds id 0, both get the same new blank, replacing the existing one.
        if (SingleMaskSet.ContainsKey(0) && DualMaskSet.ContainsKey(0))
        {
            Logger.Info(
                $"setting calibration values, ID 0 already present, using PWM {SingleMaskSet[0].PWMValue} {DualMaskSet[0].PWMValue}");
        }
        else
        {
            SingleMaskSet[0] = DualMaskSet[0] = new DilutionSetting { Value = 0, PWMValue = PWMBlank, ID = 0 };
        }

        foreach (var sms in SingleMaskSet)
        {
            Logger.Debug(
                $"SingleMask: ID={sms.Key} -> V={sms.Value.Value},PWM={sms.Value.PWMValue}");
        }

        foreach (var dms in DualMaskSet)
        {
            Logger.Debug(
                $"DualMask: ID={dms.Key} -> V={dms.Value.Value},PWM={dms.Value.PWMValue}");
        }

        // Activates the single-mask table before the per-method tables are rebuilt.
        SwitchSet(1);

        if (perMethodSets != null)
        {
            foreach (var method in perMethodSets)
            {
                var singleSet = new Dictionary<int, DilutionSetting>();
                foreach (var entry in method.Value)
                {
                    // A repeated ID within one method overwrites the earlier entry.
                    singleSet[entry.ID] = new DilutionSetting { ID = entry.ID, Value = entry.Value, PWMValue = entry.PWM ?? 0 };
                }
                // The table is stored by reference, so the blank added on the next line still ends
                // up in it.
                PerMethodSets.Add(method.Key, singleSet);
                // add artificial blank, immer null, nicht testen sondern einfach setzen.
                singleSet[0] = new DilutionSetting { Value = 0, PWMValue = PWMBlank, ID = 0 };
                Logger.Info($"adding special calibration for method {method.Key} with {singleSet.Count} steps. (including artificial blank)");
            }
        }
    }

    /// <summary>
    /// A non-empty method name takes precedence over num and throws ArgumentException if no table
    /// exists for it; otherwise num 1 selects SingleMaskSet and any other number DualMaskSet.
    /// </summary>
    public void SwitchSet(int num, string methodSpecificSetName = null)
    {
        var calibrationSet = SingleMaskSet;
        Logger.Info($"Switching dilution set to {num}, requested special method is {methodSpecificSetName}");

        if (string.IsNullOrEmpty(methodSpecificSetName))
        {
            calibrationSet = num == 1 ? SingleMaskSet : DualMaskSet;
        }
        else
        {
            if (!PerMethodSets.TryGetValue(methodSpecificSetName, out calibrationSet))
            {
                throw new ArgumentException("Requested calibration set not present for method " +
                                            methodSpecificSetName);
            }
        }

        // The List constructor enumerates the Select at once, so the writes happen here. With
        // known ids 0, 1, 2 and a table holding 0 and 2, Dilutions holds 0 and 2 with new values,
        // while 1 keeps its old values but can no longer be set.
        Dilutions = new List<DilutionSetting>(KnownDilutionSettings.Where(x => calibrationSet.ContainsKey(x.ID))
            .Select(x =>
            {
                x.Value = calibrationSet[x.ID].Value;
                x.PWMValue = calibrationSet[x.ID].PWMValue;
                return x;
            }));

        foreach (var ds in Dilutions)
        {
            Logger.Debug($"{ds.Detail} v={ds}");
        }
    }

    private static readonly ILog Logger = LogManager.GetLogger(typeof(DilutionSystem));
}
