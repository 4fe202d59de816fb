/*
 * Starts the instrument script under a per-process name and opens a device on its three pipes.
 * Once all ports are up, the device queues IDN? by itself. The program waits up to 10 s for the
 * device to become ready, sends IDN? and each command given, and captures data from the RD stream
 * for 600 ms through a parsed-buffer reader. It prints up to four packets. The device is disposed
 * before the script is stopped with SIGTERM.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MileVia.MultiPortDevice;

namespace MileVia.MultiPortDevice.Example
{
    /// <summary>An instrument as a host writes one: connect, then IDN? once all ports are up.</summary>
    internal sealed class ExampleDevice : MultiPortDevice
    {
        public ExampleDevice(string strName)
        {
            // The three pipe names are built from one base name, with in, ev and rd suffixes.
            Connect(7, new[] { strName + "_in_pipe", strName + "_ev_pipe", strName + "_rd_pipe" }, 1);
        }

        protected override void OnConnect(int nPort, string strName)
        {
            lock (this)
            {
                // The base bookkeeping and the PortsReady test run under one lock, so callbacks
                // for different ports see a consistent state when the last port comes up.
                base.OnConnect(nPort, strName);
                if (PortsReady)
                    SubmitCommand(new CommandIDN());
            }
        }
    }

    /// <summary>
    /// Starts stubs/instrument/instrument.py for one device (run with MONO_IOMAP=all), connects,
    /// sends IDN? and each command given on the command line, prints the replies, the events and
    /// a few data points, and disconnects.
    /// Usage: Example.exe ["COMMAND" ...]   (default: "SET_CARTRIDGE 1" "HOME_ALL")
    /// </summary>
    internal static class Program
    {
        [DllImport("libc")]
        private static extern int kill(int pid, int sig);

        /// <summary>SIGTERM, so the instrument removes its pipe links.</summary>
        private static void Stop(Process instrument)
        {
            kill(instrument.Id, 15);
            instrument.WaitForExit(5000);
        }

        private static int Main(string[] args)
        {
            if (args.Length == 0)
                args = new[] { "SET_CARTRIDGE 1", "HOME_ALL" };

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs toward the root; GetDirectoryName returns null past "/", which ends the loop
            // and gives the error below.
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            if (dir == null)
            {
                Console.Error.WriteLine("stubs/instrument/instrument.py not found above " + AppDomain.CurrentDomain.BaseDirectory);
                return 1;
            }
            // The process id makes the pipe names unique, so concurrent runs do not share pipes.
            string strName = "example" + Process.GetCurrentProcess().Id;
            Process instrument = Process.Start(new ProcessStartInfo("python3", Path.Combine(dir, "stubs/instrument/instrument.py") + " " + strName)
            { UseShellExecute = false, RedirectStandardOutput = true });
            instrument.StandardOutput.ReadLine();      // "ready"

            using (ExampleDevice device = new ExampleDevice(strName))
            {
                device.OnDeviceEvent += (t, code, caption, detail) => Console.WriteLine("event  {0:F3} s  {1} {2} {3}", t, code, caption, detail);
                device.OnDeviceError += (t, code, caption, detail) => Console.WriteLine("error  {0:F3} s  {1} {2} {3}", t, code, caption, detail);
                device.OnCartridgeStatusChanged += opened => Console.WriteLine("event  cartridge {0}", opened == 1 ? "removed" : "inserted");
                device.OnSystemHomeCompleted += t => Console.WriteLine("event  {0:F3} s  system home completed", t);
                device.OnCommandReplyError += (code, reply) => Console.WriteLine("reply error {0}: {1}", code, reply);

                // Polls up to 100 times at 100 ms, so at most about 10 s.
                for (int i = 0; i < 100 && !device.Ready; i++)
                    Thread.Sleep(100);
                if (!device.Ready)
                {
                    Console.Error.WriteLine("the device did not become ready (is MONO_IOMAP=all set?)");
                    Stop(instrument);
                    return 1;
                }
                Console.WriteLine("IDN: {0}, {1}, {2}, {3}", device.DeviceInfo.InstrumentIDN, device.DeviceInfo.DeviceType,
                    device.DeviceInfo.SerialNumber, device.DeviceInfo.FirmwareVersion);
                Console.WriteLine("IDN? -> " + device.SendCustomCommand("IDN?", 3000));
                foreach (string strCommand in args)
                    Console.WriteLine(strCommand + " -> " + device.SendCustomCommand(strCommand, 3000));

                CCirBufferPos pos = null;
                // The reader is allocated before START_DATA so that packets from the start of
                // acquisition reach it.
                device.AllocateReaderForParsedBuffer(0, ref pos);
                device.SendCustomCommand("START_DATA RD 0007", 3000);
                Thread.Sleep(600);
                device.SendCustomCommand("STOP_DATA", 3000);
                Thread.Sleep(200);
                float[] data;
                device.ReadParsedDataBuffer(0, ref pos, out data);
                device.DeallocateReaderForParsedBuffer(0, ref pos);
                // data[0] holds the packet count, and each packet takes five floats from index 1:
                // packet 0 is at 1 to 5, packet 1 at 6 to 10.
                int nPackets = (data == null) ? 0 : (int)data[0];
                for (int p = 0, i = 1; p < nPackets && p < 4; p++, i += 5)
                    Console.WriteLine("data   {0:F6} s  mask {1:X}  {2} {3} {4}", data[i],
                        BitConverter.ToUInt32(BitConverter.GetBytes(data[i + 1]), 0), data[i + 2], data[i + 3], data[i + 4]);
                Console.WriteLine("{0} data packets", nPackets);
            }
            Console.WriteLine("disconnected");
            // Runs after the using block has disposed the device, so the pipes are released before
            // the script exits.
            Stop(instrument);
            return 0;
        }
    }
}
