/*
 * Starts the Python instrument script as a child process under a random name and waits for its
 * ready line. It stops the script with SIGTERM, and Within polls a condition with a timeout for
 * checks on asynchronous work. TestDevice is a minimal device that connects to those pipes and
 * submits IDN once its ports are up. It records status polls and initializations where tests on
 * other threads can read them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace MileVia.MultiPortDevice.Tests
{
    /// <summary>
    /// Runs stubs/instrument/instrument.py for one generic device under a fresh name, with its
    /// pipes at /pipe/NAME_in_pipe, _ev_pipe and _rd_pipe.
    /// </summary>
    internal sealed class Instrument : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private readonly Process m_Process;
        /// <summary>
        /// Eight hex digits of a new GUID give each instance its own pipe names, so instruments
        /// from different tests do not share pipes.
        /// </summary>
        public readonly string Name = "mpd" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public Instrument()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output directory one '/' level at a time until the script is
            // found.
            while (!File.Exists(Path.Combine(dir, "stubs/instrument/instrument.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            m_Process = Process.Start(new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3",
                Path.Combine(dir, "stubs/instrument/instrument.py") + " " + Name)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the first output line blocks until the script prints something, so the
            // constructor returns only once it has said ready.
            if (m_Process.StandardOutput.ReadLine() != "ready")
                throw new InvalidOperationException("instrument.py did not start");
        }

        public string[] PipeNames
        {
            get { return new[] { Name + "_in_pipe", Name + "_ev_pipe", Name + "_rd_pipe" }; }
        }

        /// <summary>Stops the instrument (SIGTERM: it removes its pipes).</summary>
        public void Dispose()
        {
            // Already ended processes are skipped, which also makes a second Dispose do nothing.
            if (!m_Process.HasExited)
            {
                // Signal 15 is SIGTERM; the wait gives the script up to five seconds to exit.
                kill(m_Process.Id, 15);
                m_Process.WaitForExit(5000);
            }
        }

        public static bool Within(int nMilliseconds, Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Returns true as soon as the condition holds, checking every 20 ms, and false once
            // more than nMilliseconds have passed without it.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > nMilliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>A device as a caller writes one: connect, then IDN? once all ports are up.</summary>
    internal sealed class TestDevice : MultiPortDevice
    {
        /// <summary>
        /// Filled from the initialization event on another thread, so every access locks the list.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Initialized = new System.Collections.Generic.List<string>();
        public int Polls;

        public TestDevice(string[] aPipeNames, bool bSimulation = false)
        {
            Simulation = bSimulation;
            OnDeviceInitialized += name => { lock (Initialized) Initialized.Add(name); };
            Connect(7, aPipeNames, 1);
        }

        protected override void OnQueryStatus(int nStatusCount)
        {
            // Tests read Polls from another thread, so it is updated atomically.
            Interlocked.Increment(ref Polls);
        }

        protected override void OnConnect(int nPort, string strName)
        {
            // The lock makes the PortsReady check and the IDN submission one step for each
            // connection callback.
            lock (this)
            {
                base.OnConnect(nPort, strName);
                if (PortsReady)
                    SubmitCommand(new CommandIDN());
            }
        }
    }
}
