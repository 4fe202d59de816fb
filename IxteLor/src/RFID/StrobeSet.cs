using System;
using System.Linq;

namespace IxteLor.RFID
{
    /// <summary>
    /// Two strobe masks together with a native mirror laid out for the firmware; the mask setters
    /// keep the mirror in step.
    /// </summary>
    [Serializable]
    public class StrobeSet
    {
        private StrobeMask maskZero;
        private StrobeMask maskOne;

        /// <summary>
        /// Holds the copies sent to native code. A null mask assigned through a setter leaves the
        /// old native copy in place.
        /// </summary>
        private StrobeSet.NativeStrobeSet nativeData = new StrobeSet.NativeStrobeSet();

        public StrobeSet()
        {
            this.maskZero = new StrobeMask();
            this.maskOne = new StrobeMask();
            this.nativeData.MaskZero = maskZero.NativeData;
            this.nativeData.MaskOne = maskOne.NativeData;
        }

        /// <summary>
        /// The masks are rebuilt from the native structure, so the native data is the starting
        /// state.
        /// </summary>
        public StrobeSet(StrobeSet.NativeStrobeSet nativeStrobeSet)
        {
            this.nativeData = nativeStrobeSet;
            this.maskZero = new StrobeMask(this.nativeData.MaskZero);
            this.maskOne = new StrobeMask(this.nativeData.MaskOne);
        }

        public StrobeMask MaskZero
        {
            get
            {
                return this.maskZero;
            }
            set
            {
                this.maskZero = value;
                if (this.maskZero != null)
                {
                    this.nativeData.MaskZero = this.maskZero.NativeData;
                }
            }
        }

        public StrobeMask MaskOne
        {
            get
            {
                return this.maskOne;
            }
            set
            {
                this.maskOne = value;
                if (this.maskOne != null)
                {
                    this.nativeData.MaskOne = this.maskOne.NativeData;
                }
            }
        }

        ///<summary>
        /// Returns the contents of the StrobeSet as a NativeStrobeSet
        ///</summary>
        public StrobeSet.NativeStrobeSet NativeData
        {
            get
            {
                // The masks may have changed since they were assigned; refresh the mirror from them.
                if (this.maskZero != null)
                    this.nativeData.MaskZero = this.maskZero.NativeData;
                if (this.maskOne != null)
                    this.nativeData.MaskOne = this.maskOne.NativeData;
                return this.nativeData;
            }
        }

        /// <summary>
        /// MaskZero is written before MaskOne; Read expects the same order.
        /// </summary>
        public void Write(System.IO.StreamWriter txw)
        {
            this.MaskZero.Write(txw);
            this.MaskOne.Write(txw);
        }

        public void Read(System.IO.StreamReader txr)
        {
            this.MaskZero.Read(txr);
            this.MaskOne.Read(txr);
        }

        public override string ToString()
        {
            return this.MaskZero.ToString() + '\n' + this.MaskOne.ToString();
        }


        /// <summary>
        /// Copies are assigned through the setters, so the new set's native data refers to the
        /// copied masks.
        /// </summary>
        public StrobeSet Copy()
        {
            return new StrobeSet()
                { 
                    MaskOne = this.MaskOne.Copy(),
                    MaskZero = this.MaskZero.Copy()
                };
        }

        /// <summary>
        /// Copies this set's masks into the masks already held by the target, which therefore must
        /// have non-null masks.
        /// </summary>
        public void CopyInto(StrobeSet set)
        {
            set.MaskOne.CopyInto(this.MaskOne);
            set.MaskZero.CopyInto(this.MaskZero);
        }

        public static bool IsEmpty(StrobeSet pss)
        {
            return StrobeMask.IsEmpty(pss.MaskZero) && StrobeMask.IsEmpty(pss.MaskOne);
        }

        ///<summary>
        /// The NativeStrobeSet structure is a simple Plain Old C# structure
        /// that has the same layout as the StrobeSet from the 556x firmware.
        ///</summary>
        ///<remarks>
        ///Lite8/Lite9 device drivers or other software which use StrobeSet can access 
        ///this data structure with the NativeData property. But this should be done within 
        ///a 'fixed' statement of C#, because the Win32 driver expects native code, and will not
        ///support relocation of the data during a Win32 call.
        ///</remarks>
        public struct NativeStrobeSet
        {
            /// <summary>
            /// Two native masks make up the 24 bytes, 12 per mask.
            /// </summary>
            public const int ByteCount = 24;

            public StrobeMask.NativeStrobeMask MaskZero;
            public StrobeMask.NativeStrobeMask MaskOne;
        }

    }
}
