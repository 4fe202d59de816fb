using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IVISDevices.Tests
{
    /// <summary>
    /// Starts stubs/instrument as the five IVIS devices, under a lock file: the IVISDevices and
    /// part tests use the same pipe names, so one run waits for the other.
    /// </summary>
    public static class IvisStandIn
    {
        public static Process Start()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            ProcessStartInfo start = new ProcessStartInfo("/bin/bash",
                "-c \"exec 9>/tmp/ivis-instrument.lock; flock -w 300 9 || exit 1; exec /usr/bin/python3 stubs/instrument/instrument.py " +
                "SystemDevice=SystemDevice MotorDevice=MotorDevice DAIO=DAIO Temperature=Temperature XRay=XRay\"");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process standIn = Process.Start(start);
            Assert.Equal("ready", standIn.StandardOutput.ReadLine());
            return standIn;
        }

        public static void Stop(Process standIn)
        {
            Process.Start("kill", "-TERM " + standIn.Id).WaitForExit();
            standIn.WaitForExit(5000);
        }
    }
}
