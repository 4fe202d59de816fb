/*
 * Delegate for critical error notifications, carrying the sender and error arguments.
 */
namespace IxteLor.IDReader
{
    internal delegate void CriticalErrorEventHandler(object sender, CriticalErrorEventArgs args);
}
