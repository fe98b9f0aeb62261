/*
 * Builds the data model's Pdu, SubPdu, SignalInstance and PduInstance elements from the PDU, frame
 * and signal nodes of a FIBEX 3.0 XML document. ExploreCompleteXmlPDUTriggering is the entry
 * point. It resolves the PDU id and rejects a multiplexed PDU that sits under a PDU triggering. It
 * then either handles each direct signal instance or, for a PDU without direct signals, calls
 * GetPDUs. GetPDUs decides whether the PDU is plain or multiplexed by searching the frame's
 * PDU-INSTANCES and the multiplexers of PDUs in that frame. It creates one Pdu per frame and adds
 * PduInstances, and hands multiplexed entries to GetMultiplexedPDU. All methods share the lookup
 * dictionaries, the reusable m_StringBld and m_ECUNetworkData. An element is reused when its id
 * already exists and is linked only if the link is absent, so repeated visits add nothing twice.
 * Invalid references send a message through m_SendMessage and then throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using System.Xml;


namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Class encapsulates the methods neccessary to parse a FIBEX3.0-xml file and create the data model's elements according to the FIBEX data present in the passed XML file
    /// </summary>
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Create a subPDU from a different xml sheet
        /// </summary>
        /// <param name="XmlFrameTriggering">Frame triggering node</param>
        /// <param name="XmlPDUId">PDU ID node</param>
        /// <param name="PDU">PDU element</param>
        /// <param name="elementSubPDUId">String id of the subpdu element</param>
        /// <param name="multiplexerElement">multiplexer element</param>
        /// <returns></returns>
        private IElementSuperUser GetSubPDU(XmlNode XmlFrameTriggering, string XmlPDUId, IElementSuperUser PDU,
            out string elementSubPDUId, IElementSuperUser multiplexerElement, ESubPDUType subPDUType,
            Boolean exploreSignalInstances)
        {
            // Slot, base cycle and cycle repetition come from the parent PDU, which GetPDUs fills
            // when it creates a Pdu. They are part of the sub-PDU id, so the same XML sub-PDU
            // under different slots or channels becomes separate elements.
            int SlotId = Convert.ToInt32(PDU.GetParameter("SlotId").Value);
            int BaseCycle = Convert.ToInt32(PDU.GetParameter("BaseCycle").Value);
            int CycleRepetition = Convert.ToInt32(PDU.GetParameter("CycleRepetition").Value);

            // find the subPDU in the xml representation of the ECUNetwork
            if (m_PDUDictionary.TryGetValue(XmlPDUId, out XmlNode XmlSubPDU) == false)
            {
                //PDU referenced by pdu-ref but no such pdu there -> xml file invalid
                m_SendMessage(MessageIDList.ECUNETWORKIMPORTER, MessagePriority.NONE, this);
                // The message is sent before throwing, so the user is told why the import aborts.
                throw new InvalidDataException();
            }

            // get an id for the element which will represent the subPDU
            IElementSuperUser linEnabledController = m_ECUNetworkData.GetElements(EElementType.LinEnabledController)[0];
            // The bus node is taken to be the grandparent of the frame triggering. The channel is
            // looked up under the first LinEnabledController, so at least one such element must
            // already exist, or the [0] index throws.
            XmlNode bus = XmlFrameTriggering.ParentNode.ParentNode;
            IElementSuperUser channel = GetChannel(linEnabledController, bus);
            string chnId = GetChannelId(channel);
             // The id combines the FIBEX PDU id, the sub-PDU type, slot, base cycle, repetition
             // and channel id. A static and a switched use of the same PDU therefore get different
             // elements.
             elementSubPDUId = ElementSubFrameIdBuilder(XmlPDUId, subPDUType,SlotId, BaseCycle, CycleRepetition, chnId);

            // The sub-PDU is created and explored only the first time its id is seen. Later calls
            // fetch the existing element and skip ExploreXmlPDU.
            IElementSuperUser subPDU;
            if (!m_ECUNetworkData.ContainsElement(elementSubPDUId))
            {
                // Only one level of multiplexing below the parent is accepted: a sub-PDU that has
                // its own MULTIPLEXER aborts the import with a dedicated message naming its id.
                if (XmlSubPDU.SelectNodes("./fx:MULTIPLEXER", m_XmlNamespaceManager).Count > 0)
                {
                    // multiplexed subPDU 
                    // only max 2 layers of multiplexers supported!
                    // if the subPDU itself is multiplexed, then we send an error message and abort.
                    m_SendMessage(MessageIDList.ECUNETWORK_SUBPDU_IS_MULTIPLEXED, MessagePriority.NONE, this, XmlPDUId);
                    throw new InvalidDataException();
                }

                // create the subPDU element if not already done
                 subPDU =  m_ECUNetworkData.CreateElement(elementSubPDUId, EElementType.SubPdu);
                 // FibexId keeps the raw XML id, while the element id carries the slot, cycle and
                 // channel qualifiers.
                 subPDU.GetParameter("FibexId").Value = XmlPDUId;
                 subPDU.GetParameter("SubPDUType").Value = subPDUType;
                 // ExploreXmlPDU fills the new element's parameters from the XML PDU node. This
                 // runs once per element id.
                 ExploreXmlPDU(XmlSubPDU, subPDU);
            }
            else
            {
                subPDU = m_ECUNetworkData.GetElement(elementSubPDUId);
            }

            // The guard keeps a second visit from adding a duplicate link between the multiplexer
            // and the sub-PDU.
            if (!multiplexerElement.GetChildren(EElementType.SubPdu).Contains(subPDU))
            {
                m_ECUNetworkData.ConnectElements(multiplexerElement.Id, subPDU.Id);
            }

            // When exploreSignalInstances is false, only the sub-PDU and its multiplexer link are
            // made. GetPDUs passes true when called from ExploreCompleteXmlPDUTriggering.
            if (exploreSignalInstances)
            {
                // look for the signal instances of the PDU we just created
                XmlNodeList xmlSignalInstances = XmlSubPDU.SelectNodes("./fx:SIGNAL-INSTANCES/fx:SIGNAL-INSTANCE",
                                                              m_XmlNamespaceManager);
                foreach (XmlNode xmlSignalInstance in xmlSignalInstances)
                {
                    // Ids are trimmed so that whitespace around attribute values does not produce
                    // distinct ids.
                    string xmlSignalInstanceId = xmlSignalInstance.Attributes["ID"].Value.Trim();
                    XmlNode xmlSignalRef = xmlSignalInstance.SelectSingleNode("./fx:SIGNAL-REF", m_XmlNamespaceManager);
                    string xmlSignalId = xmlSignalRef.Attributes["ID-REF"].Value.Trim();
                    XmlNode xmlSignal;

                    // A signal instance that refers to an unknown signal makes the document
                    // invalid, and the import aborts.
                    if (!m_SignalDictionary.TryGetValue(xmlSignalId, out xmlSignal))
                    {
                        //signal referenced by signal-instance not found->invalid xml
                        m_SendMessage(MessageIDList.ECUNETWORKIMPORTER, MessagePriority.NONE, this);
                        throw new InvalidDataException();
                    }

                    // GetSignal supplies the model element for the referenced XML signal. Signal
                    // instances are attached to it below.
                    IElementSuperUser signal = GetSignal(xmlSignal);

                    // The signal instance id is qualified with the parent PDU's slot, cycles and
                    // channel. One XML SIGNAL-INSTANCE therefore yields one element per triggering
                    // context.
                    string thisSignalInstanceId = ElementSignalInstanceIdBuilder(xmlSignalInstanceId, SlotId,
                                                                                 BaseCycle, CycleRepetition,
                                                                                 chnId);
                    IElementSuperUser signalInstance;
                    // A signal instance that already exists is reused without calling
                    // ExploreXmlSignalInstance again.
                    if (!m_ECUNetworkData.ContainsElement(thisSignalInstanceId))
                    {
                        // create new signal instance element
                        signalInstance = m_ECUNetworkData.CreateElement(thisSignalInstanceId,
                                                                        EElementType.SignalInstance);
                        ExploreXmlSignalInstance(xmlSignalInstance, signalInstance);
                    }
                    else
                    {
                        signalInstance = m_ECUNetworkData.GetElement(thisSignalInstanceId);
                    }

                    // Each signal instance gets three parents: the signal, the top-level PDU and
                    // the sub-PDU. Each link is guarded so that reused elements are not linked
                    // twice.
                    if (!signal.GetChildren(EElementType.SignalInstance).Contains(signalInstance))
                    {
                        m_ECUNetworkData.ConnectElements(signal.Id, signalInstance.Id);
                    }

                    // Linking to the outer PDU as well lets code that walks a PDU's SignalInstance
                    // children, such as the port linking in ExploreCompleteXmlPDUTriggering, see
                    // multiplexed signals too.
                    if (!PDU.GetChildren(EElementType.SignalInstance).Contains(signalInstance))
                    {
                        m_ECUNetworkData.ConnectElements(PDU.Id, signalInstance.Id);
                    }

                    if (!subPDU.GetChildren(EElementType.SignalInstance).Contains(signalInstance))
                    {
                        m_ECUNetworkData.ConnectElements(subPDU.Id, signalInstance.Id);
                    }
                }
            }

                return subPDU;
        }

        /// <summary>
        /// Create one PDU as a L-PDU instance from the provided frame and PDU xml elements. Used by non-multiplexed PDU and multiplexed non-switched PDUs
        /// </summary>
        /// <param name="XmlFrameTriggering">Frame triggering node</param>
        /// <param name="XmlPDUId">PDU id</param>
        /// <returns>Resultant PDU</returns>
        private IList<IElementSuperUser> GetPDUs(XmlNode XmlFrameTriggering, string XmlPDUId,out IList<IElementSuperUser> subPDUs, Boolean ExploreSignalInstances)
        {
            // Collects every Pdu or multiplexed element created or reused for this triggering, one
            // per frame element for a plain PDU.
            IList<IElementSuperUser> pdus = new List<IElementSuperUser>();
            IList<IElementSuperUser> frames;

            // pdusWithoutMux holds at most XmlPDU itself. pdus_muxed_switched_or_not holds either
            // the PDU node or the frame's PDU-REF nodes whose multiplexer PDU refers to the
            // requested id.
            List<XmlNode> pdusWithoutMux = new List<XmlNode>();
            List<XmlNode> pdus_muxed_switched_or_not = new List<XmlNode>();

            // Set to the requested id only when it was found inside another PDU's multiplexer. It
            // is then passed on to GetMultiplexedPDU.
            String pduMuxedSwitched = null;

            // Assigned up front so the caller gets an empty list when nothing is multiplexed. Each
            // GetMultiplexedPDU call below assigns it again, so it holds the list from the last
            // call.
            subPDUs = new List<IElementSuperUser>();

            frames = GetFrames(XmlFrameTriggering);

            XmlNode XmlPDU;
            // An id found in m_AllElementsDictionary but not among the PDUs aborts the import. An
            // id found nowhere only sends a standard-priority message, and the still empty list is
            // returned.
            if (!m_PDUDictionary.TryGetValue(XmlPDUId, out XmlPDU))
            {
                //some other xml file may have it check it

                if (m_AllElementsDictionary.ContainsKey(XmlPDUId))
                {

                    m_SendMessage(MessageIDList.ECUNETWORKIMPORTER, MessagePriority.NONE, this);
                    throw new InvalidDataException();
                }
                m_SendMessage(MessageIDList.SIGNAL_ID_NOT_FOUND, MessagePriority.STANDARD,this,
                    XmlPDUId
                    );
                //PDU referenced by pdu-ref but no such pdu there -> xml file invalid
                return pdus;
            }

            XmlNode frameRefNode = XmlFrameTriggering.SelectSingleNode("./fx:FRAME-REF", m_XmlNamespaceManager);
            // The frame triggering's FRAME-REF selects the frame whose PDU-INSTANCES are searched
            // below.
            string xmlFrameId = frameRefNode.Attributes["ID-REF"].InnerText.Trim();
            XmlNode XmlFrame;
            if (!m_FrameDictionary.TryGetValue(xmlFrameId, out XmlFrame))
            {
                //PDU references a frame via pdu-instance/(static-)pdu-ref but frame does not exist -> xml file invalid
                m_SendMessage(MessageIDList.ECUNETWORKIMPORTER, MessagePriority.NONE, this);
                throw new InvalidDataException();
            }
            // m_StringBld is shared, so its length is reset before each XPath is built.
            m_StringBld.Length = 0;
            // normalize-space lets an ID-REF with surrounding spaces match, for example ID-REF="
            // P1 " matches P1.
            m_StringBld.Append("./fx:PDU-INSTANCES/fx:PDU-INSTANCE/fx:PDU-REF[normalize-space(@ID-REF) = '");
            m_StringBld.Append(XmlPDUId);
            m_StringBld.Append("']");
            XmlNodeList pdu_triggered = XmlFrame.SelectNodes(m_StringBld.ToString(), m_XmlNamespaceManager);

            // No direct PDU-REF in the frame means the PDU can only be reached through a
            // multiplexer of one of the frame's PDUs, so each of those PDUs is searched.
            if (pdu_triggered.Count == 0)
            {
                XmlNodeList pduInstanceNodes = XmlFrame.SelectNodes("./fx:PDU-INSTANCES/fx:PDU-INSTANCE/fx:PDU-REF", m_XmlNamespaceManager);
                foreach (XmlNode pduInstanceNode in pduInstanceNodes)
                {
                    string pduRef = pduInstanceNode.Attributes["ID-REF"].Value.Trim();
                    XmlNode XmlPDU1;
                    // Every PDU referenced by the frame must exist; a dangling reference aborts.
                    if (!m_PDUDictionary.TryGetValue(pduRef, out XmlPDU1))
                    {
                        //PDU ID referenced but no PDU found -> xml file invalid
                        m_SendMessage(MessageIDList.ECUNETWORKIMPORTER, MessagePriority.NONE, this);
                        throw new InvalidDataException();
                    }

                    m_StringBld.Length = 0;
                    // The dynamic (switched) part of the multiplexer is searched first, then the
                    // static part.
                    m_StringBld.Append("./fx:MULTIPLEXER/fx:DYNAMIC-PART/fx:SWITCHED-PDU-INSTANCES/fx:SWITCHED-PDU-INSTANCE/fx:PDU-REF[normalize-space(@ID-REF) = '");
                    m_StringBld.Append(XmlPDUId);
                    m_StringBld.Append("']");
                    XmlNode notSwitched = XmlPDU1.SelectSingleNode(m_StringBld.ToString(), m_XmlNamespaceManager);
                    if (notSwitched == null)
                    {
                        m_StringBld.Length = 0;
                        m_StringBld.Append("./fx:MULTIPLEXER/fx:STATIC-PART/fx:STATIC-PDU-INSTANCE/fx:PDU-REF[normalize-space(@ID-REF) = '");
                        m_StringBld.Append(XmlPDUId);
                        m_StringBld.Append("']");
                    
                        notSwitched = XmlPDU1.SelectSingleNode(m_StringBld.ToString(), m_XmlNamespaceManager);
                        if (notSwitched != null)
                        {
                            // The frame's PDU-REF node is stored, not the PDU node. Its ID-REF
                            // later names the multiplexer PDU that owns the requested PDU.
                            pdus_muxed_switched_or_not.Add(pduInstanceNode);
                            pduMuxedSwitched = XmlPDUId;
                        }
                    }
                    else
                    {
                        pdus_muxed_switched_or_not.Add(pduInstanceNode);
                        pduMuxedSwitched = XmlPDUId;
                    }
                }

            }
            else
            {
                // A PDU referenced directly by the frame goes to the multiplexed list if it has a
                // MULTIPLEXER child, and to the plain list otherwise.
                XmlNodeList multiplexers = XmlPDU.SelectNodes("./fx:MULTIPLEXER", m_XmlNamespaceManager);
                if (multiplexers.Count>0)
                {
                    //switched pdu
                    pdus_muxed_switched_or_not.Add(XmlPDU);
                }
                else
                {
                    //non multiplexed one
                    pdusWithoutMux.Add(XmlPDU);
                }

            }



            IElementSuperUser PDU;
            foreach (XmlNode xmlPDU in pdusWithoutMux)
            {
                foreach (IElementSuperUser frame in frames)
                {
                    // For plain PDUs the slot and cycles come from each frame element returned by
                    // GetFrames. The Pdu is created once per frame and channel.
                    int SlotId = Convert.ToInt32(frame.GetParameter("SlotId").Value);
                    int BaseCycle = Convert.ToInt32(frame.GetParameter("BaseCycle").Value);
                    int CycleRepetition = Convert.ToInt32(frame.GetParameter("CycleRepetition").Value);
                    string PDUID = xmlPDU.Attributes["ID"].Value.Trim();

                    IElementSuperUser linEnabledController = m_ECUNetworkData.GetElements(EElementType.LinEnabledController)[0];
                    XmlNode bus = XmlFrameTriggering.ParentNode.ParentNode;
                    IElementSuperUser channel = GetChannel(linEnabledController, bus);
                    string chnId = GetChannelId(channel);

                    // Because the id includes slot, cycles and channel, the same XML PDU triggered
                    // in two frames yields two Pdu elements.
                    string ElementPDUId = ElementFrameIdBuilder(PDUID, SlotId, BaseCycle, CycleRepetition, chnId);

                    if (!m_ECUNetworkData.ContainsElement(ElementPDUId))
                    {
                        PDU = m_ECUNetworkData.CreateElement(ElementPDUId, EElementType.Pdu);
                        PDU.GetParameter("FibexId").Value = PDUID;
                        PDU.GetParameter("SlotId").Value = SlotId;
                        PDU.GetParameter("BaseCycle").Value = BaseCycle;
                        PDU.GetParameter("CycleRepetition").Value = CycleRepetition;
                        // ExploreXmlPDU reads XmlPDU, which is the only node pdusWithoutMux can
                        // contain. It runs only when the element is newly created.
                        ExploreXmlPDU(XmlPDU, PDU);
                    }
                    else
                    {
                        PDU = m_ECUNetworkData.GetElement(ElementPDUId);
                    }

                    // The guard stops a repeated triggering from linking the frame to the same Pdu
                    // twice.
                    if (!frame.GetChildren(EElementType.Pdu).Contains(PDU))
                    {
                        m_ECUNetworkData.ConnectElements(frame.Id, PDU.Id);
                    }

                    #region Management of the PduUpdateBitPosition, here it exists only one pduInstance->PduUpdateBitPosition = -1
                    // pduInstancesOfAPDU is 0 if the frame has no PduInstance children, 1 if none
                    // of them belongs to this PDU, and 2 once one does. instanceCounter tracks the
                    // highest four-digit numeric id suffix seen.
                    uint pduInstancesOfAPDU = 0;
                    uint instanceCounter = 0;
                    foreach (IElement pduInstance in frame.GetChildren(EElementType.PduInstance))
                    {
                        // As we have not yet  explored the pduInstance and its PduUpdateBitPosition, we can not use it directly

                        if (pduInstancesOfAPDU != 2)
                        {
                            pduInstancesOfAPDU = 1;
                        }

                        uint aux;
                                         
                       // extract de last four numbers of the ID , and look for the maximum of them
                        if ( ( uint.TryParse(pduInstance.Id.Substring(pduInstance.Id.Length - 4), out aux) ) && aux > instanceCounter)
                        {
                            instanceCounter = aux;                     
                        }

                        //Is the pduInstance the PDU?
                        if (pduInstance.GetParents(EElementType.Pdu).Contains(PDU))
                        {
                            pduInstancesOfAPDU = 2;
                            break;
                        }

                    }

                    // A new instance is made only in state 1. A frame with no PduInstance at all
                    // (state 0) gets none here.
                    if (pduInstancesOfAPDU == 1)
                    {
                        // The new instance copies the base cycle and repetition of the frame's
                        // first PduInstance.
                        IElement pduInstance = frame.GetChildren(EElementType.PduInstance)[0];

                        object pdu_Basecycle = pduInstance.GetParameter("BaseCycle").Value;
                        object pdu_CycleRepetition = pduInstance.GetParameter("CycleRepetition").Value;

                        string pduInstanceId = pduInstance.Id; // the last four numbers are not necessarily 0000

                        // The first instance's id minus its last four characters, plus the
                        // incremented counter padded to four digits, gives the new id. For example
                        // "X_0000" with a highest suffix of 3 becomes "X_0004".
                        pduInstanceId = pduInstanceId.Substring(0, pduInstanceId.Length - 4);

                        instanceCounter = instanceCounter + 1;
                        
                        pduInstanceId = pduInstanceId + instanceCounter.ToString().PadLeft(4, '0');
                       
	                    IElementSuperUser newPduInstance = m_ECUNetworkData.CreateElement(pduInstanceId, EElementType.PduInstance);
                        newPduInstance.GetParameter("BaseCycle").Value = pdu_Basecycle;
                        newPduInstance.GetParameter("CycleRepetition").Value = pdu_CycleRepetition;

                        // The new instance is linked under both the PDU and the frame, which is
                        // how later calls recognise it as belonging to this PDU.
                        m_ECUNetworkData.ConnectElements(PDU.Id, pduInstanceId);
                        m_ECUNetworkData.ConnectElements(frame.Id, pduInstanceId);

                    
                        // Extracting PDU-BIT-POSITION from XML
                        XmlNode bit_position = ( pdu_triggered[0].ParentNode).SelectSingleNode("./fx:BIT-POSITION", m_XmlNamespaceManager);
                        if (bit_position != null)
                        {
                            ushort pduPosition = Convert.ToUInt16(bit_position.InnerText.Trim(), m_formatProvider);

                            newPduInstance.GetParameter("PDUPosition").Value = pduPosition;
                            // Ceiling and floor differ only when the bit position is not a
                            // multiple of 8. For example, 12 gives 1.5, and the user is told the
                            // value is rounded.
                            if (Math.Ceiling(Convert.ToDouble(pduPosition) / 8) != Math.Floor(Convert.ToDouble(pduPosition) / 8))
                            {
                                // inform the user
                                m_SendMessage(MessageIDList.ECUNETWORK_BIT_POSITION_ROUNDED, MessagePriority.STANDARD, this, 
                                    frame.GetParameter("FibexId").Value.ToString());

                            }
                             // The bit value stored above is replaced by a byte offset.
                             // Convert.ToUInt16(double) rounds to the nearest value, with ties to
                             // even: 12 becomes 2, while 20 (2.5) also becomes 2.
                             newPduInstance.GetParameter("PDUPosition").Value = 
                                Convert.ToUInt16(Convert.ToDouble(pduPosition) / 8);

                             XmlNode isHighLow = ( pdu_triggered[0].ParentNode).SelectSingleNode("./fx:IS-HIGH-LOW-BYTE-ORDER", m_XmlNamespaceManager);
                             // Only "true" or "1", the XML boolean true forms, select big endian.
                             // Any other text gives little endian.
                             if ( isHighLow.InnerText.Trim()=="true" || isHighLow.InnerText.Trim()=="1" )
                             {
                                 newPduInstance.GetParameter("PDUEndianess").Value = EEndianessType.BigEndian;
                             }
                             else
                             {
                                 newPduInstance.GetParameter("PDUEndianess").Value = EEndianessType.LittleEndian;
                             }

                        }
                        else
                        {
                            // PDU instance has no bit position in its xml tree
                            m_SendMessage(MessageIDList.ECUNETWORK_PDU_HAS_NO_CHANNEL, MessagePriority.NONE, this, 
                                frame.GetParameter("FibexId").Value.ToString());
                                
                            // A PDU instance without BIT-POSITION cannot be placed in the frame,
                            // so the import aborts.
                            throw new InvalidDataException();
                        }

                        // Extracting PDU-UPDATE-BIT-POSITION from XML
                        XmlNode pdu_update_bit_position = ( pdu_triggered[0].ParentNode).SelectSingleNode("./fx:PDU-UPDATE-BIT-POSITION", m_XmlNamespaceManager);
                        if (pdu_update_bit_position != null)
                        {
                            uint pduUpdateBitPosition = Convert.ToUInt32(pdu_update_bit_position.InnerText.Trim(), m_formatProvider);

                            newPduInstance.GetParameter("PDUUpdateBitPosition").Value = pduUpdateBitPosition;
                           
                        }
                        else
                        {
                            // -1 marks that the PDU instance has no update bit.
                            newPduInstance.GetParameter("PDUUpdateBitPosition").Value = -1;
                        }

                    }

                    #endregion
                   


                    // A plain PDU is added once per frame element, so it can appear several times
                    // if GetFrames returns several frames.
                    pdus.Add(PDU);
                }
            }

            foreach (XmlNode switchedPdu in pdus_muxed_switched_or_not)
            {
                string ID;
               
                // A stored PDU-REF node carries ID-REF, which names the multiplexer PDU. A stored
                // PDU node carries ID.
                if (switchedPdu.Attributes["ID-REF"] !=null)
                {
                    ID = switchedPdu.Attributes["ID-REF"].Value.Trim();
                }
                else
                {
                    ID = switchedPdu.Attributes["ID"].Value.Trim();
                }
                // pduMuxedSwitched tells GetMultiplexedPDU which PDU inside the multiplexer was
                // asked for. It is null when the multiplexer PDU itself was referenced.
                IList<IElementSuperUser> muxedElements =  GetMultiplexedPDU(XmlFrameTriggering, ID, pduMuxedSwitched, out subPDUs, ExploreSignalInstances);
                foreach (IElementSuperUser elem in muxedElements)
                {
                    pdus.Add(elem);
                }
            }

            return pdus;
        }

        /// <summary>
        /// Returns false only when the PDU id is unknown everywhere. It throws for invalid
        /// references and otherwise returns true.
        /// </summary>
        private bool ExploreCompleteXmlPDUTriggering(XmlNode XmlFrameTriggering,
            XmlNode XmlPDUTriggering, string XmlPDUId, string portId)
        {

            bool deepExploration = true;

            // With a PDU triggering, the PDU id comes from its PDU-REF and replaces the XmlPDUId
            // argument.
            if (XmlPDUTriggering != null)
            {
                // get the corresponding PDU
                XmlNode XmlPDURef = XmlPDUTriggering.SelectSingleNode
                    ("./fx:PDU-REF", m_XmlNamespaceManager);
                XmlPDUId = XmlPDURef.Attributes["ID-REF"].InnerText.Trim();
            }

            XmlNode XmlPDU;
            
          
            // Same lookup rule as in GetPDUs: an id known only as another element aborts, and a
            // wholly unknown id sends a warning.
            if (!m_PDUDictionary.TryGetValue(XmlPDUId, out XmlPDU))
            {
                if (m_AllElementsDictionary.ContainsKey(XmlPDUId))
                {

                    m_SendMessage(MessageIDList.ECUNETWORKIMPORTER, MessagePriority.NONE, this);
                    throw new InvalidDataException();
                }
                //PDU referenced by pdu-ref but no such pdu there -> xml file invalid
                m_SendMessage(MessageIDList.SIGNAL_ID_NOT_FOUND,
                              MessagePriority.STANDARD,
                              this,
                              XmlPDUId
                    );
                return false;
            }

            XmlNodeList pduSignalInstances = XmlPDU.SelectNodes
                ("./fx:SIGNAL-INSTANCES/fx:SIGNAL-INSTANCE",
                 m_XmlNamespaceManager);
            // Both lists are read up front. Multiplexers decide the check below, and signal
            // instances decide which path is taken.
            XmlNodeList multiplexers = XmlPDU.SelectNodes
                ("./fx:MULTIPLEXER",
                 m_XmlNamespaceManager);

            // if there is a pdu triggering then we need to check if pdu is multiplexed
            // the pdu-refed pdu cannot be multiplexed if the pdu-triggering describes a static
            // configuration while the multiplexed one is for dynamic pdu instances
            if ((XmlPDUTriggering != null) && (multiplexers.Count > 0))
            {
                // The triggering's own ID is reported together with the PDU id, so the offending
                // pair can be found.
                string xmlPduInstanceTriggeringId = XmlPDUTriggering.Attributes["ID"].Value.Trim();
                m_SendMessage(MessageIDList.ECUNETWORK_PDU_INSTANCES_STATIC, MessagePriority.NONE, this,
                              xmlPduInstanceTriggeringId, XmlPDUId);
                throw new InvalidDataException();
            }

            // A PDU without direct signal instances is expanded through GetPDUs, which creates
            // sub-PDUs and their signal instances.
            if (pduSignalInstances.Count == 0)
            {
                // we have a PDU without direct signals -> probably composited pdu
                // retrieve all PDUs (not just one) to check for MUX elements;
                // for each PDU that we find, search for signals
                // create subPDU as well, if necessary
                IElement linEnabledController = portId != null
                    ? m_ECUNetworkData.GetElement(portId).
                     GetParents(EElementType.ConnectionPoint)[0].GetParents(EElementType.LinEnabledController)[0]
                    : (IElement)m_ECUNetworkData.GetElements(EElementType.LinEnabledController)[0];

                // The controller set above is the first LinEnabledController above the port's
                // first ConnectionPoint when a port is given, and otherwise the first controller
                // in the model.
                IList<IElementSuperUser> subPDUs;

                IList<IElementSuperUser> PDUs = GetPDUs(XmlFrameTriggering, XmlPDUId, out subPDUs, true);
               
                if (XmlPDUTriggering != null)
                {
                    // When sub-PDUs were made, the triggering parameters go to them. Otherwise
                    // they go to every Pdu returned by GetPDUs.
                    if (subPDUs.Count > 0)
                    {
                        foreach (IElementSuperUser pdu in subPDUs)
                        {
                            ExploreXmlPDUTriggering(XmlPDUTriggering, pdu,linEnabledController);
                        }
                    }
                    else
                    {
                        foreach(IElementSuperUser pdu in PDUs)
                        {
                            ExploreXmlPDUTriggering(XmlPDUTriggering, pdu, linEnabledController);
                        }
                     
                       
                    }
                }

                // Frames are fetched again so the port can be linked to them below.
                IList<IElementSuperUser> Frames = GetFrames(XmlFrameTriggering);

                
                // Without a port id, the elements are created but not attached to any port.
                if (portId != null)
                {
                    foreach (IElementSuperUser pdu_elm in PDUs)
                    {
                        IElement pdu = (IElement)pdu_elm;
                        if (!m_ECUNetworkData.
                                GetElement(portId).GetChildren(EElementType.Pdu).
                                Contains(pdu))
                        {
                            m_ECUNetworkData.ConnectElements(portId, pdu.Id);
                        }

                        // Signal instances of each Pdu, including those GetSubPDU attached to the
                        // outer PDU, are also linked directly to the port.
                        foreach (IElement sigInstance in 
                            pdu.GetChildren(EElementType.SignalInstance))
                        {
                            if (!m_ECUNetworkData.
                                    GetElement(portId).
                                    GetChildren(EElementType.SignalInstance).
                                    Contains(sigInstance))
                            {
                                m_ECUNetworkData.ConnectElements(portId, sigInstance.Id);
                            }
                        }
                    }
                    foreach (IElementSuperUser frame in Frames)
                    {
                        IElement fr = (IElement)frame;
                        if (!m_ECUNetworkData.
                                GetElement(portId).
                                GetChildren(EElementType.Frame).
                                Contains(fr))
                        {
                            m_ECUNetworkData.ConnectElements(portId, fr.Id);
                        }
                    }
                }
            }
            else
            {
                // PDUs with direct signal instances skip Pdu creation here and pass each instance
                // to ExploreSignalInstance with the same context.
                foreach (XmlNode xmlPduInstance in pduSignalInstances)
                {
                    ExploreSignalInstance(XmlFrameTriggering, XmlPDUTriggering, XmlPDUId, xmlPduInstance, portId);
                }
            }
            return deepExploration;
        }

        /// <summary>
        /// Creates or reuses the PduInstance for one absolutely scheduled timing and returns the
        /// slot and cycles it parsed.
        /// </summary>
        private IElementSuperUser CreateAbsolutelyScheduledTiming(XmlNode xmlAbsolutelyScheduledTiming, string XmlFrameId,
            out int FrameSlotId, out int FrameBC, out int FrameCR)
        {
            ParseAbsolutelyScheduledTimingParameters(xmlAbsolutelyScheduledTiming, out FrameSlotId, out FrameBC, out FrameCR);
            IElementSuperUser lPdu;
            string id;
            IElementSuperUser linEnabledController = m_ECUNetworkData.GetElements(EElementType.LinEnabledController)[0];
            // The bus node sits four levels above the timing node, and the channel is found under
            // the first LinEnabledController.
            XmlNode bus = xmlAbsolutelyScheduledTiming.ParentNode.ParentNode.ParentNode.ParentNode; 
            IElementSuperUser channel = GetChannel(linEnabledController, bus);
            string chnId;
            // A FlexRayChannelName equal to the char 'A' gives "ChA". Any other value gives "ChB".
            if (channel.GetParameter("FlexRayChannelName").Value.Equals('A'))
            {
                chnId = "ChA";
            }
            else
            {
                chnId = "ChB";
            }
            
            id = AbsolutelySchedulingTimingIdBuilder(XmlFrameId, FrameSlotId, FrameBC, FrameCR, chnId);
            // The "_0000" suffix marks the first instance for this slot, cycle and channel.
            // GetPDUs derives further instance ids by replacing these last four characters.
            id = id + "_" + "0000";
            if (!m_ECUNetworkData.ContainsElement(id))
            {
                lPdu = m_ECUNetworkData.CreateElement(id, EElementType.PduInstance);
                lPdu.GetParameter("BaseCycle").Value = FrameBC;
                lPdu.GetParameter("CycleRepetition").Value = FrameCR;    
                // FibexId records the ID of the node two levels above the timing, and a reused
                // instance is checked against it.
                lPdu.GetParameter("FibexId").Value = xmlAbsolutelyScheduledTiming.ParentNode.ParentNode.Attributes["ID"].Value.Trim();
                
            }
            else
            {

                lPdu = m_ECUNetworkData.GetElement(id);
                // An existing instance with the same id but a different owning node means two
                // timings claim the same slot and cycle, so the import aborts.
                if (lPdu.GetParameter("FibexId").Value.ToString().
                    CompareTo(xmlAbsolutelyScheduledTiming.ParentNode.ParentNode.Attributes["ID"].Value.Trim())!=0)
                {
                    m_SendMessage(MessageIDList.MISSING_L_FRAME_ID, MessagePriority.NONE, this, "ABSOLUTELY-SCHEDULED-TIMING", XmlFrameId);
                    throw new InvalidDataException();
                }
                
            }
            return lPdu;
        }



        /// <summary>
        /// Parse the parameters of an absolutely scheduled timing
        /// </summary>
        /// <param name="XmlAbsolutelyScheduledTiming">Xml representation of an absolutely scheduled timing</param>
        /// <param name="ID">ID, refers to SlotID</param>
        /// <param name="BC">Base Cycle</param>
        /// <param name="CR">Cycle Repetition</param>
        private void ParseAbsolutelyScheduledTimingParameters(XmlNode XmlAbsolutelyScheduledTiming, 
            out int ID, out int BC, out int CR)
        {
            // Values stay 0 when their child node is absent.
            ID = 0;
            BC = 0;
            CR = 0;
            foreach (XmlNode param in XmlAbsolutelyScheduledTiming.ChildNodes)
            {
                // Children are read in document order. Names not listed are ignored, so a later
                // child overwrites an earlier value.
                switch (param.LocalName)
                {
                    case "SHORT-NAME":
                        break;
                    case "MANUFACTURER-EXTENSION":
                        break;
                    case "SLOT-ID":
                        ID =  Convert.ToInt32(param.InnerText.Trim(), m_formatProvider);
                        break;
                    // A CYCLE-COUNTER fixes one cycle. The repetition is then taken from the
                    // controller's NumberOfCycles, which must be set.
                    case "CYCLE-COUNTER":
                        BC = Convert.ToInt32(param.InnerText.Trim(), m_formatProvider);
                        if ( m_ECUNetworkData.GetElements(EElementType.LinEnabledController)[0].GetParameter("NumberOfCycles").Value == null)
                        {
                            //Base Cycle present but number of cycles setting missing
                            m_SendMessage(MessageIDList.ECU_NW_BC_W_O_NO_CYCLES, MessagePriority.NONE, this);
                            throw new InvalidDataException();
                        }
                        // A CYCLE-REPETITION child that follows CYCLE-COUNTER overwrites this
                        // value.
                        CR = Convert.ToInt32(m_ECUNetworkData.GetElements(EElementType.LinEnabledController)[0].GetParameter("NumberOfCycles").Value, m_formatProvider);
                        break;
                    case "BASE-CYCLE":
                        BC = Convert.ToInt32(param.InnerText.Trim(), m_formatProvider);
                        break;
                    case "CYCLE-REPETITION":
                        CR = Convert.ToInt32(param.InnerText.Trim(), m_formatProvider);
                        break;
                }
            }
        }

        private static string ElementLPDUIdBuilder(string xmlFrameId, int FrameSlotId, int FrameBC, int FrameCR, string ChannelId)
        {
            // Joins the parts with underscores, for example ("F1", 5, 0, 4) gives "F1_5_0_4".
            // ChannelId is not part of the result.
            string id = xmlFrameId + "_" + FrameSlotId + "_" + FrameBC + "_" + FrameCR;
            return id;
        }
    }
}
