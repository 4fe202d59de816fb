/*
 * Defines the control/status registers of an FPGA as typed classes: write registers derive from
 * FpgaWriteRegister and the version register from FpgaReadRegister, and each is built from a byte
 * index handed straight to its base constructor. Most write registers add no members of their own,
 * so their behaviour comes wholly from the base. The pulsing-features and version registers expose
 * properties tagged with Bitfield attributes that give each value's position in the register word.
 */
using System;

namespace IxteLor.IDReader
{

  /// CSR WRITE REGISTERS -----------------------

  class CsrWriteRegPulsingFeatures : FpgaWriteRegister
  {
    private PulsingFeaturesEnum _pulsingFeatures;
    private bool _decodeLimitEnable;
    private bool _decodeTimoutEnable;
    private bool _upperPowerLevelsEnable;

    /// <summary>
    /// Read as start bit and width, the four Bitfield attributes tile bits 0–4 with no gap or
    /// overlap: the two-bit enum in bits 0–1, then one flag each in bits 2, 3 and 4. Widening the
    /// enum would overlap bit 2 unless the later starts move too.
    /// </summary>
    [Bitfield(0, 2)]
    public PulsingFeaturesEnum PulsingFeatures { get { return _pulsingFeatures; } set { _pulsingFeatures = value; } }
    [Bitfield(2, 1)]
    public bool DecodeLimitEnable { get { return _decodeLimitEnable; } set { _decodeLimitEnable = value; } }
    [Bitfield(3, 1)]
    public bool DecodeTimeoutEnable { get { return _decodeTimoutEnable; } set { _decodeTimoutEnable = value; } }
    [Bitfield(4, 1)]
    public bool UpperPowerLevelsEnable { get { return _upperPowerLevelsEnable; } set { _upperPowerLevelsEnable = value; } }
    
    public CsrWriteRegPulsingFeatures(byte index)
        : base(index)
    {
    }
  }


  /// <summary>
  /// Like the other write registers below it, adds nothing beyond the index passed to
  /// FpgaWriteRegister.
  /// </summary>
  class CsrWriteRegDetectDuty : FpgaWriteRegister
  {
    public CsrWriteRegDetectDuty(byte index)
      : base(index)
    {
    }
  }
  class CsrWriteRegDecodeDuty : FpgaWriteRegister
  {
    public CsrWriteRegDecodeDuty(byte index)
      : base(index)
    {
    }
  }


  class CsrWriteRegRestLength : FpgaWriteRegister
  {
    public CsrWriteRegRestLength(byte index)
      : base(index)
    {
    }
  }


  class CsrWriteRegDetectLength : FpgaWriteRegister
  {
    public CsrWriteRegDetectLength(byte index)
      : base(index)
    {
    }
  }
  class CsrWriteRegDecodeLength : FpgaWriteRegister
  {
    public CsrWriteRegDecodeLength(byte index)
      : base(index)
    {
    }
  }


  class CsrWriteRegBinTarget : FpgaWriteRegister
  {
    public CsrWriteRegBinTarget(byte index)
      : base(index)
    {
    }
  }
  class CsrWriteRegRepeatTarget : FpgaWriteRegister
  {
    public CsrWriteRegRepeatTarget(byte index)
      : base(index)
    {
    }
  }


  class CsrWriteRegDecodeLimit : FpgaWriteRegister
  {
    public CsrWriteRegDecodeLimit(byte index)
      : base(index)
    {
    }
  }
  class CsrWriteRegDecodeTimeout : FpgaWriteRegister
  {
    public CsrWriteRegDecodeTimeout(byte index)
      : base(index)
    {
    }
  }


  class CsrWriteTimeoutLength : FpgaWriteRegister
  {
    public CsrWriteTimeoutLength(byte index)
      : base(index)
    {
    }
  }

  /// CSR READ REGISTERS -----------------------

  class VersionReadRegister : FpgaReadRegister
  {
    private uint _version;

    /// <summary>
    /// Spans all 32 bits of the uint. The private setter lets code outside the class only read the
    /// version.
    /// </summary>
    [Bitfield(0,32)]
    public uint Version { get { return _version; } private set { _version = value; } }

    public VersionReadRegister(byte index)
        : base(index)
    {
    }
  }
}
