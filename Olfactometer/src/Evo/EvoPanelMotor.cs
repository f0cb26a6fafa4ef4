/*
 * A panel motor that moves between panel positions taken from a mapping list rather than to
 * arbitrary steps. MoveNext picks the neighbouring mapping and works out a signed step movement
 * that turns in the requested direction. It converts the resulting absolute step into microsteps
 * and queues it in the shared motor queue, starting the move if the queue was idle.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace Olfactometer.Evo
{
    using Olfactometer.Motors;

    public class EvoPanelMotor : EvoMotorBase
    {
        public override bool InvertFlow
        {
            get { return base.InvertFlow; }
            set
            {
                Debug.Assert(!InvertFlow);
                base.InvertFlow = value;
            }
        } // panel motors can never accept user inverted flow

        public override PanelMotorMapping MoveNext(MovementDirection dir, IList<PanelMotorMapping> mappings, int panelIndex)
        {
            PanelMotorMapping ret;
            lock (_lock)
            {
                int off = dir == MovementDirection.Clockwise ? 1 : -1;
                // C# % keeps the sign, so stepping back from index 0 with 4 mappings gives -1,
                // which is corrected to 3 below. An empty list throws DivideByZeroException.
                int next = ((panelIndex + off) % mappings.Count);

                if (next < 0) next += mappings.Count;
                Logger.Debug($"Panel Select relative from {panelIndex} to {next} by {off}");

                // Get the current 'real' position
                int curPos = PositionSteps;
                ret = mappings[next];
                int targetSteps = ret.MotorPosition;

                // When the motor sits at a negative step, the target is shifted one revolution
                // down so both values lie in the same range before they are compared.
                if (curPos < 0) targetSteps -= Segments;

                bool forward = off > 0;
                var motorOffset = Math.Abs(curPos - targetSteps); // abs()(-33) = 33
                int movement = 0;
                // E.g. with 12 segments, going forward from step 10 to 2 gives an offset of 8 with
                // the target below, so movement is 12 - 8 = 4. The motor ends at step 14, carrying
                // on past the wrap instead of turning back. A target equal to the current step
                // leaves movement at 0.
                if (forward && targetSteps > curPos)
                {
                    movement = motorOffset;
                }
                else if (forward && targetSteps < curPos)
                {
                    movement = Segments - motorOffset;
                }
                else if (!forward && targetSteps < curPos)
                {
                    movement = -motorOffset;
                }
                else if (!forward && targetSteps > curPos)
                {
                    movement = -(Segments - motorOffset);
                }
                var absoluteMovement = MicroFromStep(PositionSteps + movement);

                var cmd = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.MOVE_TO_POSITION,
                    Type = 0,
                    MotorOrBank = WiredTo,
                    Value = absoluteMovement
                };

                _targetQueue.Enqueue(new MotorQueueItem { TargetMicro = absoluteMovement, Command = cmd });
                // Only an idle queue is started here; otherwise the move waits until earlier
                // targets finish.
                if (_targetQueue.Count == 1) HandleQueue();

            }
            return ret;
        }


    }
}
