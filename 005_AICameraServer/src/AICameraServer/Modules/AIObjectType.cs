/*
 * Parses semicolon-separated custom tag strings into typed objects. ffVehicle_v1 keeps eight
 * vehicle attributes in a dictionary keyed by AttributeOrder, where a field's position in the tag
 * picks its key. The constructor fills every key with an empty string, and SetCustomTag then
 * overwrites them. WDEvent_v1 stores the whole tag as its event type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriviTec.Log;
using NLog;
using PriviTec.Localization;

namespace AICameraServer
{
    public class ffVehicle_v1
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Values 0 to 7 double as field positions in the tag, so reordering members changes which
        /// field each property returns.
        /// </summary>
        public enum AttributeOrder
        {
            PlateNumber,
            CountryCode,
            RegionCode,
            VehicleColor,
            Type,
            Brand,
            Model,
            PlateColor
        }

        public UInt64 Version;

        /// <summary>
        /// Every key exists from construction on, so the getters return "" rather than throwing.
        /// </summary>
        private readonly Dictionary<AttributeOrder, string> m_attributesByOrder;
        public string plateNumber => m_attributesByOrder[AttributeOrder.PlateNumber];
        public string countryCode => m_attributesByOrder[AttributeOrder.CountryCode];
        public string regionCode => m_attributesByOrder[AttributeOrder.RegionCode];
        public string color => m_attributesByOrder[AttributeOrder.VehicleColor];
        public string type => m_attributesByOrder[AttributeOrder.Type];
        public string brand => m_attributesByOrder[AttributeOrder.Brand];
        public string model => m_attributesByOrder[AttributeOrder.Model];
        public string plateColor => m_attributesByOrder[AttributeOrder.PlateColor];

        public ffVehicle_v1()
        {
            var orders = Enum.GetValues(typeof(AttributeOrder)).Cast<AttributeOrder>();
            m_attributesByOrder = new Dictionary<AttributeOrder, string>(orders.Count());
            foreach (var order in orders)
            {
                m_attributesByOrder[order] = "";
            }
        }

        /// <summary>
        /// Example: "AB12;KR;;RED;SUV;X;Y;WHITE;" splits into nine parts, the last one empty; parts
        /// 0 to 7 fill PlateNumber through PlateColor.
        /// </summary>
        public void SetCustomTag(string customTag)
        {
            var attributeValuesSplit = customTag.Split(';');
            // Eight parts, counting the empty trailing one, still passes but fills only seven
            // attributes, so PlateColor keeps its previous value.
            if (attributeValuesSplit.Length < 8)
            {
                m_logger.WriteError("Unexpected length");
                Array.Clear(attributeValuesSplit, 0, attributeValuesSplit.Length);
                return;
            }

            // 마지막 값은 반드시 ";"일 것
            if (attributeValuesSplit.Last() != string.Empty)
            {
                m_logger.WriteError("Unexpected the last value");
                Array.Clear(attributeValuesSplit, 0, attributeValuesSplit.Length);
                return;
            }

            // Beyond eight values, position 8 is not defined, so the method returns after
            // positions 0 to 7 are already written.
            for (int i = 0; i < attributeValuesSplit.Length - 1; i++)
            {
                if (Enum.IsDefined(typeof(AttributeOrder), i) == false)
                {
                    m_logger.WriteError("Not defined");
                    Array.Clear(attributeValuesSplit, 0, attributeValuesSplit.Length);
                    return;
                }

                m_attributesByOrder[(AttributeOrder)i] = attributeValuesSplit[i];
            }

            Array.Clear(attributeValuesSplit, 0, attributeValuesSplit.Length);
        }

    }

    //++ WDEvent
    public class WDEvent_v1
    {
        public string eventType = "";
        public UInt64 Version;

        public void SetCustomTag(string customTag)
        {
            eventType = customTag;
        }
    }
}
