using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Olfactometer.Base;
using Olfactometer.Data;
using log4net;

namespace Olfactometer.Motors;

/// <summary>
/// Holds the panel index in step with the panel motor. The index changes only from motor feedback,
/// never when a move is requested.
/// </summary>
public abstract class PanelSelectBase
{
    protected readonly IStepperMotor PanelMotor;
    public event EventHandler<PanelIndexChangedEventArgs> PanelIndexChanged;

    protected readonly List<PanelMotorMapping> PanelMotorMappings = new();
    private readonly Random _rng = new();
    private int PanelIndex = 0;
    
    protected PanelSelectBase(IStepperMotor panelMotor)
    {
        PanelMotor = panelMotor;
        // Only a Success status updates the panel index. Other statuses leave it unchanged.
        PanelMotor.MotorStatusChanged += (sender, e) =>
        {
            if (e.Status == MotorStatus.Success)
            {
                AdjustExternal(e.Step);
            }
        };
    }

    protected virtual void OnPanelIndexChanged(PanelIndexChangedEventArgs e)
    {
        PanelIndexChanged?.Invoke(this, e);
    }

    /// <summary>
    /// returns a random mapping
    /// </summary>
    /// <returns>a new mapping</returns>
    public PanelMotorMapping GetRandomMapping()
    {
        // Only valid mappings are drawn from.
        var validMappings = PanelMotorMappings.Where(pmp => pmp.Valid).ToList();
        var randomIndex = _rng.Next(0, validMappings.Count);
        return validMappings[randomIndex];
    }

    public PanelMotorMapping GetMappingForSeat(int seat)
    {
        return PanelMotorMappings.FirstOrDefault(pmp =>
            pmp.Valid && (pmp.SampleAtSeat == seat || (pmp.FurtherSampleSeats?.Contains(seat) ?? false)));
    }
    /// <summary>
    /// moves the motor to the sample present at the seat
    /// </summary>
    /// <param name="seat">the seat at which the sample to the corresponding motor pos. id</param>
    /// <param name="moveReference">if true, moves to the mapping holding the reference at the seat</param>
    /// <returns>the used mapping object or null if the target was out of bounds</returns>
    public PanelMotorMapping MoveTo(int seat, bool moveReference = false)
    {
        if (PanelMotorMappings == null)
        {
            Logger.Warn("PanelMotorMapping is null!");
            return null;
        }

        // The first valid mapping wins if several list the same seat.
        var mapping =
            PanelMotorMappings.FirstOrDefault(pmp =>
                pmp.Valid && (pmp.SampleAtSeat == seat || (pmp.FurtherSampleSeats?.Contains(seat) ?? false)));
        var refMapping = PanelMotorMappings.FirstOrDefault(pmp =>
            pmp.Valid && (pmp.ReferenceAtSeat == seat || (pmp.FurtherReferenceSeats?.Contains(seat) ?? false)));
        var selected = moveReference ? refMapping : mapping;
        if (selected == null)
        {
            Logger.Error($"no panel select mapping for seat {seat}");
            return null;
        }

        PanelMotor.MoveTo(selected.MotorPosition);
        return selected;
    }

    /// <summary>
    /// move to a randomly selected mapping
    /// </summary>
    /// <returns>the used mapping object or null if the target was out of bounds</returns>
    public PanelMotorMapping MoveRandom()
    {
        // Draws from all mappings, including invalid ones. MoveTo then looks the seat up among
        // valid mappings only.
        var random = _rng.Next(0, PanelMotorMappings.Count);
        return MoveTo(PanelMotorMappings[random].SampleAtSeat);
    }

    ///<summary>
    ///returns the mapping next to the current panel index in the given direction,
    ///wrapping around at both ends of the mapping list
    ///</summary>
    public PanelMotorMapping PeekNext(MovementDirection dir)
    {
        var direction = dir == MovementDirection.Clockwise ? 1 : -1;
        // With 4 mappings at index 0 moving Counterclockwise, -1 % 4 = -1, corrected to 3.
        var nextIndex = (PanelIndex +  direction) % PanelMotorMappings.Count;

        if (nextIndex < 0)
        {
            nextIndex += PanelMotorMappings.Count;
        }
        return PanelMotorMappings[nextIndex];
    }

    /// <summary>
    /// move to the corresponding reference of a sample at seat
    /// </summary>
    /// <param name="seat">the seat at which the sample to the corresponding motor pos. id</param>
    /// <returns>the used mapping object or null if the target was out of bounds</returns>
    public PanelMotorMapping MoveReferenceTo(int seat)
    {
        return MoveTo(seat, true);
    }

    public PanelMotorMapping MoveBy(MovementDirection dir)
    {
        return PanelMotor.MoveNext(dir, PanelMotorMappings, PanelIndex);
    }

    /// <summary>
    /// Matches on the first mapping at that motor position.
    /// </summary>
    protected void AdjustExternal(int step)
    {
        var oldMapping = PanelMotorMappings[PanelIndex];
        var newMapping = PanelMotorMappings.FirstOrDefault(m => m.MotorPosition == step);
        if (newMapping == null)
        {
            Logger.Warn($"no unique matching panel mapping for motor pos {step}");
            // The placeholder mapping is not Valid. PanelIndex keeps its old value.
            OnPanelIndexChanged(new PanelIndexChangedEventArgs(new PanelMotorMapping { MotorPosition = step },
                oldMapping));
            return;
        }

        PanelIndex = PanelMotorMappings.IndexOf(newMapping);
        if (PanelIndex == -1) Logger.Error($"Invalid panel index requested {newMapping}");
        Logger.Info($"Adjusting panel index due to motor feedback {newMapping}");
        OnPanelIndexChanged(new PanelIndexChangedEventArgs(newMapping, oldMapping));
    }

    public abstract void Setup(DeviceRecord deviceRecord);

    protected static readonly ILog Logger = LogManager.GetLogger(typeof(PanelSelectBase));
}

public class PanelIndexChangedEventArgs : EventArgs
{
    public PanelMotorMapping NewPanelIndex { get; private set; }

    public PanelMotorMapping OldPanelIndex { get; private set; }

    public PanelIndexChangedEventArgs(PanelMotorMapping newMapping, PanelMotorMapping oldMapping)
    {
        NewPanelIndex = newMapping;
        OldPanelIndex = oldMapping;
    }
}
