// Stand-in for the maker's port router COM server (CaliperPortRouterLib.CaliperUSBRouter), which
// serves each registered USB channel of an instrument as the named pipe \\.\pipe\<name>. Here the
// pipes and the instruments behind them are served by stubs/instrument/instrument.py; this class
// keeps the registrations the devices make, as the router's table of channels.
using System.Collections.Generic;

namespace CaliperPortRouterLib
{
    public class CaliperUSBRouter
    {
        private readonly Dictionary<string, string> m_Channels = new Dictionary<string, string>();

        /// <summary>
        /// Registers channel nPort (1-based) of the instrument of type nDeviceType under the pipe
        /// name strPipeName, with its input and output buffer sizes in bytes. A later registration
        /// of the same channel replaces the earlier one.
        /// </summary>
        public void Register(int nDeviceType, uint nPort, int nInBufferSize, int nOutBufferSize, string strPipeName)
        {
            lock (m_Channels)
            {
                m_Channels[nDeviceType + "." + nPort] = strPipeName;
            }
        }
    }
}
