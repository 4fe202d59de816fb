/*
 * Runs one example pass over each of the library's parts. Command-line codes are wrapped in a data
 * source with a linear conversion and a time source, and each sample and each captured pulse is
 * printed. A bitfield register is filled and its two bytes printed next to the fields read back.
 * Finally, FTDI devices are listed through an event raised during a refresh.
 */
using System;
using System.Linq;
using IxteLor;
using IxteLor.DataSource;
using IxteLor.RFID.Capture;
using IxteLor.RFID.FTDI;

namespace IxteLor.Example
{
    /// <summary>A control register whose properties are woven onto its bits.</summary>
    public class ControlRegister : BitfieldStruct
    {
        /// <summary>
        /// The highest field sits on bit 15, so the register spans the two Buffer bytes printed
        /// below.
        /// </summary>
        public ControlRegister() : base(2) { }

        [Bitfield(0, 4)]
        public uint Channel { get; set; }

        [Bitfield(4, 7)]
        public uint Gain { get; set; }

        [Bitfield(15)]
        public bool Enable { get; set; }
    }

    public static class Program
    {
        // Usage: IxteLor.Example.exe SAMPLES_PER_PULSE CODE... (FTDI_DEVICES lists the stand-in's readers)
        public static unsafe int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: IxteLor.Example.exe SAMPLES_PER_PULSE CODE...");
                return 2;
            }
            uint perPulse = uint.Parse(args[0]);
            // Every argument after the first is one code; a non-numeric one makes int.Parse throw.
            int[] codes = args.Skip(1).Select(int.Parse).ToArray();

            var data = new DataSource.DataSource(codes, new LinearConversion(0.5, -1), new TrivialTimeSource(2, codes.Length));
            for (int i = 0; i < data.Length; i++)
                Console.WriteLine("t={0} ms code={1} value={2}", data.TimeSource.Time(i), data.Code(i), data[i]);

            var capture = new ADCCapture(data, perPulse, DateTime.Now, 1);
            for (int p = 0; p < capture.Pulses.Count; p++)
            {
                IPulse pulse = capture.Pulses[p];
                // Each pulse is printed sample by sample through its indexer, from 0 to its
                // Length.
                Console.WriteLine("pulse {0}: {1}", p, string.Join(" ", Enumerable.Range(0, pulse.Length).Select(i => pulse[i])));
            }

            // Channel takes only the low four bits of the first code (21 gives 5), and Gain is the
            // code count.
            var register = new ControlRegister { Channel = (uint)codes[0] & 0xF, Gain = (uint)codes.Length, Enable = true };
            Console.WriteLine("register bytes {0:X2} {1:X2}: Channel={2} Gain={3} Enable={4}",
                              register.Buffer[0], register.Buffer[1], register.Channel, register.Gain, register.Enable);

            var manager = new FTDIDeviceManager();
            // The handler is attached before RefreshDeviceList so that devices found by that
            // refresh are reported.
            manager.FTDIDeviceFound += node => Console.WriteLine("FTDI device 0x{0:X} {1}", node.LocId, node.Description);
            manager.RefreshDeviceList();
            Console.WriteLine("{0} FTDI device(s)", manager.Devices.Count);
            return 0;
        }
    }
}
