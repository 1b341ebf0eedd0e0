/*
 * Reads a camera capabilities XML response and builds the feature collection for one channel.
 * TryParseAttributesXml turns the caller's 1-based channel into the 0-based numbers used in the
 * XML. It walks the attributes groups (PTZSupport, Image, Eventsource, Media) to add features,
 * then walks the image cgi actions to attach value lists or add more features. The cgi pass must
 * follow the attribute pass, because values are set with TrySetValues on features the attribute
 * pass already added. Helpers share the collection and report failure by returning false, which
 * stops the whole parse; exceptions are caught at the top and turned into an error message.
 */
namespace AICameraCommon.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;

    using Feature = CameraSupportFeatureKind.Feature;
    using Network;

    public class AttributesParser
    {
        /// <summary>
        /// Both queries use the prefix ns, which is bound at parse time to the document's default
        /// namespace. XPath does not match elements in a default namespace by an unprefixed name.
        /// </summary>
        private const string AttributeQuery = "//ns:capabilities/ns:attributes";
        private const string CgiImageQuery = "//ns:capabilities/ns:cgis/ns:cgi[@name='image']";
        /// <summary>
        /// Same text as Feature.ObjectDetectionSupport.Id.
        /// </summary>
        public static readonly string ObjectDetectionAttributeName = "ObjectDetectionSupport";
        public static readonly string WiseAiAttributeName = "WiseAI";
        public static readonly string FensafenRoadAiAttributeName = "FensafenRoadAI";

        /// <summary>
        /// Returns true, with a collection that may be empty, on success. On false, errorMessage is
        /// set only when an exception was caught; the early exits for a non-positive channel, a
        /// missing root or a failing helper leave it null. featureCollection is a new instance on
        /// every path, so it is never null on return.
        /// </summary>
        public static bool TryParseAttributesXml(CgiResponse cgiResponse, int channel, out CameraSupportFeatureCollection featureCollection, out string errorMessage)
        {
            featureCollection = new CameraSupportFeatureCollection();
            errorMessage = null;
            if (channel <= 0)
            {
                return false;
            }

            // The caller counts channels from 1 and the XML counts from 0, so a caller's channel 1
            // is matched against number="0" here and in the channel checks of the helpers.
            channel = channel - 1;
            try
            {
                // Malformed XML throws here and ends in the catch below, with the exception text
                // in errorMessage.
                var doc = XDocument.Parse(cgiResponse.Contents);

                // Get the default namespace from the XML document
                XNamespace ns = doc.Root?.GetDefaultNamespace();
                if (ns == null)
                {
                    return false;
                }

                // The name table comes from a reader over the same document, and ns is then mapped
                // to the root's default namespace URI for both queries.
                var namespaceManager = new XmlNamespaceManager(doc.CreateReader().NameTable);
                namespaceManager.AddNamespace("ns", ns.NamespaceName);

                // If the attributes element is absent, XPathSelectElement returns null and the
                // Elements call throws. The catch then returns false with an error message; the
                // cgi query below instead tolerates absence.
                var attributes = doc.XPathSelectElement(AttributeQuery, namespaceManager).Elements();
                // Each child is a group chosen by its name attribute, and groups with other names
                // are skipped. Within a known group only children named Support are parsed. A
                // false result from any group parser ends the whole parse at once.
                foreach (var groupElem in attributes)
                {
                    var group = groupElem.Attribute("name")?.Value ?? "";
                    if (group == "PTZSupport")
                    {
                        foreach (var overallAttrElem in groupElem.Elements())
                        {
                            var rootAttrLocalName = overallAttrElem.Attribute("name")?.Value;
                            if (rootAttrLocalName != "Support")
                            {
                                continue;
                            }

                            if(!TryParsePTZSupportGroup(overallAttrElem, channel, ref featureCollection))
                            {
                                return false;
                            }
                        }
                    }
                    else if (group == "Image")
                    {
                        foreach (var overallAttrElem in groupElem.Elements())
                        {
                            var rootAttrLocalName = overallAttrElem.Attribute("name")?.Value;
                            if (rootAttrLocalName != "Support")
                            {
                                continue;
                            }

                            if(!TryParseImageGroup(overallAttrElem, channel, ref featureCollection))
                            {
                                return false;
                            }
                        }
                    }
                    else if (group == "Eventsource")
                    {
                        foreach (var overallAttrElem in groupElem.Elements())
                        {
                            var rootAttrLocalName = overallAttrElem.Attribute("name")?.Value;
                            if (rootAttrLocalName != "Support")
                            {
                                continue;
                            }

                            if(!TryParseEventSourceGroup(overallAttrElem, channel, ref featureCollection))
                            {
                                return false;
                            }
                        }
                    }
                    else if (group == "Media")
                    {
                        foreach (var overallAttrElem in groupElem.Elements())
                        {
                            var rootAttrLocalName = overallAttrElem.Attribute("name")?.Value;
                            if (rootAttrLocalName != "Support")
                            {
                                continue;
                            }

                            // Unlike the other groups, the Media parser applies no channel filter.
                            if(!TryParseMeidaGroup(overallAttrElem, channel, ref featureCollection))
                            {
                                return false;
                            }
                        }
                    }
                }


                // Parse IR led
                var cgiImageElement = doc.XPathSelectElement(CgiImageQuery, namespaceManager)?.Elements() ?? Enumerable.Empty<XElement>();
                // The cgi section is optional. A missing image cgi yields an empty sequence, and
                // the method still returns true with what the attribute pass found.
                foreach (var cgiElem in cgiImageElement)
                {
                    var actionName = cgiElem.Attribute("name")?.Value ?? "";
                    if (actionName == "irled")
                    {
                        foreach (var parameterElem in cgiElem.Elements())
                        {
                            var paramName = parameterElem.Attribute("name")?.Value;
                            if (paramName != "set")
                            {
                                continue;
                            }

                            // IR values are attached only when the Image group reported IRLED.
                            // TrySetValues can only update a feature that already exists.
                            if (featureCollection.FindFeature(Feature.IRLED.Id) == null)
                            {
                                continue;
                            }

                            if(!TryParseSetActionOfIRLed(parameterElem, channel, ref featureCollection))
                            {
                                return false;
                            }
                        }
                    }
                    else if (actionName == "focus")
                    {
                        foreach (var parameterElem in cgiElem.Elements())
                        {
                            var paramName = parameterElem.Attribute("name")?.Value;
                            if (paramName != "control")
                            {
                                continue;
                            }

                            // The helper checks, for each zoom and focus mode separately, whether
                            // its feature was added by the Image group.
                            if(!TryParseControlActionOfFocus(parameterElem, channel, ref featureCollection))
                            {
                                return false;
                            }
                        }
                    }
                    else if (actionName == "spottemperaturereading")
                    {
                        foreach (var parameterElem in cgiElem.Elements())
                        {
                            var paramName = parameterElem.Attribute("name")?.Value;
                            if (paramName != "view")
                            {
                                continue;
                            }

                            // Unlike IR and focus, this adds a new feature instead of filling in
                            // values, so it does not depend on any earlier attribute.
                            if(!TryParseViewActionOfSpotTemperatureReading(parameterElem, channel, ref featureCollection))
                            {
                                return false;
                            }
                        }
                    }

                }

                return true;
            }
            catch (Exception ex)
            {
                // Covers XML syntax errors, a missing attributes element, FormatException from
                // bool.Parse or int.Parse on unexpected text, and duplicate enum values.
                errorMessage = $"[TryParseAttributesXml] Parse attribute exception : {ex.ToString()}";
                return false;
            }
        }

        /// <summary>
        /// Expected shape: Support, then channel elements with a number attribute, then attribute
        /// elements. Only the one named AuxCommands on the matching channel is read. Channel
        /// elements with a missing or non-numeric number are skipped.
        /// </summary>
        private static bool TryParsePTZSupportGroup(XElement element, int channel, ref CameraSupportFeatureCollection featureCollection)
        {
            foreach (var itemElem in element.Elements())
            {
                var itemName = itemElem.Name.LocalName;
                if (itemName != "channel")
                {
                    continue;
                }

                // Check channel numbers first
                int channelNumber = 0;
                // A missing attribute passes null, for which TryParse returns false, so such a
                // channel is skipped.
                if (!int.TryParse(itemElem.Attribute("number")?.Value, out channelNumber))
                {
                    continue;
                }

                foreach (var attrElem in itemElem.Elements())
                {
                    // The channel test sits inside this loop, so a non-matching channel element
                    // has every child skipped and adds nothing.
                    if (channel != channelNumber)
                    {
                        continue;
                    }
                        
                    var attribute_name = attrElem.Attribute("name")?.Value ?? "";
                    if (attribute_name != "AuxCommands")
                    {
                        continue;
                    }

                    var valueAttribute = attrElem.Attribute("value");
                    if (valueAttribute == null || valueAttribute.Value == null)
                    {
                        continue;
                    }
                        
                    // Split the list of auxCommands using ',' to be parsed later.
                    var values = new List<string>(valueAttribute.Value.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries));
                    // Only the four known aux command Ids are kept, compared case-sensitively, and
                    // tokens are not trimmed. Example: "HeaterOn,,WiperOn,Zoom" splits into
                    // HeaterOn, WiperOn and Zoom, with the empty entry dropped, and adds HeaterOn
                    // and WiperOn. By contrast, " WiperOn" after a comma and a space would not
                    // match. A token listed twice adds two features with the same Id.
                    foreach (var auxCommand in values)
                    {
                        CameraSupportFeature newFeature = null;
                        if (auxCommand == Feature.HeaterOn.Id)
                        {
                            newFeature = new CameraSupportFeature { Id = Feature.HeaterOn.Id };
                        }
                        else if (auxCommand == Feature.HeaterOff.Id)
                        {
                            newFeature = new CameraSupportFeature { Id = Feature.HeaterOff.Id };
                        }
                        else if (auxCommand == Feature.WiperOn.Id)
                        {
                            newFeature = new CameraSupportFeature { Id = Feature.WiperOn.Id };
                        }
                        else if (auxCommand == Feature.SpinningDryOn.Id)
                        {
                            newFeature = new CameraSupportFeature { Id = Feature.SpinningDryOn.Id };
                        }
                        else
                        {
                            continue;
                        }

                        if (newFeature == null)
                        {
                            continue;
                        }

                        featureCollection.CameraSupportFeatureList.Add(newFeature);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same channel layout as the PTZ group. DewarpedView maps to Fisheye and
        /// BackLight to WDR. ZoomAdjust and FocusAdjust map to the relative features, and the
        /// Continuous variants map to the continuous ones.
        /// </summary>
        private static bool TryParseImageGroup(XElement element, int channel, ref CameraSupportFeatureCollection featureCollection)
        {
            foreach (var itemElem in element.Elements())
            {
                var itemName = itemElem.Name.LocalName;
                if (itemName != "channel")
                {
                    continue;
                }

                // Check channel numbers first
                int channelNumber = 0;
                if (!int.TryParse(itemElem.Attribute("number")?.Value, out channelNumber))
                {
                    continue;
                }

                foreach (var attrElem in itemElem.Elements())
                {
                    if (channel != channelNumber)
                    {
                        continue;
                    }
                        
                    var attribute_name = attrElem.Attribute("name")?.Value ?? "";
                    if (attribute_name == "SimpleFocus")
                    {
                        // bool.Parse accepts true or false in any letter case, with surrounding
                        // spaces. Any other text throws, and the top-level catch fails the whole
                        // parse. A missing value counts as false.
                        var isSimpleFocusSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isSimpleFocusSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.SimpleFocus.Id });
                        }

                        continue;
                    }
                    else if (attribute_name == "AutoFocus")
                    {
                        var isAutoFocusSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isAutoFocusSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.AutoFocus.Id });
                        }

                        continue;
                    }
                    else if (attribute_name == "DewarpedView")
                    {
                        var isFisheyeSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isFisheyeSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.Fisheye.Id });
                        }

                        continue;
                    }
                    else if (attribute_name == "BackLight")
                    {
                        var valueAttribute = attrElem.Attribute("value");
                        if(valueAttribute == null || valueAttribute.Value == null)
                        {
                            continue;
                        }

                        // Split the list of available options using ',' and remove options not valid for BackLightCompensation (WDR).
                        var backLightValues = new List<string>(valueAttribute.Value.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries))
                                                       .Where(x => x == "Off" || x == "WDR").ToList();
                        // Skipped when nothing survives the filter or only a single Off does.
                        // Example: "Off,BLC,WDR" gives Values [Off, WDR]; "Off,BLC" leaves only
                        // Off and adds nothing.
                        if (backLightValues.Count == 0 || (backLightValues.Count == 1 && backLightValues.First() == "Off"))
                        {
                            continue;
                        }

                        featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.WDR.Id, Values = backLightValues });
                    }
                    else if (attribute_name == "IRLED")
                    {
                        var isIRSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isIRSupported)
                        {
                            // The feature is added without Values; the irled set action in the cgi
                            // pass fills them in later.
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.IRLED.Id });
                        }

                        continue;
                    }
                    else if (attribute_name == "ZoomContinuousAdjust")
                    {
                        // The four zoom and focus features get their value lists later from the
                        // focus control action, which skips any not added here.
                        var isContinuousZoomSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isContinuousZoomSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.ContinuousZoom.Id });
                        }

                        continue;
                    }
                    else if (attribute_name == "ZoomAdjust")
                    {
                        var isRelativeZoomSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isRelativeZoomSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.RelativeZoom.Id });
                        }

                        continue;
                    }
                    else if (attribute_name == "FocusContinuousAdjust")
                    {
                        var isRelativeZoomSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isRelativeZoomSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.ContinuousFocus.Id });
                        }

                        continue;
                    }
                    else if (attribute_name == "FocusAdjust")
                    {
                        var isRelativeZoomSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isRelativeZoomSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.RelativeFocus.Id });
                        }

                        continue;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The parameter's first child describes the covered channels and must exist, or the whole
        /// parse fails. A channel outside it is not an error and just leaves IR without values. The
        /// child named Mode supplies the enum stored as IR's Values; a Mode that has no child or is
        /// not an enum fails the parse.
        /// </summary>
        private static bool TryParseSetActionOfIRLed(XElement element, int channel, ref CameraSupportFeatureCollection featureCollection)
        {
            var firstElem = element.Elements().FirstOrDefault();
            if (firstElem == null)
            {
                return false;
            }

            if (!CheckChannelSupported(firstElem, channel))
            {
                return true;
            }

            foreach (var attrElem in element.Elements())
            {
                var attribtueName = attrElem.Attribute("name")?.Value ?? "";
                if (attribtueName == "Mode")
                {
                    if (!TryGetMode(attrElem.Elements().FirstOrDefault(), Feature.IRLED.Id, ref featureCollection))
                    {
                        return false;
                    }
                    continue;
                }
            }

            return true;
        }

        /// <summary>
        /// Same layout as the IR set action. Zoom, Focus, ZoomContinuous and FocusContinuous are
        /// each read only when their feature already exists. In that case the enum becomes that
        /// feature's Values, and a missing child or a non-enum type fails the whole parse. Example:
        /// if only ContinuousZoom was added, a Zoom child is skipped and a ZoomContinuous enum with
        /// two entries gives ContinuousZoom two Values.
        /// </summary>
        private static bool TryParseControlActionOfFocus(XElement element, int channel, ref CameraSupportFeatureCollection featureCollection)
        {
            var firstElem = element.Elements().FirstOrDefault();
            if (firstElem == null)
            {
                return false;
            }

            if (!CheckChannelSupported(firstElem, channel))
            {
                return true;
            }

            foreach (var attrElem in element.Elements())
            {
                var attribtueName = attrElem.Attribute("name")?.Value ?? "";
                if (attribtueName == "Zoom")
                {
                    if (featureCollection.FindFeature(Feature.RelativeZoom.Id) == null || TryGetMode(attrElem.Elements().FirstOrDefault(), Feature.RelativeZoom.Id, ref featureCollection))
                    {
                        continue;
                    }
                    return false;
                }
                else if (attribtueName == "Focus")
                {
                    if (featureCollection.FindFeature(Feature.RelativeFocus.Id) == null || TryGetMode(attrElem.Elements().FirstOrDefault(), Feature.RelativeFocus.Id, ref featureCollection))
                    {
                        continue;
                    }
                    return false;
                }
                else if (attribtueName == "ZoomContinuous")
                {
                    if (featureCollection.FindFeature(Feature.ContinuousZoom.Id) == null || TryGetMode(attrElem.Elements().FirstOrDefault(), Feature.ContinuousZoom.Id, ref featureCollection))
                    {
                        continue;
                    }
                    return false;
                }
                else if (attribtueName == "FocusContinuous")
                {
                    if (featureCollection.FindFeature(Feature.ContinuousFocus.Id) == null || TryGetMode(attrElem.Elements().FirstOrDefault(), Feature.ContinuousFocus.Id, ref featureCollection))
                    {
                        continue;
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds SpotTemperatureReading, with no Values, when the view action covers the channel. An
        /// empty parameter fails the parse, and an uncovered channel leaves the collection
        /// unchanged.
        /// </summary>
        private static bool TryParseViewActionOfSpotTemperatureReading(XElement element, int channel, ref CameraSupportFeatureCollection featureCollection)
        {
            var firstElem = element.Elements().FirstOrDefault();
            if (firstElem == null)
            {
                return false;
            }

            if (!CheckChannelSupported(firstElem, channel))
            {
                return true;
            }

            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.SpotTemperatureReading.Id }) ;

            return true;
        }

        /// <summary>
        /// channelElement is the parameter's first child. Its own first child goes to
        /// TryGetDataType, which reads the type from that element's first child, so the type sits
        /// three levels below the parameter. An enum covers the channel when one of its values
        /// equals the 0-based channel as text; an int covers it when min &lt;= channel &lt;= max.
        /// Example: min 0 and max 3 cover channel 2, the caller's 3. Other types or a missing level
        /// count as not covered, and non-numeric bounds throw.
        /// </summary>
        private static bool CheckChannelSupported(XElement channelElement, int channel)
        {
            var dataTypeLastChild = channelElement.Elements().FirstOrDefault();
            if (dataTypeLastChild == null)
            {
                return false;
            }

            string attributeDataType;
            Dictionary<string, string> dataTypeValues;
            if(!TryGetDataType(dataTypeLastChild, out attributeDataType, out dataTypeValues))
            {
                return false;
            }

            var checkChannelSupported = false;
            switch (attributeDataType)
            {
                case "enum":
                    checkChannelSupported = dataTypeValues.ContainsKey(channel.ToString());
                    break;
                case "int":
                    string minString, maxString;
                    if (dataTypeValues.TryGetValue("min", out minString) && dataTypeValues.TryGetValue("max", out maxString))
                    {
                        var rangeMin = int.Parse(minString);
                        var rangeMax = int.Parse(maxString);
                        if (channel >= rangeMin && channel <= rangeMax)
                        {
                            checkChannelSupported = true;
                        }
                    }
                    break;
                default:
                    break;
            }

            return checkChannelSupported;
        }

        /// <summary>
        /// Fails on a missing element, an unreadable type, or any type other than enum. On success
        /// the enum entries become the Values of the feature with that id, and nothing changes if
        /// the collection has no such feature.
        /// </summary>
        private static bool TryGetMode(XElement dataTypeElement, string id, ref CameraSupportFeatureCollection featureCollection)
        {
            if (dataTypeElement == null)
            {
                return false;
            }

            string attributeDataType;
            Dictionary<string, string> dataTypeValues;
            if(!TryGetDataType(dataTypeElement, out attributeDataType, out dataTypeValues))
            {
                return false;
            }
            if (attributeDataType != "enum")
            {
                return false;
            }

            AddEnumFeatures(id, ref dataTypeValues, ref featureCollection);

            return true;
        }

        /// <summary>
        /// The dictionary's keys are the enum value strings and its values are all empty, so only
        /// the keys are collected.
        /// </summary>
        private static void AddEnumFeatures(string id, ref Dictionary<string, string> dataTypeValues, ref CameraSupportFeatureCollection featureCollection)
        {
            List<string> allEnumValues = new List<string>();
            foreach (var enumValue in dataTypeValues)
            {
                allEnumValues.Add(enumValue.Key);
            }

            featureCollection.TrySetValues(id, allEnumValues);
        }

        /// <summary>
        /// The type is the local name of dataTypeElement's first child, so an enum or int element
        /// in any namespace is accepted; only those two types are understood. attributeDataType is
        /// set whenever that child exists, even when false is returned.
        /// </summary>
        private static bool TryGetDataType(XElement dataTypeElement, out string attributeDataType, out Dictionary<string, string> dataTypeValues)
        {
            attributeDataType = null;
            dataTypeValues = null;

            var innerDataTypeElement = dataTypeElement.Elements().FirstOrDefault();
            if (innerDataTypeElement == null || innerDataTypeElement.Name == null)
            {
                return false;
            }

            var isDataTypeSupported = false;
            attributeDataType = innerDataTypeElement.Name.LocalName;
            switch (attributeDataType)
            {
                case "enum":
                    isDataTypeSupported = TryGetEnumDataTypeValues(innerDataTypeElement, out dataTypeValues);
                    break;
                case "int":
                    isDataTypeSupported = TryGetMinMaxDataTypeValue(innerDataTypeElement, out dataTypeValues);
                    break;
                default:
                    return false;
            }

            return isDataTypeSupported;
        }

        /// <summary>
        /// Each child with a value attribute adds one key, and children without one are skipped. An
        /// empty enum still succeeds. A value listed twice makes Dictionary.Add throw
        /// ArgumentException, which fails the whole parse through the top-level catch.
        /// </summary>
        private static bool TryGetEnumDataTypeValues(XElement innerDataTypeElement, out Dictionary<string, string> dataTypeValues)
        {
            dataTypeValues = new Dictionary<string, string>();

            foreach (var enumValueElem in innerDataTypeElement.Elements())
            {
                var valueAttr = enumValueElem.Attribute("value");
                if (valueAttr != null)
                {
                    dataTypeValues.Add(valueAttr.Value, "");
                }
            }

            return true;
        }

        /// <summary>
        /// Both bounds are kept as text and converted later by int.Parse in CheckChannelSupported.
        /// A missing min or max makes the type unsupported.
        /// </summary>
        private static bool TryGetMinMaxDataTypeValue(XElement innerDataTypeElement, out Dictionary<string, string> dataTypeValues)
        {
            dataTypeValues = new Dictionary<string, string>(2);

            var intMaxAttribute = innerDataTypeElement.Attribute("max");
            var intMinAttribute = innerDataTypeElement.Attribute("min");
            if (intMaxAttribute == null || intMinAttribute == null)
            {
                return false;
            }

            dataTypeValues.Add("max", intMaxAttribute.Value);
            dataTypeValues.Add("min", intMinAttribute.Value);

            return true;
        }

        /// <summary>
        /// Uses the same channel layout and the same bool.Parse rules as the Image group.
        /// </summary>
        private static bool TryParseEventSourceGroup(XElement element, int channel, ref CameraSupportFeatureCollection featureCollection)
        {
            foreach (var itemElem in element.Elements())
            {
                var itemName = itemElem.Name.LocalName;
                if (itemName != "channel")
                {
                    continue;
                }

                // Check channel numbers first
                int channelNumber = 0;
                if (!int.TryParse(itemElem.Attribute("number")?.Value, out channelNumber))
                {
                    continue;
                }

                foreach (var attrElem in itemElem.Elements())
                {
                    if (channel != channelNumber)
                    {
                        continue;
                    }

                    var attrLocalName = attrElem.Attribute("name")?.Value ?? "";
                    if (attrLocalName == "ObjectDetection")
                    {
                        var isObjectDetectionSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isObjectDetectionSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.ObjectDetectionSupport.Id });
                        }
                    }
                    else if (attrLocalName == "Tracking")
                    {
                        // if 'Tracking' is supported then the other features will be supported as well
                        var isAutoTrackingSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                        if (isAutoTrackingSupported)
                        {
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.AutoTrackingOn.Id });
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.AutoTrackingOff.Id });
                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.TargetLockOn.Id });
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads elements named attribute directly under Support, with no channel level, so
        /// MetadataShare applies whatever channel is passed in. A true value adds both the on and
        /// the off feature.
        /// </summary>
        private static bool TryParseMeidaGroup(XElement element, int channel, ref CameraSupportFeatureCollection featureCollection)
        {
            foreach (var attrElem in element.Elements())
            {
                var elemType = attrElem.Name.LocalName;
                if (elemType != "attribute")
                {
                    continue;
                }

                var attribute_name = attrElem.Attribute("name")?.Value ?? "";
                if (attribute_name == "MetadataShare")
                {
                    var isMetadataShareSupported = bool.Parse(attrElem.Attribute("value")?.Value ?? "false");
                    if (isMetadataShareSupported)
                    {
                        featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.MetadataShareOn.Id });
                        featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature { Id = Feature.MetadataShareOff.Id });
                    }
                }               
            }

            return true;
        }
    }
}
