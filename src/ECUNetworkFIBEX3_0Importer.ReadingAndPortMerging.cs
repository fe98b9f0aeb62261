/*
 * Imports a FIBEX 3.0 XML file into an ECU network data structure. ReadECUNetwork loads and checks
 * the file, registers the XPath prefixes, strips XML comments, fills the root parameters and
 * indexes the important nodes by ID. It then requires exactly one FlexRay cluster with one or two
 * channels, and walks each channel's ECU connectors to create input and output port elements
 * linked to their ECU, controller and channel. After the post-processing steps,
 * ClearPDUIdsAndReorganizePorts strips the channel part from PDU ids, merging PDUs that then
 * collide, and merges ports that share controller, ECU and channel. The methods share m_XmlRoot,
 * m_XmlNamespaceManager, the scratch builder m_StringBld, the node dictionaries and
 * m_ECUNetworkData, so they only work after ReadECUNetwork has set these up in its fixed order.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    #region Using directives

    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    #endregion

    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        #region ÜM

        #region Vars

        #endregion

        #region Functions

        /// <summary>
        /// Explore one ECU connector.
        /// </summary>
        /// <param name="XmlCluster">The cluster that contains the channel.</param>
        /// <param name="XmlChannel">The channel that contains the connector.</param>
        /// <param name="XmlECUConnector">ECU Connector Xml node.</param>
        private void ExploreECUConnector(XmlNode XmlCluster, XmlNode XmlChannel, XmlNode XmlECUConnector)
        {
            // Only connectors whose xsi:type contains flexray:CONNECTOR-TYPE are handled; any
            // other connector is skipped without a message or exception.
            if (XmlECUConnector.Attributes["xsi:type"].InnerText.Trim().Contains(@"flexray:CONNECTOR-TYPE"))
            {
                XmlNode controllerRef;
                XmlNode ecuNode;
                IElementSuperUser ccElement;
                IElementSuperUser clusterElement = GetCluster(XmlCluster);
                IElementSuperUser channelElement = GetChannel(clusterElement, XmlChannel);
                // The connectors selected in ExploreECUs sit at ECU/CONNECTORS/CONNECTOR, so going
                // up two levels reaches the owning ECU node.
                ecuNode = XmlECUConnector.ParentNode.ParentNode;
                IElementSuperUser ecuElement = GetECU(clusterElement, ecuNode);

                // The controller reference is found by position, as the connector's second child.
                // This works because XMLDocClean has already removed comments, so no comment node
                // can take that slot.
                controllerRef = XmlECUConnector.FirstChild.NextSibling;

                // Anything other than CONTROLLER-REF in that position is treated as a missing
                // controller: the ECU's short name is reported and the import stops.
                if (controllerRef.LocalName.CompareTo("CONTROLLER-REF") == 0)
                {
                    string controllerId = controllerRef.Attributes["ID-REF"].InnerText.Trim();
                    XmlNode controller;
                    // m_CCDictionary is filled by CollectXmlNodeDictionaries, so that method must
                    // run before any connector is explored. Otherwise every reference would look
                    // unknown.
                    if (!this.m_CCDictionary.TryGetValue(controllerId, out controller))
                    {
                        this.m_SendMessage(MessageIDList.I_ECUNW_ECUC_NOT_EXIST_REF, MessagePriority.Low, this, null);
                        throw new InvalidDataException();
                    }

                    // Controllers live at ECU/CONTROLLERS/CONTROLLER, so their grandparent is
                    // their ECU. A connector may only refer to a controller of its own ECU.
                    if (!controller.ParentNode.ParentNode.Equals(ecuNode))
                    {
                        this.m_SendMessage(MessageIDList.I_ECUNW_ECUC_PARENT_WRONG, MessagePriority.Low, this, ecuElement.Id);
                        throw new InvalidDataException();
                    }

                    ccElement = GetCC(channelElement, ecuElement, controller);
                    // Children not named in the switch, such as the channel and controller
                    // references, fall through without action.
                    foreach (XmlNode childNode in XmlECUConnector)
                    {
                        switch (childNode.LocalName)
                        {
                            case "INPUTS":
                                {
                                    foreach (XmlNode inputNode in childNode.ChildNodes)
                                    {
                                        string inputId = inputNode.Attributes["ID"].InnerText.Trim();
                                        // Each input becomes a Bif element, and each output below
                                        // becomes a Bof element, named by its FIBEX ID. Every port
                                        // is connected under exactly one ECU, one controller and
                                        // one channel. ColectPortsToBeMerged relies on this when
                                        // it reads the first parent of each type.
                                        IElementSuperUser bifElement = m_ECUNetworkData.CreateElement(inputId, EElementType.Bif);
                                        bifElement.GetParameter("FibexId").Value = inputId;
                                        m_ECUNetworkData.ConnectElements(ecuElement.Id, bifElement.Id);
                                        m_ECUNetworkData.ConnectElements(ccElement.Id, bifElement.Id);
                                        m_ECUNetworkData.ConnectElements(channelElement.Id, bifElement.Id);
                                        // ExploreECUPort fills the new port from the port node. It
                                        // is called only after the port is connected, so the port
                                        // already has its ECU, controller and channel parents.
                                        ExploreECUPort(inputNode, bifElement);
                                    }

                                    break;
                                }
                            case "OUTPUTS":
                                {
                                    foreach (XmlNode outputNode in childNode.ChildNodes)
                                    {
                                        string outputId = outputNode.Attributes["ID"].InnerText.Trim();
                                        IElementSuperUser bofElement = m_ECUNetworkData.CreateElement(outputId, EElementType.Bof);
                                        bofElement.GetParameter("FibexId").Value = outputId;
                                        m_ECUNetworkData.ConnectElements(ecuElement.Id, bofElement.Id);
                                        m_ECUNetworkData.ConnectElements(ccElement.Id, bofElement.Id);
                                        m_ECUNetworkData.ConnectElements(channelElement.Id, bofElement.Id);
                                        ExploreECUPort(outputNode, bofElement);
                                    }

                                    break;
                                }
                            case "WAKE-UP-CHANNEL":
                                {
                                    // The flag is accepted as "true" in any letter case, or as
                                    // "1". Every other value leaves the wake-up setting untouched.
                                    if (childNode.InnerText.Trim().ToUpper() == "TRUE" || childNode.InnerText.Trim() == "1")
                                    {
                                        var wakeupChannels = new StringBuilder();
                                        string channelName = channelElement.GetParameter("FlexRayChannelName").Value.ToString();
                                        wakeupChannels.Length = 0;
                                        // The controller's pWakeupChannel builds up as a
                                        // concatenation of channel names. For example, with "A"
                                        // already stored, exploring channel "B" gives "AB", and
                                        // exploring "A" again leaves "AB". The test is a substring
                                        // check, not a list lookup.
                                        wakeupChannels.Append(ccElement.GetParameter("pWakeupChannel").Value);
                                        if (
                                            !wakeupChannels.ToString().Contains(channelName))
                                        {
                                            wakeupChannels.Append(channelName);
                                            ccElement.GetParameter("pWakeupChannel").Value = wakeupChannels.ToString();
                                        }

                                    }

                                    break;
                                }
                        }
                    }
                }
                else
                {
                    // Raised when the connector's second child is not a CONTROLLER-REF. The ECU's
                    // short name goes into the message.
                    this.m_SendMessage(MessageIDList.I_ECUNW_ECUC_NOT_EXIST, MessagePriority.Low, this, ecuElement.ShortName);
                    throw new InvalidDataException();
                }
            }


        }


        /// <summary>
        /// Explore the ECU.
        /// </summary>
        /// <param name="XmlCluster">The cluster that contains the channel.</param>
        /// <param name="XmlChannel">The channel that contains the ECUs.</param>
        private void ExploreECUs(
            XmlNode XmlCluster,
            XmlNode XmlChannel)
        {
            // Channels whose xsi:type does not contain flexray:CHANNEL-TYPE produce no connectors.
            if (XmlChannel.Attributes["xsi:type"].InnerText.Trim().Contains(@"flexray:CHANNEL-TYPE"))
            {
                string channelId = XmlChannel.Attributes["ID"].InnerText.Trim();
                // m_StringBld is a shared scratch buffer, so it is emptied before every XPath is
                // built in it.
                this.m_StringBld.Length = 0;
                // This selects the CHANNEL-REF of every FlexRay connector, in any ECU, whose
                // whitespace-normalized ID-REF equals this channel's trimmed ID. Each match's
                // parent is the connector passed on below.
                this.m_StringBld.Append(
                    @"/fx:FIBEX/fx:ELEMENTS/fx:ECUS/fx:ECU/fx:CONNECTORS/fx:CONNECTOR[@xsi:type = 'flexray:CONNECTOR-TYPE']/fx:CHANNEL-REF[normalize-space(@ID-REF) = '");
                this.m_StringBld.Append(channelId);
                this.m_StringBld.Append(@"']");
                XmlNodeList connectorRefs = this.m_XmlRoot.SelectNodes(this.m_StringBld.ToString(), this.m_XmlNamespaceManager);
                foreach (XmlNode channelRef in connectorRefs)
                {
                    ExploreECUConnector(XmlCluster, XmlChannel, channelRef.ParentNode);
                }
            }
            
        }

        /// <summary>
        /// Indexes signals, controllers, PDUs, PDU instances, codings, units, signal instances,
        /// frames, frame triggerings and PDU triggerings by their trimmed ID attribute. Each node
        /// also goes into m_AllElementsDictionary, so all these categories share one key space for
        /// ID lookups. It must run before the ECUs are explored, because ExploreECUConnector reads
        /// m_CCDictionary.
        /// </summary>
        private void CollectXmlNodeDictionaries()
        {
            // signal dictionary building
            XmlNodeList nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:ELEMENTS/fx:SIGNALS/fx:SIGNAL", this.m_XmlNamespaceManager);
            foreach (XmlNode signalNode in nodes)
            {
                this.m_SignalDictionary.Add(signalNode.Attributes["ID"].Value.Trim(), signalNode);
                this.m_AllElementsDictionary.Add(signalNode.Attributes["ID"].Value.Trim(), signalNode);
            }

            // controller dictionary building
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:ELEMENTS/fx:ECUS/fx:ECU/fx:CONTROLLERS/fx:CONTROLLER", this.m_XmlNamespaceManager);
            foreach (XmlNode controllerNode in nodes)
            {
                this.m_CCDictionary.Add(controllerNode.Attributes["ID"].Value.Trim(), controllerNode);
                this.m_AllElementsDictionary.Add(controllerNode.Attributes["ID"].Value.Trim(), controllerNode);
            }

            // L-PDU dictionary building
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:ELEMENTS/fx:PDUS/fx:PDU", this.m_XmlNamespaceManager);
            foreach (XmlNode pduNode in nodes)
            {
                this.m_PDUDictionary.Add(pduNode.Attributes["ID"].Value.Trim(), pduNode);
                this.m_AllElementsDictionary.Add(pduNode.Attributes["ID"].Value.Trim(), pduNode);
            }

            // L-PDU instances dictionary building
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME/fx:PDU-INSTANCES/fx:PDU-INSTANCE", this.m_XmlNamespaceManager);
            // PDU instances are collected from inside FRAME elements, not from the PDUS section.
            foreach (XmlNode pduInstanceNode in nodes)
            {
                this.m_PDUInstanceDictionary.Add(pduInstanceNode.Attributes["ID"].Value.Trim(), pduInstanceNode);
                this.m_AllElementsDictionary.Add(pduInstanceNode.Attributes["ID"].Value.Trim(), pduInstanceNode);
            }

            // Codings dictionarry construction
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:PROCESSING-INFORMATION/fx:CODINGS/fx:CODING", this.m_XmlNamespaceManager);
            foreach (XmlNode codingNode in nodes)
            {
                this.m_CodingDictionary.Add(codingNode.Attributes["ID"].Value.Trim(), codingNode);
                this.m_AllElementsDictionary.Add(codingNode.Attributes["ID"].Value.Trim(), codingNode);
            }

            // Units dictionarry construction
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:PROCESSING-INFORMATION/ho:UNIT-SPEC/ho:UNITS/ho:UNIT", this.m_XmlNamespaceManager);
            foreach (XmlNode unitNode in nodes)
            {
                this.m_UnitDictionary.Add(unitNode.Attributes["ID"].Value.Trim(), unitNode);
                this.m_AllElementsDictionary.Add(unitNode.Attributes["ID"].Value.Trim(), unitNode);
            }

            // Signal instances dictionary building
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:ELEMENTS/fx:PDUS/fx:PDU/fx:SIGNAL-INSTANCES/fx:SIGNAL-INSTANCE", this.m_XmlNamespaceManager);
            foreach (XmlNode signalInstanceNode in nodes)
            {
                this.m_SignalInstanceDictionary.Add(signalInstanceNode.Attributes["ID"].Value.Trim(), signalInstanceNode);
                this.m_AllElementsDictionary.Add(signalInstanceNode.Attributes["ID"].Value.Trim(), signalInstanceNode);
            }

            // Frame dictionary building
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:ELEMENTS/fx:FRAMES/fx:FRAME", this.m_XmlNamespaceManager);
            foreach (XmlNode frameNode in nodes)
            {
                this.m_FrameDictionary.Add(frameNode.Attributes["ID"].Value.Trim(), frameNode);
                this.m_AllElementsDictionary.Add(frameNode.Attributes["ID"].Value.Trim(), frameNode);
            }

            // Frame Triggering dictionary building
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL/fx:FRAME-TRIGGERINGS/fx:FRAME-TRIGGERING", this.m_XmlNamespaceManager);
            foreach (XmlNode frameTriggeringNode in nodes)
            {
                this.m_FrameTriggeringDictionary.Add(frameTriggeringNode.Attributes["ID"].Value.Trim(), frameTriggeringNode);
                this.m_AllElementsDictionary.Add(frameTriggeringNode.Attributes["ID"].Value.Trim(), frameTriggeringNode);
            }

            // PDU Triggering dictionary building
            nodes = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL/fx:PDU-TRIGGERINGS/fx:PDU-TRIGGERING", this.m_XmlNamespaceManager);
            foreach (XmlNode pduTriggeringNode in nodes)
            {
                this.m_PDUTriggeringDictionary.Add(pduTriggeringNode.Attributes["ID"].Value.Trim(), pduTriggeringNode);
                this.m_AllElementsDictionary.Add(pduTriggeringNode.Attributes["ID"].Value.Trim(), pduTriggeringNode);
            }
           
        }

        /// <summary>
        /// Copies the common details of the first node under the document element onto the root
        /// element. Only the first REVISION-LABEL found, if any, is stored as RevisionLabel.
        /// </summary>
        private void ExploreProject()
        {
            // The position-based navigation assumes the document element's first child is the
            // project element. That holds only because comments were stripped earlier.
            ExploreXmlCommonElementDetails(this.m_XmlRoot.FirstChild.FirstChild, this.m_Root);
            XmlNodeList revisionLabels = this.m_XmlRoot.SelectNodes(@"/fx:FIBEX/fx:PROJECT/ho:ADMIN-DATA/ho:DOC-REVISIONS/ho:DOC-REVISION/ho:REVISION-LABEL", this.m_XmlNamespaceManager);
            if (revisionLabels.Count > 0)
            {
                this.m_Root.GetParameter("RevisionLabel").Value = revisionLabels[0].InnerText.Trim();
            }
        }

        /// <summary>
        /// XML file full clean.
        /// </summary>
        /// <param name="xmlDoc">Xml root element which needs cleanup.</param>
        private void XMLDocClean(XmlNode xmlDoc)
        {
            //Remove all comments in the xml file
            XmlNodeList comments = xmlDoc.SelectNodes("//comment()", this.m_XmlNamespaceManager);
            // Each comment is detached from its own parent. Later code that walks FirstChild and
            // NextSibling therefore lands on elements rather than comment nodes.
            foreach (XmlNode comment in comments)
            {
                comment.ParentNode.RemoveChild(comment);
            }
        }


        /// <summary>
        /// Find the unique cluster.
        /// </summary>
        /// <returns>The cluster.</returns>
        private XmlNode GetClusterNode()
        {
            // The cluster's xsi:type must equal flexray:CLUSTER-TYPE exactly. Unlike the connector
            // and channel checks, this is neither a substring test nor a trimmed comparison.
            XmlNode clusterNode;

            XmlNodeList clusters =
                this.m_XmlRoot.SelectNodes(
                    "//fx:CLUSTER[@xsi:type = 'flexray:CLUSTER-TYPE']",
                    this.m_XmlNamespaceManager);
            // Zero or several matching clusters each abort the import with their own message. Only
            // a single cluster is ever returned.
            if (clusters.Count == 0)
            {
                this.m_SendMessage(
                    MessageIDList.I_ECUNW_CLUSTER_FIBEX_NOT_EXIST,
                    MessagePriority.Low,
                    this,
                    null);
                throw new InvalidDataException();
            }

            if (clusters.Count > 1)
            {
                this.m_SendMessage(
                    MessageIDList.I_ECUNW_CLUSTER_FIBEX_MULTIPLE,
                    MessagePriority.Low,
                    this,
                    null);
                throw new InvalidDataException();
            }

            clusterNode = clusters[0];

            return clusterNode;
        }

        /// <summary>
        /// Get all the channels.
        /// </summary>
        /// <param name="XmlCluster">The cluster that contains the channels.</param>
        /// <returns>The list of Xml channels nodes.</returns>
        private IList<XmlNode> GetChannels(XmlNode XmlCluster)
        {
            // Returns the channel nodes in the order of the cluster's CHANNEL-REF entries. One or
            // two references are allowed; none, or more than two, abort the import.
            IList<XmlNode> channels = new List<XmlNode>();

            XmlNodeList channelRefs = XmlCluster.SelectNodes("./fx:CHANNEL-REFS/fx:CHANNEL-REF", this.m_XmlNamespaceManager);
            if (channelRefs.Count == 0)
            {
                this.m_SendMessage(
                    MessageIDList.I_ECUNW_CHANNEL_FIBEX_NOT_EXIST,
                    MessagePriority.Low,
                    this,
                    null);
                throw new InvalidDataException();
            }

            if (channelRefs.Count > 2)
            {
                this.m_SendMessage(
                    MessageIDList.I_ECUNW_CHANNEL_FIBEX_MORE_THAN_2,
                    MessagePriority.Low,
                    this,
                    null);
                throw new InvalidDataException();
            }

            foreach (XmlNode channelRef in channelRefs)
            {
                this.m_StringBld.Length = 0;
                this.m_StringBld.Append(
                    "/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL[normalize-space(@ID) = '");
                // The referenced ID is trimmed, and the channel's ID is whitespace-normalized in
                // the XPath, so stray spaces around either ID still match.
                this.m_StringBld.Append(channelRef.Attributes["ID-REF"].InnerText.Trim());
                this.m_StringBld.Append("']");
                XmlNode channelNode = this.m_XmlRoot.SelectSingleNode(
                this.m_StringBld.ToString(),
                this.m_XmlNamespaceManager);

                // A reference to a channel that does not exist is reported with the
                // controller-reference message ID and aborts the import.
                if (channelNode == null)
                {
                    this.m_SendMessage(
                        MessageIDList.I_ECUNW_ECUC_NOT_EXIST_REF,
                        MessagePriority.Low,
                        this,
                        null);
                    throw new InvalidDataException();
                }

                string channelId = channelNode.Attributes["ID"].InnerText.Trim();

                // channel type fix
                if (
                (channelNode.Attributes.GetNamedItem("type", "http://www.w3.org/2001/XMLSchema-instance"))
                != null)
                {
                    if (
                    channelNode.Attributes.GetNamedItem(
                        "type",
                        "http://www.w3.org/2001/XMLSchema-instance").InnerText.Trim()
                    != "flexray:CHANNEL-TYPE")
                    {
                        this.m_SendMessage(
                            MessageIDList.I_ECUNW_CHANNEL_FIBEX_NOT_FLEXRAY,
                            MessagePriority.Low,
                            this,
                            channelId);
                        throw new InvalidDataException();
                    }
                }
                else
                {
                    this.m_SendMessage(
                        MessageIDList.I_ECUNW_CHANNEL_FIBEX_NOT_FLEXRAY,
                        MessagePriority.Low,
                        this,
                        channelId);
                    throw new InvalidDataException();
                }
                channels.Add(channelNode);
            }

            return channels;
        }

        #region IECUNetworkFileReader Members


        /// <summary>
        /// Runs the whole import. The order matters: namespaces before any XPath, comment stripping
        /// before positional navigation, dictionaries before ECU exploration, and every channel and
        /// its ECUs before the post-processing passes.
        /// </summary>
        public override void ReadECUNetwork(
            string inputFileName,
            IDataStructureSuperUser ECUNetworkData,
            bool acceptPDUFormatsOnly)
        {
            // A missing file is reported and turned into InvalidDataException, the same exception
            // used for every other import failure in this class.
            if(!File.Exists(inputFileName))
            {
                this.m_SendMessage(MessageIDList.I_ECUNW_FILENOTFOUND, MessagePriority.Low, this, null);
                throw new InvalidDataException();
            }

            try
            {
                // With no resolver, Load does not fetch external DTDs or entities. A document that
                // is not well-formed raises XmlException, which is reported here as a malformed
                // file.
                this.m_FibexDoc.XmlResolver = null;
                this.m_FibexDoc.Load(inputFileName);
            }
            catch (XmlException)
            {
                this.m_SendMessage(MessageIDList.I_ECUNW_FILE_NOT_WELLFORMED, MessagePriority.Low, this, null);
                throw new InvalidDataException();
            }

            // The manager is built on the document's own NameTable. The four prefixes it registers
            // are the ones every XPath in this class uses.
            this.m_XmlNamespaceManager = new XmlNamespaceManager(this.m_FibexDoc.NameTable);
            this.m_XmlNamespaceManager.AddNamespace(
                "fx",
                "http://www.asam.net/xml/fbx");
            this.m_XmlNamespaceManager.AddNamespace(
                "flexray",
                "http://www.asam.net/xml/fbx/flexray");
            this.m_XmlNamespaceManager.AddNamespace("ho", "http://www.asam.net/xml");
            this.m_XmlNamespaceManager.AddNamespace(
                "xsi",
                "http://www.w3.org/2001/XMLSchema-instance");

            //Xml Document clean from comments
            XMLDocClean(this.m_FibexDoc);

            this.m_XmlRoot = this.m_FibexDoc.DocumentElement;
            this.m_ECUNetworkData = ECUNetworkData;
            this.m_Root = this.m_ECUNetworkData.GetRootElement();
            this.m_Root.GetParameter("ECUNetworkFileName")
                .Value = inputFileName;
            this.m_Root.GetParameter("ECUNetworkFileFormat")
                .Value = "FIBEX";
            // The document's last child is taken as the FIBEX root, and its VERSION attribute is
            // stored trimmed.
            this.m_Root.GetParameter("ECUNetworkFileVersion")
                .Value = this.m_FibexDoc.LastChild.Attributes["VERSION"].Value.Trim();
            this.m_Root.GetParameter("ECUNetworkFileTime")
                .Value = File.GetLastWriteTime(inputFileName);
            // Every file read here is marked as PDU based, whatever the acceptPDUFormatsOnly
            // argument says.
            this.m_Root.GetParameter("ECUNetworkFileIsPDUBased")
                .Value = true;

            CheckInputFile(inputFileName);

            //Collect all nodes of importance in dictionaries to allow quick search.
            CollectXmlNodeDictionaries();

            ExploreProject();

            XmlNode clusterNode = GetClusterNode();
            IElementSuperUser clusterElement = GetCluster(clusterNode);
            IList<XmlNode> channelNodes = GetChannels(clusterNode);

            // Each channel's element is created before its ECUs are explored. ExploreECUConnector
            // then calls GetChannel again for the same node.
            foreach (XmlNode channelNode in channelNodes)
            {
                GetChannel(clusterElement, channelNode);
                ExploreECUs(clusterNode, channelNode);

            }

            // The post-processing steps below run once, in this fixed order, after every channel
            // has been explored. PDU renaming and port merging happen after AST optimization and
            // before the checks.
            CalculateMissingParameter();

            ASTOptimizer.OptimizeASTs(m_ECUNetworkData, m_SendMessage, true);

            ClearPDUIdsAndReorganizePorts();

            PostChecking();

            CalculateNumberOfCycles();

            PostLPDUChecking();

            PostChecker.PostChecking(m_SendMessage, m_XmlNamespaceManager, m_ECUNetworkData);

            PostChecker.ConfigureInCycleRepeatedSignals(m_ECUNetworkData);
        }

        /// <summary>
        /// Works in two phases. First, each PDU is renamed to its id without the channel segment,
        /// or merged into an existing PDU that already has that id. Second, for each PDU, ports of
        /// the same kind on the same controller, ECU and channel are merged, first output ports and
        /// then input ports.
        /// </summary>
        private void ClearPDUIdsAndReorganizePorts()
        {
            // Clear IDs of the PDUs.
            IList<IElement> pdus = new List<IElement>();
            // The PDUs are copied into a separate list because the loop below renames and deletes
            // PDUs. This keeps the loop from iterating over the store it changes.
            foreach (IElementSuperUser pduElement in m_ECUNetworkData.GetElements(EElementType.Pdu))
            {
                IElement pdu = pduElement;
                pdus.Add(pdu);
            }

            foreach (IElement pdu in pdus)
            {
                string channelId;
                string correctId = GetCorrectId(pdu.Id, out channelId);
                // The first PDU whose corrected id is still free takes that id, after its children
                // lose their channel qualifier. Later PDUs that map to the same id are merged into
                // it and then deleted.
                if (!this.m_ECUNetworkData.ContainsElement(correctId))
                {
                    RemoveChQualifierFromAllChildrensOfPDU(pdu);
                    this.m_ECUNetworkData.ChangeElementId(pdu.Id, correctId);
                }
                else
                {
                    // Exists
                    MergeRedundantPDUs(correctId, pdu.Id, channelId);
                    this.m_ECUNetworkData.DeleteElement(pdu.Id);
                }
            }

            // Merge the Ports of the PDUs.
            {
                // The groups of Bof ports are collected for all PDUs before any are merged, and
                // merged before the Bif pass starts.
                IList<IList<string>> portsToBeMerged = new List<IList<string>>();
                
                foreach (IElementSuperUser pduElement in m_ECUNetworkData.GetElements(EElementType.Pdu))
                {
                    IElement pdu = pduElement;

                    // The analyzed list is fresh for each PDU, so a port linked to two PDUs can
                    // appear in groups for both. MergePortList skips ids that an earlier group has
                    // already deleted.
                    IList<string> analyzedPorts = new List<string>();
                    EElementType portType = EElementType.Bof;

                    ColectPortsToBeMerged(pdu, portType, analyzedPorts, portsToBeMerged);
                }

                foreach (IList<string> portList in portsToBeMerged)
                {
                    MergePortList(portList);
                }

                // Clearing the list keeps the Bof groups from being merged a second time in the
                // Bif pass.
                portsToBeMerged.Clear();

                foreach (IElementSuperUser pduElement in m_ECUNetworkData.GetElements(EElementType.Pdu))
                {
                    IElement pdu = pduElement;

                    IList<string> analyzedPorts = new List<string>();
                    EElementType portType = EElementType.Bif;

                    ColectPortsToBeMerged(pdu, portType, analyzedPorts, portsToBeMerged);

                }

                foreach (IList<string> portList in portsToBeMerged)
                {
                    MergePortList(portList);
                }
                   
            }
        }

        /// <summary>
        /// Groups the PDU's parent ports of PortType that share the same controller, ECU and
        /// channel. These elements are compared by reference. For example, with ports P1, P2 and P3
        /// where only P1 and P3 match, it adds the group [P1, P3] and marks both as analyzed, so P3
        /// does not start its own group. Ports with no partner produce no group.
        /// </summary>
        private void ColectPortsToBeMerged(IElement PDU, EElementType PortType, IList<string> AllAnalyzedPorts, IList<IList<string>> PortsToBeMerged)
        {
            foreach (IElement port in PDU.GetParents(PortType))
            {
                IList<string> ports = new List<string>();
                // The lookups take the first parent of each type, which assumes every port has at
                // least one controller, ECU and channel parent.
                IElement cc = port.GetParents(EElementType.Cc)[0];
                IElement ecu = port.GetParents(EElementType.Ecu)[0];
                IElement channel = port.GetParents(EElementType.Channel)[0];
                if (!AllAnalyzedPorts.Contains(port.Id))
                {
                    foreach (IElement otherPort in PDU.GetParents(PortType))
                    {
                        if (port.Id != otherPort.Id && !AllAnalyzedPorts.Contains(otherPort.Id))
                        {
                            IElement otherCc = otherPort.GetParents(EElementType.Cc)[0];
                            IElement otherEcu = otherPort.GetParents(EElementType.Ecu)[0];
                            IElement otherChannel = otherPort.GetParents(EElementType.Channel)[0];

                            if (cc == otherCc && ecu == otherEcu && channel == otherChannel)
                            {
                                if (!ports.Contains(port.Id))
                                {
                                    ports.Add(port.Id);
                                }
                                ports.Add(otherPort.Id);
                                AllAnalyzedPorts.Add(port.Id);
                                AllAnalyzedPorts.Add(otherPort.Id);
                            }
                        }
                    }

                    if (ports.Count > 0)
                    {
                        PortsToBeMerged.Add(ports);
                    }
                }
            }
        }

        /// <summary>
        /// The first id in the list that still exists becomes the destination, and each later
        /// existing port is folded into it. Example: for [P1, P3], the children of P3 are connected
        /// to P1. P3 is then deleted only if it is an output (Bof) port; input source ports remain
        /// in the data.
        /// </summary>
        private void MergePortList(IList<string> Ports)
        {
            IElement destinationPort = null;

            foreach (string portId in Ports)
            {
                if (this.m_ECUNetworkData.ContainsElement(portId))
                {
                    if (destinationPort == null)
                    {
                        destinationPort = (IElement)this.m_ECUNetworkData.GetElement(portId);
                    }

                    if (destinationPort.Id != portId)
                    {
                        IElement sourcePort = (IElement)this.m_ECUNetworkData.GetElement(portId);
                        MergePorts(destinationPort, sourcePort);

                        if (sourcePort.Type == EElementType.Bof)
                        {
                            this.m_ECUNetworkData.DeleteElement(portId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Connects to the destination every PDU, signal instance and unit segment child of the
        /// source that the destination lacks. The source's own links are not removed here.
        /// </summary>
        private void MergePorts(IElement DestinationPort, IElement SourcePort)
        {

            foreach (IElement child in SourcePort.GetChildren(EElementType.Pdu))
            {
                if (!DestinationPort.GetChildren(EElementType.Pdu).Contains(child))
                {
                    m_ECUNetworkData.ConnectElements(DestinationPort.Id, child.Id);
                }
            }

            foreach (IElement child in SourcePort.GetChildren(EElementType.SignalInstance))
            {
                if (!DestinationPort.GetChildren(EElementType.SignalInstance).Contains(child))
                {
                    m_ECUNetworkData.ConnectElements(DestinationPort.Id, child.Id);
                }
            }

            foreach (IElement child in SourcePort.GetChildren(EElementType.UnitSegment))
            {
                if (!DestinationPort.GetChildren(EElementType.UnitSegment).Contains(child))
                {
                    m_ECUNetworkData.ConnectElements(DestinationPort.Id, child.Id);
                }
            }
        }

        /// <summary>
        /// Splits the id on '_', removes the third-from-last segment and returns that segment as
        /// ChannelId. Example: "A_B_Ch1_X_Y" gives parts [A, B, Ch1, X, Y]. The first loop appends
        /// "A_B_" and the second appends "X_Y", so the result is "A_B_X_Y" with ChannelId "Ch1".
        /// With exactly three segments, "Ch_X_Y" gives "X_Y". With fewer than three segments, the
        /// index parts[Length - 3] is negative and an IndexOutOfRangeException is thrown.
        /// </summary>
        private string GetCorrectId(string IdToBeCorrected, out string ChannelId)
        {
            string id = IdToBeCorrected;
            string[] parts = id.Split(new[] { '_' });

            var builder = new StringBuilder();
            for (int i = 0; i < parts.Length - 3; i++)
            {
                builder.Append(parts[i]);
                builder.Append("_");
            }

            for (int i = parts.Length - 2; i < parts.Length; i++)
            {
                builder.Append(parts[i]);
                if (i != parts.Length - 1)
                {
                    builder.Append("_");
                }
            }

            ChannelId = parts[parts.Length - 3];

            return builder.ToString();
        }

        /// <summary>
        /// Copies the source PDU's frame-triggering parents and signal-instance children that the
        /// destination lacks onto the destination, then copies timing parameters for the given
        /// channel. The source PDU is neither disconnected nor deleted here.
        /// </summary>
        private void MergeRedundantSubPDUs(string DestinationPDUId, string SourcePDUId, string ChannelId)
        {
            IElement destinationPdu = (IElement)this.m_ECUNetworkData.GetElement(DestinationPDUId);
            IElement sourcePdu = (IElement)this.m_ECUNetworkData.GetElement(SourcePDUId);

            foreach (IElement element in sourcePdu.GetParents(EElementType.FrmTrgr))
            {
                if (!destinationPdu.GetParents(EElementType.FrmTrgr).Contains(element))
                {
                    this.m_ECUNetworkData.ConnectElements(element.Id, destinationPdu.Id);
                }
            }

            foreach (IElement element in sourcePdu.GetChildren(EElementType.SignalInstance))
            {
                if (!destinationPdu.GetChildren(EElementType.SignalInstance).Contains(element))
                {
                    this.m_ECUNetworkData.ConnectElements(destinationPdu.Id, element.Id);
                }
            }

            CopyTimingParameters(sourcePdu, destinationPdu, ChannelId);
        }

        #endregion
        #endregion
        #endregion
    }
}
