/*
 * Checks and tidies an imported FlexRay cluster description held in kMatrixEntities once reading
 * is complete. It reads the first cluster's timing parameters and tests that the segment durations
 * add up to the cycle. It then walks every frame for cycle-repetition, slot, multiplexer,
 * sub-frame and signal-placement rules, and every signal and ECU for repeated short names. A
 * failed hard check reports an Error through m_SendMessage and throws InvalidDataException, so the
 * first failure ends the run. The later passes mostly report Warnings while removing frames,
 * signal instances or opaque signals and rewriting flags on each coding, and a last controller
 * pass can still raise a duplicate key-slot error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using TorneTec.Hbc.Data;
using System.Globalization;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
    {
        #region Check methods


        /// <summary>
        /// Runs every post-import check in a fixed order. It returns normally only when no error
        /// check fires, and by then frames, signal instances and signals may have been removed and
        /// coding flags rewritten. Frames that the later passes remove have still gone through all
        /// the frame checks, because removal happens only after them.
        /// </summary>
        private void PostChecking()
        {
            // Local aliases for the entity tables of kMatrixEntities; every read, relation lookup
            // and write below goes through them.
            IKMatrixFrame Frame = kMatrixEntities.Frame;
            IKMatrixSubFrame SubFrame = kMatrixEntities.SubFrame;
            IKMatrixSignalInstance SignalInstance = kMatrixEntities.SignalInstance;
            IKMatrixFrameMultiplexer FrameMultiplexer = kMatrixEntities.FrameMultiplexer;
            IKMatrixECU ECU = kMatrixEntities.ECU;
            IKMatrixSignal Signal = kMatrixEntities.Signal;
            IKMatrixChannel Channel = kMatrixEntities.Channel;
            IKMatrixCluster Cluster = kMatrixEntities.Cluster;
            IKMatrixAbsolutelyScheduledTiming AbsolutelyScheduledTiming = kMatrixEntities.AbsolutelyScheduledTiming;
            IKMatrixCoding Coding = kMatrixEntities.Coding;
            IKMatrixAbstractPort AbstractPort = kMatrixEntities.AbstractPort;
            IKMatrixCommunicationController CommunicationController = kMatrixEntities.CommunicationController;

            // Snapshot as a list so the pairwise slot check can index frames and compare each
            // frame only with the ones after it.
            var frames = Frame.TopNodes.ToList();

            // Only the first channel is inspected, and it must own at least one communication
            // controller. First() throws if there is no channel at all.
            if (Channel.Relations.IsParentOfKMatrixCommunicationController.Children(Channel.TopNodes.First()).Count() == 0)
            {
                m_SendMessage(MessageIDList.BD_WRN_CommunicationControllerNotExist, MessagePriority.Error, this, null);
                throw new InvalidDataException();
            }

            // A cluster with fewer than two ECUs is rejected before any timing is computed.
            if (ECU.TopNodes.Count() < 2)
            {
                m_SendMessage(MessageIDList.BD_WRN_ECUCountLessThan2, MessagePriority.Error, this, null);
                throw new InvalidDataException();
            }

            // All timing parameters below are read from the first cluster node only; further
            // cluster nodes are not consulted.
            var nodes = Cluster.TopNodes;
            // The macrotick length is the scale factor: every parameter counted in macroticks is
            // multiplied by it to get a duration comparable with GdCycle.
            double dgdMacrotickOfCluster = Convert.ToDouble(Cluster.Data.GdMacrotick.GetValue(nodes.First()), this.formatProvider);
            uint uiGdStaticSlotOfCluster = Cluster.Data.GdStaticSlot.GetValue(nodes.First()).Value;
            uint numberOfStaticSlotsOfCluster = Cluster.Data.GNumberOfStaticSlots.GetValue(nodes.First()).Value;
            // Static segment = slots × slot length × macrotick. With 60 static slots of 40 MT and
            // a macrotick of 1.0, this gives 2400.
            double dStaticSegment = Convert.ToDouble(numberOfStaticSlotsOfCluster * uiGdStaticSlotOfCluster * dgdMacrotickOfCluster, this.formatProvider);
            
            uint uiMiniSlot = Cluster.Data.GdMinislot.GetValue(nodes.First()).Value;
            uint numberOfMiniSlot = Cluster.Data.GNumberOfMinislots.GetValue(nodes.First()).Value;
           	// Dynamic segment = minislots × minislot length × macrotick. For example, 200
           	// minislots of 8 MT at 1.0 gives 1600; with no minislots it is 0.
           	double dDynamicSegment = Convert.ToDouble(numberOfMiniSlot * uiMiniSlot * dgdMacrotickOfCluster, this.formatProvider);

            uint nit = Cluster.Data.GdNIT.GetValue(nodes.First()).Value;
            // Network idle time scaled the same way; 100 MT at 1.0 gives 100.
            double dNIT = Convert.ToDouble(nit * dgdMacrotickOfCluster, this.formatProvider);
            
            uint uiSymbolWindow = Cluster.Data.GdSymbolWindow.GetValue(nodes.First()).Value;
            double dSymbolWindow = Convert.ToDouble(uiSymbolWindow * dgdMacrotickOfCluster, this.formatProvider);
            
            // The cycle length is taken as stored, without macrotick scaling, and is the target
            // that the summed segments must reach.
            double dCycleDuration = Cluster.Data.GdCycle.GetValue(nodes.First()).Value;
            
            uint uiDistActionPointOffsetInMT = Cluster.Data.GdActionPointOffset.GetValue(nodes.First()).Value;
            double dDistActionPointOffset = Convert.ToDouble(uiDistActionPointOffsetInMT * dgdMacrotickOfCluster, this.formatProvider);
            
            uint uiMinislotActionPointOffsetInMT = Cluster.Data.GdMinislotActionPointOffset.GetValue(nodes.First()).Value;
            double MinislotActionPointOffset = Convert.ToDouble(uiMinislotActionPointOffsetInMT * dgdMacrotickOfCluster, this.formatProvider);
            
            // The idle tail of the dynamic segment stays 0 unless a dynamic segment exists and the
            // action point offset exceeds the minislot action point offset.
            double dIT = 0;
            
            // The same two offsets again, kept as raw macrotick counts, for the unscaled variant
            // of the idle tail.
            uint gdActionPointOffset = Cluster.Data.GdActionPointOffset.GetValue(nodes.First()).Value;
            uint gdMinislotActionPointOffset = Cluster.Data.GdMinislotActionPointOffset.GetValue(nodes.First()).Value;
            
            uint dynamicSlotIdlePhase = 0;
            
            // Unsigned subtraction is reached only when the first offset is larger, so it cannot
            // wrap. Offsets 5 and 3 with minislots present give 2.
            if(numberOfMiniSlot > 0 && gdActionPointOffset > gdMinislotActionPointOffset)
                dynamicSlotIdlePhase = gdActionPointOffset - gdMinislotActionPointOffset;

            if (numberOfMiniSlot > 0 && dDistActionPointOffset > MinislotActionPointOffset)
            {
                // Scaled variant of the same tail; with offsets 5 and 3 and a macrotick of 1.0 it
                // is also 2.
                dIT = dDistActionPointOffset - MinislotActionPointOffset;
            }

            // The cycle passes when it equals the floor or ceiling of either sum, the one using
            // the scaled tail or the one using the raw tail. With 2400 + 1600 + 100 + 0 + 2 =
            // 4102, a cycle of 4102 passes. A sum of 4102.4 would accept 4102 or 4103.
            if (dCycleDuration != Math.Floor(dStaticSegment + dDynamicSegment + dNIT + dSymbolWindow + dIT)
                && dCycleDuration != Math.Ceiling(dStaticSegment + dDynamicSegment + dNIT + dSymbolWindow + dIT)
                && dCycleDuration != Math.Floor(dStaticSegment + dDynamicSegment + dNIT + dSymbolWindow + dynamicSlotIdlePhase)
                && dCycleDuration != Math.Ceiling(dStaticSegment + dDynamicSegment + dNIT + dSymbolWindow + dynamicSlotIdlePhase))
            {
                m_SendMessage(MessageIDList.PR_CycleComputationExceedCycleDuration, MessagePriority.Error, this, null);
                throw new InvalidDataException();
            }

            //Start: check frame slot usages
            ///////////////
            for (int iFrame1Iter = 0; iFrame1Iter < frames.Count; iFrame1Iter++)
            {
				var frame1 = frames[iFrame1Iter];
                // Each frame must have at least one absolutely scheduled timing child; only the
                // first one is read, and First() throws if there is none.
                var fts1 = kMatrixEntities.Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame1).First();
                int cycleRepetition1 = Convert.ToInt32(AbsolutelyScheduledTiming.Data.CycleRepetition.GetValue(fts1), this.formatProvider);
                int baseCycle1 = Convert.ToInt32(AbsolutelyScheduledTiming.Data.BaseCycle.GetValue(fts1), this.formatProvider);
                int slotId1 = Convert.ToInt32(Frame.Data.SlotId.GetValue(frame1), this.formatProvider);
                uint payloadLength1 = Convert.ToUInt32(Frame.Data.PayloadLength.GetValue(frame1), this.formatProvider);
                EFrameTriggeringType frameTriggeringType = Frame.Data.FrameTriggeringType.GetValue(frame1).Value;
                // Only the powers of two from 1 to 64 are accepted as cycle repetition; a value
                // such as 3 or 128 is reported with the frame's id.
                if (cycleRepetition1 != 1 && cycleRepetition1 != 2 && cycleRepetition1 != 4 && cycleRepetition1 != 8 && cycleRepetition1 != 16 && cycleRepetition1 != 32 && cycleRepetition1 != 64)
                {
                    m_SendMessage(MessageIDList.PR_WrongCycleRepetition, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                    throw new InvalidDataException();
                }
                // The base cycle must lie below the repetition. With repetition 4, base cycles 0
                // to 3 pass and 4 is rejected under the same message id.
                if (baseCycle1 >= cycleRepetition1)
                {
                    m_SendMessage(MessageIDList.PR_WrongCycleRepetition, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                    throw new InvalidDataException();
                }
                // Starting at the next index visits each unordered pair of frames once, so a
                // collision is reported once, naming the earlier frame first.
                for (int iFrame2Iter = iFrame1Iter + 1; iFrame2Iter < frames.Count; iFrame2Iter++)
                {
                    var frame2 = frames[iFrame2Iter];
                    // Only frames sharing a slot id can collide; for all other pairs the timing of
                    // the second frame is never read.
                    if (slotId1 == Frame.Data.SlotId.GetValue(frame2).Value)
                    {
                        var fts2 = Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame2).First();
                        int cycleRepetition2 = Convert.ToInt32(AbsolutelyScheduledTiming.Data.CycleRepetition.GetValue(fts2), this.formatProvider);
                        int baseCycle2 = Convert.ToInt32(AbsolutelyScheduledTiming.Data.BaseCycle.GetValue(fts2), this.formatProvider);
                        // Two frames on one slot meet when their offsets agree modulo the smaller
                        // repetition; with powers of two that is the gcd. Example: cycleRepetition1 = 4,
                        // baseCycle1 = 1 and cycleRepetition2 = 8, baseCycle2 = 5 give |1 - 5| % 4 = 0,
                        // a collision in cycle 5; baseCycle2 = 6 gives 1, no collision.
                        int result;
                        if (cycleRepetition1 > cycleRepetition2)
                        {
                            result = Math.Abs(baseCycle1 - baseCycle2) % cycleRepetition2;
                        }
                        else
                        {
                            result = Math.Abs(baseCycle1 - baseCycle2) % cycleRepetition1;
                        }
                        if (result == 0)
                        {
                            m_SendMessage(MessageIDList.BD_SlotIDsInCollision, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1), IdAcc.GetValue(frame2) });
                            throw new InvalidDataException();
                        }
                    }
                }
                // Static frames must sit in slots 1 to the static slot count. With 60 static
                // slots, slot 0 or 61 is rejected.
                if (frameTriggeringType == EFrameTriggeringType.Static)
                {
                    if (slotId1 > numberOfStaticSlotsOfCluster || slotId1 < 1)
                    {
                        m_SendMessage(MessageIDList.BD_FrameSlotIDInvalid, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                        throw new InvalidDataException();
                    }
                }
                else if (slotId1 > (numberOfStaticSlotsOfCluster + numberOfMiniSlot))
                {
                    // Non-static frames are only bounded above, by static slots plus minislots.
                    // With 60 and 200, slot 260 passes and 261 is rejected.
                    m_SendMessage(MessageIDList.BD_FrameSlotIDInvalid, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                    throw new InvalidDataException();
                }

                // Only the first multiplexer of a frame is examined, both for the selector checks
                // and for its sub-frames.
                IList<IObjectBase> frameMultiplexerChildren = Frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(frame1).ToList();

                if (frameMultiplexerChildren.Count > 0)
                {
                    // The selector width is capped at 32 bits, and the selector must then fit
                    // inside the frame payload.
                    uint muxSelectorLength1 = Convert.ToUInt32(FrameMultiplexer.Data.Length.GetValue(frameMultiplexerChildren.First()), this.formatProvider);
                    if (muxSelectorLength1 > 32)  //Mux selector is a 32 bit signal
                    {
                        m_SendMessage(MessageIDList.BD_200_MuxSelLargerThan32, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                        throw new InvalidDataException();
                    }
                    // Payload length is in bytes and positions are in bits. With an 8-byte payload
                    // (64 bits), a selector at bit 60 of length 8 ends at 68 and is rejected.
                    uint muxSelectorBitPos = Convert.ToUInt32(FrameMultiplexer.Data.BitPosition.GetValue(frameMultiplexerChildren.First()), this.formatProvider);
                    if ((muxSelectorLength1 + muxSelectorBitPos) > (payloadLength1 * 8))  //Mux selector needs to considered when checking the frame borders
                    {
                        m_SendMessage(MessageIDList.BD_SignalIncompleteInFrame, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                        throw new InvalidDataException();
                    }

                    //iterate over all subframes
                    var children = FrameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(frameMultiplexerChildren.First()).ToList();
                    // Every sub-frame in the list is checked for bounds, switch code and signal
                    // placement; switch codes are compared only against later sub-frames.
                    for (int iIter = 0; (iIter < children.Count); ++iIter)
                    {
                        var ft = children[iIter];
                        uint subframePayloadLength1 = Convert.ToUInt32(SubFrame.Data.Length.GetValue(ft), this.formatProvider);
                        uint pdu1BitPos = Convert.ToUInt32(SubFrame.Data.BitPosition.GetValue(ft), this.formatProvider);
                        // Each sub-frame must end inside the frame. With a 64-bit payload, a
                        // sub-frame at bit 48 of length 16 ends exactly at 64 and passes.
                        if ((subframePayloadLength1 + pdu1BitPos) > (payloadLength1 * 8))
                        {
                            m_SendMessage(MessageIDList.BD_SignalIncompleteInFrame, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                            throw new InvalidDataException();
                        }

                        //get switchcode for switch
                        int switchCode = Convert.ToInt32(SubFrame.Data.SwitchCode.GetValue(ft), this.formatProvider);
                        //search for other subframes that have the same switchcode
                        for (int i = (iIter + 1); i < children.Count; ++i)
                        {
                            // Two sub-frames of one multiplexer with the same switch code would be
                            // indistinguishable, so a repeat anywhere later in the list is an
                            // error.
                            if (switchCode == (Convert.ToInt32(SubFrame.Data.SwitchCode.GetValue(children[i]), this.formatProvider)))
                            {
                                m_SendMessage(MessageIDList.PR_SameSwitchCodeForMultiplexedPdus, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                                throw new InvalidDataException();
                            }
                        }

                        //iterate over all signals in subframe
                        var signalInstanceNodes = SubFrame.Relations.IsParentOfKMatrixSignalInstance.Children(ft).ToList();

                        for (int iSignalIter1 = 0; iSignalIter1 < signalInstanceNodes.Count; iSignalIter1++)
                        {
                            var signalInstance1 = signalInstanceNodes[iSignalIter1];
                            // Every signal instance must resolve to a signal and that signal to a
                            // coding; First() throws when either link is missing.
                            var signal1 = SignalInstance.Relations.IsChildOfKMatrixSignal.Children(signalInstance1).First();
                            var coding1 = Signal.Relations.IsParentOfKMatrixCoding.Children(signal1).First();

                            uint codingSize1 = Convert.ToUInt32(Coding.Data.CodedBitLength.GetValue(coding1), this.formatProvider);
                            uint signalBitPos1 = Convert.ToUInt32(SignalInstance.Data.BitPosition.GetValue(signalInstance1), this.formatProvider);

                            // A signal in a sub-frame must start at or after the sub-frame start
                            // and end at or before its end. For a sub-frame at bit 16 of length
                            // 16, bits 16 to 32 are allowed, so a signal at bit 28 of length 8
                            // (ending at 36) is rejected.
                            if (signalBitPos1 < pdu1BitPos)
                            {
                                m_SendMessage(MessageIDList.PR_Signal_In_Mux_Start_Overlap, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                                throw new InvalidDataException();
                            }
                            if ((codingSize1 + signalBitPos1) > (subframePayloadLength1 + pdu1BitPos))
                            {
                                m_SendMessage(MessageIDList.PR_Signal_In_Mux_Start_Overlap, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                                throw new InvalidDataException();
                            }

                            //Iterate over all signals in subframe again to check for overlaps
                            for (int iSignalIter2 = iSignalIter1 + 1; iSignalIter2 < signalInstanceNodes.Count; iSignalIter2++)
                            {
                                // Signals within one sub-frame are compared pairwise with
                                // CompareSignalsOverlaping, each pair once.
                                if (CompareSignalsOverlaping(signalInstanceNodes[iSignalIter1], signalInstanceNodes[iSignalIter2]))
                                {
                                    m_SendMessage(MessageIDList.PR_SignalsOverlapping, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                                    throw new InvalidDataException();
                                }
                            }
                        }
                    }
                }

                //iterate over signals of frame
                var signalInstancesInFrame = Frame.Relations.IsParentOfKMatrixSignalInstance.Children(frame1).ToList();

                // This pass covers every signal instance attached directly to the frame, whether
                // or not it also sits in a sub-frame, and the frame-border check applies to all of
                // them.
                for (int signalIter1 = 0; signalIter1 < signalInstancesInFrame.Count; signalIter1++)
                {
                    var signalInstance1 = signalInstancesInFrame[signalIter1];
                    var signal1 = SignalInstance.Relations.IsChildOfKMatrixSignal.Children(signalInstance1).First();

                    var coding1 = Signal.Relations.IsParentOfKMatrixCoding.Children(signal1).First();

                    uint codingSize1 = Convert.ToUInt32(Coding.Data.CodedBitLength.GetValue(coding1), this.formatProvider);
                    uint signalBitPos1 = Convert.ToUInt32(SignalInstance.Data.BitPosition.GetValue(signalInstance1), this.formatProvider);

                    // With an 8-byte payload, a signal at bit 56 of length 8 ends at 64 and
                    // passes; at bit 57 it would reach 65 and fail.
                    if ((codingSize1 + signalBitPos1) > (payloadLength1 * 8))
                    {
                        m_SendMessage(MessageIDList.BD_SignalIncompleteInFrame, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                        throw new InvalidDataException();
                    }

                    //Iterate over all signals in frame (this includes signals that are also assigned to a subframe)
                    //This avoids that not-multiplexed and multiplexed signals overlap
                    for (int signalIter2 = signalIter1 + 1; signalIter2 < signalInstancesInFrame.Count; signalIter2++)
                    {
                        var signalInstance2 = signalInstancesInFrame[signalIter2];
                        // Only pairs where at least one signal has no sub-frame are compared, so
                        // multiplexed signals are tested against static ones but never against each
                        // other here; those pairs are handled per sub-frame above.
                        if ((SignalInstance.Relations.IsChildOfKMatrixSubFrame.Children(signalInstance2).Count() == 0 || SignalInstance.Relations.IsChildOfKMatrixSubFrame.Children(signalInstance1).Count() == 0) && CompareSignalsOverlaping(signalInstance2, signalInstance1))
                        {
                            m_SendMessage(MessageIDList.PR_SignalsOverlapping, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                            throw new InvalidDataException();
                        }
                    }

                    // The multiplexer list is looked up again for each signal, so each frame
                    // signal is also compared against the first multiplexer node through the same
                    // overlap test.
                    frameMultiplexerChildren = Frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(frame1).ToList();

                    if (frameMultiplexerChildren.Count != 0)
                    {
                        if (CompareSignalsOverlaping(signalInstance1, frameMultiplexerChildren.First()))
                        {
                            m_SendMessage(MessageIDList.PR_SignalsOverlapping, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame1) });
                            throw new InvalidDataException();
                        }
                    }
                }
            }
            ///////////////
            //End: check frame slot usages


            //Start: check unique shortnames
            ///////////////
            var signalShortNames = Signal.TopNodes.ToList();
            // Signal short names must be unique across all signals; the first repeated pair found
            // stops the import without naming either signal.
            for (int signalShortNameIter = 0; signalShortNameIter < signalShortNames.Count; signalShortNameIter++)
            {
                var shortName1 = signalShortNames[signalShortNameIter];
                string shortName1Value = ShortNameAcc.GetValue(shortName1);
                for (int signalShortNameIter2 = signalShortNameIter + 1; signalShortNameIter2 < signalShortNames.Count; signalShortNameIter2++)
                {
                    string shortName2Value = ShortNameAcc.GetValue(signalShortNames[signalShortNameIter2]);
                    // string.Equals(string) compares ordinally, so names differing only in case
                    // count as distinct.
                    if (shortName1Value.Equals(shortName2Value))
                    {
                        m_SendMessage(MessageIDList.PR_SHORTNAMEALREADYEXISTS, MessagePriority.Error, this, null);
                        throw new InvalidDataException();
                    }
                }
            }

            // ECU short names get the same pairwise uniqueness test, done inside the same loop as
            // the per-ECU port check below.
            var ECUShortNames = ECU.TopNodes.ToList();
            for (int ECUShortNameIter = 0; ECUShortNameIter < ECUShortNames.Count; ECUShortNameIter++)
            {
                var shortName1 = ECUShortNames[ECUShortNameIter];
                var shortName1Value = ShortNameAcc.GetValue(shortName1);
                for (int ECUShortNameIter2 = ECUShortNameIter + 1; ECUShortNameIter2 < ECUShortNames.Count; ECUShortNameIter2++)
                {
                    string shortName2Value = ShortNameAcc.GetValue(ECUShortNames[ECUShortNameIter2]);
                    if (shortName1Value.Equals(shortName2Value))
                    {
                        m_SendMessage(MessageIDList.PR_SHORTNAMEALREADYEXISTS, MessagePriority.Error, this, null);
                        throw new InvalidDataException();
                    }
                }

                // Within one ECU, no frame may be received through two different in-ports. Each
                // frame under a port is compared with the frames under every later port of that
                // ECU.
                var inPorts = ECU.Relations.IsParentOfKMatrixInPort.Children(shortName1).ToList();

                for (int inPortIter = 0; inPortIter < inPorts.Count; inPortIter++)
                {
                    foreach (var frame in AbstractPort.Relations.IsParentOfKMatrixFrame.Children(inPorts[inPortIter]))
                    {
                        for (int inPortIter2 = inPortIter + 1; inPortIter2 < inPorts.Count; inPortIter2++)
                        {
                            foreach (var frame2 in AbstractPort.Relations.IsParentOfKMatrixFrame.Children(inPorts[inPortIter2]))
                            {
                                if (frame == frame2)
                                {
                                    m_SendMessage(MessageIDList.PR_INPORTFRAMESONMULTICU, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frame) });
                                    throw new InvalidDataException();
                                }
                            }
                        }
                    }
                }
            }
            ///////////////
            //End: check unique shortnames

            foreach (var frame in Frame.TopNodes.ToList()) //loop over all frames
            {
                // NULL-content frames only produce a Warning and are removed; the endianness
                // checks below still run for the same frame.
                if (Frame.Data.FrameContentType.GetValue(frame).Value == EFrameContentType.NULLFrame)
                {
                    m_SendMessage(MessageIDList.PR_NULL_FRAME, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(frame) });
                    RemoveFrame(frame);
                }

				// Two separate flags record where little-endian data was found, so the matching
				// message id can be chosen afterwards.
				var multiplexerCheckResult = false;
                var littleEndianCheckResult = false;
    
                foreach (var item in Frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(frame))
                {
                    // A little-endian multiplexer marks the frame directly. Its sub-frames are
                    // only inspected when the multiplexer itself is not little-endian.
                    if (FrameMultiplexer.Data.Endianess.GetValue(item).Value == EEndianessType.LittleEndian)
                    {
                        littleEndianCheckResult = true;
                    }
                    else
                    {
                        IEnumerable<IObjectBase> subFrames = FrameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(item);
                        foreach (var ft in subFrames)
                        {
                            if (SubFrame.Data.Endianess.GetValue(ft).Value == EEndianessType.LittleEndian)
                            {
                                multiplexerCheckResult = true;
                            }
                        }
                    }
                }
    
                // A little-endian multiplexer takes precedence over a little-endian sub-frame, so
                // at most one of the two warnings is sent and RemoveFrame is called at most once
                // here.
                if (littleEndianCheckResult)
                {
                    m_SendMessage(MessageIDList.LittleEndianInMUX, MessagePriority.Warning, this, new object[] { this.IdAcc.GetValue(frame) });
                    this.RemoveFrame(frame);
                }
                else if (multiplexerCheckResult)
                {
                    m_SendMessage(MessageIDList.LittleEndianInPDU, MessagePriority.Warning, this, new object[] { this.IdAcc.GetValue(frame) });
                    this.RemoveFrame(frame);
                }
    
    			// The signal instances are copied into a list before the loop, so
    			// RemoveSignalInstance inside it cannot change the sequence being walked.
    			var signalInstances = Frame.Relations.IsParentOfKMatrixSignalInstance.Children(frame).ToList();
    
                foreach (var sigempl in signalInstances)
                {
                    // Each little-endian signal instance is dropped on its own with a Warning
                    // naming the instance and its frame; its frame is kept.
                    if (SignalInstance.Data.Endianess.GetValue(sigempl).Value == EEndianessType.LittleEndian)
                    {
                        m_SendMessage(MessageIDList.SignalOverlappsFrameBorder, MessagePriority.Warning, this, new object[] { this.IdAcc.GetValue(sigempl), this.IdAcc.GetValue(frame) });
                        this.RemoveSignalInstance(sigempl);
                    }
                }
            }

            // Signals whose coding has the Opaque coded data type are removed. Iterating over a
            // copied list keeps removals from disturbing the enumeration.
            foreach (var signal in kMatrixEntities.Signal.TopNodes.ToList()) //loop over all signals
            {
                // Each remaining signal must have a coding; First() throws otherwise.
                var coding = Signal.Relations.IsParentOfKMatrixCoding.Children(signal).First();

                if (Coding.Data.CodedDataType.GetValue(coding).Value == EDataTypes.Opaque)
                {
                    RemoveSignal(signal);
                }
            }

            // For each coding, the first part decides whether its invalid value is usable and what
            // its coded form is. The second part decides IsPhysicalDataTypeUsable.
            foreach (var coding in Coding.TopNodes.ToList())
            {
                EDataTypes codedDatatype = Coding.Data.CodedDataType.GetValue(coding).Value;

                // Only codings already flagged as having a correct invalid value are examined.
                // Every failing path clears that flag and warns once per signal using the coding.
                if (Coding.Data.InvalidValueCorrectness.GetValue(coding).Value == true)
                {
                    uint bitLength = Convert.ToUInt32(Coding.Data.CodedBitLength.GetValue(coding), this.formatProvider);
                    // Opaque codings cannot hold a checked invalid value, so the flag is cleared
                    // with the version-incorrect message.
                    if (codedDatatype == EDataTypes.Opaque)
                    {
                        Coding.Data.InvalidValueCorrectness.SetValue(coding, false);
                        foreach (var codedSignal in Coding.Relations.IsChildOfKMatrixSignal.Children(coding))
                        {
                            m_SendMessage(MessageIDList.PR_Coding_InvalidValue_Version_Incorrect, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(coding), ShortNameAcc.GetValue(codedSignal) });
                        }
                    }
                    else
                    {
                        // An explicitly coded invalid value has priority; the physical one is
                        // converted only when no coded value is present.
                        object codedInvalidValue = Coding.Data.CodedInvalidValue.GetValue(coding);

                        if (codedInvalidValue != null)
                        {
                            // CheckValueCorrectness is given the text, coded type and bit length,
                            // and a null result counts as rejection.
                            if (this.CheckValueCorrectness(codedInvalidValue.ToString(), codedDatatype, bitLength) == null)
                            {
                                Coding.Data.InvalidValueCorrectness.SetValue(coding, false);
                                foreach (var codedSignal in Coding.Relations.IsChildOfKMatrixSignal.Children(coding))
                                {
                                    m_SendMessage(MessageIDList.PR_invalidValueError, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(coding), ShortNameAcc.GetValue(codedSignal) });
                                }
                            }
                            else
                            {
                                // An accepted coded invalid value is stored unchanged as the
                                // calculated value.
                                Coding.Data.CalculatedCodedInvalidValue.SetValue(coding, codedInvalidValue);
                            }
                        }
                        else    //(invalidValue == null)
                        {
                            //try to calculate the coded invalid value from the physical invalidValue
                            ECodedToPhysConversionType? codedToPhysConversionType = Coding.Data.CodedToPhysConversionType.GetValue(coding);
                            // Without a conversion type, a physical invalid value cannot be turned
                            // into a coded one, so the flag is cleared.
                            if (codedToPhysConversionType != null)
                            {
                                switch (codedToPhysConversionType.Value)
                                {
                                    // For linear and identical conversions the physical invalid
                                    // value is checked against the coded type and stored as is,
                                    // without applying any conversion.
                                    case ECodedToPhysConversionType.Linear:
                                    case ECodedToPhysConversionType.Identical:
                                        {
                                            object physInvalidValue = Coding.Data.PhysInvalidValue.GetValue(coding);
                                            if (this.CheckValueCorrectness(physInvalidValue.ToString(), codedDatatype, bitLength) == null)
                                            {
                                                Coding.Data.InvalidValueCorrectness.SetValue(coding, false);
                                                foreach (var codedSignal in Coding.Relations.IsChildOfKMatrixSignal.Children(coding))
                                                {
                                                    m_SendMessage(MessageIDList.PR_invalidValueError, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(coding), ShortNameAcc.GetValue(codedSignal) });
                                                }
                                            }
                                            else
                                            {
                                                Coding.Data.CalculatedCodedInvalidValue.SetValue(coding, physInvalidValue);
                                            }
                                        }
                                        break;
                                    case ECodedToPhysConversionType.Rational:
                                        bool ratError = false;
                                        // A rational conversion needs both N0 and N1. If either is
                                        // missing, or if the conversion or the range check fails,
                                        // the single ratError path below clears the flag.
                                        if (Coding.Data.N0.GetValue(coding) == null ||
                                            Coding.Data.N1.GetValue(coding) == null)
                                        {
                                            ratError = true;
                                        }
                                        else
                                        {
                                            // CalculateCodedInvalidValueFromPhysicalInvalidValue
                                            // returning null is treated as a failed conversion.
                                            object tmpInvalidValue = this.CalculateCodedInvalidValueFromPhysicalInvalidValue(coding);
                                            if (tmpInvalidValue == null)
                                            {
                                                ratError = true;
                                            }
                                            else if (this.CheckValueCorrectness(tmpInvalidValue.ToString(), codedDatatype, bitLength) == null)
                                            {
                                                ratError = true;
                                            }
                                            else
                                            {
                                                Coding.Data.CalculatedCodedInvalidValue.SetValue(coding, tmpInvalidValue);
                                            }
                                        }
                                        if (ratError)
                                        {
                                            Coding.Data.InvalidValueCorrectness.SetValue(coding, false);
                                            foreach (var codedSignal in Coding.Relations.IsChildOfKMatrixSignal.Children(coding))
                                            {
                                                m_SendMessage(MessageIDList.PR_invalidValueError, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(coding), ShortNameAcc.GetValue(codedSignal) });
                                            }
                                        }
                                        break;
                                    // Any other conversion type is unsupported for invalid values
                                    // and gets the version-incorrect message.
                                    default:
                                        Coding.Data.InvalidValueCorrectness.SetValue(coding, false);
                                        foreach (var codedSignal in Coding.Relations.IsChildOfKMatrixSignal.Children(coding))
                                        {
                                            m_SendMessage(MessageIDList.PR_Coding_InvalidValue_Version_Incorrect, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(coding), ShortNameAcc.GetValue(codedSignal) });
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                // No conversion type is set, so the physical invalid value cannot
                                // be used.
                                Coding.Data.InvalidValueCorrectness.SetValue(coding, false);
                                foreach (var codedSignal in Coding.Relations.IsChildOfKMatrixSignal.Children(coding))
                                {
                                    m_SendMessage(MessageIDList.PR_invalidValueError, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(coding), ShortNameAcc.GetValue(codedSignal) });
                                }
                            }
                        }
                        // A final cross-check runs when both a physical and a coded invalid value
                        // exist and the flag survived. The physical value converted to coded form
                        // must match the checked coded value, with the two compared as strings.
                        if (Coding.Data.InvalidValueCorrectness.GetValue(coding).Value && 
                            Coding.Data.PhysInvalidValue.GetValue(coding) != null && 
                            Coding.Data.CodedInvalidValue.GetValue(coding) != null)
                        {
                            object calculatedCodedInvalidValue = this.CalculateCodedInvalidValueFromPhysicalInvalidValue(coding);
                            object checkedCodedInvalidValue = this.CheckValueCorrectness(Coding.Data.CodedInvalidValue.GetValue(coding).ToString(), codedDatatype, bitLength);
                            // A failed conversion withdraws the earlier acceptance and also clears
                            // the stored calculated value.
                            if(calculatedCodedInvalidValue == null)
                            {
                                Coding.Data.InvalidValueCorrectness.SetValue(coding, false);
                                Coding.Data.CalculatedCodedInvalidValue.SetValue(coding, null);
                                foreach (var codedSignal in Coding.Relations.IsChildOfKMatrixSignal.Children(coding))
                                {
                                    m_SendMessage(MessageIDList.PR_invalidValueError, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(coding), ShortNameAcc.GetValue(codedSignal) });
                                }
                            }
                            else if (calculatedCodedInvalidValue.ToString() != checkedCodedInvalidValue.ToString())
                            {
                                // If the string forms differ, for example a converted 255 against
                                // a coded 254, the coding loses its flag and its calculated value.
                                Coding.Data.InvalidValueCorrectness.SetValue(coding, false);
                                Coding.Data.CalculatedCodedInvalidValue.SetValue(coding, null);
                                foreach (var codedSignal in Coding.Relations.IsChildOfKMatrixSignal.Children(coding))
                                {
                                    m_SendMessage(MessageIDList.PR_invalidValueError, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(coding), ShortNameAcc.GetValue(codedSignal) });
                                }
                            }
                        }
                    }
                }

                // The flag starts false for every coding and is set true only by the matching
                // cases below; Identical and any other conversion type leave it false.
                Coding.Data.IsPhysicalDataTypeUsable.SetValue(coding, false);
                
                // Without a physical data type there is nothing to compare, so the flag stays
                // false.
                if (Coding.Data.PhysicalDataType.GetValue(coding) != null) //Check only if Dataconversion information found
                {
                    EDataTypes physDataType = Coding.Data.PhysicalDataType.GetValue(coding).Value;
                    ECodedToPhysConversionType? codedToPhysConversionType = Coding.Data.CodedToPhysConversionType.GetValue(coding);
                    if (codedToPhysConversionType != null)
                    {
                        switch (codedToPhysConversionType.Value)
                        {
                            case ECodedToPhysConversionType.Linear:
                                // A linear conversion is usable when both the physical and the
                                // coded type are among the eight numeric types, for example UInt8
                                // coded to Double physical.
                                if (physDataType == EDataTypes.Int8 || physDataType == EDataTypes.Int16 || physDataType == EDataTypes.Int32 ||
                                    physDataType == EDataTypes.UInt8 || physDataType == EDataTypes.UInt16 || physDataType == EDataTypes.UInt32 ||
                                    physDataType == EDataTypes.Single || physDataType == EDataTypes.Double)
                                {
                                    if (codedDatatype == EDataTypes.Int8 || codedDatatype == EDataTypes.Int16 || codedDatatype == EDataTypes.Int32 ||
                                        codedDatatype == EDataTypes.UInt8 || codedDatatype == EDataTypes.UInt16 || codedDatatype == EDataTypes.UInt32 ||
                                        codedDatatype == EDataTypes.Single || codedDatatype == EDataTypes.Double)
                                    {
                                        Coding.Data.IsPhysicalDataTypeUsable.SetValue(coding, true);
                                    }
                                }
                                else if ((physDataType == EDataTypes.Boolean || physDataType == EDataTypes.String ||
                                         physDataType == EDataTypes.Table || physDataType == EDataTypes.Text)
                                        && (codedDatatype == EDataTypes.Boolean || codedDatatype == EDataTypes.String ||
                                         codedDatatype == EDataTypes.Table || codedDatatype == EDataTypes.Text))
                                {
                                    // The linear case is also usable when both types come from the
                                    // non-numeric group of Boolean, String, Table and Text; mixing
                                    // the groups leaves it false.
                                    Coding.Data.IsPhysicalDataTypeUsable.SetValue(coding, true);
                                }
                                break;
                            case ECodedToPhysConversionType.Rational:
                                if (physDataType == EDataTypes.Int8 || physDataType == EDataTypes.Int16 || physDataType == EDataTypes.Int32 ||
                                    physDataType == EDataTypes.UInt8 || physDataType == EDataTypes.UInt16 || physDataType == EDataTypes.UInt32 ||
                                    physDataType == EDataTypes.Single || physDataType == EDataTypes.Double)
                                {
                                    if (codedDatatype == EDataTypes.Int8 || codedDatatype == EDataTypes.Int16 || codedDatatype == EDataTypes.Int32 ||
                                        codedDatatype == EDataTypes.UInt8 || codedDatatype == EDataTypes.UInt16 || codedDatatype == EDataTypes.UInt32 ||
                                        codedDatatype == EDataTypes.Single || codedDatatype == EDataTypes.Double)
                                    {
                                        // A rational conversion also needs both numeric types,
                                        // plus N0 and N1 that parse as floating-point numbers with
                                        // the importer's format provider.
                                        if (Coding.Data.N0.GetValue(coding) != null && Coding.Data.N1.GetValue(coding) != null)
                                        {
                                            double n0;
                                            double n1;
                                            if (double.TryParse(Coding.Data.N0.GetValue(coding), NumberStyles.Float, this.formatProvider, out n0))
                                            {
                                                if (double.TryParse(Coding.Data.N1.GetValue(coding), NumberStyles.Float, this.formatProvider, out n1))
                                                {
                                                    // N1 must not be zero. For example N0 = "0" with N1
                                                    // = "0" parses but leaves the flag false, while N1 =
                                                    // "2" sets it.
                                                    if (!n1.Equals(0))
                                                    {
                                                        Coding.Data.IsPhysicalDataTypeUsable.SetValue(coding, true);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                        }

                    }
                }
            }


            // Indexed list so each controller is compared only with the ones after it for key-slot
            // duplicates.
            var communicationControllers = CommunicationController.TopNodes.ToList();
            for (int i = 0; i < communicationControllers.Count; i++)
            {
                var tmpNode = communicationControllers[i];
                // Controllers whose startup flag has no value are skipped completely, including
                // the key-slot frame lookup below.
                if (CommunicationController.Data.PKeySlotUsedForStartup.GetValue(tmpNode).HasValue)
                {
                    // Convert.ToBoolean turns a null value into false, so a controller lacking a
                    // flag counts as neither startup nor sync.
                    if (Convert.ToBoolean(CommunicationController.Data.PKeySlotUsedForStartup.GetValue(tmpNode), this.formatProvider) || Convert.ToBoolean(CommunicationController.Data.PKeySlotUsedForSync.GetValue(tmpNode), this.formatProvider))
                    {
                        for (int j = (i + 1); j < communicationControllers.Count; j++)
                        {
                            var otherNode = communicationControllers[j];
                            if (Convert.ToBoolean(CommunicationController.Data.PKeySlotUsedForStartup.GetValue(otherNode), this.formatProvider) || Convert.ToBoolean(CommunicationController.Data.PKeySlotUsedForSync.GetValue(otherNode), this.formatProvider))
                            {
                                // Two startup or sync controllers sharing a key slot id are an
                                // error naming both; each pair is tested once.
                                if (CommunicationController.Data.PKeySlotId.GetValue(tmpNode).Equals(CommunicationController.Data.PKeySlotId.GetValue(otherNode)))
                                {
                                    m_SendMessage(MessageIDList.BD_825_StartupECUDuplicated, MessagePriority.Error, this, new object[] { IdAcc.GetValue(tmpNode), IdAcc.GetValue(otherNode) });
                                    throw new InvalidDataException();
                                }
                            }
                        }
                    }

                    // The key slot should be sent by the controller itself: some frame under one
                    // of its out-ports must use the key slot id. The search does not stop early at
                    // the first match.
                    bool found = false;
                    foreach (var outPort in CommunicationController.Relations.IsParentOfKMatrixOutPort.Children(tmpNode))
                    {
                        foreach (var frame in AbstractPort.Relations.IsParentOfKMatrixFrame.Children(outPort))
                        {
                            if (Convert.ToInt32(Frame.Data.SlotId.GetValue(frame), this.formatProvider) == Convert.ToInt32(CommunicationController.Data.PKeySlotId.GetValue(tmpNode), this.formatProvider))
                            {
                                found = true;
                            }
                        }
                    }
                    
                    if (!found)
                    {
                        // A missing key-slot frame is only a Warning; the loop continues with the
                        // next controller.
                        m_SendMessage(MessageIDList.PR_KeyslotNotFound, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(tmpNode) });
                    }
                }
            }
        }


        #endregion Check methods
    }
}
