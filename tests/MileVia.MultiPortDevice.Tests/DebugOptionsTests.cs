/*
 * Drives the debug options form of a multi-port device. It checks that applied options reach the
 * running tracer and persist for a new device. It also checks that a form built for a device
 * without a tracer tolerates its log-file button. Private controls and handlers are reached by
 * reflection through their field and method names, and the registry options and log file are
 * removed afterwards.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using MileVia.UtilDebugTracer;
using Xunit;

namespace MileVia.MultiPortDevice.Tests
{
    public class DebugOptionsTests
    {
        private sealed class OptionsDevice : MultiPortDevice
        {
            public override string DeviceName { get { return "OptionsTestDevice"; } }
        }

        private sealed class NoTracerDevice : CDebugTracerDevice
        {
            public NoTracerDevice() { m_DebugTracer = null; }
            public override bool PortsReady { get { return false; } }
        }

        /// <summary>
        /// Reads a private instance field by name, so renaming a control on the form breaks this
        /// lookup.
        /// </summary>
        private static T Field<T>(object form, string strName)
        {
            return (T)form.GetType().GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void AppliedOptionsReachTheRunningTracerAndAreSaved()
        {
            var device = new OptionsDevice();
            string strLog = device.DebugTracer.LogFileName;
            try
            {
                // ShowDebugOptions blocks while the form is open, so the form is driven from a
                // WinForms timer whose Tick is raised by the message loop running during that
                // call.
                var timer = new Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    Form form = Application.OpenForms.OfType<CDebugOptionsForm>().FirstOrDefault();
                    if (form == null) return;
                    // Stopping first makes the form change and apply only once.
                    timer.Stop();
                    Field<CheckBox>(form, "cb_LogDeviceFunc").Checked = true;
                    Field<TextBox>(form, "LogFileLimit").Text = "3";
                    Field<Button>(form, "btnApply").PerformClick();
                };
                timer.Start();
                Assert.True(device.ShowDebugOptions());

                // Traced under DEVICE_FUNC, the category the form just enabled for the log file.
                device.DebugTracer.TraceMessage(new DebugTracerMask((int)DebugTrace.DEVICE_FUNC), "traced after apply");
                System.Threading.Thread.Sleep(1500);    // the tracer drops what is still queued when it ends
                device.Dispose();
                Assert.Contains("traced after apply", File.ReadAllText(strLog));

                // A new device reads the saved options: logging for DEVICE_FUNC stays on, showing
                // stays off, and the limit 3 is taken as megabytes.
                device = new OptionsDevice();
                Assert.True(device.DebugTracer.Mask.GetLogBit(DebugTrace.DEVICE_FUNC));
                Assert.False(device.DebugTracer.Mask.GetShowBit(DebugTrace.DEVICE_FUNC));
                Assert.Equal(3u * 1024 * 1024, device.DebugTracer.MaxLogFileSize);
            }
            finally
            {
                device.Dispose();
                // Removes the options the device saved and then its log file, so a later run does
                // not see them.
                Registry.CurrentUser.DeleteSubKeyTree(device.DebugTracer.RegistryPath, false);
                File.Delete(strLog);
            }
        }

        [Fact]
        public void LocateLogFileOfADeviceWithoutTracerDoesNothing()
        {
            // Passes when the click handler throws nothing for a device whose tracer is null.
            using (var form = new CDebugOptionsForm(new NoTracerDevice()))
                form.GetType().GetMethod("LocateLogFile_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { null, System.EventArgs.Empty });
        }
    }
}
