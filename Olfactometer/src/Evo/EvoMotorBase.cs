using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using Olfactometer;

namespace Olfactometer.Evo
{
    using Olfactometer.Motors;

    /// <summary>
    /// Individual Motor class, talks to TMCL directly 
    /// </summary>
    public class EvoMotorBase : MotorBase, IStepperMotor
    {
        /// <summary>
        /// Distance to the current target when last measured; a poll reply must come closer than
        /// this, or the move is reported as failed.
        /// </summary>
        private int _lastDistance;
        /// <summary>
        /// One-shot poll timer: each tick sends one position query, and the reply handler restarts
        /// it only while the motor keeps approaching its target.
        /// </summary>
        System.Timers.Timer _timer = new System.Timers.Timer { AutoReset = false, Interval = 200};
   

        public virtual bool InvertFlow { get; set; } // basic, non-panel motors can invert

        public event EventHandler<Base.DeviceStateEventArgs> DeviceState;

        public EvoMotorBase()
        {
            _timer.Elapsed += StatusQuery;
        }

        /// <summary>
        /// This is the latest issued target 
        /// </summary>
        public List<int> StepMap { get; set; }

        /// <summary>
        /// Steps outside 0..Segments-1 are logged and dropped, so no command is queued for them.
        /// </summary>
        public override void MoveTo(int moveToStep)
        {
            if (moveToStep >= 0 && moveToStep < Segments)
            {
                var mp = MicroFromStep(moveToStep);
                // Inverted motors turn the other way, so the microstep target is negated and lands
                // on the negative side of zero.
                if (InvertFlow) mp = -mp;
                EnqueueMove(mp);
            }
            else
            {
                Logger.Warn($"Unknown step {moveToStep} for {Name}");
            }

        }

        /// <summary>
        /// Moves by step steps from the current position; inverted motors turn the other way.
        /// </summary>
        public void MoveToRelative(int step)
        {
            EnqueueMove(PositionMicroSteps + (InvertFlow ? -MicroFromStep(step) : MicroFromStep(step)));
        }

        /// <summary>
        /// Queues a move to the microstep target mp.
        /// </summary>
        private void EnqueueMove(int mp)
        {
                var cmd = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.MOVE_TO_POSITION,
                    Type = 0,
                    MotorOrBank = WiredTo,
                    Value = mp
                };
                // The lock and the "Count == 1" check together mean only the first queued item
                // starts a move; later items wait until the feedback handler dequeues the running
                // one.
                lock (_lock)
                {
                    var tqi = new MotorQueueItem {TargetMicro = mp, Command = cmd};
                    _targetQueue.Enqueue(tqi);
                    Logger.Info($"{Name} enq. {tqi}, len {_targetQueue.Count}, " +
                                $"micro target/last distance {CurrentTargetMicrosteps}, {_lastDistance}, {PositionSteps}");
                    // if this is the first thing in queue
                    if (_targetQueue.Count == 1) HandleQueue();
                }
        }

        /// <summary>
        /// Caller must hold _lock. The head item stays in the queue while it runs and is removed
        /// when the target is reached or the move fails.
        /// </summary>
        protected void HandleQueue()
        {
            Debug.Assert(Monitor.IsEntered(_lock));

            // if this is the first thing in queue  
            var tqi = _targetQueue.Peek();
            // The target may be negative (inverted flow or backward panel moves), so the step is
            // folded into 0..Segments-1; for example -2 with 6 segments gives 4.
            var curStep = StepFromPosition(tqi.TargetMicro) % Segments;
            if (curStep < 0) curStep += Segments;
            OnMotorStatusChanged(new MotorStatusEventArgs(Type, curStep, MotorStatus.Pending));
            Logger.Debug($"{Name} exec. queue item {tqi}, Pos (Steps/Micro) {PositionSteps}, {PositionMicroSteps}," +
                         $"current target {CurrentTargetMicrosteps}, last Distance {_lastDistance}");
            CurrentTargetMicrosteps = tqi.TargetMicro;
            // This is the starting distance for the progress check; the first poll must report a
            // value closer than this.
            _lastDistance = Math.Abs(CurrentTargetMicrosteps - PositionMicroSteps);
            OnCommandEvent(new CommandEventArgs(tqi.Command));
            _timer.Start(); // start querying
        }


        /// <summary>
        /// Queries the actor hardware (Panel motor) for it's micro position it is at now, new approach!
        /// </summary>
        private void StatusQuery(object sender, ElapsedEventArgs e)
        {
            var posQuery = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.GET_AXIS_PARAMETER,
                Type = 1,
                MotorOrBank = WiredTo,
                Value = 0
            };
            // The reply is delivered to OnActorFeedback, which either finishes the move or re-arms
            // the timer.
            OnCommandEvent(new CommandEventArgs(posQuery, this, OnActorFeedback)); // registers for event
        }



        /// <summary>
        /// handles async Actor feedback (Hardware event)
        /// </summary>
        /// <param name="e"></param>
        void OnActorFeedback(ActorFeedbackEventArgs e)
        {
            TMCLReply reply = e.Reply;
            if (reply.CommandID == TMCL_COMMAND.GET_AXIS_PARAMETER)
            {
                // Only an exact microstep match counts as reached, so any overshoot is treated as
                // no progress.
                if (reply.Value == CurrentTargetMicrosteps)
                {
                    // target reached!
                    lock (_lock)
                    {
                        _lastDistance = Math.Abs(reply.Value - CurrentTargetMicrosteps); // = 0
                        var tqi = _targetQueue.Dequeue();
                        Debug.Assert(tqi.TargetMicro == CurrentTargetMicrosteps); // last of the micro target steps must be equal to current target
                        PositionSteps = StepFromPosition(CurrentTargetMicrosteps);
                        PositionMicroSteps = reply.Value;
                        Logger.Info($"{Name} reached {reply.Value}, step {PositionSteps}");
                        // Whenever the motor lands on step 0 of a revolution with a nonzero
                        // absolute step count, the board counter is reset, so positions do not
                        // keep growing across turns.
                        if (StepModulo == 0 && PositionSteps != 0) ResetZero();
                        // Starts the next queued move while still holding the lock, which
                        // HandleQueue requires.
                        if (_targetQueue.Count > 0) HandleQueue();
                    }
                    OnMotorStatusChanged(new MotorStatusEventArgs(Type, StepModulo, MotorStatus.Success));
                }
                else if (reply.Value != CurrentTargetMicrosteps)
                {
                    // still waiting... did it go in the right direction
                    var curDistance = Math.Abs(reply.Value - CurrentTargetMicrosteps);
                    // A distance that does not shrink (stalled or wrong direction) fails the move:
                    // polling stops, the item leaves the queue and the next queued move starts.
                    if (curDistance < _lastDistance)
                    {
                        // yes, fine
                        _lastDistance = curDistance;
                        _timer.Start(); // query again
                    }
                    else
                    {
                        Logger.Warn($"{Name} no progress, target {CurrentTargetMicrosteps}, current/last distance {curDistance}" +
                                    $"{_lastDistance}, board reply {reply.Value}");
                        // HandleQueue below moves CurrentTargetMicrosteps on to the next queued move.
                        var failedTarget = CurrentTargetMicrosteps;
                        lock (_lock)
                        {
                            var step = StepFromPosition(_targetQueue.Dequeue().TargetMicro) % Segments;
                            if (step < 0) step += Segments;
                            // wrong direction or turning in cirlces?
                            OnMotorStatusChanged(new MotorStatusEventArgs(Type, step, MotorStatus.Failed));
                            if (_targetQueue.Count > 0) HandleQueue();
                        }
                        DeviceState?.Invoke(this, new Base.DeviceStateEventArgs
                        {
                            Message = $"{Name} makes no progress towards {failedTarget}, at {reply.Value}",
                            Severity = Base.DeviceStateSeverity.Warning
                        });

                    }
                }
            }
            else
            {
                Logger.Warn($"Unexpected reply ({Name}), {reply}");
            }
        }

        /// <summary>
        /// The reply goes to OnSyncFeedback, which overwrites the logical position without touching
        /// the move queue.
        /// </summary>
        public void SyncToHardware()
        { // get the current status
            var posQuery = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.GET_AXIS_PARAMETER,
                Type = 1,
                MotorOrBank = WiredTo,
            };
            OnCommandEvent(new CommandEventArgs(posQuery, this, OnSyncFeedback)); // register for hardware event
        }

        void OnSyncFeedback(ActorFeedbackEventArgs e)
        {
            TMCLReply reply = e.Reply;
            if (reply.CommandID == TMCL_COMMAND.GET_AXIS_PARAMETER)
            {
                PositionMicroSteps = reply.Value;
                // The step is folded into 0..Segments-1, while PositionMicroSteps keeps the raw,
                // possibly negative, board value.
                var step = StepFromPosition(PositionMicroSteps) % Segments;
                if (step < 0) step += Segments;
                PositionSteps = step;
                Logger.Info($"synced {Name} to {PositionSteps}/{PositionMicroSteps}"); 
            }
            else
            {
                Logger.Warn($"Unexpected reply {reply}");
            }

        }

        /// <summary>
        /// These four commands are sent in order; the local position is cleared only after all of
        /// them have been issued.
        /// </summary>
        void ResetZero()
        {
            var leavePositionMode = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER, // 5
                Type = 138,
                MotorOrBank = WiredTo,
                Value = 2
            };

            var clearActualPosition = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER,
                Type = 1,
                MotorOrBank = WiredTo,
                Value = 0
            };

            var clearTargetPosition = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER, // 5
                Type = 0,
                MotorOrBank = WiredTo,
                Value = 0
            };

            var enterPositionMode = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_AXIS_PARAMETER, // 5
                Type = 138,
                MotorOrBank = WiredTo,
                Value = 0
            };
            
            OnCommandEvent(new CommandEventArgs(leavePositionMode));
            OnCommandEvent(new CommandEventArgs(clearActualPosition));
            OnCommandEvent(new CommandEventArgs(clearTargetPosition));
            OnCommandEvent(new CommandEventArgs(enterPositionMode)); // enter position mode
            PositionMicroSteps = PositionSteps = 0;
            Logger.Debug("Reset " + Name + " to zero position.");
        }

        /// <summary>
        /// Only panel motors support moving in panel steps; this base version always throws.
        /// </summary>
        public virtual PanelMotorMapping MoveNext(
            MovementDirection dir,
            IList<PanelMotorMapping> mappings,
            int panelIndex
        )
        {
            throw new NotSupportedException($"{Name} cannot move in panel steps");
        }
    }
}
