/*
 * Enumerates languages. NONE is fixed at zero, so a default value means no language, and the rest
 * follow in order from one.
 */
namespace PriviTec.Localization
{
    public enum LANGUAGE_TYPE
    {
        NONE = 0,
        /// <summary>
        /// ARABIC is 1 and ENGLISH is 8. Inserting a member shifts every later number, including
        /// any that were already stored.
        /// </summary>
        ARABIC,
        BULGARIAN,
        CHINESE,
        CROATIAN,
        CZECH,
        DANISH,
        DUTCH,
        ENGLISH,
        FINNISH,
        FRENCH,
        GERMAN,
        HEBREW,
        HINDI,
        HUNGARIAN,
        ICELANDIC,
        ITALIAN,
        JAPANESE,
        KOREAN,
        NORWEGIAN,
        PERSIAN,
        POLISH,
        PORTUGUESE,
        RUSSIAN,
        SERBIAN,
        SLOVAK,
        SPANISH,
        SWEDISH,
        TAIWANESE,
        THAI,
        TURKISH,
        VIETNAMESE
    }
}
