using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IVISDevices.Tests
{
    /// <summary>
    /// Starts stubs/instrument as the five IVIS devices, under a lock file: the IVISDevices and
    /// part tests use the same pipe names, so one run waits for the other. beforePipes runs
    /// once the lock is held and before the pipes exist.
    /// </summary>
    public static class IvisStandIn
    {
        public static Process Start(Action beforePipes = null)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            ProcessStartInfo start = new ProcessStartInfo("/bin/bash",
                "-c \"exec 9>/tmp/ivis-instrument.lock; flock -w 300 9 || exit 1; echo locked; read go; exec /usr/bin/python3 stubs/instrument/instrument.py " +
                "SystemDevice=SystemDevice MotorDevice=MotorDevice DAIO=DAIO Temperature=Temperature XRay=XRay\"");
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardInput = true;
            Process standIn = Process.Start(start);
            Assert.Equal("locked", standIn.StandardOutput.ReadLine());
            if (beforePipes != null)
                beforePipes();
            standIn.StandardInput.WriteLine();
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
