using System;
using IxteLor.Serialization;
using IxteLor.DataSource;

namespace IxteLor.DataSource
{
    /// <summary>
    /// Trivial light-weight time source adapter.
    /// </summary>
    [LegacyTypeName("IxteLor.TrivialTimeSource")]
    public class TrivialTimeSource : ITimeSource
    {
        private readonly double samplePeriod;
        private readonly int count;
    
        /// <summary>
        /// Creates a time source from a sample count and samplePeriod
        /// </summary>
        /// <param name="samplePeriod">Sample period in ms</param>
        /// <param name="count">Sample count</param>
        public TrivialTimeSource(double samplePeriod, int count)
        {
            this.samplePeriod = samplePeriod;
            this.count = count;
        }

        /// <summary>
        /// Sample count
        /// </summary>
        public int Count
        {
            get { return count; }
        }

        /// <summary>
        /// Sample time at index
        /// </summary>
        /// <param name="i">Index</param>
        /// <returns>Sample time</returns>
        public double Time(int i)
        {
            // Times start at zero. For example, a period of 2 ms gives index 3 a time of 6 ms.
            // Count is not checked.
            return (i * samplePeriod);
        }

        /// <summary>
        /// Sample index at time
        /// </summary>
        /// <param name="time">Sample time</param>
        /// <returns>Index of the sample at or before the given time</returns>
        public int GetIndex(double time)
        {
            // A zero samplePeriod makes this quotient infinite or NaN.
            double index = time/samplePeriod;
            // Floor rounds down, so 7 ms at a 2 ms period gives index 3. Negative times give
            // negative indices, and the result is not clamped to Count.
            return (int)Math.Floor(index);
        }
    }
}
