using System;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

using MileVia.MultiPortDevice;
using MileVia.UtilDebugTracer;

// The SystemDevice class is a chameleon. 
// The registry value "SimulateUSB" decides how it behaves.
// 1. The USB simulator is not to be used. A subkey called "SimulateUSB" of 0 is to be used.
// 2. The USB simulator is to be used. A subkey called "SimulateUSB" of 1 is to be used.

namespace IVISDevices
{
    /// <summary>
    /// Only one instance exists; the constructor is private and callers go through
    /// CreateOnlyInstance and GetSystemDeviceInstance.
    /// </summary>
    public class SystemDevice : DeviceBase, IDisposable
    {
        #region Constructor.  There is only one singleton in this whole program
        SystemDevice()
            : base(SystemCommandConstants.DEVICE_ID, new string[] { "SystemDevice_in_pipe", "SystemDevice_ev_pipe", "SystemDevice_rd_pipe" })
        {
            // do nothing
        }
        #endregion
        #region methods
        /// <summary>
        /// Returns null until CreateOnlyInstance has run and again after Disconnect has cleared the
        /// instance.
        /// </summary>
        public static SystemDevice GetSystemDeviceInstance()
        {
            lock (SystemDevice.syncRoot)
            {
                return _singleton;
            }
        }
        /// <summary>
        /// The null test sits outside the lock and is repeated inside it, so of two threads that
        /// both see null only the first constructs an instance.
        /// </summary>
        public static void CreateOnlyInstance()
        {
            // Because a static variable, _singleton, is used here, lock these statements up tigtly
            // to prevent possible multiple calls with an "AccessViolationException".
            if (_singleton == null)
            {
                lock (syncRoot)
                {
                    if (_singleton != null)
                        return;
                    _singleton = new SystemDevice();
                    if (_singleton != null)
                    {
                        // Debug options are applied before the tracer begins, so the first traced
                        // message already uses them.
                        _singleton.UpdateDebugOptions(false);
                        _singleton.DebugTracer.Begin();
                    }
                }
            }
        }
        public enum EnumRunMode
        {
            Real = 0,
            Simulation = 1
        }
        
        public enum EnumWinOSType
        {
            WIN32 = 0,
            WIN64 = 1
        }

        public override String DeviceName
        {
            get { return "SystemDevice"; }
        }
        public override int GetDeviceNumber()
        {
            return SystemCommandConstants.DEVICE_ID;
        }
        public override bool Connect()
        {
            if (!base.IsConnected())
            {
                try
                {
                    // The registry path to device options.
                    string registryDeviceOptionsNodeName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Fenravio\Devices\BradeTia\DeviceOptions";

                    // On a 64-bit system this process reads the key under the 32-bit registry
                    // view.
                    if (CheckOSBitness.Is64BitOperatingSystem())
                        registryDeviceOptionsNodeName = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432NODE\Fenravio\Devices\BradeTia\DeviceOptions";

                    // Will be set to either 0 or 1, depending on the desire use the USB simulator.
                    Object value = Registry.GetValue(registryDeviceOptionsNodeName, "SimulateUSB", 0);

                    // Real mode is the default and stays in force when the value is missing, is
                    // not 1, or the registry read throws.
                    m_RunMode = EnumRunMode.Real;
                    // Only an integer value of exactly 1 selects simulation; a value of another
                    // type makes the cast throw, and the catch falls back to real mode.
                    if ((value != null) && ((int)value == 1))
                        m_RunMode = EnumRunMode.Simulation;
                }
                catch
                {
                    m_RunMode = EnumRunMode.Real;
                }

                // Now, get operation done real or simulated, as indicated above.
                if (m_RunMode == EnumRunMode.Simulation)
                {
                    // Generic registry key indicator for simulator for user by QA for testing purposes.
                    string registryModuleNodeName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Fenravio\USB Simulator";

                    // This test looks only at the platform family, not at bitness, so on NT-based
                    // Windows the first path is always used.
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                        registryModuleNodeName = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432NODE\Fenravio\USB Simulator";

                    String value = (String)Registry.GetValue(registryModuleNodeName, "SimulatorFileSpec", String.Empty);

                    // A missing key gives null and a missing value gives the empty default; both
                    // stop the connect with instructions for fixing the registry.
                    if ((value == null) || (value.Length == 0))
                        throw new Exception(String.Format(
                            "\nCannot find SimulatorFileSpec in the Registry.\n\nEdit the Registry as follows ...\nKey = \"{0}\"\nString Value Name = \"{1}\"\nString's value should point to the complete filespec for the simulator on your machine.",
                            registryModuleNodeName, "SimulatorFileSpec"));

                    // Start the USB simulator minimized.
                    try
                    {
                        ProcessStartInfo process = new ProcessStartInfo(value);
                        // Shell execute is needed for the minimized window style to take effect
                        // and lets the file spec name any file the shell can open.
                        process.UseShellExecute = true;
                        process.WindowStyle = ProcessWindowStyle.Minimized;
                        Process.Start(process);
                    }
                    catch (Exception)
                    {
                        // The original exception is replaced by one that names the registry value
                        // to correct.
                        throw new Exception(String.Format("\nUSB simulator \"{0}\" failed to start.\n\nModify the \"{1}\" string in the Registry key \"{2}\"\nTo point to the completely qualified path for the USB simulator.", value, "SimulatorFileSpec", registryModuleNodeName));
                    }
                }
                else
                {
                    // Only real mode opens the named pipes here; in simulation mode this method
                    // starts the simulator and does not call the base connect.
                    base.Connect();
                }
            }
            // In simulation mode this can be false right after the simulator starts, because no
            // pipe connection has been made in this call.
            return IsConnected();
        }
        public override bool Disconnect()
        {
            // Give the USB simulator (if running) a chance to close itself.
            if (_singleton != null)
            {
                // The exit command is sent only while the connection is still open, before the
                // base disconnect releases the port.
                if ((m_RunMode == EnumRunMode.Simulation) && IsConnected())
                    ((CmdExit)base.SubmitCommand(new CmdExit())).ThrowExceptionIfReplyError();

                // base.Disconnect() releases the comm port.
                base.Disconnect();
                // The tracer is terminated before disposal, and clearing the static instance lets
                // CreateOnlyInstance build a new one later.
                _singleton.DebugTracer.Terminate();
                _singleton.Dispose();
                _singleton = null;
            }
            // Always returns true, even when no instance existed.
            return true;
        }
        /// <summary>
        /// Gets a peek from an arbitrary device register
        /// </summary>
        /// <param name="address">where to peek</param>
        /// <returns>value of the peek</returns>
        public Int32 Peek(Int32 address)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("Peek({0})", address.ToString()));
                // Returns 0 when disconnected, so a register that really holds 0 cannot be told
                // apart from a skipped read.
                return ((CPeek)base.SubmitCommand(new CPeek(address))).PeekValue;
            }
            TraceMessage(String.Format(
                "Peek({0}) not sent, {1} is disconnected!!", address.ToString(), DeviceName));
            return 0;
        }
        /// <summary>
        /// The caller must supply a buffer of at least the version length plus one chars, since no
        /// size is passed and the terminator is written after the last character.
        /// </summary>
        public unsafe Int32 FirmwareVersion(char* buffer)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("FirmwareVersion()"));
                if (_singleton != null)
                {
                    String firmwareVersion = _singleton.GetFirmwareVersion();

                    for (int i = 0; i < firmwareVersion.Length; i++)
                    {
                        buffer[i] = firmwareVersion.ToCharArray()[i];
                    }
                    buffer[firmwareVersion.Length] = (char)0;
                    // The returned count includes the terminating zero; for example, a version of
                    // "1.2.3" writes six chars and returns 6.
                    return (firmwareVersion.Length + 1);
                }
                return 0;
            }
            TraceMessage(String.Format(
                "FirmwareVersion() not sent, {0} is disconnected!!", DeviceName));
            return 0;
        }
        /// <summary>
        /// Writes a poke to an arbitrary device register
        /// </summary>
        /// <param name="address">where to poke</param>
        /// <param name="value">value to be poked</param>
        public void Poke(Int32 address, Int32 value)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("Poke({0},{1})", address.ToString(), value.ToString()));
                // The command is submitted for its effect alone; its reply carries no value used
                // here.
                _ = base.SubmitCommand(new CPoke(address, value));
            }
            else
            {
                TraceMessage(String.Format(
                    "Poke({0},{1}) not sent, {2} is disconnected!!", address.ToString(), value.ToString(), DeviceName));
            }
        }

        /// <summary>
        /// Write a value to the specified DAC channel of the microcontroller.
        /// </summary>
        /// <param name="dacNum">The dac hardware number [0-3]</param>
        /// <param name="dacChannel">The programming channel (sub-channel) of the dac [0-1]</param>
        /// <param name="value">The value.</param>
        /// <param name="calibrated">The value already contains a calibration factor.</param>
        public void WriteDAC(int dacNum, int dacChannel, float value, Boolean calibrated)
        {
            if (IsConnected())
            {
                TraceMessage(String.Format("WriteDAC({0},{1},{2},{3})", dacNum.ToString(), dacChannel.ToString(),
                    value.ToString(), calibrated.ToString()));

                // This command comes synchronously, so shouldn't need to trap subsequent commands before
                // it returns.Therefore lock is not needed.
                // It may be in error returning a value insertead of void
                // Leaving it gives the option of returning a value.
                _ = base.SubmitCommand(new CWriteDAC(dacNum, dacChannel, value, calibrated));
            }
            else
            {
                TraceMessage(String.Format("WriteDAC({0},{1},{2},{3}) not sent, {4} is disconnected!!", dacNum.ToString(),
                    dacChannel.ToString(), value.ToString(),
                    calibrated.ToString(), DeviceName));
            }
        }

        /// <summary>
        /// Read a value from the specified ADC channel of the microcontroller.
        /// </summary>
        /// <param name="adcChannel">ADC channel number</param>
        /// <param name="calibrated">the value shouldcontain a calibration factor.</param>
        /// <returns></returns>
        public float ReadADC(int adcChannel, Boolean calibrated)
        {
            // A disconnected device returns 0, which matches a genuine zero reading.
            float ret = 0;

            if (IsConnected())
            {
                TraceMessage(String.Format("ReadADC({0},{1})", adcChannel.ToString(), calibrated.ToString()));
                ret = ((CReadADC)base.SubmitCommand(new CReadADC(adcChannel, calibrated))).AdcValue;
            }
            else
            {
                TraceMessage(String.Format("ReadADC({0},{1}) not sent, {2} is disconnected!!", adcChannel.ToString(),
                    calibrated.ToString(), DeviceName));
            }
            return ret;
        }
        #endregion
        #region Debugging Support
        private void TraceMessage(String msg)
        {
            // All messages from this class share tracer mask 7 and the "SystemDevice." prefix.
            DebugTracer.TraceMessage(new DebugTracerMask(7), String.Format("SystemDevice.{0}", msg));
        }
        #endregion
        #region declarations
        // Singleton
        private static SystemDevice _singleton = null;
        /// <summary>
        /// The run mode is static, so it survives a Disconnect and is read again only on the next
        /// Connect that finds no open connection.
        /// </summary>
        private static SystemDevice.EnumRunMode m_RunMode = SystemDevice.EnumRunMode.Real;
        private static Object syncRoot = new Object();
        #endregion
    }
}
