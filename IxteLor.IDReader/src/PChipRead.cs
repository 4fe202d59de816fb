namespace IxteLor.IDReader
{
    using System;

    using IxteLor.RFID;

    /// <summary>
    /// Immutable class representing a single PChip 500 read.
    /// </summary>
    internal class PChipRead : IIDRead
    {
        /// <summary>
        /// Backing value for <see cref="ID"/>.
        /// </summary>
        private readonly ulong id;

        /// <summary>
        /// Backing value for <see cref="Repeat"/>
        /// </summary>
        private readonly uint repeat;

        /// <summary>
        /// Backing value for <see cref="Time"/>.
        /// </summary>
        private readonly DateTime time;

        /// <summary>
        /// Initializes a new instance of the <see cref="PChipRead"/> class. 
        /// Creates a new PChip500Read
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <param name="repeat">
        /// the repeat count
        /// </param>
        /// <param name="time">
        /// the create time
        /// </param>
        public PChipRead(ulong id, uint repeat, DateTime time)
        {
            // All fields are set once here and never changed, which keeps the read immutable.
            this.id = id;
            this.time = time;
            this.repeat = repeat;
        }

        /// <summary>
        /// Gets the time.
        /// </summary>
        public DateTime Time
        {
            get
            {
                return this.time;
            }
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        public ulong ID
        {
            get
            {
                return this.id;
            }
        }

        /// <summary>
        /// Gets the repeat count.
        /// </summary>
        public uint Repeat
        {
            get
            {
                return this.repeat;
            }
        }
    }
}
