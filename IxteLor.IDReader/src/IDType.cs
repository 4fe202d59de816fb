/*
 * Byte-valued ID types, with 0xFF reserved for Unknown.
 */
namespace IxteLor.IDReader
{
    internal enum IDType:byte
    {
        LegacyPChip500 = 0,
        LegacyPChip250 = 1,
        CodedPChip12 = 2,
        CodedPChip16 = 3,
        CodedPChip20 = 4,
        CodedPChip24 = 5,
        CodedPChip28 = 6,
        CodedPChip32 = 7,
        Unknown = 0xFF
    }
}
