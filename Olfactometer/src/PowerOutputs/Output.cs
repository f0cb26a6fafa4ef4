using System.Collections.Generic;

namespace Olfactometer.PowerOutputs
{
    /// <summary>
    /// A switchable output of the board, as listed in a device record.
    /// </summary>
    public class Output
    {
        public string Name { get; set; }

        /// <summary>
        /// The output number on the board (the TMCL type byte).
        /// </summary>
        public int Wired { get; set; }

        /// <summary>
        /// The TMCL bank: 2 for power outputs, 5 for analog inputs.
        /// </summary>
        public int Bank { get; set; }

        public bool State { get; set; }

        /// <summary>
        /// Further wires that are always switched together with this output.
        /// </summary>
        public List<int> OtherWired { get; set; } = new List<int>();

        public override string ToString()
        {
            return $"{Name} (bank {Bank}, wired {Wired}, state {State})";
        }
    }
}
