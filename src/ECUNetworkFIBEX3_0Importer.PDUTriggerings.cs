/*
 * Reads FIBEX 3.0 PDU data into the ECU network element model: how a PDU triggering is timed, what
 * a PDU contains, and how a multiplexed PDU splits into sub-PDUs. GetMultiplexedPDU is the main
 * path. It looks up the PDU's XML in m_PDUDictionary and resolves the frames of the frame
 * triggering. For each frame it creates or reuses a Frame element for the PDU, a layout that
 * places the PDU in the frame, and a MultiplexerDivision, then collects sub-PDUs through
 * GetSubPDU. ExploreXmlPDU fills content type and length when a PDU element is first created. All
 * methods share m_XmlNamespaceManager, m_formatProvider, m_ECUNetworkData and the reusable
 * m_StringBld buffer.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;


namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        #region Methods

        #region ExploreXml

        /// <summary>
        /// Sets the triggering type and triggering id of a frame or sub-PDU from one PDU-TRIGGERING
        /// node. The type starts as Static or Event, depending on the slot. Cyclic timing changes a
        /// non-static type to Periodic. Debounce timing then changes Periodic to Mixed and any
        /// other non-static type to Event. Both results are written to parameters whose names carry
        /// a channel suffix.
        /// </summary>
        private void ExploreXmlPDUTriggering(XmlNode XmlPDUTriggering, IElementSuperUser frame, IElement cluster)
        {
            EFrameTriggeringType FrameTriggeringType;
            XmlNodeList Timings, DebounceTimings;
            // The triggering's ID attribute is used in the warnings below and is stored as the
            // triggering id. A node without an ID attribute throws NullReferenceException here.
            string FlexrayFrameId = XmlPDUTriggering.Attributes["ID"].Value.Trim();
            uint SlotId;
            // A sub-PDU has no slot of its own. Its slot is read from the first Frame parent of
            // its first MultiplexerDivision parent, so an empty parent list throws.
            if (frame.Type == EElementType.SubPDU)
            {
                SlotId = Convert.ToUInt32(frame.GetParents(EElementType.MultiplexerDivision)[0].GetParents(EElementType.Frame)[0].GetParameter("SlotId").Value);
            }
            else
            {
                SlotId = Convert.ToUInt32(frame.GetParameter("SlotId").Value);
            }
            // The comparison is inclusive. With gNumberOfStaticSlots = 60, slot 60 is Static and
            // slot 61 starts as Event.
            if (SlotId <= Convert.ToUInt32(cluster.GetParameter("gNumberOfStaticSlots").Value, m_formatProvider))
            {
                FrameTriggeringType = EFrameTriggeringType.Static;
            }
            else
            {
                FrameTriggeringType = EFrameTriggeringType.Event;
            }
            string ChannelID;
            // The PDU triggering sits two levels below its frame triggering element, and
            // GetChannel resolves the channel from that element.
            XmlNode FrameTriggering = XmlPDUTriggering.ParentNode.ParentNode;
            IElementSuperUser Channel = GetChannel((IElementSuperUser)cluster, FrameTriggering);
            // This matches only when the parameter holds the char 'B'. Channel B then gets the
            // suffix "Ch2", so its values are kept in separate parameters. Every other channel
            // uses the unsuffixed names.
            if (Channel.GetParameter("FlexRayChannelName").Value.Equals('B'))
            {
                ChannelID = "Ch2";
            }
            else
            {
                ChannelID = "";
            }
            // Only the repeating time range of a cyclic timing counts. More than one range only
            // produces a warning, and all ranges are still passed on.
            Timings = XmlPDUTriggering.SelectNodes("./fx:TIMINGS/fx:CYCLIC-TIMING/fx:REPEATING-TIME-RANGE", m_XmlNamespaceManager);
            if (Timings.Count > 0)
            {
                if(Timings.Count > 1)
                    m_SendMessage(MessageIDList.ECUNetwork_CyclicTiming_ToMany, MessagePriority.Warning, this,
                                    new object[]{
                                                    "CYCLIC-TIMING",
                                                    FlexrayFrameId
                                                });
                // A static-slot frame stays Static even when it has cyclic timing.
                if (FrameTriggeringType != EFrameTriggeringType.Static)
                {
                    FrameTriggeringType = EFrameTriggeringType.Periodic;
                }
                ExploreTimingValueAndTolerance(Timings, frame, "RepeatingTimeRange", ChannelID);

            }
            // The same "too many" message id serves both timing kinds; the first argument names
            // which kind it was.
            DebounceTimings = XmlPDUTriggering.SelectNodes("./fx:TIMINGS/fx:EVENT-CONTROLLED-TIMING/fx:DEBOUNCE-TIME-RANGE", m_XmlNamespaceManager);
            if (DebounceTimings.Count > 0)
            {
                if (DebounceTimings.Count > 1)
                    m_SendMessage(MessageIDList.ECUNetwork_CyclicTiming_ToMany, MessagePriority.Warning, this,
                                    new object[]{ 
                                                    "EVENT-CONTROLLED-TIMING",
                                                    FlexrayFrameId
                                                });
                // A static frame with event timing is only warned about and keeps its Static type.
                // The same holds for the sub-PDU case below.
                if (FrameTriggeringType == EFrameTriggeringType.Static && frame.Type == EElementType.Frame)
                {
                    m_SendMessage(MessageIDList.ECUNetwork_StaticFrameWithEventTiming, MessagePriority.Warning, this,
                                    new object[]{ 
                                                    frame.GetParameter("FibexId").Value.ToString() // FrameId
                                                });

                }
                if (FrameTriggeringType == EFrameTriggeringType.Static && frame.Type == EElementType.SubPDU)
                {
                    m_SendMessage(MessageIDList.ECUNetwork_StaticSubframeWithEventTiming, MessagePriority.Warning, this,
                                    new object[]{
                                                    frame.GetParameter("FibexId").Value.ToString() // FrameId
                                                });

                }

                // Worked trace for slot 61 with both timings: Event, then Periodic after the
                // cyclic timing, then Mixed here. With debounce timing only, the type stays Event.
                if (FrameTriggeringType == EFrameTriggeringType.Periodic)
                {
                    FrameTriggeringType = EFrameTriggeringType.Mixed;
                }
                else if (FrameTriggeringType != EFrameTriggeringType.Static)
                {
                    FrameTriggeringType = EFrameTriggeringType.Event;
                }
                ExploreTimingValueAndTolerance(DebounceTimings, frame, "DebounceTimeRange", ChannelID);
            }

            // Parameter names are the base name plus the channel suffix, for example
            // "FrameTriggeringTypeCh2" on channel B.
            StringBuilder TempParameterName = new StringBuilder();
            TempParameterName.Append("FrameTriggeringType");
            TempParameterName.Append(ChannelID);
            frame.GetParameter(TempParameterName.ToString()).Value = FrameTriggeringType;
            TempParameterName.Length = 0;
            TempParameterName.Append("FrameTriggeringId");
            TempParameterName.Append(ChannelID);
            // The type is overwritten on every call, but the id is set only while still null. The
            // first triggering seen for a frame and channel keeps its id.
            if (frame.GetParameter(TempParameterName.ToString()).Value == null)
                frame.GetParameter(TempParameterName.ToString()).Value = FlexrayFrameId;
        }
        #endregion ExploreXml

        #region KMatrixCreation

        /// <summary>
        /// Only the PDU id, slot and channel enter the id. For example, "P1", 5, "ChA" gives
        /// "P1_5_ChA". The base cycle and cycle repetition arguments do not appear in the result.
        /// </summary>
        private static string ElementFrameIdBuilder(string xmlFrameId, int FrameSlotId, int FrameBaseCycle, int FrameCycleRepetition, string ChannelId)
        {
            string TempFrameId = xmlFrameId + "_" + FrameSlotId
                                     + "_" + ChannelId;
            return TempFrameId;
        }

        /// <summary>
        /// Adds FIBEX specific PDU details to the element procedure.
        /// </summary>
        /// <param name="XmlPDU">[IN] XmlNode to the PDU</param>
        /// <param name="frame">[OUT] Corresponding Frame (Element Object)</param>
        private void ExploreXmlPDU(XmlNode XmlPDU, IElementSuperUser frame)
        {
            // Common details are read from the PDU's first child node, so their element must come
            // first in the PDU.
            ExploreXmlCommonElementDetails(XmlPDU.FirstChild, frame);
            string ContentType;
            string pduLength;
            // Frames and sub-PDUs use different parameter names for the same content type and
            // length values.
            if (frame.Type == EElementType.Frame)
            {
                ContentType = "FrameContentType";
                pduLength = "PayloadLength";
            }
            else
            {
                ContentType = "SubPDUContentType";
                pduLength = "Length";
            }
            XmlNode typePDU = XmlPDU.SelectSingleNode("./fx:PDU-TYPE", m_XmlNamespaceManager);
            // The PDU-TYPE text is trimmed and compared case-sensitively. Any unlisted value maps
            // to NotConfigured, and a missing PDU-TYPE element throws on InnerText.
            switch (typePDU.InnerText.Trim())
            {
                case "APPLICATION":
                    frame.GetParameter(ContentType).Value = EFrameContentType.Application;
                    break;
                case "TPL":
                    frame.GetParameter(ContentType).Value = EFrameContentType.TransportProtocolLayer;
                    break;
                case "NM":
                    frame.GetParameter(ContentType).Value = EFrameContentType.NetworkManagement;
                    break;
                case "XCP_PRE_CONFIGURED":
                    frame.GetParameter(ContentType).Value = EFrameContentType.XCP_PreConfigured;
                    break;
                case "XCP_RUNTIME_CONFIGURED":
                    frame.GetParameter(ContentType).Value = EFrameContentType.XCP_RunTimeConfigured;
                    break;
                case "OTHER":
                    frame.GetParameter(ContentType).Value = EFrameContentType.Other;
                    break;
                case "SERVICE":
                    frame.GetParameter(ContentType).Value = EFrameContentType.Service;
                    break;
                case "BAP":
                    frame.GetParameter(ContentType).Value = EFrameContentType.UDS_OnFlexRay;
                    break;
                default:
                    frame.GetParameter(ContentType).Value = EFrameContentType.NotConfigured;
                    break;
            }
            XmlNode length = XmlPDU.SelectSingleNode("./fx:BYTE-LENGTH", m_XmlNamespaceManager);
            // BYTE-LENGTH is required; a missing element throws. The text is parsed with
            // m_formatProvider.
            frame.GetParameter(pduLength).Value = Convert.ToInt32(length.InnerText.Trim(), m_formatProvider);
            // 254 bytes passes. 255 reports an error with the PDU's FibexId and aborts the import
            // with InvalidDataException.
            if (Convert.ToInt32(frame.GetParameter(pduLength).Value, m_formatProvider) > 254) // 254 bytes = max HW Buffer Value
            {
                m_SendMessage(MessageIDList.ECUNetwork_SizeOutOfRange, MessagePriority.Error, this,
                                            new object[]{
                                                    frame.GetParameter("FibexId").Value.ToString() // FrameId
                                                });
                throw new InvalidDataException();
            }
            if (frame.Type == EElementType.SubPDU)
            {
                // The limit above is checked on bytes, before the conversion. A sub-PDU of 8 bytes
                // is then stored as 64 bits.
                frame.GetParameter(pduLength).Value = Convert.ToInt32(frame.GetParameter(pduLength).Value, m_formatProvider) * 8; //PDU length is in byte for static PDU and in bit for SubPDU
            }
        }

        /// <summary>
        /// Returns one Frame element per frame that the frame triggering resolves to, for a PDU
        /// with a multiplexer. The out list collects the sub-PDUs found. If subPDUId is null, every
        /// sub-PDU is taken; otherwise only the one with that id. A PDU without a MULTIPLEXER gives
        /// two empty lists.
        /// </summary>
        private IList<IElementSuperUser> GetMultiplexedPDU(XmlNode XmlFrameTriggering, String XmlPDUId, String subPDUId, out IList<IElementSuperUser> subPDUs, bool ExploreSignalInstances)
        {
            XmlNodeList XmlMultiplexers;
            IList<IElementSuperUser> MultiplexedPDUs = new List<IElementSuperUser>();
            subPDUs = new List<IElementSuperUser>();
            XmlNode XmlPDU;
            // An unresolved PDU reference is reported and aborts the import.
            if (!m_PDUDictionary.TryGetValue(XmlPDUId, out XmlPDU))
            {
                m_SendMessage(MessageIDList.ECUNetwork_ReferenceError, MessagePriority.Error, this, null);
                throw new InvalidDataException();
            }
            IList<IElementSuperUser> Frames = GetFrames(XmlFrameTriggering);
            XmlMultiplexers = XmlPDU.SelectNodes("./fx:MULTIPLEXER", m_XmlNamespaceManager); ;
            if (XmlMultiplexers.Count > 0)
            {
                // Only one MULTIPLEXER per PDU is supported; more than one aborts with an error.
                if (XmlMultiplexers.Count > 1)
                {
                    m_SendMessage(MessageIDList.ECUNetwork_MMultiplexers, MessagePriority.Error, this,
                                    new object[]{ 
                                                    XmlPDUId                        //FlexrayFrameId
                                                });
                    throw new InvalidDataException();
                }
                foreach (IElement F in Frames)
                {
                    int SlotId;
                    int FrameBaseCycle;
                    int FrameCycleRepetition;
                    SlotId = Convert.ToInt32(F.GetParameter("SlotId").Value);
                    FrameBaseCycle = Convert.ToInt32(F.GetParameter("BaseCycle").Value);
                    FrameCycleRepetition = Convert.ToInt32(F.GetParameter("CycleRepetition").Value);
                    XmlNode XmlFrameNameAccess;
                    // The variable first holds the FRAME-REF node. The dictionary lookup then
                    // replaces it with the referenced frame's XML.
                    XmlFrameNameAccess = XmlFrameTriggering.SelectSingleNode("./fx:FRAME-REF", m_XmlNamespaceManager);
                    string FrameIdentifier = XmlFrameNameAccess.Attributes["ID-REF"].InnerText.Trim();

                    if (!m_FrameDictionary.TryGetValue(FrameIdentifier, out XmlFrameNameAccess))
                    {
                        m_SendMessage(MessageIDList.ECUNetwork_ReferenceError, MessagePriority.Error, this, null);
                        throw new InvalidDataException();
                    }

                    m_StringBld.Length = 0;
                    // This XPath finds the PDU-INSTANCE references in that frame whose
                    // whitespace-normalized ID-REF equals this PDU's id. They are used only for
                    // the layout position data below.
                    m_StringBld.Append("./fx:PDU-INSTANCES/fx:PDU-INSTANCE/fx:PDU-REF[normalize-space(@ID-REF) = '");
                    m_StringBld.Append(XmlPDUId);
                    m_StringBld.Append("']");
                    string FrameAccessName = m_StringBld.ToString();
                    XmlNodeList XmlPDUInstances = XmlFrameNameAccess.SelectNodes(FrameAccessName, m_XmlNamespaceManager);
                    var Clusters = m_ECUNetworkData.GetElements(EElementType.Cluster);
                    // The channel is resolved against the first cluster of the network data.
                    IElementSuperUser Cluster = Clusters[0];
                    XmlNode FrameTriggering = XmlFrameTriggering.ParentNode.ParentNode;
                    IElementSuperUser Channel = GetChannel(Cluster, FrameTriggering);
                    string ChannelId = GetChannelId(Channel);
                    // The id includes the channel, so the same PDU on channel A and channel B
                    // becomes two separate elements.
                    string FrameId = ElementFrameIdBuilder(XmlPDUId, SlotId, FrameBaseCycle, FrameCycleRepetition, ChannelId);
                    IElementSuperUser PDU = null;
                    // The element is created and filled only once. Later triggerings reuse it and
                    // skip ExploreXmlPDU, so the first values read stay in place.
                    if (!m_ECUNetworkData.ContainsElement(FrameId))
                    {
                        PDU = m_ECUNetworkData.CreateElement(FrameId, EElementType.Frame);
                        PDU.GetParameter("FibexId").Value = XmlPDUId;
                        PDU.GetParameter("SlotId").Value = SlotId;
                        PDU.GetParameter("BaseCycle").Value = FrameBaseCycle;
                        PDU.GetParameter("CycleRepetition").Value = FrameCycleRepetition;
                        ExploreXmlPDU(XmlPDU, PDU);
                    }
                    else PDU = m_ECUNetworkData.GetElement(FrameId);
                    // The link is made only if the PDU is not already a child of the frame, which
                    // avoids duplicate connections.
                    if (!F.GetChildren(EElementType.Frame).Contains((IElement)PDU))
                        m_ECUNetworkData.ConnectElements(F.Id, PDU.Id);
                    //Existinglayout!!
                    UInt32 SimilarFrame = 0;
                    // SimilarFrame ends as 0 when the frame has no layouts, 1 when it has layouts
                    // but none belongs to this PDU, and 2 when one already does. MaxLayoutCount is
                    // the highest four-digit suffix seen before the loop stops.
                    UInt32 MaxLayoutCount = 0;
                    foreach (IElement Layout in F.GetChildren(EElementType.Layout))
                    {
                        if (SimilarFrame != 2)
                        {
                            SimilarFrame = 1;
                        }
                        UInt32 CurrentLayoutCount;
                        // The last four characters of the layout id are read as its number, for
                        // example "L_0003" gives 3. A non-numeric suffix is skipped.
                        if (UInt32.TryParse(Layout.Id.Substring(Layout.Id.Length - 4), out CurrentLayoutCount))
                        {
                            if (CurrentLayoutCount > MaxLayoutCount)
                            {
                                MaxLayoutCount = CurrentLayoutCount;
                            }
                        }
                        if (Layout.GetParents(EElementType.Frame).Contains((IElement)PDU))
                        {
                            SimilarFrame = 2;
                            // Once a layout of this PDU is found, no new layout is needed, so the
                            // scan ends.
                            break;
                        }
                    }
                    // A new layout is made only when the frame already has layouts and none of
                    // them belongs to this PDU. It copies the cycle settings of the first layout
                    // and takes that layout's id with the suffix replaced by max + 1. For example,
                    // "L_0001" with max 2 gives "L_0003".
                    if (SimilarFrame == 1)
                    {
                        IElement existingLayout = F.GetChildren(EElementType.Layout)[0];
                        Object FrameBaseCycleLayout = existingLayout.GetParameter("BaseCycle").Value;
                        Object FrameCycleRepetitionLayout = existingLayout.GetParameter("CycleRepetition").Value;
                        string LayoutID = existingLayout.Id;
                        LayoutID = LayoutID.Substring(0, LayoutID.Length - 4);
                        MaxLayoutCount++;
                        LayoutID = LayoutID + MaxLayoutCount.ToString().PadLeft(4, '0');
                        IElementSuperUser Layout = m_ECUNetworkData.CreateElement(LayoutID, EElementType.Layout);
                        Layout.GetParameter("BaseCycle").Value = FrameBaseCycleLayout;
                        Layout.GetParameter("CycleRepetition").Value = FrameCycleRepetitionLayout;
                        m_ECUNetworkData.ConnectElements(PDU.Id, LayoutID);
                        m_ECUNetworkData.ConnectElements(F.Id, LayoutID);
                        // At least one matching PDU-INSTANCE must exist. Its parent element holds
                        // the bit position, byte order and update bit.
                        var xmlBitPosition = XmlPDUInstances[0].ParentNode.SelectSingleNode("./fx:BIT-POSITION", m_XmlNamespaceManager);
                        if (xmlBitPosition != null)
                        {
                            UInt16 BitPosition = Convert.ToUInt16(xmlBitPosition.InnerText.Trim(), m_formatProvider);
                            // Ceiling and floor differ only when the position is not a multiple of
                            // 8. For 12, 12/8 = 1.5 gives 2 and 1, so a warning is sent.
                            if (Math.Ceiling(Convert.ToDouble(BitPosition) / 8) != Math.Floor(Convert.ToDouble(BitPosition) / 8))
                            {
                                m_SendMessage(MessageIDList.ECUNetwork_NotByteAligned, MessagePriority.Warning, this,
                                               new object[]{
                                                                F.GetParameter("FibexId").Value.ToString()
                                                           });
                            }
                            // Convert.ToUInt16 rounds a double to the nearest value, with ties to
                            // even: 12 bits (1.5) gives byte 2, and 20 bits (2.5) gives byte 2.
                            Layout.GetParameter("PDUPosition").Value = Convert.ToUInt16(Convert.ToDouble(BitPosition) / 8);
                            var xmlEndianessIndicator = XmlPDUInstances[0].ParentNode.SelectSingleNode("./fx:IS-HIGH-LOW-BYTE-ORDER", m_XmlNamespaceManager);
                            // Only "true" or "1" means big endian; any other text gives little
                            // endian. A missing element throws on InnerText.
                            if (xmlEndianessIndicator.InnerText.Trim() == "true" || xmlEndianessIndicator.InnerText.Trim() == "1")
                            {
                                Layout.GetParameter("PDUEndianess").Value = EEndianessType.Big;
                            }
                            else
                            {
                                Layout.GetParameter("PDUEndianess").Value = EEndianessType.Little;
                            }
                        }
                        else
                        {
                            // Without a bit position the PDU cannot be placed, so the import
                            // aborts.
                            m_SendMessage(MessageIDList.ECUNetwork_NoBitPosition, MessagePriority.Error, this,
                                            new object[]{
                                                            F.GetParameter("FibexId").Value.ToString() // FrameId
                                                        });
                            throw new InvalidDataException();
                        }
                        var xmlPDUUpdateBitPosition = XmlPDUInstances[0].ParentNode.SelectSingleNode("./fx:PDU-UPDATE-BIT-POSITION", m_XmlNamespaceManager);
                        if (xmlPDUUpdateBitPosition != null)
                        {
                            UInt32 PDUUpdateBitPosition = Convert.ToUInt32(xmlPDUUpdateBitPosition.InnerText.Trim(), m_formatProvider);
                            Layout.GetParameter("PDUUpdateBitPosition").Value = PDUUpdateBitPosition;
                        }
                        else
                        {
                            // -1 marks a PDU instance that has no update bit.
                            Layout.GetParameter("PDUUpdateBitPosition").Value = -1;
                        }
                    }
                    MultiplexedPDUs.Add(PDU);

                    // One MultiplexerDivision exists per switch id, slot and channel, built by
                    // ElementFrameMultiplexerIdBuilder.
                    XmlNode XmlMultiplexer = XmlMultiplexers[0].SelectSingleNode("./fx:SWITCH", m_XmlNamespaceManager);
                    string MultiplexerId = XmlMultiplexer.Attributes["ID"].Value.Trim();
                    string MultiplexerIdentifier = ElementFrameMultiplexerIdBuilder(MultiplexerId, SlotId, FrameBaseCycle, FrameCycleRepetition, ChannelId);
                    IElementSuperUser FrameMultiplexer = null;
                    // The segment lists are filled only when the division is created, so reusing
                    // it does not append duplicates.
                    if (!m_ECUNetworkData.ContainsElement(MultiplexerIdentifier))
                    {
                        FrameMultiplexer = m_ECUNetworkData.CreateElement(MultiplexerIdentifier, EElementType.MultiplexerDivision);
                        FrameMultiplexer.GetParameter("FibexId").Value = MultiplexerId;
                        // BIT-LENGTH is in the ho namespace. ExploreLayoutDetails reads the switch
                        // field's layout from that node.
                        XmlNode bitLengthNode = XmlMultiplexer.SelectSingleNode("./ho:BIT-LENGTH", m_XmlNamespaceManager);
                        ExploreLayoutDetails(bitLengthNode, FrameMultiplexer);
                        //DYNAMIC Segment Position
                        m_StringBld.Length = 0;
                        m_StringBld.Append("./fx:DYNAMIC-PART/fx:SEGMENT-POSITIONS/fx:SEGMENT-POSITION/ho:BIT-LENGTH");
                        XmlNodeList bitLengths = XmlMultiplexers[0].SelectNodes(m_StringBld.ToString(), m_XmlNamespaceManager);
                        // Each segment adds its bit position, length and endianness to three lists
                        // in the same order, so index i describes one segment across all three.
                        // The list parameters must already hold list objects.
                        foreach (XmlNode bitLength in bitLengths)
                        {
                            EEndianessType tempEndianess;
                            UInt32 tempBitLength;
                            UInt32 tempBitPosition;
                            ExploreLayoutDetails(bitLength, FrameMultiplexer, out tempEndianess, out tempBitLength, out tempBitPosition);
                            ((IList<UInt32>)FrameMultiplexer.GetParameter("DynamicSegmentBitPositions").Value).Add(tempBitPosition);
                            ((IList<UInt32>)FrameMultiplexer.GetParameter("DynamicSegmentLengths").Value).Add(tempBitLength);
                            ((IList<EEndianessType>)FrameMultiplexer.GetParameter("DynamicSegmentEndianesses").Value).Add(tempEndianess);
                        }
                        //STATIC Segment Position
                        m_StringBld.Length = 0;
                        m_StringBld.Append("./fx:STATIC-PART/fx:SEGMENT-POSITIONS/fx:SEGMENT-POSITION/ho:BIT-LENGTH");
                        bitLengths = XmlMultiplexers[0].SelectNodes(m_StringBld.ToString(), m_XmlNamespaceManager);
                        foreach (XmlNode bitLength in bitLengths)
                        {
                            EEndianessType tempEndianess;
                            UInt32 tempBitLength;
                            UInt32 tempBitPosition;
                            ExploreLayoutDetails(bitLength, FrameMultiplexer, out tempEndianess, out tempBitLength, out tempBitPosition);
                            ((IList<UInt32>)FrameMultiplexer.GetParameter("StaticSegmentBitPositions").Value).Add(tempBitPosition);
                            ((IList<UInt32>)FrameMultiplexer.GetParameter("StaticSegmentLengths").Value).Add(tempBitLength);
                            ((IList<EEndianessType>)FrameMultiplexer.GetParameter("StaticSegmentEndianesses").Value).Add(tempEndianess);
                        }
                    }
                    else FrameMultiplexer = m_ECUNetworkData.GetElement(MultiplexerIdentifier);

                    // The division is linked under the PDU only once.
                    if (!PDU.GetChildren(EElementType.MultiplexerDivision).Contains((IElement)FrameMultiplexer))
                        m_ECUNetworkData.ConnectElements(PDU.Id, FrameMultiplexer.Id);

                    //DYNAMIC Segments
                    m_StringBld.Length = 0;
                    m_StringBld.Append("./fx:DYNAMIC-PART/fx:SWITCHED-PDU-INSTANCES/fx:SWITCHED-PDU-INSTANCE/fx:PDU-REF");
                    XmlNodeList PDURefs = XmlMultiplexers[0].SelectNodes(m_StringBld.ToString(), m_XmlNamespaceManager);
                    foreach (XmlNode xmlPDURef in PDURefs)
                    {
                        string XmlSubPDUId = xmlPDURef.Attributes["ID-REF"].Value.Trim();
                        // A null subPDUId takes every switched PDU; otherwise only the requested
                        // one is built.
                        if (XmlSubPDUId == subPDUId || subPDUId == null)
                        {
                            IElementSuperUser SubPDU = GetSubPDU(XmlFrameTriggering, XmlSubPDUId, PDU, out string subPduRefId, FrameMultiplexer, ESubPDUType.Dynamic, ExploreSignalInstances);
                            // switchCode 
                            XmlNode xmlSwitchCode = xmlPDURef.NextSibling;
                            SubPDU.GetParameter("SwitchCode").Value = Convert.ToInt32(xmlSwitchCode.InnerText.Trim(), m_formatProvider);
                            subPDUs.Add(SubPDU);
                        }
                    }
                    //STATIC Segments
                    m_StringBld.Length = 0;
                    // Static-part PDUs have no switch code and are built as ESubPDUType.Static.
                    m_StringBld.Append("./fx:STATIC-PART/fx:STATIC-PDU-INSTANCE/fx:PDU-REF");
                    PDURefs = XmlMultiplexers[0].SelectNodes(m_StringBld.ToString(), m_XmlNamespaceManager);
                    foreach (XmlNode xmlPDURef in PDURefs)
                    {
                        string XmlSubPDUId = xmlPDURef.Attributes["ID-REF"].Value.Trim();
                        if (XmlSubPDUId == subPDUId || subPDUId == null)
                        {
                            IElementSuperUser Subframe = GetSubPDU(XmlFrameTriggering, XmlSubPDUId, PDU, out string subPduRefId, FrameMultiplexer, ESubPDUType.Static, ExploreSignalInstances);
                            subPDUs.Add(Subframe);
                        }
                    }
                }
            }
            // When the PDU has a multiplexer, every frame adds its PDU element here, even when the
            // element was reused.
            return MultiplexedPDUs;
        }

        /// <summary>
        /// Retrieves the FlexRay channel (A or B) from the IElement object.
        /// </summary>
        /// <param name="Channel">IElement object of the channel</param>
        /// <returns>String "ChA" or "ChB" for the IElement</returns>
        private string GetChannelId(IElementSuperUser Channel)
        {
            string ChannelId;
            // Only the char 'A' gives "ChA"; any other value, including a missing name, gives
            // "ChB".
            if (Channel.GetParameter("FlexRayChannelName").Value.Equals('A'))
            {
                ChannelId = "ChA";
            }
            else
            {
                ChannelId = "ChB";
            }
            return ChannelId;
        }

        #endregion KMatrix Creation
        #endregion
    }
}
