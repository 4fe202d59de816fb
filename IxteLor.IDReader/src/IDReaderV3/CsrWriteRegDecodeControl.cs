namespace IxteLor.IDReader.IDReaderV3
{
    /// <summary>
    /// Decode Control CSR register
    /// </summary>
    internal class CsrWriteRegDecodeControl : FpgaWriteRegister
    {
    	/// <summary>
    	/// Initializes a new instance of the <see cref="CsrWriteRegDecodeControl"/> class.
    	/// </summary>
    	/// <param name="index">The index.</param>
    	public CsrWriteRegDecodeControl(byte index): base(index)
    	{
    	}

    	/// <summary>
    	/// Gets or sets the control legacy P chip decoder control is what happens when the ID Reader is told it should decode a legacy / untagged laser.
    	/// </summary>
    	public byte ControlLegacyPChipDecoder
        {
            // Bits 0 to 7 of the register hold this byte.
            [Bitfield(0, 8)]
			get;
            [Bitfield(0, 8)]
			set;
        }

    	/// <summary>
    	/// Gets or sets the control coded pchip decoder controls what happens when the ID Reader is told it should decode a tagged laser.
    	/// </summary>
    	public byte ControlCodedPChipDecoder
        {
            // Bits 8 to 15 hold this byte. It sits next to the legacy decoder field and must not
            // overlap it.
            [Bitfield(8, 8)]
			get;
            [Bitfield(8, 8)]
			set;
        }

    	/// <summary>
    	/// Gets or sets the frame ave control.
    	/// </summary>
    	public byte FrameAveControl
        {
            // Bits 16 to 23. Bits 24 to 29 are not mapped by any property here.
            [Bitfield(16, 8)]
			get;
            [Bitfield(16, 8)]
			set;
        }

    	/// <summary>
    	/// Gets or sets a value indicating whether [invert A2D in].
    	/// </summary>
    	/// <value>
    	///   <c>true</c> if [invert A2D in]; otherwise, <c>false</c>.
    	/// </value>
    	public bool InvertA2DIn
        {
            // Bit 30 of the register.
            [Bitfield(30, 1)]
			get;
            [Bitfield(30, 1)]
			set;
        }

    	/// <summary>
    	/// Gets or sets a value indicating whether [use invert A2D in].
    	/// </summary>
    	/// <value>
    	///   <c>true</c> if [use invert A2D in]; otherwise, <c>false</c>.
    	/// </value>
    	public bool UseInvertA2DIn
        {
            // Bit 31, the top bit of the register.
            [Bitfield(31, 1)]
			get;
            [Bitfield(31, 1)]
			set;
        }
    }
}
