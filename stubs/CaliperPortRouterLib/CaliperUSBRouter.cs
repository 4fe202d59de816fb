// Stand-in for the maker's port router COM server (CaliperPortRouterLib.CaliperUSBRouter), which
// serves each registered USB channel of an instrument as the named pipe \\.\pipe\<name>. Here the
// pipes and the instruments behind them are served by stubs/instrument/instrument.py under the
// names the devices open, so a registration has nothing more to do.
namespace CaliperPortRouterLib
{
    public class CaliperUSBRouter
    {
        /// <summary>
        /// Registers channel nPort (1-based) of the instrument of type nDeviceType under the pipe
        /// name strPipeName, with its input and output buffer sizes in bytes.
        /// </summary>
        public void Register(int nDeviceType, uint nPort, int nInBufferSize, int nOutBufferSize, string strPipeName)
        {
        }
    }
}
