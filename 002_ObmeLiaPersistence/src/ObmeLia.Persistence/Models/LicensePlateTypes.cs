namespace ObmeLia.Persistence.Models
{
    public enum LicensePlateTypes
    {
        /// <summary>
        /// The None
        /// </summary>
        None, 
        /// <summary>
        /// The Allow
        /// </summary>
        Allow, 
        /// <summary>
        /// The Deny
        /// </summary>
        Block
    }
}
