/*
 * Packs major.minor.patch into one int as major × 1,000,000 + minor × 10,000 + patch, so that
 * plain integer comparison orders versions. Current is 1.07.00, which encodes to 1070000, and
 * ToString pads minor and patch to at least two digits.
 */
namespace ObmeLia.Persistence.Migration
{
    public class DatabaseVersion
    {
        public const int MAJOR = 1;
        public const int MINOR = 7;
        public const int PATCH = 0;

        public static int Current => Encode(MAJOR, MINOR, PATCH);

        public static int Encode(int major, int minor, int patch)
        {
            return major * 1000000 + minor * 10000 + patch;
        }

        public static (int major, int minor, int patch) Decode(int encoded)
        {
            var major = encoded / 1000000;
            var minor = (encoded % 1000000) / 10000;
            var patch = encoded % 10000;
            return (major, minor, patch);
        }

        public static string ToString(int encoded)
        {
            var (major, minor, patch) = Decode(encoded);
            return $"{major}.{minor:D2}.{patch:D2}";
        }
    }
}
