/*
 * Logs at info, warning and error levels; errors carry an exception.
 */
using System;
namespace IxteLor
{
    public interface ISimpleLogger
    {
        void Info(string msg);
        void Warn(string msg);
        void Error(string msg, Exception ex);
    }
}
