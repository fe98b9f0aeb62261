/*
 * Checks imported FlexRay matrix data for conflicting definitions, and marks signals whose frames
 * repeat within a cycle. PostChecking walks every channel and compares each connected frame
 * against the others: identical frames, PDU and update-bit positions, and overlapping signal
 * instances are reported through the SendMessage delegate. Most findings also throw
 * InvalidDataException, which ends the check at the first such finding. It then calls
 * PerformTwoChannelRelevantPostChecks for channel-pair rules. ConfigureInCycleRepeatedSignals is a
 * separate pass that writes InCycleRepeated on signal instances. All methods read and write
 * through one IKMatrixEntities instance and take the first cluster top node as the cluster.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Class to check and correct the imported data
    /// </summary>
    static class PostChecker
    {
        /// <summary>
        /// Fixed culture for every Convert call that takes a provider. It only matters when the
        /// stored value is a string, so parsing does not follow the machine's culture settings.
        /// </summary>
        private static IFormatProvider formatProvider = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// Mirrors a bit position inside its byte, keeping the byte index: the result is p - p%8 +
        /// 7 - p%8. Example: 3 becomes 4 (0 + 7 - 3), 10 becomes 13 (8 + 7 - 2), 15 becomes 8.
        /// Applying it twice gives back the input for non-negative positions.
        /// </summary>
        private static int ConvertSawtoothVSMonotone(int positionToBeConverted)
        {
            // p - (p % 8) is the first bit of the byte; 8 - (p%8 + 1) is the mirrored offset, 7 -
            // p%8.
            int result = positionToBeConverted - (positionToBeConverted % 8) + (8 - ((positionToBeConverted % 8) + 1));
            return result;
        }

        /// <summary>
        /// Converts a signal or update-bit start position in place. Only the endianness decides the
        /// outcome: little endian positions are mirrored within their byte, big endian ones are
        /// left as they are.
        /// </summary>
        private static void CorrectStartBitPosition(ref int positionToBeCorrected, int elementLength, EEndianessType endianes, EBitCountingPolicyType BitCountingPolicy)
        {
            // -1 is the "no position" marker used by the callers, and it must stay -1 so their
            // later != -1 tests still work.
            if (positionToBeCorrected != -1)
            {
                switch (endianes)
                {
                    case EEndianessType.BigEndian:
                        //do not care about bit counting policy for now
                        break;
                    // Example: a little endian start bit 2 becomes 5.
                    case EEndianessType.LittleEndian:
                        positionToBeCorrected = ConvertSawtoothVSMonotone(positionToBeCorrected);
                        break;
                }
            }
        }

        /// <summary>
        /// Converts a PDU or PDU update-bit position in place. The result depends on the cluster
        /// bit counting policy combined with endianness. PDU with little endian, and SimpleCounter
        /// with big endian, mirror the bit within its byte and then move back by length - 1. The
        /// other combinations and other policies leave the value unchanged.
        /// </summary>
        private static void CorrectPDUStartBitPosition(ref int positionToBeCorrected, int elementLength, EEndianessType endianes, EBitCountingPolicyType BitCountingPolicy)
        {
            if (positionToBeCorrected != -1)
            {
                switch (BitCountingPolicy)
                {
                    case EBitCountingPolicyType.PDU:
                        switch (endianes)
                        {
                            case EEndianessType.BigEndian:
                                //do not care about byte counting policy for now
                                break;
                            case EEndianessType.LittleEndian:
                                // Example: position 8 with elementLength 16 mirrors to 15, then 15
                                // - 16 + 1 = 0. With elementLength 1 (update bits) only the
                                // mirroring has an effect.
                                positionToBeCorrected = ConvertSawtoothVSMonotone(positionToBeCorrected) - elementLength + 1;
                                break;
                        }
                        break;
                    case EBitCountingPolicyType.SimpleCounter:
                        switch (endianes)
                        {
                            case EEndianessType.BigEndian:
                                // Same arithmetic as the PDU / little endian case, applied to the
                                // opposite endianness under this policy.
                                positionToBeCorrected = ConvertSawtoothVSMonotone(positionToBeCorrected) - elementLength + 1;
                                break;
                            case EEndianessType.LittleEndian:
                                break;
                        }
                        break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// Returns true when the half-open bit ranges [start, start + length) share at least one
        /// bit. Equal starts go to the else branch and count as overlapping whenever element2Length
        /// &gt; 0. Adding a uint to an int is done in long, so a negative start does not wrap
        /// around.
        /// </summary>
        private static bool CheckOverlapping(int element1StartPosition, uint element1Length, int element2StartPosition, uint element2Length)
        {
            bool overlappingElementsFound = false;

            //Prüfung auf Überlappungen
            if (element1StartPosition < element2StartPosition)
            {
                // Example: start 0 with length 8 against start 8: 0 + 8 > 8 is false, so the
                // ranges only touch. Against start 7 it is true.
                if ((element1StartPosition + element1Length) > element2StartPosition)
                {
                    //Signal 1 und Signal 2 überlappen sich
                    overlappingElementsFound = true;
                }
            }
            else
            {
                // Example: element 2 at start 4 with length 4, element 1 at start 6: 4 + 4 > 6, so
                // they overlap.
                if ((element2StartPosition + element2Length) > element1StartPosition)
                {
                    //Signal 1 und Signal 2 überlappen sich
                    overlappingElementsFound = true;
                }
            }

            return overlappingElementsFound;
        }

        /// <summary>
        /// Runs the frame-level and signal-level checks for every channel, then the channel-pair
        /// checks. Each message is sent before the matching throw, so the caller sees a reason for
        /// each InvalidDataException. The "Figure" findings are only reported, and the loops go on
        /// after them.
        /// </summary>
        public static void PostChecking(SendMessage m_SendMessage, XmlNamespaceManager m_XmlNamespaceManager, IKMatrixEntities kMatrixEntitiesIfc)
        {
            //Initalisierung: Declarationen
            IKMatrixCluster kMatrixClusterIfc = kMatrixEntitiesIfc.Cluster;
            IKMatrixFrame kMatrixFrameIfc = kMatrixEntitiesIfc.Frame;
            IKMatrixElement kMatrixElementIfc = kMatrixEntitiesIfc.Element;
            IKMatrixAbsolutelyScheduledTiming kMatrixAbsolutelyScheduledTimingIfc = kMatrixEntitiesIfc.AbsolutelyScheduledTiming;
            IKMatrixSignalInstance kMatrixSignalInstanceIfc = kMatrixEntitiesIfc.SignalInstance;
            IKMatrixSignal kMatrixSignalIfc = kMatrixEntitiesIfc.Signal;
            IKMatrixCoding kMatrixCodingIfc = kMatrixEntitiesIfc.Coding;

            // First() throws InvalidOperationException if there are no clusters. Only the first
            // cluster's settings are used for every channel below.
            IObjectBase cluster = kMatrixClusterIfc.TopNodes.First();
            EBitCountingPolicyType bitCountingPolicy = kMatrixClusterIfc.Data.BitCountingPolicy.GetValue(cluster).Value;
            // The static slot count splits slot ids into two ranges: ids up to and including this
            // count take the static-length bound below, larger ids take the fixed dynamic bound.
            uint numberOfStaticSlot = Convert.ToUInt32(kMatrixClusterIfc.Data.GNumberOfStaticSlots.GetValue(cluster), formatProvider);
            uint frameLengthStatic = Convert.ToUInt32(kMatrixClusterIfc.Data.GPayloadLengthStatic.GetValue(cluster), formatProvider);
            // Bit-length bound used as the reference length for frames whose slot id lies above
            // the static slot count.
            uint frameLengthDynamicMin = 254;

            #region CheckForDuplicateFrames
            //gehe alle Channels durch (unabhängig von CC)
            IList<IObjectBase> comElementsPerChannel;
            // The frame checks are done per channel, so two frames only collide when both are
            // connected to the same channel through their ports.
            foreach (IObjectBase channel in kMatrixEntitiesIfc.Channel.TopNodes)
            {
                //finde alle angebundenen Elemente für den aktuellen Channel
                comElementsPerChannel = GetComElementsPerChannel(channel, kMatrixEntitiesIfc, kMatrixEntitiesIfc.Frame.TopNodes);

                //**************-----------Abfrage auf multiple Definition
                foreach (IObjectBase frame1 in comElementsPerChannel)
                {
                    // Payload length of this frame. It is multiplied by 8 wherever it is used as a
                    // bit count, in contrast to frame1LengthBit, which is the slot-based bound.
                    uint frameLengthBit1 = Convert.ToUInt32(kMatrixFrameIfc.Data.PayloadLength.GetValue(frame1), formatProvider);
                    uint slotId1 = Convert.ToUInt32(kMatrixFrameIfc.Data.SlotId.GetValue(frame1), formatProvider);
                    int baseCycle1 = Convert.ToInt32(kMatrixFrameIfc.Data.BaseCycle.GetValue(frame1), formatProvider);
                    int cycleRepetition1 = Convert.ToInt32(kMatrixFrameIfc.Data.CycleRepetition.GetValue(frame1), formatProvider);

                    string message1 = kMatrixElementIfc.Data.ShortName.GetValue(frame1);

                    uint frame1LengthBit;
                    // Example: with 10 static slots and a static payload length of 8, slot 10 gets
                    // 16, and its checks below use 16 * 8 = 128 bits. Slot 11 gets the dynamic
                    // bound instead.
                    if (slotId1 <= numberOfStaticSlot)
                    {
                        frame1LengthBit = 2 * frameLengthStatic;
                    }
                    else
                    {
                        frame1LengthBit = frameLengthDynamicMin;
                    }

                    // Every ordered pair is visited, so a conflict between frames A and B is met
                    // again as B against A. The first one met throws.
                    foreach (IObjectBase frame2 in comElementsPerChannel)
                    {
                        if (!object.ReferenceEquals(frame1, frame2))
                        {
                            uint slotId2 = Convert.ToUInt32(kMatrixFrameIfc.Data.SlotId.GetValue(frame2), formatProvider);
                            int baseCycle2 = Convert.ToInt32(kMatrixFrameIfc.Data.BaseCycle.GetValue(frame2), formatProvider);
                            int cycleRepetition2 = Convert.ToInt32(kMatrixFrameIfc.Data.CycleRepetition.GetValue(frame2), formatProvider);
                            // Frame 1's cycle values are read again for each frame 2 because the
                            // timing loop below overwrites baseCycle1 and cycleRepetition1.
                            // Without this, the duplicate test would compare against a timing's
                            // values.
                            baseCycle1 = Convert.ToInt32(kMatrixFrameIfc.Data.BaseCycle.GetValue(frame1), formatProvider);
                            cycleRepetition1 = Convert.ToInt32(kMatrixFrameIfc.Data.CycleRepetition.GetValue(frame1), formatProvider);

                            string message2 = kMatrixElementIfc.Data.ShortName.GetValue(frame2);

                            // Frames count as duplicates only when short name, slot id, base cycle
                            // and cycle repetition all match.
                            if (message1.Equals(message2)                                               //Account-Name auf gleiche Frame-Name --> Vergleich muss über den Account-Namen erfolgen, weil Wildcards ansonsten nicht abgefangen werden können
                                && (slotId1 == slotId2)                                                 //slot-Id der Botschaft
                                && (baseCycle1 == baseCycle2)
                                && (cycleRepetition1 == cycleRepetition2)) 
                            {
                                // Reports frame 1's short name, then aborts the whole check.
                                m_SendMessage(MessageIDList.EnumErrorImportKMatrix_WARNING_NotUniqueFrameDefinitionForFrame, MessagePriority.EnumErrorImportKMatrix_WARNING_NotUniqueFrameDefinitionForFrame, null, message1);     //ERROR
                                throw new InvalidDataException();
                            }
                            // Frames in the same slot are then compared PDU by PDU through their
                            // absolutely scheduled timings, whether or not their cycles match.
                            if ((slotId1 == slotId2)    //slot-Id der Botschaft
                                )
                            {
                                foreach (IObjectBase relation2 in kMatrixFrameIfc.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame1))
                                {
                                    // These per-timing cycle values replace the frame-level ones
                                    // for the cycle comparison further down.
                                    baseCycle1 = Convert.ToInt32(kMatrixAbsolutelyScheduledTimingIfc.Data.BaseCycle.GetValue(relation2), formatProvider);
                                    cycleRepetition1 = Convert.ToInt32(kMatrixAbsolutelyScheduledTimingIfc.Data.CycleRepetition.GetValue(relation2), formatProvider);
                                    int updateBitPosition1Value;
                                    // A timing without an update-bit position is treated as fatal.
                                    // The position is corrected with length 1 under the cluster's
                                    // counting policy.
                                    int? updateBitPosition1 = kMatrixAbsolutelyScheduledTimingIfc.Data.PDUUpdateBitPosition.GetValue(relation2);
                                    if (updateBitPosition1 != null)
                                    {
                                        updateBitPosition1Value = Convert.ToInt32(kMatrixAbsolutelyScheduledTimingIfc.Data.PDUUpdateBitPosition.GetValue(relation2), formatProvider);
                                        EEndianessType pduEndianness1 = kMatrixAbsolutelyScheduledTimingIfc.Data.PDUEndianess.GetValue(relation2).Value;
                                        CorrectPDUStartBitPosition(ref updateBitPosition1Value, 1, pduEndianness1, bitCountingPolicy);
                                    }
                                    else
                                    {
                                        m_SendMessage(MessageIDList.EnumErrorImportKMatrix_FATAL_NotUniqueFrameDefinitionForPDU, MessagePriority.EnumErrorImportKMatrix_FATAL_NotUniqueFrameDefinitionForPDU, null, kMatrixFrameIfc.Data.FrameTriggeringId.GetValue(frame1));     //WARNING
                                        throw new InvalidDataException();
                                    }

                                    int pduStartBitPosition1Value;
                                    int? pduStartBitPosition1 = kMatrixAbsolutelyScheduledTimingIfc.Data.PDUPosition.GetValue(relation2);
                                    if (pduStartBitPosition1 != null)
                                    {
                                        // PDUPosition is counted in bytes and becomes a bit
                                        // position here before correction. The length passed is
                                        // the payload length times 8, which shifts the position
                                        // under the mirroring policies.
                                        pduStartBitPosition1Value = Convert.ToInt32(kMatrixAbsolutelyScheduledTimingIfc.Data.PDUPosition.GetValue(relation2), formatProvider) * 8;
                                        EEndianessType pduEndianness1 = kMatrixAbsolutelyScheduledTimingIfc.Data.PDUEndianess.GetValue(relation2).Value;
                                        CorrectPDUStartBitPosition(ref pduStartBitPosition1Value, Convert.ToInt32(frameLengthBit1 * 8), pduEndianness1, bitCountingPolicy);
                                    }
                                    else
                                    {
                                        m_SendMessage(MessageIDList.EnumErrorImportKMatrix_FATAL_NotUniqueFrameDefinitionForPDU, MessagePriority.EnumErrorImportKMatrix_FATAL_NotUniqueFrameDefinitionForPDU, null, kMatrixFrameIfc.Data.FrameTriggeringId.GetValue(frame1));     //WARNING
                                        throw new InvalidDataException();
                                    }

                                    //**************-----------IO-Signalüberlappungsprüfung
                                    //**************-----------IO-Signal Super-OK-Kandidat vs. IO-Signal Super-OK-Kandidat
                                    if (!CheckOverlapping(0, frame1LengthBit * 8, pduStartBitPosition1Value, frameLengthBit1 * 8))
                                    {
                                        m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_IOSignalIsNotWithinPDU, MessagePriority.EnumErrorImportKMatrix_ERROR_IOSignalIsNotWithinPDU, null, kMatrixElementIfc.Data.FibexId.GetValue(frame1));       //ERROR
                                        throw new InvalidDataException();
                                    }

                                    //**************-----------UpdateBit Signalüberlappungsprüfung
                                    //**************-----------UpdateBit-Signal Super-OK-Kandidat vs. IO-Signal Super-OK-Kandidat
                                    if (updateBitPosition1Value != -1)
                                    {
                                        if (!CheckOverlapping(0, frame1LengthBit * 8, updateBitPosition1Value, 1))
                                        {
                                            m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_UpdateBitIsNotWithinPDU, MessagePriority.EnumErrorImportKMatrix_ERROR_UpdateBitIsNotWithinPDU, null, kMatrixElementIfc.Data.FibexId.GetValue(frame1));     //ERROR
                                            throw new InvalidDataException();
                                        }

                                        //**************-----------UpdateBit #1 vs. IO-Signal #1
                                        if (CheckOverlapping(pduStartBitPosition1Value, frameLengthBit1 * 8, updateBitPosition1Value, 1))
                                        {
                                            m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithUpdateBit, MessagePriority.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithUpdateBit, null, kMatrixElementIfc.Data.FibexId.GetValue(frame1), kMatrixElementIfc.Data.FibexId.GetValue(frame1));      //ERROR
                                            throw new InvalidDataException();
                                        }
                                    }
                                    // Each timing of frame 1 is compared with each timing of frame
                                    // 2. Frame 2's timing values are read with the same
                                    // null-means-fatal rules as frame 1's.
                                    foreach (IObjectBase relation1 in kMatrixFrameIfc.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame2))
                                    {
                                        baseCycle2 = Convert.ToInt32(kMatrixAbsolutelyScheduledTimingIfc.Data.BaseCycle.GetValue(relation1), formatProvider);
                                        cycleRepetition2 = Convert.ToInt32(kMatrixAbsolutelyScheduledTimingIfc.Data.CycleRepetition.GetValue(relation1), formatProvider);
                                        // Payload length of frame 2, read for every timing, and
                                        // used like frameLengthBit1 as a byte count.
                                        uint frameLengthBit2 = Convert.ToUInt32(kMatrixFrameIfc.Data.PayloadLength.GetValue(frame2), formatProvider);
                                        int updateBitPosition2Value;
                                        int? updateBitPosition2 = kMatrixAbsolutelyScheduledTimingIfc.Data.PDUUpdateBitPosition.GetValue(relation1);
                                        if (updateBitPosition2 != null)
                                        {
                                            updateBitPosition2Value = Convert.ToInt32(kMatrixAbsolutelyScheduledTimingIfc.Data.PDUUpdateBitPosition.GetValue(relation1), formatProvider);
                                            EEndianessType pduEndianness2 = kMatrixAbsolutelyScheduledTimingIfc.Data.PDUEndianess.GetValue(relation1).Value;
                                            CorrectPDUStartBitPosition(ref updateBitPosition2Value, 1, pduEndianness2, bitCountingPolicy);
                                        }
                                        else
                                        {
                                            m_SendMessage(MessageIDList.EnumErrorImportKMatrix_FATAL_NotUniqueFrameDefinitionForPDU, MessagePriority.EnumErrorImportKMatrix_FATAL_NotUniqueFrameDefinitionForPDU, null, kMatrixFrameIfc.Data.FrameTriggeringId.GetValue(frame2));     //WARNING
                                            throw new InvalidDataException();
                                        }

                                        int pduStartBitPosition2Value;
                                        int? pduStartBitPosition2 = kMatrixAbsolutelyScheduledTimingIfc.Data.PDUPosition.GetValue(relation1);
                                        if (pduStartBitPosition2 != null)
                                        {
                                            // Same byte-to-bit step as for frame 1, but this
                                            // Convert call does not pass the fixed culture.
                                            pduStartBitPosition2Value = Convert.ToInt32(kMatrixAbsolutelyScheduledTimingIfc.Data.PDUPosition.GetValue(relation1)) * 8;
                                            EEndianessType pduEndianness2 = kMatrixAbsolutelyScheduledTimingIfc.Data.PDUEndianess.GetValue(relation1).Value;
                                            CorrectPDUStartBitPosition(ref pduStartBitPosition2Value, Convert.ToInt32(frameLengthBit2 * 8), pduEndianness2, bitCountingPolicy);
                                        }
                                        else
                                        {   //WARNING
                                            m_SendMessage(MessageIDList.EnumErrorImportKMatrix_FATAL_NotUniqueFrameDefinitionForPDU, MessagePriority.EnumErrorImportKMatrix_FATAL_NotUniqueFrameDefinitionForPDU, null, kMatrixElementIfc.Data.FibexId.GetValue(frame2));
                                            throw new InvalidDataException();
                                        }

                                        // The base cycle difference is reduced modulo the smaller
                                        // cycle repetition. A result of 0 means both timings are
                                        // taken to share cycles. Example: base cycles 1 and 3 with
                                        // repetitions 4 and 2 give |1 - 3| % 2 = 0, so the bit
                                        // checks run. A repetition of 0 makes % throw
                                        // DivideByZeroException.
                                        int cycleIntervalDifference;
                                        if (cycleRepetition1 > cycleRepetition2)
                                        {
                                            cycleIntervalDifference = Math.Abs(baseCycle1 - baseCycle2) % cycleRepetition2;
                                        }
                                        else
                                        {
                                            cycleIntervalDifference = Math.Abs(baseCycle1 - baseCycle2) % cycleRepetition1;
                                        }

                                        // Timings whose cycles do not meet cannot collide, so the
                                        // bit-level checks are skipped for them.
                                        if (cycleIntervalDifference == 0)
                                        {
                                            //**************-----------Beide UpdateBit-Signale überlappen sich
                                            if (updateBitPosition1Value != -1)
                                            {
                                                // Two single-bit ranges overlap only when both
                                                // update bits sit at the same corrected position.
                                                if (CheckOverlapping(updateBitPosition1Value, 1, updateBitPosition2Value, 1))
                                                {
                                                    m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_UpdateBitIsOverlapping, MessagePriority.EnumErrorImportKMatrix_ERROR_UpdateBitIsOverlapping, null, kMatrixElementIfc.Data.FibexId.GetValue(frame1), kMatrixElementIfc.Data.FibexId.GetValue(frame2));      //ERROR
                                                    throw new InvalidDataException();
                                                }

                                                //**************-----------IO-Signal #2 vs. UpdateBit-Signal #1 überlappen sich
                                                if (updateBitPosition1Value != -1)
                                                {
                                                    if (CheckOverlapping(pduStartBitPosition2Value, frameLengthBit2 * 8, updateBitPosition1Value, 1))
                                                    {
                                                        m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithUpdateBit, MessagePriority.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithUpdateBit, null, kMatrixElementIfc.Data.FibexId.GetValue(frame1), kMatrixElementIfc.Data.FibexId.GetValue(frame2));      //ERROR
                                                        throw new InvalidDataException();
                                                    }
                                                }
                                            }
                                            //**************-----------IO-Signal #1 vs. IO-Signal #2 überlappen sich
                                            if (CheckOverlapping(pduStartBitPosition1Value, frameLengthBit1 * 8, pduStartBitPosition2Value, frameLengthBit2 * 8))
                                            {
                                                m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithIOSignal, MessagePriority.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithIOSignal, null, kMatrixElementIfc.Data.FibexId.GetValue(frame1), kMatrixElementIfc.Data.FibexId.GetValue(frame2));      //ERROR
                                                throw new InvalidDataException();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    //**************-----------CheckIOSignaloverlapping
                    foreach (IObjectBase signalInstance1 in kMatrixFrameIfc.Relations.IsParentOfKMatrixSignalInstance.Children(frame1))
                    {
                        // Signal instance checks run once per frame 1, after all pairwise frame
                        // comparisons. -1 stays in place when no update bit is set.
                        int updateBitPosition1 = -1;

                        // Each signal instance's bit length comes from the coding of its first
                        // parent signal. First() throws InvalidOperationException if either
                        // relation is empty.
                        IObjectBase signal1 = kMatrixSignalInstanceIfc.Relations.IsChildOfKMatrixSignal.Children(signalInstance1).First();
                        IObjectBase coding1 = kMatrixSignalIfc.Relations.IsParentOfKMatrixCoding.Children(signal1).First();

                        uint bitLength1 = Convert.ToUInt32(kMatrixCodingIfc.Data.CodedBitLength.GetValue(coding1), formatProvider);
                        int bitPosition1 = Convert.ToInt32(kMatrixSignalInstanceIfc.Data.BitPosition.GetValue(signalInstance1), formatProvider);
                        EEndianessType endianess1 = kMatrixSignalInstanceIfc.Data.Endianess.GetValue(signalInstance1).Value;

                        // The update bit is optional here, unlike the PDU update bit above. It is
                        // only corrected when present, using the signal's own endianness.
                        int? updateBitPositionSetFrame = kMatrixSignalInstanceIfc.Data.UpdateBitPosition.GetValue(signalInstance1);

                        if (updateBitPositionSetFrame != null)
                        {
                            updateBitPosition1 = Convert.ToInt32(kMatrixSignalInstanceIfc.Data.UpdateBitPosition.GetValue(signalInstance1), formatProvider);

                            CorrectStartBitPosition(ref updateBitPosition1, 1, endianess1, bitCountingPolicy);
                        }

                        // Corrected after the update bit, so both positions are compared in the
                        // same counting scheme. Convert.ToInt32 on a uint throws OverflowException
                        // above int.MaxValue.
                        CorrectStartBitPosition(ref bitPosition1, Convert.ToInt32(bitLength1, formatProvider), endianess1, bitCountingPolicy);

                        #region CheckOverlappingOfElements
                        // Update bits are tested against the frame payload length times 8, not
                        // against the slot-based bound used for PDUs.
                        if (updateBitPosition1 != -1)
                        {
                            //**************-----------Prüfung Frame-Länge
                            if (CheckOverlapping(0, frameLengthBit1 * 8, updateBitPosition1, 1) == false)
                            {
                                // An update bit outside the frame aborts the check. The overlap
                                // with the signal's own bits that follows is only reported.
                                m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_UpdateBitIsNotWithinFrame, MessagePriority.EnumErrorImportKMatrix_ERROR_UpdateBitIsNotWithinFrame, null, kMatrixElementIfc.Data.FibexId.GetValue(signalInstance1), kMatrixElementIfc.Data.FibexId.GetValue(frame1));     //ERROR
                                throw new InvalidDataException();
                            }
                            //**************-----------Prüfung Über-, Unterlappung
                            if (CheckOverlapping(bitPosition1, bitLength1, updateBitPosition1, 1))
                            {
                                m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithUpdateBit_Figure5, MessagePriority.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithUpdateBit_Figure5, null, kMatrixElementIfc.Data.FibexId.GetValue(signalInstance1), kMatrixElementIfc.Data.FibexId.GetValue(signalInstance1), kMatrixElementIfc.Data.FibexId.GetValue(frame1));     //WARNING
                            }
                        }
                        #endregion

                        // Compares every other signal instance of the same frame with signal 1.
                        // Each unordered pair is visited twice, so a finding can be reported once
                        // per ordering.
                        foreach (IObjectBase signalInstance2 in kMatrixFrameIfc.Relations.IsParentOfKMatrixSignalInstance.Children(frame1))
                        {
                            //die beiden verglichenen Signale dürfen nicht gleich sein bzw. der Vergleich eines Signals mit sich selbst wird hiermit ausgeschlossen
                            if (!object.ReferenceEquals(signalInstance1, signalInstance2))
                            {
                                int updateBitPosition2 = -1;

                                IObjectBase signal2 = kMatrixSignalInstanceIfc.Relations.IsChildOfKMatrixSignal.Children(signalInstance2).First();
                                IObjectBase coding2 = kMatrixSignalIfc.Relations.IsParentOfKMatrixCoding.Children(signal2).First();

                                uint bitLength2 = Convert.ToUInt32(kMatrixCodingIfc.Data.CodedBitLength.GetValue(coding2), formatProvider);
                                int bitPosition2 = Convert.ToInt32(kMatrixSignalInstanceIfc.Data.BitPosition.GetValue(signalInstance2), formatProvider);
                                EEndianessType endianess2 = kMatrixSignalInstanceIfc.Data.Endianess.GetValue(signalInstance2).Value;

                                // All signal instances of a frame must share one endianness. One
                                // mismatch aborts the whole check.
                                if (endianess1 != endianess2)
                                {
                                    m_SendMessage(MessageIDList.EnumErrorImportKMatrix_WARNING_MixingStartBitsInFrame, MessagePriority.EnumErrorImportKMatrix_WARNING_MixingStartBitsInFrame, null, message1);   //ERROR
                                    throw new InvalidDataException();
                                }

                                int? updateBitPositionCompareFrame = kMatrixSignalInstanceIfc.Data.UpdateBitPosition.GetValue(signalInstance2);
                                if (updateBitPositionCompareFrame != null)
                                {
                                    updateBitPosition2 = Convert.ToInt32(kMatrixSignalInstanceIfc.Data.UpdateBitPosition.GetValue(signalInstance2), formatProvider);

                                    CorrectStartBitPosition(ref updateBitPosition2, 1, endianess2, bitCountingPolicy);
                                }

                                CorrectStartBitPosition(ref bitPosition2, Convert.ToInt32(bitLength2, formatProvider), endianess2, bitCountingPolicy);

                                #region CheckOverlappingOfElements
                                if (updateBitPosition1 != -1)
                                {
                                    //**************-----------Prüfung Über-, Unterlappung
                                    if (CheckOverlapping(bitPosition2, bitLength2, updateBitPosition1, 1))
                                    {
                                        // Signal 2's data bits may not contain signal 1's update
                                        // bit. This is only reported, and the loop goes on.
                                        m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithUpdateBit_Figure5, MessagePriority.EnumErrorImportKMatrix_ERROR_IOSignalIsOverlappingWithUpdateBit_Figure5, null, kMatrixElementIfc.Data.FibexId.GetValue(signalInstance1), kMatrixElementIfc.Data.FibexId.GetValue(signalInstance2), kMatrixElementIfc.Data.FibexId.GetValue(frame1));     //WARNING
                                    }
                                    //**************-----------Prüfung Über-, Unterlappung von UpdateBit von Signal #2 mit anderem UpdateBit von Signal#1
                                    if (updateBitPosition1 != -1 && updateBitPosition2 != -1)
                                    {
                                        // The outer test already ensures updateBitPosition1 is
                                        // set, so this decides only on signal 2 having an update
                                        // bit. Equal corrected positions are reported.
                                        if (CheckOverlapping(updateBitPosition1, 1, updateBitPosition2, 1))
                                        {
                                            m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_UpdateBitIsOverlappingWithOtherUpdateBit_Figure2, MessagePriority.EnumErrorImportKMatrix_ERROR_UpdateBitIsOverlappingWithOtherUpdateBit_Figure2, null, kMatrixElementIfc.Data.FibexId.GetValue(signalInstance1), kMatrixElementIfc.Data.FibexId.GetValue(signalInstance2), kMatrixElementIfc.Data.FibexId.GetValue(frame1));      //WARNING
                                        }
                                    }
                                }
                                #endregion
                            }
                        }
                    }
                }
            }
            #endregion CheckForDuplicateFrames

            #region PostCheck all busses from channel
            // Tasks for more than two channels:
            // 1. Assignment of all Channels to all Busses /Cluster
            // 2. Search if one Bus / Cluster is defined more than two times!
            // 3. check if all PDus are defined for a signle channel only
            // 4. check if a CommunicationController is attached to an ECU or not
            PerformTwoChannelRelevantPostChecks(m_SendMessage, m_XmlNamespaceManager, kMatrixEntitiesIfc);
            #endregion
        }



        /// <summary>
        /// Runs only when exactly two channels exist. It checks that the pair names two different
        /// FlexRay channels, and that any communication controller on both channels belongs to one
        /// cluster. Errors are collected, each with its own message, and a single
        /// InvalidDataException is thrown at the end.
        /// </summary>
        public static void PerformTwoChannelRelevantPostChecks(SendMessage m_SendMessage, XmlNamespaceManager m_XmlNamespaceManager, IKMatrixEntities kMatrixEntitiesIfc)
        {
            //PerformTwoChannelRelevantPostChecks
            IKMatrixChannel kMatrixChannel = kMatrixEntitiesIfc.Channel;
            // The list is materialised so the count test and index access below read the same
            // snapshot of the top nodes.
            List<IObjectBase> channels = kMatrixChannel.TopNodes.ToList<IObjectBase>();

            // With one, three or more channels, none of these checks run and no error is raised.
            if (channels.Count != 2)
            {
                return;
            }
            else
            {
                // Set by each failing rule instead of throwing at once, so every violation gets
                // reported before the method fails.
                bool isErrorDetected = false;

                // find the same flexray channel in a channel pair
                if (kMatrixChannel.Data.FlexRayChannelName.GetValue(channels[0]).Equals(kMatrixChannel.Data.FlexRayChannelName.GetValue(channels[1])))
                {
                    // both channels are defined the same!!!!
                    m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_SameFrChannelInPair, MessagePriority.EnumErrorImportKMatrix_ERROR_SameFrChannelInPair, null, null);   //ERROR

                    // The channel-name check passes no element name to the message, only null.
                    isErrorDetected = true;
                }

                // a PDUs must be groupped for a given channel only!!!
                //--- Search for all CCs
                // no overlapping of communicaitonController to different channels
                IEnumerable<IObjectBase> ccs = kMatrixEntitiesIfc.CommunicationController.TopNodes;
                // Each communication controller is checked on its own.
                foreach (IObjectBase oneCC in ccs)
                {
                    // Controllers on zero or one channel pass without a check.
                    List<IObjectBase> relatedChannels = kMatrixEntitiesIfc.CommunicationController.Relations.IsChildOfKMatrixChannel.Children(oneCC).ToList<IObjectBase>();
                    if (relatedChannels != null && relatedChannels.Count() > 1)
                    {
                        // ERROR!!! a cc is attached to more than two channel , e.g. C1, C2 and C3??!!
                        if (relatedChannels.Count() > 2)
                        {
                            // NOT ALLOWED
                            isErrorDetected = true;

                            // More than two channels for one controller is an error, and the
                            // cluster comparison is skipped for it.
                            m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_OneCCInThreeChannels, MessagePriority.EnumErrorImportKMatrix_ERROR_OneCCInThreeChannels, null, kMatrixEntitiesIfc.Element.Data.ShortName.GetValue(oneCC));   //ERROR
                        }
                        else
                        {
                            // This is ok!, because the CC is attached to two channels
                            // Only mentioned here for to POST CHECKING demands!
                            IObjectBase clusterForChanel1 = kMatrixChannel.Relations.IsChildOfKMatrixCluster.Children(relatedChannels[0]).First();
                            // First() throws InvalidOperationException when a channel has no
                            // cluster. The != below compares the two cluster objects by reference.
                            IObjectBase clusterForChanel2 = kMatrixChannel.Relations.IsChildOfKMatrixCluster.Children(relatedChannels[1]).First();

                            // here Check for EQUALITY of related Clusters!
                            if (clusterForChanel1 != null && clusterForChanel2 != null &&
                                clusterForChanel1 != clusterForChanel2)
                            {
                                // NOT ALLOWED
                                isErrorDetected = true;

                                // The controller's short name identifies it in the message.
                                m_SendMessage(MessageIDList.EnumErrorImportKMatrix_ERROR_OneCCInDifferentTwoClusters, MessagePriority.EnumErrorImportKMatrix_ERROR_OneCCInDifferentTwoClusters, null, kMatrixEntitiesIfc.Element.Data.ShortName.GetValue(oneCC));   //ERROR
                            }
                        }
                    }
                }

                // Throws only after every controller has been inspected.
                if (isErrorDetected == true)
                {
                    throw new InvalidDataException();
                }
            }
        }

        /// <summary>
        /// Checks each frame triggering (PDU triggering) that are attached to more than one channel if parameter "inCycleRepeated" is set to true 
        /// </summary>
        /// <param name="kMatrixEntitiesIfc"></param>
        public static void ConfigureInCycleRepeatedSignals(IKMatrixEntities kMatrixEntitiesIfc)
        {
            // Per channel of the first cluster, collects the ECUs reachable through the channel's
            // controllers, then the frame triggerings on those ECUs' out ports. Static-segment
            // triggerings that share a FibexId with another static, non-NM, non-SYM triggering get
            // InCycleRepeated = true on all their signal instances.
            IKMatrixECU kMatrixECUIfc = kMatrixEntitiesIfc.ECU;
            IKMatrixCommunicationController kMatrixCommunicationControllerIfc = kMatrixEntitiesIfc.CommunicationController;
            IKMatrixAbstractPort kMatrixAbstractPortIfc = kMatrixEntitiesIfc.AbstractPort;
            IKMatrixFrame kMatrixFrameIfc = kMatrixEntitiesIfc.Frame;
            IDataAccessor<string> fibexId = kMatrixEntitiesIfc.Element.Data.FibexId;
            IObjectBase cluster = kMatrixEntitiesIfc.Cluster.TopNodes.First();
            // .Value throws InvalidOperationException when the static slot count is not set.
            // Unlike in PostChecking, it is read as a typed nullable, not through Convert.
            uint numberOfStaticSlot = kMatrixEntitiesIfc.Cluster.Data.GNumberOfStaticSlots.GetValue(cluster).Value;

            IList<IObjectBase> ecus = new List<IObjectBase>();
            IList<IObjectBase> portFrameTriggerings = new List<IObjectBase>();
            IList<IObjectBase> frameTriggerings = new List<IObjectBase>();
            IList<IObjectBase> repeatedFrameTriggerings = new List<IObjectBase>();

            int slotId;

            // Only channels related to the first cluster are processed. The lists below are reused
            // and cleared per channel or per ECU, so no results carry over.
            foreach (IObjectBase channel in kMatrixEntitiesIfc.Cluster.Relations.IsParentOfKMatrixChannel.Children(cluster))
            {
                //find ECUs to which CommunicationController are attached
                ecus.Clear();
                // An ECU with controllers on this channel is taken only once, because of the
                // Contains test.
                foreach (IObjectBase cc in kMatrixEntitiesIfc.Channel.Relations.IsParentOfKMatrixCommunicationController.Children(channel))
                {
                    foreach (IObjectBase ecu in kMatrixCommunicationControllerIfc.Relations.IsChildOfKMatrixECU.Children(cc))
                    {
                        if (!ecus.Contains(ecu))
                        {
                            ecus.Add(ecu);
                        }
                    }
                }
                //find out ports to which frames are connected
                foreach (IObjectBase ecu in ecus)
                {
                    // Triggerings are gathered per ECU across all its out ports without
                    // duplicates. Repetition is therefore only found within one ECU.
                    portFrameTriggerings.Clear();
                    foreach (IObjectBase outPort in kMatrixECUIfc.Relations.IsParentOfKMatrixOutPort.Children(ecu))
                    {
                        foreach (IObjectBase frameTriggering in kMatrixAbstractPortIfc.Relations.IsParentOfKMatrixFrame.Children(outPort))
                        {
                            if (!portFrameTriggerings.Contains(frameTriggering))
                            {
                                portFrameTriggerings.Add(frameTriggering);
                            }
                        }
                    }

                    //find out frame Triggerings to analyze
                    frameTriggerings.Clear();
                    // frameTriggerings records triggerings already paired, so they are skipped as
                    // frameTriggering1 later. repeatedFrameTriggerings holds the ones that will be
                    // marked.
                    repeatedFrameTriggerings.Clear();
                    // Pairing is quadratic in the number of triggerings per ECU, because each one
                    // is compared with every other.
                    foreach (IObjectBase frameTriggering1 in portFrameTriggerings)
                    {
                        if (!frameTriggerings.Contains(frameTriggering1))
                        {
                            // NM and SYM triggerings are never a starting point for repetition.
                            if (kMatrixFrameIfc.Data.FrameContentType.GetValue(frameTriggering1).Value != EFrameContentType.NM && kMatrixFrameIfc.Data.FrameContentType.GetValue(frameTriggering1).Value != EFrameContentType.SYM)
                            {
                                // Dynamic-segment triggerings (slot id above the static slot
                                // count) are not examined as a starting point.
                                slotId = Convert.ToInt32(kMatrixFrameIfc.Data.SlotId.GetValue(frameTriggering1), formatProvider);
                                if (slotId <= numberOfStaticSlot)
                                {
                                    foreach (IObjectBase frameTriggering2 in portFrameTriggerings)
                                    {
                                        // slotId is overwritten with the partner's slot, and that
                                        // value is the one tested against the static range below.
                                        slotId = Convert.ToInt32(kMatrixFrameIfc.Data.SlotId.GetValue(frameTriggering2), formatProvider);
                                        if ((!object.ReferenceEquals(frameTriggering2, frameTriggering1)) && fibexId.GetValue(frameTriggering1).Equals(fibexId.GetValue(frameTriggering2)))
                                        {
                                            if (slotId <= numberOfStaticSlot)
                                            {
                                                if (kMatrixFrameIfc.Data.FrameContentType.GetValue(frameTriggering2).Value != EFrameContentType.NM && kMatrixFrameIfc.Data.FrameContentType.GetValue(frameTriggering2).Value != EFrameContentType.SYM)
                                                {
                                                    // Both partners are recorded. A third triggering
                                                    // with the same id is added when it is met as a
                                                    // later partner.
                                                    if (!frameTriggerings.Contains(frameTriggering1))
                                                    {
                                                        frameTriggerings.Add(frameTriggering1);
                                                    }
                                                    if (!frameTriggerings.Contains(frameTriggering2))
                                                    {
                                                        frameTriggerings.Add(frameTriggering2);
                                                    }
                                                    if (!repeatedFrameTriggerings.Contains(frameTriggering1))
                                                    {
                                                        repeatedFrameTriggerings.Add(frameTriggering1);
                                                    }
                                                    if (!repeatedFrameTriggerings.Contains(frameTriggering2))
                                                    {
                                                        repeatedFrameTriggerings.Add(frameTriggering2);
                                                    }
                                                    // A valid partner does not end the search. Further
                                                    // partners with the same id are still inspected.
                                                    continue;
                                                }
                                            }
                                            // A partner with the same id that lies in the dynamic
                                            // segment, or is NM or SYM, removes the repetitions
                                            // collected so far for this id only.
                                            string repeatedId = fibexId.GetValue(frameTriggering1);
                                            // Example: A and B share an id in static slots and C
                                            // has the same id in a dynamic slot. From A, B adds A
                                            // and B, then C removes both, so no signal of A, B or
                                            // C is marked. ToList() copies the matches so the list
                                            // can be changed while looping.
                                            foreach (IObjectBase sameIdTriggering in repeatedFrameTriggerings.Where(t => fibexId.GetValue(t).Equals(repeatedId)).ToList())
                                            {
                                                repeatedFrameTriggerings.Remove(sameIdTriggering);
                                            }
                                            // Once the id has been removed, the other partners of
                                            // this frameTriggering1 are not inspected.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Only triggerings still in the list after all removals get their signal
                    // instances marked. Nothing here sets the flag back to false.
                    foreach (IObjectBase repeatedFrameTriggering in repeatedFrameTriggerings)
                    {
                        foreach (IObjectBase signalInstance in kMatrixFrameIfc.Relations.IsParentOfKMatrixSignalInstance.Children(repeatedFrameTriggering))
                        {
                            kMatrixEntitiesIfc.SignalInstance.Data.InCycleRepeated.SetValue(signalInstance, true);
                        }
                    }
                    // Clears the list after marking, before the next ECU.
                    repeatedFrameTriggerings.Clear();
                }
            }
        }

        /// <summary>
        /// Returns the elements of comElementsToCheck that reach the given channel through one of
        /// their abstract ports, in input order. The type of the first element decides whether the
        /// whole sequence is accepted. Later elements of another type then throw from
        /// IsComElementConnectedWith.
        /// </summary>
        internal static IList<IObjectBase> GetComElementsPerChannel(IObjectBase channel, IKMatrixEntities kmatrixEntityIfc, IEnumerable<IObjectBase> comElementsToCheck)
        {
            IList<IObjectBase> result = new List<IObjectBase>();
            // An empty input returns an empty list before First() could throw. The input sequence
            // may be enumerated several times here.
            if (comElementsToCheck.Count() == 0) { return result; }

            // Accepts LPDU, frame and signal instance elements.
            if (kmatrixEntityIfc.LPDU.CanHandleEntity(comElementsToCheck.First())
                || kmatrixEntityIfc.Frame.CanHandleEntity(comElementsToCheck.First())
                || kmatrixEntityIfc.SignalInstance.CanHandleEntity(comElementsToCheck.First()))
            {
                foreach (IObjectBase frame1 in comElementsToCheck)
                {
                    if (IsComElementConnectedWith(kmatrixEntityIfc, channel, frame1))
                    {
                        result.Add(frame1);
                    }
                }
                return result;
            }
            // Any other type of the first element is rejected with its entity type name.
            throw new System.ArgumentException("Wrong element type: " + kmatrixEntityIfc.Element.Data.EntityTypeName.GetValue(comElementsToCheck.First()));
        }

        /// <summary>
        /// Chooses the port relation that matches the element's type, then reports whether any
        /// connected port is a child of the channel. Example: a frame with two ports, one on
        /// channel A, returns true for A and false for another channel.
        /// </summary>
        private static bool IsComElementConnectedWith(IKMatrixEntities kmatrixEntityIfc, IObjectBase channel, IObjectBase comElement)
        {
            IKMatrixAbstractPort kmatrixAbstractPortIfc = kmatrixEntityIfc.AbstractPort;

            //Get the abstractPort related AbstractFrame
            IEnumerable<IObjectBase> connectedAbstractPorts = null;

            // The type tests run in this order, so an element that more than one interface can
            // handle uses the LPDU relation first.
            if (kmatrixEntityIfc.LPDU.CanHandleEntity(comElement))
            {
                connectedAbstractPorts = kmatrixEntityIfc.LPDU.Relations.IsChildOfKMatrixAbstractPort.Children(comElement);
            }
            else if (kmatrixEntityIfc.Frame.CanHandleEntity(comElement))
            {
                connectedAbstractPorts = kmatrixEntityIfc.Frame.Relations.IsChildOfKMatrixAbstractPort.Children(comElement);
            }
            else if (kmatrixEntityIfc.SignalInstance.CanHandleEntity(comElement))
            {
                connectedAbstractPorts = kmatrixEntityIfc.SignalInstance.Relations.IsChildOfKMatrixAbstractPort.Children(comElement);
            }
            else
            {
                throw new System.ArgumentException("Wrong element type: " + kmatrixEntityIfc.Element.Data.EntityTypeName.GetValue(comElement));
            }

            // Returns at the first matching port. Contains compares the port's channels with the
            // given channel object.
            foreach (IObjectBase connectedAbstractPort in connectedAbstractPorts)
            {
                if (kmatrixAbstractPortIfc.Relations.IsChildOfKMatrixChannel.Children(connectedAbstractPort).Contains(channel))
                {
                    return true;
                }
            }

            // No port, or no port on this channel, means not connected.
            return false;
        }
    }
}
