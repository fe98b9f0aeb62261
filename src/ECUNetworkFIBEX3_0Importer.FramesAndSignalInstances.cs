using System;
using System.Xml;
using System.Collections.Generic;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using System.IO;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Specifies the data model from an FIBEX file according to version 3.0.
    /// </summary>
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        #region Private Methods

        /// <summary>
        /// Builds the id of an absolutely scheduled FlexRay timing.
        /// </summary>
        /// <param name="xmlFrameId">the identifier of the corresponding FlexRay frame element</param>
        /// <param name="FrameSlotId">the slot identifier</param>
        /// <param name="FrameBC">the base cycle of the frame</param>
        /// <param name="FrameCR">the cycle repetition of the cycle</param>
        /// <param name="ChannelId">the cluster channel id</param>
        /// <returns>the id</returns>
        private static string AbsolutelySchedulingTimingIdBuilder(string xmlFrameId, int FrameSlotId, int FrameBC, int FrameCR, string ChannelId)
        {
            // The timing id joins frame id, slot, base cycle, cycle repetition and channel id, so
            // two timings differ whenever any of them differs. For example, frame "F1", slot 5,
            // base cycle 0, repetition 4 on channel "A" gives "AST_F1_5_0_4_A".
            string AbsolutelySchedulingTimingId = "AST_" + xmlFrameId + "_" + FrameSlotId + "_" + FrameBC + "_" + FrameCR + "_" + ChannelId;
            return AbsolutelySchedulingTimingId;
        }

        /// <summary>
        /// Scans the attributes of the given FIBEX XML frame and stores its semantics to the given element.
        /// </summary>
        /// <param name="XmlFrame">the FIBEX XML frame containing the frame attributes</param>
        /// <param name="LPDU">the element to store the corresponding frame semantics</param>
        private void ExploreXMLFrame(XmlNode XmlFrame, IElementSuperUser LPDU)
        {
            // The common details are read from the first child node only, so that child must hold
            // them.
            this.ExploreXmlCommonElementDetails(XmlFrame.FirstChild, LPDU);

            //frame content type
            XmlNode XmlFrameType = XmlFrame.SelectSingleNode("./fx:FRAME-TYPE", m_XmlNamespaceManager);
            // Tags and value are specified in Automotive Network Communication using ASAM MCD-FlexRay cor. 5.3.1, S.23 
            if (XmlFrameType != null)
            {
                switch (XmlFrameType.InnerText.Trim())
                {
                    case "APPLICATION":
                        LPDU.GetParameter("FrameContentType").Value = EFrameContentType.ApplicationData;
                        break;
                    case "TPL":
                        LPDU.GetParameter("FrameContentType").Value = EFrameContentType.TransportProtocol;
                        break;
                    case "NM":
                        LPDU.GetParameter("FrameContentType").Value = EFrameContentType.NetworkManagement;
                        break;
                    case "XCP_PRE_CONFIGURED":
                        LPDU.GetParameter("FrameContentType").Value = EFrameContentType.XCPPreConfigured;
                        break;
                    case "XCP_RUNTIME_CONFIGURED":
                        LPDU.GetParameter("FrameContentType").Value = EFrameContentType.XCPRuntimeConfigured;
                        break;
                    case "OTHER":
                        LPDU.GetParameter("FrameContentType").Value = EFrameContentType.Other;
                        break;
                    // added for service frames
                    case "SERVICE":
                        LPDU.GetParameter("FrameContentType").Value = EFrameContentType.ServiceData;
                        break;

                    // Any unrecognised FRAME-TYPE text becomes UserFrame. When the tag is absent,
                    // the content type parameter is left untouched.
                    default:
                        LPDU.GetParameter("FrameContentType").Value = EFrameContentType.UserFrame;
                        break;
                }
            }

            //frame payload length
            XmlNode XmlFrameByteLength = XmlFrame.SelectSingleNode("./fx:BYTE-LENGTH", m_XmlNamespaceManager);
            // Parsed with the importer's format provider, so it does not depend on the current
            // culture.
            LPDU.GetParameter("PayloadLength").Value = Convert.ToInt32(XmlFrameByteLength.InnerText.Trim(), m_formatProvider);

            // check payload length
            if (Convert.ToInt32(LPDU.GetParameter("PayloadLength").Value, m_formatProvider) > 254)
            {
                // Payloads above 254 bytes are rejected. For example, 254 passes and 255 aborts
                // the import.
                m_SendMessage(MessageIDList.IMPORT0815, MessagePriority.High, this, LPDU.GetParameter("FibexId").Value.ToString());
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Extracts the elements of type frame that are implicitly referenced by the FIBEX frame triggerings. 
        /// The elements are only aggregated at the element of type ECU network port and element of type LPDU 
        /// without being assigned to the sof the frame triggering.
        /// </summary>
        /// <param name="XmlFrameTriggering">the FIBEX xml frame triggering to extract the frame elements from</param>
        /// <returns>the collection of elements of dataClayer type frame that was extracted from the FIBEX xml frame triggering</returns>
        private IList<IElementSuperUser> GetFrames(XmlNode XmlFrameTriggering)
        {
            IList<IElementSuperUser> FramesCollection = new List<IElementSuperUser>();

            XmlNode XmlFrameRef = XmlFrameTriggering.SelectSingleNode("./fx:FRAME-REF", m_XmlNamespaceManager);
            String XmlFrameId = XmlFrameRef.Attributes["ID-REF"].InnerText.Trim();
            XmlNode XmlFrame;
            IElementSuperUser frame;

            if (false == m_FrameDictionary.TryGetValue(XmlFrameId, out XmlFrame))
            {
                m_SendMessage(MessageIDList.IMPORT0824, MessagePriority.High, this, null);
                throw new InvalidDataException();
            }

            XmlNodeList XmlAbsolutelyScheduleds = XmlFrameTriggering.SelectNodes("./fx:TIMINGS/fx:ABSOLUTELY-SCHEDULED-TIMING", m_XmlNamespaceManager);

            // Every frame triggering must carry at least one absolutely scheduled timing. Without
            // one, no LPDU can be built, so the import aborts.
            if (XmlAbsolutelyScheduleds.Count == 0)
            {
                m_SendMessage(MessageIDList.IMPORT0874, MessagePriority.High, this, XmlFrameTriggering.Attributes["ID"].InnerText.Trim());
                throw new InvalidDataException();
            }

            foreach (XmlNode XmlAbsolutelyScheduled in XmlAbsolutelyScheduleds)
            {
                int frameSlotId;
                int FrameCR;
                int FrameBC;
                IElementSuperUser AbsolutelyScheduledTiming = this.CreateAbsolutelyScheduledTiming(XmlAbsolutelyScheduled, XmlFrameId, out frameSlotId, out FrameBC, out FrameCR);

                // Only the first ECU network element is used, so at least one must already exist
                // before frames are read.
                IElementSuperUser channel = m_ECUNetworkData.GetElements(EElementType.ECUNetwork)[0];
                // Walks up four levels from the timing (TIMINGS, FRAME-TRIGGERING,
                // FRAME-TRIGGERINGS) to reach the CHANNEL element. This only holds while the
                // timing sits at exactly that depth in the FIBEX layout.
                XmlNode XmlPortChannel = XmlAbsolutelyScheduled.ParentNode.ParentNode.ParentNode.ParentNode;
                IElementSuperUser channelElement = this.GetChannel(channel, XmlPortChannel);
                String channelId = this.GetChannelId(channelElement);

                // The LPDU id includes slot, cycles and channel. As a result, one FIBEX frame
                // yields a separate LPDU for every distinct timing and channel.
                String LPDUId = ElementLPDUIdBuilder(XmlFrameId, frameSlotId, FrameBC, FrameCR, channelId);
                // An existing LPDU is reused, so ExploreXMLFrame runs only once per LPDU id. Its
                // frame attributes are never overwritten by a later triggering.
                if (false == m_ECUNetworkData.ContainsElement(LPDUId))
                {
                    frame = m_ECUNetworkData.CreateElement(LPDUId, EElementType.LPDU);
                    frame.GetParameter("FibexId").Value = XmlFrameId;
                    frame.GetParameter("SlotId").Value = frameSlotId;
                    frame.GetParameter("BaseCycle").Value = FrameBC;
                    frame.GetParameter("CycleRepetition").Value = FrameCR;

                    ExploreXMLFrame(XmlFrame, frame);
                }
                else
                {
                    frame = m_ECUNetworkData.GetElement(LPDUId);
                }

                if (false == FramesCollection.Contains(frame))
                {
                    FramesCollection.Add(frame);
                }

                // Guards against connecting the same timing to the LPDU twice when a triggering is
                // explored more than once.
                if (false == frame.GetChildren(EElementType.AbsolutelyScheduledTiming).Contains(AbsolutelyScheduledTiming))
                {
                    m_ECUNetworkData.ConnectElements(frame.Id, AbsolutelyScheduledTiming.Id);
                }

            }

            return FramesCollection;
        }

        /// <summary>
        /// Scans the given FIBEX XML frame triggering and stores its semantics at the given elements.
        /// Thereby the complete FIBEX XML frame triggering is scanned, i.e. the referenced frame, the PDU instances,
        /// the invoked signals from the PDUs and made connections are explored.
        /// </summary>
        /// <param name="XmlFrameTriggering">the FIBEX XML frame triggering containing the semantics</param>
        /// <param name="portId">the port identifier of the corresponding port element</param>
        /// <returns>a boolean value wether the frame was found</returns>
        private bool ExploreCompleteXmlFrameTriggering(XmlNode XmlFrameTriggering, string portId)
        {
            XmlNode XmlFrameRef = XmlFrameTriggering.SelectSingleNode("./fx:FRAME-REF", m_XmlNamespaceManager);
            String XmlFrameId = XmlFrameRef.Attributes["ID-REF"].InnerText.Trim();
            XmlNode XmlFrame;

            if (false == m_FrameDictionary.TryGetValue(XmlFrameId, out XmlFrame))
            {
                // An id that is known but is not a frame is a broken reference and aborts the
                // import. An id that is unknown altogether is only reported, and the caller gets
                // false.
                if (m_AllElementsDictionary.ContainsKey(XmlFrameId))
                {
                    m_SendMessage(MessageIDList.IMPORT0824, MessagePriority.High, this, null);
                    throw new InvalidDataException();
                }
                m_SendMessage(MessageIDList.IMPORT0900, MessagePriority.High, this, XmlFrameId);
                return false;
            }

            // this is has to come before ExploreXMLFrame, because there settings for fITEM are specified and
            // then the shadow copy attribute will be false instead of true, because xml is not ordered by it's tagname..
            // when FibexIid is not initialized the fault tolerant feature to get the parents of the port will throw an exception

            XmlNodeList XmlFrames = XmlFrame.SelectNodes("./fx:PDU-INSTANCES/fx:PDU-INSTANCE/fx:PDU-REF", m_XmlNamespaceManager);
            // here the absolutely scheduler is explored
            GetFrames(XmlFrameTriggering);

            // but this is also used with service frames and is thus not an error
            if (XmlFrames.Count == 0)
            {
                // A frame without PDU instances, such as a service frame, is not rejected. Its
                // LPDUs are attached directly to the port instead.
                IList<IElementSuperUser> framesCollection = GetFrames(XmlFrameTriggering);
                foreach (IElementSuperUser frame in framesCollection)
                {
                    IElement logicalPDU = (IElement)frame;
                    if (!m_ECUNetworkData.GetElement(portId).GetChildren(EElementType.LPDU).Contains(logicalPDU))
                    {
                        m_ECUNetworkData.ConnectElements(portId, logicalPDU.Id);
                    }

                }
            }

            foreach (XmlNode Frame in XmlFrames)
            {
                // The ID of the enclosing CHANNEL, two levels above the frame triggering. It is
                // used below to look up PDU triggerings on that same channel.
                String XmlChannelId = XmlFrameTriggering.ParentNode.ParentNode.Attributes["ID"].Value.Trim();
                String XmlPDURef = Frame.Attributes["ID-REF"].Value.Trim();

                if (false == ExploreCompleteXmlPDUTriggering(XmlFrameTriggering, null, XmlPDURef, portId))
                {
                    return false;
                }

                // retrieve all child pduTriggering for port and id
                // BEGIN {check if all Signal-Instances are transmitted by the channel represented by portId}
                m_StringBld.Length = 0;
                // normalize-space mirrors the Trim applied to the ids, so ids with surrounding
                // whitespace in the file still match.
                m_StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL[normalize-space(@ID) = '");
                m_StringBld.Append(XmlChannelId);
                m_StringBld.Append("']");
                m_StringBld.Append("/fx:PDU-TRIGGERINGS/fx:PDU-TRIGGERING/fx:PDU-REF[normalize-space(@ID-REF) = '");
                m_StringBld.Append(XmlPDURef);
                m_StringBld.Append("']");
                XmlNodeList XmlpduTriggerings = m_XmlRoot.SelectNodes(m_StringBld.ToString(), m_XmlNamespaceManager);
                // The network element is reached from the port through its first Connector parent.
                // The port must therefore already hang under a connector and a network.
                IElement ecuNetwork = m_ECUNetworkData.GetElement(portId).GetParents(EElementType.Connector)[0].GetParents(EElementType.ECUNetwork)[0];
                // END {check if all Signal-Instances are transmitted by the channel represented by portId}

                IList<IElementSuperUser> PDUs = GetPDUs(XmlFrameTriggering, XmlPDURef, out IList<IElementSuperUser> FrameCouplingPDUs, true);

                // This only runs when the channel has PDU triggerings for this PDU. A PDU that
                // already owns triggerings at this point is treated as triggered twice and is
                // rejected.
                if (XmlpduTriggerings.Count > 0)
                {
                    // (Each Signal-Instance must belong to a PDU-Triggering)
                    if (PDUs[0].GetChildren(EElementType.PDUTriggering).Count > 0)
                    {
                        // ParentNode of the matched PDU-REF is the PDU-TRIGGERING. Its ID is
                        // passed as the first argument of the message.
                        String XmlClusterName = XmlpduTriggerings[0].ParentNode.Attributes["ID"].Value.Trim();

                        m_SendMessage(MessageIDList.IMPORT1302, MessagePriority.High, this, XmlClusterName, XmlPDURef);
                        throw new InvalidDataException();
                    }

                    foreach (XmlNode XmlpduTriggering in XmlpduTriggerings)
                    {
                        // Frame-coupling PDUs take precedence. When any exist, the triggering is
                        // applied only to them, and the plain PDUs are skipped for this
                        // triggering.
                        if (FrameCouplingPDUs.Count > 0)
                        {
                            foreach (IElementSuperUser pdu in FrameCouplingPDUs)
                            {
                                ExploreXmlPDUTriggering(XmlpduTriggering.ParentNode, pdu, ecuNetwork);
                            }
                            continue;
                        }

                        foreach (IElementSuperUser pdu in PDUs)
                        {
                            ExploreXmlPDUTriggering(XmlpduTriggering.ParentNode, pdu, ecuNetwork);
                        }
                    }
                }

                // Each frame-coupling PDU has its own FIBEX id, so its triggerings on the same
                // channel are looked up and applied separately.
                if (FrameCouplingPDUs.Count > 0)
                {
                    foreach (IElementSuperUser pdu in FrameCouplingPDUs)
                    {
                        m_StringBld.Length = 0;
                        m_StringBld.Append("/fx:FIBEX/fx:ELEMENTS/fx:CHANNELS/fx:CHANNEL[normalize-space(@ID) = '");
                        m_StringBld.Append(XmlChannelId);
                        m_StringBld.Append("']");
                        m_StringBld.Append("/fx:PDU-TRIGGERINGS/fx:PDU-TRIGGERING/fx:PDU-REF[normalize-space(@ID-REF) = '");
                        m_StringBld.Append(pdu.GetParameter("FibexId").Value.ToString());
                        m_StringBld.Append("']");
                        XmlpduTriggerings = m_XmlRoot.SelectNodes(m_StringBld.ToString(), m_XmlNamespaceManager);
                        if (XmlpduTriggerings.Count > 0)
                        {
                            foreach (XmlNode XmlpduTriggering in XmlpduTriggerings)
                            {
                                ExploreXmlPDUTriggering(XmlpduTriggering.ParentNode, pdu, ecuNetwork);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the id of a logical elementary signal.
        /// </summary>
        /// <param name="XmlSignalInstanceId">the as attribute nested identifier of the xml signal instance</param>
        /// <param name="FrameSlotId">the slot id</param>
        /// <param name="FrameBaseCycle">the base cycle of the frame</param>
        /// <param name="FrameCycleRepetition">the cycle repetition of the frame</param>
        /// <param name="ChannelId">the cluster channel id </param>
        /// <returns>the id</returns>
        private static string ElementSignalInstanceIdBuilder(string XmlSignalInstanceId, int FrameSlotId, int FrameBaseCycle, int FrameCycleRepetition, string ChannelId)
        {
            // Base cycle and cycle repetition are not part of this id. Instances of one signal in
            // the same slot on the same channel therefore resolve to a single element, whatever
            // their cycles. For example, "SI1", slot 5, channel "A" gives "SI1_5_A".
            string signalInstanceId = XmlSignalInstanceId + "_" + FrameSlotId + "_" + ChannelId;
            return signalInstanceId;
        }

        /// <summary>
        /// Scans the attributes of the given FIBEX XML signal instance and stores its semantics to the given session element of type signal instance.
        /// </summary>
        /// <param name="XmlSignalInstance">the FIBEX XML signal instance containing the signal instance attributes</param>
        /// <param name="signalInstance">the element to store the corresponding signal instance semantics</param>
        /// <remarks>fITEM extensions are not explored in this method because the link of the signal instance is not yet available</remarks> 
        private void ExploreXmlSignalInstance(XmlNode XmlSignalInstance, IElementSuperUser signalInstance)
        {
            signalInstance.GetParameter("FibexId").Value = XmlSignalInstance.Attributes["ID"].Value.Trim();

            XmlNode XmlUpdateBit = XmlSignalInstance.SelectSingleNode("./fx:SIGNAL-UPDATE-BIT-POSITION", m_XmlNamespaceManager);
            if (null != XmlUpdateBit)
            {
                // An update bit position that cannot be parsed as unsigned makes Convert throw.
                signalInstance.GetParameter("UpdateBitPosition").Value = Convert.ToUInt32(XmlUpdateBit.InnerText.Trim());
            }
            else
            {
                // -1 marks that the instance has no update bit.
                signalInstance.GetParameter("UpdateBitPosition").Value = -1;
            }

            XmlNode XmlBitPosition = XmlSignalInstance.SelectSingleNode("./fx:BIT-POSITION", m_XmlNamespaceManager);
            if (null != XmlBitPosition)
            {
                // bit position
                ushort bitPosition = Convert.ToUInt16(XmlBitPosition.InnerText.Trim(), m_formatProvider);
                signalInstance.GetParameter("BitPosition").Value = bitPosition;

                // endianess
                XmlNode XmlEndianess = XmlSignalInstance.SelectSingleNode("./fx:IS-HIGH-LOW-BYTE-ORDER", m_XmlNamespaceManager);
                // <IS-HIGH-LOW-BYTE-ORDER>true or 1</IS-HIGH-LOW-BYTE-ORDER>
                if ((XmlEndianess.InnerText.Trim() == "true") || (XmlEndianess.InnerText.Trim() == "1"))
                {
                    signalInstance.GetParameter("Endianess").Value = EEndianessType.Big;
                }
                else
                {
                    signalInstance.GetParameter("Endianess").Value = EEndianessType.Little;
                }
            }
            else
            {
                // A bit position is mandatory. Without it, the placement of the signal is
                // undefined and the import aborts.
                m_SendMessage(MessageIDList.IMPORT0830, MessagePriority.High, this, signalInstance.GetParameter("FibexId").Value.ToString());
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Extracts the elements of type signal instance that are referenced by the given FIBEX PDU triggering.
        /// </summary>
        /// <param name="XmlSignalInstance">the FIBEX xml signal instance to extract the signal instance elements from</param>
        /// <returns>the collection of elements of dataClayer type signal instance that was extracted from the FIBEX xml PDU triggering</returns>
        private IList<IElementSuperUser> GetSignalInstances(XmlNode XmlFrameTriggering, string XmlPDUId, XmlNode XmlSignalInstance)
        {
            IList<IElementSuperUser> SignalInstancesCollection = new List<IElementSuperUser>();

            // set unique tag (important for later checks)
            String signalInstanceTag = XmlSignalInstance.Attributes["ID"].InnerText.Trim();

            IElementSuperUser signalInstance;

            // this is just for frame coupling PDUs check if the corresponding pdus exist (shadow copies are ignored)
            IList<IElementSuperUser> PDUs = GetPDUs(XmlFrameTriggering, XmlPDUId, out IList<IElementSuperUser> FrameCouplingPDUs, false);

            XmlNode XmlSignalRef = XmlSignalInstance.SelectSingleNode("./fx:SIGNAL-REF", m_XmlNamespaceManager);
            String XmlSignalId = XmlSignalRef.Attributes["ID-REF"].Value.Trim();

            // Get signal
            XmlNode XmlSignal;
            // A signal instance whose signal reference is not in the signal table aborts the
            // import.
            if (false == m_SignalDictionary.TryGetValue(XmlSignalId, out XmlSignal))
            {
                m_SendMessage(MessageIDList.IMPORT0824, MessagePriority.High, this, null);
                throw new InvalidDataException();
            }

            IElementSuperUser signal = this.GetSignal(XmlSignal);

            string channelId;
            IElementSuperUser ECUNetwork = m_ECUNetworkData.GetElements(EElementType.ECUNetwork)[0];
            // Two levels up from the frame triggering (FRAME-TRIGGERINGS) is the CHANNEL element.
            // This matches the four-level walk that GetFrames does from a timing.
            XmlNode XmlPortChannel = XmlFrameTriggering.ParentNode.ParentNode;
            IElementSuperUser channel = this.GetChannel(ECUNetwork, XmlPortChannel);
            channelId = this.GetChannelId(channel);

            foreach (IElement element in PDUs)
            {
                IElement frame = (IElement)element;
                // Only the first LPDU parent gives the slot. Base cycle and repetition are read
                // from the PDU element itself.
                IElement logicalPDU = frame.GetParents(EElementType.LPDU)[0];
                int slotId = Convert.ToInt32(logicalPDU.GetParameter("SlotId").Value);
                int baseCycle = Convert.ToInt32(frame.GetParameter("BaseCycle").Value);
                int cycleRepetition = Convert.ToInt32(frame.GetParameter("CycleRepetition").Value);

                String signalInstanceId = ElementSignalInstanceIdBuilder(signalInstanceTag, slotId, baseCycle, cycleRepetition, channelId);
                // An existing signal instance is reused unchanged. Connections to signal, PDU and
                // frame-coupling PDUs are only made when it is first created.
                if (false == m_ECUNetworkData.ContainsElement(signalInstanceId))
                {
                    // fill data to session element, XmlSignalElement
                    signalInstance = m_ECUNetworkData.CreateElement(signalInstanceId, EElementType.SignalInstance);

                    ExploreXmlSignalInstance(XmlSignalInstance, signalInstance);

                    m_ECUNetworkData.ConnectElements(signal.Id, signalInstance.Id);
                    m_ECUNetworkData.ConnectElements(frame.Id, signalInstance.Id);
                    foreach (IElementSuperUser element2 in FrameCouplingPDUs)
                    {
                        IElement pdu = (IElement)element2;
                        m_ECUNetworkData.ConnectElements(pdu.Id, signalInstance.Id);
                    }


                }
                else
                {
                    signalInstance = m_ECUNetworkData.GetElement(signalInstanceId);
                }
                // Reused instances are added too, so the caller can attach them to the current
                // port.
                SignalInstancesCollection.Add(signalInstance);
            }

            return SignalInstancesCollection;
        }

        /// <summary>
        /// Scans the given FIBEX XML PDU instance and stores its semantics at the given element of type sinal instance.
        /// </summary>
        /// <param name="XmlFrameTriggering">the xml structure of the frame triggering</param>
        /// <param name="XmlPDUTriggering">the FIBEX XML PDU triggering containing the semantics</param>
        /// <param name="XmlPDUId">the identifier of the FIBEX PDU, replaced by the reference of the PDU triggering if given</param>
        /// <param name="XmlSignalInstance">the FIBEX XML signal instance to explore</param>
        /// <param name="portId">the port identifier of the corresponding port element</param>
        private void ExploreSignalInstance(XmlNode XmlFrameTriggering, XmlNode XmlPDUTriggering, string XmlPDUId, XmlNode XmlSignalInstance, string portId)
        {
            // Same lookup as in ExploreCompleteXmlFrameTriggering. The port must already have a
            // Connector parent with an ECU network parent.
            IElement ecuNetwork = m_ECUNetworkData.GetElement(portId).GetParents(EElementType.Connector)[0].GetParents(EElementType.ECUNetwork)[0];

            if (null != XmlPDUTriggering)
            {
                XmlNode XmlPDURef2 = XmlPDUTriggering.SelectSingleNode("./fx:PDU-REF", m_XmlNamespaceManager);
                // When a PDU triggering is given, its PDU-REF overrides the passed PDU id.
                // Everything below then works on the triggered PDU.
                XmlPDUId = XmlPDURef2.Attributes["ID-REF"].InnerText.Trim();
            }

            // The signal instance must sit inside the PDU being explored, two levels up through
            // SIGNAL-INSTANCES. A mismatch means the frame references a signal outside its PDU and
            // aborts the import.
            if (0 != XmlSignalInstance.ParentNode.ParentNode.Attributes["ID"].Value.Trim().CompareTo(XmlPDUId))
            {
                String frameId = XmlFrameTriggering.Attributes["ID"].InnerText.Trim();
                String signalId = XmlSignalInstance.Attributes["ID"].InnerText.Trim();
                m_SendMessage(MessageIDList.IMPORT0877, MessagePriority.High, this, frameId, signalId, portId);
                throw new InvalidDataException();
            }

            IList<IElementSuperUser> SignalInstancesCollection = GetSignalInstances(XmlFrameTriggering, XmlPDUId, XmlSignalInstance);

            IList<IElementSuperUser> logicalPDUs = this.GetPDUs(XmlFrameTriggering, XmlPDUId, out IList<IElementSuperUser> FrameCouplingPDUs, false);
            // if not null a new check has to be applied
            if (null != XmlPDUTriggering)
            {
                // we have to make sure that the PDU referenced by the signal is also sent by the channel
                if (FrameCouplingPDUs.Count > 0)
                {
                    foreach (IElementSuperUser pdu in FrameCouplingPDUs)
                    {
                        ExploreXmlPDUTriggering(XmlPDUTriggering, pdu, ecuNetwork);
                    }
                }
                else
                {
                    foreach (IElementSuperUser pdu in logicalPDUs)
                    {
                        ExploreXmlPDUTriggering(XmlPDUTriggering, pdu, ecuNetwork);
                    }
                }
            }

            IList<IElementSuperUser> framesCollection = GetFrames(XmlFrameTriggering);

            // connect port element with extracted elements if exist
            if (null != portId)
            {
                foreach (IElementSuperUser element in logicalPDUs)
                {
                    IElement frame = (IElement)element;
                    // Each Contains check keeps the port from receiving the same PDU, LPDU or
                    // signal instance twice across repeated triggerings.
                    if (!m_ECUNetworkData.GetElement(portId).GetChildren(EElementType.PDU).Contains(frame))
                    {
                        m_ECUNetworkData.ConnectElements(portId, frame.Id);
                    }
                }

                foreach (IElementSuperUser element in framesCollection)
                {
                    IElement logicalPDU = (IElement)element;
                    if (!m_ECUNetworkData.GetElement(portId).GetChildren(EElementType.LPDU).Contains(logicalPDU))
                    {
                        m_ECUNetworkData.ConnectElements(portId, logicalPDU.Id);
                    }
                }

                foreach (IElementSuperUser element in SignalInstancesCollection)
                {
                    IElement signalInstance = (IElement)element;
                    if (!m_ECUNetworkData.GetElement(portId).GetChildren(EElementType.SignalInstance).Contains(signalInstance))
                    {
                        m_ECUNetworkData.ConnectElements(portId, signalInstance.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the FIBEX ASAM data type to the DataClay data type.
        /// Unsupported ASAM data types are mapped to a byte field.
        /// </summary>
        /// <param name="ASAMDataType">the data type of the ASAM format</param>
        /// <returns>the corresponding data type in the torneTec format</returns>
        private static EDataTypes ConvertASAMtodSPACEDataType(string ASAMDataType)
        {
            EDataTypes result;
            switch (ASAMDataType.Trim())
            {
                case "A_UINT8":
                    result = EDataTypes.Unsigned8;
                    break;
                case "A_INT8":
                    result = EDataTypes.Signed8;
                    break;
                case "A_UINT16":
                    result = EDataTypes.Unsigned16;
                    break;
                case "A_INT16":
                    result = EDataTypes.Signed16;
                    break;
                case "A_UINT32":
                    result = EDataTypes.Unsigned32;
                    break;
                case "A_INT32":
                    result = EDataTypes.Signed32;
                    break;
                case "A_UINT64":
                    result = EDataTypes.Unsigned64;
                    break;
                case "A_INT64":
                    result = EDataTypes.Signed64;
                    break;
                case "A_FLOAT32":
                    result = EDataTypes.Float;
                    break;
                case "A_FLOAT64":
                    result = EDataTypes.Double;
                    break;
                case "A_ASCIISTRING":
                    result = EDataTypes.AsciiString;
                    break;
                case "A_UNICODE2STRING":
                    // Unicode strings have no dedicated type here and are stored as a byte field.
                    result = EDataTypes.ByteField;
                    break;
                case "A_BYTEFIELD":
                    result = EDataTypes.ByteField;
                    break;
                case "A_BITFIELD":
                    result = EDataTypes.ByteField;
                    break;
                case "OTHER":
                    result = EDataTypes.Other;
                    break;
                // Any unknown ASAM type falls back to a byte field, so conversion never fails.
                default:
                    // unsupported A_UTF8STRING, A_UNICODE2STRING must be converted to A_BYTEFIELD
                    result = EDataTypes.ByteField;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Derives the data type based on the coded bit length.
        /// </summary>
        /// <param name="codedBitLength">the coded bit length</param>
        /// <returns>the data type </returns>
        private static EDataTypes DeriveDataType(int codedBitLength)
        {
            // Lengths above 64 bits keep ByteField as the result.
            EDataTypes results = EDataTypes.ByteField;

            // see coding length http://automotive.arccn.cn/specification/Automotive_Network_Communication_using_ASAMMCD-FlexRay_V2.1.0.pdf - SCHA04 Page 57

            if (codedBitLength <= 8)
            {
                results = EDataTypes.Unsigned8;
            }
            else if (codedBitLength <= 16)
            {
                results = EDataTypes.Unsigned16;
            }
            else if (codedBitLength <= 32)
            {
                results = EDataTypes.Unsigned32;
            }
            else if (codedBitLength <= 64)
            {
                results = EDataTypes.Unsigned64;
            }

            return results;
        }

        #endregion Private Methods
    }
}
