using System;
using MouseSpinner;

namespace MouseSpinner.Example
{
    /// <summary>
    /// Runs the spinner's jobs on the board's emulator, then on the board when one is found: MouseSpinner.Example.exe CONFIG DEGREES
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
            RunJobs(hal, args[0], degrees);

            var board = new Hal(out error);
            Console.WriteLine($"connect (board): {board.IsConnected()} {error}");
            if (board.IsConnected())
                RunJobs(board, args[0], degrees);
            return 0;
        }

        private static void RunJobs(Hal hal, string config, ushort degrees)
        {
            string error;
            Console.WriteLine($"initialize {config}: {hal.Initialize(config, out error)} {error}");
            Console.WriteLine($"rotate to {degrees}: {hal.TryRotateTo(degrees, out error)} {error}");
            // Hal reads the angle within TryRotateTo: a second call only reads it and compares.
            Console.WriteLine($"read angle back (is {degrees}): {hal.TryRotateTo(degrees, out error)} {error}");
            Console.WriteLine($"home: {hal.TryHome(out error)} {error}");
            Console.WriteLine($"abort: {hal.Abort(out error)} {error}");
        }
    }
}
