/*
 * Tags an entity's persistence change: unchanged, new, updated or deleted.
 */
namespace ObmeLia.Persistence.Models
{
    public enum EntityStates
    {
        NoChange = 0,
        New = 1,
        Updated = 2,
        Deleted = 3,
    }
}
