/*
 * Exposes a disposable, indexed run of samples with its length, bit depth, linear converter, time
 * mapping and integer code per index.
 */
using System;
using IxteLor.DataSource;

namespace IxteLor
{
    public interface IDataSource : IDisposable
    {
        double this[int index] { get; }
        int Length { get; }
        LinearConversion Converter { get; }
        byte BitDepth { get; }

        ITimeSource TimeSource { get; }
        int Code(int index);
    }
}
