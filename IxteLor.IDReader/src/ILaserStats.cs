/*
 * Laser readings for supply voltage, PCB temperature and the monitor diode, with a Poll method and
 * individual read methods.
 */
namespace IxteLor.IDReader
{
    internal interface ILaserStats
    {
        double Vdd { get; }
        double PcbTempDegC { get; }
        double MonitorDiodeVolts { get; }
        double MonitorPowerWatts { get; }
        void Poll();
        void ReadLaserVdd();
        void ReadMonitorDiode();
        void ReadLaserPcbTemp();
    }
}
