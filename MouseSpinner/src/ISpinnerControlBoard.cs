/*
 * IComWrapper abstracts the serial port and hands received lines to the TryOpen callback;
 * ISpinnerControlBoard lists the motor operations that Hal calls on either the real board or the
 * emulator.
 */
using System;

namespace MouseSpinner
{
    /// <summary>
    /// Interface to the serial port wrapper
    /// </summary>
    internal interface IComWrapper : IDisposable
    {
        string PortName { get; set; }

        bool TryOpen(Action<string> dataReceivedAction = null);
        void Write(string command);
        void Close();
        bool IsOpen();
        Exception Error { get; }
    }

    internal interface ISpinnerControlBoard
    {
        void Home();
        void RotateTo(uint degreesFromHome);
        uint GetCurrentAngle();
        bool Initialize(string config, out string errorMessage);
        bool IsConnected();
        void Abort();
    }
}
