namespace ObmeLia.Persistence.Migration
{
    /// <summary>
    /// Version written into PRAGMA user_version of new databases (major * 1000000 + minor * 10000 + patch).
    /// </summary>
    public abstract class DatabaseVersionBase
    {
        public abstract int MAJOR { get; }

        public abstract int MINOR { get; }

        public abstract int PATCH { get; }

        public int Current => Encode(MAJOR, MINOR, PATCH);

        public static int Encode(int major, int minor, int patch)
        {
            return major * 1000000 + minor * 10000 + patch;
        }
    }
}
