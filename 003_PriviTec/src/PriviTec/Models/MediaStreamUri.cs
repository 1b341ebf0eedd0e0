/*
 * Metadata image kinds, with None first and therefore zero.
 */
namespace PriviTec.Models
{
    public enum MetaImageType
    {
        None,
        BestShot,
        DetectionShot,
        Default,
    }
}
