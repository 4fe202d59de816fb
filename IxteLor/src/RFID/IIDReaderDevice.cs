using System.Collections.Generic;

namespace IxteLor.RFID
{
    /// <summary>
    /// Shared contract for a tag reader with configurable strobes per channel.
    /// </summary>
    public interface IIDReaderDevice
    {
        /// <summary>
        /// Unique device identifier
        /// </summary>
        ulong UnitID { get; }

        /// <summary>
        /// A list of active <see cref="StrobeSet" />
        /// </summary>
        IList<StrobeSet> ActiveStrobes { get; }

        /// <summary>
        /// A list of stored <see cref="StrobeSet" />
        /// </summary>
        IList<StrobeSet> StoredStrobes { get; }

        /// <summary>
        /// The number of RFID channels in the device
        /// </summary>
        uint NumRFIDChannels { get; }

        /// <summary>
        /// Reader has pos neg channels
        /// </summary>
        bool DualSided { get; }

        /// <summary>
        /// Gets or sets whether RFID decoding is enabled
        /// </summary>
        bool DecodeEnable { get; set; }

        /// <summary>
        /// Sets RFID <see cref="StrobeSet" /> that will be active on the
        /// next strobe cycle
        /// </summary>
        /// <param name="channelPosNegId">The channel to set</param>
        /// <param name="strobeSet">The new configuration</param>
        void SetActiveStrobeSet(uint channelPosNegId, StrobeSet strobeSet);

        /// <summary>
        /// Stores an active <see cref="StrobeSet" /> to EEPROM.  These will
        /// become active at the next power cycle.
        /// </summary>
        /// <param name="channelPosNegId">The channel to store</param>
        void StoreActiveStrobeSet(uint channelPosNegId);

        /// <summary>
        /// Forces an RFID reader to re-read its settings from EEPROM
        /// </summary>
        /// <remarks>
        /// May or may not update <see cref="ActiveStrobes" />
        /// </remarks>
        void RecallStrobes();

        /// <summary>
        /// Raised when a new ID read has occurred
        /// </summary>
        // ReSharper disable once InconsistentNaming
        event IDReadEventHandler MTIDRead;
    }
}
