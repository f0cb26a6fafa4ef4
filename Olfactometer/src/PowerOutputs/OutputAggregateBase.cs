using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using log4net;

namespace Olfactometer.PowerOutputs
{
    /// <summary>
    /// The outputs and analog inputs of a device; derived classes turn requests into commands.
    /// </summary>
    public abstract class OutputAggregateBase : IActor, INotifyPropertyChanged
    {
        protected static readonly ILog Logger = LogManager.GetLogger(typeof(OutputAggregateBase));

        public List<Output> Outputs { get; } = new List<Output>();

        public List<AnalogInput> Inputs { get; } = new List<AnalogInput>();

        public event EventHandler<CommandEventArgs> CommandEvent;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnCommandEvent(CommandEventArgs e)
        {
            CommandEvent?.Invoke(this, e);
        }

        protected void OnOutputsChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public abstract void SetOutput(int which, bool newState);

        public abstract void GetAnalogOutput(int which);

        public abstract void ToggleOutput(int which);

        /// <summary>
        /// Finds the output with that name; wired is -1 when there is none.
        /// </summary>
        public bool GetOutputByName(string name, out int wired)
        {
            var output = Outputs.FirstOrDefault(o => o.Name == name);
            wired = output?.Wired ?? -1;
            return output != null;
        }
    }
}
