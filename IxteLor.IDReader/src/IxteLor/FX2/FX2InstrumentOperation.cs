using System.Linq;
using IxteLor.IDReader;

namespace IxteLor.FX2
{
    /// <summary>
    /// Base class for instrument generated operations.  Includes an operation code
    /// so it can be distinguished from other operation types (Overrun, TestRequest, etc.)
    /// </summary>
    public abstract class FX2InstrumentOperation
    {
        private readonly byte opCode;
        
        /// <summary>
        /// The op code is fixed at construction and tells operation types apart.
        /// </summary>
        protected FX2InstrumentOperation(byte opCode)
        {
            this.opCode = opCode;
        }

        /// <summary>
        /// The system which detected and created this operation
        /// provides a back-reference via this property.
        /// </summary>
        internal FX2IOPManager IopManager
        {
            get;
            set;
        }

        public byte OperationCode
        {
            get 
            {
                return this.opCode;
            }
        }

        /// <summary>
        /// Defaults to the runtime type name, so subclasses get a readable name without overriding
        /// this.
        /// </summary>
        public virtual string OperationName 
        {
            get 
            { 
                return GetType().Name; 
            }
        }
    }
}
