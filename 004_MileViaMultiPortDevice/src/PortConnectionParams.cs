using System.IO.Ports;

namespace MileVia.MultiPortDevice
{
}
