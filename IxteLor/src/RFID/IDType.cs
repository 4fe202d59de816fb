/*
 * Byte-sized ID format codes: two legacy kinds, six coded kinds, and 255 for unknown.
 */
namespace IxteLor.RFID
{
    public enum IDType : byte
    {
        LegacyPChip500 = 0,
        LegacyPChip250 = 1,
        CodedPChip12 = 2,
        CodedPChip16 = 3,
        CodedPChip20 = 4,
        CodedPChip24 = 5,
        CodedPChip28 = 6,
        CodedPChip32 = 7,
        Unknown = 255
    }
}
