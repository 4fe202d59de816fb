/*
 * Walks up from the program's directory to the folder that holds stubs/instrument/instrument.py
 * and starts it under python3, naming the five devices. It then waits for the script's first
 * output line before calling Module1. It connects each device, makes one or two calls per device
 * with the values from the command line, and prints every Status as an int. The finally block
 * disconnects all five devices and sends SIGTERM to the script.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace part.Example
{
    /// <summary>
    /// Does the native host's part: starts stubs/instrument as the five IVIS devices, connects each
    /// through Module1, runs a few calls with the values given, prints every Status and value, and
    /// disconnects. Usage: part.Example.exe [motorSteps=1030] [stepsPerRev=400] [heaterC=37.5] [kV=40] [bit=3]
    /// </summary>
    internal static unsafe class Program
    {
        private static int Main(string[] args)
        {
            // Arguments are positional, so setting the heater temperature also needs steps and
            // steps per revolution. Missing ones take the defaults shown. The integers parse with
            // the current culture and the floats with the invariant one.
            int steps = args.Length > 0 ? int.Parse(args[0]) : 1030;
            int perRev = args.Length > 1 ? int.Parse(args[1]) : 400;
            float heaterC = args.Length > 2 ? float.Parse(args[2], CultureInfo.InvariantCulture) : 37.5f;
            float kV = args.Length > 3 ? float.Parse(args[3], CultureInfo.InvariantCulture) : 40f;
            uint bit = args.Length > 4 ? uint.Parse(args[4]) : 3;

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with '/', and GetDirectoryName("/a/b/") gives "/a/b", so without
            // TrimEnd the first step would not go up. If no ancestor holds the script,
            // GetDirectoryName eventually gives null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // The relative script path resolves against WorkingDirectory. Each argument pairs a
            // device with the same name.
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", "stubs/instrument/instrument.py " +
                "SystemDevice=SystemDevice MotorDevice=MotorDevice DAIO=DAIO Temperature=Temperature XRay=XRay");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process standIn = Process.Start(start);
            // ReadLine blocks until the script writes its first line, so no Module1 call starts
            // before that.
            Console.WriteLine("stand-in: {0}", standIn.StandardOutput.ReadLine());
            try
            {
                // This call comes before any connect. Every handle argument in this file is null.
                // The cast to int also prints codes that Status does not name.
                Console.WriteLine("MotorGetConnectionStatus before connect: {0}", (int)Module1.MotorGetConnectionStatus(null));
                Console.WriteLine("SystemConnect: {0}", (int)Module1.SystemConnect(null));
                Console.WriteLine("MotorConnect: {0}", (int)Module1.MotorConnect(null));
                Console.WriteLine("TemperatureConnect: {0}", (int)Module1.TemperatureConnect(null));
                Console.WriteLine("XRayConnect: {0}", (int)Module1.XRayConnect(null));
                Console.WriteLine("IOConnect: {0}", (int)Module1.IOConnect(null));

                Console.WriteLine("MotorMoveAbsolute(1, {0}): {1}", steps, (int)Module1.MotorMoveAbsolute(null, 1, steps));
                Console.WriteLine("MotorStartMany: {0}", (int)Module1.MotorStartMany(null, 2, 5000));
                int position;
                // position is a local whose address Module1 fills. The unsafe class allows the &
                // operator.
                Status status = Module1.MotorGetPosition(null, 1, &position, false, perRev);
                Console.WriteLine("MotorGetPosition(per rev {0}): {1}, steps {2}", perRev, (int)status, position);

                // Writes steps at 0x40 and reads it back, so the print shows whether the value
                // round-trips.
                Module1.SystemPoke(null, 0x40, steps);
                Console.WriteLine("SystemPeek(0x40) after SystemPoke: {0}", Module1.SystemPeek(null, 0x40));

                Console.WriteLine("TemperatureSetSetPoint({0}): {1}", heaterC, (int)Module1.TemperatureSetSetPoint(null, heaterC));
                float setPoint;
                status = Module1.TemperatureGetSetPoint(null, &setPoint);
                Console.WriteLine("TemperatureGetSetPoint: {0}, {1}", (int)status, setPoint);

                Console.WriteLine("XRaySetVoltage({0}): {1}", kV, (int)Module1.XRaySetVoltage(null, kV, false));
                int voltage;
                // The read-back is an int, so a set point such as 40.5 cannot come back with its
                // fraction.
                status = Module1.XRayGetVoltage(null, &voltage, false);
                Console.WriteLine("XRayGetVoltage: {0}, {1}", (int)status, voltage);

                Console.WriteLine("IOSetPort({0}, true): {1}", bit, (int)Module1.IOSetPort(null, bit, true));
                bool state;
                status = Module1.IOGetPort(null, bit, &state);
                Console.WriteLine("IOGetPort({0}): {1}, {2}", bit, (int)status, state);
            }
            finally
            {
                // The finally block runs even if a call above throws. Arguments are evaluated left
                // to right, so the disconnect order is System, Motor, Temperature, XRay, IO.
                Console.WriteLine("Disconnect: {0} {1} {2} {3} {4}", (int)Module1.SystemDisconnect(null), (int)Module1.MotorDisconnect(null),
                    (int)Module1.TemperatureDisconnect(null), (int)Module1.XRayDisconnect(null), (int)Module1.IODisconnect(null));
                // Sends SIGTERM through the kill command and waits for kill itself. It then waits
                // up to 5 seconds for the script, and goes on either way.
                Process.Start("kill", "-TERM " + standIn.Id).WaitForExit();
                standIn.WaitForExit(5000);
            }
            // The exit code is 0 whatever Status the calls returned.
            return 0;
        }
    }
}
