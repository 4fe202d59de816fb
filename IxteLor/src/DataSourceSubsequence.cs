using System;

namespace IxteLor
{
	/// <summary>
	/// Provides a view into a data source (which doesn't own the underlying data).
	/// It contains a subsequence of the data source given a start and end index.
	/// </summary>
	public class DataSourceSubsequence : IDataSource
	{
		private readonly IDataSource parent;
        private readonly int start;
        private readonly int end;

		/// <summary>
		/// Constructs a subsequence view by providing the data source and start and end indices
		/// </summary>
		/// <param name="parent">data source</param>
		/// <param name="start">The data-source-relative start index of the subsequence</param>
		/// <param name="end">The data-source-relative end index of the subsequence</param>
		public DataSourceSubsequence(IDataSource parent, int start, int end)
		{
			this.parent = parent;
			this.start = start;
			this.end = end;
			// end is inclusive, so start 10 and end 14 give a length of 5. Neither bound is
			// checked against the parent.
			this.len = end - start + 1;
		}

		/// <summary>
		/// The view does not own the parent, so disposing it must not dispose the parent.
		/// </summary>
		public void Dispose()
		{

		}

		/// <summary>
		/// Gets the voltage signal value at the subsequence-relative index.
		/// </summary>
		/// <param name="index">The sample index, where 0 is the first record in the subsequence.</param>
		/// <returns>A voltage value</returns>
		public double this[int index]
		{
			get 
			{
				// Only the view's own range is checked here; the parent enforces its own bounds.
				if (index < 0 || index >= len)
					throw new ArgumentOutOfRangeException();
				// Converts the view-relative index to a parent index; for example, index 0 with
				// start 10 reads parent[10].
				index += Start;
				return Parent[index];
			}
		}

		public int Length
		{
			get { return len; }
		}

		public LinearConversion Converter
		{
			get { return Parent.Converter; }
		}

		public byte BitDepth
		{
			get { return Parent.BitDepth; }
		}

		public IxteLor.DataSource.ITimeSource TimeSource
		{
			get { return Parent.TimeSource; }
		}

		private readonly int len;

		/// <summary>
		/// Gets the data source which this is viewing.
		/// </summary>
		public IDataSource Parent
		{
			get { return parent; }
		}

		/// <summary>
		/// Gets the start index of the subsequence relative to the data source.
		/// </summary>
		public int Start
		{
			get { return start; }
		}

		/// <summary>
		/// Gets the end index of the subsequence relative to the data source.
		/// </summary>
		public int End
		{
			get { return end; }
		}

		/// <summary>
		/// Returns the non-calibrated ADC code from the subsequence-relative index.
		/// </summary>
		/// <param name="index">The sample index, where 0 is the first record in the subsequence</param>
		/// <returns>The ADC code</returns>
		public int Code(int index)
		{
			if (index < 0 || index >= len)
				throw new ArgumentOutOfRangeException();
			// Uses the same offset mapping as the indexer, so a code and its value always come
			// from the same parent sample.
			index += Start;
			return Parent.Code(index);
		}
	}
}
