using System;
using System.Collections.Generic;
using System.ComponentModel;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Networking;
using log4net;

namespace Olfactometer.Motors;

/// <summary>
/// a motor on an olfactometer
/// it can be in relative (step/revolution) and absolute encoder positions
/// </summary>
public abstract class MotorBase : IActor, INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields, so the setters can raise PropertyChanged.
    /// </summary>
    private int _positionMicroSteps;
    private int _encoderPosition;
    private int _positionSteps;

    /// <summary>
    /// the wired port of the motor
    /// </summary>
    public byte WiredTo => (byte)Descriptor.Wired;

    /// <summary>
    /// the name of the motor
    /// </summary>
    public string Name => Descriptor.Name;

    /// <summary>
    /// the amount of steps (or segments) in one revolution
    /// </summary>
    public int Segments => Descriptor.Steps;

    /// <summary>
    /// the resolution of the motor in micro steps
    /// </summary>
    public int Resolution => Descriptor.Resolution;

    /// <summary>
    /// the type of the motor
    /// </summary>
    public MotorType Type { get; set; }

    /// <summary>
    /// the descriptor
    /// </summary>
    public EvoJsonMotorDescriptor Descriptor { get; set; }

    /// <summary>
    /// raised upon motor status change
    /// </summary>
    public event EventHandler<MotorStatusEventArgs> MotorStatusChanged;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// the current step position (i.e. index)
    /// </summary>
    public int PositionSteps
    {
        // Setter raises PropertyChanged with the literal name, which must match the property if
        // renamed.
        get => _positionSteps;
        protected set
        {
            _positionSteps = value;
            OnPropertyChanged("PositionSteps");
        }
    }

    /// <summary>
    /// the current encoder value
    /// </summary>
    public int EncoderPosition
    {
        get => _encoderPosition;
        set
        {
            _encoderPosition = value;
            OnPropertyChanged("EncoderPosition");
        }
    }

    /// <summary>
    /// whether the motor's encoder is used
    /// </summary>
    public bool EnableEncoder { get; set; }

    /// <summary>
    /// the current target in micro steps
    /// </summary>
    protected int CurrentTargetMicrosteps { get; set; }

    /// <summary>
    /// the current position in micro steps
    /// </summary>
    public int PositionMicroSteps
    {
        get => _positionMicroSteps;
        protected set
        {
            _positionMicroSteps = value;
            OnPropertyChanged("PositionMicroSteps");
        }
    }

    /// <summary>
    /// the absolut index inside one revolution
    /// </summary>
    public int StepModulo
    {
        get
        {
            // C# % keeps the sign of the dividend. With 200 segments, step -1 gives -1, corrected
            // to 199.
            var mod = PositionSteps % Segments;
            // we want unsigned
            if (mod < 0) mod += Segments;
            return mod;
        }
    }

    /// <summary>
    /// move to the target step
    /// </summary>
    /// <param name="moveToStep">the target step</param>
    public abstract void MoveTo(int moveToStep);

    /// <inheritdoc />
    public override string ToString()
    {
        return $"{Enum.GetName(typeof(MotorType), Type)} Absolute Step {PositionSteps} Resolution: {Resolution}, Segments {Segments}";
    }

    /// <summary>
    /// calculate micro step from step at current resolution
    /// </summary>
    /// <param name="step">the step</param>
    /// <returns>the micro step according to the step</returns>
    protected int MicroFromStep(int step)
    {
        // Truncates toward zero. With Resolution 51200 and Segments 200, step 3 gives 768. With
        // Resolution 1000 and Segments 3, step 1 gives 333.33, truncated to 333.
        return (int)((double)Resolution / Segments * step);
    }

    /// <summary>
    /// calculate the step from a micro step at current resolution
    /// </summary>
    /// <param name="microstep">the micro step</param>
    /// <returns>the step</returns>
    protected int StepFromPosition(int microstep)
    {
        // Rounds instead of truncating, so 333 * 3 / 1000 = 0.999 maps back to step 1. The
        // midpoint 2.5 gives 3 and -2.5 gives -3.
        return (int)Math.Round((double)microstep * Segments / Resolution, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// called upon motor status change
    /// </summary>
    /// <param name="e">the event args containing the status</param>
    protected virtual void OnMotorStatusChanged(MotorStatusEventArgs e)
    {
        MotorStatusChanged?.Invoke(this, e);
    }

    /// <summary>
    /// called if a property changed
    /// </summary>
    /// <param name="propName">the name of the property</param>
    protected void OnPropertyChanged(string propName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }

    /// <summary>
    /// called if a command was executed
    /// </summary>
    /// <param name="e">the args containing the command</param>
    protected void OnCommandEvent(CommandEventArgs e)
    {
        CommandEvent?.Invoke(this, e);
    }

    /// <summary>
    /// raised if a command was executed
    /// </summary>
    public event EventHandler<CommandEventArgs> CommandEvent;

    /// <summary>
    /// the synchronization queue
    /// </summary>
    protected readonly Queue<MotorQueueItem> _targetQueue = new();

    /// <summary>
    /// the lock object
    /// </summary>
    protected readonly object _lock = new();

    /// <summary>
    /// default
    /// </summary>
    protected MotorBase() {}

    /// <summary>
    /// the logger of this class
    /// </summary>
    protected static readonly ILog Logger = LogManager.GetLogger(typeof(MotorBase));
}
