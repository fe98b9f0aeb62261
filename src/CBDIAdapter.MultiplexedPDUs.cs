/*
 * Converts one multiplexed IPDU from the source data model into K-matrix entities, once for each
 * scheduled frame that the frame triggering yields. For each of those frame entries it finds or
 * creates a frame entity, links it under the entry, and may add an absolute timing that copies the
 * entry's first timing. It then finds or creates a frame multiplexer from the mux switch and its
 * dynamic and optional static segment positions. Sub PDUs come from GetSubPDU for the switched
 * instances and the static instance and are gathered in the out list, while the frame entities are
 * returned. Invalid source data is reported through m_SendMessage and then raised as
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Common.BusData.Importer;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

// ReSharper disable once CheckNamespace
namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Adapter for converting from CBDI model to the Entity model.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Returns the properties of the multiplexed PDU, ref returns sub PDUs of the multiplexed PDU.
        /// </summary>
        private IList<IObjectBase> GetMultiplexedPDU(IFlexRayFrameTriggering sourceFrameTriggering, string PDUId, string subPDUId, out IList<IObjectBase> subPDUs, bool ExploreSignalInstances)
        {
            // Short local names for the kMatrixEntities accessors used below.
            IKMatrixAbsolutelyScheduledTiming AbsoluteScheduler = kMatrixEntities.AbsolutelyScheduledTiming;
            IKMatrixFrameMultiplexer FrameMuxAccessor = kMatrixEntities.FrameMultiplexer;
            IKMatrixFrame FrameAccessor = kMatrixEntities.Frame;
            IKMatrixSubFrame SubFrameAccessor = kMatrixEntities.SubFrame;
            IKMatrixLPDU LPDUAccessor = kMatrixEntities.LPDU;

            // One entry per scheduled frame; when two frame entries share slot, base cycle and
            // cycle repetition, the same frame entity is added twice.
            IList<IObjectBase> frameList = new List<IObjectBase>();
            // Assigned before the mux switch check, so the out list exists and is empty when
            // nothing is generated.
            subPDUs = new List<IObjectBase>();

            // muxPDUId keeps the mux PDU's id for building frame ids, because PDUId itself changes
            // inside the sub PDU loops.
            var muxIPDU = m_sourceDataModel.GetMultiplexedIPDU(PDUId);
            string muxPDUId = PDUId;
            // The returned items are read with LPDUAccessor below, so each item is treated as an
            // LPDU entity carrying slot and cycle values.
            var scheduledFrames = GetFrames(sourceFrameTriggering);
            var muxSwitch = muxIPDU.MuxSwitch;
            // With no mux switch the whole body is skipped and both result lists stay empty.
            if (muxSwitch != null)
                foreach (var frame in scheduledFrames)
                {
                    // Slot, base cycle and cycle repetition come from the LPDU entity and together
                    // form the key of the frame and multiplexer ids.
                    int slot = Convert.ToInt32(LPDUAccessor.Data.SlotId.GetValue(frame));
                    int baseCycle = Convert.ToInt32(LPDUAccessor.Data.BaseCycle.GetValue(frame));
                    int cycleReps = Convert.ToInt32(LPDUAccessor.Data.CycleRepetition.GetValue(frame));
                    // This check runs inside the loop, so a frame triggering with no scheduled
                    // frames returns without checking its frame.
                    if (sourceFrameTriggering.Frame == null)
                    {
                        m_SendMessage(MessageIDList.IllegalPDUClusterID, MessagePriority.Exception, this, sourceFrameTriggering.ID);
                        throw new InvalidDataException();
                    }
                    var ipduInstances = sourceFrameTriggering.Frame.IPDUInstances;
                    // Frame entries with the same slot and cycles produce the same id and share
                    // one frame entity.
                    string frameId = ElementFrameIdBuilder(muxPDUId, slot, baseCycle, cycleReps);
                    IObjectBase sourceFrame;
                    // Only a newly generated frame gets its FIBEX id, timing values and PDU
                    // details through ExplorePDU; an existing entity is reused unchanged, so
                    // ExplorePDU runs once per frame id.
                    if (!FrameAccessor.ContainsEntity(frameId))
                    {
                        sourceFrame = FrameAccessor.Generate(frameId);
                        FrameAccessor.Data.FibexId.SetValue(sourceFrame, muxPDUId);
                        FrameAccessor.Data.SlotId.SetValue(sourceFrame, slot);
                        FrameAccessor.Data.BaseCycle.SetValue(sourceFrame, baseCycle);
                        FrameAccessor.Data.CycleRepetition.SetValue(sourceFrame, cycleReps);
                        ExplorePDU(muxIPDU, sourceFrame, true);
                    }
                    else
                    {
                        sourceFrame = FrameAccessor.GetEntity(frameId);
                    }
                    // The relation is added only when missing, so repeated calls do not link the
                    // same frame twice under this LPDU.
                    if (!LPDUAccessor.Relations.IsParentOfKMatrixFrame.Children(frame).Contains(sourceFrame))
                    {
                        LPDUAccessor.Relations.IsParentOfKMatrixFrame.Add(sourceFrame, frame, null);
                    }

                    // absoluteScheduleExists uses three states: 0 when the LPDU has no timing
                    // children, 1 when it has some but none linked to this frame, 2 when one
                    // already links to it; maxIndex holds the highest numeric id suffix seen.
                    uint absoluteScheduleExists = 0;
                    uint maxIndex = 0;
                    foreach (var currJob in LPDUAccessor.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame))
                    {
                        if (absoluteScheduleExists != 2)
                            absoluteScheduleExists = 1;
                        uint currIndex;
                        // The last four characters of each timing id are parsed as a number, so an
                        // id ending in 0007 gives 7; a suffix that is not a number is skipped by
                        // TryParse.
                        if (uint.TryParse(IdAcc.GetValue(currJob).Substring(IdAcc.GetValue(currJob).Length - 4), out currIndex) && currIndex > maxIndex)
                            maxIndex = currIndex;
                        // Once a timing already linked to this frame is found, the scan stops,
                        // because no new timing will be made.
                        if (AbsoluteScheduler.Relations.IsChildOfKMatrixFrame.Children(currJob).Contains(sourceFrame))
                        {
                            absoluteScheduleExists = 2;
                            break;
                        }
                    }
                    // A new timing is created only in state 1; an LPDU without any timing children
                    // gets none.
                    if (absoluteScheduleExists == 1)
                    {
                        // The LPDU's first timing serves as the template for base cycle, cycle
                        // repetition and the id prefix.
                        var refJob = LPDUAccessor.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frame).First();

                        int absoluteBaseCycle = AbsoluteScheduler.Data.BaseCycle.GetValue(refJob).Value;
                        int absoluteCycleReps = AbsoluteScheduler.Data.CycleRepetition.GetValue(refJob).Value;
                        string FIBEXId = IdAcc.GetValue(refJob);

                        // The loop does not stop at a match, so the last instance referring to the
                        // mux IPDU wins.
                        IIPDUInstance sourceJob = null;
                        foreach (var currIpduInstance in ipduInstances)
                            if (currIpduInstance.IPDU == muxIPDU)
                            {
                                sourceJob = currIpduInstance;
                            }
                        if (sourceJob == null)
                            // In case no IPDUInstance refer to that IPDU
                        {
                            sourceJob = ipduInstances[0];
                        }

                        // The new id swaps the template's four-character suffix for maxIndex plus
                        // one, padded to four digits: template ending 0003 with maxIndex 5 gives
                        // the same prefix ending 0006.
                        FIBEXId = FIBEXId.Substring(0, FIBEXId.Length - 4);
                        maxIndex = maxIndex + 1;
                        FIBEXId += maxIndex.ToString().PadLeft(4, '0');



                        // The timing stores the chosen instance's id as its FIBEX id and is linked
                        // both under the frame and under the LPDU.
                        IObjectBase scheduledTimingObj = AbsoluteScheduler.Generate(FIBEXId);
                        AbsoluteScheduler.Data.FibexId.SetValue(scheduledTimingObj, sourceJob.ID);

                        AbsoluteScheduler.Data.BaseCycle.SetValue(scheduledTimingObj, absoluteBaseCycle);
                        AbsoluteScheduler.Data.CycleRepetition.SetValue(scheduledTimingObj, absoluteCycleReps);

                        FrameAccessor.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(scheduledTimingObj, sourceFrame, null);
                        LPDUAccessor.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(scheduledTimingObj, frame, null);

                        // The instance layout and start bit are required to place the PDU inside
                        // the frame.
                        if (!sourceJob.Layout_isSet)
                        {
                            m_SendMessage(MessageIDList.IllegalIPDULayout, MessagePriority.Exception, this, sourceJob.ID);
                            throw new InvalidDataException();
                        }
                        var sourceLayout = sourceJob.Layout;

                        if (!sourceLayout.StartBitPosition_isSet)
                        {
                            m_SendMessage(MessageIDList.IllegalIPDUStartBit, MessagePriority.Exception, this, sourceJob.ID);
                            throw new InvalidDataException();
                        }

                        // The raw bit position is written first and then overwritten below with a
                        // byte position.
                        var sourceLayoutStartBit = Convert.ToUInt16(sourceJob.Layout.StartBitPosition, m_formatProvider);
                        AbsoluteScheduler.Data.PDUPosition.SetValue(scheduledTimingObj, sourceLayoutStartBit);
                        ExploreEndianess(sourceJob.Layout, scheduledTimingObj, AbsoluteScheduler.Data.PDUEndianess);

                        // Big endian start bits are shifted by one before the byte alignment test:
                        // big endian 7 becomes 8 and passes, little endian 8 passes, and 12 in
                        // either case only raises a warning.
                        int startBitCheck = sourceLayoutStartBit;
                        if (sourceJob.Layout.Endianness == EEndianness.BigEndian)
                            startBitCheck = sourceLayoutStartBit + 1;
                        // Ceiling and floor differ exactly when the value is not a multiple of 8.
                        if (Math.Ceiling(Convert.ToDouble(startBitCheck) / 8) != Math.Floor(Convert.ToDouble(startBitCheck) / 8))
                        {
                            m_SendMessage(MessageIDList.FrameMultiplexerSpecifiesNonByteAlignedPDU, MessagePriority.Warning, this, FibexIdAcc.GetValue(frame));
                        }

                        // Big endian positions take the floor of bit over 8, so bits 7 and 15 give
                        // bytes 0 and 1.
                        if (sourceJob.Layout.Endianness == EEndianness.BigEndian)
                        {
                            AbsoluteScheduler.Data.PDUPosition.SetValue(scheduledTimingObj, Convert.ToUInt16(Math.Floor(Convert.ToDouble(sourceLayoutStartBit) / 8)));
                        }
                        else
                        {
                            // Convert.ToUInt16 on a double rounds to the nearest whole number with
                            // ties to even, so bit 8 gives 1, 12 gives 2 and 20 gives 2.
                            AbsoluteScheduler.Data.PDUPosition.SetValue(scheduledTimingObj, Convert.ToUInt16(Convert.ToDouble(sourceLayoutStartBit) / 8));
                        }


                        // Without an update bit the position is stored as -1.
                        if (sourceJob.UpdateBitPosition_isSet)
                        {
                            var sourceLayoutUpdateBit = Convert.ToInt16(sourceJob.UpdateBitPosition, m_formatProvider);
                            AbsoluteScheduler.Data.PDUUpdateBitPosition.SetValue(scheduledTimingObj, sourceLayoutUpdateBit);
                        }
                        else
                        {
                            AbsoluteScheduler.Data.PDUUpdateBitPosition.SetValue(scheduledTimingObj, (short)-1);
                        }
                    }

                    // The frame is added on every pass, whether it was just created or reused.
                    frameList.Add(sourceFrame);
                    var dynMuxId = muxSwitch.ID;
                    // The multiplexer id joins the switch id with the same slot and cycle values,
                    // so frames with the same timing share one multiplexer.
                    string muxIdStr = ElementFrameMultiplexerIdBuilder(dynMuxId, slot, baseCycle, cycleReps);
                    IObjectBase sourceMultiplexer;
                    // Only a new multiplexer is filled from the switch and segment data; an
                    // existing one is reused as it is.
                    if (!FrameMuxAccessor.ContainsEntity(muxIdStr))
                    {
                        sourceMultiplexer = FrameMuxAccessor.Generate(muxIdStr);
                        FrameMuxAccessor.Data.FibexId.SetValue(sourceMultiplexer, dynMuxId);
                        InitializeMultiplexerReferenceProperties(sourceMultiplexer, FrameMuxAccessor.Data);

                        // The switch needs both a layout and a bit length; a missing one ends the
                        // import with an exception.
                        if (muxSwitch.Layout_isSet)
                        {
                            ExploreLayoutDetails(muxSwitch.Layout, sourceMultiplexer, FrameMuxAccessor.Data.Endianess);
                            if (muxSwitch.BitLength_isSet)
                                FrameMuxAccessor.Data.Length.SetValue(sourceMultiplexer, Convert.ToInt32(muxSwitch.BitLength));
                            else
                            {
                                m_SendMessage(MessageIDList.IllegalMuxBitLength, MessagePriority.Exception, this, muxSwitch.ID);
                                throw new InvalidDataException();
                            }
                        }
                        else
                        {
                            m_SendMessage(MessageIDList.IllegalIPDULayout, MessagePriority.Exception, this, muxSwitch.ID);
                            throw new InvalidDataException();
                        }

                        // For each dynamic segment position, length, endianness and start bit are
                        // appended to three separate lists in the same order, so one index in each
                        // list describes the same position; big endian maps to Motorola and little
                        // endian to Intel.
                        foreach (var currDSP in muxIPDU.DynamicDataSegment.DataSegmentPositions)
                        {
                            if (currDSP.BitLength_isSet)
                                FrameMuxAccessor.Data.DynamicSegmentLengths.GetValue(sourceMultiplexer).Add((uint)currDSP.BitLength);
                            else
                            {
                                m_SendMessage(MessageIDList.IllegalMuxBitLength, MessagePriority.Exception, this, currDSP.ID);
                                throw new InvalidDataException();
                            }
                            if (currDSP.Layout_isSet)
                            {
                                // An unset endianness or any value other than big or little endian
                                // is rejected.
                                if (currDSP.Layout.Endianness_isSet)
                                {
                                    if (currDSP.Layout.Endianness == EEndianness.BigEndian)
                                        FrameMuxAccessor.Data.DynamicSegmentEndianesses.GetValue(sourceMultiplexer).Add(EEndianessType.Motorola);
                                    else if (currDSP.Layout.Endianness == EEndianness.LittleEndian)
                                        FrameMuxAccessor.Data.DynamicSegmentEndianesses.GetValue(sourceMultiplexer).Add(EEndianessType.Intel);
                                    else
                                    {
                                        m_SendMessage(MessageIDList.InvalidDataSegmentPositionEndianess, MessagePriority.Exception, this, currDSP.ID);
                                        throw new InvalidDataException();
                                    }
                                }
                                else
                                {
                                    m_SendMessage(MessageIDList.InvalidDataSegmentPositionEndianess, MessagePriority.Exception, this, currDSP.ID);
                                    throw new InvalidDataException();
                                }
                                if (currDSP.Layout.StartBitPosition_isSet)
                                    FrameMuxAccessor.Data.DynamicSegmentBitPositions.GetValue(sourceMultiplexer).Add((uint)currDSP.Layout.StartBitPosition);
                                else
                                {
                                    m_SendMessage(MessageIDList.IllegalIPDUStartBit, MessagePriority.Exception, this, currDSP.ID);
                                    throw new InvalidDataException();
                                }
                            }
                            else
                            {
                                m_SendMessage(MessageIDList.IllegalIPDULayout, MessagePriority.Exception, this, currDSP.ID);
                                throw new InvalidDataException();
                            }
                        }

                        // The static segment is optional; when present, its positions follow the
                        // same rules and list ordering as the dynamic ones.
                        if (muxIPDU.StaticDataSegment != null)
                        {
                            foreach (var currSSP in muxIPDU.StaticDataSegment.DataSegmentPositions)
                            {
                                if (currSSP.BitLength_isSet)
                                    FrameMuxAccessor.Data.StaticSegmentLengths.GetValue(sourceMultiplexer).Add((uint)currSSP.BitLength);
                                else
                                {
                                    m_SendMessage(MessageIDList.IllegalMuxBitLength, MessagePriority.Exception, this, currSSP.ID);
                                    throw new InvalidDataException();
                                }
                                if (currSSP.Layout_isSet)
                                {
                                    if (currSSP.Layout.Endianness_isSet)
                                    {
                                        if (currSSP.Layout.Endianness == EEndianness.BigEndian)
                                            FrameMuxAccessor.Data.StaticSegmentEndianesses.GetValue(sourceMultiplexer).Add(EEndianessType.Motorola);
                                        else if (currSSP.Layout.Endianness == EEndianness.LittleEndian)
                                            FrameMuxAccessor.Data.StaticSegmentEndianesses.GetValue(sourceMultiplexer).Add(EEndianessType.Intel);
                                        else
                                        {
                                            m_SendMessage(MessageIDList.InvalidDataSegmentPositionEndianess, MessagePriority.Exception, this, currSSP.ID);
                                            throw new InvalidDataException();
                                        }
                                    }
                                    else
                                    {
                                        m_SendMessage(MessageIDList.InvalidDataSegmentPositionEndianess, MessagePriority.Exception, this, currSSP.ID);
                                        throw new InvalidDataException();
                                    }
                                    if (currSSP.Layout.StartBitPosition_isSet)
                                        FrameMuxAccessor.Data.StaticSegmentBitPositions.GetValue(sourceMultiplexer).Add((uint)currSSP.Layout.StartBitPosition);
                                    else
                                    {
                                        m_SendMessage(MessageIDList.IllegalIPDUStartBit, MessagePriority.Exception, this, currSSP.ID);
                                        throw new InvalidDataException();
                                    }
                                }
                                else
                                {
                                    m_SendMessage(MessageIDList.IllegalIPDULayout, MessagePriority.Exception, this, currSSP.ID);
                                    throw new InvalidDataException();
                                }
                            }
                        }
                    }
                    else
                    {
                        sourceMultiplexer = FrameMuxAccessor.GetEntity(muxIdStr);
                    }
                    // The multiplexer is linked under the frame only once, even when several frame
                    // entries share both.
                    if (!FrameAccessor.Relations.IsParentOfKMatrixFrameMultiplexer.Children(sourceFrame).Contains(sourceMultiplexer))
                    {
                        FrameAccessor.Relations.IsParentOfKMatrixFrameMultiplexer.Add(sourceMultiplexer, sourceFrame, null);
                    }

                    var switchedIPDUInstances = muxIPDU.DynamicDataSegment.SwitchedIPDUInstances;
                    // Iterates through the CBDI MUX switch instances and its contained PDUs.
                    foreach (ISwitchedIPDUInstance switchedIPDUInstance in switchedIPDUInstances)
                    {
                        // The PDUId parameter is reused as a loop variable; later frames of the
                        // outer loop still work because the mux IPDU and its id were kept before.
                        PDUId = switchedIPDUInstance.IPDU.ID;
                        // A null subPDUId takes every switched IPDU; otherwise only the one with
                        // that id is processed.
                        if (PDUId == subPDUId || subPDUId == null)
                        {
                            string idPath;
                            // Each switched IPDU becomes a sub PDU of type SubPDU tied to this
                            // frame and multiplexer.
                            IObjectBase subPDU = GetSubPDU(PDUId, sourceFrame, out idPath, sourceMultiplexer, ESubPDUType.SubPDU, ExploreSignalInstances, sourceFrameTriggering);
                            // The switch code, parsed as an integer with m_formatProvider, is
                            // stored on the sub PDU through the sub frame accessor.
                            SubFrameAccessor.Data.SwitchCode.SetValue(subPDU, Convert.ToInt32(switchedIPDUInstance.SwitchCode, m_formatProvider));

                            if (!switchedIPDUInstance.SwitchCode_isSet)
                            {
                                m_SendMessage(MessageIDList.IllegalSubPDUSwitchCode, MessagePriority.Exception, this, switchedIPDUInstance.ID);
                                throw new InvalidDataException();
                            }

                            // Sub PDUs are collected per scheduled frame, so the out list holds
                            // one entry for each frame and matching IPDU.
                            subPDUs.Add(subPDU);
                        }
                    }

                    // The static IPDU instance is created as a PDUOfFrame sub PDU and gets no
                    // switch code.
                    if (muxIPDU.StaticDataSegment != null)
                    {
                        var staticIPDUInstance = muxIPDU.StaticDataSegment.StaticIPDUInstance;

                        PDUId = staticIPDUInstance.IPDU.ID;
                        if (PDUId == subPDUId || subPDUId == null)
                        {
                            string idPath;
                            IObjectBase subPDU = GetSubPDU(PDUId, sourceFrame, out idPath, sourceMultiplexer, ESubPDUType.PDUOfFrame, ExploreSignalInstances, sourceFrameTriggering);
                            subPDUs.Add(subPDU);
                        }
                    }
                }
            // Empty when the mux IPDU has no switch or no frames were scheduled.
            return frameList;
        }

    }
}
