/*
 * Holds the expected MTID, reader position and tag list for a capture, all fixed at construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace IxteLor.RFID.Capture
{
    public class ADCCaptureMetadata : IADCCaptureMetadata
    {
        readonly ulong expectedMTID;
        readonly ReaderPosition readerPosition;
        readonly IList<string> tags;

        public ADCCaptureMetadata(ulong expectedMTID, ReaderPosition readerPosition, IList<string> tags)
        {
            this.expectedMTID = expectedMTID;
            this.readerPosition = readerPosition;
            // A null tag list becomes an empty one, so Tags is never null.
            if (tags == null)
                tags = new List<string>();
            // ReadOnlyCollection wraps rather than copies, so Tags cannot be changed through it,
            // but later edits to the caller's list still show through.
            this.tags = new ReadOnlyCollection<string>(tags);
        }

        public ulong ExpectedMTID { get { return expectedMTID; } }
        public ReaderPosition ReaderPosition { get { return readerPosition; } }
        public IList<string> Tags { get { return tags; } }
    }
} 
