/*
 * Drives digital outputs, PWM values and analog input reads on the Evo board by turning each
 * request into a TMCL command raised through OnCommandEvent. Outputs and inputs are looked up by
 * their wire number. Setting an output also sends the same state to each mirror wire in OtherWired
 * and records the state locally. Analog reads are asynchronous: each request queues its wire
 * number, and replies are matched to requests strictly in arrival order, so replies must come back
 * in the order the reads were sent.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Olfactometer.PowerOutputs;

namespace Olfactometer.Evo
{
	public class EvoOutputAggregate : OutputAggregateBase
	{
	    /// <summary>
	    /// FIFO of wire numbers awaiting a GET_OUTPUT reply. The concurrent type lets the request
	    /// side and the reply callback use it without a lock.
	    /// </summary>
	    private ConcurrentQueue<int> _pendingInputWires = new ConcurrentQueue<int>();

	    public override void SetOutput(int which, bool newState)
        {
            var found = FindOutput(which);
            if (found != null)
            {
                // The PWM output is switched like any other; its name only adds a log line.
                if (found.Name == StandardOutputNames.PWM)
                {
                    Logger.Info($"PWM, set state to {newState}");
                }
                SetOutputInternal(found, newState);
            }
            else
            {
                Logger.Warn($"Attempt to access unknown output {which}");
            }
        }

	    public override void GetAnalogOutput(int which)
	    {
            var found = FindInput(which);
            if (found != null)
            {
                // EvoMotherBoard -- GET_OUTPUT ... 
                Logger.Info($"Reading analog output/input {found}");
                var cmd = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.GET_OUTPUT,
                    Type = (byte)which,
                    MotorOrBank = 5,
                    Value = 0
                };
                // Queued before the command is raised, so even an immediate reply finds its wire
                // waiting.
                _pendingInputWires.Enqueue(which);
                OnCommandEvent(new CommandEventArgs(cmd, this, OnActorFeedBack)); // registers for feedback
            }
            else
            {
                Logger.Warn($"{which} does not specifiy a valid analog input.");
            }
        }

        /// <summary>
        /// Sends the raw value to the given output with no lookup or range check; the wire number
        /// is cast to a byte.
        /// </summary>
        public void SetPWM(int which, int value)
        {
            var cmd = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_OUTPUT,
                Type =(byte) which,
                MotorOrBank = 3,
                Value = value
            };
            Logger.Info($"Setting PWM Value {value} at output {which}");
            OnCommandEvent(new CommandEventArgs(cmd));
        }

	    protected void OnActorFeedBack(ActorFeedbackEventArgs e)
        {
            if (e.Reply.CommandID == TMCL_COMMAND.GET_OUTPUT)
            {
                Logger.Debug($"received input feedback with value {e.Reply.Value}");
                int inputWire;
                // An empty queue means a reply arrived with no request pending, so the value is
                // dropped after a warning.
                if (_pendingInputWires.TryDequeue(out inputWire))
                {
                    Logger.Debug($"dequeued request for input wire {inputWire}");
                    // If the input list no longer holds that wire, the reading is discarded
                    // without a log line.
                    var input = Inputs.FirstOrDefault(inp => inp.Wired == inputWire);
                    if (input != null)
                    {
                        input.Value = e.Reply.Value;
                        Logger.Info($"Read analog input value {e.Reply.Value} for WiredTo {input.Wired}");
                    }
                }
                else
                {
                    Logger.Warn("actor feedback for input without enqueued input index");
                } 
            }
        }

	    public override void ToggleOutput(int which)
	    {
	        var found = FindOutput(which);

            // Toggling flips the locally recorded State, not a value read back from the board.
            if (found != null)
	            SetOutputInternal(found, !found.State);
	        else
	            Logger.Warn($"Attempt to access unknown output {which}");

	    }

        /// <summary>
		/// Returns the output struct with the specified wire number.
		/// </summary>
		///<param name="num">The wire number you want the Output for</param>
        ///<return>an instance of Output or null if not found</return>
		///<since>0.1</since>
		private Output FindOutput(int num)
		{
			// When several outputs share one wire, the first in the list wins.
			return Outputs.FirstOrDefault(x => x.Wired == num);
		}

		private AnalogInput FindInput(int num)
		{
			return Inputs.FirstOrDefault(x => x.Wired == num);
		}

		/// <summary>
		/// Sets the specified wire to the specified state.
		/// </summary>
		///<param name="output">The output you want to alter</param>
		///<param name="state">The value you want to set as state</param>
		///<since>0.1</since>
		private void SetOutputInternal(Output output, bool state)
		{
            var cmd = new TMCLCommand
            {
                CommandID = TMCL_COMMAND.SET_OUTPUT, // 14
                Type = (byte)output.Wired, // 1->28
                MotorOrBank = 2,
                Value = state ? 1 : 0
            };

            Logger.Info($"Setting output {output} to {state}, OtherWired Size {output.OtherWired.Count}");
            OnCommandEvent(new CommandEventArgs(cmd)); // fire event
            // Each mirror wire gets the same SET_OUTPUT, sent after the primary one.
            foreach (var i in output.OtherWired)
            {
                var mirror = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.SET_OUTPUT, // 14
                    Type = (byte)i, // 1->28
                    MotorOrBank = 2,
                    Value = state ? 1 : 0
                };
                OnCommandEvent(new CommandEventArgs(mirror)); // fire event  
            }
            // State is stored and OutputsChanged is raised without waiting for any reply, so it
            // reflects what was sent, not what was confirmed.
            output.State = state;
            OnOutputsChanged("Outputs");
		}
	}
}
