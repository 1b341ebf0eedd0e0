/*
 * Parses a semicolon-separated sound classification tag into six string fields, stored in a
 * dictionary keyed by AttributeOrder positions and exposed through read-only properties. It
 * follows the vehicle tag scheme but has no minimum-length check, so a short tag fills only its
 * leading fields and leaves the rest as they were.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using PriviTec.Log;

namespace PriviTec.Models
{
    public class SoundClassification_v1
    {
        public enum AttributeOrder

        {
            Duration = 0,
            ClassTypes,
            AudioURI,
            Score,
            Loudness,
            DirectionAsRPY,
        }

        public ulong Version;
        private readonly Dictionary<AttributeOrder, string> m_attributesByOrder;
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public string Duration
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.Duration];
            }
        }

        public string ClassTypes
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.ClassTypes];
            }
        }

        public string AudioURI
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.AudioURI];
            }
        }

        public string Score
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.Score];
            }
        }

        public string Loudness
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.Loudness];
            }
        }

        public string DirectionAsRPY
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.DirectionAsRPY];
            }
        }

        public SoundClassification_v1()
        {
            // Seeds every AttributeOrder key with an empty string, so the properties never throw
            // before a tag is parsed.
            m_attributesByOrder = Enum
                .GetValues(typeof(AttributeOrder))
                .Cast<AttributeOrder>()
                .ToDictionary(attributeOrder => attributeOrder, _ => "");
        }

        //format : `Duration;ClassTypes;AudioURI;Score;Loudness;DirectionAsRPY`
        //e.g. : `Medium;Speech;/elmebex_app/sound_classificationdata/speech;80;-20;1.11,2.22,3.33`
        public void SetCustomTag(string customTag)
        {
            string[] customTagParsed = customTag.Split(';');
            // The tag must end with ';'. A tag whose last element holds a value, such as one
            // ending in the direction, is logged and leaves every field unchanged. An empty tag
            // gives one empty element, passes this check, and sets nothing.
            if (customTagParsed.Last() != string.Empty)
            {
                m_logger.WriteError("Unexpected the last value");
                Array.Clear(customTagParsed, 0, customTagParsed.Length);
                return;
            }

            // With "Medium;Speech;uri;80;-20;1.11,2.22,3.33;" the split gives seven elements and i
            // runs 0..5, filling all six fields; the commas stay inside DirectionAsRPY. A tag with
            // eight or more elements fails at index 6, after fields 0..5 have already been
            // written.
            for (int i = 0; i < customTagParsed.Length - 1; ++i)
            {
                if (!Enum.IsDefined(typeof(AttributeOrder), i))
                {
                    m_logger.WriteError("Not defined");
                    Array.Clear(customTagParsed, 0, customTagParsed.Length);
                    return;
                }

                m_attributesByOrder[(AttributeOrder)i] = customTagParsed[i];
            }

            Array.Clear(customTagParsed, 0, customTagParsed.Length);
        }
    }
}
