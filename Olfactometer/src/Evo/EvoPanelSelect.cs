/*
 * Fills the inherited PanelMotorMappings list from a device type string and a panel count, where
 * each entry pairs a sample seat and a reference seat with a motor position. The DeviceRecord
 * overload passes its PanelCount and Type to the second overload, which does the work. The list is
 * rebuilt on each call, so a new call replaces the earlier mappings.
 */
using System;

namespace Olfactometer.Evo
{
    using Olfactometer.Motors;

    public class EvoPanelSelect : PanelSelectBase
    {
        /// <summary>
        /// The panel motor is only passed on to the base constructor.
        /// </summary>
        public EvoPanelSelect(IStepperMotor panelMotor) : base(panelMotor)
        {
        }

        /// <summary>
        /// Clears the old mappings first, so an unknown type throws and leaves an empty list.
        /// </summary>
        public override void Setup(Data.DeviceRecord deviceRecord) => Setup(deviceRecord.PanelCount, deviceRecord.Type);

        /// <summary>
        /// Type matching ignores case; a null deviceType throws only after the list has already
        /// been cleared.
        /// </summary>
        public void Setup(int panelCount, string deviceType)
        {
            PanelMotorMappings.Clear();
            Logger.Info($"PanelCount changed to {panelCount}, device type is {deviceType}, remapping seats");
            // For the EVOLUTION variant, panel counts other than 2, 4 or 6 add no mappings and
            // raise no error.
            if (deviceType.Equals(Data.DeviceVariant.Evolution.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                if (panelCount == 2)
                {
                    // Each entry is sample seat, reference seat, motor position (seat 0 faces seat
                    // 1 at position 0); the list order also sets the sequence MoveNext steps through.
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 0, reference: 1, motor: 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 1, reference: 0, motor: 3));
                }
                else if (panelCount == 4)
                {
                    // Entries run in motor order 0, 1, 3, 4, so positions 0 and 3 serve seats 0
                    // and 1 with their sample and reference roles swapped.
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 0, reference: 1, motor: 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 2, reference: 3, motor: 1));
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 1, reference: 0, motor: 3));
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 3, reference: 2, motor: 4));
                }
                else if (panelCount == 6)
                {
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 0, reference: 1, motor: 0));
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 2, reference: 3, motor: 1));
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 4, reference: 5, motor: 2));
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 1, reference: 0, motor: 3));
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 3, reference: 2, motor: 4));
                    // Six panels use each motor position 0 to 5 once; positions k and k+3 share a
                    // seat pair with roles swapped.
                    PanelMotorMappings.Add(new PanelMotorMapping(sample: 5, reference: 4, motor: 5));
                }
            }
            else if (deviceType.Equals(Data.DeviceRecord.TO8EvolutionTypeString, StringComparison.InvariantCultureIgnoreCase))
            {
                // The TO8 variant ignores panelCount and always gets the same four mappings as a
                // four-panel Evolution device.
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

            // An Evolution device with an unsupported panel count logs nothing here.
            for (int i = 0; i < PanelMotorMappings.Count; i++)
            {
                Logger.Info($"index {i} => {PanelMotorMappings[i]}");
            }

        }
    }
}
