using System;
using MouseSpinner;

namespace MouseSpinner.Example
{
    /// <summary>
    /// Runs the spinner's jobs on the board's emulator: MouseSpinner.Example.exe CONFIG DEGREES
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || !ushort.TryParse(args[1], out ushort degrees))
            {
                Console.WriteLine("usage: MouseSpinner.Example.exe SM=16:HC=200:RC=500:HA=5000:HV=3000:A=5000:V=3000 DEGREES");
                return 2;
            }
            string error;
            var hal = new Hal(out error, emulation: true);
            Console.WriteLine($"connect (emulator): {hal.IsConnected()} {error}");
            Console.WriteLine($"initialize {args[0]}: {hal.Initialize(args[0], out error)} {error}");
            Console.WriteLine($"rotate to {degrees}: {hal.TryRotateTo(degrees, out error)} {error}");
            // Hal reads the angle within TryRotateTo: a second call only reads it and compares.
            Console.WriteLine($"read angle back (is {degrees}): {hal.TryRotateTo(degrees, out error)} {error}");
            Console.WriteLine($"home: {hal.TryHome(out error)} {error}");
            Console.WriteLine($"abort: {hal.Abort(out error)} {error}");

            var board = new Hal(out error);
            Console.WriteLine($"connect (board): {board.IsConnected()} {error}");
            return 0;
        }
    }
}
