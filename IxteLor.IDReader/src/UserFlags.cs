/*
 * Holds a four-byte parameter block of user flags, with each property tied by Bitfield attributes
 * to a bit position and width; the constructor sets all four one-bit flags true.
 */
namespace IxteLor.IDReader
{
  internal class UserFlags : ParameterStruct
  {
    internal const int ByteCount = 4;

    public UserFlags() : base(ByteCount)
    {
      LaserParamsNotSet = true;
      PulsingParamsNotSet = true;
      UseTuneFileInfo = true;
      InvertA2DIn = true;
    }

    public bool LaserParamsNotSet { [Bitfield(0, 1)] get; [Bitfield(0, 1)] set; }
    public bool PulsingParamsNotSet { [Bitfield(1, 1)] get; [Bitfield(1, 1)] set; }    
    public bool UseTuneFileInfo { [Bitfield(2, 1)] get; [Bitfield(2, 1)] set; }
    public bool InvertA2DIn { [Bitfield(3, 1)] get; [Bitfield(3, 1)] set; }
    public byte MinRepeatCount { [Bitfield(4, 8)] get; [Bitfield(4, 8)] set; }
    public byte MinRepeatCountLegacy { [Bitfield(12, 8)] get; [Bitfield(12, 8)] set; }

    public bool IsMinRepeatCountSet()
    {
      // Both counts must differ from 0xff, so a MinRepeatCount of 5 with a legacy value of 0xff
      // still counts as unset.
      return (MinRepeatCount != 0xff) && (MinRepeatCountLegacy != 0xff);
    }

  }
}
