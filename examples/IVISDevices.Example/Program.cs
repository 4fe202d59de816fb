/*
 * Finds and starts the instrument.py script as five named devices, then creates and fetches the
 * five device singletons, connects and initializes each, and runs one group of commands per
 * device. Results are printed with the status read right after each command. Both the devices and
 * the script process are shut down in a finally block, so they are cleaned up even when a command
 * throws. The optional arguments set the motor step count, heater set point, tube voltage and
 * current, and the digital I/O bit.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using IVISDevices;

namespace IVISDevices.Example
{
    /// <summary>
    /// Starts stubs/instrument as the five IVIS devices, connects each, runs a job or two on each
    /// with the values given, prints every result with its command status and disconnects all.
    /// Usage: IVISDevices.Example.exe [motorSteps=800] [heaterC=37.5] [kV=40] [uA=100] [bit=3]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // A missing argument takes its default, but a malformed one makes Parse throw before
            // any process starts. The float arguments use the invariant culture, so "37.5" parses
            // the same under any locale.
            int steps = args.Length > 0 ? int.Parse(args[0]) : 800;
            float heaterC = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 37.5f;
            float kV = args.Length > 2 ? float.Parse(args[2], CultureInfo.InvariantCulture) : 40f;
            float uA = args.Length > 3 ? float.Parse(args[3], CultureInfo.InvariantCulture) : 100f;
            uint bit = args.Length > 4 ? uint.Parse(args[4]) : 3;

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the base directory until the script is found. TrimEnd is needed because
            // the base directory ends in '/': "/x/bin/Debug/" is trimmed to "/x/bin/Debug", and
            // GetDirectoryName then gives "/x/bin" rather than the same folder again.
            while (!File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", "stubs/instrument/instrument.py " +
                "SystemDevice=SystemDevice MotorDevice=MotorDevice DAIO=DAIO Temperature=Temperature XRay=XRay");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process standIn = Process.Start(start);
            // Blocks until the script writes its first output line, so no device connects before
            // the script is running.
            Console.WriteLine("stand-in: {0}", standIn.StandardOutput.ReadLine());

            // Every singleton is created before any Get...Instance call below reads it.
            SystemDevice.CreateOnlyInstance();
            MotorInterface.CreateOnlyInstance();
            DAIOInterface.CreateOnlyInstance();
            TemperatureInterface.CreateOnlyInstance();
            XRayInterface.CreateOnlyInstance();
            SystemDevice board = SystemDevice.GetSystemDeviceInstance();
            MotorInterface motor = MotorInterface.GetMotorInterfaceInstance();
            DAIOInterface daio = DAIOInterface.GetDAIOInterfaceInstance();
            TemperatureInterface heater = TemperatureInterface.GetTemperatureInterfaceInstance();
            XRayInterface xray = XRayInterface.GetXRayInterfaceInstance();
            IDeviceBase[] devices = { board, motor, daio, heater, xray };
            try
            {
                foreach (IDeviceBase device in devices)
                {
                    // Initialize runs on each device whether or not Connect succeeded, and the
                    // printed connected flag is the only sign of a failure.
                    bool connected = device.Connect();
                    Console.WriteLine("{0} (type {1}): connected {2}, IDN {3} / {4} / {5}", device.GetName(), device.GetDeviceNumber(),
                        connected, device.GetBoardType(), device.GetSerialNumber(), device.GetFirmwareVersion());
                    device.Initialize(true);
                }

                board.WriteDAC(0, 1, 1.25f, true);
                // C# evaluates arguments left to right, so the first ReadADC returns volts, the
                // second returns counts, and GetCommandStatus then reports the second read.
                Console.WriteLine("SystemDevice: WriteDAC(0,1,1.25 V), ReadADC(1) = {0} V ({1} counts), status {2}",
                    board.ReadADC(1, true), board.ReadADC(1, false), board.GetCommandStatus());

                // SetSpeed runs before SetAbsPosition because of the argument order, and steps is
                // printed between their two statuses.
                Console.WriteLine("MotorDevice: SetSpeed(1,1,2000) status {0}, SetAbsPosition(1,{1}) status {2}",
                    motor.SetSpeed(1, 1, 2000), steps, motor.SetAbsPosition(1, steps));
                // Mask 2 has only bit 1 set, and the output pairs it with motor 1's position.
                Console.WriteLine("MotorDevice: StartMotors(0x2) status {0}, GetPosition(1) = {1}, status {2}",
                    motor.StartMotors(2, 5000), motor.GetPosition(1), motor.GetCommandStatus());
                Console.WriteLine("MotorDevice: HomeMotors(0x2) status {0}, GetPosition(1) = {1}, home sensor {2}",
                    motor.HomeMotors(2, 5000), motor.GetPosition(1), motor.GetHomeSensorValue(1));

                daio.SetIO(bit, true);
                // GetCommandStatus is evaluated before GetIO, so the status shown is that of
                // SetIO.
                Console.WriteLine("DAIO: SetIO({0}, true) status {1}, GetIO({0}) = {2} (a set bit reads false)", bit, daio.GetCommandStatus(), daio.GetIO(bit));
                daio.EnableDoorLock(true);
                Console.WriteLine("DAIO: EnableDoorLock(true) status {0}, door closed {1}", daio.GetCommandStatus(), daio.GetDoorStatus());

                heater.SetTemperatureSetPoint(heaterC);
                heater.SetTempEnable(true);
                Thread.Sleep(2000);
                // The 2-second sleep above gives the heater time to move before it is read. The
                // status shown is that of ReadThermistor, the last call evaluated.
                Console.WriteLine("Temperature: set point {0} C, enabled {1}, after 2 s {2:F2} C on the RD stream, thermistor {3}, status {4}",
                    heater.GetTemperatureSetPoint(), heater.GetTempEnableStatus(), heater.GetTemperature(), heater.ReadThermistor(), heater.GetCommandStatus());
                heater.SetTempEnable(false);

                xray.SetXRayVoltage(kV, false);
                xray.SetXRayCurrent(uA, false);
                xray.SetSolenoid(true);
                xray.SetXRayEnable(true);
                // Waits before reading the tube state so the enable has time to take effect.
                Thread.Sleep(600);
                Console.WriteLine("XRay: {0} kV, {1} uA, on {2}, fan {3}, interlocks closed {4}, armed {5}, status {6}",
                    xray.GetXRayVoltage(false), xray.GetXRayCurrent(false), xray.GetXRayStatus(), xray.GetFanStatus(),
                    xray.GetInterlockStatus(), xray.GetIsArmedStatus(), xray.GetCommandStatus());
                xray.SetXRayEnable(false);
                return 0;
            }
            finally
            {
                // Every device is disconnected here, including after an exception or the return
                // above.
                foreach (IDeviceBase device in devices)
                    device.Disconnect();
                // WaitForExit here waits only for the kill command itself; the next line waits up
                // to 5 s for the script to exit.
                Process.Start("kill", "-TERM " + standIn.Id).WaitForExit();
                standIn.WaitForExit(5000);
            }
        }
    }
}
