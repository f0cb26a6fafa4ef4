/*
 * Describes one panel motor position: the seat that gets the sample, the seat that gets the
 * reference, and optional further seats for each. The parameterized constructor yields a Valid
 * mapping; the parameterless one yields an invalid placeholder. Equality compares motor position
 * and the two main seats only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Olfactometer.Data;

namespace Olfactometer.Motors;

public class PanelMotorMapping : IEquatable<PanelMotorMapping>
{
    public int SampleAtSeat { get; set; }
    public List<int> FurtherSampleSeats { get; set; }
    public int ReferenceAtSeat { get; set; }
    public List<int> FurtherReferenceSeats { get; set; }
    /// <summary>
    /// Each flag adds its main seat and then any further seats; with both flags, sample seats come
    /// before reference seats.
    /// </summary>
    public List<int> AllSeatsWithPresentationOfType(PresentationType presentationType)
    {
        var allSeats = new List<int>(4);
        if (presentationType.HasFlag(PresentationType.Sample))
        {
            allSeats.Add(SampleAtSeat);
            if (FurtherSampleSeats != null && FurtherSampleSeats.Count > 0)
            {
                allSeats.AddRange(FurtherSampleSeats);
            }
        }

        if (presentationType.HasFlag(PresentationType.Reference))
        {
            allSeats.Add(ReferenceAtSeat);
            if (FurtherReferenceSeats != null && FurtherReferenceSeats.Count > 0)
            {
                allSeats.AddRange(FurtherReferenceSeats);
            }
        }

        return allSeats;
    }
    public int MotorPosition { get; set; }
    /// <summary>
    /// Seats 0 to 7 pair up two by two, so sample seat 5 gives 2; any other seat gives -1.
    /// </summary>
    public int ZeroBasedSeatPair
    {
        get
        {
            return SampleAtSeat switch
            {
                0 or 1 => 0,
                2 or 3 => 1,
                4 or 5 => 2,
                6 or 7 => 3,
                _ => -1
            };
        }
    }

    public bool Valid { get; set; }

    public PanelMotorMapping(int sample, int reference, int motor,
        List<int> furtherSampleSeats = null, List<int> furtherReferenceSeats = null)
    {
        SampleAtSeat = sample;
        ReferenceAtSeat = reference;
        MotorPosition = motor;
        FurtherSampleSeats = furtherSampleSeats;
        FurtherReferenceSeats = furtherReferenceSeats;
        Valid = true;
    }

    public PanelMotorMapping()
    {
        Valid = false;
    }

    /// <summary>
    /// Swaps sample and reference and shifts by half a revolution: with 8 segments, position 6
    /// becomes (6 + 4) % 8 = 2. Further seats are not copied.
    /// </summary>
    public PanelMotorMapping Inverted(int segments)
    {
        var diff = segments / 2;
        return new PanelMotorMapping(ReferenceAtSeat, SampleAtSeat, (MotorPosition + diff) % segments);
    }

    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    public override string ToString()
    {
        return $"sample {SampleAtSeat} reference {ReferenceAtSeat} motor {MotorPosition}";
    }

    public bool Equals(PanelMotorMapping other)
    {
        if (other == null) return false;
        return other.MotorPosition == MotorPosition
               && other.SampleAtSeat == SampleAtSeat
               && other.ReferenceAtSeat == ReferenceAtSeat;
    }
}
