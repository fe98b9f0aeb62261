/*
 * Validates the FlexRay network model in m_ECUNetworkData after a FIBEX 3.0 document has been
 * read, running a fixed sequence of checks: cluster timing, frame content types, per-frame cycle,
 * slot and bit layout, name uniqueness, signal default values, coding invalid values and physical
 * data types, and key slot ids. Hard errors are reported through m_SendMessage at Severe priority
 * and then thrown as InvalidDataException, so only the first one found is reported. Softer
 * findings are reported at Info priority and repaired in the model: frames and signals are
 * removed, values set to null, flags cleared. CheckValueCorrectness signals rejection by returning
 * null.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;

    /// <summary>
    ///     ECU network importer class for FIBEX 3.0.
    /// </summary>
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Performs post checking after reading the document.
        /// </summary>
        /// <exception cref="InvalidDataException">
        ///     No FlexRay channel is connected to a controller.
        ///     - The cycle must be identical to the sum of StaticSegment, DynamicSegment, NIT and SymbolWindow.
        ///     - Invalid cycle repetition or base cycle of frame.
        ///     - NetworkManagementVectorLength is too big.
        ///     - Invalid slot id.
        ///     - Invalid start bit position of network management vector, segment or signal.
        ///     - Two switches with the same switch code.
        ///     - Two different signals overlap.
        ///     - Names of signals and frames must be unique.
        /// </exception>
        private void PostChecking()
        {
            // Snapshot of the FlexRay frames taken before the content-type pass below calls
            // RemoveFrame; the per-frame loop walks this copy, so it sees the frames as listed at
            // this point.
            IList<IElementSuperUser> esuFrames = new List<IElementSuperUser>(m_ECUNetworkData.GetElements(EElementType.FlexRayFrame));
            IElement eCluster;
            IList<IElement> lstEcuInst;
            IList<IElement> lstStaticSegment;
            IList<IElement> lstDynamicSegment;
            IList<IElement> lstElements;
            // Starts true and is cleared at the first channel with a controller child, so it stays
            // true when no channel has a controller, including when there are no channels at all.
            bool bClusterExisting = true;

            foreach (IElementSuperUser esuChannels in m_ECUNetworkData.GetElements(EElementType.FlexRayChannel))
            {
                IElement eChannel = esuChannels;
                // Only the existence of one controller matters, so the search stops at the first
                // match.
                if (eChannel.GetChildren(EElementType.Controller).Count > 0)
                {
                    bClusterExisting = false;   
                    break;
                }
            }

            // check if a controller is defined for a FlexRay channel
            if (bClusterExisting)
            {
                // Reported as Severe and then thrown, which ends the whole post check; none of the
                // later checks run.
                m_SendMessage(MessageIDList.Importer_ClusterDoesNotExists, MessagePriority.Severe, this, null);
                throw new InvalidDataException();
            }

            // Cluster timing parameters come from the first FlexRayTopology child of the root
            // element; at least one such child is assumed to exist.
            eCluster = m_ECUNetworkData.GetRootElement().GetChildren(EElementType.FlexRayTopology)[0];
            
            // The macrotick turns the slot, minislot, NIT and symbol window counts below into the
            // same unit as gdCycle, so they can be summed and compared with it.
            double dMacrotick = Convert.ToDouble(eCluster.GetParameter("gdMacrotick").Value, m_formatProvider);
            
            // check static segment
            uint uiStaticSlot = (uint)eCluster.GetParameter("gdStaticSlot").Value;
            uint uiStaticSlotCount = (uint)eCluster.GetParameter("gNumberOfStaticSlots").Value;
            // Static segment length is slots times macroticks per slot times the macrotick; for
            // example 60 slots of 40 macroticks with a macrotick of 1.0 give 2400.
            double dStaticSegment = Convert.ToDouble(uiStaticSlotCount * uiStaticSlot * dMacrotick, m_formatProvider);

            // check dynamic segment
            uint uiMinislot = (uint)eCluster.GetParameter("gdMinislot").Value;
            uint uiDynamicSlotCount = (uint)eCluster.GetParameter("gNumberOfMinislots").Value;
            // Dynamic segment length is computed the same way from the minislot count and minislot
            // length; with no minislots it is 0.
            double dDynamicSegment = Convert.ToDouble(uiDynamicSlotCount * uiMinislot * dMacrotick, m_formatProvider);

            // check NIT
            double dNIT = Convert.ToDouble((uint)eCluster.GetParameter("gdNIT").Value * dMacrotick, m_formatProvider);

            // check symbolwindow
            double dSymbolWin = System.Convert.ToDouble((uint)eCluster.GetParameter("gdSymbolWindow").Value * dMacrotick, m_formatProvider);
            // Read by direct unboxing, so gdCycle must be stored as a double, just as the counts
            // above must be stored as uint. The cycle check accepts gdCycle when it equals either
            // the floor or the ceiling of the summed segments: a sum of 4999.6 accepts 4999 or
            // 5000 and rejects 4998, while an integral sum must match exactly.
            double dCycle = (double)eCluster.GetParameter("gdCycle").Value;

            // difference between gdActionPointOffset and gdMinislotActionPointOffset must have the same value as the difference of
            // gdDynamicSegment and NIT. gdActionPointOffset is the starting point of DynamicSegment and gdMinislotActionPointOffset is the starting point of NIT.
            uint uiActionPointOffset = (uint)eCluster.GetParameter("gdActionPointOffset").Value;
            uint uiMinislotActionPointOffset = (uint)eCluster.GetParameter("gdMinislotActionPointOffset").Value;
            uint uiOffset = 0;
            // The offset is taken only when minislots exist and gdActionPointOffset exceeds
            // gdMinislotActionPointOffset; otherwise it stays 0, which also keeps the unsigned
            // subtraction from wrapping. Example: 5 and 2 give 3, while 2 and 5 give 0. The offset
            // joins the sum as this raw difference.
            if (uiDynamicSlotCount > 0 && uiActionPointOffset > uiMinislotActionPointOffset)
            {
                uiOffset = uiActionPointOffset - uiMinislotActionPointOffset;
            }

            // dCycle must have the same value as the sum of StaticSegment, DynamicSegment, NIT, SymbolWin and Offset
            if (dCycle != Math.Floor(dStaticSegment + dDynamicSegment + dNIT + dSymbolWin + uiOffset) && dCycle != Math.Ceiling(dStaticSegment + dDynamicSegment + dNIT + dSymbolWin + uiOffset))
            {
                // Error - 835: Cycle of cluster must be identical to the sum of StaticSegment, DynamicSegment, NIT and SymbolWindow.
                m_SendMessage(MessageIDList.Importer_CycleOfClusterIncorrect, MessagePriority.Severe, this, null);
                // A cycle mismatch is Severe, so no frame or signal checks run afterwards.
                throw new InvalidDataException();
            }

            // check whether the incorrect value of DataType is set if FrameContentType is set to NM or TOKEN
            foreach (IElementSuperUser esuTmp in new List<IElementSuperUser>(m_ECUNetworkData.GetElements(EElementType.FlexRayFrame)))
            {
                IElement eTmp = esuTmp;
                // NM-vector and token frames are not treated as errors: each is reported at Info
                // priority with its FibexId and removed from the model, while frames of all other
                // content types are kept.
                if ((EFrameContentType)eTmp.GetParameter("FrameContentType").Value == EFrameContentType.NmVector || (EFrameContentType)eTmp.GetParameter("FrameContentType").Value == EFrameContentType.Token)
                {
                    m_SendMessage(MessageIDList.Importer_IncorrectDataTypeContentNmVectorOrToken, MessagePriority.Info, this, eTmp.GetParameter("FibexId").Value.ToString());
                    RemoveFrame(eTmp);                    
                }
            }

            // Per-frame checks run over the snapshot from the top of the method; the first
            // violation throws, so later frames are not examined.
            for (int i = 0; i < esuFrames.Count; i++)
            {
                IElement eFrame = esuFrames[i];

                // get the payload length
                uint uiPayloadLength = Convert.ToUInt32(eFrame.GetParameter("PayloadLength").Value, m_formatProvider);

                // get the frame triggering type
                EFrameTriggeringType efFrameTriggeringType = (EFrameTriggeringType)eFrame.GetParameter("FrameTriggeringType").Value;

                // get the slot id
                int iSlotId = Convert.ToInt32(eFrame.GetParameter("SlotId").Value, m_formatProvider);

                // Each frame triggering of the frame is checked on its own, and one bad triggering
                // rejects the whole import.
                foreach (IElement eFrameChannel in eFrame.GetChildren(EElementType.FlexRayFrameTriggering))
                {
                    int i_cycleRepetition = Convert.ToInt32(eFrameChannel.GetParameter("CycleRepetition").Value, m_formatProvider);
                    int i_baseCycle = Convert.ToInt32(eFrameChannel.GetParameter("BaseCycle").Value, m_formatProvider);

                    // Only powers of two from 1 to 64 are accepted as cycle repetition; 0, 3 or
                    // 128 are rejected.
                    if (i_cycleRepetition != 1 && i_cycleRepetition != 2 && i_cycleRepetition != 4 && i_cycleRepetition != 8 && i_cycleRepetition != 16
                        && i_cycleRepetition != 32 && i_cycleRepetition != 64)
                    {
                        m_SendMessage(MessageIDList.Importer_CycleRepetitionNotIn0124N64, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                        throw new InvalidDataException();
                    }

                    // The base cycle must lie below the repetition: with a repetition of 4 the
                    // base may be 0 to 3, and 4 is rejected. This case reports the same message id
                    // as the repetition check.
                    if (i_baseCycle >= i_cycleRepetition)
                    {
                        m_SendMessage(MessageIDList.Importer_CycleRepetitionNotIn0124N64, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                        throw new InvalidDataException();
                    }
                }

                // check the slot id
                if (efFrameTriggeringType == EFrameTriggeringType.StaticFrame)
                {
                    // Static frames need a slot from 1 to gNumberOfStaticSlots. Comparing int with
                    // uint promotes both to long, so a negative slot id is caught by the lower
                    // bound instead of wrapping. With 60 static slots, slots 0 and 61 are
                    // rejected.
                    if (iSlotId > uiStaticSlotCount || iSlotId < 1)
                    {
                        m_SendMessage(MessageIDList.Importer_InvalidSlotIdStaticFrame, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                        throw new InvalidDataException();
                    }
                }
                else if (iSlotId > (uiStaticSlotCount + uiDynamicSlotCount))
                {
                    // Frames of every other triggering type are checked only against static slots
                    // plus minislots: with 60 static slots and 200 minislots, slot 260 passes and
                    // 261 fails. No lower bound applies here.
                    m_SendMessage(MessageIDList.Importer_InvalidSlotIdStaticFrame, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                    throw new InvalidDataException();
                }

                // The network-management layout is read only from the first Ecu child of the
                // frame; any further Ecu children are not examined.
                lstEcuInst = eFrame.GetChildren(EElementType.Ecu);

                if (lstEcuInst.Count > 0)
                {
                    // check NetworkManagementVectorLength
                    uint uiNetMgmtVec = Convert.ToUInt32(lstEcuInst[0].GetParameter("Length").Value, m_formatProvider);
                    // Vector lengths up to 32 are accepted; 33 and above are Severe.
                    if (uiNetMgmtVec > 32)
                    {
                        m_SendMessage(MessageIDList.Importer_NetMgntVectorTooBig, MessagePriority.Severe, this, eFrame.Id);
                        throw new InvalidDataException();
                    }

                    EEndianessType epNmTmp = (EEndianessType)lstEcuInst[0].GetParameter("Endianess").Value;
                    uint uiBitPosition = Convert.ToUInt32(lstEcuInst[0].GetParameter("BitPosition").Value, m_formatProvider);

                    // CorrectStartBitPosition rewrites the start bit from the length and byte
                    // order through the ref argument, and the range test below uses the rewritten
                    // position.
                    CorrectStartBitPosition(ref uiBitPosition, uiNetMgmtVec, epNmTmp);
                    // The item must end inside the payload and start no later than bit 2032.
                    // Example: an 8-byte payload holds 64 bits, so a start of 56 with length 8
                    // ends at 64 and passes, while length 16 ends at 72 and fails. Failures use
                    // the SignalOverlap message id.
                    if ((uiNetMgmtVec + uiBitPosition > uiPayloadLength * 8) || (uiBitPosition > 2032))
                    {
                        m_SendMessage(MessageIDList.Importer_SignalOverlap, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                        throw new InvalidDataException();
                    }

                    #region check whether the static segments overlap
                    // Bit positions, endianness values and lengths of the static segment parts are
                    // three parallel lists read by the same index, so the second and third need at
                    // least as many entries as the positions list.
                    IList<uint> ruiPointList = (IList<uint>)lstEcuInst[0].GetParameter("StaticSegmentBitPositions").Value;
                    IList<EEndianessType> repTypes = (IList<EEndianessType>)lstEcuInst[0].GetParameter("StaticSegmentEndianesses").Value;
                    IList<uint> ruiLengthList = (IList<uint>)lstEcuInst[0].GetParameter("StaticSegmentLengths").Value;

                    // Running total of the static segment part lengths of this frame, used below
                    // as the upper limit for the Length of each StaticSegment sub-PDU.
                    uint uiSegmentLength = 0;

                    for (int j = 0; j < ruiPointList.Count; j++)
                    {
                        uint uiNMSPBitPosition = ruiPointList[j];
                        EEndianessType epNMSPType = repTypes[j];
                        uint uiNMSPLength = ruiLengthList[j];
                        uiSegmentLength += uiNMSPLength;
                        // Each part gets the same start-bit rewrite and the same payload and 2032
                        // bounds as the vector itself.
                        CorrectStartBitPosition(ref uiNMSPBitPosition, uiNMSPLength, epNMSPType);
                        if ((uiNMSPLength + uiNMSPBitPosition > uiPayloadLength * 8) || (uiNMSPBitPosition > 2032))
                        {
                            m_SendMessage(MessageIDList.Importer_SignalOverlap, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                            throw new InvalidDataException();
                        }
                    }

                    #endregion
                    #region check whether the dynamic segments overlap
                    // The list variables are reused for the dynamic segment parts, so the static
                    // lists are no longer reachable after this point.
                    ruiPointList = (IList<uint>)lstEcuInst[0].GetParameter("DynamicSegmentBitPositions").Value;
                    repTypes = (IList<EEndianessType>)lstEcuInst[0].GetParameter("DynamicSegmentEndianesses").Value;
                    ruiLengthList = (IList<uint>)lstEcuInst[0].GetParameter("DynamicSegmentLengths").Value;

                    // Running total of the dynamic segment part lengths, the upper limit for each
                    // DynamicSegment sub-PDU below.
                    uint uiSegmentLength1 = 0;
                    for (int j = 0; j < ruiPointList.Count; j++)
                    {
                        uint uiNMDPBitPosition = ruiPointList[j];
                        EEndianessType epNMDPType = repTypes[j];
                        uint uiNMDPLength = ruiLengthList[j];
                        uiSegmentLength1 += uiNMDPLength;
                        CorrectStartBitPosition(ref uiNMDPBitPosition, uiNMDPLength, epNMDPType);
                        if ((uiNMDPLength + uiNMDPBitPosition > uiPayloadLength * 8) || (uiNMDPBitPosition > 2032))
                        {
                            m_SendMessage(MessageIDList.Importer_SignalOverlap, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                            throw new InvalidDataException();
                        }
                    }
                    #endregion

                    #region check whether segments overlap
                    // Holds every SubPdu child of the Ecu. Each DynamicSegment sub-PDU is compared
                    // with every later one, so two sharing a switch code, such as codes 3, 5 and
                    // 3, reject the import.
                    lstStaticSegment = lstEcuInst[0].GetChildren(EElementType.SubPdu);

                    // The outer loop stops one short of the end because the last sub-PDU has no
                    // later partner to compare with.
                    for (int j = 0; j < lstStaticSegment.Count - 1; j++)
                    {
                        if ((ESubPDUType)lstStaticSegment[j].GetParameter("SubPDUType").Value == ESubPDUType.DynamicSegment)
                        {
                            int iSwitchCode = Convert.ToInt32(lstStaticSegment[j].GetParameter("SwitchCode").Value, m_formatProvider);
                            for (int k = j + 1; k < lstStaticSegment.Count; k++)
                            {
                                if ((ESubPDUType)lstStaticSegment[k].GetParameter("SubPDUType").Value == ESubPDUType.DynamicSegment)
                                {
                                    if (iSwitchCode == Convert.ToInt32(lstStaticSegment[k].GetParameter("SwitchCode").Value, m_formatProvider))
                                    {
                                        m_SendMessage(MessageIDList.Importer_DifferentSegmentsOverlap, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                                        throw new InvalidDataException();
                                    }
                                }
                            }
                        }
                    }

                    // The same SubPdu children are fetched again; each sub-PDU's Length is
                    // compared with the summed part lengths of its own segment type, and sub-PDUs
                    // of other types are skipped.
                    lstDynamicSegment = lstEcuInst[0].GetChildren(EElementType.SubPdu);
                    for (int j = 0; j < lstDynamicSegment.Count; j++)
                    {
                        if ((ESubPDUType)lstDynamicSegment[j].GetParameter("SubPDUType").Value == ESubPDUType.StaticSegment)
                        {
                            uint uiSubPDULength = Convert.ToUInt32(lstDynamicSegment[j].GetParameter("Length").Value, m_formatProvider);
                            // An oversized sub-PDU is only an Info message, and the break in
                            // either branch ends the scan for this frame, so each frame reports at
                            // most one. Example: static parts of 8 and 16 bits sum to 24, so a
                            // static sub-PDU of length 30 is reported.
                            if (uiSubPDULength > uiSegmentLength)
                            {
                                m_SendMessage(MessageIDList.Importer_InvalidPduLength, MessagePriority.Info, this, eFrame.GetParameter("FibexId").Value.ToString());
                                break;
                            }
                        }
                        else if ((ESubPDUType)lstDynamicSegment[j].GetParameter("SubPDUType").Value == ESubPDUType.DynamicSegment)
                        {
                            uint uiSubPDULength = Convert.ToUInt32(lstDynamicSegment[j].GetParameter("Length").Value, m_formatProvider);
                            if (uiSubPDULength > uiSegmentLength1)
                            {
                                m_SendMessage(MessageIDList.Importer_InvalidPduLength, MessagePriority.Info, this, eFrame.GetParameter("FibexId").Value.ToString());
                                break;
                            }
                        }
                    }
                    #endregion
                }

                // Signal instances of the frame are first checked for placement inside the payload
                // and then pairwise for overlap.
                lstElements = eFrame.GetChildren(EElementType.FlexRaySignalInst);
                for (int j = 0; j < lstElements.Count; j++)
                {
                    EEndianessType epSi = (EEndianessType)lstElements[j].GetParameter("Endianess").Value;
                    // The coded bit length comes from the first Coding child of the first
                    // FlexRaySignal parent; the instance itself supplies only position and byte
                    // order.
                    uint uiCodedBitLength = Convert.ToUInt32(lstElements[j].GetParents(EElementType.FlexRaySignal)[0]
                        .GetChildren(EElementType.Coding)[0].GetParameter("CodedBitLength").Value, m_formatProvider);
                    uint siSignalPosition = Convert.ToUInt32(lstElements[j].GetParameter("BitPosition").Value, m_formatProvider);
                    CorrectStartBitPosition(ref siSignalPosition, uiCodedBitLength, epSi);
                    // Same bounds as the network-management items: the signal must end within the
                    // payload bits and start no later than bit 2032.
                    if ((uiCodedBitLength + siSignalPosition > uiPayloadLength * 8) || (siSignalPosition > 2032))
                    {
                        m_SendMessage(MessageIDList.Importer_SignalOverlap, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                        throw new InvalidDataException();
                    }
                    
                    #region check whether the signals overlap
                    // Each pair is compared once, k always after j. A pair is tested only when the
                    // later instance k has no SubPdu parent; CompareSignalsOverlaping decides
                    // whether the two overlap.
                    for (int k = j + 1; k < lstElements.Count; k++)
                    {
                        if (lstElements[k].GetParents(EElementType.SubPdu).Count == 0 && CompareSignalsOverlaping((IElementSuperUser)lstElements[k], (IElementSuperUser)lstElements[j]))
                        {
                            m_SendMessage(MessageIDList.Importer_DifferentSignalsOverlap, MessagePriority.Severe, this, eFrame.GetParameter("FibexId").Value.ToString());
                            throw new InvalidDataException();
                        }
                    }
                    #endregion
                }
            }

            #region signal id of ecu instance must be unique
            // Short names of all FlexRaySignal elements must be pairwise distinct. string.Equals
            // is ordinal and case-sensitive, so "Speed" and "speed" both pass. The Severe message
            // carries no element id.
            IList<IElementSuperUser> lstECUInstances = m_ECUNetworkData.GetElements(EElementType.FlexRaySignal);
            for (int i = 0; i < lstECUInstances.Count; i++)
            {
                string strShortName = ((IElement)lstECUInstances[i]).ShortName;

                for (int j = i + 1; j < lstECUInstances.Count; j++)
                {
                    string strShortNameContained = ((IElement)lstECUInstances[j]).ShortName;
                    if (strShortName.Equals(strShortNameContained))
                    {
                        m_SendMessage(MessageIDList.Importer_NameMustBeUnique, MessagePriority.Severe, this, null);
                        throw new InvalidDataException();
                    }
                }
            }
            #endregion

            #region signal id of non ecu instance must be unique
            // The same pairwise short-name rule is applied to all Frame elements.
            IList<IElementSuperUser> lstOtherElements = m_ECUNetworkData.GetElements(EElementType.Frame);
            for (int i = 0; i < lstOtherElements.Count; i++)
            {
                string strShortName = ((IElement)lstOtherElements[i]).ShortName;

                for (int j = i + 1; j < lstOtherElements.Count; j++)
                {
                    string strShortNameContained = ((IElement)lstOtherElements[j]).ShortName;
                    if (strShortName.Equals(strShortNameContained))
                    {
                        m_SendMessage(MessageIDList.Importer_NameMustBeUnique, MessagePriority.Severe, this, null);
                        throw new InvalidDataException();
                    }
                }
            }
            #endregion

            // check whether the DefaultValue of signal is correct
            IList<IElementSuperUser> lstSignals = new List<IElementSuperUser>(m_ECUNetworkData.GetElements(EElementType.FlexRaySignal));
            // Iterates the copy made on the previous line, so calling RemoveSignal inside the loop
            // leaves the sequence being walked unaffected.
            for (int i = 0; i < lstSignals.Count; i++)
            {
                IElement eSignal = lstSignals[i];
                // Only the first Coding child of a signal supplies its data type and bit length.
                IElement ec = eSignal.GetChildren(EElementType.Coding)[0];
                EDataTypes epDataType = (EDataTypes)ec.GetParameter("CodedDataType").Value;
                
                // remove signals with unknown datatype
                if (epDataType == EDataTypes.unknown)
                {
                    // Signals with an unknown coded type are removed without any message and skip
                    // the default-value check.
                    RemoveSignal(eSignal);
                    continue;
                }

                // A missing default value is allowed and left as it is.
                if (eSignal.GetParameter("CodedDefaultValue").Value == null)
                {
                    continue;
                }

                uint uiCodedBitLength = Convert.ToUInt32(ec.GetParameter("CodedBitLength").Value, m_formatProvider);

                // A null result means the default does not fit the coded type and bit length; the
                // value is cleared and reported at Info priority, and the signal itself is kept.
                if (CheckValueCorrectness(eSignal.GetParameter("CodedDefaultValue").Value.ToString(), epDataType, uiCodedBitLength) == null)
                {
                    eSignal.GetParameter("CodedDefaultValue").Value = null;
                    m_SendMessage(MessageIDList.Importer_InvalidValueRemoved, MessagePriority.Info, this, eSignal.GetParameter("FibexId").Value.ToString());
                }
            }

            // check whether the InvalidValueCorrectness of IElementSuperUser is correct, and update the CalculatedCodedInvalidValue or invalidate the InvalidValueCorrectness
            IList<IElementSuperUser> lstTmpElements = m_ECUNetworkData.GetElements(EElementType.Coding);
            // Every Coding element goes through the invalid-value check only when its
            // InvalidValueCorrectness flag is true, and through the physical-data-type check in
            // every case.
            for (int i = 0; i < lstTmpElements.Count; i++)
            {
                IElementSuperUser eTmpElement = lstTmpElements[i];
                EDataTypes epDataType = (EDataTypes)eTmpElement.GetParameter("CodedDataType").Value;

                // Each failing branch below sets the flag to false and sends one Info message per
                // FlexRaySignal parent, so a coding shared by three signals produces three
                // messages.
                if ((bool)eTmpElement.GetParameter("InvalidValueCorrectness").Value)
                {
                    uint uiCodedBitLength = Convert.ToUInt32(eTmpElement.GetParameter("CodedBitLength").Value, m_formatProvider);

                    // With an unknown coded type there is nothing to check against, so the flag is
                    // cleared with the ChangedAttribute3 message variant.
                    if (epDataType == EDataTypes.unknown)
                    {
                        eTmpElement.GetParameter("InvalidValueCorrectness").Value = false;
                        foreach (IElement eParent in eTmpElement.GetParents(EElementType.FlexRaySignal))
                        {
                            m_SendMessage(MessageIDList.Importer_CorrectnessOfInvalidValueAttributeChanged3, MessagePriority.Info, this, ((IElement)eTmpElement).Id, eParent.ShortName);
                        }
                    }
                    else if (eTmpElement.GetParameter("CodedInvalidValue").Value != null)
                    {
                        // An explicit coded invalid value takes precedence over any conversion;
                        // when accepted, its string form becomes CalculatedCodedInvalidValue.
                        if (CheckValueCorrectness(eTmpElement.GetParameter("CodedInvalidValue").Value.ToString(), epDataType, uiCodedBitLength) == null)
                        {
                            // CodedInvalidValue is incorrect
                            eTmpElement.GetParameter("InvalidValueCorrectness").Value = false;
                            foreach (IElement eParent in eTmpElement.GetParents(EElementType.FlexRaySignal))
                            {
                                m_SendMessage(MessageIDList.Importer_CorrectnessOfInvalidValueAttributeChanged1, MessagePriority.Info, this, eTmpElement.Id, eParent.ShortName);
                            }
                        }
                        else
                        {
                            eTmpElement.GetParameter("CalculatedCodedInvalidValue").Value = eTmpElement.GetParameter("CodedInvalidValue").Value.ToString();
                        }
                    }
                    else if (eTmpElement.GetParameter("CodedToPhysConversionType").Value != null)
                    {
                        ECodedToPhysConversionType eToPhysConversion = (ECodedToPhysConversionType)eTmpElement.GetParameter("CodedToPhysConversionType").Value;
                        // For Linear and Scale conversions the PhysInvalidValue text is checked
                        // against the coded data type and bit length and, when accepted, copied as
                        // a string.
                        if (eToPhysConversion == ECodedToPhysConversionType.Linear || eToPhysConversion == ECodedToPhysConversionType.Scale)
                        {
                            if (CheckValueCorrectness(eTmpElement.GetParameter("PhysInvalidValue").Value.ToString(), epDataType, uiCodedBitLength) == null)
                            {
                                // PhysInvalidValue is incorrect
                                eTmpElement.GetParameter("InvalidValueCorrectness").Value = false;
                                foreach (IElement eParent in eTmpElement.GetParents(EElementType.FlexRaySignal))
                                {
                                    m_SendMessage(MessageIDList.Importer_CorrectnessOfInvalidValueAttributeChanged1, MessagePriority.Info, this, eTmpElement.Id, eParent.ShortName);
                                }
                            }
                            else
                            {
                                eTmpElement.GetParameter("CalculatedCodedInvalidValue").Value = eTmpElement.GetParameter("PhysInvalidValue").Value.ToString();
                            }
                        }
                        else if (eToPhysConversion == ECodedToPhysConversionType.LinearTextTable)
                        {
                            // bError gathers three failure causes: N0 or N1 missing,
                            // CalculateCodedInvalidValueFromPhysicalInvalidValue returning null,
                            // or the calculated value rejected by CheckValueCorrectness.
                            bool bError = false;
                            
                            if (eTmpElement.GetParameter("N0").Value == null || eTmpElement.GetParameter("N1").Value == null)
                            {
                                bError = true;
                            }
                            else
                            {
                                object oCalInvalidValue = CalculateCodedInvalidValueFromPhysicalInvalidValue(eTmpElement);
                                if (oCalInvalidValue == null)
                                {
                                    bError = true;
                                }
                                else
                                {
                                    if (CheckValueCorrectness(oCalInvalidValue.ToString(), epDataType, uiCodedBitLength) == null)
                                    {
                                        bError = true;
                                    }
                                    else
                                    {
                                        // Stores the returned object itself rather than its string
                                        // form, unlike the two other branches.
                                        eTmpElement.GetParameter("CalculatedCodedInvalidValue").Value = oCalInvalidValue;
                                    }
                                }
                            }

                            if (bError)
                            {
                                eTmpElement.GetParameter("InvalidValueCorrectness").Value = false;
                                foreach (IElement eParent in eTmpElement.GetParents(EElementType.FlexRaySignal))
                                {
                                    m_SendMessage(MessageIDList.Importer_CorrectnessOfInvalidValueAttributeChanged1, MessagePriority.Info, this, eTmpElement.Id, eParent.ShortName);
                                }
                            }
                        }
                        else
                        {
                            // Any other conversion type clears the flag with the ChangedAttribute3
                            // message variant.
                            eTmpElement.GetParameter("InvalidValueCorrectness").Value = false;
                            foreach (IElement eParent in eTmpElement.GetParents(EElementType.FlexRaySignal))
                            {
                                m_SendMessage(MessageIDList.Importer_CorrectnessOfInvalidValueAttributeChanged3, MessagePriority.Info, this, eTmpElement.Id, eParent.ShortName);
                            }
                        }
                    }
                    else
                    {
                        // With neither a coded invalid value nor a conversion type there is
                        // nothing to derive from, so the flag is cleared.
                        eTmpElement.GetParameter("InvalidValueCorrectness").Value = false;
                        foreach (IElement eParent in eTmpElement.GetParents(EElementType.FlexRaySignal))
                        {
                            m_SendMessage(MessageIDList.Importer_CorrectnessOfInvalidValueAttributeChanged1, MessagePriority.Info, this, eTmpElement.Id, eParent.ShortName);
                        }
                    }

                    // Cross-check, only while the flag is still true and both physical and coded
                    // invalid values exist: the value calculated from the physical side must
                    // match, by string form, the coded value as returned by CheckValueCorrectness.
                    // A failed calculation or a mismatch, for example "10" against "12", clears
                    // both the flag and CalculatedCodedInvalidValue.
                    if ((bool)eTmpElement.GetParameter("InvalidValueCorrectness").Value && eTmpElement.GetParameter("PhysInvalidValue").Value != null && eTmpElement.GetParameter("CodedInvalidValue").Value != null)
                    {
                        object oCalInvalidValue = CalculateCodedInvalidValueFromPhysicalInvalidValue(eTmpElement);
                        object oCodedInvalidValue = CheckValueCorrectness(eTmpElement.GetParameter("CodedInvalidValue").Value.ToString(), epDataType, uiCodedBitLength);
                        if (oCalInvalidValue == null)
                        {
                            eTmpElement.GetParameter("InvalidValueCorrectness").Value = false;
                            eTmpElement.GetParameter("CalculatedCodedInvalidValue").Value = null;
                            foreach (IElement eParent in eTmpElement.GetParents(EElementType.FlexRaySignal))
                            {
                                m_SendMessage(MessageIDList.Importer_CorrectnessOfInvalidValueAttributeChanged1, MessagePriority.Info, this, eTmpElement.Id, eParent.ShortName);
                            }
                        }
                        else if (oCalInvalidValue.ToString() != oCodedInvalidValue.ToString())
                        {
                            eTmpElement.GetParameter("InvalidValueCorrectness").Value = false;
                            eTmpElement.GetParameter("CalculatedCodedInvalidValue").Value = null;
                            foreach (IElement eParent in eTmpElement.GetParents(EElementType.FlexRaySignal))
                            {
                                m_SendMessage(MessageIDList.Importer_CorrectnessOfInvalidValueAttributeChanged1, MessagePriority.Info, this, eTmpElement.Id, eParent.ShortName);
                            }
                        }
                    }
                }

                #region the validity of PhysicalDataType
                // Reset to false for every coding, so it ends true only when one of the
                // combinations below matches.
                eTmpElement.GetParameter("IsPhysicalDataTypeUsable").Value = false;
                if (eTmpElement.GetParameter("PhysicalDataType").Value != null)
                {
                    double dM0 = 0, dM1;
                    EDataTypes epDType = (EDataTypes)eTmpElement.GetParameter("PhysicalDataType").Value;
                    if (eTmpElement.GetParameter("CodedToPhysConversionType").Value != null)
                    {
                        ECodedToPhysConversionType eToPhysConversion = (ECodedToPhysConversionType)eTmpElement.GetParameter("CodedToPhysConversionType").Value;
                        // Usable combinations: Linear with physical and coded types both integers
                        // or both in f32, f64, digital and utf8; LinearTextTable with both types
                        // integers plus N0 and N1 parsing as floating-point numbers and N1 not
                        // zero. Scale and other conversions never qualify.
                        if (eToPhysConversion == ECodedToPhysConversionType.Linear || eToPhysConversion == ECodedToPhysConversionType.LinearTextTable)
                        {
                            if (eToPhysConversion == ECodedToPhysConversionType.Linear)
                            {
                                // Example: a u16 physical type with an i32 coded type is usable,
                                // while an f32 physical type with a u8 coded type leaves the flag
                                // false.
                                if (epDType == EDataTypes.i16 || epDType == EDataTypes.i32 || epDType == EDataTypes.u16 ||
                                    epDType == EDataTypes.u8 || epDType == EDataTypes.u32 || epDType == EDataTypes.i8 ||
                                    epDType == EDataTypes.i64 || epDType == EDataTypes.u64)
                                {
                                    if (epDataType == EDataTypes.i16 || epDataType == EDataTypes.i32 ||
                                        epDataType == EDataTypes.u16 || epDataType == EDataTypes.u8 || epDataType == EDataTypes.u32 ||
                                        epDataType == EDataTypes.i8 || epDataType == EDataTypes.i64 || epDataType == EDataTypes.u64)
                                    {
                                        eTmpElement.GetParameter("IsPhysicalDataTypeUsable").Value = true;
                                    }
                                }
                                else if ((epDType == EDataTypes.f32 || epDType == EDataTypes.f64 || epDType == EDataTypes.digital ||
                                    epDType == EDataTypes.utf8) && (epDataType == EDataTypes.f32 || epDataType == EDataTypes.f64 ||
                                    epDataType == EDataTypes.digital || epDataType == EDataTypes.utf8))
                                {
                                    eTmpElement.GetParameter("IsPhysicalDataTypeUsable").Value = true;
                                }
                            }
                            else if (eTmpElement.GetParameter("N0").Value != null && eTmpElement.GetParameter("N1").Value != null &&
                                double.TryParse(eTmpElement.GetParameter("N0").Value.ToString(), NumberStyles.Float, m_formatProvider, out dM0) &&
                                double.TryParse(eTmpElement.GetParameter("N1").Value.ToString(), NumberStyles.Float, m_formatProvider, out dM1) && dM1 != 0)
                            {
                                // Reached only after N0 and N1 parsed with m_formatProvider and N1
                                // is non-zero; an N1 of 0 leaves the flag false.
                                if (epDType == EDataTypes.i16 || epDType == EDataTypes.i32 || epDType == EDataTypes.u16 ||
                                    epDType == EDataTypes.u8 || epDType == EDataTypes.u32 || epDType == EDataTypes.i8 ||
                                    epDType == EDataTypes.i64 || epDType == EDataTypes.u64)
                                {
                                    if (epDataType == EDataTypes.i16 || epDataType == EDataTypes.i32 ||
                                        epDataType == EDataTypes.u16 || epDataType == EDataTypes.u8 || epDataType == EDataTypes.u32 ||
                                        epDataType == EDataTypes.i8 || epDataType == EDataTypes.i64 || epDataType == EDataTypes.u64)
                                    {
                                        eTmpElement.GetParameter("IsPhysicalDataTypeUsable").Value = true;
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
            }

            #region check the validity of KeySlotId
            // Key slot checks only send Info messages and never throw.
            IList<IElementSuperUser> lstControllers = m_ECUNetworkData.GetElements(EElementType.Controller);
            for (int i = 0; i < lstControllers.Count; i++)
            {
                if (lstControllers[i].GetParameter("pKeySlotId").Value != null)
                {
                    // Controllers whose key slot is used for startup or sync are compared with
                    // each later controller that does the same, and an equal key slot id reports
                    // that pair once. Convert.ToUInt32 maps null to 0, so a later controller
                    // without pKeySlotId compares as 0.
                    if (Convert.ToBoolean(lstControllers[i].GetParameter("pKeySlotUsedForStartup").Value, m_formatProvider) || Convert.ToBoolean(lstControllers[i].GetParameter("pKeySlotUsedForSync").Value, m_formatProvider))
                    {
                        for (int j = i + 1; j < lstControllers.Count; j++)
                        {
                            if (Convert.ToBoolean(lstControllers[j].GetParameter("pKeySlotUsedForStartup").Value, m_formatProvider) || Convert.ToBoolean(lstControllers[j].GetParameter("pKeySlotUsedForSync").Value, m_formatProvider))
                            {
                                if (Convert.ToUInt32(lstControllers[i].GetParameter("pKeySlotId").Value, m_formatProvider) == Convert.ToUInt32(lstControllers[j].GetParameter("pKeySlotId").Value, m_formatProvider))
                                {
                                    m_SendMessage(MessageIDList.Importer_InvalidKeySlotIdUsedForSync, MessagePriority.Info, this, lstControllers[i].Id, lstControllers[j].Id);
                                }
                            }
                        }
                    }

                    // The key slot id must match the SlotId of at least one frame below the
                    // controller's FlexRayConnector children; the loops keep running after a
                    // match.
                    bool bKeySlotId = false;
                    foreach (IElement eTmpChannel in lstControllers[i].GetChildren(EElementType.FlexRayConnector))
                    {
                        foreach (IElement eTmpT in eTmpChannel.GetChildren(EElementType.FlexRayFrame))
                        {
                            if (Convert.ToInt32(eTmpT.GetParameter("SlotId").Value, null) == Convert.ToInt32(lstControllers[i].GetParameter("pKeySlotId").Value, m_formatProvider))
                            {
                                bKeySlotId = true;
                            }
                        }
                    }

                    if (!bKeySlotId)
                    {
                        m_SendMessage(MessageIDList.Importer_InvalidKeySlotIdUsedForController, MessagePriority.Info, this, lstControllers[i].Id);
                    }
                }
            }
            #endregion

            // show the warning message if a DerivedDataType is used as CodedDataType
            if (m_DerivedCodingDataTypesCount > 0)
            {
                // The derived coding data type count is reported as one Info message carrying the
                // count, and only after all checks above have passed.
                m_SendMessage(MessageIDList.Importer_DerivedCodingDataTypeUsed, MessagePriority.Info, this, m_DerivedCodingDataTypesCount);
            }
        }
    }
}
