using System;

namespace Olfactometer.Evo
{
    public class EvoPanelSelect : PanelSelectBase
    {
        public EvoPanelSelect(IStepperMotor panelMotor) : base(panelMotor)
        {
        }

        /// <summary>
        /// Clears the old mappings first, so an unknown type throws and leaves an empty list.
        /// </summary>
        public override void Setup(int pCount, string deviceType)
        {
            PanelMotorMappings.Clear();
            Logger.Info($"PanelCount changed to {pCount}, device type is {deviceType}, remapping seats");
            // For the EVOLUTION variant, panel counts other than 2, 4 or 6 add no mappings and
            // raise no error.
            if (deviceType.Equals(DeviceVariant.EVOLUTION.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                if (pCount == 2)
                {
                    // Motor positions swap within each pair (index 0 maps to position 1); the list
                    // order also sets the sequence MoveNext steps through.
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 0, motorPosition: 1, left: 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 1, motorPosition: 0, left: 3));
                }
                else if (pCount == 4)
                {
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 0, motorPosition: 1, left: 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 2, motorPosition: 3, left: 1));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 1, motorPosition: 0, left: 3));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 3, motorPosition: 2, left: 4));
                }
                else if (pCount == 6)
                {
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 0, motorPosition: 1, left: 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 2, motorPosition: 3, left: 1));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 4, motorPosition: 5, left: 2));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 1, motorPosition: 0, left: 3));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 3, motorPosition: 2, left: 4));
                    PanelMotorMappings.Add(new PanelMotorMapping(index: 5, motorPosition: 4, left: 5));
                }
            }
            else if (deviceType.Equals("TO8 Evolution", StringComparison.InvariantCultureIgnoreCase))
            {
                PanelMotorMappings.Add(new PanelMotorMapping(0, 1, 0));
                PanelMotorMappings.Add(new PanelMotorMapping(2, 3, 1));
                PanelMotorMappings.Add(new PanelMotorMapping(1, 0, 3));
                PanelMotorMappings.Add(new PanelMotorMapping(3, 2, 4));
            }
            else
            {
                Logger.Error("Unknown device type " + deviceType + " while panel motor remapping");
                throw new ArgumentException("Unknown device type " + deviceType);
            }

            for (int i = 0; i < PanelMotorMappings.Count; i++)
            {
                Logger.Info($"index {i} => {PanelMotorMappings[i]}");
            }

        }
    }
}
