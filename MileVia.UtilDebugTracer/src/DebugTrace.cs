namespace MileVia.UtilDebugTracer
{
    /// <summary>
    /// The trace categories. Each is a bit number in the Log and Show sets of a DebugTracerMask.
    /// The port categories are the port numbers the pipe ports pass.
    /// </summary>
    public enum DebugTrace
    {
        IN_PORT = 0,
        EV_PORT = 1,
        RD_PORT = 2,
        COM_FUNC = 3,
        COM_EVENT = 4,
        COM_DATA_ACQ = 5,
        PORT_FUNC = 6,
        DEVICE_FUNC = 7,
        DEVICE_PARSE = 8
    }
}
