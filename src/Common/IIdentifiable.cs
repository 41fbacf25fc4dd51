/*
 * A contract that lets an item say whether it has a unique integer id and return that id.
 */
namespace SYNORA.Common
{
    public interface IIdentifiable
    {
        bool HasIdUniqueness();

        int GetUniqueId();
    }
}
