/*
 * Fills in FlexRay values that the imported KMatrix model leaves empty, and writes the results
 * back through the same GetValue/SetValue accessors it reads them from. Work runs in a fixed
 * order: cluster timing and wakeup values first, then LPDU offsets and the dynamic flag, then
 * per-frame triggering types, offsets and sync/startup flags, then communication controller
 * parameters, then cleanup of timings and of single-channel data. Later steps read values that
 * earlier steps wrote, such as IsDynamicFlexRayFrame, GdBit, PdMicrotick and GdSampleClockPeriod,
 * so reordering the sections changes or breaks the results. Values that are already present are
 * normally kept; only missing ones are derived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Common.BusData.Importer;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.DataAccessInterface;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Implementation of the KMatrix importer
    /// </summary>
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Calculates the missing data to complete the KM-Model
        /// </summary>
        protected override void CalculateMissingParameter()
        {
            IKMatrixCluster cluster = kMatrixEntities.Cluster;
            IKMatrixClusterData clusterData = cluster.Data;

            IKMatrixCommunicationController commControl = kMatrixEntities.CommunicationController;
            IKMatrixCommunicationControllerData commControlData = commControl.Data;

            IKMatrixFrame frame = kMatrixEntities.Frame;
            IKMatrixFrameData frameData = frame.Data;

            IKMatrixFrameMultiplexer frameMultiplexer = kMatrixEntities.FrameMultiplexer;

            IKMatrixSubFrame subFrame = kMatrixEntities.SubFrame;

            IKMatrixLPDU lpdu = kMatrixEntities.LPDU;

            IKMatrixAbsolutelyScheduledTiming absTiming = kMatrixEntities.AbsolutelyScheduledTiming;

            IKMatrixChannel channel = kMatrixEntities.Channel;
            uint maxPayloadLengthDynamic = 0;
            // The cluster is the first child of the first root top node; First() throws
            // InvalidOperationException when either sequence is empty, so the model must contain a
            // root node with a cluster under it.
            IObjectBase clusterObject = kMatrixEntities.Root.Relations.IsParentOfKMatrixCluster.Children(kMatrixEntities.Root.TopNodes.First()).First();

            // Calc Common Values
            double gdMacroTick = Convert.ToDouble(clusterData.GdMacrotick.GetValue(clusterObject), formatProvider);
            // Value on an empty nullable throws, so GdStaticSlot, GNumberOfStaticSlots, GdMinislot
            // and GNumberOfMinislots must be present in the imported data.
            uint gdStaticSlot = clusterData.GdStaticSlot.GetValue(clusterObject).Value;
            uint numberOfStaticSlots = clusterData.GNumberOfStaticSlots.GetValue(clusterObject).Value;
            // The length is slots times slot length times macrotick. Example: 50 static slots of
            // 24 macroticks at a macrotick of 1.0 give 50 * 24 * 1.0 = 1200. This value is reused
            // below as the offset of every dynamic LPDU and frame.
            double staticPartLength = Convert.ToDouble(numberOfStaticSlots * gdStaticSlot * gdMacroTick, m_formatProvider);

            uint gdMiniSlot = clusterData.GdMinislot.GetValue(clusterObject).Value;
            uint numberOfMiniSlots = clusterData.GNumberOfMinislots.GetValue(clusterObject).Value;
            // Same shape as the static part, using minislots. Example: 200 minislots of 5
            // macroticks at 1.0 give 1000.
            double dynamicPartLength = Convert.ToDouble(numberOfMiniSlots * gdMiniSlot * gdMacroTick, m_formatProvider);

            clusterData.StaticPartLength.SetValue(clusterObject, staticPartLength);
            clusterData.DynamicPartLength.SetValue(clusterObject, dynamicPartLength);

            // Calc clusterData
            double? gdBit = clusterData.GdBit.GetValue(clusterObject);
            // When no bit time is stored it is derived as the inverse of Speed. Example: Speed 10
            // gives GdBit 0.1.
            if (!gdBit.HasValue)
            {
                double speed = Convert.ToDouble(clusterData.Speed.GetValue(clusterObject), formatProvider);
                clusterData.GdBit.SetValue(clusterObject, 1 / speed);
            }

            // Re-read after the possible write so CalcBitTime holds the stored value in both
            // branches; every later bit-time formula in this method starts from it.
            gdBit = clusterData.GdBit.GetValue(clusterObject);
            double CalcBitTime = Convert.ToDouble(gdBit.Value, formatProvider);

            uint? preCASRxLowMax = clusterData.GdCASRxLowMax.GetValue(clusterObject);
            // Derived only when absent. With gdBit 0.1 the shortened bit time is 0.1 * 0.9985 =
            // 0.09985. With gdTSSTransmitter 9: 2 * 39 * 1.0015 / 0.9985 = 78.234, plus 2 * 0.4 /
            // 0.09985 = 8.012, totals 86.246, and Ceiling gives 87.
            if (!preCASRxLowMax.HasValue)
            {
                double gdTSSTransmitter = Convert.ToDouble(clusterData.GdTSSTransmitter.GetValue(clusterObject), formatProvider);
                double pDDFps = 30;
                double pDeltaRes = 0.0015;
                double c = 0.4;
                var pTransmissi = Convert.ToDouble(CalcBitTime, formatProvider);
                double pBitTime = pTransmissi * (1 - pDeltaRes);
                // according to FlexRay Communication System Protocol V2.0.4 section 3.9.1.1.3
                uint gdCASRxLowMax = Convert.ToUInt32(Math.Ceiling(2 * (gdTSSTransmitter + pDDFps) * (1 + pDeltaRes) / (1 - pDeltaRes) + 2 * c / pBitTime), m_formatProvider);
                clusterData.GdCASRxLowMax.SetValue(clusterObject, gdCASRxLowMax);
            }

            uint? preWakeupSymbolTxIdle = clusterData.GdWakeupSymbolTxIdle.GetValue(clusterObject);
            if (!preWakeupSymbolTxIdle.HasValue)
            {
                double wusTxIdle = 18;
                double gdBitValue = Convert.ToDouble(clusterData.GdBit.GetValue(clusterObject), formatProvider);
                // The idle phase is a fixed 18 divided by the bit time, rounded up. Example: 18 /
                // 0.1 = 180.
                uint gdWakeupSymbolTxIdle = Convert.ToUInt32(Math.Ceiling(wusTxIdle / gdBitValue), m_formatProvider);
                clusterData.GdWakeupSymbolTxIdle.SetValue(clusterObject, gdWakeupSymbolTxIdle);
            }

            uint? preWakeupSymbolTxLow = clusterData.GdWakeupSymbolTxLow.GetValue(clusterObject);
            // if TxLow is not available calculate that value
            if (!preWakeupSymbolTxLow.HasValue)
            {
                double wusTxLow = 6;
                double pTransmissi = Convert.ToDouble(CalcBitTime, m_formatProvider);
                // The low phase is a fixed 6 divided by the bit time, rounded up. Example: 6 / 0.1
                // = 60.
                uint gdWakeupSymbolTxLow = Convert.ToUInt32(Math.Ceiling(wusTxLow / pTransmissi), m_formatProvider);
                clusterData.GdWakeupSymbolTxLow.SetValue(clusterObject, gdWakeupSymbolTxLow);
            }

            // if RxIdle is not available calculate that value
            // according to FlexRay Communication System Protocol p35
            uint? preWakeupSymbolRxIdle = clusterData.GdWakeupSymbolRxIdle.GetValue(clusterObject);
            // This formula reads GdWakeupSymbolTxIdle and GdWakeupSymbolTxLow, so it must come
            // after the two blocks above that may have just filled them. Example: with 180 and 60,
            // (179.73 - 60.09) / 2.003 = 59.73, and Floor gives 59.
            if (!preWakeupSymbolRxIdle.HasValue)
            {
                double pDeltaRes = 0.0015;
                double gdWakeupSymbolTxIdle = Convert.ToDouble(clusterData.GdWakeupSymbolTxIdle.GetValue(clusterObject), formatProvider);
                double gdWakeupSymbolTxLow = Convert.ToDouble(clusterData.GdWakeupSymbolTxLow.GetValue(clusterObject), formatProvider);

                uint gdWakeupSymbolRxIdle = Convert.ToUInt32(Math.Floor((gdWakeupSymbolTxIdle * (1 - pDeltaRes) - gdWakeupSymbolTxLow * (1 + pDeltaRes)) / (2 * (1 + pDeltaRes))), m_formatProvider);
                clusterData.GdWakeupSymbolRxIdle.SetValue(clusterObject, gdWakeupSymbolRxIdle);
            }

            // if RxLow is not available calculate that value
            // according to FlexRay Communication System Protocol p35
            uint? preWakeupSymbolRxLow = clusterData.GdWakeupSymbolRxLow.GetValue(clusterObject);
            // With TxLow 60 and bit time 0.1: (2 * 0.45 + 0.45) / 0.09985 = 13.52, rounded up to
            // 14. Then 14 * 0.9985 / 1.0015 = 13.958, and 60 - 13.958 = 46.04, which Floor turns
            // into 46. The inner Ceiling rounds the delay to whole bits before it is scaled.
            if (!preWakeupSymbolRxLow.HasValue)
            {
                double pDeltaRes = 0.0015;
                double gdWakeupSymbolTxLow = Convert.ToDouble(clusterData.GdWakeupSymbolTxLow.GetValue(clusterObject), formatProvider);

                double pDDFpsIdleTr = 2;
                double c_der = 0.45;
                double c = 0.45;
                double pTransmissi = Convert.ToDouble(CalcBitTime, m_formatProvider);
                double pBitTime = pTransmissi * (1 - pDeltaRes);
                uint gdWakeupSymbolRxLow = Convert.ToUInt32(Math.Floor(gdWakeupSymbolTxLow - Math.Ceiling((pDDFpsIdleTr * c_der + c) / pBitTime) * (1 - pDeltaRes) / (1 + pDeltaRes)), m_formatProvider);
                clusterData.GdWakeupSymbolRxLow.SetValue(clusterObject, gdWakeupSymbolRxLow);
            }

            // if RxWindow is not available calculate that value
            // according to FlexRay Communication System Protocol p35
            uint? preWakeupSymbolRxWindow = clusterData.GdWakeupSymbolRxWindow.GetValue(clusterObject);
            // The window covers two low phases plus one idle phase, widened by the resolution
            // factor and rounded up. Example: (2 * 60 + 180) * 1.0015 / 0.9985 = 300.90, which
            // gives 301.
            if (!preWakeupSymbolRxWindow.HasValue)
            {
                double pDeltaRes = 0.0015;
                double gdWakeupSymbolTxIdle = Convert.ToDouble(clusterData.GdWakeupSymbolTxIdle.GetValue(clusterObject), formatProvider);
                double gdWakeupSymbolTxLow = Convert.ToDouble(clusterData.GdWakeupSymbolTxLow.GetValue(clusterObject), formatProvider);

                uint gdWakeupSymbolRxWindow = Convert.ToUInt32(Math.Ceiling((2 * gdWakeupSymbolTxLow + gdWakeupSymbolTxIdle) * (1 + pDeltaRes) / (1 - pDeltaRes)), m_formatProvider);
                clusterData.GdWakeupSymbolRxWindow.SetValue(clusterObject, gdWakeupSymbolRxWindow);

            }

            // if gdSampleClockPeriod is not available calculate that value
            // according to FlexRay Communication System Protocol p42
            double? preSampleClockPeriod = clusterData.GdSampleClockPeriod.GetValue(clusterObject);
            // The sample clock period is an eighth of the bit time. Example: 0.1 / 8 = 0.0125.
            // PSamplesPerMicrotick in the controller loop below reads this value.
            if (!preSampleClockPeriod.HasValue)
            {
                double fClockDev = 8;
                double pTransmissi = Convert.ToDouble(CalcBitTime, m_formatProvider);
                double gdSampleClockPeriod = pTransmissi / fClockDev;
                clusterData.GdSampleClockPeriod.SetValue(clusterObject, gdSampleClockPeriod);
            }

            // Classifies each LPDU by slot. Slot ids start at 1, so the first static slot gets
            // offset 0. Example: slot 3 with macrotick 1.0 and static slot 24 gives (3 - 1) * 1.0
            // * 24 = 48. With 50 static slots, slot 50 is still static and slot 51 is dynamic.
            // Dynamic LPDUs all share the static part length as their offset. The frame loop below
            // reads IsDynamicFlexRayFrame, so this loop must run first.
            foreach (IObjectBase l in lpdu.TopNodes)
            {
                int slotId = Convert.ToInt32(lpdu.Data.SlotId.GetValue(l), formatProvider);
                if (slotId <= numberOfStaticSlots)
                {
                    lpdu.Data.IsDynamicFlexRayFrame.SetValue(l, false);
                    lpdu.Data.Offset.SetValue(l, Convert.ToUInt32((slotId - 1) * gdMacroTick * gdStaticSlot, m_formatProvider));
                }
                else
                {
                    lpdu.Data.IsDynamicFlexRayFrame.SetValue(l, true);
                    lpdu.Data.Offset.SetValue(l, Convert.ToUInt32(staticPartLength, m_formatProvider));
                }
            }

            // Calc FibexElements  
            EBitCountingPolicyType? bitCountPolicy = clusterData.BitCountingPolicy.GetValue(clusterObject);


            // Each frame gets a channel A triggering type, a channel B triggering type, an offset,
            // sync and startup flags, and static subframe types. Each of these is derived only
            // where the value is missing, except for the flags, the offset and the static subframe
            // types, which are always rewritten.
            foreach (IObjectBase i in frame.TopNodes)
            {
                EFrameTriggeringType? preTriggeringType = frameData.FrameTriggeringType.GetValue(i);
                // The channel A type starts as Unknown and stays Unknown when the frame is not on
                // channel A. In that case Unknown is stored with no hint message, because the
                // message is sent only inside the connected branch.
                if (!preTriggeringType.HasValue)
                {
                    EFrameTriggeringType pFCMC_Transmis = EFrameTriggeringType.Unknown;

                    bool connectedWithChannel = false;
                    // The channel test runs only when the cluster has exactly two channels. With
                    // one channel, or any other count, the frame is treated as connected.
                    if (cluster.Relations.IsParentOfKMatrixChannel.Children(clusterObject).Count() == 2)
                    {
                        connectedWithChannel = IsFrameConnectedWithChannel(i, "A");
                    }
                    else
                    {
                        connectedWithChannel = true;
                    }

                    if (connectedWithChannel)
                    {
                        // First() throws when the frame has no parent LPDU. The dynamic flag is
                        // read from that LPDU, as computed in the LPDU loop above.
                        IObjectBase parentLPDU = frame.Relations.IsChildOfKMatrixLPDU.Children(i).First();
                        bool pIsDynamicFlexRayFrame = Convert.ToBoolean(lpdu.Data.IsDynamicFlexRayFrame.GetValue(parentLPDU), formatProvider);

                        // A frame without multiplexers gets its type straight from the LPDU flag:
                        // StaticMCRepOnlySingle for a dynamic frame, StaticRepOnlySingle
                        // otherwise.
                        if (frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(i).Count() == 0)
                        {
                            if (pIsDynamicFlexRayFrame)
                            {
                                pFCMC_Transmis = EFrameTriggeringType.StaticMCRepOnlySingle;
                            }
                            else
                            {
                                pFCMC_Transmis = EFrameTriggeringType.StaticRepOnlySingle;
                            }
                        }
                        else
                        {
                            // Holds each distinct subframe triggering type found under the frame's
                            // multiplexers. The type chosen for the frame depends only on which
                            // types occur, not on how often they occur.
                            List<EFrameTriggeringType> pFCMC_NrOfSubframe_Tra = new List<EFrameTriggeringType>();
                            // The value is taken from PayloadLength and passed as is to
                            // DetermineSubFrameStartBitPosition.
                            int? nrOfSubframes = frameData.PayloadLength.GetValue(i);
                            foreach (IObjectBase frameMul in frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(i))
                            {
                                // The multiplexer's static and dynamic segment lists are read once
                                // per multiplexer and then shared by all of its subframes.
                                IList<uint> bitPositionsDynamic = frameMultiplexer.Data.DynamicSegmentBitPositions.GetValue(frameMul);
                                IList<EEndianessType> endianessTypesDynamic = frameMultiplexer.Data.DynamicSegmentEndianesses.GetValue(frameMul);
                                IList<uint> lengthsDynamic = frameMultiplexer.Data.DynamicSegmentLengths.GetValue(frameMul);
                                IList<uint> bitPositionsStatic = frameMultiplexer.Data.StaticSegmentBitPositions.GetValue(frameMul);
                                IList<EEndianessType> endianessTypesStatic = frameMultiplexer.Data.StaticSegmentEndianesses.GetValue(frameMul);
                                IList<uint> lengthsStatic = frameMultiplexer.Data.StaticSegmentLengths.GetValue(frameMul);

                                foreach (IObjectBase subFrameObject in frameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(frameMul))
                                {
                                    // Defaults that apply when a segment list is empty: little
                                    // endian and bit position 0. The branches below overwrite them
                                    // when data exists.
                                    subFrame.Data.Endianess.SetValue(subFrameObject, EEndianessType.LittleEndian);
                                    subFrame.Data.BitPosition.SetValue(subFrameObject, 0);

                                    // SubPDUType must be set on every subframe, or Value throws.
                                    // STATIC subframes use the static segment lists and all others
                                    // use the dynamic lists.
                                    ESubPDUType subPDUType = subFrame.Data.SubPDUType.GetValue(subFrameObject).Value;
                                    if (subPDUType == ESubPDUType.STATIC)
                                    {
                                        // Only the first endianness entry is used, even when the
                                        // segment lists hold several entries.
                                        if (endianessTypesStatic.Count > 0)
                                        {
                                            subFrame.Data.Endianess.SetValue(subFrameObject, endianessTypesStatic[0]);
                                        }

                                        uint subFrameStartBitPosition = DetermineSubFrameStartBitPosition(subFrame, subFrameObject, nrOfSubframes, bitPositionsStatic, lengthsStatic, bitCountPolicy);
                                        subFrame.Data.BitPosition.SetValue(subFrameObject, subFrameStartBitPosition);

                                        // More than one static segment position triggers hint
                                        // message 1317 for this subframe; the bit position
                                        // computed above is still stored.
                                        if (bitPositionsStatic.Count > 1)
                                        {
                                            m_SendMessage(MessageIDList.MessageID_1317, MessagePriority.MessagePriorityHintLog, this, FibexIdAcc.GetValue(subFrameObject));
                                        }
                                    }
                                    else
                                    {
                                        if (endianessTypesDynamic.Count > 0)
                                        {
                                            subFrame.Data.Endianess.SetValue(subFrameObject, endianessTypesDynamic[0]);
                                        }

                                        uint subFrameStartBitPosition = DetermineSubFrameStartBitPosition(subFrame, subFrameObject, nrOfSubframes, bitPositionsDynamic, lengthsDynamic, bitCountPolicy);
                                        subFrame.Data.BitPosition.SetValue(subFrameObject, subFrameStartBitPosition);

                                        // Dynamic counterpart of the check above: more than one
                                        // dynamic segment position triggers hint message 1318.
                                        if (bitPositionsDynamic.Count > 1)
                                        {
                                            m_SendMessage(MessageIDList.MessageID_1318, MessagePriority.MessagePriorityHintLog, this, FibexIdAcc.GetValue(subFrameObject));
                                        }
                                    }

                                    EFrameTriggeringType? preTriggTypeSubFrame = subFrame.Data.FrameTriggeringType.GetValue(subFrameObject);
                                    // A missing subframe type gets the same default as a frame
                                    // without multiplexers, so the subframe's type becomes
                                    // readable through Value just below.
                                    if (!preTriggTypeSubFrame.HasValue)
                                    {
                                        if (pIsDynamicFlexRayFrame)
                                        {
                                            subFrame.Data.FrameTriggeringType.SetValue(subFrameObject, EFrameTriggeringType.StaticMCRepOnlySingle);
                                        }
                                        else
                                        {
                                            subFrame.Data.FrameTriggeringType.SetValue(subFrameObject, EFrameTriggeringType.StaticRepOnlySingle);
                                        }
                                    }

                                    EFrameTriggeringType pPCSubFrame_Transmis = subFrame.Data.FrameTriggeringType.GetValue(subFrameObject).Value;

                                    if (!pFCMC_NrOfSubframe_Tra.Contains(pPCSubFrame_Transmis))
                                    {
                                        pFCMC_NrOfSubframe_Tra.Add(pPCSubFrame_Transmis);
                                    }
                                }

                            }

                            // For a dynamic frame, DynamicSelfOnly takes precedence. Next comes
                            // StaticNormRepFrames, which yields MCRepSelfOnly when
                            // StaticMCRepOnlySingle is also present and MCRepNorm otherwise.
                            // StaticMCRepOnlySingle alone yields MCRepOnlySingle. Any other
                            // combination leaves Unknown. Example: subframes that all took the
                            // dynamic default produce {StaticMCRepOnlySingle}, which yields
                            // MCRepOnlySingle.
                            if (pIsDynamicFlexRayFrame)
                            {
                                if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.DynamicSelfOnly))
                                {
                                    pFCMC_Transmis = EFrameTriggeringType.MCRepSelfOnly;

                                }
                                else if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.StaticNormRepFrames))
                                {
                                    if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.StaticMCRepOnlySingle))
                                    {
                                        pFCMC_Transmis = EFrameTriggeringType.MCRepSelfOnly;
                                    }
                                    else
                                    {
                                        pFCMC_Transmis = EFrameTriggeringType.MCRepNorm;
                                    }
                                }
                                else if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.StaticMCRepOnlySingle))
                                {
                                    pFCMC_Transmis = EFrameTriggeringType.MCRepOnlySingle;
                                }
                            }
                            else
                            {
                                // For a static frame, DynamicMC yields DynamicMultipleChannel.
                                // StaticRepOnlySingle yields DynamicMultipleChannel together with
                                // DynamicSefOnly and StaticRepOverLaid without it. DynamicSefOnly
                                // alone yields StaticRepWithLaidOver. Example: subframes that all
                                // took the static default produce {StaticRepOnlySingle}, which
                                // yields StaticRepOverLaid.
                                if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.DynamicMC))
                                {
                                    pFCMC_Transmis = EFrameTriggeringType.DynamicMultipleChannel;
                                }
                                else if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.StaticRepOnlySingle))
                                {
                                    if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.DynamicSefOnly))
                                    {
                                        pFCMC_Transmis = EFrameTriggeringType.DynamicMultipleChannel;
                                    }
                                    else
                                    {
                                        pFCMC_Transmis = EFrameTriggeringType.StaticRepOverLaid;
                                    }
                                }
                                else if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.DynamicSefOnly))
                                {
                                    pFCMC_Transmis = EFrameTriggeringType.StaticRepWithLaidOver;
                                }
                            }
                        }

                        // Unknown is still written to the frame below. This means the frame
                        // type is never left empty after the loop.
                        if (pFCMC_Transmis == EFrameTriggeringType.Unknown)
                        {
                            m_SendMessage(MessageIDList.MessageID_1341, MessagePriority.MessagePriorityHintLog, this, FibexIdAcc.GetValue(i));
                        }
                    }
                    frame.Data.FrameTriggeringType.SetValue(i, pFCMC_Transmis);
                }

                // Channel B mirrors the channel A logic, using FrameTriggeringTypeCh2 and a
                // channel test for "B". Unlike channel A, it leaves subframe endianness and bit
                // positions untouched, since those were already set on the channel A pass.
                EFrameTriggeringType? preTriggeringTypeCh2 = frameData.FrameTriggeringTypeCh2.GetValue(i);
                if (!preTriggeringTypeCh2.HasValue)
                {
                    EFrameTriggeringType pFCMC_Transmis = EFrameTriggeringType.Unknown;

                    bool connectedWithChannel = false;
                    if (cluster.Relations.IsParentOfKMatrixChannel.Children(clusterObject).Count() == 2)
                    {
                        connectedWithChannel = IsFrameConnectedWithChannel(i, "B");
                    }
                    else
                    {
                        connectedWithChannel = true;
                    }

                    if (connectedWithChannel)
                    {
                        IObjectBase parentLPDU = frame.Relations.IsChildOfKMatrixLPDU.Children(i).First();
                        bool pIsDynamicFlexRayFrame = Convert.ToBoolean(lpdu.Data.IsDynamicFlexRayFrame.GetValue(parentLPDU), formatProvider);

                        // Frames without multiplexers get the same type on channel B as on channel
                        // A, chosen from the LPDU flag.
                        if (frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(i).Count() == 0)
                        {
                            if (pIsDynamicFlexRayFrame)
                            {
                                pFCMC_Transmis = EFrameTriggeringType.StaticMCRepOnlySingle;
                            }
                            else
                            {
                                pFCMC_Transmis = EFrameTriggeringType.StaticRepOnlySingle;
                            }
                        }
                        else
                        {
                            List<EFrameTriggeringType> pFCMC_NrOfSubframe_Tra = new List<EFrameTriggeringType>();
                            // Only the subframes' Ch2 types are defaulted and collected here. The
                            // distinct set then passes through the same decision table used for
                            // channel A.
                            foreach (IObjectBase frameMul in frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(i))
                            {
                                foreach (IObjectBase subFrameObject in frameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(frameMul))
                                {
                                    EFrameTriggeringType? preTriggTypeSubFrame = subFrame.Data.FrameTriggeringTypeCh2.GetValue(subFrameObject);
                                    if (!preTriggTypeSubFrame.HasValue)
                                    {
                                        if (pIsDynamicFlexRayFrame)
                                        {
                                            subFrame.Data.FrameTriggeringTypeCh2.SetValue(subFrameObject, EFrameTriggeringType.StaticMCRepOnlySingle);
                                        }
                                        else
                                        {
                                            subFrame.Data.FrameTriggeringTypeCh2.SetValue(subFrameObject, EFrameTriggeringType.StaticRepOnlySingle);
                                        }
                                    }

                                    EFrameTriggeringType pPCSubFrame_Transmis = subFrame.Data.FrameTriggeringTypeCh2.GetValue(subFrameObject).Value;

                                    if (!pFCMC_NrOfSubframe_Tra.Contains(pPCSubFrame_Transmis))
                                    {
                                        pFCMC_NrOfSubframe_Tra.Add(pPCSubFrame_Transmis);
                                    }
                                }

                            }

                            if (pIsDynamicFlexRayFrame)
                            {
                                if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.DynamicSelfOnly))
                                {
                                    pFCMC_Transmis = EFrameTriggeringType.MCRepSelfOnly;

                                }
                                else if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.StaticNormRepFrames))
                                {
                                    if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.StaticMCRepOnlySingle))
                                    {
                                        pFCMC_Transmis = EFrameTriggeringType.MCRepSelfOnly;
                                    }
                                    else
                                    {
                                        pFCMC_Transmis = EFrameTriggeringType.MCRepNorm;
                                    }
                                }
                                else if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.StaticMCRepOnlySingle))
                                {
                                    pFCMC_Transmis = EFrameTriggeringType.MCRepOnlySingle;
                                }
                            }
                            else
                            {
                                if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.DynamicMC))
                                {
                                    pFCMC_Transmis = EFrameTriggeringType.DynamicMultipleChannel;
                                }
                                else if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.StaticRepOnlySingle))
                                {
                                    if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.DynamicSefOnly))
                                    {
                                        pFCMC_Transmis = EFrameTriggeringType.DynamicMultipleChannel;
                                    }
                                    else
                                    {
                                        pFCMC_Transmis = EFrameTriggeringType.StaticRepOverLaid;
                                    }
                                }
                                else if (pFCMC_NrOfSubframe_Tra.Contains(EFrameTriggeringType.DynamicSefOnly))
                                {
                                    pFCMC_Transmis = EFrameTriggeringType.StaticRepWithLaidOver;
                                }
                            }
                        }

                        // As on channel A, Unknown is stored below regardless, and hint message
                        // 1341 is sent only when the frame is on the channel.
                        if (pFCMC_Transmis == EFrameTriggeringType.Unknown)
                        {
                            m_SendMessage(MessageIDList.MessageID_1341, MessagePriority.MessagePriorityHintLog, this, FibexIdAcc.GetValue(i));
                        }
                    }
                    frame.Data.FrameTriggeringTypeCh2.SetValue(i, pFCMC_Transmis);
                }

                // The frame's slot id is converted independently of its LPDU. The offset rule
                // matches the LPDU loop: (slotId - 1) * macrotick * static slot length for static
                // slots, and the static part length for dynamic slots.
                int slotId = Convert.ToInt32(frame.Data.SlotId.GetValue(i), formatProvider);
                // Both flags are cleared first, so a frame counts as sync or startup only when the
                // key slot check below sets it on this run.
                frameData.IsSyncFrame.SetValue(i, false);
                frameData.IsStartUpFrame.SetValue(i, false);

                if (slotId <= numberOfStaticSlots)
                {
                    frameData.Offset.SetValue(i, Convert.ToUInt32((slotId - 1) * gdMacroTick * gdStaticSlot, m_formatProvider));
                }
                else
                {
                    frameData.Offset.SetValue(i, Convert.ToUInt32(staticPartLength, m_formatProvider));
                }

                // The frame's out port leads to its sending controller. Frames without an out port
                // keep both flags false.
                var pPC_LPDUs = frame.Relations.IsChildOfKMatrixOutPort.Children(i);
                if (pPC_LPDUs.Count() > 0)
                {
                    IObjectBase commController = kMatrixEntities.OutPort.Relations.IsChildOfKMatrixCommunicationController.Children(pPC_LPDUs.First()).First();
                    uint? pKeySlotId = commControlData.PKeySlotId.GetValue(commController);
                    if (pKeySlotId.HasValue)
                    {
                        int pKeySlotId1 = Convert.ToInt32(commControlData.PKeySlotId.GetValue(commController), formatProvider);
                        // The controller's key slot must equal this frame's slot and lie in the
                        // static segment. Only then do PKeySlotUsedForSync and
                        // PKeySlotUsedForStartup turn on the matching flags.
                        if ((pKeySlotId1 == slotId) && (pKeySlotId1 <= numberOfStaticSlots))
                        {
                            if (Convert.ToBoolean(commControlData.PKeySlotUsedForSync.GetValue(commController), formatProvider))
                            {
                                frameData.IsSyncFrame.SetValue(i, true);
                            }

                            if (Convert.ToBoolean(commControlData.PKeySlotUsedForStartup.GetValue(commController), formatProvider))
                            {
                                frameData.IsStartUpFrame.SetValue(i, true);
                            }
                        }
                    }
                }

                // Value requires a channel A type to exist, which the block above guarantees when
                // it was missing. The type is then translated for the frame's STATIC subframes.
                EFrameTriggeringType triggeringType = frameData.FrameTriggeringType.GetValue(i).Value;
                foreach (IObjectBase frameMul in frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(i))
                {
                    foreach (IObjectBase subFrameObject in frameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(frameMul))
                    {
                        ESubPDUType subPDUType = subFrame.Data.SubPDUType.GetValue(subFrameObject).Value;

                        if (subPDUType == ESubPDUType.STATIC)
                        {
                            // Maps each combined frame type back to the type of its static
                            // subframes. Example: StaticRepOverLaid gives StaticRepOnlySingle.
                            // Types that have no case pass through unchanged. The result is stored
                            // back into triggeringType, and no mapped value is itself a case
                            // label, so every static subframe of the frame receives the same
                            // value. This overwrites what the subframe held before; dynamic
                            // subframes keep their value.
                            switch (triggeringType)
                            {
                                case EFrameTriggeringType.MCRepNorm:
                                    triggeringType = EFrameTriggeringType.StaticNormRepFrames;
                                    break;

                                case EFrameTriggeringType.StaticRepOverLaid:
                                    triggeringType = EFrameTriggeringType.StaticRepOnlySingle;
                                    break;

                                case EFrameTriggeringType.MCRepSelfOnly:
                                    triggeringType = EFrameTriggeringType.DynamicSelfOnly;
                                    break;

                                case EFrameTriggeringType.DynamicMultipleChannel:
                                    triggeringType = EFrameTriggeringType.DynamicMC;
                                    break;

                                case EFrameTriggeringType.MCRepOnlySingle:
                                    triggeringType = EFrameTriggeringType.StaticMCRepOnlySingle;
                                    break;

                                case EFrameTriggeringType.StaticRepWithLaidOver:
                                    triggeringType = EFrameTriggeringType.DynamicSefOnly;
                                    break;
                            }

                            subFrame.Data.FrameTriggeringType.SetValue(subFrameObject, triggeringType);
                        }
                    }
                }
            }

            // Calc CommunicationController Values
            List<IObjectBase> del = new List<IObjectBase>();
            // Controllers with no channel parent are gathered first and deleted in a second pass,
            // after the enumeration over TopNodes has finished.
            foreach (IObjectBase l in commControl.TopNodes)
            {
                if (commControl.Relations.IsChildOfKMatrixChannel.Children(l).Count() == 0)
                {
                    del.Add(l);
                }
            }
            foreach (IObjectBase d in del)
            {
                commControl.Delete(d);
            }

            StringBuilder sbWakeup = new StringBuilder();
            // Every remaining controller is completed in turn. Within one controller the steps
            // depend on each other: the microtick values feed the decoding correction, which in
            // turn feeds the micro initial offsets.
            foreach (IObjectBase l in commControl.TopNodes)
            {
                uint? initialOffset = clusterData.GMacroInitialOffset.GetValue(clusterObject);
                // A cluster-wide macro initial offset, when present, is copied to both channel A
                // and channel B, replacing any per-controller value.
                if (initialOffset.HasValue)
                {
                    commControlData.PMacroInitialOffsetA.SetValue(l, initialOffset);
                    commControlData.PMacroInitialOffsetB.SetValue(l, initialOffset);
                }

                //wakeupValue
                string commWakeup = commControlData.PWakeupChannel.GetValue(l);
                // A missing wakeup channel is built from the controller's channel names. The
                // builder is reloaded from the stored value on each pass and a name is appended
                // only if not already contained. Example: channels A and B give "A", then "AB".
                if (commWakeup == null)
                {
                    foreach (IObjectBase channelObject in commControl.Relations.IsChildOfKMatrixChannel.Children(l))
                    {
                        string channelName = kMatrixEntities.Channel.Data.FlexRayChannelName.GetValue(channelObject).ToString();
                        sbWakeup.Length = 0;
                        sbWakeup.Append(commControlData.PWakeupChannel.GetValue(l));
                        if (!sbWakeup.ToString().Contains(channelName))
                        {
                            sbWakeup.Append(channelName);
                            commControlData.PWakeupChannel.SetValue(l, sbWakeup.ToString());
                        }
                    }
                }

                // Keeps a running maximum of PPayloadLengthDynMax over all controllers; it is
                // written to the cluster after the loop.
                if (Convert.ToUInt32(commControlData.PPayloadLengthDynMax.GetValue(l), formatProvider) > maxPayloadLengthDynamic)
                {
                    maxPayloadLengthDynamic = Convert.ToUInt32(commControlData.PPayloadLengthDynMax.GetValue(l), formatProvider);
                }

                // If exactly one of the two microtick values is present, the other is derived from
                // it and the macrotick. Example: macrotick 1.0 and PdMicrotick 0.025 give 40
                // microticks per macrotick. Going the other way, 1.0 / 40 gives 0.025, a
                // floating-point division because gdMacroTick is a double. When both are present,
                // nothing changes.
                if (!commControlData.PMicroPerMacroNom.GetValue(l).HasValue && commControlData.PdMicrotick.GetValue(l).HasValue)
                {
                    double gdMicrotick = Convert.ToDouble(commControlData.PdMicrotick.GetValue(l), formatProvider);
                    uint pMicroPerMacroNom = Convert.ToUInt32(gdMacroTick / gdMicrotick, m_formatProvider);
                    commControlData.PMicroPerMacroNom.SetValue(l, pMicroPerMacroNom);
                }
                else if (!commControlData.PdMicrotick.GetValue(l).HasValue && commControlData.PMicroPerMacroNom.GetValue(l).HasValue)
                {
                    int gdMicroTick = Convert.ToInt32(commControlData.PMicroPerMacroNom.GetValue(l), formatProvider);
                    double pdMicrotick = Convert.ToDouble(gdMacroTick / gdMicroTick, m_formatProvider);
                    commControlData.PdMicrotick.SetValue(l, pdMicrotick);
                }
                else if (!commControlData.PdMicrotick.GetValue(l).HasValue && !commControlData.PMicroPerMacroNom.GetValue(l).HasValue)
                {
                    m_SendMessage(MessageIDList.MessageID_1319, MessagePriority.MessagePriorityError, this, FibexIdAcc.GetValue(l));
                    throw new InvalidDataException();
                }

                if (!commControlData.PExternOffsetCorrection.GetValue(l).HasValue)
                {
                    commControlData.PExternOffsetCorrection.SetValue(l, 0);
                }

                if (!commControlData.PExternRateCorrection.GetValue(l).HasValue)
                {
                    commControlData.PExternRateCorrection.SetValue(l, 0);
                }

                // Example: PMicroPerCycle 200000 and PdMaxDrift 601 give 2 * (200000 + 601) =
                // 401202.
                if (!commControlData.PdListenTimeout.GetValue(l).HasValue)
                {
                    double pMicroPerCycle = Convert.ToDouble(commControlData.PMicroPerCycle.GetValue(l), formatProvider);
                    double pdMaxDrift = Convert.ToDouble(commControlData.PdMaxDrift.GetValue(l), formatProvider);
                    uint pdListenTimeout = Convert.ToUInt32(2 * (pMicroPerCycle + pdMaxDrift), m_formatProvider);
                    commControlData.PdListenTimeout.SetValue(l, pdListenTimeout);
                }

                // With gdTSSTransmitter 9 the numerator is (9 + 1 + 0.5 * 2) * 8 + 5 + 2 = 95.
                // With bit 0.1 and microtick 0.025 the divisor is 0.025 / 0.0125 = 2, so 95 / 2 =
                // 47.5, which Math.Round rounds to the even value 48.
                if (!commControlData.PDecodingCorrection.GetValue(l).HasValue)
                {
                    double gdTSSTransmitter = Convert.ToDouble(clusterData.GdTSSTransmitter.GetValue(clusterObject), formatProvider);
                    double gdChannelIdle = 1;
                    double gdChannelIdleDelimiter = 2;
                    double adPropagationDelay = 8;
                    double PLL_LIMIT = 5;
                    double deltaPOC = 2;
                    double dBit = Convert.ToDouble(clusterData.GdBit.GetValue(clusterObject), formatProvider);
                    double dMicrotickToSample = Convert.ToDouble(dBit / adPropagationDelay, m_formatProvider);
                    double dMicrotick = Convert.ToDouble(commControlData.PdMicrotick.GetValue(l), formatProvider);
                    // This divides a microtick by an eighth of a bit, giving microticks per
                    // sample. PdMicrotick must already be known, so its derivation from
                    // PMicroPerMacroNom above has to run first.
                    double pDecodingCorrection = Convert.ToDouble(dMicrotick / dMicrotickToSample, m_formatProvider);
                    uint decodingCorrection = Convert.ToUInt32(Math.Round(((gdTSSTransmitter + gdChannelIdle + (0.5 * gdChannelIdleDelimiter)) * adPropagationDelay + PLL_LIMIT + deltaPOC) / pDecodingCorrection), m_formatProvider);
                    commControlData.PDecodingCorrection.SetValue(l, decodingCorrection);
                }

                // The offset is the remainder of decoding correction plus delay compensation,
                // subtracted from one macrotick in microticks. Example: 40 - ((48 + 2) % 40) = 30.
                // A remainder of 0 gives the full 40. This reads PMicroPerMacroNom and
                // PDecodingCorrection as possibly just derived above.
                if (!commControlData.PMicroInitialOffsetA.GetValue(l).HasValue)
                {
                    double pMicroPerMacroNom = Convert.ToDouble(commControlData.PMicroPerMacroNom.GetValue(l), formatProvider);
                    double pDecodingCorrection = Convert.ToDouble(commControlData.PDecodingCorrection.GetValue(l), formatProvider);
                    double pDelayCompensationA = Convert.ToDouble(commControlData.PDelayCompensationA.GetValue(l), formatProvider);
                    uint pMicroInitialOffsetA = Convert.ToUInt32(pMicroPerMacroNom - ((pDecodingCorrection + pDelayCompensationA) % pMicroPerMacroNom), m_formatProvider);
                    commControlData.PMicroInitialOffsetA.SetValue(l, pMicroInitialOffsetA);
                }

                // Channel B uses the same formula with PDelayCompensationB.
                if (!commControlData.PMicroInitialOffsetB.GetValue(l).HasValue)
                {
                    double pMicroPerMacroNom = Convert.ToDouble(commControlData.PMicroPerMacroNom.GetValue(l), formatProvider);
                    double pDecodingCorrection = Convert.ToDouble(commControlData.PDecodingCorrection.GetValue(l), formatProvider);
                    double pDelayCompensationB = Convert.ToDouble(commControlData.PDelayCompensationB.GetValue(l), formatProvider);
                    uint pMicroInitialOffsetB = Convert.ToUInt32(pMicroPerMacroNom - ((pDecodingCorrection + pDelayCompensationB) % pMicroPerMacroNom), m_formatProvider);
                    commControlData.PMicroInitialOffsetB.SetValue(l, pMicroInitialOffsetB);
                }

                // value is optional but is needed for algorithm
                if (!commControlData.PSamplesPerMicrotick.GetValue(l).HasValue)
                {
                    double pdMicrotick = Convert.ToDouble(commControlData.PdMicrotick.GetValue(l), formatProvider);
                    double gdSampleClockPeriod = Convert.ToDouble(clusterData.GdSampleClockPeriod.GetValue(clusterObject), formatProvider);
                    uint samplesPerMicrotick = Convert.ToUInt32(Math.Round(pdMicrotick / gdSampleClockPeriod));
                    commControlData.PSamplesPerMicrotick.SetValue(l, samplesPerMicrotick);
                }
                // This is a cluster value, so only the first controller pass can fill it. If no
                // controllers remain after deletion it stays unset.
                if (!clusterData.GNetworkManagementVectorLength.GetValue(clusterObject).HasValue)
                {
                    clusterData.GNetworkManagementVectorLength.SetValue(clusterObject, 0);
                }
            }

            //setting maximum value
            clusterData.GMaxPayloadLengthDynamic.SetValue(clusterObject, maxPayloadLengthDynamic);

            //removing non-used absolutelySchedulesTiming elements which are normaly used for lpdus for multiplexing
            foreach (IObjectBase l in lpdu.TopNodes.ToList())
            {
                List<IObjectBase> temp = lpdu.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(l).ToList();
                if (temp.Count > 1)
                {
                    foreach (IObjectBase child in temp)
                    {
                        if (IdAcc.GetValue(child).EndsWith("0000"))
                        {
                            absTiming.Delete(child);
                            break;
                        }
                    }
                }
            }

            IEnumerable<IObjectBase> channelsObject = channel.TopNodes;
            // Runs only when the model has exactly one channel. Each frame and then each subframe
            // passes through CorrectPDUTiming when that channel is named 'B', and through
            // ClearCh2PDUTiming in every case.
            if (channelsObject.Count() == 1) 
            {
                foreach (IObjectBase l in frame.TopNodes)
                {
                    if (channel.Data.FlexRayChannelName.GetValue(channelsObject.First()).Value.Equals('B'))
                    {
                        CorrectPDUTiming(l);
                    }
                    ClearCh2PDUTiming(l);
                }

                foreach (IObjectBase l in subFrame.TopNodes)
                {
                    if (channel.Data.FlexRayChannelName.GetValue(channelsObject.First()).Value.Equals('B'))
                    {
                        CorrectPDUTiming(l);
                    }
                    ClearCh2PDUTiming(l);
                }
            }

            // Final pass: any subframe still without a type on either channel gets Unknown, so
            // both fields hold a value once the method returns.
            foreach (IObjectBase l in subFrame.TopNodes)
            {
                EFrameTriggeringType? preTriggeringType = subFrame.Data.FrameTriggeringType.GetValue(l);
                if (!preTriggeringType.HasValue)
                {
                    subFrame.Data.FrameTriggeringType.SetValue(l, EFrameTriggeringType.Unknown);
                }

                EFrameTriggeringType? preTriggeringTypeCh2 = subFrame.Data.FrameTriggeringTypeCh2.GetValue(l);
                if (!preTriggeringTypeCh2.HasValue)
                {
                    subFrame.Data.FrameTriggeringTypeCh2.SetValue(l, EFrameTriggeringType.Unknown);
                }
            }
        }
    }
}
