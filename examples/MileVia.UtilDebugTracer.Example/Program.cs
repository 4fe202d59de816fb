/*
 * Builds a master mask that logs and shows only the device-function and RD-port categories, then
 * starts the tracer with it. Messages are traced from the main thread and a worker thread. A
 * binary RD packet is dumped, and a parse-category message is left out because its bit is not in
 * the master mask. After keeping the window open for a while, the tracer is terminated and the log
 * file is printed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using MileVia.UtilDebugTracer;

namespace MileVia.UtilDebugTracer.Example
{
    /// <summary>
    /// Traces from two threads to a log file and the live window:
    /// MileVia.UtilDebugTracer.Example.exe LOGFILE [SECONDS_WINDOW_STAYS_OPEN]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: MileVia.UtilDebugTracer.Example.exe LOGFILE [SECONDS]");
                return 2;
            }
            int seconds = args.Length > 1 ? int.Parse(args[1]) : 3;

            // Log and show the device function and RD port categories; the parse category is off.
            DebugTracerMask mask = new DebugTracerMask(false);
            // Only bits 7 and 2 end up set in both the Log and Show sets.
            mask.SetLogBit(DebugTrace.DEVICE_FUNC, true);
            mask.SetShowBit(DebugTrace.DEVICE_FUNC, true);
            mask.SetLogBit(DebugTrace.RD_PORT, true);
            mask.SetShowBit(DebugTrace.RD_PORT, true);

            DebugTracer tracer = new DebugTracer();
            tracer.LogFileName = args[0];
            tracer.MaxLogFileSize = 1024 * 1024;
            tracer.WindowCaption = "Example";
            tracer.RegistryPath = @"SOFTWARE\MileVia\UtilDebugTracer.Example";
            tracer.Mask = mask;
            // All settings, including the mask, are assigned before Begin.
            tracer.Begin();

            // Binary makes the dump show every byte in hex. The 8-byte packet below fits within
            // the default 64-byte limit, so it is dumped whole.
            DebugTracerMask rdMask = new DebugTracerMask((int)DebugTrace.RD_PORT) { Binary = true };
            Thread worker = new Thread(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    tracer.TraceMessage(new DebugTracerMask((int)DebugTrace.DEVICE_FUNC), "worker step " + i);
                    Thread.Sleep(50);
                }
            });
            worker.Start();
            tracer.TraceMessage(new DebugTracerMask((int)DebugTrace.DEVICE_FUNC), "main: IDN?");
            // Category 8 shares no bit with the master mask (bits 2 and 7), so this message goes
            // neither to the log nor to the window.
            tracer.TraceMessage(new DebugTracerMask((int)DebugTrace.DEVICE_PARSE), "main: parse trace (not logged, category off)");
            byte[] packet = Encoding.ASCII.GetBytes("RD\u0003\u0000data");
            tracer.TraceMessage(rdMask, "main: RD packet", packet, packet.Length);
            // The worker's three messages are all traced before the window wait starts.
            worker.Join();

            Console.WriteLine("window open for {0} s ...", seconds);
            Thread.Sleep(seconds * 1000);
            tracer.Terminate();

            Console.WriteLine("log file " + args[0] + ":");
            // The log is read only after Terminate has ended the tracer.
            Console.Write(File.ReadAllText(args[0]));
            return 0;
        }
    }
}
