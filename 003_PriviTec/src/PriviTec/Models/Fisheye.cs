/*
 * Exposes FISHEYE as a constant feature identifier string.
 */
namespace PriviTec.Models
{
    public class Fisheye
    {
        public const string Id = "FISHEYE";
    }
}
