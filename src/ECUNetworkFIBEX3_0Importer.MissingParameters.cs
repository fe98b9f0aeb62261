/*
 * Fills in the FlexRay cluster, frame, PDU, signal-instance and controller parameters that the
 * imported FIBEX 3.0 description left empty, deriving them from cluster timing values held in
 * m_ECUNetworkData. Cluster timing comes first: segment lengths, gdBit, gdCASRxLowMax, the wakeup
 * symbol values and gdSampleClockPeriod. Frames are then classified static or dynamic, and each
 * PDU gets per-channel triggering folded from its signal instances, plus sync and startup flags
 * from the controller key slot. Controllers without channels are deleted and the rest receive
 * derived timing values, after which frame instances and single-channel timing are adjusted. The
 * order matters because later steps read values that earlier steps stored, such as gdBit,
 * IsDynamicFlexRayFrame, pdMicrotick and pDecodingCorrection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// ECU Network Description Importer Class for FIBEX 3.0
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        /// Checks whether the network description contains all necessary data, calculates missing data
        protected override void CalculateMissingParameter()
        {
            // Ends as the largest pPayloadLengthDynMax over all remaining controllers, stays 0
            // when there are none, and is written to gMaxPayloadLengthDynamic after the controller
            // loop.
            uint maxDynamicPartPayloadLenghtInBytes = 0;

            // Only the first FlexRayCluster child of the root is read and updated, and every
            // cluster-level value below comes from it.
            IElement flexRayCluster = m_ECUNetworkData.GetRootElement().GetChildren(EElementType.FlexRayCluster)[0];

            // Macrotick duration in seconds, shared by the segment lengths, the frame and PDU
            // offsets and the microtick derivation.
            double gdMacroTickInSecs = Convert.ToDouble(flexRayCluster.GetParameter("gdMacrotick").Value, m_formatProvider);

            // Calculation of the static segment length
            uint gdStaticSlotInMacroTicks = (uint)flexRayCluster.GetParameter("gdStaticSlot").Value;
            // Also serves as the boundary between static and dynamic slot ids in the frame and PDU
            // loops.
            uint numberOfStaticSlots = (uint)flexRayCluster.GetParameter("gNumberOfStaticSlots").Value;
            
            // The two uint counts are multiplied first, then scaled by the macrotick; e.g. 91
            // slots × 24 macroticks × 0.000001 s = 0.002184 s.
            double staticPartLengthInSecs = Convert.ToDouble(numberOfStaticSlots * gdStaticSlotInMacroTicks * gdMacroTickInSecs, m_formatProvider);

            // Calculation of the dynamic segment length
            uint gdMinislotInMacroTicks = (uint)flexRayCluster.GetParameter("gdMinislot").Value;
            uint numberOfMinislots = (uint)flexRayCluster.GetParameter("gNumberOfMinislots").Value;
            // Same pattern as the static part; e.g. 289 minislots × 8 macroticks × 0.000001 s =
            // 0.002312 s.
            double dynamicPartLengthInSecs = Convert.ToDouble(numberOfMinislots * gdMinislotInMacroTicks * gdMacroTickInSecs, m_formatProvider);

            // set static and dynamic segment length (required)
            flexRayCluster.GetParameter("StaticPartLength").Value = staticPartLengthInSecs;
            // Both lengths are always overwritten, unlike the parameters below, which are only
            // filled when they are null.
            flexRayCluster.GetParameter("DynamicPartLength").Value = dynamicPartLengthInSecs;

            // Calculation of the bit if not set
            double speedInMBitPerSec;
            // gdBit is derived only when absent; with Speed 10, gdBit becomes 1/10 = 0.1, and
            // every later bit-based calculation reads the stored value.
            if (flexRayCluster.GetParameter("gdBit").Value == null)
            {
                speedInMBitPerSec = Convert.ToDouble(flexRayCluster.GetParameter("Speed").Value, m_formatProvider);
                // Double division by 0 stores positive infinity rather than throwing.
                flexRayCluster.GetParameter("gdBit").Value = 1/speedInMBitPerSec;
            }

            // Calculation of the attribute values of the ECU channel parameter collection
            double gdTSSTransmitter;
            double tolerance;
            double tAllowed;
            // gdBit and stBitRxLow are declared outside the blocks because the gdWakeupSymbolRxLow
            // block reuses them.
            double gdBit;
            double stBitRxLow;
            uint gdLowMax;

            // Filled only when missing; tolerance and tAllowed are fixed constants rather than
            // cluster values.
            if (flexRayCluster.GetParameter("gdCASRxLowMax").Value == null)
            {
                gdTSSTransmitter = Convert.ToDouble(flexRayCluster.GetParameter("gdTSSTransmitter").Value, m_formatProvider);
                tolerance = 0.0015;
                tAllowed = 0.4;
                // Reads the stored gdBit, so the gdBit block above must run first.
                gdBit = Convert.ToDouble(flexRayCluster.GetParameter("gdBit").Value, m_formatProvider);
                stBitRxLow = gdBit * (1.0 - tolerance);
                // Worked case with gdTSSTransmitter 9 and gdBit 0.1: stBitRxLow = 0.09985, 2 × 39
                // × 1.0015/0.9985 ≈ 78.234, 0.8/0.09985 ≈ 8.012, sum ≈ 86.246, ceiling 87.
                gdLowMax = Convert.ToUInt32(Math.Ceiling(2.0 * (gdTSSTransmitter + 30.0) * (1 + tolerance) / (1 - tolerance) + 2.0 * tAllowed / stBitRxLow), m_formatProvider);

                flexRayCluster.GetParameter("gdCASRxLowMax").Value = gdLowMax;
            }

            double gdWakeupSymbolSymRxTxIdle;
            double gdBitBETLAN;
            uint gdWakeupSymbolTxIdle;
            // Each wakeup value is only computed when null, and the later wakeup blocks read these
            // stored results, so their order must stay as it is.
            if (flexRayCluster.GetParameter("gdWakeupSymbolTxIdle").Value == null)
            {
                gdWakeupSymbolSymRxTxIdle = 18.0;
                gdBitBETLAN = Convert.ToDouble(flexRayCluster.GetParameter("gdBit").Value, m_formatProvider);
                // With gdBit 0.1 this gives ceil(18.0 / 0.1) = 180.
                gdWakeupSymbolTxIdle = Convert.ToUInt32(Math.Ceiling(gdWakeupSymbolSymRxTxIdle / gdBitBETLAN), m_formatProvider);

                flexRayCluster.GetParameter("gdWakeupSymbolTxIdle").Value = gdWakeupSymbolTxIdle;
            }

            double gdWakeupSymbolSymRxTxLow;
            double gdBitBETLow;
            uint gdWakeupSymbolTxLow;
            if (flexRayCluster.GetParameter("gdWakeupSymbolTxLow").Value == null)
            {
                gdWakeupSymbolSymRxTxLow = 6.0;
                gdBitBETLow = Convert.ToDouble(flexRayCluster.GetParameter("gdBit").Value, m_formatProvider);
                // With gdBit 0.1 this gives ceil(6.0 / 0.1) = 60.
                gdWakeupSymbolTxLow = Convert.ToUInt32(Math.Ceiling(gdWakeupSymbolSymRxTxLow / gdBitBETLow), m_formatProvider);

                flexRayCluster.GetParameter("gdWakeupSymbolTxLow").Value = gdWakeupSymbolTxLow;
            }

            double gdWakeupSymbolRxIdleTolerance;
            double wuSymbolRxTotalTxIdle;
            double wuSymbolRxTotalTxLow;
            uint gdWakeupSymbolRxIdle;
            if (flexRayCluster.GetParameter("gdWakeupSymbolRxIdle").Value == null)
            {
                gdWakeupSymbolRxIdleTolerance = 0.0015;
                // Reads the stored TxIdle and TxLow, whether imported or filled just above.
                wuSymbolRxTotalTxIdle = Convert.ToDouble(flexRayCluster.GetParameter("gdWakeupSymbolTxIdle").Value, m_formatProvider);
                wuSymbolRxTotalTxLow = Convert.ToDouble(flexRayCluster.GetParameter("gdWakeupSymbolTxLow").Value, m_formatProvider);
                // With TxIdle 180 and TxLow 60: 180 × 0.9985 = 179.73, minus 60 × 1.0015 = 60.09,
                // gives 119.64; divided by 2.003 that is ≈ 59.73, floored to 59.
                gdWakeupSymbolRxIdle = Convert.ToUInt32(Math.Floor((wuSymbolRxTotalTxIdle * (1 - gdWakeupSymbolRxIdleTolerance) - wuSymbolRxTotalTxLow * (1 + gdWakeupSymbolRxIdleTolerance)) / (2 * (1 + gdWakeupSymbolRxIdleTolerance))), m_formatProvider);

                flexRayCluster.GetParameter("gdWakeupSymbolRxIdle").Value = gdWakeupSymbolRxIdle;
            }

            double gdWakeupSymbolRxLowTolerance;
            double gdWakeupSymbolTxLowTotal;
            double gdEndfsk;
            double gdBitCounterEndfsk4;
            double stbFSKEndfsk;
            double precalCalcTime;
            uint gdWakeupSymbolRxLow;
            if (flexRayCluster.GetParameter("gdWakeupSymbolRxLow").Value == null)
            {
                gdWakeupSymbolRxLowTolerance = 0.0015;
                gdWakeupSymbolTxLowTotal = Convert.ToDouble(flexRayCluster.GetParameter("gdWakeupSymbolTxLow").Value, m_formatProvider);
                gdEndfsk = 2.0;
                gdBitCounterEndfsk4 = 0.45;
                stbFSKEndfsk = 0.45;
                gdBit = Convert.ToDouble(flexRayCluster.GetParameter("gdBit").Value, m_formatProvider);
                stBitRxLow = gdBit * (1.0 - gdWakeupSymbolRxLowTolerance);
                // With gdBit 0.1: 1.35 / 0.09985 ≈ 13.52, ceiling 14; 14 × 0.9985/1.0015 ≈ 13.958.
                precalCalcTime = Convert.ToDouble(Math.Ceiling((gdEndfsk * gdBitCounterEndfsk4 + stbFSKEndfsk)/stBitRxLow) * (1.0 - gdWakeupSymbolRxLowTolerance) / (1.0 + gdWakeupSymbolRxLowTolerance));
                // With TxLow 60: floor(60 − 13.958) = floor(46.042) = 46.
                gdWakeupSymbolRxLow = Convert.ToUInt32(Math.Floor(gdWakeupSymbolTxLowTotal - precalCalcTime), m_formatProvider);

                flexRayCluster.GetParameter("gdWakeupSymbolRxLow").Value = gdWakeupSymbolRxLow;
            }

            double gdWakeupSymbolRxWindowTolerance;
            double gdWakeupSymbolTxIdleTotal;
            double gdWakeupSymbolTxLowTotal2;
            uint gdWakeupSymbolRxWindow;
            if (flexRayCluster.GetParameter("gdWakeupSymbolRxWindow").Value == null)
            {
                gdWakeupSymbolRxWindowTolerance = 0.0015;
                gdWakeupSymbolTxIdleTotal = Convert.ToDouble(flexRayCluster.GetParameter("gdWakeupSymbolTxIdle").Value, m_formatProvider);
                gdWakeupSymbolTxLowTotal2 = Convert.ToDouble(flexRayCluster.GetParameter("gdWakeupSymbolTxLow").Value, m_formatProvider);
                // With TxLow 60 and TxIdle 180: (120 + 180) × 1.0015/0.9985 ≈ 300.90, ceiling 301.
                gdWakeupSymbolRxWindow = Convert.ToUInt32(Math.Ceiling((2 * gdWakeupSymbolTxLowTotal2 + gdWakeupSymbolTxIdleTotal) * (1 + gdWakeupSymbolRxWindowTolerance) / (1 - gdWakeupSymbolRxWindowTolerance)), m_formatProvider);

                flexRayCluster.GetParameter("gdWakeupSymbolRxWindow").Value = gdWakeupSymbolRxWindow;
            }

            double gdBit2;
            double gdSampleClockFraction;
            double gdSampleClockPeriod;
            if (flexRayCluster.GetParameter("gdSampleClockPeriod").Value == null)
            {
                gdBit2 = Convert.ToDouble(flexRayCluster.GetParameter("gdBit").Value, m_formatProvider);
                gdSampleClockFraction = 8;
                // One eighth of a bit; with gdBit 0.1 the sample clock period is 0.0125. The
                // per-controller pSamplesPerMicrotick calculation reads this stored value.
                gdSampleClockPeriod = gdBit2 / gdSampleClockFraction;

                flexRayCluster.GetParameter("gdSampleClockPeriod").Value = gdSampleClockPeriod;
            }

            // Cycle Mapping calculation
            int fibexSlotIndex;
            // Marks every frame static or dynamic so the PDU loop can later read
            // IsDynamicFlexRayFrame from the PDU's parent frame; this loop must therefore run
            // before the PDU loop.
            foreach (IElementSuperUser PDU in m_ECUNetworkData.GetElements(EElementType.Frame))
            {
                // If the SlotId items are smaller than gNumberOfStaticSlots the frame is a static otherwise it is a dynamic frame
                fibexSlotIndex = Convert.ToInt32(PDU.GetParameter("SlotId").Value, m_formatProvider);

                // Slot ids are treated as 1-based: a slot id equal to gNumberOfStaticSlots is
                // still static, and one higher is dynamic.
                if (fibexSlotIndex <= numberOfStaticSlots)
                {
                    PDU.GetParameter("IsDynamicFlexRayFrame").Value = false;
                    // Slot 1 maps to offset 0 and each further static slot adds one static slot
                    // length, converted to uint by Convert.ToUInt32's rounding to nearest.
                    PDU.GetParameter("Offset").Value = Convert.ToUInt32((fibexSlotIndex - 1) * gdMacroTickInSecs * gdStaticSlotInMacroTicks, m_formatProvider);

                }
                else
                {
                    PDU.GetParameter("IsDynamicFlexRayFrame").Value = true;
                    // Every dynamic frame gets the same offset, the static part length, i.e. the
                    // start of the dynamic segment.
                    PDU.GetParameter("Offset").Value = Convert.ToUInt32(staticPartLengthInSecs, m_formatProvider);
                }
            }

            EFrameTriggeringType pduTriggering;

            IElement PDUParentChannel;

            bool isDynamicFrame;

            // Static Frame
            Boolean isRxOne;
            IList<uint> structIdsDynamicPartStaticFrame;
            IList<EEndianessType> structEndianessDynamicPartStaticFrame;
            IList<uint> structIdsStaticPartStaticFrame;
            IList<EEndianessType> structEndianessStaticPartStaticFrame;

            // Dynamic Frame
            Boolean isRxTwo;
            EFrameTriggeringType pduTriggering2;

            EFrameTriggeringType structElementFrameTriggering;

            // For each PDU, the channel A and channel B triggering are computed independently and
            // only when that channel's value is still null, so imported values are kept.
            foreach (IElementSuperUser fibexPDU in m_ECUNetworkData.GetElements(EElementType.PDU))
            {
                if (fibexPDU.GetParameter("FrameTriggeringType").Value == null)
                {
                    isRxOne = false;
                    pduTriggering = EFrameTriggeringType.Disconnected;

                    // With exactly two channels the PDU must be linked to channel A; with any
                    // other channel count it is treated as connected on both channels.
                    if (flexRayCluster.GetChildren(EElementType.Channel).Count == 2)
                        isRxOne = IsFrameConnectedWithChannel(fibexPDU, "A");
                    else
                        isRxOne = true;

                    // An unconnected PDU skips the whole evaluation and stores Disconnected
                    // without a warning.
                    if (isRxOne)
                    {
                        // Holds the PDU's first Frame parent, whose IsDynamicFlexRayFrame was set
                        // by the frame loop above.
                        PDUParentChannel = fibexPDU.GetParents(EElementType.Frame)[0];
                        isDynamicFrame = Convert.ToBoolean(PDUParentChannel.GetParameter("IsDynamicFlexRayFrame").Value, m_formatProvider);

                        // A PDU without struct elements is classified from the frame type alone,
                        // without looking at any signal instance.
                        if (fibexPDU.GetChildren(EElementType.StructElement).Count == 0)
                        {
                            // Frame without structure
                            if (isDynamicFrame)
                                pduTriggering = EFrameTriggeringType.DynamicUntriggered;
                            else
                                pduTriggering = EFrameTriggeringType.StaticNullFrame;
                        }
                        else
                        {
                            foreach (IElement structElementOne in fibexPDU.GetChildren(EElementType.StructElement))
                            {
                                // The bit-position and endianess lists of a struct element are
                                // read once and shared by all of its signal instances.
                                structIdsDynamicPartStaticFrame = (IList<uint>)structElementOne.GetParameter("DynamicSegmentBitPositions").Value;
                                structEndianessDynamicPartStaticFrame = (IList<EEndianessType>)structElementOne.GetParameter("DynamicSegmentEndianesses").Value;

                                structIdsStaticPartStaticFrame = (IList<uint>)structElementOne.GetParameter("StaticSegmentBitPositions").Value;
                                structEndianessStaticPartStaticFrame = (IList<EEndianessType>)structElementOne.GetParameter("StaticSegmentEndianesses").Value;

                                // Frame with structure
                                foreach (IElement sigInstance in structElementOne.GetChildren(EElementType.SignalInstance))
                                {
                                    // Each instance is reset to little endian at bit 0 before any
                                    // list value is applied, so empty lists leave these defaults
                                    // in place.
                                    sigInstance.GetParameter("Endianess").Value = EEndianessType.LittleEndian;
                                    sigInstance.GetParameter("BitPosition").Value = 0;

                                    // StaticPartStat instances take the static-segment lists, and
                                    // every other sub-PDU type takes the dynamic-segment lists.
                                    if ((ESubPDUType)sigInstance.GetParameter("SubPDUType").Value == ESubPDUType.StaticPartStat)
                                    {
                                        // Consider sub PDU id values (only xml.within supported)
                                        if (structIdsStaticPartStaticFrame.Count > 0)
                                        {
                                            // Only the first bit position is used; when a list
                                            // holds more, an error naming the instance's FibexId
                                            // is sent, but the first value is still applied.
                                            sigInstance.GetParameter("BitPosition").Value = structIdsStaticPartStaticFrame[0];

                                            if (structIdsStaticPartStaticFrame.Count > 1)
                                                m_SendMessage(MessageIDList.kMsgIllegalCalibrationDataFibex30, MessagePriority.kMsgPrioError, this, sigInstance.GetParameter("FibexId").Value.ToString());
                                        }

                                        // Endianess likewise uses only the first list entry, and a
                                        // longer list triggers no message.
                                        if (structEndianessStaticPartStaticFrame.Count > 0)
                                            sigInstance.GetParameter("Endianess").Value = structEndianessStaticPartStaticFrame[0];


                                    }
                                    else
                                    {
                                        // Consider sub PDU id values (only xml.within supported)
                                        if (structIdsDynamicPartStaticFrame.Count > 0)
                                        {
                                            // Same rule as the static part: the first entry is
                                            // applied and the extra entries only raise an error.
                                            sigInstance.GetParameter("BitPosition").Value = structIdsDynamicPartStaticFrame[0];
                                            if (structIdsDynamicPartStaticFrame.Count > 1)
                                                m_SendMessage(MessageIDList.kMsgIllegalCalibrationDataDynamicPartFibex30, MessagePriority.kMsgPrioError, this, sigInstance.GetParameter("FibexId").Value.ToString());

                                        }

                                        if (structEndianessDynamicPartStaticFrame.Count > 0)
                                            sigInstance.GetParameter("Endianess").Value = structEndianessDynamicPartStaticFrame[0];
                                    }

                                    // check frame triggering
                                    if (sigInstance.GetParameter("FrameTriggeringType").Value == null)
                                    {
                                        if (isDynamicFrame)
                                            sigInstance.GetParameter("FrameTriggeringType").Value = EFrameTriggeringType.DynamicUntriggered;
                                        else
                                            sigInstance.GetParameter("FrameTriggeringType").Value = EFrameTriggeringType.StaticNullFrame;
                                    }

                                    // pduTriggering starts as Disconnected and is folded over the
                                    // instances in order. DynamicUntriggered then NullFrame gives
                                    // StaticUntriggered, then StaticDynamicNullFrame; the reverse
                                    // order gives DynamicNullFrame, then StaticDynamicNullFrame.
                                    switch ((EFrameTriggeringType)sigInstance.GetParameter("FrameTriggeringType").Value)
                                    {
                                        case EFrameTriggeringType.NullFrame:
                                            // A NullFrame instance leaves pduTriggering unchanged
                                            // when it is already neither StaticUntriggered nor
                                            // Disconnected.
                                            if (pduTriggering == EFrameTriggeringType.StaticUntriggered)
                                                pduTriggering = EFrameTriggeringType.StaticDynamicNullFrame;
                                            else if (pduTriggering == EFrameTriggeringType.Disconnected)
                                                pduTriggering = EFrameTriggeringType.DynamicNullFrame;
                                            break;

                                        case EFrameTriggeringType.DynamicUntriggered:
                                            if (pduTriggering == EFrameTriggeringType.DynamicNullFrame)
                                                pduTriggering = EFrameTriggeringType.StaticDynamicNullFrame;
                                            else if (pduTriggering == EFrameTriggeringType.Disconnected)
                                                pduTriggering = EFrameTriggeringType.StaticUntriggered;
                                            break;

                                        // StaticTriggered and StaticNullFrame instances overwrite
                                        // pduTriggering regardless of what earlier instances
                                        // produced.
                                        case EFrameTriggeringType.StaticTriggered:
                                            pduTriggering = EFrameTriggeringType.StaticDynamicNullFrame;
                                            break;

                                        case EFrameTriggeringType.StaticNullFrame:
                                            pduTriggering = EFrameTriggeringType.DynamicTriggered;
                                            break;

                                        // Any other instance value resets the accumulated result
                                        // to Disconnected, so a late instance can undo earlier
                                        // ones.
                                        default:
                                            pduTriggering = EFrameTriggeringType.Disconnected;
                                            break;
                                    }
                                }
                            }
                        }

                        // The warning comes only from a connected PDU whose folded result is still
                        // Disconnected.
                        if (pduTriggering == EFrameTriggeringType.Disconnected)
                            m_SendMessage(MessageIDList.kMsgFrameTriggeringTypeIsDisconnected, MessagePriority.kMsgPrioWarning, this, fibexPDU.GetParameter("FibexId").Value.ToString());
                    }

                    // Stored even for unconnected PDUs, so the channel A value is never null after
                    // this block; the conflict check below relies on that.
                    fibexPDU.GetParameter("FrameTriggeringType").Value = pduTriggering;
                }

                // Mirrors the channel A block on the Ch2 parameters. Bit positions and endianess
                // are set only in the channel A block, so they keep their imported values when
                // FrameTriggeringType was already present.
                if (fibexPDU.GetParameter("FrameTriggeringTypeCh2").Value == null)
                {
                    pduTriggering2 = EFrameTriggeringType.Disconnected;
                    isRxTwo = false;

                    // Same connection rule as for channel A, checked against channel B.
                    if (flexRayCluster.GetChildren(EElementType.Channel).Count == 2)
                        isRxTwo = IsFrameConnectedWithChannel(fibexPDU, "B");
                    else
                        isRxTwo = true;

                    if (isRxTwo)
                    {
                        PDUParentChannel = fibexPDU.GetParents(EElementType.Frame)[0];
                        isDynamicFrame = Convert.ToBoolean(PDUParentChannel.GetParameter("IsDynamicFlexRayFrame").Value, m_formatProvider);
                        if (fibexPDU.GetChildren(EElementType.StructElement).Count == 0)
                        {
                            // Frame without structure
                            if (isDynamicFrame)
                                pduTriggering2 = EFrameTriggeringType.DynamicUntriggered;
                            else
                                pduTriggering2 = EFrameTriggeringType.StaticNullFrame;
                        }
                        else
                        {
                            foreach (IElement structElementTwo in fibexPDU.GetChildren(EElementType.StructElement))
                            {
                                // Frame with structure
                                foreach (IElement sigInstance in structElementTwo.GetChildren(EElementType.SignalInstance))
                                {
                                    // check frame triggering
                                    if (sigInstance.GetParameter("FrameTriggeringTypeCh2").Value == null)
                                    {
                                        if (isDynamicFrame)
                                            sigInstance.GetParameter("FrameTriggeringTypeCh2").Value = EFrameTriggeringType.DynamicUntriggered;
                                        else
                                            sigInstance.GetParameter("FrameTriggeringTypeCh2").Value = EFrameTriggeringType.StaticNullFrame;
                                    }

                                    // Same folding table as for channel A, applied to
                                    // FrameTriggeringTypeCh2.
                                    switch ((EFrameTriggeringType)sigInstance.GetParameter("FrameTriggeringTypeCh2").Value)
                                    {
                                        case EFrameTriggeringType.NullFrame:
                                            if (pduTriggering2 == EFrameTriggeringType.StaticUntriggered)
                                                pduTriggering2 = EFrameTriggeringType.StaticDynamicNullFrame;
                                            else if (pduTriggering2 == EFrameTriggeringType.Disconnected)
                                                pduTriggering2 = EFrameTriggeringType.DynamicNullFrame;
                                            break;

                                        case EFrameTriggeringType.DynamicUntriggered:
                                            if (pduTriggering2 == EFrameTriggeringType.DynamicNullFrame)
                                                pduTriggering2 = EFrameTriggeringType.StaticDynamicNullFrame;
                                            else if (pduTriggering2 == EFrameTriggeringType.Disconnected)
                                                pduTriggering2 = EFrameTriggeringType.StaticUntriggered;
                                            break;

                                        case EFrameTriggeringType.StaticTriggered:
                                            pduTriggering2 = EFrameTriggeringType.StaticDynamicNullFrame;
                                            break;

                                        case EFrameTriggeringType.StaticNullFrame:
                                            pduTriggering2 = EFrameTriggeringType.DynamicTriggered;
                                            break;

                                        default:
                                            pduTriggering2 = EFrameTriggeringType.Disconnected;
                                            break;
                                    }
                                }
                            }
                        }

                        if (pduTriggering2 == EFrameTriggeringType.Disconnected)
                            m_SendMessage(MessageIDList.kMsgFrameTriggeringTypeIsDisconnected, MessagePriority.kMsgPrioWarning, this, fibexPDU.GetParameter("FibexId").Value.ToString());
                    }

                    // As on channel A, an unconnected PDU stores Disconnected for channel B.
                    fibexPDU.GetParameter("FrameTriggeringTypeCh2").Value = pduTriggering2;
                }

                // The PDU's own SlotId decides its offset, using the same static/dynamic boundary
                // as the frame loop.
                fibexSlotIndex = Convert.ToInt32(fibexPDU.GetParameter("SlotId").Value, m_formatProvider);

                // Both flags are cleared on every run and are set again only for a matching static
                // key slot.
                fibexPDU.GetParameter("IsSyncFrame").Value = false;
                fibexPDU.GetParameter("IsStartUpFrame").Value = false;

                if (fibexSlotIndex <= numberOfStaticSlots)
                {
                    fibexPDU.GetParameter("Offset").Value = Convert.ToUInt32((fibexSlotIndex - 1) * gdMacroTickInSecs * gdStaticSlotInMacroTicks, m_formatProvider);
                }
                else
                {
                    fibexPDU.GetParameter("Offset").Value = Convert.ToUInt32(staticPartLengthInSecs, m_formatProvider);         
                }

                // Check LSDU structure
                if (fibexPDU.GetParents(EElementType.LSDU).Count > 0)
                {
                    // The first Controller parent of the PDU's first LSDU holds the key slot
                    // settings.
                    IElementSuperUser frame = (IElementSuperUser)fibexPDU.GetParents(EElementType.LSDU)[0].GetParents(EElementType.Controller)[0];
                    // determine if PDUs keyslot is set and this PDU is used as keyslot
                    if (frame.GetParameter("pKeySlotId").Value != null)
                    {
                        int keyslotId = Convert.ToInt32(frame.GetParameter("pKeySlotId").Value, m_formatProvider);
                        // Only the PDU whose slot equals pKeySlotId is affected. A static key slot
                        // sets the flags its controller enables, while a dynamic key slot raises
                        // an error and leaves both flags false.
                        if (keyslotId == fibexSlotIndex)
                        {
                            if (keyslotId <= numberOfStaticSlots)
                            {
                                if (Convert.ToBoolean(frame.GetParameter("pKeySlotUsedForSync").Value, m_formatProvider))
                                    fibexPDU.GetParameter("IsSyncFrame").Value = true;

                                if (Convert.ToBoolean(frame.GetParameter("pKeySlotUsedForStartup").Value, m_formatProvider))
                                    fibexPDU.GetParameter("IsStartUpFrame").Value = true;
                            }
                            else
                                m_SendMessage(MessageIDList.kMsgSyncStartFrameAndDynSlotCoincidence, MessagePriority.kMsgPrioError, this, frame.Id);
                        }
                    }
                }
                else
                {
                    // A PDU without an LSDU parent gets an error and keeps both flags false.
                    m_SendMessage(MessageIDList.kMsgNoLSDUforPDU, MessagePriority.kMsgPrioError, this, fibexPDU.GetParameter("FibexId").Value.ToString());
                }

                //Check coliding sig instance trigger types and frame trigger type
                structElementFrameTriggering = (EFrameTriggeringType)fibexPDU.GetParameter("FrameTriggeringType").Value;

                foreach (IElement structElement in fibexPDU.GetChildren(EElementType.StructElement))
                {
                    foreach (IElement sigInstance in structElement.GetChildren(EElementType.SignalInstance))
                    {
                        if ((ESubPDUType)sigInstance.GetParameter("SubPDUType").Value == ESubPDUType.StaticPartStat)
                        {
                            // These four cases invert the single-instance folding mappings above
                            // (DynamicUntriggered to StaticUntriggered, and so on), so a change to
                            // one table must be mirrored in the other. The mapped results match
                            // none of the cases, so later instances of the same PDU receive the
                            // same value, and unlisted values pass through unchanged.
                            switch (structElementFrameTriggering)
                            {
                                case EFrameTriggeringType.StaticUntriggered:
                                    structElementFrameTriggering = EFrameTriggeringType.DynamicUntriggered;
                                    break;

                                case EFrameTriggeringType.StaticDynamicNullFrame:
                                    structElementFrameTriggering = EFrameTriggeringType.StaticTriggered;
                                    break;

                                case EFrameTriggeringType.DynamicNullFrame:
                                    structElementFrameTriggering = EFrameTriggeringType.NullFrame;
                                    break;

                                case EFrameTriggeringType.DynamicTriggered:
                                    structElementFrameTriggering = EFrameTriggeringType.StaticNullFrame;
                                    break;
                            }

                            // This overwrites the channel A triggering of every StaticPartStat
                            // instance, even one that was imported or defaulted above; other
                            // sub-PDU types keep their value.
                            sigInstance.GetParameter("FrameTriggeringType").Value = structElementFrameTriggering;
                        }
                    }
                }
            }

            // delete keyslots not used as frame 
            List<IElementSuperUser> framesWithoutPDUs = new List<IElementSuperUser>();
            // Controllers with no Channel parent are removed before the controller loop, so they
            // are given no derived values and do not count toward the dynamic payload maximum.
            foreach(IElementSuperUser frame in m_ECUNetworkData.GetElements(EElementType.Controller))
            {
                if (frame.GetParents(EElementType.Channel).Count == 0)
                {
                    framesWithoutPDUs.Add(frame);
                }
            }
            // can not remove from enumeration, so save in list first then remove all frames
            foreach(IElementSuperUser frame in framesWithoutPDUs)
            {
                m_ECUNetworkData.DeleteElement(frame.Id);
            }

            
            // A single builder is reused for all controllers and channels, and it is reset before
            // each use.
            StringBuilder wakeupChannel = new StringBuilder();

            // Calculation of the attribute values of the ECU Controller Parameter Subset collection
            foreach (IElementSuperUser ctrl in m_ECUNetworkData.GetElements(EElementType.Controller))
            {
                // PD Initial Offset
                if (flexRayCluster.GetParameter("gMacroInitialOffset").Value != null)
                {
                    // When the cluster defines gMacroInitialOffset, it overwrites both
                    // per-controller values.
                    ctrl.GetParameter("pMacroInitialOffsetA").Value = flexRayCluster.GetParameter("gMacroInitialOffset").Value;
                    ctrl.GetParameter("pMacroInitialOffsetB").Value = flexRayCluster.GetParameter("gMacroInitialOffset").Value;
                }

                // The wakeup channel is built only when missing. Channel names are appended with
                // no separator (for example "A" then "B" gives "AB"), and a name already contained
                // in the text is skipped.
                if (ctrl.GetParameter("pWakeupChannel").Value == null)
                {
                    foreach (IElement channel in ctrl.GetParents(EElementType.Channel))
                    {
                        IElementSuperUser channelSuperUser = (IElementSuperUser)channel;
                        string channelName = channelSuperUser.GetParameter("FlexRayChannelName").Value.ToString();

                        wakeupChannel.Length = 0;
                        // Appending a null value adds nothing, so the first channel starts from an
                        // empty string.
                        wakeupChannel.Append(ctrl.GetParameter("pWakeupChannel").Value);

                        if (!wakeupChannel.ToString().Contains(channelName))
                        {
                            wakeupChannel.Append(channelName);

                            ctrl.GetParameter("pWakeupChannel").Value = wakeupChannel.ToString();
                        }

                    }
                }

                // A null pPayloadLengthDynMax converts to 0 and never raises the maximum.
                if (Convert.ToUInt32(ctrl.GetParameter("pPayloadLengthDynMax").Value, m_formatProvider) > maxDynamicPartPayloadLenghtInBytes)
                    maxDynamicPartPayloadLenghtInBytes = Convert.ToUInt32(ctrl.GetParameter("pPayloadLengthDynMax").Value, m_formatProvider);

                //  Microtick Rate
                if (ctrl.GetParameter("pMicroPerMacroNom").Value == null)
                {
                    double cPdMicrotick = Convert.ToDouble(ctrl.GetParameter("pdMicrotick").Value, m_formatProvider);
                    // Convert.ToInt32 rounds the ratio to the nearest integer, with halves going
                    // to the even neighbour.
                    int cPMicroPerMacroNominal = Convert.ToInt32(gdMacroTickInSecs / cPdMicrotick, m_formatProvider);

                    ctrl.GetParameter("pMicroPerMacroNom").Value = cPMicroPerMacroNominal;
                }
                else
                {
                    int cPMicroPerMacroNominal = Convert.ToInt32(ctrl.GetParameter("pMicroPerMacroNom").Value, m_formatProvider);
                    double cPdMicrotick = Convert.ToDouble(gdMacroTickInSecs / cPMicroPerMacroNominal, m_formatProvider);

                    ctrl.GetParameter("pdMicrotick").Value = cPdMicrotick;
                }

                // Missing external offset and rate corrections default to 0.
                if (ctrl.GetParameter("pExternOffsetCorrection").Value == null)
                    ctrl.GetParameter("pExternOffsetCorrection").Value = 0;

                if (ctrl.GetParameter("pExternRateCorrection").Value == null)
                    ctrl.GetParameter("pExternRateCorrection").Value = 0;

                if (ctrl.GetParameter("pdListenTimeout").Value == null)
                {
                    // cPdListenTimeout = 2 * (pMicroPerCycle + WCDT) -> WCDT is only the worst cycle lenght detector, worst case drift is not respected.
                    double cPMicroPerCycle = Convert.ToDouble(ctrl.GetParameter("pMicroPerCycle").Value, m_formatProvider);
                    double cPdMaxDrift = Convert.ToDouble(ctrl.GetParameter("pdMaxDrift").Value, m_formatProvider);
                    // With pMicroPerCycle 200000 and pdMaxDrift 601 the timeout is 2 × 200601 =
                    // 401202.
                    uint cPdListenTimeout = Convert.ToUInt32(2 * (cPMicroPerCycle + cPdMaxDrift), m_formatProvider);

                    ctrl.GetParameter("pdListenTimeout").Value = cPdListenTimeout;
                }

                // Decoding Correction
                // Internal Delay Compensation
                if (ctrl.GetParameter("pDecodingCorrection").Value == null)
                {
                    // The constants below and the cluster gdTSSTransmitter, gdBit and the
                    // controller pdMicrotick feed one rounded formula.
                    double gdTSSTransmitterBit = Convert.ToDouble(flexRayCluster.GetParameter("gdTSSTransmitter").Value, m_formatProvider);
                    double colEarlyRx = 1.0;
                    double pDCoDeTSSAdj = 2.0;
                    double pSampleFactor = 8.0;
                    double drei = 5.0;
                    double pDCoSampleClockPeriod = 2.0;
                    double pDCoSpBi0Source = Convert.ToDouble(flexRayCluster.GetParameter("gdBit").Value, m_formatProvider);
                    double pDCoSpBi0 = Convert.ToDouble(pDCoSpBi0Source / pSampleFactor, m_formatProvider);
                    double pdMicrotick = Convert.ToDouble(ctrl.GetParameter("pdMicrotick").Value, m_formatProvider);
                    // The number of sample periods per microtick; with gdBit 0.1 and pdMicrotick
                    // 0.025 it is 0.025 / 0.0125 = 2.
                    double pDCoRxSampleClockPeriod = Convert.ToDouble(pdMicrotick / pDCoSpBi0, m_formatProvider);

                    
                    // With gdTSSTransmitter 9 and the ratio 2: ((9 + 1 + 1) × 8 + 5 + 2) / 2 =
                    // 47.5, and Math.Round rounds halves to the even neighbour, giving 48.
                    uint cPDecodingCorrection = Convert.ToUInt32(Math.Round(((gdTSSTransmitterBit + colEarlyRx + 0.5 * pDCoDeTSSAdj) * pSampleFactor + drei + pDCoSampleClockPeriod) / pDCoRxSampleClockPeriod), m_formatProvider);
                    ctrl.GetParameter("pDecodingCorrection").Value = cPDecodingCorrection;
                }

                // Calculate cPMicroInitialOffset_A
                if (ctrl.GetParameter("pMicroInitialOffsetA").Value == null)
                {
                    // Reads the pMicroPerMacroNom and pDecodingCorrection stored above, so those
                    // blocks must precede this one.
                    double cPMicroPerMacroNominalOne = Convert.ToDouble(ctrl.GetParameter("pMicroPerMacroNom").Value, m_formatProvider);
                    double cPDecodingCorrectionOne = Convert.ToDouble(ctrl.GetParameter("pDecodingCorrection").Value, m_formatProvider);
                    double cPdDelayCompensationA = Convert.ToDouble(ctrl.GetParameter("pDelayCompensationA").Value, m_formatProvider);
                    // Nominal minus the remainder: with nominal 40, correction 48 and delay
                    // compensation 1, 49 % 40 = 9 gives 31. A sum that is an exact multiple yields
                    // 40, not 0.
                    uint cPMicroInitialOffsetOne = Convert.ToUInt32((cPMicroPerMacroNominalOne - ((cPDecodingCorrectionOne + cPdDelayCompensationA) % cPMicroPerMacroNominalOne)), m_formatProvider);

                    ctrl.GetParameter("pMicroInitialOffsetA").Value = cPMicroInitialOffsetOne;
                }

                // Calculate cPMicroInitialOffsetB
                if (ctrl.GetParameter("pMicroInitialOffsetB").Value == null)
                {
                    double cPMicroPerMacroNominalTwo = Convert.ToDouble(ctrl.GetParameter("pMicroPerMacroNom").Value, m_formatProvider);
                    double cPDecodingCorrectionTwo = Convert.ToDouble(ctrl.GetParameter("pDecodingCorrection").Value, m_formatProvider);
                    double cPdDelayCompensationB = Convert.ToDouble(ctrl.GetParameter("pDelayCompensationB").Value, m_formatProvider);
                    // Same formula as channel A, using pDelayCompensationB.
                    uint cPMicroInitialOffsetTwo = Convert.ToUInt32((cPMicroPerMacroNominalTwo - ((cPDecodingCorrectionTwo + cPdDelayCompensationB) % cPMicroPerMacroNominalTwo)), m_formatProvider);

                    ctrl.GetParameter("pMicroInitialOffsetB").Value = cPMicroInitialOffsetTwo;
                }

                if (ctrl.GetParameter("pSamplesPerMicrotick").Value == null)
                {
                    double cPdMicrotickElement = Convert.ToDouble(ctrl.GetParameter("pdMicrotick").Value);
                    double gdSampleClockPeriodElement = Convert.ToDouble(flexRayCluster.GetParameter("gdSampleClockPeriod").Value);
                    // Uses gdSampleClockPeriod from the cluster block; with 0.025 / 0.0125 the
                    // result rounds to 2 samples.
                    uint cPSamplesPerMicrotick = Convert.ToUInt32(Math.Round(cPdMicrotickElement / gdSampleClockPeriodElement));

                    ctrl.GetParameter("pSamplesPerMicrotick").Value = cPSamplesPerMicrotick;
                }

                // A cluster-level default placed inside the controller loop, so it is applied only
                // when at least one controller remains.
                if (flexRayCluster.GetParameter("gNetworkManagementVectorLength").Value == null)
                    flexRayCluster.GetParameter("gNetworkManagementVectorLength").Value = 0;
            }

            // Always overwritten, and it becomes 0 when no controller remains.
            flexRayCluster.GetParameter("gMaxPayloadLengthDynamic").Value = maxDynamicPartPayloadLenghtInBytes;

            // Correction for USER0001
            foreach (IElementSuperUser LSDU in new List<IElementSuperUser>(m_ECUNetworkData.GetElements(EElementType.Frame)))
            {
                IElement LSDUElem = (IElement)LSDU;
                // Both collections are copied into lists so that deleting frame instances does not
                // disturb the enumeration.
                List<IElement> framesForLSDU = new List<IElement>(LSDUElem.GetChildren(EElementType.FrameInstance));

                // Only frames with more than one frame instance are touched, and at most one
                // instance, the first whose Id ends with "0000", is deleted.
                if (framesForLSDU.Count > 1)
                {
                    foreach (IElement frameInstance in framesForLSDU)
                    {
                        if (frameInstance.Id.EndsWith("0000"))
                        {
                            m_ECUNetworkData.DeleteElement(frameInstance.Id);
                            break;
                        }
                        
                    }
                }
            }

            // correct the PDU parameter if a single LSDU, Frame is used for both channels
            IList<IElementSuperUser> ecuChannels = m_ECUNetworkData.GetElements(EElementType.Channel);
            // Applies only to single-channel networks. Each PDU and signal instance goes to
            // CorrectPDUTiming when the channel's name value equals the character 'B', and every
            // one goes to ClearCh2PDUTiming.
            if (ecuChannels.Count == 1) // simply ignore networks with two channels as we do not know which channels triggering we should take
            {
                foreach (IElementSuperUser pduSuper in m_ECUNetworkData.GetElements(EElementType.PDU))
                {
                    IElement pdu = (IElement)pduSuper;
                    if (ecuChannels[0].GetParameter("FlexRayChannelName").Value.Equals('B'))
                    {
                        CorrectPDUTiming(pdu);
                    }
                    ClearCh2PDUTiming(pdu);
                }
                foreach (IElementSuperUser structElementSuper in m_ECUNetworkData.GetElements(EElementType.SignalInstance))
                {
                    IElement structElement = (IElement)structElementSuper;
                    if (ecuChannels[0].GetParameter("FlexRayChannelName").Value.Equals('B'))
                    {
                        CorrectPDUTiming(structElement);
                    }
                    ClearCh2PDUTiming(structElement);
                }
            }
            
            
            // A final pass sets any triggering still null to Disconnected, covering instances the
            // PDU loop never reached, such as those under PDUs whose triggering was already
            // imported.
            foreach (IElementSuperUser sigInstanceSuper in m_ECUNetworkData.GetElements(EElementType.SignalInstance))
            {
                IElement sigInstance = (IElement)sigInstanceSuper;
                if (sigInstance.GetParameter("FrameTriggeringType").Value == null)
                {
                    sigInstance.GetParameter("FrameTriggeringType").Value = EFrameTriggeringType.Disconnected;
                }
                if (sigInstance.GetParameter("FrameTriggeringTypeCh2").Value == null)
                {
                    sigInstance.GetParameter("FrameTriggeringTypeCh2").Value = EFrameTriggeringType.Disconnected;
                }
            }
        }
    }
}
