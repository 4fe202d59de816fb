/*
 * Selects whether a block read fetches decode or capture data.
 */
namespace IxteLor.IDReader
{
    internal enum BlockReadState : uint
    {
        Decode = 0,
        Capture = 1
    };
}
