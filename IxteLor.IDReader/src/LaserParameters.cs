/*
 * Holds the four laser DAC values (offset, mod, mod2 and diode reference) as 12-bit fields of an
 * 8-byte parameter block. Each accessor's Bitfield arguments read as start bit and width, so
 * Offset and Mod fill bits 0 to 23 and Mod2 and DiodeRef fill bits 32 to 55.
 */
namespace IxteLor.IDReader
{
  using PostSharp;

  /// <summary>
  ///   Container class for laser settings[msb (44) to lsb (0)]:
  ///   offset
  ///   mod
  ///   mod2
  ///   diode_reference (like servo setpoint)
  /// </summary>
  internal sealed class LaserParameters : ParameterStruct
  {
    /// <summary>
    /// 4 ushorts give 8 bytes, or 64 bits, which is enough room for DiodeRef, the highest field,
    /// ending at bit 55.
    /// </summary>
    internal const int ByteCount = sizeof(ushort) * 4;

    public LaserParameters()
      : base(ByteCount)
    {
    }

    public ushort Offset
    {
      [Bitfield(0, 12)]
      get
      {
        return offset;
      }
      [Bitfield(0, 12)]
      set
      {
        offset = value;
      }
    }

    public ushort Mod
    {
      [Bitfield(12, 12)]
      get
      {
        return mod;
      }
      [Bitfield(12, 12)]
      set
      {
        mod = value;
      }
    }

    public ushort Mod2
    {
      [Bitfield(32, 12)]
      get
      {
        return mod2;
      }
      [Bitfield(32, 12)]
      set
      {
        mod2 = value;
      }
    }

    public ushort DiodeRef
    {
      [Bitfield(44, 12)]
      get
      {
        return diodeRef;
      }
      [Bitfield(44, 12)]
      set
      {
        diodeRef = value;
      }
    }

    private ushort offset;

    private ushort mod;

    private ushort mod2;

    private ushort diodeRef;
  }
}
