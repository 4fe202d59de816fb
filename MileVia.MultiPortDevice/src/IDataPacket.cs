/*
 * Declares a contract whose implementers report their point count as an int.
 */
namespace MileVia.MultiPortDevice
{    
    public interface IDataPacket 
    {
        int GetNumPoints();
    }
} 
