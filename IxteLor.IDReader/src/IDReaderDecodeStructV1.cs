/*
 * Names parts of one decoded word. Each property carries a Bitfield attribute with two numbers and
 * keeps its value in its own private field, and the constructor passes 4 to the base class. Time
 * and TimeXRShift5 have argument ranges that cover other properties' ranges, so one word can be
 * read either way.
 */
namespace IxteLor.IDReader
{
  using log4net;
  using Microsoft.Win32;

  /// ---------------------------------------------------------------------------
  /// <summary>
  ///   Structure laid upon a decode (a 32-bit word) to get at the bitfields
  /// </summary>
  /// ---------------------------------------------------------------------------
  internal class IDReaderDecodeStructV1 : BitfieldStruct
  {

    #region Fields  *****************************************************

    /// <summary>
    /// Each field backs exactly one property; the setters store values unchanged, with no range
    /// check in this class.
    /// </summary>
    private uint id;
    private bool neg;
    private uint waveX;
    private uint idBitX;
    private uint frameX;
    private uint chanX;
    private uint time;
    private uint timeXRShift5;
    private uint tag;

    #endregion Fields

    #region Constructors  ***********************************************

    /// ---------------------------------------------------------------------------
    /// <summary>
    ///   Constructor.
    /// </summary>
    /// ---------------------------------------------------------------------------
    internal IDReaderDecodeStructV1()
      : base(4)
    {
      return;
    }
    #endregion Constructors

    #region Properties  *************************************************

    /// <summary>
    /// The attribute pairs chain end to end: each first number is the previous first plus width
    /// (0+10=10, 10+1=11, 11+3=14, 14+6=20, 20+2=22, 22+1=23).
    /// </summary>
    [Bitfield(0, 10)]
    public uint ID
    {
      get
      {
        return this.id;
      }
      set
      {
        this.id = value;
        return;
      }
    }

    /// <summary>
    /// Neg is the only bool property; all the others are uint.
    /// </summary>
    [Bitfield(10, 1)]
    public bool Neg
    {
      get
      {
        return this.neg;
      }
      set
      {
        this.neg = value;
        return;
      }
    }

    [Bitfield(11, 3)]
    public uint WaveX
    {
      get
      {
        return this.waveX;
      }
      set
      {
        this.waveX = value;
        return;
      }
    }

    [Bitfield(14, 6)]
    public uint IdBitX
    {
      get
      {
        return this.idBitX;
      }
      set
      {
        this.idBitX = value;
        return;
      }
    }

    [Bitfield(20, 2)]
    public uint FrameX
    {
      get
      {
        return this.frameX;
      }
      set
      {
        this.frameX = value;
        return;
      }
    }


    [Bitfield(22, 1)]
    public uint ChanX
    {
      get
      {
        return this.chanX;
      }
      set
      {
        this.chanX = value;
        return;
      }
    }

    /// <summary>
    /// Time's pair (0, 23) covers the same span as ID through ChanX together, since
    /// 10+1+3+6+2+1=23.
    /// </summary>
    [Bitfield(0, 23)]
    public uint Time
    {
      get
      {
        return this.time;
      }
      set
      {
        this.time = value;
        return;
      }
    }

    /// <summary>
    /// (11, 11) spans WaveX, IdBitX and FrameX, since 11+3+6+2=22=11+11.
    /// </summary>
    [Bitfield(11, 11)]
    public uint TimeXRShift5
    {
      get
      {
        return this.timeXRShift5;
      }
      set
      {
        this.timeXRShift5 = value;
        return;
      }
    }

    /// <summary>
    /// Tag starts at 23, directly after the span Time covers.
    /// </summary>
    [Bitfield(23, 1)]
    public uint Tag
    {
      get
      {
        return this.tag;
      }
      set
      {
        this.tag = value;
        return;
      }
    }

    #endregion Properties
  }
}
