/*
 * Read-only IList view of an ADCCapture's pulses: the count is read once at construction, and the
 * indexer asks the capture for each pulse on demand through GetPulse. The nested Enumerator and
 * CopyTo both go through that indexer, so they share its range check. Every mutating member, plus
 * Contains and IndexOf, throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace IxteLor.RFID.Capture
{
    public class PulseList : IPulseList
    {
        private readonly ADCCapture capture;

        /// <summary>
        /// Snapshot of PulseCount; later changes to the capture's count are not seen.
        /// </summary>
        private int count;

        public PulseList(ADCCapture capture)
        {
            if(capture == null)
            {
                throw new ArgumentNullException("capture");
            }
            this.capture = capture;
            // For example, a PulseCount of 5 makes indices 0 to 4 valid.
            count = (int)capture.PulseCount;
        }

        public class Enumerator : IEnumerator<IPulse>
        {
            private readonly IPulseList pulseList;
            private int current;
            private readonly int pulseCount;

            public Enumerator(IPulseList pulseList)
            {
                if(pulseList == null)
                {
                    throw new ArgumentNullException("pulseList");
                }

                this.pulseList = pulseList;
                // The count is copied once; MoveNext compares against this copy, not the live
                // list.
                pulseCount = pulseList.Count;
                // Starts one before the first item, so the first MoveNext lands on index 0.
                Reset();
            }

            public void Dispose()
            {
                // nothing to do...
            }

            public bool MoveNext()
            {
                // For example, with 3 pulses successive calls move to 0, 1 and 2 returning true,
                // then to 3 returning false; later calls keep returning false.
                current++;
                return current < pulseCount;
            }

            public void Reset()
            {
                current = -1;
            }

            public IPulse Current
            {
                get 
                { 
                    // Reading before the first MoveNext or after the end hits the indexer's range
                    // check and throws.
                    return pulseList[current];
                }
            }

            object IEnumerator.Current 
            {
                get
                {
                    return this.Current;
                }
            }
        }

        public IEnumerator<IPulse> GetEnumerator()
        {
            return new PulseList.Enumerator(this); 
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new PulseList.Enumerator(this); 
        }

        public void Add(IPulse item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(IPulse item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(IPulse[] array, int arrayIndex)
        {
            // Writes all count pulses starting at arrayIndex; the caller must supply room for
            // them.
            for(int i=0; i<count; i++)
            {
                array[arrayIndex++] = this[i];
            }
        }

        public bool Remove(IPulse item)
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            get 
            {
                return count;
            }
        }

        public bool IsReadOnly
        {
            get 
            {
                return true;
            }
        }

        public int IndexOf(IPulse item)
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, IPulse item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public IPulse this[int index]
        {
            get
            {
                // Rejects negative indices and any at or beyond the snapshot count before calling
                // into the capture.
                if(index < 0 || index >= count)
                {
                    throw new ArgumentOutOfRangeException();
                }

                // The index is known to be nonnegative here, so the uint cast keeps its value.
                return capture.GetPulse((uint) index);
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
