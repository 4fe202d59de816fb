/// <summary>
/// Result of every Module1 function: 0 OK, 1 failure, 2 not implemented, 49 no instance or not
/// initialized, 50 not connected; other values are the device's own command status.
/// </summary>
internal enum Status
{
    Ok = 0,
    Failure = 1,
    NotImplemented = 2,
    NotInitialized = 49,
    NotConnected = 50
}

/// <summary>The host's handle of the motor device (only pointers to it are passed).</summary>
internal struct MotorControl
{
}

/// <summary>The host's handle of the system board.</summary>
internal struct SystemDevice
{
}

/// <summary>The host's handle of the heater.</summary>
internal struct TemperatureControl
{
}

/// <summary>The host's handle of the X-ray source.</summary>
internal struct XRayControl
{
}

/// <summary>The host's handle of the digital I/O board; its enums match DAIOInterface's.</summary>
internal struct IOControl
{
    public enum eDac { xfoPowerDac, innerLedDac, outerLedDac, maxNumDacs };
    public enum eLed
    {
        xfoPowerLed,
        innerLed,
        outerLed,
        fovProjectorLed,
        darkBoxLed,
        xfoTopIllumLed,
        maxNumLeds
    };
}
