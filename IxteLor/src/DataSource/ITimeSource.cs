/*
 * Maps between sample indices and time values in both directions.
 */
using IxteLor.DataSource;

namespace IxteLor.DataSource
{
    public interface ITimeSource
    {
        double Time(int i);
        int GetIndex(double time);
    }
}
