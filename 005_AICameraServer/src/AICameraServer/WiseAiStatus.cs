/*
 * Declares a two-member enum distinguishing the not-installed and installed states.
 */
namespace AICameraServer
{

    public enum WiseAiStatus
    {
        /// <summary>
        /// Value zero, so a default or unset status reads NotInstalled.
        /// </summary>
        NotInstalled,
        Installed,
    }
}
