/*
 * Declares one Update operation for a persistence context.
 */
namespace IxteLor
{
    public interface IObjectPersistenceContext
    {
        void Update();
    }
}
