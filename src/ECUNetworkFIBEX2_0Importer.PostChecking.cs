/*
 * Validates the FlexRay communication matrix held in kMatrixEntities after the import has filled
 * it, and clears out parts it cannot use. PostChecking runs its checks in a fixed order:
 * communication controllers, cycle length, unsupported frame content types, per-frame timing, slot
 * and multiplexer layout, unique short names and port frames, signal defaults, coding invalid
 * values and physical type usability, and finally key slots. Each hard error is sent through
 * m_SendMessage with Error priority and then ends the import with an InvalidDataException, so only
 * the first error found is reported. Warnings let the import continue but can change the model:
 * frames and signals are removed, defaults are cleared and coding flags are rewritten.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    #region Usings
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    using System.Collections;

    using TorneTec.Hbc.Data;

    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;

    using torneTec.FlexRayMM.MessageManager.Interfaces;

    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
    #endregion

    internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Must run after the model is fully filled, because it reads cluster, frame, signal,
        /// coding and controller data and also removes entries. It returns normally only when no
        /// error check fired. Each failure sends an Error message and then throws, so later checks
        /// never run, and any removals or flag changes already made stay in the model.
        /// </summary>
        private void PostChecking()
        {
            // Snapshot of the frame nodes, taken before the removal step for unsupported content
            // types below. The per-frame checks walk this list by index, so each pair of frames is
            // visited only once.
            IList<IObjectBase> communicationCycleTypes = kMatrixEntities.Frame.TopNodes.ToList();
            // Local aliases for the entity accessors. The checks below read and write the model
            // only through their Data and Relations members.
            IKMatrixChannel channel = this.kMatrixEntities.Channel;
            IKMatrixSignal signal = this.kMatrixEntities.Signal;
            IKMatrixSignalInstance signalInstance = this.kMatrixEntities.SignalInstance;
            IKMatrixFrame frame = this.kMatrixEntities.Frame;
            IKMatrixECU ecu = this.kMatrixEntities.ECU;
            IKMatrixClusterData clusterData = this.kMatrixEntities.Cluster.Data;
            IKMatrixFrameMultiplexer frameMultiplexer = this.kMatrixEntities.FrameMultiplexer;
            IKMatrixAbsolutelyScheduledTiming absolutelyScheduledTiming = this.kMatrixEntities.AbsolutelyScheduledTiming;
            IKMatrixSubFrame subFrame = this.kMatrixEntities.SubFrame;
            IKMatrixCoding coding = this.kMatrixEntities.Coding;
            IKMatrixCodingData codingData = coding.Data;
            IKMatrixAbstractPort inPort = this.kMatrixEntities.AbstractPort;
            IKMatrixCommunicationController communicationController = this.kMatrixEntities.CommunicationController;
            #region Check that a communication controller exists
            // If there is no CommunicationController, the importer should stop its work and create the error message.
            bool isNoCommunicationControllerFound = true;
            // The check passes as soon as any channel has at least one communication controller
            // child. If the model has no channels at all, the flag stays true and the import
            // fails.
            foreach (IObjectBase channel1 in this.kMatrixEntities.Channel.TopNodes)
            {
                // If we find at least one communication controller, break the loop.
                if (channel.Relations.IsParentOfKMatrixCommunicationController.Children(channel1).Count() > 0)
                {
                    isNoCommunicationControllerFound = false;
                    break;
                }
            }

            if (isNoCommunicationControllerFound)
            {
                // The message goes out before the throw so that the caller learns the reason,
                // because the exception itself carries no text. Every error exit in this method
                // follows the same pattern.
                this.m_SendMessage(MessageIDList.COMMUNICATIONCONTROLLERMISSING, MessagePriority.Error, this);
                throw new InvalidDataException();
            }
            #endregion

            // Only the first cluster is read. First throws if the model holds no cluster, before
            // any cycle data is checked.
            IObjectBase clusterType = this.kMatrixEntities.Cluster.TopNodes.First();

            #region Check the cycle length against the segment lengths
            // Macrotick duration as a double. The slot, minislot, NIT, symbol window and offset
            // counts below are multiplied by it, and the results are compared with gdCycle.
            double gdMacrotick = Convert.ToDouble(clusterData.GdMacrotick.GetValue(clusterType).Value, this.formatProvider);
            uint gdStaticSlot = clusterData.GdStaticSlot.GetValue(clusterType).Value;
            uint numberOfStaticSlots = clusterData.GNumberOfStaticSlots.GetValue(clusterType).Value;
            // Static segment length = number of slots × slot length × macrotick. For example, 10
            // slots of 20 macroticks with a macrotick of 1 give 200.
            double staticSegmentLength = Convert.ToDouble(numberOfStaticSlots * gdStaticSlot * gdMacrotick, this.formatProvider);

            uint gdMinislot = clusterData.GdMinislot.GetValue(clusterType).Value;
            uint gNumberOfMinislots = clusterData.GNumberOfMinislots.GetValue(clusterType).Value;
            // The dynamic segment length is built the same way. With 50 minislots of 5 macroticks
            // it is 250, and it is 0 when the cluster has no minislots.
            double dynamicSegmentLength = Convert.ToDouble(gNumberOfMinislots * gdMinislot * gdMacrotick, this.formatProvider);

            // NIT and symbol window are scaled by the macrotick here. gdCycle, by contrast, is
            // read without scaling and compared with these sums directly.
            double gdNIT = Convert.ToDouble(clusterData.GdNIT.GetValue(clusterType).Value * gdMacrotick, this.formatProvider);
            double gdSymbolWindow = Convert.ToDouble(clusterData.GdSymbolWindow.GetValue(clusterType).Value * gdMacrotick, this.formatProvider);
            double gdCycle = Convert.ToDouble(clusterData.GdCycle.GetValue(clusterType).Value, this.formatProvider);
            double gdActionPointOffset = Convert.ToDouble(clusterData.GdActionPointOffset.GetValue(clusterType).Value * gdMacrotick, this.formatProvider);
            double gdMinislotActionPointOffset = Convert.ToDouble(clusterData.GdMinislotActionPointOffset.GetValue(clusterType).Value * gdMacrotick, this.formatProvider);
            // This extra time is counted only when there is a dynamic segment and the action point
            // offset is larger than the minislot action point offset. Otherwise it stays 0.
            double minislotReducedOffsetTime = 0;
            // Raw counts of the same two offsets. They feed the second candidate sum, which adds
            // their difference without scaling it by gdMacrotick.
            uint actionPointOffset = clusterData.GdActionPointOffset.GetValue(clusterType).Value;
            uint minislotActionPointOffset = clusterData.GdMinislotActionPointOffset.GetValue(clusterType).Value;
            uint staticRemainderValue = 0;
            // The unsigned subtraction is done only when its result is positive, so
            // staticRemainderValue cannot wrap below zero.
            if (gNumberOfMinislots > 0 && actionPointOffset > minislotActionPointOffset)
            {
                staticRemainderValue = actionPointOffset - minislotActionPointOffset;
            }

            if (gNumberOfMinislots > 0 && gdActionPointOffset > gdMinislotActionPointOffset)
            {
                minislotReducedOffsetTime = gdActionPointOffset - gdMinislotActionPointOffset;
            }

            // gdCycle is accepted if it equals the floor or the ceiling of either candidate sum,
            // which allows for rounding. Continuing the example with NIT 20, symbol window 10 and
            // offsets 3 and 2 at macrotick 1: both sums are 200 + 250 + 20 + 10 + 1 = 481. So a
            // gdCycle of 481 passes and 480 fails.
            if (gdCycle != Math.Floor(staticSegmentLength + dynamicSegmentLength + gdNIT + gdSymbolWindow + minislotReducedOffsetTime) &&
                gdCycle != Math.Ceiling(staticSegmentLength + dynamicSegmentLength + gdNIT + gdSymbolWindow + minislotReducedOffsetTime) &&
                gdCycle != Math.Floor(staticSegmentLength + dynamicSegmentLength + gdNIT + gdSymbolWindow + staticRemainderValue) &&
                gdCycle != Math.Ceiling(staticSegmentLength + dynamicSegmentLength + gdNIT + gdSymbolWindow + staticRemainderValue))
            {
                this.m_SendMessage(MessageIDList.GDCYCLECANNOTRECALCULATEDBYIMPORTER, MessagePriority.Error, this);
                throw new InvalidDataException();
            }
            #endregion

            #region remove frames with uncompatible FrameContentType
            // ToList copies the frame nodes so that RemoveFrame can delete entries while this loop
            // runs over the copy.
            var allFrames = this.kMatrixEntities.Frame.TopNodes.ToList();
            foreach (IObjectBase frameType in allFrames)
            {
                var contenttype = frame.Data.FrameContentType.GetValue(frameType);
                var eFrameContentType = contenttype.Value;
                // A KMatrix import drops both diagnostic and network management frames. A
                // FIBEXPlus import keeps network management frames and drops only diagnostic ones.
                // Each removal is only a warning, so the import goes on.
                if (m_FIBEXPlusImporter == null) //import via KMatrix file
                {
                    if (eFrameContentType == EFrameContentType.UDS_Diag ||
                        eFrameContentType == EFrameContentType.NM_Frame)
                    {
                        // The warning carries the frame's FIBEX id so the removed frame can be
                        // identified.
                        this.m_SendMessage(MessageIDList.NOTSUPPORTEDFRAMECONTENTTYPE, MessagePriority.Warning, this, this.FibexIdAcc.GetValue(frameType));
                        this.RemoveFrame(frameType);
                    }
                }
                //import via FIBEXPlus file
                else if (eFrameContentType == EFrameContentType.UDS_Diag)
                {
                    this.m_SendMessage(MessageIDList.NOTSUPPORTEDFRAMECONTENTTYPE, MessagePriority.Warning, this, this.FibexIdAcc.GetValue(frameType));
                    this.RemoveFrame(frameType);
                }
            }
            #endregion

            // Per-frame checks run in this order: timing values and slot overlap, slot id range,
            // multiplexer and subframe layout, then the signals placed directly in the frame.
            for (int frameIndex = 0; frameIndex < communicationCycleTypes.Count; frameIndex++)
            {
                IObjectBase frameType = communicationCycleTypes[frameIndex];
                // Payload length is in bytes. The position checks below compare bit ends against
                // payloadLength * 8.
                uint payloadLength = Convert.ToUInt32(frame.Data.PayloadLength.GetValue(frameType).Value, this.formatProvider);
                EFrameTriggeringType triggeringType = frame.Data.FrameTriggeringType.GetValue(frameType).Value;
                int frameSlot = Convert.ToInt32(frame.Data.SlotId.GetValue(frameType).Value, this.formatProvider);
                // Channels the frame is sent on. They are fetched once and compared with each
                // later frame's channels in the overlap check.
                IEnumerable<IObjectBase> frameChannels = this.GetFrameChannels(frame, frameType);

                foreach (IObjectBase timingType in frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frameType))
                {
                    int cycleRepetition = Convert.ToInt32(absolutelyScheduledTiming.Data.CycleRepetition.GetValue(timingType).Value);
                    int baseCycle = Convert.ToInt32(absolutelyScheduledTiming.Data.BaseCycle.GetValue(timingType).Value);
                    // Cycle repetition must be a power of two from 1 to 64. Any other value,
                    // including 0, is an error.
                    if (cycleRepetition != 1 && cycleRepetition != 2 && cycleRepetition != 4 && cycleRepetition != 8 &&
                        cycleRepetition != 16 && cycleRepetition != 32 && cycleRepetition != 64)
                    {
                        this.m_SendMessage(MessageIDList.INVALIDCYCLEREPETITIONORBASECYCLE, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                        throw new InvalidDataException();
                    }

                    // The base cycle must be smaller than the repetition, so a repetition of 4
                    // allows base cycles 0 to 3.
                    if (baseCycle >= cycleRepetition)
                    {
                        this.m_SendMessage(MessageIDList.INVALIDCYCLEREPETITIONORBASECYCLE, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                        throw new InvalidDataException();
                    }

                    // Slot overlap between frames is checked only for a KMatrix import.
                    if (m_FIBEXPlusImporter == null)
                    {
                        // The inner loop starts at the next frame, so each pair is compared once;
                        // earlier frames have already been compared with this one.
                        for (int otherFrameIndex = frameIndex + 1; otherFrameIndex < communicationCycleTypes.Count; otherFrameIndex++)
                        {
                            bool sharesChannel = false;
                            IEnumerable<IObjectBase> otherFrameChannels = this.GetFrameChannels(frame, communicationCycleTypes[otherFrameIndex]);
                            foreach (IObjectBase otherChannel in otherFrameChannels)
                            {
                                if (frameChannels.Contains(otherChannel))
                                {
                                    sharesChannel = true;
                                    break;
                                }
                            }

                            // Frames with different slot ids never clash. Frames with the same
                            // slot id clash only when they also share a channel and their cycles
                            // meet.
                            if (frameSlot == frame.Data.SlotId.GetValue(communicationCycleTypes[otherFrameIndex]).Value)
                            {
                                if (sharesChannel)
                                {
                                    // The base cycle and repetition compared here come from the
                                    // first timing of each of the two frames.
                                    IObjectBase timing = frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frameType).First();
                                    int baseCycle1 = Convert.ToInt32(absolutelyScheduledTiming.Data.BaseCycle.GetValue(timing).Value);
                                    int cycleRepetition1 = Convert.ToInt32(absolutelyScheduledTiming.Data.CycleRepetition.GetValue(timing).Value);
                                    timing = frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(communicationCycleTypes[otherFrameIndex]).First();
                                    int baseCycle2 = Convert.ToInt32(absolutelyScheduledTiming.Data.BaseCycle.GetValue(timing).Value);
                                    int cycleRepetition2 = Convert.ToInt32(absolutelyScheduledTiming.Data.CycleRepetition.GetValue(timing).Value);
                                    int cycleDistance;
                                    // The distance is taken modulo the smaller repetition. When
                                    // both repetitions are powers of two, the smaller divides the
                                    // larger, so the two schedules share a cycle exactly when
                                    // their base cycles agree modulo it. Example: base 3 every 4
                                    // and base 1 every 2 give |3-1| % 2 = 0, and both use cycle 3.
                                    // Base 0 every 4 and base 1 every 2 give 1 and pass.
                                    if (cycleRepetition1 > cycleRepetition2)
                                    {
                                        cycleDistance = Math.Abs(baseCycle1 - baseCycle2) % cycleRepetition2;
                                    }
                                    else
                                    {
                                        cycleDistance = Math.Abs(baseCycle1 - baseCycle2) % cycleRepetition1;
                                    }

                                    // A zero distance means both frames use the same slot on a
                                    // shared channel in a common cycle. The error names the FIBEX
                                    // ids of both frames.
                                    if (cycleDistance == 0)
                                    {
                                        this.m_SendMessage(MessageIDList.FRAMESWITHSAMESLOTIDOVERLAP, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType), this.FibexIdAcc.GetValue(communicationCycleTypes[otherFrameIndex]));
                                        throw new InvalidDataException();
                                    }
                                }
                            }
                        }
                    }
                }

                // check Slot Id
                uint numberOfStaticSlot = this.kMatrixEntities.Cluster.Data.GNumberOfStaticSlots.GetValue(this.kMatrixEntities.Cluster.TopNodes.First()).Value;
                // Cluster slot counts for the slot id range check. They are read again from the
                // first cluster for every frame.
                uint numberOfMinislot = this.kMatrixEntities.Cluster.Data.GNumberOfMinislots.GetValue(this.kMatrixEntities.Cluster.TopNodes.First()).Value;
                // Frames with asynchronous TDMA triggering need a slot from 1 to the number of
                // static slots. Other triggering types are bounded only above, by static slots
                // plus minislots. With 60 static slots and 200 minislots, such a frame may use
                // slots 1 to 60, and any other frame may go up to 260.
                if (triggeringType == EFrameTriggeringType.FLEXRAY_TDMAEVENT_ASYNCHRONOUS)
                {
                    if ((frameSlot > numberOfStaticSlot) || (frameSlot < 1))
                    {
                        this.m_SendMessage(MessageIDList.FRAMEWITHINVALIDSLOTID, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                        throw new InvalidDataException();
                    }
                }
                else if (frameSlot > (numberOfStaticSlot + numberOfMinislot))
                {
                    this.m_SendMessage(MessageIDList.FRAMEWITHINVALIDSLOTID, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                    throw new InvalidDataException();
                }

                // Only the first multiplexer child of a frame is checked. A frame without one
                // skips all subframe checks.
                var frameMultiplexerType = frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(frameType).FirstOrDefault();
                if (frameMultiplexerType != null)
                {
                    uint length = Convert.ToUInt32(frameMultiplexer.Data.Length.GetValue(frameMultiplexerType).Value);
                    // A multiplexer longer than 32 bits ends the import.
                    if (length > 32)
                    {
                        this.m_SendMessage(MessageIDList.FRAMEMULTIPLEXERLENGTHLOWERTHEN32BIT, MessagePriority.Error, this, this.IdAcc.GetValue(frameType));
                        throw new InvalidDataException();
                    }

                    EEndianessType frameMultiplexerEndianess = frameMultiplexer.Data.Endianess.GetValue(frameMultiplexerType).Value;
                    uint startBit = Convert.ToUInt32(frameMultiplexer.Data.BitPosition.GetValue(frameMultiplexerType).Value, this.formatProvider);
                    // CorrectStartBitPosition takes the start bit by reference and may rewrite it
                    // from the length and endianness. All range checks below use the rewritten
                    // value.
                    this.CorrectStartBitPosition(ref startBit, length, frameMultiplexerEndianess);

                    // KMatrix signals have to lie within the frame length
                    if (((length + startBit) > (payloadLength * 8)) || startBit > 2032)
                    {
                        // With a payload of 16 bytes (128 bits), a 16-bit field starting at bit
                        // 120 ends at 136 and is rejected. A start bit above 2032 is rejected
                        // whatever the payload.
                        this.m_SendMessage(MessageIDList.SIGNALINSTANCEPOSITIONWRONG, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                        throw new InvalidDataException();
                    }

                    // All subframes of the multiplexer, kept in an indexed list so the switch code
                    // comparison can start after the current one.
                    List<IObjectBase> subFrames = frameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(frameMultiplexerType).ToList();

                    // Every subframe is the outer element of this loop once, so its trigger type,
                    // position and signals are checked here, and it also takes part in the switch
                    // code comparisons.
                    for (int numberOfSubFrame = 0; numberOfSubFrame < subFrames.Count; numberOfSubFrame++)
                    {
                        // On a two-channel system, a frame triggered on both channels may carry
                        // subframes with their own triggering type, so the check below is skipped
                        // for it.
                        bool differentiate = false;
                        if (this.isTwoChannelSystem && (triggeringType == EFrameTriggeringType.FLEXRAY_TDMAEVENT_BOTH))
                        {
                            differentiate = true;
                        }
                        var frameTypeGet = subFrame.Data.FrameTriggeringType.GetValue(subFrames[numberOfSubFrame]);
                        // A subframe with its own triggering type is an error unless the frame
                        // uses one of the listed event or download triggering types, or the
                        // two-channel exception above applies. Subframes without such a value
                        // always pass.
                        if (frameTypeGet.HasValue && (!differentiate && (triggeringType != EFrameTriggeringType.FLEXRAY_HIGH_PRIORITY_EVENT) && (triggeringType != EFrameTriggeringType.FLEXRAY_DOWNLOAD_ONLY)
                                                      && (triggeringType != EFrameTriggeringType.FLEXRAY_LOW_PRIORITY_EVENT)
                                                      && triggeringType != EFrameTriggeringType.FLEXRAY_TDMAEVENT_NODE_MODIFIED))
                        {
                            this.m_SendMessage(MessageIDList.FRAMEWITHTRIGGERTYPEINTENDEDFORSUBFRAMES, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                            throw new InvalidDataException();
                        }

                        if (this.isTwoChannelSystem)
                        {
                            // On two-channel systems, the second channel's triggering type gets
                            // the same check. Here, triggering on both channels is also among the
                            // allowed frame types.
                            var frameTypeGetChannel2 = frame.Data.FrameTriggeringTypeCh2.GetValue(frameType);
                            EFrameTriggeringType triggeringTypeChannel2 = frameTypeGetChannel2.Value;

                            var frameTypeDataGet = subFrame.Data.FrameTriggeringTypeCh2.GetValue(subFrames[numberOfSubFrame]);
                            if (frameTypeDataGet.HasValue && (triggeringTypeChannel2 != EFrameTriggeringType.FLEXRAY_TDMAEVENT_BOTH) && (triggeringTypeChannel2 != EFrameTriggeringType.FLEXRAY_HIGH_PRIORITY_EVENT) && (triggeringTypeChannel2 != EFrameTriggeringType.FLEXRAY_DOWNLOAD_ONLY)
                                && (triggeringTypeChannel2 != EFrameTriggeringType.FLEXRAY_LOW_PRIORITY_EVENT)
                                && triggeringTypeChannel2 != EFrameTriggeringType.FLEXRAY_TDMAEVENT_NODE_MODIFIED)
                            {
                                this.m_SendMessage(MessageIDList.FRAMEWITHTRIGGERTYPEINTENDEDFORSUBFRAMES, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                                throw new InvalidDataException();
                            }
                        }

                        // The subframe gets the same corrected-position and frame-length check as
                        // the multiplexer. Its corrected start bit and length then bound the
                        // signals inside it.
                        EEndianessType subFrameEndianess = subFrame.Data.Endianess.GetValue(subFrames[numberOfSubFrame]).Value;
                        uint subFrameLength = Convert.ToUInt32(subFrame.Data.Length.GetValue(subFrames[numberOfSubFrame]).Value, this.formatProvider);
                        uint subFramestartBit = Convert.ToUInt32(subFrame.Data.BitPosition.GetValue(subFrames[numberOfSubFrame]).Value, this.formatProvider);
                        this.CorrectStartBitPosition(ref subFramestartBit, subFrameLength, subFrameEndianess);
                        // KMatrix signals have to lie within the frame length
                        if (((subFrameLength + subFramestartBit) > (payloadLength * 8)) || subFramestartBit > 2032)
                        {
                            this.m_SendMessage(MessageIDList.SIGNALINSTANCEPOSITIONWRONG, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                            throw new InvalidDataException();
                        }

                        // Switch codes must be unique within one multiplexer. Each subframe is
                        // compared only with later ones, so three subframes with codes 1, 2 and 1
                        // fail when the first is compared with the third.
                        int subFrame1Value = Convert.ToInt32(subFrame.Data.SwitchCode.GetValue(subFrames[numberOfSubFrame]).Value, this.formatProvider);
                        for (int numberOfCompareSubFrame = (numberOfSubFrame + 1); numberOfCompareSubFrame < subFrames.Count(); numberOfCompareSubFrame++)
                        {
                            int subFrame2Value = Convert.ToInt32(subFrame.Data.SwitchCode.GetValue(subFrames[numberOfCompareSubFrame]).Value, this.formatProvider);
                            if (subFrame1Value == subFrame2Value)
                            {
                                this.m_SendMessage(MessageIDList.SWITCHCODEEQUAL, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                                throw new InvalidDataException();
                            }
                        }

                        // Signal instances of the current subframe. Each instance's length is the
                        // coded bit length of its signal's first coding; First throws if the
                        // instance has no signal or the signal has no coding.
                        var signals1 = subFrame.Relations.IsParentOfKMatrixSignalInstance.Children(subFrames[numberOfSubFrame]).ToList();
                        for (int numberOfSignalInSubFrame1 = 0; numberOfSignalInSubFrame1 < signals1.Count; numberOfSignalInSubFrame1++)
                        {
                            var signalInstance1Value = signals1[numberOfSignalInSubFrame1];
                            EEndianessType instanceEndianess = signalInstance.Data.Endianess.GetValue(signalInstance1Value).Value;
                            var signal1Value = signalInstance.Relations.IsChildOfKMatrixSignal.Children(signalInstance1Value).First();
                            var coding1Value = signal.Relations.IsParentOfKMatrixCoding.Children(signal1Value).First();
                            uint signalLength1 = Convert.ToUInt32(coding.Data.CodedBitLength.GetValue(coding1Value).Value, this.formatProvider);
                            uint startBitPosition1 = Convert.ToUInt32(signalInstance.Data.BitPosition.GetValue(signalInstance1Value).Value, this.formatProvider);
                            this.CorrectStartBitPosition(ref startBitPosition1, signalLength1, instanceEndianess);

                            //KMatrix signals have to lie within the Multiplexer if existing
                            if (startBitPosition1 < subFramestartBit)
                            {
                                this.m_SendMessage(MessageIDList.SIGNALINSTANCEOUTSIDEMULTIPLEXER, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                                throw new InvalidDataException();
                            }

                            // The signal must also end inside the subframe. For a subframe at bit
                            // 16 with length 24 (bits 16 to 39), a signal at bit 32 of length 8
                            // ends at 40 and passes, while one of length 9 fails.
                            if ((startBitPosition1 + signalLength1) > (subFramestartBit + subFrameLength))
                            {
                                this.m_SendMessage(MessageIDList.SIGNALINSTANCEOUTSIDEMULTIPLEXER, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                                throw new InvalidDataException();
                            }
                            #region Check signalinstance of subframe (if there are human readable errors)
                            // Table 108 Impossible Signal Combinations 
                            for (int numberOfSignalInSubFrame2 = (numberOfSignalInSubFrame1 + 1);
                                 numberOfSignalInSubFrame2 < signals1.Count; numberOfSignalInSubFrame2++)
                            {
                                // Each pair of signals in the same subframe is tested once with
                                // CompareSignalsOverlaping, and any hit is an error.
                                if (CompareSignalsOverlaping(signalInstance1Value, signals1[numberOfSignalInSubFrame2]))
                                {
                                    this.m_SendMessage(MessageIDList.IMPOSSIBLESIGNALCOMBINATION, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                                    throw new InvalidDataException();
                                }
                            }
                            #endregion
                        }
                    }
                }
                // Signal instances that are direct children of the frame. They are checked against
                // the frame payload, against each other and against the multiplexer.
                var signals = frame.Relations.IsParentOfKMatrixSignalInstance.Children(frameType).ToList();
                for (int numberOfSignalInstance = 0; numberOfSignalInstance < signals.Count; numberOfSignalInstance++)
                {
                    var signalInstance1Value = signals[numberOfSignalInstance];

                    var signal1Value = signalInstance.Relations.IsChildOfKMatrixSignal.Children(signalInstance1Value).First();
                    var coding1Value = signal.Relations.IsParentOfKMatrixCoding.Children(signal1Value).First();
                    uint signalLength1 = Convert.ToUInt32(coding.Data.CodedBitLength.GetValue(coding1Value).Value);
                    uint startBitPosiion1 = Convert.ToUInt32(signalInstance.Data.BitPosition.GetValue(signalInstance1Value).Value);

                    EEndianessType instanceEndianess = signalInstance.Data.Endianess.GetValue(signalInstance1Value).Value;
                    // The same corrected-start rule and frame-length bounds apply as for the
                    // multiplexer and subframes.
                    this.CorrectStartBitPosition(ref startBitPosiion1, signalLength1, instanceEndianess);
                    // KMatrix signals has to lie within the frame length
                    if (((signalLength1 + startBitPosiion1) > (payloadLength * 8)) || startBitPosiion1 > 2032)
                    {
                        this.m_SendMessage(MessageIDList.SIGNALINSTANCEPOSITIONWRONG, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                        throw new InvalidDataException();
                    }

                    #region Check that signals outside subframes do not overlap
                    // Pairs are compared once, starting after the current instance. A partner that
                    // belongs to a subframe is skipped, because subframe signals were already
                    // compared with their own siblings above.
                    for (int numberOfSignalInstance2 = (numberOfSignalInstance + 1); numberOfSignalInstance2 < signals.Count; numberOfSignalInstance2++)
                    {
                        IObjectBase signalInstance2Value = signals[numberOfSignalInstance2];
                        if (signalInstance.Relations.IsChildOfKMatrixSubFrame.Children(signalInstance2Value).Count() == 0)
                        {
                            if (this.CompareSignalsOverlaping(signalInstance2Value, signalInstance1Value))
                            {
                                this.m_SendMessage(MessageIDList.IMPOSSIBLESIGNALCOMBINATION, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                                throw new InvalidDataException();
                            }
                        }
                    }

                    // KMatrix signals must not overlap the multiplexer if existing
                    var multiplexType1Value = frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(frameType).FirstOrDefault();
                    if (multiplexType1Value != null)
                    {
                        if (this.CompareSignalsOverlaping(signals[numberOfSignalInstance], multiplexType1Value))
                        {
                            this.m_SendMessage(MessageIDList.IMPOSSIBLESIGNALCOMBINATION, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameType));
                            throw new InvalidDataException();
                        }
                    }
                    #endregion
                }
            }

            #region Check that signal short names are unique
            // Compares all signal short names pair by pair. The first duplicate ends the import,
            // and the message does not name the signal.
            var signalsType = this.kMatrixEntities.Signal.TopNodes.ToList();
            for (int signalTypeIndex = 0; signalTypeIndex < signalsType.Count; signalTypeIndex++)
            {
                var stShortName = this.ShortNameAcc.GetValue(signalsType[signalTypeIndex]);
                for (int stShortNameIndex = signalTypeIndex + 1; stShortNameIndex < signalsType.Count; stShortNameIndex++)
                {
                    var stShortName2 = this.ShortNameAcc.GetValue(signalsType[stShortNameIndex]);
                    if (stShortName.Equals(stShortName2))
                    {
                        this.m_SendMessage(MessageIDList.UNIQUESHORTNAMES, MessagePriority.Error, this);
                        throw new InvalidDataException();
                    }
                }
            }

            // ECU short names get the same pairwise uniqueness check. Each ECU's in-ports are
            // checked within the same loop.
            var ecusType = this.kMatrixEntities.ECU.TopNodes.ToList();
            for (int ecuTypeIndex = 0; ecuTypeIndex < ecusType.Count; ecuTypeIndex++)
            {
                var ecShortName = this.ShortNameAcc.GetValue(ecusType[ecuTypeIndex]);
                for (int ecShortNameIndex = ecuTypeIndex + 1; ecShortNameIndex < ecusType.Count; ecShortNameIndex++)
                {
                    var ecShortName2 = this.ShortNameAcc.GetValue(ecusType[ecShortNameIndex]);
                    if (ecShortName.Equals(ecShortName2))
                    {
                        this.m_SendMessage(MessageIDList.UNIQUESHORTNAMES, MessagePriority.Error, this);
                        throw new InvalidDataException();
                    }
                }

                // Within one ECU, the same frame may not sit under two in-ports that lead to the
                // same channel. Ports are compared in pairs i < j, using the first channel of each
                // port.
                var inPorts = ecu.Relations.IsParentOfKMatrixInPort.Children(ecusType[ecuTypeIndex]).ToList();
                for (var i = 0; i < inPorts.Count(); i++)
                {
                    foreach (var frameListType1 in inPort.Relations.IsParentOfKMatrixFrame.Children(inPorts[i]))
                    {
                        var channelType1 = inPort.Relations.IsChildOfKMatrixChannel.Children(inPorts[i]).First();
                        for (int j = i + 1; j < inPorts.Count; j++)
                        {
                            var channelType2 = inPort.Relations.IsChildOfKMatrixChannel.Children(inPorts[j]).First();
                            foreach (var frameListType2 in inPort.Relations.IsParentOfKMatrixFrame.Children(inPorts[j]))
                            {
                                if (frameListType1 == frameListType2 && channelType1 == channelType2)
                                {
                                    this.m_SendMessage(MessageIDList.SAMEFRAMEOUTFRAMEPORTHAVESAMECHANNEL, MessagePriority.Error, this, this.FibexIdAcc.GetValue(frameListType1));
                                    throw new InvalidDataException();
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            // ToList copies the signal nodes so that RemoveSignal can delete entries during the
            // loop.
            var signalTypeList = this.kMatrixEntities.Signal.TopNodes.ToList();
            foreach (var signalType in signalTypeList)
            {
                var codingType = signal.Relations.IsParentOfKMatrixCoding.Children(signalType).First();
                var codedDataType = coding.Data.CodedDataType.GetValue(codingType).Value;
                // A signal whose first coding has an unknown coded data type is removed without a
                // message and skips the default value check.
                if (codedDataType == EDataTypes.DATA_UNKNOWN)
                {
                    this.RemoveSignal(signalType);
                    continue;
                }

                // If CheckValueCorrectness rejects the default value for the coded type and bit
                // length (it returns null), the default is cleared with a warning. The signal
                // itself stays.
                double? signalCodedDefaultValue = signal.Data.CodedDefaultValue.GetValue(signalType);
                if (signalCodedDefaultValue != null)
                {
                    uint codedLength = Convert.ToUInt32(coding.Data.CodedBitLength.GetValue(codingType).Value, this.formatProvider);

                    if (this.CheckValueCorrectness(Convert.ToString(signalCodedDefaultValue.Value, this.formatProvider), codedDataType, codedLength) == null)
                    {
                        signal.Data.CodedDefaultValue.SetValue(signalType, null);
                        this.m_SendMessage(MessageIDList.SIGNALWITHINVALIDDEFAULTVALUE, MessagePriority.Warning, this, this.FibexIdAcc.GetValue(signalType));
                    }
                }
            }
            #region Check the invalid value of each coding

            // Codings are processed one at a time. The invalid value part runs only for codings
            // flagged with InvalidValueCorrectness, while the physical type usability part at the
            // end runs for every coding.
            foreach (IObjectBase code in this.kMatrixEntities.Coding.TopNodes)
            {
                var codedType = coding.Data.CodedDataType.GetValue(code).Value;
                var cBoolInValidValueCorrectness = coding.Data.InvalidValueCorrectness.GetValue(code).Value;

                if (cBoolInValidValueCorrectness)
                {
                    var codedLength = Convert.ToUInt32(coding.Data.CodedBitLength.GetValue(code).Value, this.formatProvider);
                    // An unknown coded type gets no invalid value. The flag is cleared, and every
                    // signal using this coding gets a not-supported warning.
                    if (codedType == EDataTypes.DATA_UNKNOWN)
                    {
                        coding.Data.InvalidValueCorrectness.SetValue(code, false);
                        foreach (IObjectBase codedSignal in coding.Relations.IsChildOfKMatrixSignal.Children(code))
                        {
                            this.m_SendMessage(MessageIDList.INVALIDVALUENOTSUPPORTED, MessagePriority.Warning, this, this.IdAcc.GetValue(code), this.ShortNameAcc.GetValue(codedSignal));
                        }
                    }
                    else
                    {
                        // A given coded invalid value takes priority. If it fits the coded type
                        // and length, it is copied to CalculatedCodedInvalidValue; otherwise the
                        // flag is cleared with one warning per signal.
                        var codedInvalidValue = coding.Data.CodedInvalidValue.GetValue(code);
                        if (codedInvalidValue != null)
                        {
                            if (this.CheckValueCorrectness(Convert.ToString(codedInvalidValue, this.formatProvider), codedType, codedLength) == null)
                            {
                                coding.Data.InvalidValueCorrectness.SetValue(code, false);
                                foreach (IObjectBase codedSignal in coding.Relations.IsChildOfKMatrixSignal.Children(code))
                                {
                                    this.m_SendMessage(MessageIDList.INVALIDVALUECORRECTNESS, MessagePriority.Warning, this, this.IdAcc.GetValue(code), this.ShortNameAcc.GetValue(codedSignal));
                                }
                            }
                            else
                            {
                                coding.Data.CalculatedCodedInvalidValue.SetValue(code, codedInvalidValue);
                            }
                        }
                        else
                        {
                            // Without a coded invalid value, the coded value is derived from the
                            // physical invalid value according to the conversion type. A missing
                            // conversion type clears the flag.
                            ECodedToPhysConversionType? eCodedToPhysConversionType = coding.Data.CodedToPhysConversionType.GetValue(code);
                            if (eCodedToPhysConversionType != null)
                            {
                                var cinvalidValueEValueType = eCodedToPhysConversionType.Value;
                                // For IDENTICAL and TEXTTABLE, the physical invalid value is used
                                // unchanged as the coded value, once it passes the type and length
                                // check.
                                if (cinvalidValueEValueType == ECodedToPhysConversionType.IDENTICAL ||
                                    cinvalidValueEValueType == ECodedToPhysConversionType.TEXTTABLE)
                                {
                                    if (this.CheckValueCorrectness(
                                            Convert.ToString(coding.Data.PhysInvalidValue.GetValue(code), this.formatProvider), codedType, codedLength) == null)
                                    {
                                        coding.Data.InvalidValueCorrectness.SetValue(code, false);
                                        foreach (IObjectBase codedSignal in coding.Relations.IsChildOfKMatrixSignal.Children(code))
                                        {
                                            this.m_SendMessage(MessageIDList.INVALIDVALUECORRECTNESS, MessagePriority.Warning, this, this.IdAcc.GetValue(code), this.ShortNameAcc.GetValue(codedSignal));
                                        }
                                    }
                                    else
                                    {
                                        coding.Data.CalculatedCodedInvalidValue.SetValue(code, coding.Data.PhysInvalidValue.GetValue(code));
                                    }
                                }
                                else if (cinvalidValueEValueType == ECodedToPhysConversionType.LINEAR)
                                {
                                    // LINEAR needs both N0 and N1. The coded value comes from
                                    // CalculateCodedInvalidValueFromPhysicalInvalidValue and is
                                    // kept only if it is non-null and valid for the coded type and
                                    // length.
                                    bool isInvalid = false;
                                    if (coding.Data.N0.GetValue(code) == null || coding.Data.N1.GetValue(code) == null)
                                    {
                                        isInvalid = true;
                                    }
                                    else
                                    {
                                        var calculatedValue = this.CalculateCodedInvalidValueFromPhysicalInvalidValue(code);

                                        if (calculatedValue == null)
                                        {
                                            isInvalid = true;
                                        }
                                        else if (this.CheckValueCorrectness(calculatedValue.ToString(), codedType, codedLength) == null)
                                        {
                                            isInvalid = true;
                                        }
                                        else
                                        {
                                            coding.Data.CalculatedCodedInvalidValue.SetValue(code, calculatedValue);
                                        }
                                    }

                                    if (isInvalid)
                                    {
                                        coding.Data.InvalidValueCorrectness.SetValue(code, false);
                                        foreach (IObjectBase codedSignal in coding.Relations.IsChildOfKMatrixSignal.Children(code))
                                        {
                                            this.m_SendMessage(MessageIDList.INVALIDVALUECORRECTNESS, MessagePriority.Warning, this, this.IdAcc.GetValue(code), this.ShortNameAcc.GetValue(codedSignal));
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other conversion type is reported as not supported
                                    // rather than as incorrect.
                                    coding.Data.InvalidValueCorrectness.SetValue(code, false);
                                    foreach (IObjectBase codedSignal in coding.Relations.IsChildOfKMatrixSignal.Children(code))
                                    {
                                        this.m_SendMessage(MessageIDList.INVALIDVALUENOTSUPPORTED, MessagePriority.Warning, this, this.IdAcc.GetValue(code), this.ShortNameAcc.GetValue(codedSignal));
                                    }
                                }
                            }
                            else
                            {
                                coding.Data.InvalidValueCorrectness.SetValue(code, false);
                                foreach (IObjectBase codedSignal in coding.Relations.IsChildOfKMatrixSignal.Children(code))
                                {
                                    this.m_SendMessage(MessageIDList.INVALIDVALUECORRECTNESS, MessagePriority.Warning, this, this.IdAcc.GetValue(code), this.ShortNameAcc.GetValue(codedSignal));
                                }
                            }
                        }
                        // Cross-check for codings still flagged valid. When both a physical and a
                        // coded invalid value are given, the value derived from the physical one
                        // must match the coded one as text; otherwise the flag and the calculated
                        // value are both cleared.
                        if (coding.Data.InvalidValueCorrectness.GetValue(code).Value)
                        {
                            if (coding.Data.PhysInvalidValue.GetValue(code) != null && coding.Data.CodedInvalidValue.GetValue(code) != null)
                            {
                                var calculatedValue = this.CalculateCodedInvalidValueFromPhysicalInvalidValue(code);
                                var codedvalue = this.CheckValueCorrectness(coding.Data.CodedInvalidValue.GetValue(code).ToString(), codedType, codedLength);

                                if (calculatedValue == null)
                                {
                                    coding.Data.InvalidValueCorrectness.SetValue(code, false);
                                    coding.Data.CalculatedCodedInvalidValue.SetValue(code, null);
                                    foreach (IObjectBase codedSignal in coding.Relations.IsChildOfKMatrixSignal.Children(code))
                                    {
                                        this.m_SendMessage(MessageIDList.INVALIDVALUECORRECTNESS, MessagePriority.Warning, this, this.IdAcc.GetValue(code), this.ShortNameAcc.GetValue(codedSignal));
                                    }
                                }
                                else if (calculatedValue.ToString() != codedvalue.ToString())
                                {
                                    coding.Data.InvalidValueCorrectness.SetValue(code, false);
                                    coding.Data.CalculatedCodedInvalidValue.SetValue(code, null);
                                    foreach (IObjectBase codedSignal in coding.Relations.IsChildOfKMatrixSignal.Children(code))
                                    {
                                        this.m_SendMessage(MessageIDList.INVALIDVALUECORRECTNESS, MessagePriority.Warning, this, this.IdAcc.GetValue(code), this.ShortNameAcc.GetValue(codedSignal));
                                    }
                                }
                            }
                        }
                    }
                }

                #region Decide whether the physical data type is usable
                // Usability starts as false for every coding and is set to true only by the rules
                // below. A coding without a physical data type stays false.
                coding.Data.IsPhysicalDataTypeUsable.SetValue(code, false);

                if (coding.Data.PhysicalDataType.GetValue(code) != null)
                {
                    EDataTypes physicalDataType = coding.Data.PhysicalDataType.GetValue(code).Value;

                    // The eight numeric types are the 8, 16 and 32 bit signed and unsigned
                    // integers plus the two float types. The same set is used for the physical and
                    // the coded side.
                    bool isPhysicalNumeric = physicalDataType == EDataTypes.DATA_UINT8 || physicalDataType == EDataTypes.DATA_UINT16 || physicalDataType == EDataTypes.DATA_UINT32
                        || physicalDataType == EDataTypes.DATA_SINT8 || physicalDataType == EDataTypes.DATA_SINT16 || physicalDataType == EDataTypes.DATA_SINT32
                        || physicalDataType == EDataTypes.DATA_FLOAT32 || physicalDataType == EDataTypes.DATA_FLOAT64;
                    bool isCodedNumeric = codedType == EDataTypes.DATA_UINT8 || codedType == EDataTypes.DATA_UINT16 || codedType == EDataTypes.DATA_UINT32
                        || codedType == EDataTypes.DATA_SINT8 || codedType == EDataTypes.DATA_SINT16 || codedType == EDataTypes.DATA_SINT32
                        || codedType == EDataTypes.DATA_FLOAT32 || codedType == EDataTypes.DATA_FLOAT64;

                    ECodedToPhysConversionType? eCodedToPhysConversionType = coding.Data.CodedToPhysConversionType.GetValue(code);

                    if (eCodedToPhysConversionType != null)
                    {
                        ECodedToPhysConversionType toEvaluate = eCodedToPhysConversionType.Value;

                        // IDENTICAL is usable when both types are numeric, or when both belong to
                        // the string and array group. Mixing the two groups leaves it false.
                        if (toEvaluate == ECodedToPhysConversionType.IDENTICAL)
                        {
                            #region IDENTICAL
                            if (isPhysicalNumeric && isCodedNumeric)
                            {
                                coding.Data.IsPhysicalDataTypeUsable.SetValue(code, true);
                            }
                            else if ((physicalDataType == EDataTypes.DATA_UNICODE_STRING || physicalDataType == EDataTypes.DATA_ASCII
                                || physicalDataType == EDataTypes.DATA_BYTE_ARRAY || physicalDataType == EDataTypes.DATA_UNICODE_ARRAY) &&
                                (codedType == EDataTypes.DATA_UNICODE_STRING || codedType == EDataTypes.DATA_ASCII || codedType == EDataTypes.DATA_BYTE_ARRAY || codedType == EDataTypes.DATA_UNICODE_ARRAY))
                            {
                                coding.Data.IsPhysicalDataTypeUsable.SetValue(code, true);
                            }
                            #endregion
                        }
                        else if (toEvaluate == ECodedToPhysConversionType.LINEAR)
                        {
                            #region LINEAR
                            // LINEAR is usable when both types are numeric, N0 and N1 both parse
                            // as doubles with the import's format provider, and N1 is not zero.
                            // Any other conversion type leaves the flag false.
                            if (isPhysicalNumeric && isCodedNumeric)
                            {
                                string value0 = coding.Data.N0.GetValue(code);
                                string value1 = coding.Data.N1.GetValue(code);

                                if (value0 != null && value1 != null)
                                {
                                    double n0;
                                    double n1;

                                    if (double.TryParse(value0, NumberStyles.Float, this.formatProvider, out n0) && double.TryParse(value1, NumberStyles.Float, this.formatProvider, out n1) && !n1.Equals(0))
                                    {
                                        coding.Data.IsPhysicalDataTypeUsable.SetValue(code, true);
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                }
                #endregion
            }
            #endregion

            // Key slot checks for each communication controller. Controllers without a key slot id
            // skip both checks.
            var communicationControllers = communicationController.TopNodes.ToList();
            for (int ecuIndex = 0; ecuIndex < communicationControllers.Count; ecuIndex++)
            {
                IObjectBase ecu1 = communicationControllers[ecuIndex];
                uint? pKeySlotId1 = communicationController.Data.PKeySlotId.GetValue(ecu1);
                if (pKeySlotId1 != null)
                {
                    bool? pKeySlotUsedForStartup1 = communicationController.Data.PKeySlotUsedForStartup.GetValue(ecu1);
                    bool? pKeySlotUsedForSync1 = communicationController.Data.PKeySlotUsedForSync.GetValue(ecu1);
                    // Two controllers that both use their key slot for startup or sync may not
                    // have the same key slot id. For example, key slot 3 used for startup by one
                    // controller and for sync by another ends the import.
                    if (pKeySlotUsedForStartup1 == true || pKeySlotUsedForSync1 == true)
                    {
                        for (int ecuIndex2 = (ecuIndex + 1); ecuIndex2 < communicationControllers.Count; ecuIndex2++)
                        {
                            IObjectBase ecu2 = communicationControllers[ecuIndex2];
                            bool? pKeySlotUsedForStartup2 = communicationController.Data.PKeySlotUsedForStartup.GetValue(ecu2);
                            bool? pKeySlotUsedForSync2 = communicationController.Data.PKeySlotUsedForSync.GetValue(ecu2);
                            if (pKeySlotUsedForStartup2 == true || pKeySlotUsedForSync2 == true)
                            {
                                uint pKeySlotId1Value = pKeySlotId1.Value;
                                uint pKeySlotId2Value = communicationController.Data.PKeySlotId.GetValue(ecu2).Value;
                                if (pKeySlotId1Value == pKeySlotId2Value)
                                {
                                    this.m_SendMessage(MessageIDList.ECUSWITHEQUALPKEYSLOTIDWHOULDSBEUSEDFORSTARTUP, MessagePriority.Error, this, this.IdAcc.GetValue(communicationControllers[ecuIndex]), this.IdAcc.GetValue(communicationControllers[ecuIndex2]));
                                    throw new InvalidDataException();
                                }
                            }
                        }
                    }

                    // Warns when none of the controller's out-ports carries a frame whose slot id
                    // equals the controller's key slot id. The frames are read through the
                    // abstract port relation.
                    bool existFrameContainingOutPort = false;
                    foreach (var outPort in communicationController.Relations.IsParentOfKMatrixOutPort.Children(communicationControllers[ecuIndex]))
                    {
                        foreach (var frameType in inPort.Relations.IsParentOfKMatrixFrame.Children(outPort))
                        {
                            var frameSlotId = frame.Data.SlotId.GetValue(frameType).Value;
                            var keySlotId = communicationController.Data.PKeySlotId.GetValue(communicationControllers[ecuIndex]).Value;
                            // The double negation is a plain equality test of slot id and key slot
                            // id, after both are converted to int.
                            if (!(Convert.ToInt32(frameSlotId, this.formatProvider) != Convert.ToInt32(keySlotId, this.formatProvider)))
                            {
                                existFrameContainingOutPort = true;
                            }
                        }
                    }

                    if (!existFrameContainingOutPort)
                    {
                        this.m_SendMessage(MessageIDList.ECUWITHPKEYSLOTIDHAVESNOOUTFRAME, MessagePriority.Warning, this, this.IdAcc.GetValue(communicationControllers[ecuIndex]));
                    }
                }
            }
        }
    }
}
