/*
 * Asks the device for its cartridge state and records whether a cartridge is present. ParseReply
 * splits the reply on commas and spaces and reads the fourth token as an integer flag.
 */
using System;
using MileVia.UtilDebugTracer;

namespace MileVia.MultiPortDevice
{
    public class CommandQueryCartridge : CCommand
    {
        internal class ConstantCommands
        {
            internal static string CMD_QUERY_CARTRIDGE = "GET_CARTRIDGE_STATE\r";
            internal static string PARSE_QUERY_CARTRIDGE = "GET_CARTRIDGE_STATE";
        }

        public CommandQueryCartridge() : base(false) 
        {
            byte[] p = CCommand.FromStringToByteArray(CommandQueryCartridge.ConstantCommands.CMD_QUERY_CARTRIDGE);
            Append(p);
        }

        public override void ParseReply(CDebugTracerDevice device, string strReply)
        {
            MultiPortDevice objDevice = (MultiPortDevice)device;

            if (objDevice != null)
            {
                try
                {
                    // Empty tokens are dropped, so runs of separators count once; e.g. "ra 12
                    // GET_CARTRIDGE_STATE 1" yields four tokens, and token[3] = "1" sets
                    // CartridgeDetected to true, while "0" sets it to false.
                    string[] token = strReply.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // A reply with fewer than four tokens, or with a non-numeric fourth token
                    // (FormatException), leaves CartridgeDetected unchanged.
                    if (token.Length >= 4)
                    {
                        objDevice.CartridgeDetected = (int.Parse(token[3]) == 0) ? false : true;
                    }
                }
                catch (FormatException)
                {

                }
            }
        }
    }
}
