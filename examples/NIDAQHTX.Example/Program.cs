/*
 * Parses a high voltage in kV and a tube current in µA from the command line, opens the interface
 * from NiDaqHtx.GetXRayInterfaceInstance and stops unless FindNiDaqDevice returns 0. It then
 * initializes, programs both values, switches high voltage and X-ray on, prints the read-back,
 * switches both off again and prints the read-back once more. The exit code is 2 for a wrong
 * argument count, 1 when no device is found, and 0 otherwise.
 */
using System;
using System.Globalization;
using NIDAQHTX;

namespace NIDAQHTX.Example
{
    // Usage: NIDAQHTX.Example.exe KILOVOLTS MICROAMPS
    // The DAQmx stand-in attaches one USB-6001 "Dev1" unless NIDAQMX_DEVICES says otherwise.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: NIDAQHTX.Example.exe KILOVOLTS MICROAMPS");
                return 2;
            }
            // The invariant culture makes '.' the decimal separator on any locale, so "40.5" means
            // 40.5. Text that does not parse throws instead of giving an exit code.
            var kiloVolts = double.Parse(args[0], CultureInfo.InvariantCulture);
            var microAmps = double.Parse(args[1], CultureInfo.InvariantCulture);

            using (var htx = NiDaqHtx.GetXRayInterfaceInstance())
            {
                var found = htx.FindNiDaqDevice();
                Console.WriteLine("FindNiDaqDevice: " + found);
                // The using block still disposes htx on this early return.
                if (found != 0)
                    return 1;
                Console.WriteLine("InitializeNiDaqMxHtx: " + htx.InitializeNiDaqMxHtx());
                htx.SetHighVoltage(kiloVolts);
                htx.SetCurrent(microAmps);
                Console.WriteLine("Set " + kiloVolts + " kV, " + microAmps + " uA");
                htx.TurnHiVoltageOn();
                htx.TurnXRayOn();
                Console.WriteLine("HV on: " + htx.IsHighVoltageOn() + ", X-ray on: " + htx.IsXRayOn());
                Report(htx);
                // Switching happens in the reverse of the switch-on order, X-ray first and then
                // high voltage, so the second Report shows the read-back with both off.
                htx.TurnXRayOff();
                htx.TurnHiVoltageOff();
                Console.WriteLine("HV on: " + htx.IsHighVoltageOn() + ", X-ray on: " + htx.IsXRayOn());
                Report(htx);
            }
            return 0;
        }

        private static void Report(NiDaqHtx htx)
        {
            Console.WriteLine("  read back: " + htx.GetHighVoltageKiloVolts().ToString("0.###", CultureInfo.InvariantCulture) + " kV, "
                + htx.GetCurrentMicroAmps().ToString("0.###", CultureInfo.InvariantCulture) + " uA, grid 2 "
                + htx.GetGrid2Volts().ToString("0.###", CultureInfo.InvariantCulture) + " V");
        }
    }
}
