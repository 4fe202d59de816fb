/*
 * Configures the reader through environment variables, then searches for it and opens the first
 * one found. It reports each tag ID read while the laser is on, then stops the laser and closes
 * the connection. Without at least a reader version and one tag it prints usage and returns 2; if
 * no reader is found it returns 1.
 */
using System;
using System.Threading;
using IxteLor.IDReader.Public;

namespace IxteLor.IDReader.Example
{
    /// <summary>
    /// Reads tags through the stand-in reader (stubs/winapi-reader):
    /// IxteLor.IDReader.Example.exe V1|V2|V3 TAGID...
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: IxteLor.IDReader.Example.exe V1|V2|V3 TAGID...");
                return 2;
            }
            // The stand-in reader is plugged in, with these tags in front of it, by its settings.
            Environment.SetEnvironmentVariable("IDREADER_READERS", args[0] + ":4711");
            // The remaining arguments become a comma list: "V2 11 12" sets readers to "V2:4711"
            // and tags to "11,12".
            Environment.SetEnvironmentVariable("IDREADER_TAGS", string.Join(",", args, 1, args.Length - 1));

            IDReaderFoundEventArgs found = null;
            var finder = new IDReaderDeviceFinder();
            // The ?? keeps only the first reader reported when the search finds more than one.
            finder.Found += (s, e) => found = found ?? e;
            finder.Search();
            if (found == null)
            {
                Console.WriteLine("no reader found");
                return 1;
            }

            using (IDReaderConnection connection = found.Open())
            {
                Console.WriteLine("opened reader {0}", connection.UnitID);
                // Both handlers are attached before StartLaser, so no read or close is missed.
                connection.IDRead += (s, e) => Console.WriteLine("read ID {0} (repeat {1})", e.IDRead.ID, e.IDRead.Repeat);
                connection.ClosedOrDisconnected += (s, e) => Console.WriteLine("reader {0} closed", e.UnitID);
                connection.StartLaser();
                Console.WriteLine("laser on");
                // Allows 1 s plus 0.5 s per tag; two tags give 2 s.
                Thread.Sleep(TimeSpan.FromSeconds(1 + 0.5 * (args.Length - 1)));
                connection.StopLaser();
                Console.WriteLine("laser off");
                // The connection is closed explicitly, and then disposed again by the using block.
                connection.Close();
            }
            return 0;
        }
    }
}
