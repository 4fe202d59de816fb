using System.IO.Ports;
using MileVia.UtilDebugTracer;
namespace MileVia.MultiPortDevice
{
}
