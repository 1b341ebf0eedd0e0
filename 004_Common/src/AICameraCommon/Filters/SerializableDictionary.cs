/*
 * Lets a Dictionary pass through XmlSerializer, which cannot serialise IDictionary itself:
 * WriteXml writes each pair as an item element holding key and value elements, and ReadXml reads
 * that same shape back and adds each pair, so the two methods must stay in step.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AICameraCommon.Filters
{
    /// <summary>
    /// A dictionary that a filter can carry through XML serialisation (to the federated servers):
    /// each entry is an item element holding a key and a value element.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary()
        {
        }

        public SerializableDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }

        /// <summary>
        /// Returning null is allowed for IXmlSerializable; no schema is offered.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // Checked before Read, because Read moves past the start tag; an empty wrapper such as
            // <CameraGuidsByFederateRoot/> has no end tag to read, so the method returns right
            // after it.
            bool isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
            {
                return;
            }

            reader.MoveToContent();
            // The loop stops at the wrapper's end tag; zero items means it never runs.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                // Add throws on a key already present, so XML with the same key twice fails to
                // load.
                Add(key, value);
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag so the caller's reader continues with the next
            // sibling.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // No wrapper element is written here; XmlSerializer writes it around this call.
            foreach (var pair in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
