namespace IxteLor.IDReader
{
    using System;

    using IxteLor.IDReader.IDReaderV3;

    /// <summary>
    /// Contains static utility methods to perform conversions.
    /// </summary>
    internal class LogicalIDCalculator
    {
        /// <summary>
        /// Start of range of ID types.
        /// </summary>
        private const ulong LegacyPChip500Range = 1024;

        /// <summary>
        /// PChip21 ID start.
        /// </summary>
        private const ulong CodedPChip12Base = LegacyPChip500Range;

        /// <summary>
        /// PChip21 range.
        /// </summary>
        private const ulong CodedPChip12Range = 4096ul;

        /// <summary>
        /// PChip26 ID start.
        /// </summary>
        private const ulong CodedPChip16Base = CodedPChip12Base + CodedPChip12Range;

        /// <summary>
        /// PChip26 range.
        /// </summary>
        private const ulong CodedPChip16Range = 65536;

        /// <summary>
        /// PChip27 ID start.
        /// </summary>
        private const ulong CodedPChip20Base = CodedPChip16Base + CodedPChip16Range;

        /// <summary>
        /// PChip27 range.
        /// </summary>
        private const ulong CodedPChip20Range = 1048576ul;

        /// <summary>
        /// PChip29 ID start.
        /// </summary>
        private const ulong CodedPChip24Base = CodedPChip20Base + CodedPChip20Range;

        /// <summary>
        /// PChip29 range.
        /// </summary>
        private const ulong CodedPChip24Range = 16777216ul;

        /// <summary>
        /// PChip30 ID start.
        /// </summary>
        private const ulong CodedPChip28Base = CodedPChip24Base + CodedPChip24Range;

        /// <summary>
        /// PChip30 range.
        /// </summary>
        private const ulong CodedPChip28Range = 268435456ul;

        /// <summary>
        /// PChip32 ID start.
        /// </summary>
        private const ulong CodedPChip32Base = CodedPChip28Base + CodedPChip28Range;

        /// <summary>
        /// PChip32 range.
        /// </summary>
        private const ulong CodedPChip32Range = 4294967296ul;

        /// <summary>
        /// Maximum PChip32 logical ID.
        /// </summary>
        private const ulong CodedPChip32Max = CodedPChip32Base + CodedPChip32Range - 1;

        /// <summary>
        /// The physical to logical conversion.
        /// </summary>
        /// <param name="type">
        /// The type to convert.
        /// </param>
        /// <param name="physical">
        /// The physical id.
        /// </param>
        /// <returns>
        /// The logical id.
        /// </returns>
        public static ulong PhysicalToLogical(IDType type, ulong physical)
        {
            ulong result;

            switch (type)
            {
                case IDType.LegacyPChip500:
                    // Legacy IDs occupy logical 0 to 1023 unchanged, so the physical ID must be
                    // below 1024.
                    AssertRange(physical, LegacyPChip500Range);
                    result = physical;
                    break;

                case IDType.CodedPChip12:
                    AssertRange(physical, CodedPChip12Range);
                    // Same as CodedPChip12Base; for example physical 5 gives logical 1029.
                    result = LegacyPChip500Range + physical;
                    break;

                case IDType.CodedPChip16:
                    AssertRange(physical, CodedPChip16Range);
                    // CodedPChip16Base is 1024 + 4096 = 5120, so physical 0 maps to 5120.
                    result = CodedPChip16Base + physical;
                    break;

                case IDType.CodedPChip20:
                    AssertRange(physical, CodedPChip20Range);
                    // CodedPChip20Base is 5120 + 65536 = 70656.
                    result = CodedPChip20Base + physical;
                    break;

                case IDType.CodedPChip24:
                    AssertRange(physical, CodedPChip24Range);
                    // CodedPChip24Base is 70656 + 1048576 = 1119232.
                    result = CodedPChip24Base + physical;
                    break;

                case IDType.CodedPChip28:
                    AssertRange(physical, CodedPChip28Range);
                    // CodedPChip28Base is 1119232 + 16777216 = 17896448.
                    result = CodedPChip28Base + physical;
                    break;

                case IDType.CodedPChip32:
                    AssertRange(physical, CodedPChip32Range);
                    // CodedPChip32Base is 17896448 + 268435456 = 286331904; the largest result is
                    // that plus 4294967295, which fits in a ulong.
                    result = CodedPChip32Base + physical;
                    break;
                
                default:
                    // Unknown and any unlisted type are rejected here.
                    throw new ArgumentOutOfRangeException("type", type, "Unknown ID Type");
            }

            return result;
        }

        /// <summary>
        /// The physical to logical conversion.
        /// </summary>
        /// <param name="packet">
        /// The packet to convert.
        /// </param>
        /// <returns>
        /// The logical id.
        /// </returns>
        public static ulong PhysicalToLogical(DecodePacket packet)
        {
            return PhysicalToLogical(packet.Header.IDType, packet.ID);
        }

        /// <summary>
        /// The logical to physical conversion.
        /// </summary>
        /// <param name="logicalId">
        /// The logical id.
        /// </param>
        /// <param name="type">
        /// The type resolved during conversion.
        /// </param>
        /// <param name="physicalId">
        /// The physical id.
        /// </param>
        /// <returns>
        /// Indicating if conversion was successful.
        /// </returns>
        public static bool LogicalToPhysical(ulong logicalId, out IDType type, out ulong physicalId)
        {
            // These defaults are what the caller sees when the method returns false.
            type = IDType.Unknown;
            physicalId = ulong.MaxValue;

            // The bands are tested in ascending order, so each check only needs an upper bound.
            if (logicalId < CodedPChip12Base)
            {
                type = IDType.LegacyPChip500;
                physicalId = logicalId;
            }
            else if (logicalId < CodedPChip16Base)
            {
                type = IDType.CodedPChip12;
                physicalId = logicalId - CodedPChip12Base;
            }
            else if (logicalId < CodedPChip20Base)
            {
                type = IDType.CodedPChip16;
                physicalId = logicalId - CodedPChip16Base;
            }
            else if (logicalId < CodedPChip24Base)
            {
                type = IDType.CodedPChip20;
                physicalId = logicalId - CodedPChip20Base;
            }
            else if (logicalId < CodedPChip28Base)
            {
                type = IDType.CodedPChip24;
                physicalId = logicalId - CodedPChip24Base;
            }
            else if (logicalId < CodedPChip32Base)
            {
                type = IDType.CodedPChip28;
                physicalId = logicalId - CodedPChip28Base;
            }
            else if (logicalId <= CodedPChip32Max)
            {
                type = IDType.CodedPChip32;
                physicalId = logicalId - CodedPChip32Base;
            }
            else
            {
                // Logical IDs above CodedPChip32Max have no physical form.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asserts physical id is within range.
        /// </summary>
        /// <param name="physical">
        /// The physical id.
        /// </param>
        /// <param name="upperLimit">
        /// The upper limit of the physical id.
        /// </param>
        /// <exception cref="PhysicalIDException">
        /// Thrown when physical exceeds upper limit.
        /// </exception>
        private static void AssertRange(ulong physical, ulong upperLimit)
        {
            // The limit is exclusive: a physical ID equal to the range size is already out of
            // range.
            if (physical >= upperLimit)
            {
                throw new PhysicalIDException(physical, upperLimit);
            }
        }

        /// <summary>
        /// Exception with physical id is too big.
        /// </summary>
        private class PhysicalIDException : Exception
        {
            /// <summary>
            /// The physical id.
            /// </summary>
            private readonly ulong physical;

            /// <summary>
            /// The upper limit of the physical id.
            /// </summary>
            private readonly ulong upperLimit;

            /// <summary>
            /// Initializes a new instance of the <see cref="PhysicalIDException"/> class.
            /// </summary>
            /// <param name="physical">
            /// The physical id.
            /// </param>
            /// <param name="upperLimit">
            /// The upper limit of the physical id.
            /// </param>
            public PhysicalIDException(ulong physical, ulong upperLimit)
            {
                this.physical = physical;
                this.upperLimit = upperLimit;
            }

            /// <inheritdoc />
            public override string Message
            {
                get
                {
                    return string.Format("Physical ID {0} was outside of the range limit ({1}) for this ID type", this.physical, this.upperLimit);
                }
            }
        }
    }
}
