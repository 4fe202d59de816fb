// Stand-in for NI-DAQmx's .NET API (NationalInstruments.DAQmx, NI's vendor SDK, not served by NuGet):
// the enumeration members the callers use.
using System;

namespace NationalInstruments.DAQmx
{
    [Flags]
    public enum PhysicalChannelTypes
    {
        AI = 1,
        AO = 2,
        DOPort = 4,
    }

    public enum PhysicalChannelAccess
    {
        External,
    }

    public enum AITerminalConfiguration
    {
        Rse,
    }

    public enum AIVoltageUnits
    {
        Volts,
    }

    public enum AOVoltageUnits
    {
        Volts,
    }

    public enum ChannelLineGrouping
    {
        OneChannelForAllLines,
    }

    public enum DOOutputDriveType
    {
        OpenCollector,
    }
}
