/*
 * Tests the tracer's background writer. It checks which messages reach the log file or the window
 * depending on the master mask's log and show bits, how byte dumps are formatted, and how the log
 * rotates past its size limit. It also checks recovery after a log that could not be opened and
 * after Terminate, and that the window's placement is kept in the registry. Messages are written
 * later than they are traced, so each test sleeps before Terminate, which drops anything still
 * queued. The last test checks the mask rules directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MileVia.UtilDebugTracer;
using Xunit;

public class DebugTracerTests
{
    /// <summary>
    /// Builds a master mask with only one log bit set and no show bits, so only messages meeting
    /// that bit are logged.
    /// </summary>
    static DebugTracerMask LogOnly(DebugTrace category)
    {
        DebugTracerMask mask = new DebugTracerMask(false);
        mask.SetLogBit(category, true);
        return mask;
    }

    [Fact]
    public void LogFileGetsMessagesMeetingLogBitsWithDumpAndRotates()
    {
        // Uses a fresh folder under the temp path for each test, and deletes it at the end.
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "trace.txt");
        DebugTracer tracer = new DebugTracer { LogFileName = log, MaxLogFileSize = 1000000, Mask = LogOnly(DebugTrace.DEVICE_FUNC) };
        tracer.Begin();
        // MaxLogLength 4 cuts the five-byte dump short, so that line ends in ~more~.
        DebugTracerMask text = new DebugTracerMask(7) { MaxLogLength = 4 };
        tracer.TraceMessage(text, "func");
        // This mask does not meet the master's log bit, so "parse" never appears in the file.
        tracer.TraceMessage(new DebugTracerMask(8), "parse");
        tracer.TraceMessage(text, "text", new byte[] { 0x41, 0x42, 0x20, 0x0A, 0x43 }, 5);
        // Binary dumps the bytes in hex, and only the two counted bytes of the three are written.
        tracer.TraceMessage(new DebugTracerMask(7) { Binary = true }, "bin", new byte[] { 0x41, 0x0A, 0x42 }, 2);
        Thread.Sleep(1500); // Terminate drops what is still queued
        tracer.Terminate();
        string[] lines = File.ReadAllLines(log);
        Assert.Equal("------------------ Start of Log --------------", lines[0]);
        Assert.EndsWith("] func", lines[1]);
        Assert.EndsWith("] text  A B .. 0A ~more~", lines[2]);
        Assert.EndsWith("] bin  41 0A", lines[3]);
        Assert.Equal("------------------ End of Log --------------", lines[4]);
        Assert.Equal(5, lines.Length);

        // Past MaxLogFileSize (checked on the flushed length) the next message moves the log to
        // *.Log.Backup and starts afresh.
        tracer = new DebugTracer { LogFileName = log, MaxLogFileSize = 100, Mask = LogOnly(DebugTrace.DEVICE_FUNC) };
        tracer.Begin();
        for (int i = 0; i < 12; i++)
        {
            tracer.TraceMessage(text, "line " + i);
        }
        Thread.Sleep(1500); // Terminate drops what is still queued
        tracer.Terminate();
        // ChangeExtension turns trace.txt into trace.Log.Backup.
        string backup = File.ReadAllText(Path.ChangeExtension(log, "Log.Backup"));
        Assert.Contains("] line 9" + Environment.NewLine, backup);
        Assert.EndsWith("------------------ To Be Continued --------------" + Environment.NewLine, backup);
        lines = File.ReadAllLines(log);
        Assert.Equal("------------------ Continued --------------", lines[0]);
        Assert.EndsWith("] line 10", lines[1]);
        Directory.Delete(Path.GetDirectoryName(log), true);
    }

    [Fact]
    public void TracingGoesOnAfterALogThatCouldNotBeOpenedAndAfterTerminate()
    {
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "trace.txt");
        // Each pass appends to the previous name, creating folders named trace.txt 1, trace.txt 1
        // 2, and so on up to trace.txt 1 2 3 4 5. None of these names can then be opened as a
        // file.
        string numbered = log;
        for (int i = 1; i <= 5; i++)
        {
            Directory.CreateDirectory(numbered += " " + i); // the numbered fallbacks are folders
        }
        DebugTracer tracer = new DebugTracer { LogFileName = log, MaxLogFileSize = 1000000, Mask = LogOnly(DebugTrace.DEVICE_FUNC) };
        // Holding the log open with no sharing means Begin cannot open it while the tracer starts.
        using (new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            tracer.Begin();
            Thread.Sleep(500);
        }
        tracer.UpdateTracer(); // the last numbered name is a folder too, so no log is created
        Thread.Sleep(500);
        // Once the stream is closed, restoring the name and calling UpdateTracer opens the real
        // log again.
        tracer.LogFileName = log;
        tracer.UpdateTracer();
        tracer.TraceMessage(new DebugTracerMask(7), "reopened");
        Thread.Sleep(1500); // Terminate drops what is still queued
        tracer.Terminate();
        // Begin after Terminate starts the same tracer on the same file again. The new Start of
        // Log header is expected at index 3, after the earlier session's lines.
        tracer.Begin();
        tracer.TraceMessage(new DebugTracerMask(7), "again");
        Thread.Sleep(1500);
        tracer.Terminate();
        string[] lines = File.ReadAllLines(log);
        Assert.EndsWith("] reopened", lines[1]);
        Assert.Equal("------------------ Start of Log --------------", lines[3]);
        Assert.EndsWith("] again", lines[4]);
        Directory.Delete(Path.GetDirectoryName(log), true);
    }

    [Fact]
    public void WindowGetsMessagesMeetingShowBitsAndKeepsItsPlaceInRegistry()
    {
        string regPath = @"SOFTWARE\MileVia\UtilDebugTracer.Tests";
        // Writes the window placement the tracer is expected to restore. Width 420 and Height 310
        // are checked against the form's size later.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(regPath))
        {
            key.SetValue("XOrigin", 20);
            key.SetValue("YOrigin", 30);
            key.SetValue("Width", 420);
            key.SetValue("Height", 310);
        }
        // Only one show bit is set, so the asserts expect mask 6 to reach the window and mask 7
        // not to.
        DebugTracerMask master = new DebugTracerMask(false);
        master.SetShowBit(DebugTrace.PORT_FUNC, true);
        DebugTracer tracer = new DebugTracer { WindowCaption = "Test", RegistryPath = regPath, Mask = master };
        tracer.Begin();
        tracer.TraceMessage(new DebugTracerMask(6), "shown");
        tracer.TraceMessage(new DebugTracerMask(7), "hidden");
        Form form = null;
        // Polls the open forms every 100 ms, up to 100 times, until the window titled with the
        // caption plus " - Debug Window" appears.
        for (int i = 0; i < 100 && form == null; i++)
        {
            Thread.Sleep(100);
            form = Application.OpenForms.Cast<Form>().SingleOrDefault(f => f.Text == "Test - Debug Window");
        }
        Thread.Sleep(1000);
        // The list box is read through Invoke, so it is touched on the thread that owns the
        // window.
        string[] items = (string[])form.Invoke(new Func<string[]>(() =>
            form.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray()));
        Assert.Single(items);
        Assert.EndsWith("] shown", items[0]);
        Assert.Equal(new System.Drawing.Size(420, 310), form.Size);

        // Resizing before Terminate lets the test check that Terminate disposes the window and
        // saves the new width to the registry.
        form.Invoke(new Action(() => form.Size = new System.Drawing.Size(450, 320)));
        tracer.Terminate();
        Assert.True(form.IsDisposed);
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
        {
            Assert.Equal(450, key.GetValue("Width"));
        }
    }

    [Fact]
    public void MaskRules()
    {
        DebugTracerMask master = new DebugTracerMask(false);
        Assert.False(master.Any());
        master.SetLogBit(DebugTrace.RD_PORT, true);
        master.SetShowBit(DebugTrace.DEVICE_PARSE, true);
        Assert.True(master.IsLog() && master.IsShow());

        // The static checks test a message mask against the master. Per the asserts, 2 passes only
        // the log check, 8 only the show check, 11 neither, and an all-true mask passes the log
        // check.
        Assert.True(DebugTracerMask.IsLog(master, new DebugTracerMask(2)));
        Assert.False(DebugTracerMask.IsShow(master, new DebugTracerMask(2)));
        Assert.True(DebugTracerMask.IsShow(master, new DebugTracerMask(8)));
        Assert.False(DebugTracerMask.IsLog(master, new DebugTracerMask(8)));
        Assert.False(DebugTracerMask.IsLog(master, new DebugTracerMask(11)) || DebugTracerMask.IsShow(master, new DebugTracerMask(11)));
        Assert.True(DebugTracerMask.IsLog(master, new DebugTracerMask(true)));

        // Clearing one log bit of a message leaves its show bits, so the message still shows but
        // no longer logs.
        DebugTracerMask message = new DebugTracerMask(7);
        message.SetLogBit(DebugTrace.DEVICE_FUNC, false);
        Assert.True(message.Any() && message.IsShow() && !message.IsLog());
    }
}
