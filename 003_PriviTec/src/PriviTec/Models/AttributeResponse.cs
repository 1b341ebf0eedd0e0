/*
 * Outcome of an attribute request: success, failure or no support.
 */
namespace PriviTec.Models
{
    public enum AttributeResponse {
        Success,
        Fail,
        NotSupport
    };
}
