namespace Olfactometer.PowerOutputs
{
    /// <summary>
    /// An analog input of the board (bank 5); Value holds the last value read.
    /// </summary>
    public class AnalogInput
    {
        public string Name { get; set; }

        public int Wired { get; set; }

        public int Value { get; set; }

        public override string ToString()
        {
            return $"{Name} (wired {Wired}, value {Value})";
        }
    }
}
