// Stand-in for the Genetec Security Center SDK (Genetec.Sdk.Entities.Utilities): XML serialisation of
// configurations, filters and messages. The code calls it both as static methods and as extensions.
using System.IO;
using System.Xml.Serialization;

namespace Genetec.Sdk.Entities.Utilities
{
    public static class SerializationHelper
    {
        public static string SerializeToString<T>(this T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeFromString<T>(this string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
