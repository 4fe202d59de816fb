// Stand-in for FTDI's D2XX driver and its managed wrapper FTD2XX_NET (neither is served, and no
// FTDI device is attached here). The device list comes from the environment variable
// FTDI_DEVICES, read on every call: entries "LOCID=Description" separated by ';', LOCID in
// decimal or 0x-hex, for example FTDI_DEVICES="0x1011=IxteLor Reader A;0x2022=IxteLor Reader B".
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FTD2XX_NET
{
    /// <summary>One entry of the D2XX device list.</summary>
    public class FTDIDevNodeInfo
    {
        public uint LocId;
        public string Description;
    }

    public class FTDI
    {
        public const string DevicesVariable = "FTDI_DEVICES";

        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_PARAMETER,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            List<FTDIDevNodeInfo> list;
            FT_STATUS status = ReadDevices(out list);
            if (status == FT_STATUS.FT_OK)
                devcount = (uint)list.Count;
            return status;
        }

        /// <summary>Fills devicelist from the start; the array must hold every device.</summary>
        public FT_STATUS GetDeviceList(FTDIDevNodeInfo[] devicelist)
        {
            if (devicelist == null)
                return FT_STATUS.FT_INVALID_PARAMETER;
            List<FTDIDevNodeInfo> list;
            FT_STATUS status = ReadDevices(out list);
            if (status != FT_STATUS.FT_OK)
                return status;
            if (devicelist.Length < list.Count)
                return FT_STATUS.FT_INVALID_ARGS;
            for (int i = 0; i < list.Count; i++)
                devicelist[i] = list[i];
            return FT_STATUS.FT_OK;
        }

        private static FT_STATUS ReadDevices(out List<FTDIDevNodeInfo> list)
        {
            list = new List<FTDIDevNodeInfo>();
            string setting = Environment.GetEnvironmentVariable(DevicesVariable);
            if (string.IsNullOrEmpty(setting))
                return FT_STATUS.FT_OK;
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(new[] { '=' }, 2);
                string loc = parts[0].Trim();
                uint locId;
                bool ok = loc.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? uint.TryParse(loc.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out locId)
                    : uint.TryParse(loc, NumberStyles.Integer, CultureInfo.InvariantCulture, out locId);
                if (!ok)
                    return FT_STATUS.FT_OTHER_ERROR;
                string description = parts.Length > 1 ? parts[1].Trim() : "";
                list.Add(new FTDIDevNodeInfo { LocId = locId, Description = description });
            }
            return FT_STATUS.FT_OK;
        }
    }
}
