using System;
using System.Collections.Generic;
using IxteLor.Serialization;
using IxteLor.DataSource;

namespace IxteLor.DataSource
{
    /// <summary>
    /// An array-backed limited memory, in-order IDataSource.
    /// </summary>
    [LegacyTypeName("IxteLor.DataSource")]
    [SerializeAsDataSource]
    public class DataSource : IDataSource
    {
        private IList<int> data;
        private int len;
        
        /// <summary>
        /// Create an array-backed IDataSource
        /// It should not be used for too many datasources because the internal memory is
        /// not deallocated - IDisposable is not implemented.
        /// </summary>
        /// <param name="data">An array of ADC codes</param>
        /// <param name="converter">Conversion functions from ADC codes to real values</param>
        /// <param name="timeSource">Description of time of each sample</param>
        public DataSource(IList<int> data, LinearConversion converter, ITimeSource timeSource)
        {
            this.TimeSource = timeSource;
            this.data = data;
            // The length is captured once, so later changes to the list's size are not reflected
            // in Length.
            len = data.Count;
            this.Converter = converter;
        }

        /// <summary>
        /// Create an empty data source, to be assigned later
        /// </summary>
        public DataSource()
        {
        }

        /// <summary>
        /// Gets the voltage value at index
        /// </summary>
        /// <param name="index">Index</param>
        /// <returns>Voltage value</returns>
        public double this[int index]
        {
            get
            {
                var val = data[index];
                // Converter must be set first; the parameterless constructor leaves both it and
                // data null.
                return Converter.Convert(val);                
            }
        }

        /// <summary>
        /// Gets the length of the time series
        /// </summary>
        public int Length
        {
            get { return len; }
        }

        /// <summary>
        /// Gets or sets the time source for this data series
        /// </summary>
        public virtual ITimeSource TimeSource { get; set; }

        /// <summary>
        /// Gets the native bit depth of the ADC. Always equals 32.
        /// </summary>
        public byte BitDepth
        {
            // Codes are full 32-bit ints whatever ADC produced them.
            get { return 32; }
        }

        /// <summary>
        /// Gets raw ADC code
        /// </summary>
        /// <param name="index">Index</param>
        /// <returns>ADC code</returns>
        public int Code(int index)
        {
            return data[index];
        }

        /// <summary>
        /// Gets the conversion functions to convert from ADC code to real value.
        /// </summary>
        public LinearConversion Converter { get; set; }

        /// <summary>
        /// Disposes the underlying data. Does nothing.
        /// </summary>
        public void Dispose()
        {
            
        }

        /// <summary>
        /// Sets array-back buffer
        /// </summary>
        /// <param name="data">Data</param>
        public void SetData(int[] data)
        {
            // The array is held without copying, so later changes by the caller show up in this
            // source.
            this.data = data;
            len = data.Length;
        }
    }
}
