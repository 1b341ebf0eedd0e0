/*
 * Lists query kinds; Main is the only value defined here.
 */
namespace ObmeLia.Persistence.Models
{
    public enum QueryType
    {
        Main,
    }
}
