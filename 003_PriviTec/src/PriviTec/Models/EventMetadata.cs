/*
 * Turns the custom tag of an event into usable values. ffVehicle_v1 splits a semicolon-separated
 * vehicle tag into fields stored in a dictionary keyed by AttributeOrder, whose numeric values are
 * the field positions, and exposes each field through a read-only property. WDEvent_v1 keeps the
 * whole tag as its event type without parsing it.
 */
using PriviTec.Log;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using static PriviTec.Models.ffVehicle_v1;

namespace PriviTec.Models
{
    public class ffVehicle_v1
    {
        public enum AttributeOrder
        {
            PlateNumber = 0,
            CountryCode,
            RegionCode,
            VehicleColor,
            Type,
            Brand,
            Model,
            PlateColor,
            WhiteBlackList,
        }

        public ulong Version;
        private readonly Dictionary<AttributeOrder, string> m_attributesByOrder;
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public string plateNumber
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.PlateNumber];
            }
        }

        public string countryCode
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.CountryCode];
            }
        }

        public string regionCode
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.RegionCode];
            }
        }

        public string color
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.VehicleColor];
            }
        }

        public string type
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.Type];
            }
        }

        public string brand
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.Brand];
            }
        }

        public string model
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.Model];
            }
        }

        public string plateColor
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.PlateColor];
            }
        }

        public string whiteBlackList
        {
            get
            {
                return m_attributesByOrder[AttributeOrder.WhiteBlackList];
            }
        }

        /// <summary>
        /// Fills one empty-string entry for each of the nine AttributeOrder members, so every
        /// property returns "" rather than throwing KeyNotFoundException when no tag has been
        /// parsed.
        /// </summary>
        public ffVehicle_v1()
        {
            var ordericEnums = Enum.GetValues(typeof(AttributeOrder)).Cast<AttributeOrder>();
            m_attributesByOrder = new Dictionary<AttributeOrder, string>(ordericEnums.Count());

            foreach (AttributeOrder value in ordericEnums)
            {
                m_attributesByOrder[value] = "";
            }
        }


        //format : `PlateNumber;CountryCode;RegionCode;VehicleColor;Type;Brand;Model;PlateColor;WhiteBlackList`
        //e.g.: `5197XM;KR;07;black;9;;;whiteOnDARKBLUE;`
        public void SetCustomTag(string customTag)
        {
            // customTag must not be null. An empty tag splits into one empty element and is
            // rejected by the length check below.
            string[] customTagParsed = customTag.Split(';');
            // The minimum is (int)WhiteBlackList, which is 8 elements. The example tag has nine
            // elements and passes.
            if (customTagParsed.Length < (int)AttributeOrder.WhiteBlackList)
            {
                m_logger.WriteError("Unexpected length");
                Array.Clear(customTagParsed, 0, customTagParsed.Length);
                return;
            }

            // The tag must end with ';', so that the final element is empty; it is treated as a
            // terminator, not a field. Tracing the example, elements 0..7 fill PlateNumber through
            // PlateColor, and WhiteBlackList keeps its previous value. Only a ten-element tag
            // fills WhiteBlackList.
            if (customTagParsed.Last() != string.Empty)
            {
                m_logger.WriteError("Unexpected the last value");
                Array.Clear(customTagParsed, 0, customTagParsed.Length);
                return;
            }


            for (int i = 0; i < customTagParsed.Length - 1; ++i)
            {
                // This is reached only with eleven or more elements, at index 9. By then entries
                // 0..8 have already been overwritten, so a rejected tag can still change stored
                // fields. Fields past the last parsed index are never reset.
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

    public class WDEvent_v1
    {
        public ulong Version;
        public string eventType = "";

        public WDEvent_v1()
        {
        }

        /// <summary>
        /// Takes the tag whole, with no splitting or validation. A null tag makes eventType null.
        /// </summary>
        public void SetCustomTag(string customTag)
        {
            eventType = customTag;
        }
    }
}
