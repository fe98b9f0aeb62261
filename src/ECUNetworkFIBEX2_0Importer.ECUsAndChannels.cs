/*
 * Reads a FIBEX 2.0 XML document into kMatrix entities: FlexRay communication controllers with
 * their protocol parameters, the ECUs that own them, a cluster's channels, and lookup tables of
 * frequently referenced nodes keyed by trimmed ID. ExploreECUs() selects every FlexRay controller
 * and passes each to ExploreCC. ExploreCC creates the controller entity, creates or reuses its
 * parent ECU, and collects the ECU node so connectors can be walked afterwards through
 * ExploreECUConnector. GetChannels checks a cluster's channel references and records their frame
 * triggerings, and GetChannel creates or reuses the channel entity. Methods share StringBld for
 * building XPath queries, m_XmlNamespaceManager for the fx, ho and xsi prefixes, and report
 * problems through m_SendMessage before throwing InvalidDataException.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Common.BusData.Importer;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// An ECUNetworkFIBEX2_0Importer object imports the ECU network configuration from a FIBEX 2.0 compliant file
    /// </summary>
    partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        #region CC Exploration

        /// <summary>
        /// Builds one controller entity from a CONTROLLER element and links it to its ECU;
        /// XmlECUList is shared with the caller and collects each distinct ECU node so connectors
        /// can be explored afterwards.
        /// </summary>
        private void ExploreCC(XmlNode XmlCC, List<XmlNode> XmlECUList)
        {
            IKMatrixECU NewECU = kMatrixEntities.ECU;
            IKMatrixCommunicationController CurrCC = kMatrixEntities.CommunicationController;
            IKMatrixCommunicationControllerData CC_Data = CurrCC.Data;

            // The trimmed ID is both the entity key and the stored FibexId; an element without an
            // ID attribute makes the indexer return null and the call throws.
            var CommunicationControllerId = XmlCC.Attributes["ID"].InnerText.Trim();
            IObjectBase CC = CurrCC.Generate(CommunicationControllerId);
            CC_Data.FibexId.SetValue(CC, CommunicationControllerId);

            foreach (XmlNode XmlAttribute in XmlCC.ChildNodes)
            {
                // Children whose text is empty or only whitespace are skipped, so no numeric
                // conversion is tried on them and the matching parameter is left untouched.
                if (XmlAttribute.InnerText.Trim().Length > 0)
                {
                    var XmlValue = XmlAttribute.InnerText.Trim();
                    // Matching is on LocalName, so the namespace prefix used in the file does not
                    // matter; unrecognised elements fall to default and are ignored.
                    switch (XmlAttribute.LocalName)
                    {
                        case "SHORT-NAME":
                            // The element's first child goes to the shared common-details helper,
                            // the same way ECU and channel nodes pass their first child below.
                            ExploreXmlCommonElementDetails(XmlAttribute.FirstChild, CC);
                            CC_Data.ShortName.SetValue(CC, XmlValue);
                            break;
                        case "KEY-SLOT-USAGE":
                            // KEY-SLOT-USAGE wraps one child element whose name selects the usage
                            // and whose text is the slot number; e.g.
                            // <STARTUP-SYNC>5</STARTUP-SYNC> stores slot 5 with both startup and
                            // sync true.
                            string XmlKSUValue = XmlAttribute.FirstChild.InnerText.Trim();
                            switch (XmlAttribute.FirstChild.LocalName)
                            {
                                case "STARTUP-SYNC":
                                    CC_Data.PKeySlotId.SetValue(CC, Convert.ToUInt32(XmlKSUValue, formatProvider));
                                    CC_Data.PKeySlotUsedForStartup.SetValue(CC, true);
                                    CC_Data.PKeySlotUsedForSync.SetValue(CC, true);
                                    break;
                                // NONE clears both flags but leaves PKeySlotId as it was; the text
                                // read above is not used in this case.
                                case "NONE":
                                    CC_Data.PKeySlotUsedForStartup.SetValue(CC, false);
                                    CC_Data.PKeySlotUsedForSync.SetValue(CC, false);
                                    break;
                                case "SYNC":
                                    CC_Data.PKeySlotId.SetValue(CC, Convert.ToUInt32(XmlKSUValue, formatProvider));
                                    CC_Data.PKeySlotUsedForStartup.SetValue(CC, false);
                                    CC_Data.PKeySlotUsedForSync.SetValue(CC, true);
                                    break;
                                // An unknown usage element changes neither the slot ID nor the
                                // flags.
                                default:
                                    break;
                            }

                            break;
                        case "MAX-DYNAMIC-PAYLOAD-LENGTH":
                            // Numeric parameters go through Convert.ToUInt32 with formatProvider;
                            // negative or non-numeric text throws OverflowException or
                            // FormatException, which nothing in this method catches, so the import
                            // stops.
                            CC_Data.PPayloadLengthDynMax.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "CLUSTER-DRIFT-DAMPING":
                            CC_Data.PClusterDriftDamping.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MAX-DRIFT":
                            CC_Data.PdMaxDrift.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "EXTERN-OFFSET-CORRECTION":
                            CC_Data.PExternOffsetCorrection.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "EXTERN-RATE-CORRECTION":
                            CC_Data.PExternRateCorrection.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "LATEST-TX":
                            CC_Data.PLatestTx.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MICRO-PER-CYCLE":
                            CC_Data.PMicroPerCycle.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "OFFSET-CORRECTION-OUT":
                            CC_Data.POffsetCorrectionOut.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "RATE-CORRECTION-OUT":
                            CC_Data.PRateCorrectionOut.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "DELAY-COMPENSATION-A":
                            CC_Data.PDelayCompensationA.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "DELAY-COMPENSATION-B":
                            CC_Data.PDelayCompensationB.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "WAKE-UP-PATTERN":
                            CC_Data.PWakeupPattern.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MICRO-PER-MACRO-NOM":
                            CC_Data.PMicroPerMacroNom.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MICROTICK":
                            // MICROTICK is the only parameter parsed as double, so a fractional
                            // value is kept here instead of being rejected as ToUInt32 would
                            // reject it.
                            CC_Data.PdMicrotick.SetValue(CC, Convert.ToDouble(XmlValue, formatProvider));
                            break;
                        case "LISTEN-TIMEOUT":
                            CC_Data.PdListenTimeout.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MACRO-INITIAL-OFFSET-A":
                            CC_Data.PMacroInitialOffsetA.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MACRO-INITIAL-OFFSET-B":
                            CC_Data.PMacroInitialOffsetB.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MICRO-INITIAL-OFFSET-A":
                            CC_Data.PMicroInitialOffsetA.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MICRO-INITIAL-OFFSET-B":
                            CC_Data.PMicroInitialOffsetB.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "ACCEPTED-STARTUP-RANGE":
                            CC_Data.PdAcceptedStartupRange.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "DECODING-CORRECTION":
                            CC_Data.PDecodingCorrection.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "SAMPLES-PER-MICROTICK":
                            CC_Data.PSamplesPerMicrotick.SetValue(CC, Convert.ToUInt32(XmlValue, formatProvider));
                            break;
                        case "MANUFACTURER-EXTENSION":
                            // Without a FIBEX-plus importer, manufacturer extensions are ignored
                            // entirely.
                            if (m_FIBEXPlusImporter == null)
                            {
                                break;
                            }

                            bool IsLeadingColdstarter;
                            // When the extension cannot be parsed, a high-priority message naming
                            // the controller's FibexId is sent, IsLeadingColdStarter stays unset,
                            // and the import continues.
                            if (!m_FIBEXPlusImporter.ParseControllerExtension(XmlAttribute, out IsLeadingColdstarter))
                            {
                                m_SendMessage(MessageIDList.ControllerNotExtended, MessagePriority.High, this, new object[] { CC_Data.FibexId.GetValue(CC) });
                            }
                            else
                            {
                                CC_Data.IsLeadingColdStarter.SetValue(CC, IsLeadingColdstarter);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            {
                // The owning ECU is the grandparent (ECU, then CONTROLLERS, then CONTROLLER),
                // which matches the path selected in ExploreECUs.
                XmlNode XmlECU = XmlCC.ParentNode.ParentNode;
                // Contains compares node references, so an ECU with several controllers is listed
                // once, in the order it was first reached.
                if (!XmlECUList.Contains(XmlECU))
                {
                    XmlECUList.Add(XmlECU);
                }
                {
                    {
                        {
                            var ECUId = XmlECU.Attributes["ID"].InnerText.Trim();

                            IObjectBase ECU;
                            // Only the first controller of an ECU creates the ECU entity and reads
                            // its common details and optional diagnostic addresses; later
                            // controllers fetch the same entity by ID.
                            if (!NewECU.ContainsEntity(ECUId))
                            {
                                ECU = NewECU.Generate(ECUId);
                                NewECU.Data.FibexId.SetValue(ECU, ECUId);

                                ExploreXmlCommonElementDetails(XmlECU.FirstChild, ECU);

                                //DIAGNOSTIC_ADDRESSES is optional
                                XmlNode XmlDiagnosticAddresses = XmlECU.SelectSingleNode("./fx:DIAGNOSTIC-ADDRESSES", m_XmlNamespaceManager);

                                if (XmlDiagnosticAddresses != null)
                                {
                                    ExploreDiagnosticAddresses(XmlDiagnosticAddresses, ECU);
                                }
                            }
                            else
                            {
                                ECU = NewECU.GetEntity(ECUId);
                            }

                            // The relation is added for every controller, so an ECU with two
                            // FlexRay controllers becomes the parent of both; arguments are child
                            // first, then parent, as in GetChannel.
                            NewECU.Relations.IsParentOfKMatrixCommunicationController.Add(CC, ECU);
                        }
                    }
                }
            }
        }
        #endregion

        #region ECU Exploration
        /// <summary>
        /// Controllers are explored before connectors because the connector pass walks only the ECU
        /// nodes collected by ExploreCC, whose ECU entities must already exist.
        /// </summary>
        private void ExploreECUs()
        {
            XmlNodeList XmlCommunicationControllerNodes;

            List<XmlNode> XmlECUList = new List<XmlNode>();

            // Stays true only if none of the collected ECUs has a CONNECTOR element; a non-empty
            // connector list or a true result from ExploreECUConnector clears it.
            bool XmlNoConnectorsFound = true;

            // Only controllers whose xsi:type equals 'flexray:CONTROLLER-TYPE' are visited, so
            // ECUs that have only other controller types are never collected.
            XmlCommunicationControllerNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:ECUS/fx:ECU/fx:CONTROLLERS/fx:CONTROLLER[@xsi:type = 'flexray:CONTROLLER-TYPE']", m_XmlNamespaceManager);
            if (XmlCommunicationControllerNodes.Count == 0)
            {
                //Infrom user that file does not contain any CCs
                m_SendMessage(MessageIDList.FIBEX2_0_InvalidNetWork_DoesNotHaveCCDef, MessagePriority.Low, this);
                // The caller receives a bare InvalidDataException; the explanation for the user
                // travels through the message sent just before it.
                throw new System.IO.InvalidDataException();
            }

            foreach (XmlNode XmlCC in XmlCommunicationControllerNodes)
            {
                ExploreCC(XmlCC, XmlECUList);
            }

            foreach (XmlNode XmlECU in XmlECUList)
            {
                // The ID is trimmed exactly as in ExploreCC so it matches the key the ECU entity
                // was generated with.
                var ECUId = XmlECU.Attributes["ID"].InnerText.Trim();

                XmlNodeList XmlConnectors = XmlECU.SelectNodes("./fx:CONNECTORS/fx:CONNECTOR", m_XmlNamespaceManager);
                if (XmlConnectors.Count != 0)
                {
                    XmlNoConnectorsFound = false;
                }

                foreach (XmlNode XmlConnector in XmlConnectors)
                {
                    // Each connector is handled with the owning ECU's ID; see the flag note above
                    // for how its result is used.
                    if (ExploreECUConnector(ECUId, XmlConnector))
                    {
                        XmlNoConnectorsFound = false;
                    }

                }

            }

            // A file that has FlexRay controllers but no connectors on their ECUs is rejected the
            // same way as one with no controllers.
            if (XmlNoConnectorsFound)
            {
                //Infrom user that file does not contain any ECUs
                m_SendMessage(MessageIDList.FIBEX2_0_InvalidNetWork_DoesNotHaveECUDef, MessagePriority.Low, this);
                throw new System.IO.InvalidDataException();
            }
        }
        #endregion


        /// <summary>
        /// This routine builds the initial set of data, which are xml nodes.
        /// </summary>
        private void GetXmlNodes()
        {
            // Each query result is added under its trimmed ID attribute, read with Value; a node
            // without an ID attribute makes the lookup null and the call throws.
            XmlNodeList XmlNodes;

            XmlNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:SIGNALS/fx:SIGNAL", m_XmlNamespaceManager);

            foreach (XmlNode XmlNode in XmlNodes)
            {
                SignalDictionary.Add(XmlNode.Attributes["ID"].Value.Trim(), XmlNode);
            }

            // Only sub-frames nested in frame multiplexers are collected, not other SUB-FRAME
            // elements.
            XmlNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME/fx:MULTIPLEXERS/fx:MULTIPLEXER/fx:DATA/fx:SUB-FRAMES/fx:SUB-FRAME", m_XmlNamespaceManager);

            foreach (XmlNode XmlNode in XmlNodes)
            {
                SubFramesDictionary.Add(XmlNode.Attributes["ID"].Value.Trim(), XmlNode);
            }


            XmlNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:PROCESSING-INFORMATION/fx:CODINGS/fx:CODING", m_XmlNamespaceManager);

            foreach (XmlNode XmlNode in XmlNodes)
            {
                CodingDictionary.Add(XmlNode.Attributes["ID"].Value.Trim(), XmlNode);
            }

            // Units live under the ho namespace, unlike the fx paths around them.
            XmlNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:PROCESSING-INFORMATION/ho:UNIT-SPEC/ho:UNITS/ho:UNIT", m_XmlNamespaceManager);

            foreach (XmlNode XmlNode in XmlNodes)
            {
                UnitDictionary.Add(XmlNode.Attributes["ID"].Value.Trim(), XmlNode);
            }


            // Signal instances are gathered from inside frames here, while the next query stores
            // the whole FRAME nodes, so both levels can be looked up by ID.
            XmlNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME/fx:SIGNAL-INSTANCES/fx:SIGNAL-INSTANCE", m_XmlNamespaceManager);

            foreach (XmlNode XmlNode in XmlNodes)
            {
                SignalInstanceDictionary.Add(XmlNode.Attributes["ID"].Value.Trim(), XmlNode);
            }


            XmlNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME", m_XmlNamespaceManager);

            foreach (XmlNode XmlNode in XmlNodes)
            {
                FrameDictionary.Add(XmlNode.Attributes["ID"].Value.Trim(), XmlNode);
            }

            XmlNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:REQUIREMENTS/fx:SIGNAL-GROUPS/fx:SIGNAL-GROUP", m_XmlNamespaceManager);

            foreach (XmlNode XmlNode in XmlNodes)
            {
                SignalGroupDictionary.Add(XmlNode.Attributes["ID"].Value.Trim(), XmlNode);
            }

            XmlNodes = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:ELEMENTS/fx:FUNCTIONS/fx:FUNCTION/fx:INPUT-PORTS/fx:INPUT-PORT", m_XmlNamespaceManager);

            foreach (XmlNode XmlNode in XmlNodes)
            {
                FctnInputPortDictionary.Add(XmlNode.Attributes["ID"].Value.Trim(), XmlNode);
            }
        }

        /// <summary>
        /// This routine explores the Project node in the FIBEX2.0 File in the File, if there is a header section defined
        /// </summary>
        private void ExploreProject()
        {

            // The node passed to the helper is chosen by position (first child of the root's first
            // child), not by name, so comments or other nodes placed before it would shift what is
            // read.
            ExploreXmlCommonElementDetails(m_XmlRoot.FirstChild.FirstChild, Root);

            XmlNodeList HeaderNodeSet = m_XmlRoot.SelectNodes("/fx:FIBEX/fx:PROJECT/ho:ADMIN-DATA/ho:DOC-REVISIONS/ho:DOC-REVISION/ho:REVISION-LABEL", m_XmlNamespaceManager);

            // Only the first REVISION-LABEL found is stored; with none, RevisionLabel is left
            // unset.
            if (HeaderNodeSet.Count > 0)
            {
                kMatrixEntities.Root.Data.RevisionLabel.SetValue(Root, HeaderNodeSet[0].InnerText.Trim());
            }
        }

        /// <summary>
        /// This routine explore ECUs from the channel in the FIBEX2.0 file
        /// </summary>
        /// <param name="XmlCluster">cluster node in the current FIBEX2.0 file</param>
        /// <param name="XmlChannel">channel node in the current FIBEX2.0 file</param>
        private void ExploreECUs(XmlNode XmlCluster, XmlNode XmlChannel)
        {
            // The attribute is looked up by its qualified name 'xsi:type' and checked with
            // Contains, so any type string containing 'flexray:CHANNEL-TYPE' passes; a channel
            // without that attribute makes the indexer return null and the call throws.
            if (XmlChannel.Attributes["xsi:type"].InnerText.Trim().Contains("flexray:CHANNEL-TYPE"))
            {
                var ChannelId = XmlChannel.Attributes["ID"].InnerText.Trim();

                // StringBld is shared, so its length is reset before each query is built; e.g.
                // channel ID CH_A ends the XPath with [normalize-space(@ID-REF) = 'CH_A'].
                StringBld.Length = 0;
                StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:ECUS/fx:ECU/fx:CONNECTORS/fx:CONNECTOR[@xsi:type = 'flexray:CONNECTOR-TYPE']/fx:CHANNEL-REF[normalize-space(@ID-REF) = '");
                StringBld.Append(ChannelId);
                StringBld.Append("']");

                XmlNodeList NodeSet = m_XmlRoot.SelectNodes(StringBld.ToString(), m_XmlNamespaceManager);

                foreach (XmlNode ChannelNode in NodeSet)
                {

                }
            }
        }

        /// <summary>
        /// This routine gets the chanel node from the FIBEX2.0 file
        /// </summary>
        /// <param name="Cluster">Cluster node in KMatrix for which channels are to be imported</param>
        /// <param name="XmlChannel">Channel node in current FIBEX2.0 file</param>
        /// <returns>Channel node in the KMatrix</returns>
        private IObjectBase GetChannel(IObjectBase Cluster, XmlNode XmlChannel)
        {
            // Channels are created once per trimmed ID and reused afterwards, so a channel reached
            // again returns the existing entity unchanged.
            var ChannelEntity = kMatrixEntities.Channel;

            IObjectBase Channel;
            string channelId = XmlChannel.Attributes["ID"].InnerText.Trim();
            if (!ChannelEntity.ContainsEntity(channelId))
            {
                Channel = ChannelEntity.Generate(XmlChannel.Attributes["ID"].InnerText.Trim());
                ChannelEntity.Data.FibexId.SetValue(Channel, XmlChannel.Attributes["ID"].InnerText.Trim());

                // Common details come from the channel's first child by position.
                ExploreXmlCommonElementDetails(XmlChannel.FirstChild, Channel);

                // The channel name is the text of the last child, converted with Convert.ToChar,
                // which needs exactly one character: "A" gives 'A', while "AB" throws
                // FormatException.
                ChannelEntity.Data.FlexRayChannelName.SetValue(Channel, Convert.ToChar(XmlChannel.LastChild.InnerText.Trim(), formatProvider));

                // The cluster link is made only on creation, so a channel met again under another
                // cluster keeps its first parent only.
                kMatrixEntities.Cluster.Relations.IsParentOfKMatrixChannel.Add(Channel, Cluster);
            }
            else
            {
                Channel = ChannelEntity.GetEntity(channelId);
            }

            return Channel;
        }

        /// <summary>
        /// This routine gets the channel details from the FIBEX2.0 file for the cluster element in FIBEX2.0 file
        /// </summary>
        /// <param name="XmlCluster">Cluster element node in FIBEX2.0 file</param>
        private IList<XmlNode> GetChannels(XmlNode XmlCluster)
        {
            // Capacity 2 matches the largest number of channel references accepted below.
            IList<XmlNode> XmlChannelList = new List<XmlNode>(2);

            XmlNodeList ChannelRefList = XmlCluster.SelectNodes("./fx:CHANNEL-REFS/fx:CHANNEL-REF", m_XmlNamespaceManager);

            // A cluster without CHANNEL-REF elements is rejected before any channel is resolved.
            if (ChannelRefList.Count == 0)
            {
                m_SendMessage(MessageIDList.FIBEX2_0_InvalidNetWork_DoesNotHaveChannelDef, MessagePriority.Low, this);
                throw new System.IO.InvalidDataException();
            }

            // The limit is 2 normally and 1 when a FIBEX-plus importer is present; e.g. two
            // references with the extension importer give 2 > 1 and the import is rejected.
            int NoChannels = 2;
            if (m_FIBEXPlusImporter != null)
            {
                // With extension to FIBEX it is not allowed to have 2 channels as they are propreitary
                NoChannels = 1;
            }

            if (ChannelRefList.Count > NoChannels)
            {
                m_SendMessage(MessageIDList.FIBEX2_0_InvalidNetwork_NoMoreThanTwoChannels, MessagePriority.Low, this);
                throw new System.IO.InvalidDataException();
            }

            foreach (XmlNode XmlChannelRef in ChannelRefList)
            {
                StringBld.Length = 0;
                // Resolves the reference against all CHANNEL elements by whitespace-normalised ID,
                // using the shared StringBld as above.
                StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL[normalize-space(@ID) = '");
                StringBld.Append(XmlChannelRef.Attributes["ID-REF"].InnerText.Trim());
                StringBld.Append("']");

                XmlNode XmlChannel = m_XmlRoot.SelectSingleNode(StringBld.ToString(), m_XmlNamespaceManager);

                // A reference pointing to no CHANNEL element stops the import with a message and
                // an exception.
                if (XmlChannel == null)
                {
                    m_SendMessage(MessageIDList.FIBEX2_0_InvalidNetwork_ChannelInfoDoesNotContainFlexRayString, MessagePriority.Low, this);
                    throw new System.IO.InvalidDataException();
                }

                var ChannelId = XmlChannel.Attributes["ID"].InnerText.Trim();

                // The type attribute is found by its namespace URI rather than by prefix, so it
                // works whatever prefix the file binds to the XML Schema instance namespace; its
                // trimmed value must equal 'flexray:CHANNEL-TYPE' exactly.
                if (XmlChannel.Attributes.GetNamedItem("type", "http://www.w3.org/2001/XMLSchema-instance") != null)
                {
                    if (XmlChannel.Attributes.GetNamedItem("type", "http://www.w3.org/2001/XMLSchema-instance").InnerText.Trim() != "flexray:CHANNEL-TYPE")
                    {
                        m_SendMessage(MessageIDList.FIBEX2_0_InvalidNetwork_ChannelTypeIsNotFlexRay, MessagePriority.Low, this, new object[] { ChannelId });
                        throw new System.IO.InvalidDataException();
                    }
                }
                else
                {
                    // A channel with no type attribute at all is rejected with the same message as
                    // one with a wrong type.
                    m_SendMessage(MessageIDList.FIBEX2_0_InvalidNetwork_ChannelTypeIsNotFlexRay, MessagePriority.Low, this, new object[] { ChannelId });
                    throw new System.IO.InvalidDataException();
                }

                // Frame triggerings of each accepted channel are recorded under their trimmed ID
                // for later lookup, before the channel is added to the result.
                XmlNodeList FrameTriggeringNodeList = XmlChannel.SelectNodes("./fx:FRAME-TRIGGERINGS/fx:FRAME-TRIGGERING", m_XmlNamespaceManager);

                foreach (XmlNode XmlFrameTriggering in FrameTriggeringNodeList)
                {
                    FrameTriggeringDictionary.Add(XmlFrameTriggering.Attributes["ID"].Value.Trim(), XmlFrameTriggering);
                }

                XmlChannelList.Add(XmlChannel);
            }

            // The list holds the resolved CHANNEL nodes in the order their references appear in
            // the cluster, one or two entries.
            return XmlChannelList;
        }

    }


}
