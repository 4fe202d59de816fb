using System;

namespace IxteLor.ZenlaVio
{
    /// <summary>
    /// One parsed line of an Intel HEX file, with the data length set per line.
    /// </summary>
    class INTEL_HEX_RECORD
    {
        internal UInt16 Address;	// Offset to loader address of start of line data
        internal eRecordType Type;		  // 0 normal record, 1 end of file record
        internal Byte[] Data;	  // Data read for this line
    }

    /// <summary>
    /// Record types of an Intel HEX line that the loader tells apart.
    /// </summary>
    enum eRecordType : byte
    {
        Data = 0,
        EndOfFile = 1
    }
}
