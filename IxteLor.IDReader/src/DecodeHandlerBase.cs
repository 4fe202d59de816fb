using System;
using System.Runtime.InteropServices;

namespace IxteLor.IDReader
{
    /// <summary>
    /// Base class for filtering decoder repeats
    /// </summary>
    internal class DecodeHandlerBase: RFID.IDecodeRepeatFilter
    {
        [DllImport("kernel32")]
        public static extern uint GetTickCount();

        private bool allowRepeatReads = true;
        private TimeSpan minimumRepeatDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// DateTime ticks are 100 ns, so a millisecond is 10,000 ticks; e.g. 1500 ms becomes
        /// 15,000,000 ticks.
        /// </summary>
        public const double TicksPerMillisecond = 1e4;
        uint m_uPrimaryRepeatCount = 0;             // Number of times the data has been read
        uint m_uSecondaryRepeatCount = 0;           // Last number of times the data has been read
        uint m_uMinNumRepeats = 3;                  // The chip must be read a minimum of this number of times before being accepted
        uint m_uMinNumRepeatsLegacy = 3;            // Min repeats for legacy chips
        double m_dwLastReadTime = 0;                // Current time for the latest chip
        double m_dwSecondaryLastReadTime = 0;       // Last time for chip
        /// <summary>
        /// Both slots start at all ones so that the first real ID is handled as a new chip.
        /// </summary>
        ulong m_uLastID = 0xffffffffffffffff;       // 64 bit ID for latest chip
        ulong m_uSecondToLastID = 0xffffffffffffffff;  // 64 bit ID for last chip
        bool m_bPrimaryTracked = false;            // Assume the IDs have not been accepted
        bool m_bSecondaryTracked = false;

        Action<PChipRead> pChipReadHandler;

        static void Swap<T>(ref T a, ref T b)
        {
            var tmp = a;
            a = b;
            b = tmp;
        }

        /// <summary>
        /// Event signifying a chip has been read
        /// </summary>
        void OnRead(UInt64 uID, uint repeatCount, double dwTimeMilliseconds)
        {
            // The ticks count from midnight of 1 January 0001, so the time passed in must be
            // milliseconds since then to give a real date.
            PChipRead pChipRead = new PChipRead(uID, repeatCount, new DateTime((long)(dwTimeMilliseconds * TicksPerMillisecond), DateTimeKind.Local));

            if (pChipReadHandler != null)
                pChipReadHandler(pChipRead);
        }

        public uint MinRepeatCountLegacy
        {
            get
            {
                return m_uMinNumRepeatsLegacy;
            }
            set
            {
                m_uMinNumRepeatsLegacy = value;
            }
        }

        public uint MinRepeatCount
        {
            get
            {
                return m_uMinNumRepeats;
            }
            set
            {
                m_uMinNumRepeats = value;
            }
        }

        public bool AllowRepeatReads
        {
            get
            {
                return allowRepeatReads;
            }
            set
            {
                allowRepeatReads = value;
            }
        }

        public virtual TimeSpan MinimumRepeatDelay
        {
            get
            {
                return minimumRepeatDelay;
            }
            set
            {
                minimumRepeatDelay = value;
            }
        }

        public double MinimumRepeatDelaySeconds
        {
            get
            {
                return MinimumRepeatDelay.TotalSeconds;
            }
            set { MinimumRepeatDelay = TimeSpan.FromSeconds(value); }
        }

        /// <summary>
        /// The callback may be null; reads are then tracked but not reported.
        /// </summary>
        internal DecodeHandlerBase(Action<PChipRead> pChipReadCallback)
        {
            this.pChipReadHandler = pChipReadCallback;
        }


        /// <summary>
        /// Track a the previous decoded data so repeates can be filtered.
        /// </summary>
        /// <param name="uID">[in] ID of decoded chip</param>
        /// <param name="dwTimeMilliseconds">[in] Decoded time of this read</param>
        /// <param name="repeatCount">[in] number of times this id was previously read at this location</param>
        internal void TrackRead(UInt64 uID, double dwTimeMilliseconds, uint repeatCount)
        {
            //
            // Track the chip ID. We are tracking the primary and secondary chip.  Once both have been
            // active and hit the maximum repeats, we fire the Decoded event
            //
            // See if the ID matches the last.
            //
            if (m_uLastID == uID)
            {
                // Repeat counts are unsigned and wrap around on overflow.
                m_uPrimaryRepeatCount += repeatCount; // Update the times this chip has been detected
            }
            else
            {
                //
                // Check for the secondary ID
                //
                if (m_uSecondToLastID == uID)
                {
                    //
                    // Swap the secondary ID with the active chip ID
                    //
                    Swap(ref m_uPrimaryRepeatCount, ref m_uSecondaryRepeatCount);
                    // IDs, counts, times and tracked flags move with the chip, so the returning chip
                    // gets back its own history and the other chip keeps its own.
                    Swap(ref m_uLastID, ref m_uSecondToLastID);
                    Swap(ref m_dwLastReadTime, ref m_dwSecondaryLastReadTime);
                    Swap(ref m_bPrimaryTracked, ref m_bSecondaryTracked);

                    m_uPrimaryRepeatCount += repeatCount; // Increment the detected times of this chip
                    // If both chips were already reported, the returning chip starts over from
                    // this read's count and must pass the threshold again to be reported.
                    if (m_bPrimaryTracked && m_bSecondaryTracked)  // Has the primary and secondary chip gone by?
                    {
                        m_uPrimaryRepeatCount = repeatCount;   // Reset the repeat count
                        m_bPrimaryTracked = false; // We need to rebuild the detect so it can go above the threshold
                        m_dwLastReadTime = dwTimeMilliseconds; // Update the start time
                    }
                }
                else
                {
                    //
                    // This is a new chip.  The oldest one only gets dropped off when this happens.
                    //
                    m_uSecondaryRepeatCount = m_uPrimaryRepeatCount;    // Move down the repeats
                    m_uSecondToLastID = m_uLastID;                      // Drop off the old ID
                    m_bSecondaryTracked = m_bPrimaryTracked;            // See if it is tracked
                    m_dwSecondaryLastReadTime = m_dwLastReadTime;       // Get the last read value from the chip

                    m_uPrimaryRepeatCount = repeatCount;    // Set the repeat count for the new chip
                    m_bPrimaryTracked = false;
                    m_dwLastReadTime = dwTimeMilliseconds;  // Record the start time
                }
            }

            //
            // Save the ID as the last ID
            //
            m_uLastID = uID;

            // IDs below 0x0400 use the legacy threshold; e.g. 0x03FF uses MinRepeatCountLegacy and
            // 0x0400 uses MinRepeatCount.
            uint uTrackCount = (uID < 0x0400) ? m_uMinNumRepeatsLegacy : m_uMinNumRepeats;

            // A threshold of 0 accepts every read.
            if (m_uPrimaryRepeatCount >= uTrackCount)  // See if the chip has been seen enough times
            {
                //
                // The read count is at or above the valid count
                //
                if (m_bPrimaryTracked == false)
                {
                    //
                    // We haven't added it to the read list yet, so do it now.
                    //
                    OnRead(uID, m_uPrimaryRepeatCount, dwTimeMilliseconds);
                    // This is set only after the handler returns, so if the handler throws, the
                    // chip is reported again on its next read.
                    m_bPrimaryTracked = true;
                }
                else if(AllowRepeatReads)
                {
                    //
                    // Already been tracked
                    //
                    double dwReadInterval = dwTimeMilliseconds - m_dwLastReadTime;

                    // 
                    // See if this chip has been read after it left for the specified period of time
                    //
                    if (dwReadInterval >= this.MinimumRepeatDelaySeconds*1000) //seconds-> ms
                    {
                        // The interval runs from the chip's first sighting or its last report, not
                        // from its last read. So a chip that stays in range is reported again once
                        // per delay. E.g. with a 1 s delay and a report at 10,000 ms, the next
                        // report is the first read at or after 11,000 ms.
                        OnRead(uID, m_uPrimaryRepeatCount, dwTimeMilliseconds);
                        //
                        // Set this chips starting repeat time to this time. 
                        //
                        m_dwLastReadTime = dwTimeMilliseconds;
                    }
                }
            }
        }
    }
}
