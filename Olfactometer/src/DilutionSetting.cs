/*
 * Describes one dilution step: two motor positions, an ID and two stage-delay flags, which
 * Json.NET writes out, plus Value, PWMValue and AsRawString, which stay runtime-only through
 * JsonIgnore. Identity rests on ID alone, and ID 0 marks a blank setting.
 */
using Newtonsoft.Json;

namespace Olfactometer
{
    public class DilutionSetting
    {
        public int M1 { get; set; }
        public int M2 { get; set; }
        public int ID { get; set; }
        public bool DelayFirstStage { get; set; }
        public bool DelaySecondStage { get; set; }

        [JsonIgnore]
        public double Value { get; set; }

        [JsonIgnore]
        public int PWMValue { get; set; }

        public DilutionSetting()
        {
        }

        public DilutionSetting(int positionDilutionMotor1, int positionDilutionMotor2, int id)
        {
            M1 = positionDilutionMotor1;
            M2 = positionDilutionMotor2;
            ID = id;
            Value = 0.0;
            PWMValue = 0;
        }

        [JsonIgnore]
        public string AsRawString { get; set; }

        [JsonIgnore]
        public bool IsBlank => ID == 0;

        [JsonIgnore]
        public string Detail => string.Format("ID={0} M1={1} M2={2} PWM={3}", ID, M1, M2, PWMValue);

        public override string ToString()
        {
            // AsRawString wins when set; otherwise Value shows at most one decimal, so 3.0 gives
            // "3" and 2.5 gives "2.5".
            return AsRawString ?? string.Format("{0:0.#}", Value);
        }

        public override bool Equals(object obj)
        {
            var d = obj as DilutionSetting;

            // Null or another type gives false; settings with equal IDs but different motor
            // positions still count as equal.
            return d != null && d.ID == ID;
        }

        public override int GetHashCode() => ID;
    }
}
