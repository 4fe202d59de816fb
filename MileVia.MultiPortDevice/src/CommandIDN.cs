/*
 * Sends the instrument identification query and fills the device's identification fields from the
 * reply. The constructor encodes the carriage-return-terminated query into the command bytes.
 * ParseReply extracts four comma-separated fields after the echoed query, then sets the device's
 * Ready flag from its ports.
 */
using System;
using System.Text.RegularExpressions;
using MileVia.UtilDebugTracer;

namespace MileVia.MultiPortDevice
{
    public class CommandIDN : CCommand
    {
        internal class ConstantCommands
        {
            internal static string CMD_IDN = "IDN?\r";
            internal static string PARSE_IDN = "IDN?";
        }

        public CommandIDN() : base(false) 
        {
            byte[] p = CCommand.FromStringToByteArray(CommandIDN.ConstantCommands.CMD_IDN);
            Append(p);
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            if (device != null)
            {
                // The reply must start with a case-insensitive RA, then a numeric field between
                // whitespace, then the echoed IDN?, then four comma-separated fields, each running
                // to the next comma or the end of input. For example, "RA 42 IDN? Maker, Type,
                // 123, 1.0" captures Maker, Type, 123 and 1.0, and the spaces after each comma are
                // skipped.
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(
                    "[Rr][Aa]" +        // start and leading command id
                    @"\s[\d]+\s" +      // time stamp
                    @"IDN\?" +          // command echo
                    @"\s*" +            // spaces ignored
                    @"(?<Manufacturer>[^,]*)" +
                    @"[,]" +                        // ,
                    @"\s*" +
                    @"(?<DeviceType>[^,]*)" +       // IDN?, 0016
                    @"[,]" +                        // ,
                    @"\s*" +
                    @"(?<SerialNumber>[^,]*)" +     // 11_11_165F
                    @"[,]" +                        // ,
                    @"\s*" +
                    @"(?<FirmwareVersion>[^,]*)");  // 28.6.1254.23326 ( Device Driver  29.4.1198.18258 )
                System.Text.RegularExpressions.MatchCollection ObjColl = rx.Matches(strReply);

                if (ObjColl.Count > 0 && ObjColl[0].Groups.Count >= 4)
                {
                    GroupCollection groups = ObjColl[0].Groups;

                    try
                    {
                        // Every group is named, and .NET numbers named groups after the whole
                        // match in order of appearance, so indices 1 to 4 are Manufacturer,
                        // DeviceType, SerialNumber and FirmwareVersion; the manufacturer is stored
                        // in InstrumentIDN.
                        int igroup = 1; // index 0 is reserved for entire match, so use start with index 1
                        device.DeviceInfo.InstrumentIDN = groups[igroup++].Value;
                        device.DeviceInfo.DeviceType = groups[igroup++].Value;
                        device.DeviceInfo.SerialNumber = groups[igroup++].Value;
                        device.DeviceInfo.FirmwareVersion = groups[igroup++].Value;
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // Runs whether or not the reply matched, so an unparsable reply leaves the old
                // identification fields in place but still updates Ready.
                device.Ready = device.PortsReady; // device is ready only if all ports are also ready.
            }
        }
    }
}
