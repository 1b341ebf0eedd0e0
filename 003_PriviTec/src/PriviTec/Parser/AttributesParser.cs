/*
 * Turns a camera's capabilities XML response into a CameraSupportFeatureCollection for one
 * channel, and separately works out which per-device CameraStatus entries must be added or
 * changed. TryParseBehaviorXml walks the attributes section group by group and hands each group to
 * a Try...Group helper that appends features. It then inspects selected cgi actions, whose allowed
 * values are read through TryParseSetActionValue, CheckChannelSupported, TryGetDataType and
 * TryGetMode. The collection travels by ref through every helper, so a helper that replaces it
 * replaces the caller's object. CreateOfCameraStatusIfNeeded maps each parsed feature to a submenu
 * response and copies the status dictionary only when something differs.
 */
using PriviTec.Log;
using PriviTec.Models;
using PriviTec.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace PriviTec.Parser
{
    /// <summary>
    /// Holds no instance state; every member is static and works only on its arguments, and the
    /// logger is the one shared field.
    /// </summary>
    public class AttributesParser
    {
        /// <summary>
        /// Class-level NLog logger; only the catch in TryParseBehaviorXml and the null-list path of
        /// CreateOfCameraStatusIfNeeded write to it.
        /// </summary>
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true when the whole capabilities document was walked without a helper returning
        /// false or throwing; featureCollection then holds every feature found for the given
        /// channel. A false result can still leave a partly filled collection, because helpers add
        /// features as they go and nothing is rolled back. errorMessage is only ever set to null in
        /// this method.
        /// </summary>
        public static bool TryParseBehaviorXml(CgiResponse cgiResponse, uint channel, out CameraSupportFeatureCollection featureCollection, out string errorMessage)
        {
            var result = false;
            // The out collection is created before the try block, so every exit path, the catch
            // included, hands the caller a non-null object.
            featureCollection = new CameraSupportFeatureCollection();
            errorMessage = null;
            try
            {
                // Malformed XML or null contents make XDocument.Parse throw; the catch at the end
                // turns that into a false result.
                var doc = XDocument.Parse(cgiResponse.Contents);
                if (doc.Root == null)
                {
                    return result;
                }

                // XPath 1.0 has no default namespace, so the root's default namespace is bound to
                // the prefix "ns" and every element step in the queries below carries that prefix;
                // without it, elements of a namespaced document would not match.
                var ns = doc.Root.GetDefaultNamespace();

                // Create an XmlNamespaceManager to manage the namespaces
                var namespaceManager = new XmlNamespaceManager(doc.CreateReader().NameTable);
                // The manager is handed to each XPathSelectElement call below so the "ns" prefix
                // resolves; it has to be registered before the first query.
                namespaceManager.AddNamespace("ns", ns.NamespaceName);

                // System/ PTZSupport / Image / Eventsource / Media 항목은 enum값을 파악해야한다. (true 또는 false)
                // SoundDetectDevice의 예외 케이스 처리.
                var attributesElem = doc.XPathSelectElement("//ns:capabilities/ns:attributes", namespaceManager);
                // A missing attributes section is not an error: parsing moves on to the cgis
                // checks. Most of those need features from this section and so add nothing, while
                // the spot temperature check has no such prerequisite.
                if (attributesElem != null)
                {
                    foreach (var attribute in attributesElem.Elements())
                    {
                        if (attribute.HasAttributes)
                        {
                            var name = attribute.Attribute("name");
                            if (name != null)
                            {
                                // Groups are handled in document order, and that order matters.
                                // The Image group looks for the sound detector and AI box features
                                // set by System, and PTZSupport looks for the system-cgi heater
                                // features, so both only take effect when the System element comes
                                // first in the response.
                                if (name.Value == "System")
                                {
                                    foreach (var subNode in attribute.Elements())
                                    {
                                        var subNodeAttribute = subNode.Attribute("name");
                                        if (subNodeAttribute != null)
                                        {
                                            switch (subNodeAttribute.Value)
                                            {
                                                // Property and Support children of System go through
                                                // the same parser; any other child name is ignored.
                                                // A false return from any group helper aborts the
                                                // whole parse at once.
                                                case "Property":
                                                    {
                                                        result = TryParseSystemGroup(subNode, channel, ref featureCollection);
                                                        if (result == false)
                                                        {
                                                            return false;
                                                        }
                                                        break;
                                                    }

                                                case "Support":
                                                    {
                                                        result = TryParseSystemGroup(subNode, channel, ref featureCollection);
                                                        if (result == false)
                                                        {
                                                            return false;
                                                        }
                                                        break;
                                                    }
                                            }
                                        }
                                    }
                                }
                                else if (name.Value == "PTZSupport")
                                {
                                    foreach (var subNode in attribute.Elements())
                                    {
                                        var subNodeAttribute = subNode.Attribute("name");
                                        if (subNodeAttribute != null)
                                        {
                                            if (subNodeAttribute.Value == "Support")
                                            {
                                                // Only the Support child of PTZSupport is read; its
                                                // channel elements are filtered for the requested
                                                // channel inside the helper.
                                                result = TryParsePTZSupportGroup(subNode, channel, ref featureCollection);
                                                if (result == false)
                                                {
                                                    return false;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (name.Value == "Image")
                                {
                                    foreach (var subNode in attribute.Elements())
                                    {
                                        var subNodeAttribute = subNode.Attribute("name");
                                        if (subNodeAttribute != null)
                                        {
                                            if (subNodeAttribute.Value == "Support")
                                            {
                                                bool isVirtual = false;
                                                // isVirtual is reported when the channel's
                                                // ImageSettings is false and the device is neither a
                                                // sound detector nor an AI box. In that case
                                                // TryParseImageGroup has already swapped
                                                // featureCollection for a new one that holds only
                                                // the virtual channel feature.
                                                result = TryParseImageGroup(cgiResponse, subNode, channel, ref featureCollection, out isVirtual);
                                                if (result == false)
                                                {
                                                    return false;
                                                }
                                                else if (isVirtual == true)
                                                {
                                                    // Returning here skips the remaining groups and all
                                                    // cgis checks, so a virtual channel ends up with
                                                    // exactly that single feature.
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (name.Value == "Eventsource")
                                {
                                    foreach (var subNode in attribute.Elements())
                                    {
                                        var subNodeAttribute = subNode.Attribute("name");
                                        if (subNodeAttribute != null)
                                        {
                                            switch (subNodeAttribute.Value)
                                            {
                                                // Limit and Support children of Eventsource are both
                                                // fed to the event-source parser, which looks for
                                                // the same per-channel parameters in either.
                                                case "Limit":
                                                    {
                                                        result = TryParseEventSourceGroup(subNode, channel, ref featureCollection);
                                                        if (result == false)
                                                        {
                                                            return false;
                                                        }
                                                        break;
                                                    }

                                                case "Support":
                                                    {
                                                        result = TryParseEventSourceGroup(subNode, channel, ref featureCollection);
                                                        if (result == false)
                                                        {
                                                            return false;
                                                        }
                                                        break;
                                                    }
                                            }
                                        }
                                    }
                                }
                                else if (name.Value == "Media")
                                {
                                    foreach (var subNode in attribute.Elements())
                                    {
                                        var subNodeAttribute = subNode.Attribute("name");
                                        if (subNodeAttribute != null)
                                        {
                                            if (subNodeAttribute.Value == "Support")
                                            {
                                                // Besides channel elements, Media Support carries
                                                // MetadataShare as a direct child, and
                                                // TryParseMediaGroup applies that whatever the
                                                // requested channel is.
                                                result = TryParseMediaGroup(subNode, channel, ref featureCollection);
                                                if (result == false)
                                                {
                                                    return false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // cgis에 img, media에는 value로 활성화가 될지 안될지 갈리는게 없다.
                // 따라서 해당 cgi 자체를 지원하는지만 확인하면 된다
                var cgisImgElem = doc.XPathSelectElement("//ns:capabilities/ns:cgis/ns:cgi[@name='" + Constants.CGI_IMAGE_CGI_NAME.ToLower() + "']", namespaceManager);
                // The query is built from the lower-cased cgi name, so it matches only when the
                // response's name attribute is in lower case. XPathSelectElement returns the first
                // match only, so a second cgi element with the same name is ignored.
                if (cgisImgElem != null)
                {
                    foreach (var subNode in cgisImgElem.Elements())
                    {
                        var subNodeAttribute = subNode.Attribute("name");
                        if (subNodeAttribute != null)
                        {
                            if (subNodeAttribute.Value == "irled")
                            {
                                foreach (var submenu in subNode.Elements())
                                {
                                    var subMenuAttribute = submenu.Attribute("name");
                                    if (subMenuAttribute != null)
                                    {
                                        // The set action's allowed values are read only when the
                                        // attribute pass already produced the IRLED feature. They
                                        // are then attached to that feature from the parameter
                                        // named Mode.
                                        if (subMenuAttribute.Value == Constants.CGI_VIEW_SET
                                            && featureCollection.FindFeature(Constants.FEATURE_IRLED) != null)
                                        {
                                            result = TryParseSetActionValue(submenu, channel, ref featureCollection, "Mode", Constants.FEATURE_IRLED);
                                            if (result == false)
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (subNodeAttribute.Value == "spottemperaturereading")
                            {
                                foreach (var submenu in subNode.Elements())
                                {
                                    var subMenuAttribute = submenu.Attribute("name");
                                    if (subMenuAttribute != null)
                                    {
                                        // Unlike the other cgi checks, spot temperature reading
                                        // needs no feature from the attributes section; the view
                                        // action alone, with the channel in range, adds the
                                        // feature.
                                        if (subMenuAttribute.Value == Constants.CGI_VIEW_VIEW)
                                        {
                                            result = TryParseViewActionOfSpotTemperatureReading(submenu, channel, ref featureCollection);
                                            if (result == false)
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (subNodeAttribute.Value == "camera")
                            {
                                foreach (var submenu in subNode.Elements())
                                {
                                    var subMenuAttribute = submenu.Attribute("name");
                                    if (subMenuAttribute != null)
                                    {
                                        // Day/night modes come from the DayNightMode parameter of
                                        // the camera action's set entry and are attached only if
                                        // the DayNight attribute enabled the feature.
                                        if (subMenuAttribute.Value == Constants.CGI_VIEW_SET
                                            && featureCollection.FindFeature(Constants.FEATURE_DAYNIGHT) != null)
                                        {
                                            result = TryParseSetActionValue(submenu, channel, ref featureCollection, "DayNightMode", Constants.FEATURE_DAYNIGHT);
                                            if (result == false)
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // cgis에 img, media에는 value로 활성화가 될지 안될지 갈리는게 없다.
                // 따라서 해당 cgi 자체를 지원하는지만 확인하면 된다
                var cgisMediaElem = doc.XPathSelectElement("//ns:capabilities/ns:cgis/ns:cgi[@name='" + Constants.CGI_MEDIA_CGI_NAME.ToLower() + "']", namespaceManager);
                // Same pattern for the media cgi: only its wisestream entry is examined.
                if (cgisMediaElem != null)
                {
                    foreach (var subNode in cgisMediaElem.Elements())
                    {
                        var subNodeAttribute = subNode.Attribute("name");
                        if (subNodeAttribute != null)
                        {
                            if (subNodeAttribute.Value == "wisestream")
                            {
                                foreach (var submenu in subNode.Elements())
                                {
                                    var subMenuAttribute = submenu.Attribute("name");
                                    if (subMenuAttribute != null)
                                    {
                                        // The WiseStream feature must already exist from the Media
                                        // attributes before its allowed Mode values are attached.
                                        if (subMenuAttribute.Value == Constants.CGI_VIEW_SET
                                            && featureCollection.FindFeature(Constants.FEATURE_WISESTREAM) != null)
                                        {
                                            result = TryParseSetActionValue(submenu, channel, ref featureCollection, "Mode", Constants.FEATURE_WISESTREAM);
                                            if (result == false)
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // cgis에 img, media에는 value로 활성화가 될지 안될지 갈리는게 없다.
                // 따라서 해당 cgi 자체를 지원하는지만 확인하면 된다
                var cgisEventsourceElem = doc.XPathSelectElement("//ns:capabilities/ns:cgis/ns:cgi[@name='" + Constants.CGI_EVENTSOURCES_CGI_NAME.ToLower() + "']", namespaceManager);
                // For event sources only the autotracking entry is examined.
                if (cgisEventsourceElem != null)
                {
                    foreach (var subNode in cgisEventsourceElem.Elements())
                    {
                        var subNodeAttribute = subNode.Attribute("name");
                        if (subNodeAttribute != null)
                        {
                            if (subNodeAttribute.Value == "autotracking")
                            {
                                foreach (var submenu in subNode.Elements())
                                {
                                    var subMenuAttribute = submenu.Attribute("name");
                                    if (subMenuAttribute != null)
                                    {
                                        // AutoTrackingFilter exists only when PTZSupport reported
                                        // AIAutoTracking as true; its values come from the
                                        // ObjectTypeFilter parameter of the autotracking set
                                        // action.
                                        if (subMenuAttribute.Value == Constants.CGI_VIEW_SET
                                            && featureCollection.FindFeature("AutoTrackingFilter") != null)
                                        {
                                            result = TryParseSetActionValue(submenu, channel, ref featureCollection, "ObjectTypeFilter", "AutoTrackingFilter");
                                            if (result == false)
                                            {
                                                return false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Reaching here means every group and cgi check finished; the collection holds the
                // attribute features plus any value lists attached from cgi actions.
                return true;
            }
            catch (Exception exception)
            {
                // Any exception from parsing or from a helper ends here, for example bool.Parse on
                // a value other than true or false, or a repeated enum value. It is logged and
                // turned into false, and featureCollection keeps whatever had been added so far.
                m_logger.WriteError("Exception " + exception.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads System Property/Support children. Plain attribute elements describe the device as
        /// a whole. Channel elements carry per-channel values and apply only when their number
        /// matches channel. Returns true in every shown path; malformed content surfaces only as
        /// exceptions.
        /// </summary>
        private static bool TryParseSystemGroup(XElement element, uint channel, ref CameraSupportFeatureCollection featureCollection)
        {
            int val = 0;
            foreach (var attribute in element.Elements())
            {
                // ::capabilities::attributes::System::Property, Support 대상
                if (attribute.Name.LocalName == "attribute")
                {
                    if (attribute.HasAttributes)
                    {
                        var attributeName = attribute.Attribute("name");
                        if (attributeName != null)
                        {
                            if (attributeName.Value == "ModelType")
                            {
                                var attributeValue = attribute.Attribute("value");
                                // ToUpper on both sides makes the model type match in any letter
                                // case, so a value differing from FEATURE_SOUNDDETECTOR only in
                                // case still marks the device as a sound detect device.
                                if (attributeValue != null
                                    && attributeValue.Value != null
                                    && attributeValue.Value.ToUpper() == Constants.FEATURE_SOUNDDETECTOR.ToUpper())
                                {
                                    CameraSupportFeature feature = new CameraSupportFeature(Constants.FEATURE_SOUNDDETECTDEVICE, null);
                                    featureCollection.CameraSupportFeatureList.Add(feature);
                                }
                            }
                            else if (attributeName.Value == "ModelName")
                            {
                                var attributeValue = attribute.Attribute("value");
                                // Only the response value is upper-cased here, so the prefix in
                                // FEATURE_AIBOXSTARTSWITH matches only if that constant is itself
                                // written in upper case.
                                if (attributeValue != null
                                    && attributeValue.Value != null
                                    && attributeValue.Value.ToUpper().StartsWith(Constants.FEATURE_AIBOXSTARTSWITH))
                                {
                                    CameraSupportFeature feature = new
                                        CameraSupportFeature(Constants.FEATURE_AIBOXDEVICE, null);
                                    featureCollection.CameraSupportFeatureList.Add(feature);
                                }
                            }
                            else if (attributeName.Value == "OpenSDK")
                            {
                                var attributeValue = attribute.Attribute("value");
                                // OpenSDK can be enabled here for the device or further down per
                                // channel. Nothing checks for an existing entry, so when several
                                // places say true the feature is added more than once.
                                if (attributeValue != null
                                    && attributeValue.Value != null
                                    && attributeValue.Value.ToUpper() == "TRUE")
                                {
                                    CameraSupportFeature feature = new CameraSupportFeature("OpenSDK", null);
                                    featureCollection.CameraSupportFeatureList.Add(feature);
                                }
                            }
                        }
                    }
                }
                // ::capabilities::attributes::Support::channel ::capabilities::attributes::Property::channel
                // NC100 Mic Setting(ScheduleSetting) - 딱 하나만 추가함.
                else
                {
                    // int.TryParse guards the number attribute, so a missing or non-numeric
                    // channel number skips the element. The comparison with the uint channel is
                    // done in long, so a negative number never matches.
                    var attributeChannelNumber = attribute.Attribute("number");
                    if (attributeChannelNumber != null
                        && attribute.Name.LocalName == "channel"
                        && int.TryParse(attributeChannelNumber.Value, out val))
                    {
                        foreach (var subNode in attribute.Elements())
                        {
                            // The channel test does not depend on subNode; for a non-matching
                            // channel each child is visited and skipped.
                            if (channel == val)
                            {
                                if (subNode.HasAttributes)
                                {
                                    var attributeNameOfSubNode = subNode.Attribute("name");
                                    if (attributeNameOfSubNode != null)
                                    {
                                        if (attributeNameOfSubNode.Value == "OpenSDK")
                                        {
                                            var attributeValue = subNode.Attribute("value");
                                            if (attributeValue != null
                                                && attributeValue.Value != null
                                                && attributeValue.Value.ToUpper() == "TRUE")
                                            {
                                                CameraSupportFeature feature = new CameraSupportFeature("OpenSDK", null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "AuxCommands")
                                        {
                                            // AuxCommands here yields the system-cgi heater
                                            // features. PTZSupport later checks for these and
                                            // skips its own heater features when they exist.
                                            var attributeValue = subNode.Attribute("value");
                                            if (attributeValue != null
                                                && attributeValue.Value != null)
                                            {
                                                // RemoveEmptyEntries drops empty items from stray
                                                // commas, so "a,,b" yields two commands. Matching
                                                // against the CGI_AUX constants is exact and
                                                // case-sensitive, and spaces next to a comma are
                                                // kept as part of the command.
                                                var auxCommandList = new List<string>
                                                    (attributeValue.Value.Split(new char[] { ',' }
                                                        , StringSplitOptions.RemoveEmptyEntries));
                                                foreach (var auxCommand in auxCommandList)
                                                {
                                                    var feature = new CameraSupportFeature();//중첩 if문 경고 때문에 코드를 이렇게 짬.
                                                    // Only the heater on and heater off commands produce
                                                    // features here; every other command is skipped by
                                                    // the continue.
                                                    if (auxCommand == Constants.CGI_AUX_HEATERON)
                                                    {
                                                        feature = new CameraSupportFeature(Constants.FEATURE_HEATER_ON_SYSTEMCGI, null);
                                                    }
                                                    else if (auxCommand == Constants.CGI_AUX_HEATEROFF)
                                                    {
                                                        feature = new CameraSupportFeature(Constants.FEATURE_HEATER_OFF_SYSTEMCGI, null);
                                                    }
                                                    else
                                                    {
                                                        continue;
                                                    }

                                                    if (feature != null)
                                                    {
                                                        featureCollection.CameraSupportFeatureList.Add(feature);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads PTZSupport Support channel elements for the requested channel. AuxCommands becomes
        /// heater, wiper and spin-dry features, and a true AIAutoTracking becomes the
        /// AutoTrackingFilter feature. Returns true in every shown path.
        /// </summary>
        private static bool TryParsePTZSupportGroup(XElement element, uint channel, ref CameraSupportFeatureCollection featureCollection)
        {
            int val = 0;
            // Unlike the System parser, this one ignores every child that is not a numbered
            // channel element.
            foreach (var subChannel in element.Elements())
            {
                // ::capabilities::attributes::PTZSupport::Support::channel
                var attributeChannelNumber = subChannel.Attribute("number");
                if (attributeChannelNumber != null
                    && subChannel.Name.LocalName == "channel"
                    && int.TryParse(attributeChannelNumber.Value, out val))
                {
                    foreach (var subNode in subChannel.Elements())
                    {
                        if (channel == val)
                        {
                            if (subNode.HasAttributes)
                            {
                                var attributeNameOfSubNode = subNode.Attribute("name");
                                if (attributeNameOfSubNode != null)
                                {
                                    if (attributeNameOfSubNode.Value == "AuxCommands")
                                    {
                                        var attributeValue = subNode.Attribute("value");
                                        if (attributeValue != null
                                            && attributeValue.Value != null)
                                        {
                                            var auxCommandList = new List<string>
                                                (attributeValue.Value.Split(new char[] { ',' }
                                                    , StringSplitOptions.RemoveEmptyEntries));
                                            foreach (var auxCommand in auxCommandList)
                                            {
                                                CameraSupportFeature feature = null;
                                                if (auxCommand == Constants.CGI_AUX_HEATERON)
                                                {
                                                    // A heater command adds the PTZ heater feature only
                                                    // if the System group did not already add its
                                                    // system-cgi counterpart. A device that reports
                                                    // heater control in both places therefore ends up
                                                    // with one heater-on feature, not two.
                                                    if (featureCollection.CameraSupportFeatureList.Any(x => x.Id == Constants.FEATURE_HEATER_ON_SYSTEMCGI) == false)
                                                    {
                                                        feature = new CameraSupportFeature(Constants.FEATURE_HEATER_ON, null);
                                                    }
                                                }
                                                else if (auxCommand == Constants.CGI_AUX_HEATEROFF)
                                                {
                                                    if (featureCollection.CameraSupportFeatureList.Any(x => x.Id == Constants.FEATURE_HEATER_OFF_SYSTEMCGI) == false)
                                                    {
                                                        feature = new CameraSupportFeature(Constants.FEATURE_HEATER_OFF, null);
                                                    }
                                                }
                                                else if (auxCommand == Constants.CGI_AUX_WIPERON)
                                                {
                                                    // Wiper and spinning-dry commands have no system-cgi
                                                    // counterpart and are added without a check.
                                                    feature = new CameraSupportFeature(Constants.FEATURE_WIPERON, null);
                                                }
                                                else if (auxCommand == Constants.CGI_AUX_SPINNINGDRYON)
                                                {
                                                    feature = new CameraSupportFeature(Constants.FEATURE_SPINNINGDRYON, null);
                                                }
                                                else
                                                {
                                                    continue;
                                                }

                                                // feature stays null when a heater feature was
                                                // suppressed above, and this check keeps that null
                                                // out of the list.
                                                if (feature != null)
                                                {
                                                    featureCollection.CameraSupportFeatureList.Add(feature);
                                                }
                                            }
                                        }
                                    }
                                    else if (attributeNameOfSubNode.Value == "AIAutoTracking")
                                    {
                                        // A true AIAutoTracking value is the prerequisite for the
                                        // autotracking cgi check in TryParseBehaviorXml.
                                        var attributeValue = subNode.Attribute("value");
                                        if (attributeValue != null
                                            && attributeValue.Value != null
                                            && attributeValue.Value.ToUpper() == "TRUE")
                                        {
                                            CameraSupportFeature feature = new CameraSupportFeature("AutoTrackingFilter", null);
                                            featureCollection.CameraSupportFeatureList.Add(feature);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads Image Support channel elements for the requested channel. Most entries are boolean
        /// flags, each mapped to one feature. BackLight carries a comma list of modes.
        /// ImageSettings false marks a virtual channel, which replaces the whole collection and
        /// stops parsing; isVirtual tells the caller which of the two true results it got.
        /// </summary>
        private static bool TryParseImageGroup(CgiResponse cgiResponse, XElement element, uint channel, ref CameraSupportFeatureCollection featureCollection, out bool isVirtual)
        {
            int val = 0;
            isVirtual = false;
            foreach (var subChannel in element.Elements())
            {
                var attributeChannelNumber = subChannel.Attribute("number");
                if (attributeChannelNumber != null
                    && subChannel.Name.LocalName == "channel"
                    && int.TryParse(attributeChannelNumber.Value, out val))
                {
                    foreach (var subNode in subChannel.Elements())
                    {
                        if (channel == val)
                        {
                            if (subNode.HasAttributes)
                            {
                                var attributeNameOfSubNode = subNode.Attribute("name");
                                if (attributeNameOfSubNode != null)
                                {
                                    // Entries that lack either the name or the value attribute are
                                    // skipped before the name is examined.
                                    var attributeValue = subNode.Attribute("value");
                                    if (attributeValue != null
                                        && attributeValue.Value != null)
                                    {
                                        if (attributeNameOfSubNode.Value == "ImageSettings")
                                        {
                                            // A channel without image settings counts as virtual
                                            // only if the device was not already identified as a
                                            // sound detector or AI box; those devices keep their
                                            // features and carry on. Because this reads features
                                            // added by the System group, it depends on System
                                            // appearing earlier in the document.
                                            if (attributeValue.Value.ToUpper() == "FALSE"
                                                && featureCollection.FindFeature(Constants.FEATURE_SOUNDDETECTDEVICE) == null
                                                && featureCollection.FindFeature(Constants.FEATURE_AIBOXDEVICE) == null)
                                            {
                                                // Assigning a fresh collection through ref discards
                                                // every feature gathered so far, including those
                                                // from System and PTZSupport.
                                                featureCollection = new CameraSupportFeatureCollection();
                                                CameraSupportFeature feature = new CameraSupportFeature(Constants.FEATURE_VIRTUALCHANNEL, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                                isVirtual = true;
                                                return true;
                                            }

                                            // ImageSettings true, or false on a sound detector or
                                            // AI box, adds nothing and moves on to the next entry.
                                            continue;
                                        }
                                        else if (attributeNameOfSubNode.Value == "SimpleFocus")
                                        {
                                            // SimpleFocus compares upper-cased text, so any value
                                            // other than "TRUE" in some letter case simply means
                                            // no. The flags below use bool.Parse instead, which
                                            // accepts true or false in any case but throws for
                                            // anything else, aborting the whole parse through the
                                            // outer catch.
                                            if (attributeValue.Value.ToUpper() == "TRUE")
                                            {
                                                CameraSupportFeature feature = new CameraSupportFeature(Constants.FEATURE_SIMPLEFOCUS, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "AutoFocus")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                CameraSupportFeature feature = new CameraSupportFeature(Constants.FEATURE_AUTOFOCUS, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "ResetFocus")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                CameraSupportFeature feature = new CameraSupportFeature("InitializeFocus", null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "DewarpedView")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                CameraSupportFeature feature = new CameraSupportFeature("FISHEYE", null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "IRLED")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                CameraSupportFeature feature = new CameraSupportFeature(Constants.FEATURE_IRLED, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "ZoomContinuousAdjust")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                var feature = new CameraSupportFeature(Constants.FEATURE_CONTINUOUSZOOM, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "ZoomAdjust")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                var feature = new CameraSupportFeature(Constants.FEATURE_RELATIVEZOOM, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "FocusContinuousAdjust")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                var feature = new CameraSupportFeature(Constants.FEATURE_CONTINUOUSFOCUS, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "FocusAdjust")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                var feature = new CameraSupportFeature(Constants.FEATURE_RELATIVEFOCUS, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "DayNight")
                                        {
                                            if (bool.Parse(attributeValue.Value) == true)
                                            {
                                                var feature = new CameraSupportFeature(Constants.FEATURE_DAYNIGHT, null);
                                                featureCollection.CameraSupportFeatureList.Add(feature);
                                            }
                                        }
                                        else if (attributeNameOfSubNode.Value == "BackLight")
                                        {
                                            // BackLight is not a flag: its value lists the
                                            // supported compensation modes, which are filtered and
                                            // attached to the backlight feature.
                                            FilterBacklightMode(ref featureCollection, attributeValue.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads Eventsource Limit/Support channel elements for the requested channel: object
        /// detection, auto tracking and the two analytics rule limits. Returns true in every shown
        /// path.
        /// </summary>
        private static bool TryParseEventSourceGroup(XElement element, uint channel, ref CameraSupportFeatureCollection featureCollection)
        {
            int val = 0;
            foreach (var subChannel in element.Elements())
            {
                // ::capabilities::attributes::Eventsource::Support::channel
                if (subChannel.HasAttributes)
                {
                    var attributeChannelNumber = subChannel.Attribute("number");
                    if (attributeChannelNumber != null
                        && subChannel.Name.LocalName == "channel"
                        && int.TryParse(attributeChannelNumber.Value, out val))
                    {
                        foreach (var subNode in subChannel.Elements())
                        {
                            if (channel == val)
                            {
                                var attributeNameOfSubNode = subNode.Attribute("name");
                                if (attributeNameOfSubNode != null)
                                {
                                    if (attributeNameOfSubNode.Value == Constants.CGI_PARAM_OBJECTDETECTION)
                                    {
                                        // A missing value attribute becomes "false", but a value
                                        // that is present and neither true nor false makes
                                        // bool.Parse throw.
                                        if (bool.Parse((subNode.Attribute("value")?.Value) ?? "false") == true)
                                        {
                                            CameraSupportFeature feature = new CameraSupportFeature("ObjectDetectionSupport", null);
                                            featureCollection.CameraSupportFeatureList.Add(feature);
                                        }
                                    }

                                    if (attributeNameOfSubNode.Value == Constants.CGI_PARAM_TRACKING)
                                    {
                                        var attributeValue = subNode.Attribute("value");
                                        if (attributeValue != null
                                            && attributeValue.Value != null
                                            && attributeValue.Value.ToUpper() == "TRUE")
                                        {
                                            // Tracking support adds three features at once: auto
                                            // tracking on, auto tracking off and TargetLockOn.
                                            var faturesList = new List<CameraSupportFeature>
                                            {
                                                new CameraSupportFeature(Constants.FEATURE_AUTOTRACKING_ON, null),
                                                new CameraSupportFeature(Constants.FEATURE_AUTOTRACKING_OFF, null),
                                                new CameraSupportFeature("TargetLockOn", null)
                                            };
                                            featureCollection.CameraSupportFeatureList.AddRange(faturesList);
                                        }
                                    }

                                    if (attributeNameOfSubNode.Value == "MaxIVRule.Line")
                                    {
                                        int countOfAnalyticsEnableLines = 0;
                                        // Example: value "4" adds the line rule feature, while
                                        // "0", a negative number, a missing value or text such as
                                        // "n/a" adds nothing; int.TryParse on null just returns
                                        // false.
                                        if (int.TryParse(subNode.Attribute("value")?.Value, out countOfAnalyticsEnableLines) == true
                                            && countOfAnalyticsEnableLines > 0)
                                        {
                                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature(Constants.FEATURE_MAXIVRULE_LINE, null));
                                        }
                                    }

                                    if (attributeNameOfSubNode.Value == "MaxIVRule.Area")
                                    {
                                        int countOfAnalyticsEnableAreas = 0;
                                        if (int.TryParse(subNode.Attribute("value")?.Value, out countOfAnalyticsEnableAreas) == true
                                            && countOfAnalyticsEnableAreas > 0)
                                        {
                                            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature(Constants.FEATURE_MAXIVRULE_AREA, null));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads Media Support children. A MetadataShare attribute applies to the device as a
        /// whole. Channel elements for the requested channel carry dynamic GOV, dynamic FPS,
        /// WiseStream and record-profile limitation settings. Returns true in every shown path.
        /// </summary>
        private static bool TryParseMediaGroup(XElement element, uint channel, ref CameraSupportFeatureCollection featureCollection)
        {
            int val = 0;
            foreach (var subChannel in element.Elements())
            {
                if (subChannel.HasAttributes)
                {
                    var attributeName = subChannel.Attribute("name");
                    // MetadataShare is read whatever the channel argument is, so every channel of
                    // the device gets both metadata-share features when it is true.
                    if (attributeName != null
                        && subChannel.Name.LocalName == "attribute"
                        && attributeName.Value == "MetadataShare")
                    {
                        var attributeValue = subChannel.Attribute("value");
                        if (attributeValue != null
                            && attributeValue.Value != null
                            && attributeValue.Value.ToUpper() == "TRUE")
                        {
                            var featureList = new List<CameraSupportFeature>
                            {
                                new CameraSupportFeature(Constants.FEATURE_METADATASHARE_ON, null),
                                new CameraSupportFeature(Constants.FEATURE_METADATASHARE_OFF, null)
                            };
                            featureCollection.CameraSupportFeatureList.AddRange(featureList);
                        }
                    }

                    // ::capabilities::attributes::Media::Support::channel
                    var attributeChannelNumber = subChannel.Attribute("number");
                    // The same element is also tested as a channel element; since that test needs
                    // the local name "channel" and the one above needs "attribute", at most one of
                    // the two applies to any element.
                    if (attributeChannelNumber != null
                        && subChannel.Name.LocalName == "channel"
                        && int.TryParse(attributeChannelNumber.Value, out val))
                    {
                        foreach (var subNode in subChannel.Elements())
                        {
                            if (channel == val)
                            {
                                var attributeNameOfSubNode = subNode.Attribute("name");
                                if (attributeNameOfSubNode != null)
                                {
                                    if (attributeNameOfSubNode.Value == Constants.CGI_PARAM_DYNAMICGOV)
                                    {
                                        // Starting from an empty string means a missing value
                                        // counts as not enabled rather than failing.
                                        string dynamicGOVValue = string.Empty;
                                        var attributeValue = subNode.Attribute("value");
                                        if (attributeValue != null
                                            && attributeValue.Value != null)
                                        {
                                            dynamicGOVValue = attributeValue.Value.ToUpper();
                                        }

                                        if (dynamicGOVValue == "TRUE")
                                        {
                                            var featureList = new List<CameraSupportFeature>
                                            {
                                                new CameraSupportFeature(Constants.FEATURE_DYNAMICGOV_ON, null),
                                                new CameraSupportFeature(Constants.FEATURE_DYNAMICGOV_OFF, null)
                                            };
                                            featureCollection.CameraSupportFeatureList.AddRange(featureList);
                                        }
                                    }

                                    if (attributeNameOfSubNode.Value == Constants.CGI_PARAM_DYNAMICFPS)
                                    {
                                        string dynamicFPSValue = string.Empty;
                                        var attributeValue = subNode.Attribute("value");
                                        if (attributeValue != null
                                            && attributeValue.Value != null)
                                        {
                                            dynamicFPSValue = attributeValue.Value.ToUpper();
                                        }

                                        if (dynamicFPSValue == "TRUE")
                                        {
                                            var featureList = new List<CameraSupportFeature>
                                            {
                                                new CameraSupportFeature(Constants.FEATURE_DYNAMICFPS_ON, null),
                                                new CameraSupportFeature(Constants.FEATURE_DYNAMICFPS_OFF, null)
                                            };
                                            featureCollection.CameraSupportFeatureList.AddRange(featureList);
                                        }
                                    }

                                    if (attributeNameOfSubNode.Value == Constants.CGI_PARAM_WISESTREAM)
                                    {
                                        string wiseStreamValue = string.Empty;
                                        var attributeValue = subNode.Attribute("value");
                                        if (attributeValue != null
                                            && attributeValue.Value != null)
                                        {
                                            wiseStreamValue = attributeValue.Value.ToUpper();
                                        }

                                        if (wiseStreamValue == "TRUE")
                                        {
                                            // WiseStream adds a single feature rather than an
                                            // on/off pair, and that feature is what the wisestream
                                            // cgi check looks for before attaching modes.
                                            var featureList = new List<CameraSupportFeature>
                                            {
                                                new CameraSupportFeature(Constants.FEATURE_WISESTREAM, null)
                                            };
                                            featureCollection.CameraSupportFeatureList.AddRange(featureList);
                                        }
                                    }

                                    // The value names which dynamic features carry the
                                    // no-recording-profile limit. For example, a list containing
                                    // CGI_PARAM_DYNAMICFPS adds the dynamic FPS limit feature; any
                                    // other listed name is ignored.
                                    if (attributeNameOfSubNode.Value == Constants.CGI_PARAM_NORECORDPROFILELIMITATION)
                                    {
                                        var attributeValue = subNode.Attribute("value");
                                        if (attributeValue != null
                                            && attributeValue.Value != null)
                                        {
                                            var noRecordProfileLimitationList = new List<string>
                                                (attributeValue.Value.Split(new char[] { ',' }
                                                    , StringSplitOptions.RemoveEmptyEntries));
                                            foreach (var noRecordProfileLimitationValue in noRecordProfileLimitationList)
                                            {
                                                var feature = new CameraSupportFeature();
                                                if (noRecordProfileLimitationValue == Constants.CGI_PARAM_DYNAMICGOV)
                                                {
                                                    feature = new CameraSupportFeature(Constants.FEATURE_DYNAMICGOV_NORECORDING_PROFILELIMIT, null);
                                                }
                                                else if (noRecordProfileLimitationValue == Constants.CGI_PARAM_DYNAMICFPS)
                                                {
                                                    feature = new CameraSupportFeature(Constants.FEATURE_DYNAMICFPS_NORECORDING_PROFILELIMIT, null);
                                                }
                                                else
                                                {
                                                    continue;
                                                }

                                                if (feature != null)
                                                {
                                                    featureCollection.CameraSupportFeatureList.Add(feature);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Attaches the allowed values of one set-action parameter to an existing feature. The
        /// action's first child is taken as the channel parameter; if the channel is outside its
        /// range the method returns true without touching the collection. Otherwise each child
        /// named paramName is read through TryGetMode. Returns false when the action has no
        /// children or a matching parameter's type cannot be read as enum or csv.
        /// </summary>
        private static bool TryParseSetActionValue(XElement element, uint channel, ref CameraSupportFeatureCollection featureCollection, string paramName, string featureName)
        {
            var subNodeChannelElement = element.Elements().FirstOrDefault();
            if (subNodeChannelElement == null)
            {
                return false;
            }

            // Returning true here, not false, keeps an unsupported channel from aborting the whole
            // capability parse; the feature simply gets no cgi-derived values.
            if (!CheckChannelSupported(subNodeChannelElement, channel))
            {
                //  channel을 지원하지 않는데 cgi를 통해서만 지원 가능한 신호를 지원한다고 표시해서는 안됨.
                return true;
            }

            // If several children share paramName, each is applied in turn, and each later
            // TrySetValues call works on the collection the earlier one produced.
            foreach (var subNode in element.Elements())
            {
                if (subNode.HasAttributes)
                {
                    var attributeNameOfSubNode = subNode.Attribute("name");
                    if (attributeNameOfSubNode != null
                        && attributeNameOfSubNode.Value == paramName)
                    {
                        // The parameter's first child is passed on, and TryGetDataType expects the
                        // type element as that child's first child: parameter, then wrapper, then
                        // type element.
                        if (!TryGetMode(subNode.Elements().FirstOrDefault(), featureName, ref featureCollection))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the spot temperature reading feature when the view action's first child accepts the
        /// channel. An action without children returns false and aborts the parse; an out-of-range
        /// channel returns true with nothing added.
        /// </summary>
        private static bool TryParseViewActionOfSpotTemperatureReading(XElement element, uint channel, ref CameraSupportFeatureCollection featureCollection)
        {
            var subNodeChannelElement = element.Elements().FirstOrDefault();
            if (subNodeChannelElement == null)
            {
                return false;
            }

            if (!CheckChannelSupported(subNodeChannelElement, channel))
            {
                //  channel을 지원하지 않는데 cgi를 통해서만 지원 가능한 신호를 지원한다고 표시해서는 안됨.
                return true;
            }

            featureCollection.CameraSupportFeatureList.Add(new CameraSupportFeature(Constants.FEATURE_SPOTTEMPERATURE_READING, null));

            return true;
        }

        /// <summary>
        /// Decides whether a channel parameter admits the given channel number from its data type.
        /// Enum lists accept exact matches and int ranges accept min to max inclusive. Any other
        /// type, csv included, or an unreadable type means not supported.
        /// </summary>
        private static bool CheckChannelSupported(XElement channelElement, uint channel)
        {
            // The channel element's first child is the wrapper whose own first child names the
            // data type; if either level is missing, the channel is treated as unsupported.
            var subNodeChannelElement = channelElement.Elements().FirstOrDefault();
            if (subNodeChannelElement == null)
            {
                return false;
            }

            if (!TryGetDataType(subNodeChannelElement, out var attributeDataType, out var dataTypeValues))
            {
                return false;
            }

            var result = false;
            switch (attributeDataType)
            {
                case Constants.CGI_DATA_TYPE_ENUM:
                    // Enum values are matched as text against the decimal form of channel, so
                    // entries "0", "1", "2" accept channel 2, while an entry "02" would not match
                    // it.
                    result = dataTypeValues.ContainsKey(channel.ToString());
                    break;

                case Constants.CGI_DATA_TYPE_INT:
                    if (dataTypeValues.TryGetValue(Constants.CGI_DATA_TYPE_MIN, out var minValue)
                        && dataTypeValues.TryGetValue(Constants.CGI_DATA_TYPE_MAX, out var maxValue))
                    {
                        // int.Parse throws on non-numeric bounds, which ends in
                        // TryParseBehaviorXml's catch. Example: min 0 and max 3 accept channels 0
                        // to 3 and reject 4; the uint channel is compared with the int bounds in
                        // long, so a negative min causes no wraparound.
                        var min = int.Parse(minValue);
                        var max = int.Parse(maxValue);

                        result = (channel >= min) && (channel <= max);
                    }
                    break;

                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Reads the type element nested as dataTypeElement's first child: its local name becomes
        /// attributeDataType and its contents become a dictionary. Enum and csv fill it as a set of
        /// keys, and int fills min and max entries. A missing child returns false with both outputs
        /// null; an unknown type name returns false with the name set but dataTypeValues null.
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

            // Reset Focus 처럼 attribut을 통해서만 활성화여부와 지원여부를 판단할 때는 attributeDataType이 null
            attributeDataType = innerDataTypeElement.Name.LocalName;
            // CsvList 룰에 대한 공용 선언문들은 인코딩 지원 여부에 대한 것으로, 별도로 처리하지 않습니다.

            var result = false;
            switch (attributeDataType)
            {
                case Constants.CGI_DATA_TYPE_ENUM:
                    result = TryGetEnumDataTypeValues(innerDataTypeElement, out dataTypeValues);
                    break;
                // Csv lists are read exactly like enums, so TryGetMode accepts both, while
                // CheckChannelSupported has no csv case.
                case Constants.CGI_DATA_TYPE_CSV:
                    result = TryGetEnumDataTypeValues(innerDataTypeElement, out dataTypeValues);
                    break;
                case Constants.CGI_DATA_TYPE_INT:
                    result = TryGetMinMaxDataTypeValue(innerDataTypeElement, out dataTypeValues);
                    break;
                default:
                    return false;
            }

            return result;
        }

        /// <summary>
        /// Collects the value attribute of each child into the dictionary's keys, with empty
        /// strings as values, so the dictionary acts as a set; children without a value attribute
        /// are skipped. Returns true even when no value is found.
        /// </summary>
        private static bool TryGetEnumDataTypeValues(XElement innerDataTypeElement, out Dictionary<string, string> dataTypeValues)
        {
            dataTypeValues = new Dictionary<string, string>();
            foreach (var subNode in innerDataTypeElement.Elements())
            {
                if (subNode.HasAttributes)
                {
                    var attribute = subNode.Attribute("value");
                    if (attribute != null)
                    {
                        // Dictionary.Add throws ArgumentException if the same value appears twice
                        // in one list; that exception travels up to TryParseBehaviorXml's catch
                        // and fails the parse.
                        dataTypeValues.Add(attribute.Value, "");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Needs both min and max attributes on the int element; if either is missing it returns
        /// false with an empty dictionary.
        /// </summary>
        private static bool TryGetMinMaxDataTypeValue(XElement innerDataTypeElement, out Dictionary<string, string> dataTypeValues)
        {
            dataTypeValues = new Dictionary<string, string>(2);

            var maxValue = innerDataTypeElement.Attribute("max");
            var minValue = innerDataTypeElement.Attribute("min");

            if (maxValue == null || minValue == null)
            {
                return false;
            }
            else
            {
                // CheckChannelSupported looks these up through CGI_DATA_TYPE_MAX and
                // CGI_DATA_TYPE_MIN, so those constants have to match the literal keys "max" and
                // "min" for the range check to work.
                dataTypeValues.Add("max", maxValue.Value);
                dataTypeValues.Add("min", minValue.Value);
            }

            return true;
        }

        /// <summary>
        /// Reads the value list of one parameter and attaches it to feature id. A null element, an
        /// unreadable type or any type other than enum or csv yields false, which
        /// TryParseSetActionValue passes up as a failed parse; int ranges are never turned into
        /// feature values.
        /// </summary>
        private static bool TryGetMode(XElement dataTypeElement, string id, ref CameraSupportFeatureCollection featureCollection)
        {
            if (dataTypeElement == null)
            {
                return false;
            }

            if (!TryGetDataType(dataTypeElement, out var attributeDataType, out var dataTypeValues))
            {
                return false;
            }

            if (attributeDataType != Constants.CGI_DATA_TYPE_ENUM && attributeDataType != Constants.CGI_DATA_TYPE_CSV)
            {
                return false;
            }

            AddEnumFeatures(id, ref dataTypeValues, ref featureCollection);
            return true;
        }

        /// <summary>
        /// Copies the dictionary keys into a list and hands them to TrySetValues for the feature
        /// id. The collection is then rebuilt from the returned list with the old HasError flag and
        /// assigned back through ref, so the new object reaches TryParseBehaviorXml's out
        /// parameter. The dictionary is passed by ref but only read.
        /// </summary>
        private static void AddEnumFeatures(string id, ref Dictionary<string, string> dataTypeValues, ref CameraSupportFeatureCollection featureCollection)
        {
            var valuesList = new List<string>();
            foreach (var key in dataTypeValues)
            {
                valuesList.Add(key.Key);
            }

            var featureList = featureCollection.TrySetValues(id, valuesList);
            featureCollection = new CameraSupportFeatureCollection(featureList, featureCollection.HasError);
        }

        /// <summary>
        /// Compares each supported feature's value, read from the matching submenu response, with
        /// cameraStatusDict, and builds a new dictionary only if something must be added or
        /// changed. The result is null when no feature needed a change and empty when the feature
        /// list is null. Otherwise it is a copy of cameraStatusDict, or a fresh dictionary if that
        /// is null, holding this camera's updated entry; cameraStatusDict itself is not modified.
        /// </summary>
        public static Dictionary<System.Guid, CameraStatus> CreateOfCameraStatusIfNeeded(
            CameraInfoSupportFeatures camfeatures,
            Dictionary<string, CgiResponse> cgiResponseDict,
            Dictionary<System.Guid, CameraStatus> cameraStatusDict)
        {
            // Stays null until the first feature that needs a change. The inner helpers create it
            // on demand through ref, and every later feature updates the same dictionary, so
            // changes from several features accumulate on one entry.
            Dictionary<System.Guid, CameraStatus> returnResult = null;
            DeviceBehaviorInfo cameraInfo = camfeatures.CameraInfo;

            // CameraSupportFeatureList가 null인 경우 체크
            if (camfeatures.CameraSupportFeatureList == null)
            {
                m_logger.WriteDebug("CameraSupportFeatureList null");
                return new Dictionary<Guid, CameraStatus>();
            }

            // Ids with empty cases, such as the off variants and the no-recording limits, leave
            // the result unchanged; each on id reads its own enable parameter.
            foreach (var feature in camfeatures.CameraSupportFeatureList)
            {
                switch (feature.Id)
                {
                    case Constants.FEATURE_BACKLIGHT:
                        // Each call passes three lambdas: a comparison with the current status, a
                        // constructor for a camera with no status yet, and an updater that
                        // rebuilds the old status with one value replaced.
                        CreateOfCameraStatusIfNeededInner(
                            ref returnResult, cameraStatusDict, cgiResponseDict, cameraInfo, Constants.CGI_SUBMENU_CAMERA, Constants.CGI_PARAM_COMPENSATIONMODE,
                            (CameraStatus cameraStauts, string compareStr) => { return cameraStauts.Backlight == compareStr; },
                            (string featureStr) => { return new CameraStatus(Backlight: featureStr); },
                            (CameraStatus cameraStatus, string featureStr) =>
                            {
                                // The updater passes the old status's values through, puts the new
                                // backlight in its place, and passes false for three positional
                                // arguments whatever the old status held; every updater below does
                                // the same.
                                return new CameraStatus(
                                    Backlight: featureStr,
                                    cameraStatus.IRLed,
                                    cameraStatus.DayNight,
                                    cameraStatus.WiseStreamMode,
                                    cameraStatus.MetadataSharing,
                                    cameraStatus.SpotTemperatureReading,
                                    cameraStatus.TargetLockMode,
                                    cameraStatus.AutoTracking,
                                    false, false, false,
                                    cameraStatus.DynamicGOV,
                                    cameraStatus.DynamicFPS,
                                    cameraStatus.EncodingType,
                                    cameraStatus.Profile,
                                    cameraStatus.IsNotRecordProfile,
                                    cameraStatus.IsEnabledAISupport);
                            });
                        break;

                    case Constants.FEATURE_DAYNIGHT:
                        CreateOfCameraStatusIfNeededInner(
                            ref returnResult, cameraStatusDict, cgiResponseDict, cameraInfo, Constants.CGI_SUBMENU_CAMERA, Constants.CGI_PARAM_DAYNIGHTMODE,
                            (CameraStatus cameraStauts, string compareStr) => { return cameraStauts.DayNight == compareStr; },
                            (string featureStr) => { return new CameraStatus(DayNight: featureStr); },
                            (CameraStatus cameraStatus, string featureStr) =>
                            {
                                return new CameraStatus(
                                    cameraStatus.Backlight,
                                    cameraStatus.IRLed,
                                    DayNight: featureStr,
                                    cameraStatus.WiseStreamMode,
                                    cameraStatus.MetadataSharing,
                                    cameraStatus.SpotTemperatureReading,
                                    cameraStatus.TargetLockMode,
                                    cameraStatus.AutoTracking,
                                    false, false, false,
                                    cameraStatus.DynamicGOV,
                                    cameraStatus.DynamicFPS,
                                    cameraStatus.EncodingType,
                                    cameraStatus.Profile,
                                    cameraStatus.IsNotRecordProfile,
                                    cameraStatus.IsEnabledAISupport);
                            });
                        break;
                    case Constants.FEATURE_IRLED:
                        CreateOfCameraStatusIfNeededInner(
                            ref returnResult, cameraStatusDict, cgiResponseDict, cameraInfo, Constants.CGI_SUBMENU_IRLED, Constants.CGI_PARAM_IRLED_MODE,
                            (CameraStatus cameraStauts, string compareStr) => { return cameraStauts.IRLed == compareStr; },
                            (string featureStr) => { return new CameraStatus(IRLed: featureStr); },
                            (CameraStatus cameraStatus, string featureStr) =>
                            {
                                return new CameraStatus(
                                    cameraStatus.Backlight,
                                    IRLed: featureStr,
                                    cameraStatus.DayNight,
                                    cameraStatus.WiseStreamMode,
                                    cameraStatus.MetadataSharing,
                                    cameraStatus.SpotTemperatureReading,
                                    cameraStatus.TargetLockMode,
                                    cameraStatus.AutoTracking,
                                    false, false, false,
                                    cameraStatus.DynamicGOV,
                                    cameraStatus.DynamicFPS,
                                    cameraStatus.EncodingType,
                                    cameraStatus.Profile,
                                    cameraStatus.IsNotRecordProfile,
                                    cameraStatus.IsEnabledAISupport);
                            });
                        break;

                    case Constants.FEATURE_METADATASHARE_ON:
                        // Metadata sharing is stored as a bool, true only when the submenu value
                        // equals CGI_VALUE_METADATASHARE_ALL, so every other mode compares and
                        // stores as false.
                        CreateOfCameraStatusIfNeededInner(
                            ref returnResult, cameraStatusDict, cgiResponseDict, cameraInfo, Constants.CGI_SUBMENU_METADATASHARE, Constants.CGI_PARAM_METADATASHARE_MODE,
                            (CameraStatus cameraStauts, string compareStr) => { return cameraStauts.MetadataSharing == (compareStr == Constants.CGI_VALUE_METADATASHARE_ALL ? true : false); },
                            (string featureStr) => { return new CameraStatus(MetadataSharing: (featureStr == Constants.CGI_VALUE_METADATASHARE_ALL ? true : false)); },
                            (CameraStatus cameraStatus, string featureStr) =>
                            {
                                return new CameraStatus(
                                    cameraStatus.Backlight,
                                    cameraStatus.IRLed,
                                    cameraStatus.DayNight,
                                    cameraStatus.WiseStreamMode,
                                    MetadataSharing: (featureStr == Constants.CGI_VALUE_METADATASHARE_ALL ? true : false),
                                    cameraStatus.SpotTemperatureReading,
                                    cameraStatus.TargetLockMode,
                                    cameraStatus.AutoTracking,
                                    false, false, false,
                                    cameraStatus.DynamicGOV,
                                    cameraStatus.DynamicFPS,
                                    cameraStatus.EncodingType,
                                    cameraStatus.Profile,
                                    cameraStatus.IsNotRecordProfile,
                                    cameraStatus.IsEnabledAISupport);
                            });
                        break;
                    // An off id changes nothing here, because the metadata sharing state is read
                    // once through the on id's mode parameter.
                    case Constants.FEATURE_METADATASHARE_OFF:
                        break;

                    case Constants.FEATURE_DYNAMICGOV_ON:
                        // Dynamic GOV status depends on more than the flag: the comparison also
                        // checks encoding type, profile, and whether the live profile differs from
                        // the recording profile, so a change of live profile alone produces an
                        // update.
                        CreateOfDynamicGovFpsCameraStatusIfNeededInner(
                            ref returnResult, cameraStatusDict, cgiResponseDict, cameraInfo, Constants.CGI_SUBMENU_VIDEOPROFILE, Constants.CGI_PARAM_DYNAMICGOVENABLE,
                            (CameraStatus cameraStauts, string compareStr, string encodingType, string ProfileValue, bool isNotRecordProfile)
                            => {
                                // Convert.ToBoolean accepts only true or false text, in any case;
                                // other text throws, and nothing in this method catches it.
                                if ((cameraStauts.DynamicGOV != (System.Convert.ToBoolean(compareStr)))
                                    || (cameraStauts.EncodingType != (encodingType))
                                    || (cameraStauts.Profile != (ProfileValue)
                                    || (cameraStauts.IsNotRecordProfile != isNotRecordProfile)))
                                {
                                    return false;
                                }
                                return true;
                            },
                            (string featureStr, string encodingType, string profileValue, bool isNotRecordProfile) => {
                                return new CameraStatus(DynamicGOV: System.Convert.ToBoolean(featureStr), EncodingType: encodingType, Profile: profileValue, IsNotRecordProfile: isNotRecordProfile);
                            },
                            (CameraStatus cameraStatus, string featureStr, string encodingType, string profileValue, bool isNotRecordProfile) => {
                                return new CameraStatus(
                                    cameraStatus.Backlight,
                                    cameraStatus.IRLed,
                                    cameraStatus.DayNight,
                                    cameraStatus.WiseStreamMode,
                                    cameraStatus.MetadataSharing,
                                    cameraStatus.SpotTemperatureReading,
                                    cameraStatus.TargetLockMode,
                                    cameraStatus.AutoTracking,
                                    false, false, false,
                                    DynamicGOV: System.Convert.ToBoolean(featureStr),
                                    cameraStatus.DynamicFPS,
                                    EncodingType: encodingType,
                                    Profile: profileValue,
                                    IsNotRecordProfile: isNotRecordProfile,
                                    cameraStatus.IsEnabledAISupport);
                            });
                        break;
                    case Constants.FEATURE_DYNAMICGOV_OFF:
                        break;
                    case Constants.FEATURE_DYNAMICFPS_ON:
                        CreateOfDynamicGovFpsCameraStatusIfNeededInner(
                            ref returnResult, cameraStatusDict, cgiResponseDict, cameraInfo, Constants.CGI_SUBMENU_VIDEOPROFILE, Constants.CGI_PARAM_DYNAMICFPSENABLE,
                            (CameraStatus cameraStatus, string compareStr, string encodingType, string ProfileValue, bool isNotRecordProfile) => {
                                if ((cameraStatus.DynamicFPS != System.Convert.ToBoolean(compareStr))
                                || (cameraStatus.EncodingType != (encodingType))
                                || (cameraStatus.Profile != (ProfileValue))
                                || (cameraStatus.IsNotRecordProfile != isNotRecordProfile))
                                {
                                    return false;
                                }
                                return true;
                            },
                            (string featureStr, string encodingType, string profileValue, bool isNotRecordProfile) => {
                                return new CameraStatus(DynamicFPS: System.Convert.ToBoolean(featureStr), EncodingType: encodingType, Profile: profileValue, IsNotRecordProfile: isNotRecordProfile);
                            },
                            (CameraStatus cameraStatus, string featureStr, string encodingType, string profileValue, bool isNotRecordProfile) => {
                                return new CameraStatus(
                                    cameraStatus.Backlight,
                                    cameraStatus.IRLed,
                                    cameraStatus.DayNight,
                                    cameraStatus.WiseStreamMode,
                                    cameraStatus.MetadataSharing,
                                    cameraStatus.SpotTemperatureReading,
                                    cameraStatus.TargetLockMode,
                                    cameraStatus.AutoTracking,
                                    false, false, false,
                                    cameraStatus.DynamicGOV,
                                    DynamicFPS: System.Convert.ToBoolean(featureStr),
                                    EncodingType: encodingType,
                                    Profile: profileValue,
                                    IsNotRecordProfile: isNotRecordProfile,
                                    cameraStatus.IsEnabledAISupport);
                            });
                        break;
                    case Constants.FEATURE_DYNAMICFPS_OFF:
                        break;
                    case Constants.FEATURE_DYNAMICGOV_NORECORDING_PROFILELIMIT:
                        break;
                    case Constants.FEATURE_DYNAMICFPS_NORECORDING_PROFILELIMIT:
                        break;

                    case Constants.FEATURE_WISESTREAM:
                        CreateOfCameraStatusIfNeededInner(
                            ref returnResult, cameraStatusDict, cgiResponseDict, cameraInfo, Constants.CGI_SUBMENU_WISESTREAM, Constants.CGI_PARAM_WISESTREAM_MODE,
                            (CameraStatus cameraStauts, string compareStr) => { return cameraStauts.WiseStreamMode == compareStr; },
                            (string featureStr) => { return new CameraStatus(WiseStreamMode: featureStr); },
                            (CameraStatus cameraStatus, string featureStr) =>
                            {
                                return new CameraStatus(
                                    cameraStatus.Backlight,
                                    cameraStatus.IRLed,
                                    cameraStatus.DayNight,
                                    WiseStreamMode: featureStr,
                                    cameraStatus.MetadataSharing,
                                    cameraStatus.SpotTemperatureReading,
                                    cameraStatus.TargetLockMode,
                                    cameraStatus.AutoTracking,
                                    false, false, false,
                                    cameraStatus.DynamicGOV,
                                    cameraStatus.DynamicFPS,
                                    cameraStatus.EncodingType,
                                    cameraStatus.Profile,
                                    cameraStatus.IsNotRecordProfile,
                                    cameraStatus.IsEnabledAISupport);
                            });
                        break;

                    case Constants.FEATURE_WISESTREAMIII:
                        // WiseStream III reads AISupportEnable from the same wisestream submenu as
                        // the WiseStream mode and writes only IsEnabledAISupport.
                        CreateOfCameraStatusIfNeededInner(
                            ref returnResult, cameraStatusDict, cgiResponseDict, cameraInfo, Constants.CGI_SUBMENU_WISESTREAM, "AISupportEnable",
                            (CameraStatus cameraStauts, string compareStr) => {
                                if (cameraStauts.IsEnabledAISupport != System.Convert.ToBoolean(compareStr))
                                {
                                    return false;
                                }
                                return true;
                            },
                            (string featureStr) => {  return new CameraStatus(IsEnabledAISupport: System.Convert.ToBoolean(featureStr)); },
                            (CameraStatus cameraStatus, string featureStr) =>
                            {
                                return new CameraStatus(
                                    cameraStatus.Backlight,
                                    cameraStatus.IRLed,
                                    cameraStatus.DayNight,
                                    cameraStatus.WiseStreamMode,
                                    cameraStatus.MetadataSharing,
                                    cameraStatus.SpotTemperatureReading,
                                    cameraStatus.TargetLockMode,
                                    cameraStatus.AutoTracking,
                                    false, false, false,
                                    cameraStatus.DynamicGOV,
                                    cameraStatus.DynamicFPS,
                                    cameraStatus.EncodingType,
                                    cameraStatus.Profile,
                                    cameraStatus.IsNotRecordProfile,
                                    IsEnabledAISupport: System.Convert.ToBoolean(featureStr));
                            });
                        break;

                    default:
                        break;
                }

            }
            // null here means no feature produced a new or changed status for this camera.
            return returnResult;
        }

        /// <summary>
        /// Common path for single-value statuses. It reads keyCheckNeed from the subMenu response,
        /// and adds or updates this camera's entry in dictNew only when the camera has no current
        /// status or its current value differs. dictNew is created lazily as a copy of dictCurrent,
        /// so dictCurrent is never changed.
        /// </summary>
        private static void CreateOfCameraStatusIfNeededInner(
            ref Dictionary<Guid, CameraStatus> dictNew,
            Dictionary<Guid, CameraStatus> dictCurrent,
            Dictionary<string, CgiResponse> cgiResponseDict,
            DeviceBehaviorInfo cameraInfo,
            string subMenu,
            string keyCheckNeed,
            Func<CameraStatus, string, bool> funcIsSameWithCurrent,
            Func<string, CameraStatus> funcAdd,
            Func<CameraStatus, string, CameraStatus> funcUpdate)
        {
            // A submenu response that is not in the dictionary, or a key that cannot be read,
            // leaves the result as it is.
            if (!cgiResponseDict.ContainsKey(subMenu))
            {
                return;
            }

            // Item1 false means no usable value; Item2 is the text handed on to the lambdas.
            var tuple = SubmenuViewParser.TryGetValueOfKey(cgiResponseDict[subMenu], keyCheckNeed);
            if (tuple.Item1 == false)
            {
                return;
            }

            // new에 추가 유무에 상관없이,
            // 현재 상태에 없으면 새로운 상태를 추가하는게 목적이다.
            if (dictCurrent == null
                || dictCurrent.ContainsKey(cameraInfo.DeviceId) == false)
            {
                // The first feature to reach here creates dictNew as a copy of dictCurrent, or
                // empty when there is none, and adds the camera with only this feature's value
                // set; later features update that entry through AddOrUpdate.
                if (dictNew == null)
                {
                    if (dictCurrent == null)
                    {
                        dictNew = new Dictionary<Guid, CameraStatus>();
                    }
                    else
                    {
                        dictNew = new Dictionary<Guid, CameraStatus>(dictCurrent);
                    }
                    // Add cannot hit a duplicate key: the camera is absent from dictCurrent and
                    // therefore from its copy.
                    dictNew.Add(cameraInfo.DeviceId, funcAdd(tuple.Item2));
                    return;
                }

                AddOrUpdate(
                    dictNew,
                    cameraInfo.DeviceId, tuple.Item2, funcAdd, funcUpdate);
                return;
            }

            // 새로운 상태가 현재 상태와 차이가 발생했으면 변경해주어야 한다.
            if (funcIsSameWithCurrent(dictCurrent[cameraInfo.DeviceId], tuple.Item2) == true)
            {
                return;
            }

            // The comparison is against dictCurrent, not dictNew, so each feature is judged
            // against the status from before this pass. Example: if the current backlight equals
            // the response but day/night differs, only the day/night call copies the dictionary
            // and replaces that value.
            if (dictNew == null)
            {
                dictNew = new Dictionary<Guid, CameraStatus>(dictCurrent);
            }

            // AddOrUpdate finds the camera in the copy and applies funcUpdate to the entry there,
            // which may already hold a change made by an earlier feature in this pass.
            AddOrUpdate(
                dictNew,
                cameraInfo.DeviceId, tuple.Item2, funcAdd, funcUpdate);
        }

        /// <summary>
        /// Same flow as the single-value helper for dynamic GOV and FPS, except the status also
        /// records the live profile's encoding type and profile and whether that profile differs
        /// from the recording profile. Both the given submenu and the video profile policy response
        /// must be present, and the camera needs a non-zero live profile.
        /// </summary>
        private static void CreateOfDynamicGovFpsCameraStatusIfNeededInner(
             ref Dictionary<Guid, CameraStatus> dictNew,
             Dictionary<Guid, CameraStatus> dictCurrent,
             Dictionary<string, CgiResponse> cgiResponseDict,
             DeviceBehaviorInfo cameraInfo,
             string subMenu,
             string keyCheckNeed,
             Func<CameraStatus, string, string, string, bool, bool> funcIsSameWithCurrent,
             Func<string, string, string, bool, CameraStatus> funcAdd,
             Func<CameraStatus, string, string, string, bool, CameraStatus> funcUpdate)
        {
            // Both responses are needed: the submenu gives the live profile's settings and the
            // policy gives the recording profile; if either is missing, the result is left
            // unchanged.
            if (!cgiResponseDict.ContainsKey(subMenu) || !cgiResponseDict.ContainsKey(Constants.CGI_SUBMENU_VIDEOPROFILEPOLICY))
            {
                return;
            }
            var liveStreamProfile = cameraInfo.LiveProfile;
            // A LiveProfile of zero is taken as no live profile, so nothing is read or changed.
            if (liveStreamProfile == 0)
            {
                return;
            }

            // The policy response supplies the recording profile, which is compared below with the
            // live profile's own profile value.
            var videoProfilePolicyTuple = SubmenuViewParser.TryGetValueOfKey(cgiResponseDict[Constants.CGI_SUBMENU_VIDEOPROFILEPOLICY], Constants.CGI_PARAM_RECORDPROFILE);
            if (videoProfilePolicyTuple.Item1 == false)
            {
                // profile 검색 실패
                return;
            }

            // Item2 is the enable flag, Item3 the encoding type and Item4 the profile, in the
            // order the funcAdd lambdas take them.
            var tuple = SubmenuViewParser.TryGetValueOfKey(cgiResponseDict[subMenu], keyCheckNeed, Constants.CGI_PARAM_ISFIXEDPROFILE, "False", liveStreamProfile);
            if (tuple.Item1 == false)
            {
                // encodingType, Profile, isFixedProfile 정보 검색 실패
                return;
            }

            bool isNotRecordProfile = false;
            // Example: recording profile "2" with a live profile value of "3" gives true; a value
            // of "2" gives false, and so does an empty profile value, since only a known,
            // different profile counts.
            if (tuple.Item4 != "" && videoProfilePolicyTuple.Item2 != tuple.Item4)
            {
                isNotRecordProfile = true;
            }
            // new에 추가 유무에 상관없이,
            // 현재 상태에 없으면 새로운 상태를 추가하는게 목적이다.
            if (dictCurrent == null
                || dictCurrent.ContainsKey(cameraInfo.DeviceId) == false)
            {
                // As in the single-value helper, a camera with no current status gets one built
                // from the flag, encoding type, profile and record-profile result.
                if (dictNew == null)
                {
                    if (dictCurrent == null)
                    {
                        dictNew = new Dictionary<Guid, CameraStatus>();
                    }
                    else
                    {
                        dictNew = new Dictionary<Guid, CameraStatus>(dictCurrent);
                    }
                    dictNew.Add(cameraInfo.DeviceId, funcAdd(tuple.Item2, tuple.Item3, tuple.Item4, isNotRecordProfile));
                    return;
                }

                AddOrUpdateDynamicGovFps(
                    dictNew, isNotRecordProfile,
                    cameraInfo.DeviceId, tuple, funcAdd, funcUpdate);
                return;
            }

            // 새로운 상태가 현재 상태와 차이가 발생했으면 변경해주어야 한다.
            if (funcIsSameWithCurrent(dictCurrent[cameraInfo.DeviceId], tuple.Item2, tuple.Item3, tuple.Item4, isNotRecordProfile) == true)
            {
                return;
            }

            // This runs only after the comparison with dictCurrent found a difference in at least
            // one of the four values.
            if (dictNew == null)
            {
                dictNew = new Dictionary<Guid, CameraStatus>(dictCurrent);
            }

            AddOrUpdateDynamicGovFps(
                   dictNew, isNotRecordProfile,
                   cameraInfo.DeviceId, tuple, funcAdd, funcUpdate);
        }

        /// <summary>
        /// Adds the camera through funcAdd when it is missing from targetDict; otherwise it
        /// replaces the entry with funcUpdate applied to the existing one, so successive features
        /// in one pass build on each other's changes.
        /// </summary>
        private static void AddOrUpdate(
            Dictionary<Guid, CameraStatus> targetDict,
            Guid key,
            string featureStr,
            Func<string, CameraStatus> funcAdd,
            Func<CameraStatus, string, CameraStatus> funcUpdate)
        {
            if (!targetDict.ContainsKey(key))
            {
                targetDict[key] = funcAdd(featureStr);
            }
            else
            {
                var oldCameraStatus = targetDict[key];
                targetDict[key] = funcUpdate(oldCameraStatus, featureStr);
            }
        }

        /// <summary>
        /// Same as AddOrUpdate, but it spreads the parser tuple's flag, encoding type and profile,
        /// plus the record-profile result, into the lambdas; the tuple's Item1 is not used.
        /// </summary>
        private static void AddOrUpdateDynamicGovFps(
            Dictionary<Guid, CameraStatus> targetDict,
            bool isNotRecordProfile,
            Guid key,
            Tuple<bool, string, string, string> parserTuple,
            Func<string, string, string, bool, CameraStatus> funcAdd,
            Func<CameraStatus, string, string, string, bool, CameraStatus> funcUpdate)
        {
            // Runs only once dictNew exists, so the entry being updated may already carry changes
            // from earlier features in this pass.
            if (!targetDict.ContainsKey(key))
            {
                targetDict[key] = funcAdd(parserTuple.Item2, parserTuple.Item3, parserTuple.Item4, isNotRecordProfile);
            }
            else
            {
                var oldCameraStatus = targetDict[key];
                targetDict[key] = funcUpdate(oldCameraStatus, parserTuple.Item2, parserTuple.Item3, parserTuple.Item4, isNotRecordProfile);
            }
        }

        /// <summary>
        /// Attaches the listed backlight compensation modes to the backlight feature through
        /// TrySetValues, unless the only mode listed is the off value. Example: a list holding only
        /// CGI_VALUE_COMPENSATIONMODE_OFF changes nothing, while that value plus another mode
        /// passes both on.
        /// </summary>
        private static void FilterBacklightMode(ref CameraSupportFeatureCollection featureCollection, string values)
        {
            // No RemoveEmptyEntries here, so empty items between commas are kept and passed on as
            // modes; the comparison with the off value is exact and case-sensitive.
            var featuresList = values
                .Split(new char[] { ',' })
                .ToList();

            if (featuresList.Count == 0)
            {
                return;
            }

            if (featuresList.Count == 1 && featuresList.First() == Constants.CGI_VALUE_COMPENSATIONMODE_OFF)
            {
                return;
            }
            // The collection is rebuilt from TrySetValues' result with the old HasError flag and
            // assigned back through ref, so it reaches TryParseBehaviorXml's out parameter.
            featureCollection = new CameraSupportFeatureCollection(featureCollection.TrySetValues(Constants.FEATURE_BACKLIGHT, featuresList), featureCollection.HasError);
        }
    }
}
