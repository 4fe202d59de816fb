/*
 * Lists whether a cartridge is inserted, removed, or not yet known.
 */
namespace MileVia.MultiPortDevice
{
    public enum CartridgeState
    {
        Unknown = 0,
        Inserted = 1,
        Removed = 2
    }
}
