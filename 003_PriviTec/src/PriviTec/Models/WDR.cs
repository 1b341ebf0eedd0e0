/*
 * Holds fixed identifiers for the WDR model: a plain id and a one-element multi-language id array.
 */
namespace PriviTec.Models
{
    public class WDR
    {
        public const string Id = "WDR";
        public static readonly string[] MultiLangId = new string[] { "IDS_CMS_WDR" };
    }
}
