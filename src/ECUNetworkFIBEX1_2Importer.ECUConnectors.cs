/*
 * Checks one FIBEX connector element of an ECU and records in the K-matrix entity tables how that
 * ECU connects to a channel, a cluster, a communication controller and its send and receive ports.
 * The connector's first child names the channel, and the element after it must reference a
 * controller. An optional trailing wake-up flag adds the channel's name to the controller's
 * wake-up text. Output frame-triggering references and input ports become one out port and one in
 * port, each linked to the ECU, the channel and the controller and filled with signal instances.
 * Every failed check sends an error message and throws InvalidDataException, and relations added
 * before that point stay in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using TorneTec.Hbc.Data;
using IObjectBase = TorneTec.Hbc.Data.IObjectBase;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Imports CONNECTORs.
        /// </summary>
        private Boolean ExploreECUConnector(String ECUId, XmlNode XmlECUConnector)
        {
            // Local aliases for the entity tables. All reads and writes below go through these
            // tables and the relation objects they expose.
            IKMatrixECU ECUTable = this.kMatrixEntities.ECU;
            IKMatrixCommunicationController ControllerTable = this.kMatrixEntities.CommunicationController;
            IKMatrixChannel ChannelTable = this.kMatrixEntities.Channel;
            IKMatrixElement ElementTable = this.kMatrixEntities.Element;
            IKMatrixCluster ClusterTable = this.kMatrixEntities.Cluster;
            IKMatrixOutPort OutPortTable = this.kMatrixEntities.OutPort;
            IKMatrixInPort InPortTable = this.kMatrixEntities.InPort;
            IKMatrixFrame FrameTable = this.kMatrixEntities.Frame;
            IKMatrixSignalInstance SignalInstanceTable = this.kMatrixEntities.SignalInstance;

            // XmlFirst is the connector's first child, which holds the channel reference. XmlThird
            // is the node right after it and must be the controller reference. XmlLast is checked
            // for a wake-up flag.
            XmlNode XmlFirst, XmlThird, XmlLast;
            IObjectBase Port;
            String ActualControllerID = null;
            Boolean IsCommunicationController = false;

            // The first child must carry an ID-REF attribute. Its trimmed value decides which
            // branch runs and is passed as the channel id to ExploreFrameTrigerrings.
            XmlFirst = XmlECUConnector.FirstChild;
            String RefId = XmlFirst.Attributes["ID-REF"].InnerText.Trim();
            XmlLast = XmlECUConnector.LastChild;

            // The ECU is looked up once and is the owner in every cluster, controller and port
            // relation below.
            IObjectBase ECU = ECUTable.GetEntity(ECUId);

            //Check ELEMENT table for particular ID
            if (ElementTable.ContainsEntity(RefId))
            {

                // A reference found in the element table must resolve to an entity that the
                // channel table accepts. Any other kind of element is rejected as an invalid file
                // format.
                IObjectBase Channel = ElementTable.GetEntity(RefId);

                //check if this is a channel
                if (!ChannelTable.CanHandleEntity(Channel))
                {
                    m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                    throw new InvalidDataException();
                }
                // Set before the remaining checks. If any of them throws, the method never returns
                // a value.
                IsCommunicationController = true;

                XmlThird = XmlFirst.NextSibling;

                // The channel must be linked to exactly one cluster. Zero clusters and two or more
                // both abort the import, so First() below always has an element.
                IEnumerable<IObjectBase> ClusterEnumeration = ChannelTable.Relations.IsChildOfKMatrixCluster.Children(Channel);

                //Check if the communication channel is a child of exactly one cluster
                if (ClusterEnumeration.Count() > 1 || ClusterEnumeration.Count() == 0)
                {
                    m_SendMessage(MessageIDList.KMatrixDataExplorerECU_CommunicationelementIsNoChildOfChannel, MessagePriority.Error, this, RefId);
                    throw new InvalidDataException();
                }

                // Only the ECU's first cluster is compared. If the ECU has no cluster yet,
                // FirstOrDefault gives null and the link is added. If the ECU is in a different
                // cluster, it gains this cluster as an extra one.
                if (!ClusterEnumeration.Contains(ECUTable.Relations.IsChildOfKMatrixCluster.Children(ECU).FirstOrDefault()))
                {

                    ClusterTable.Relations.IsParentOfKMatrixECU.Add(ECU, ClusterEnumeration.First());
                }

                // A connector with nothing after the channel reference gets the same
                // missing-controller message as one whose second element has the wrong name.
                if (XmlThird != null)
                {
                    if (XmlThird.LocalName != "CONTROLLER-REF")
                    {
                        m_SendMessage(MessageIDList.ECUNetworkFIBEX_CommunicationControllerMissingECUInformation, MessagePriority.Error, this, ShortNameAcc.GetValue(ECU));
                        throw new InvalidDataException();
                    }

                    // The controller id must pass two checks: it must exist in the element table,
                    // and the entity there must be one the controller table can handle.
                    ActualControllerID = XmlThird.Attributes["ID-REF"].InnerText.Trim();

                    if (!ElementTable.ContainsEntity(ActualControllerID))
                    {
                        m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                        throw new InvalidDataException();
                    }


                    if (!ControllerTable.CanHandleEntity(ElementTable.GetEntity(ActualControllerID)))
                    {
                        m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                        throw new InvalidDataException();
                    }

                    // The controller must already be linked to this ECU. A controller that belongs
                    // to another ECU is rejected, and the message carries the ECU id.
                    Port = ControllerTable.GetEntity(ActualControllerID);

                    //check if this is a valid controller for this ECU
                    if (!ControllerTable.Relations.IsChildOfKMatrixECU.Children(Port).Contains(ECU))
                    {
                        m_SendMessage(MessageIDList.ECUNetworkFIBEX_ControllerNotValidForECU, MessagePriority.Error, this, ECUId);
                        throw new InvalidDataException();
                    }

                    // The controller-channel link is added only when it is missing, so repeating a
                    // connector does not duplicate it.
                    if (!ControllerTable.Relations.IsChildOfKMatrixChannel.Children(Port).Contains(Channel))
                    {
                        ChannelTable.Relations.IsParentOfKMatrixCommunicationController.Add(Port, Channel);
                    }

                    // Only the texts "true" and "1", after trimming, count as set. Any other
                    // value, or a different last element, leaves the wake-up text unchanged.
                    if (XmlLast.LocalName == "WAKE-UP-CHANNEL" && (XmlLast.InnerText.Trim() == "true" || XmlLast.InnerText.Trim() == "1"))
                    {

                        StringBuilder StringBld = new StringBuilder();

                        // The channel name is appended to the existing wake-up text with no
                        // separator. For example, "A" plus channel "B" gives "AB". A later
                        // connector on "B" finds "B" already contained and writes nothing.
                        String ChannelString = ChannelTable.Data.FlexRayChannelName.GetValue(Channel).Value.ToString();
                        StringBld.Length = 0;
                        StringBld.Append(ControllerTable.Data.PWakeupChannel.GetValue(Port) as String);
                        if (!StringBld.ToString().Contains(ChannelString))
                        {
                            StringBld.Append(ChannelString);
                            ControllerTable.Data.PWakeupChannel.SetValue(Port, StringBld.ToString());
                        }
                    }
                }
                else
                {
                    m_SendMessage(MessageIDList.ECUNetworkFIBEX_CommunicationControllerMissingECUInformation, MessagePriority.Error, this, ShortNameAcc.GetValue(ECU));
                    throw new InvalidDataException();
                }
                // find OUTPUT ports
                XmlNodeList nlFrameTriggerings = XmlECUConnector.SelectNodes("./fx:OUTPUTS/fx:FRAME-TRIGGERING-REF", this.m_XmlNamespaceManager);
                // One out port is created per connector. It takes the ID of the OUTPUTS element
                // that holds the first reference, not one ID per reference.
                if (nlFrameTriggerings.Count != 0)
                {
                    string outPortRefID = nlFrameTriggerings[0].ParentNode.Attributes["ID"].InnerText.Trim();
                    IObjectBase port = OutPortTable.Generate(outPortRefID);

                    // The new port is linked to the ECU and the channel before the check below.
                    // Its link to the controller is added only after that check.
                    ECUTable.Relations.IsParentOfKMatrixOutPort.Add(port, ECU);
                    ChannelTable.Relations.IsParentOfKMatrixOutPort.Add(port, Channel);

                    // find TX/RX constraint violation
                    IEnumerable<IObjectBase> outPortEnumeration = ECUTable.Relations.IsParentOfKMatrixOutPort.Children(ECU);

                    // If any out port of this ECU is already linked to the same controller, the
                    // import is rejected as a TX/RX violation. A second connector with outputs on
                    // the same controller therefore fails here.
                    foreach (IObjectBase outPort in outPortEnumeration)
                    {
                        IEnumerable<IObjectBase> controllerPortChildren = OutPortTable.Relations.IsChildOfKMatrixCommunicationController.Children(outPort);

                        if (controllerPortChildren.Count() > 0 && controllerPortChildren.Contains(Port))
                        {
                            m_SendMessage(MessageIDList.ECUNetworkFIBEX_ConstraintViolationTxRx, MessagePriority.Error, this, ShortNameAcc.GetValue(ECU));
                            throw new InvalidDataException();
                        }
                    }

                    ControllerTable.Relations.IsParentOfKMatrixOutPort.Add(port, Port);


                    foreach (XmlNode nodeFrameTriggeringRef in nlFrameTriggerings)
                    {
                        string sFrameTriggeringRefId = nodeFrameTriggeringRef.Attributes["ID-REF"].InnerText.Trim();
                        // Each reference is passed, together with the out port and the channel id,
                        // to ExploreFrameTrigerrings before the frame checks run.
                        this.ExploreFrameTrigerrings(port, RefId, sFrameTriggeringRefId);

                        #region Check FIBEX-Spec constraint concerning frame triggerings and frames
                        // The triggering's XML node is taken from FrameTriggeringDictionary by the
                        // same id. Its FRAME-REF gives the frame whose uniqueness is checked next.
                        XmlNode frameTriggering = this.FrameTriggeringDictionary[sFrameTriggeringRefId];

                        XmlNode frameRef = frameTriggering.SelectSingleNode("./fx:FRAME-REF", this.m_XmlNamespaceManager);
                        string frameRefId = frameRef.Attributes["ID-REF"].InnerText.Trim();

                        // Counts every triggering in the dictionary that references this frame,
                        // the current one included. The allowed count is 1, so a frame referenced
                        // by two triggerings anywhere fails, even when the other triggering
                        // belongs to another connector.
                        int frameRefCount = 0;

                        foreach (XmlNode frameTrigger in this.FrameTriggeringDictionary.Values)
                        {
                            XmlNode frameRefChild = frameTrigger.SelectSingleNode("./fx:FRAME-REF", this.m_XmlNamespaceManager);
                            string frameRefIdChild = frameRefChild.Attributes["ID-REF"].InnerText.Trim();

                            if (frameRefIdChild.Equals(frameRefId))
                            {
                                frameRefCount++;
                            }
                        }

                        if (frameRefCount > 1)
                        {
                            m_SendMessage(MessageIDList.ECUNetworkFIBEX_FrameMoreThanOnceReferedToInTheClusterControllerPart, MessagePriority.Error, this, frameRefId);
                            throw new InvalidDataException();
                        }
                        #endregion

                        // check SignalInstances
                        IObjectBase frame = FrameTable.GetEntity(frameRefId);

                        // Each signal instance of the frame is added to the out port unless it is
                        // already there. Two triggerings of one frame on the same port therefore
                        // add it once.
                        foreach (IObjectBase sigInstance in FrameTable.Relations.IsParentOfKMatrixSignalInstance.Children(frame))
                        {
                            if (!OutPortTable.Relations.IsParentOfKMatrixSignalInstance.Children(port).Contains(sigInstance))
                            {
                                OutPortTable.Relations.IsParentOfKMatrixSignalInstance.Add(sigInstance, port);
                            }
                        }
                    }
                }

                // find INPUT ports
                XmlNodeList nlInputPorts = XmlECUConnector.SelectNodes("./fx:INPUTS/fx:INPUT-PORT", this.m_XmlNamespaceManager);

                // A single in port is created per connector, named by the ID of the first
                // INPUT-PORT element. Every INPUT-PORT element then feeds signal instances into
                // that one port.
                if (nlInputPorts.Count != 0)
                {
                    string inPortRefID = nlInputPorts[0].Attributes["ID"].InnerText.Trim();
                    IObjectBase port = InPortTable.Generate(inPortRefID);

                    ECUTable.Relations.IsParentOfKMatrixInPort.Add(port, ECU);
                    ChannelTable.Relations.IsParentOfKMatrixInPort.Add(port, Channel);

                    // find TX/RX constraint violation
                    IEnumerable<IObjectBase> inPortEnumeration = ECUTable.Relations.IsParentOfKMatrixInPort.Children(ECU);

                    // The same TX/RX rule as for outputs applies. An in port of this ECU already
                    // linked to this controller aborts the import, because the new port's
                    // controller link is added only after this loop.
                    foreach (IObjectBase inPort in inPortEnumeration)
                    {
                        IEnumerable<IObjectBase> controllerPortChildren = InPortTable.Relations.IsChildOfKMatrixCommunicationController.Children(inPort);

                        if (controllerPortChildren.Count() > 0 && controllerPortChildren.Contains(Port))
                        {
                            m_SendMessage(MessageIDList.ECUNetworkFIBEX_ConstraintViolationTxRx, MessagePriority.Error, this, this.ShortNameAcc.GetValue(ECU));
                            throw new InvalidDataException();
                        }
                    }

                    ControllerTable.Relations.IsParentOfKMatrixInPort.Add(port, Port);


                    foreach (XmlNode inputPort in nlInputPorts)
                    {
                        // Each input port names one signal instance. Its ID-REF must be a key of
                        // SignalInstanceDictionary, or the file is rejected.
                        XmlNode nodeRef = inputPort.SelectSingleNode("./fx:SIGNAL-INSTANCE-REF", this.m_XmlNamespaceManager);
                        string sRefID = nodeRef.Attributes["ID-REF"].InnerText.Trim();

                        if (!SignalInstanceDictionary.TryGetValue(sRefID, out nodeRef))
                        {
                            m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                            throw new InvalidDataException();
                        }

                        // The signal instance node's grandparent is treated as the owning frame
                        // element, and its ID is the frame id searched for below.
                        XmlNode node = nodeRef.ParentNode.ParentNode;
                        string sFrameRef = node.Attributes["ID"].InnerText.Trim();

                        #region Check if the referring frame exists
                        // Builds an XPath over the frame triggerings of all channels, matching the
                        // frame id after whitespace normalisation. Zero matches and several
                        // matches are reported with different messages.
                        this.StringBld.Length = 0;
                        this.StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL/fx:FRAME-TRIGGERINGS/fx:FRAME-TRIGGERING/fx:FRAME-REF[normalize-space(@ID-REF)='");
                        this.StringBld.Append(sFrameRef);
                        this.StringBld.Append("']");

                        XmlNodeList frameRefList = this.m_XmlRoot.SelectNodes(this.StringBld.ToString(), this.m_XmlNamespaceManager);

                        if (frameRefList.Count == 0)
                        {
                            m_SendMessage(MessageIDList.ECUNetworkFIBEX_FrameRefNotFound, MessagePriority.Error, this, sFrameRef);
                            throw new InvalidDataException();
                        }
                        else if (frameRefList.Count != 1)
                        {
                            m_SendMessage(MessageIDList.ECUNetworkFIBEX_FrameMoreThanOnceReferedToInTheClusterControllerPart, MessagePriority.Error, this, sFrameRef);
                            throw new InvalidDataException();
                        }

                        #endregion

                        // The parent of the single FRAME-REF is the frame triggering whose ID goes
                        // to ExploreFrameTrigerrings for the in port.
                        XmlNode parnetFrameTriggeringNode = frameRefList[0].ParentNode;
                        string sParentFrameRefID = parnetFrameTriggeringNode.Attributes["ID"].InnerText.Trim();
                        this.ExploreFrameTrigerrings(port, RefId, sParentFrameRefID);


                        IObjectBase signalInstance = SignalInstanceTable.GetEntity(sRefID);
                        // The signal instance is added only when it is not already a child, so the
                        // same reference from several input ports is stored once.
                        if (!InPortTable.Relations.IsParentOfKMatrixSignalInstance.Children(port).Contains(signalInstance))
                        {
                            InPortTable.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, port);
                        }
                    }
                }
                // find INPUT ports - END
            }
            else     //this is a cluster - not supported.
            {
                // When the reference is not in the element table, the document is searched for a
                // CHANNEL whose normalised ID matches it. No match means an invalid file format. A
                // match changes no relations.
                StringBld.Length = 0;
                StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL[normalize-space(@ID) = '");
                StringBld.Append(RefId);
                StringBld.Append("']");

                if (m_XmlRoot.SelectSingleNode(StringBld.ToString(), m_XmlNamespaceManager) == null)
                {
                    m_SendMessage(MessageIDList.ECUNetworkFIBEX_InvalidFileFormat, MessagePriority.Error, this);
                    throw new InvalidDataException();
                }
                IsCommunicationController = false;
            }
            // True means the channel, controller and ports were processed. False means the
            // reference matched only a CHANNEL element in the document. Every other outcome
            // reaches the caller as an exception.
            return IsCommunicationController;
        }
    }
}
