/*
 * Three metadata kinds, with None as the zero default.
 */
namespace PriviTec.MetadataModule
{
    public enum MetadataTypes
    {
        None,
        VideoAnalytics,
        Event
    }
}
