#pragma warning disable 1591
namespace IxteLor.IDReader {
    internal class DeviceFeaturesReadRegister : FpgaReadRegister {
        public DeviceFeaturesReadRegister() : base(IDReaderRegisters.UTR_RREG_DEV_FEATURES) {
        }

        public bool DeviceUnlocked
        {
            [Bitfield(0, 1)]
            get;
            [Bitfield(0, 1)]
            set;
        }

        public byte MinorVersion
        {
            [Bitfield( 4, 8 )]
            get;
            [Bitfield( 4, 8 )]
            set;
        }

        public byte MajorVersion
        {
            [Bitfield( 12, 8 )]
            get;
            [Bitfield( 12, 8 )]
            set;
        }

        public uint HardwareConfig
        {
            [Bitfield( 20, 4 )]
            get;
            [Bitfield( 20, 4 )]
            set;
        }

        public bool IsEngineeringBuild {
            [Bitfield(28, 1)]
            get;
            [Bitfield(28, 1)]
            set;
        }
    }
}
#pragma warning restore 1591
