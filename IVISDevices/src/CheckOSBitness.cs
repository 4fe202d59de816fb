using System;

namespace IVISDevices
{
    /// <summary>
    /// Tells whether the operating system is 64-bit, so SystemDevice can pick the registry view
    /// that holds the device options.
    /// </summary>
    internal static class CheckOSBitness
    {
        internal static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
