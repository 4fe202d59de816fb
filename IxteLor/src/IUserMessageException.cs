/*
 * Lets an exception give a non-null message for users and mark itself minor.
 */
using IxteLor.Contracts;

namespace IxteLor
{
    public interface IUserMessageException
    {
        [NotNull]
        string GetUserMessage();

        bool IsMinor { get; }

    }
}
