/*
 * Imports a FlexRay network description into the K-matrix entity model by turning frame
 * triggerings, PDU triggerings, signal instances, signal groups and end-to-end protection
 * descriptions into K-matrix entities and relations. ExploreSignalInstance is the entry point per
 * signal instance on a PDU triggering: GetSignalInstances resolves the target PDUs and makes one
 * signal instance per PDU, ExplorePDUTriggering writes timing and triggering-type data onto
 * frames, and the results are hung under a port. ExploreSignalGroupInstance and
 * GetEndToEndProtection then group those instances and attach protection data. Entities are found
 * or created by ID through the shared kMatrixEntities accessors, so repeated calls reuse earlier
 * entities instead of duplicating them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TorneTec.Hbc.Data;

using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Creates or get signal instances of sourceFrameTriggering
        /// </summary>
        private IList<IObjectBase> GetSignalInstances(IFlexRayFrameTriggering sourceFrameTriggering, string PDUId, ISignalInstance sourceSignalInstance, out IList<IObjectBase> PDUs, out IList<IObjectBase> subPDUs, out IList<IObjectBase> RelatedFrames)
        {
            // Local handles on the shared kMatrixEntities accessors; every read, create and
            // relation call below goes through them.
            IKMatrixSignalInstance SignalInstanceAcc = kMatrixEntities.SignalInstance;
            IKMatrixSignal SignalAcc = kMatrixEntities.Signal;
            IKMatrixFrame FrameAcc = kMatrixEntities.Frame;
            IKMatrixLPDU LPDUAcc = kMatrixEntities.LPDU;
            IKMatrixSubFrame SubFrameAcc = kMatrixEntities.SubFrame;

            IList<IObjectBase> targetSignalInstances = new List<IObjectBase>();
            string baseID = sourceSignalInstance.ID;
            // GetPDUs runs before the signal check below, so all three out lists are assigned even
            // when the method then throws.
            PDUs = GetPDUs(sourceFrameTriggering, PDUId, out subPDUs, false, out RelatedFrames);

            IObjectBase signal;
            // A signal instance without a signal cannot be linked to a K-matrix signal, so the
            // import reports the instance ID as an error and aborts with InvalidDataException.
            if (sourceSignalInstance.Signal != null)
            {
                var sourceSignal = (IISignal)sourceSignalInstance.Signal;
                signal = GetSignal(sourceSignal);
            }
            else
            {
                m_SendMessage.Invoke(MessageIDList.E_CBDI_SIGNALMISSING, MessagePriority.Error, this, new object[] { sourceSignalInstance.ID });
                throw new System.IO.InvalidDataException();
            }
            foreach (IObjectBase pdu in PDUs)
            {
                // Each target PDU must have at least one LPDU child; First() throws
                // InvalidOperationException if there is none. Only the first child's slot ID is
                // used.
                IObjectBase sourcelPdu = FrameAcc.Relations.IsChildOfKMatrixLPDU.Children(pdu).First();
                int slotID = Convert.ToInt32(LPDUAcc.Data.SlotId.GetValue(sourcelPdu));
                int baseCycle = Convert.ToInt32(FrameAcc.Data.BaseCycle.GetValue(pdu));
                int cycleRepeatition = Convert.ToInt32(FrameAcc.Data.CycleRepetition.GetValue(pdu));
                // The per-PDU ID combines the source instance ID with slot, base cycle and cycle
                // repetition, so one source signal instance yields a separate target instance for
                // each placement.
                String elementID = ElementSignalInstanceIdBuilder(baseID, slotID, baseCycle, cycleRepeatition);

                IObjectBase signalInstance;
                // Get-or-create: a reused instance is returned as is, and none of the property
                // copying or relation wiring below is repeated for it.
                if (SignalInstanceAcc.ContainsEntity(elementID))
                {
                    signalInstance = SignalInstanceAcc.GetEntity(elementID);
                }
                else
                {
                    signalInstance = SignalInstanceAcc.Generate(elementID);
                    // New instances start with InCycleRepeated set to false before the source
                    // properties are copied onto them.
                    SignalInstanceAcc.Data.InCycleRepeated.SetValue(signalInstance, false);

                    ExploreSignalInstance(sourceSignalInstance, signalInstance);
                    // invariant
                    IObjectBase signalInstanceInv = SignalAcc.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, signal);

                    // relation part of PDU
                    IObjectBase relPdu = FrameAcc.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, pdu);
                    // The new instance is also placed under every sub-PDU returned by GetPDUs,
                    // besides its frame.
                    foreach (IObjectBase subPdu in subPDUs)
                    {
                        IObjectBase relSubPdu = SubFrameAcc.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, subPdu);
                    }
                }
                // One entry is added per PDU, so the result is in the same order as PDUs and has
                // the same count.
                targetSignalInstances.Add(signalInstance);

            }

            return targetSignalInstances;
        }

        /// <summary>
        /// Copies a time range onto a frame one part at a time: value, minimum and maximum are each
        /// written only when set in the source, and an unset part leaves whatever the frame already
        /// holds. The accessor is chosen from the timing kind and the channel postfix, so channel B
        /// data goes to separate attributes.
        /// </summary>
        private void ExploreTimingValueAndTolerance(TimeRangeStruct sourceTimeRangeStruct, IObjectBase frame, String timingType, string channelPostfix)
        {
            if (sourceTimeRangeStruct.Value_isSet)
            {
                IDataAccessor<double?> valueAcc = GetTimeRangeDataAccessor(timingType, channelPostfix);
                valueAcc.SetValue(frame, sourceTimeRangeStruct.Value);
            }
            if (sourceTimeRangeStruct.MinValue_isSet)
            {
                IDataAccessor<double?> minAcc = GetToleranceMinMaxDataAccessor(timingType, channelPostfix, false);
                minAcc.SetValue(frame, sourceTimeRangeStruct.MinValue);
            }
            if (sourceTimeRangeStruct.MaxValue_isSet)
            {
                IDataAccessor<double?> maxAcc = GetToleranceMinMaxDataAccessor(timingType, channelPostfix, true);
                maxAcc.SetValue(frame, sourceTimeRangeStruct.MaxValue);
            }
        }

        private void ExplorePDUTriggering(IIPDUTriggering sourcePDUTriggering, IObjectBase targetPDU)
        {
            IKMatrixFrame FrameAcc = kMatrixEntities.Frame;
            IKMatrixSubFrame SubFrameAcc = kMatrixEntities.SubFrame;
            IKMatrixFrameMultiplexer FrameMultiplexerAcc = kMatrixEntities.FrameMultiplexer;

            // NA_FA marks "no timing seen yet"; the two timing lists below refine it, and a
            // fallback replaces it if it survives.
            EFrameTriggeringType ftType = EFrameTriggeringType.NA_FA;
            String sourceID = sourcePDUTriggering.ID;
            uint slotID;
            String channelPostfix;
            // For a sub-frame the slot ID is not on the entity itself; it is read from the frame
            // that is parent of the sub-frame's frame multiplexer. Both First() calls throw if the
            // chain is broken.
            if (SubFrameAcc.CanHandleEntity(targetPDU))
            {
                IObjectBase source_PDU = SubFrameAcc.Relations.IsChildOfKMatrixFrameMultiplexer.Children(targetPDU).First();
                slotID = Convert.ToUInt32(FrameAcc.Data.SlotId.GetValue(FrameMultiplexerAcc.Relations.IsChildOfKMatrixFrame.Children(source_PDU).First()));
            }
            else
            {
                slotID = Convert.ToUInt32(FrameAcc.Data.SlotId.GetValue(targetPDU));
            }

            // A slot counts as static when its number is at most gNumberOfStaticSlots, so with 10
            // static slots, slot 10 is static and slot 11 is dynamic.
            bool isInStaticSegment = slotID <= Convert.ToUInt32(((IFlexRayCluster)sourcePDUTriggering.Channel.Cluster).GNumberOfStaticSlots, m_formatProvider);

            // Only channel B gets the "Ch2" postfix; any other channel name writes to the
            // first-channel attributes.
            if (((IFlexRayChannel)sourcePDUTriggering.Channel).ChannelName.ToString().Equals("B"))
            {
                channelPostfix = "Ch2";
            }
            else
            {
                channelPostfix = "";
            }

            IList<ICyclicControlledTiming> repeatingList = sourcePDUTriggering.CyclicControlledTimings;
            // Only the first cyclic timing is read. Any cyclic timing makes the type FA_Cyclic in
            // the static segment or Dynamic_Cyclic in the dynamic segment.
            if (repeatingList.Count > 0)
            {
                ftType = isInStaticSegment ? EFrameTriggeringType.FA_Cyclic : EFrameTriggeringType.Dynamic_Cyclic;
                // create FrameTriggering repeating attributes
                if (repeatingList[0].RepeatingTime_isSet)
                {
                    ExploreTimingValueAndTolerance(repeatingList[0].RepeatingTime, targetPDU, "RepeatingTimeRange", channelPostfix);
                }

            }

            IList<IEventControlledTiming> eventList = sourcePDUTriggering.EventControlledTimings;
            if (eventList.Count > 0)
            {
                // Event timing refines the cyclic result. In the static segment, cyclic plus event
                // gives FA_Mixed and event only gives DynamicAndFA_Event. In the dynamic segment,
                // cyclic plus event gives Dynamic_Event and event only gives NA_Event. For
                // example, slot 5 of 10 with both timings becomes FA_Cyclic, then FA_Mixed.
                if (isInStaticSegment)
                {
                    ftType = ftType == EFrameTriggeringType.FA_Cyclic ? EFrameTriggeringType.FA_Mixed : EFrameTriggeringType.DynamicAndFA_Event;
                }
                else
                {
                    ftType = ftType == EFrameTriggeringType.Dynamic_Cyclic ? EFrameTriggeringType.Dynamic_Event : EFrameTriggeringType.NA_Event;
                }
                // create FrameTriggering debounce attributes
                if (eventList[0].DebounceTimeRange_isSet)
                {
                    ExploreTimingValueAndTolerance(eventList[0].DebounceTimeRange, targetPDU, "DebounceTimeRange", channelPostfix);
                }
            }

            // The triggering type goes to the channel 2 attribute only when the postfix is
            // non-empty.
            IDataAccessor<EFrameTriggeringType?> frameTriggeringTypeAccessor = string.IsNullOrEmpty(channelPostfix) ? FrameAcc.Data.FrameTriggeringType : FrameAcc.Data.FrameTriggeringTypeCh2;

            // With no timing at all the type falls back as if only event timing were present:
            // DynamicAndFA_Event for a static slot, NA_Event for a dynamic one.
            if (ftType == EFrameTriggeringType.NA_FA)
            {
                ftType = isInStaticSegment ? EFrameTriggeringType.DynamicAndFA_Event : EFrameTriggeringType.NA_Event;
            }

            // The type is overwritten on every call, so the last triggering processed for a frame
            // and channel decides it.
            frameTriggeringTypeAccessor.SetValue(targetPDU, ftType);

            IDataAccessor<string> frameTriggeringIdAccessor = string.IsNullOrEmpty(channelPostfix) ? FrameAcc.Data.FrameTriggeringId : FrameAcc.Data.FrameTriggeringIdCh2;
            // The triggering ID, unlike the type, is written only while empty, so the first
            // triggering that reaches a frame on a channel keeps its ID.
            if (frameTriggeringIdAccessor.GetValue(targetPDU) == null)
            {
                frameTriggeringIdAccessor.SetValue(targetPDU, sourceID);
            }
        }

        /// <summary>
        /// Creates or get signal instances of sourceIPduTriggering
        /// </summary>
        private IList<IObjectBase> ExploreSignalInstance(IFlexRayFrameTriggering sourceFrameTriggering, IIPDUTriggering sourcePDUTriggering, ISignalInstance sourceSignalInstance, IObjectBase port)
        {
            IKMatrixAbstractPort AbstractPortAcc = kMatrixEntities.AbstractPort;
            // A PDU triggering without an IPDU is reported with the triggering ID as an error and
            // aborts the import.
            if (sourcePDUTriggering.IPDU == null)
            {
                m_SendMessage.Invoke(MessageIDList.E_CBDI_IPDUMISSING, MessagePriority.Error, this, new object[] { sourcePDUTriggering.ID });
                throw new System.IO.InvalidDataException();
            }
            IList<IObjectBase> PDUs, RelatedSubPDUs, signalInstances, RelatedFrames;
            string PDUId = sourcePDUTriggering.IPDU.ID;
            signalInstances = GetSignalInstances(sourceFrameTriggering, PDUId, sourceSignalInstance, out PDUs, out RelatedFrames, out RelatedSubPDUs);

            // Is part of a frame multiplexer
            if (RelatedFrames.Count > 0)
            {
                foreach (IObjectBase readFrame in RelatedFrames)
                {
                    ExplorePDUTriggering(sourcePDUTriggering, readFrame);
                }
            }
            else
            {
                foreach (IObjectBase readPDU in PDUs)
                {
                    ExplorePDUTriggering(sourcePDUTriggering, readPDU);
                }
            }

            // set port parent
            foreach (IObjectBase pdu in PDUs)
            {
                if (!AbstractPortAcc.Relations.IsParentOfKMatrixFrame.Children(port).Contains(pdu))
                {
                    AbstractPortAcc.Relations.IsParentOfKMatrixFrame.Add(pdu, port);
                }
            }

            foreach (IObjectBase subPdu in RelatedSubPDUs)
            {
                if (!AbstractPortAcc.Relations.IsParentOfKMatrixLPDU.Children(port).Contains(subPdu))
                {
                    AbstractPortAcc.Relations.IsParentOfKMatrixLPDU.Add(subPdu, port);
                }
            }

            foreach (IObjectBase signalInstance in signalInstances)
            {
                if (!AbstractPortAcc.Relations.IsParentOfKMatrixSignalInstance.Children(port).Contains(signalInstance))
                {
                    AbstractPortAcc.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, port);
                }
            }

            return signalInstances;
        }

        /// <summary>
        /// Creates or get signal group and it's underlying signal instances of sourceIPduTriggering
        /// </summary>
        private IObjectBase ExploreSignalGroupInstance(ISignalInstance sourceSignalGroupInstance, IList<IObjectBase> targetSignalInstances, IList<IObjectBase> signalInstancesInMoreThanOneSignalGroup)
        {
            IObjectBase targetSignalGroup = null;
            IISignalGroup sourceSignalGroup;
            IKMatrixSignalInstance SignalInstanceAcc = kMatrixEntities.SignalInstance;
            IKMatrixSignalGroup SignalGroupAcc = kMatrixEntities.SignalGroup;
            // Only signal-group instances are handled; for any other signal the method does
            // nothing and returns null.
            if (sourceSignalGroupInstance.Signal is IISignalGroup)
            {
                sourceSignalGroup = (IISignalGroup)sourceSignalGroupInstance.Signal;
                targetSignalGroup = GetSignalGroup(sourceSignalGroup);
                bool inPdu = false;
                foreach (IObjectBase signalInstance in targetSignalInstances)
                {
                    // Each member instance contributes its first parent signal to the group, added
                    // once; First() throws if an instance has no signal parent.
                    IObjectBase signal = SignalInstanceAcc.Relations.IsChildOfKMatrixSignal.Children(signalInstance).First();
                    if (!SignalGroupAcc.Relations.IsParentOfKMatrixSignal.Children(targetSignalGroup).Contains(signal))
                    {
                        SignalGroupAcc.Relations.IsParentOfKMatrixSignal.Add(signal, targetSignalGroup);
                    }
                    // Any member whose own update bit position is non-negative marks the group as
                    // already having a per-signal update bit.
                    if (Convert.ToInt32(SignalInstanceAcc.Data.UpdateBitPosition.GetValue(signalInstance)) >= 0)
                    {
                        inPdu = true;
                    }
                }
                // A group-level update bit is copied onto the members. If a member already had
                // one, an info message names the group instance and its IPDU, and the group value
                // still overwrites it.
                if (sourceSignalGroupInstance.UpdateBitPosition_isSet)
                {
                    if (inPdu)
                    {
                        m_SendMessage.Invoke(MessageIDList.I_CBDI_UPDATEBITEXIST, MessagePriority.Info, this, new object[] { sourceSignalGroupInstance.ID, sourceSignalGroupInstance.StandardIPDU.ID });
                    }
                    foreach (IObjectBase signalInstance in targetSignalInstances)
                    {
                        // Members shared by several groups keep their own update bit position,
                        // since one group cannot own it; the signal's FIBEX ID is reported
                        // instead.
                        if (!signalInstancesInMoreThanOneSignalGroup.Contains(signalInstance))
                        {
                            SignalInstanceAcc.Data.UpdateBitPosition.SetValue(signalInstance, (short)sourceSignalGroupInstance.UpdateBitPosition);
                        }
                        else
                        {
                            m_SendMessage.Invoke(MessageIDList.E_CBDI_SIGNALINSEVERALGROUPS, MessagePriority.Info, this, new object[] { FibexIdAcc.GetValue(SignalInstanceAcc.Relations.IsChildOfKMatrixSignal.Children(signalInstance).First()) });
                        }
                    }
                }
            }

            return targetSignalGroup;
        }

        /// <summary>
        /// Get-or-create by source ID; named-element properties are copied only when the group is
        /// first created, so later calls leave an existing group untouched.
        /// </summary>
        private IObjectBase GetSignalGroup(IISignalGroup sourceSignalGroup)
        {
            IObjectBase targetSignalGroup;
            IKMatrixSignalGroup SignalGroupAcc = kMatrixEntities.SignalGroup;
            if (!SignalGroupAcc.ContainsEntity(sourceSignalGroup.ID))
            {
                targetSignalGroup = SignalGroupAcc.Generate(sourceSignalGroup.ID);
                TransferNamedElementProperties(sourceSignalGroup, targetSignalGroup);
            }
            else
            {
                targetSignalGroup = SignalGroupAcc.GetEntity(sourceSignalGroup.ID);
            }

            return targetSignalGroup;
        }

        private IObjectBase GetEndToEndProtection(IISignalGroup sourceSignalGroup, IObjectBase targetSignalGroup, IList<IObjectBase> targetPDUs)
        {
            IObjectBase targetEndToEndProtectionSignalIPDU = null;
            IKMatrixEndToEndProtectionSignalIPDU EndToEndProtectionSignalIPDUAcc = kMatrixEntities.EndToEndProtectionSignalIPDU;
            IKMatrixEndToEndProtection EndToEndProtectionAcc = kMatrixEntities.EndToEndProtection;
            IKMatrixEndToEndDescription EndToEndDescriptionAcc = kMatrixEntities.EndToEndDescription;

            // Each end-to-end protection IPDU of the group is processed only the first time its ID
            // is seen. An already existing one is skipped entirely, including the frame, group and
            // protection links below.
            foreach (IEndToEndProtectionISignalIPDU sourceEndToEndProtectionSignalIPDU in sourceSignalGroup.EndToEndProtectionISignalIPDUs)
            {
                if (!EndToEndProtectionSignalIPDUAcc.ContainsEntity(sourceEndToEndProtectionSignalIPDU.ID))
                {
                    targetEndToEndProtectionSignalIPDU = EndToEndProtectionSignalIPDUAcc.Generate(sourceEndToEndProtectionSignalIPDU.ID);
                    TransferNamedElementProperties(sourceEndToEndProtectionSignalIPDU, targetEndToEndProtectionSignalIPDU);
                    if (sourceEndToEndProtectionSignalIPDU.DataOffset_isSet)
                    {
                        EndToEndProtectionSignalIPDUAcc.Data.DataOffset.SetValue(targetEndToEndProtectionSignalIPDU, sourceEndToEndProtectionSignalIPDU.DataOffset);
                    }

                    // A target PDU is linked when its FIBEX ID equals the ID of the ISignalIPdu
                    // the protection entry refers to; entries without such a reference link to no
                    // frame.
                    foreach (IObjectBase targetPdu in targetPDUs)
                    {
                        if ((sourceEndToEndProtectionSignalIPDU.ISignalIPdu != null) && (FibexIdAcc.GetValue(targetPdu).Equals(sourceEndToEndProtectionSignalIPDU.ISignalIPdu.ID)))
                        {
                            EndToEndProtectionSignalIPDUAcc.Relations.IsParentOfKMatrixFrame.Add(targetPdu, targetEndToEndProtectionSignalIPDU);
                        }
                    }
                    EndToEndProtectionSignalIPDUAcc.Relations.IsParentOfKMatrixSignalGroup.Add(targetSignalGroup, targetEndToEndProtectionSignalIPDU);

                    // The protection itself is get-or-create by ID and may be shared by several
                    // protection IPDUs.
                    if (sourceEndToEndProtectionSignalIPDU.EndToEndProtection != null)
                    {
                        IEndToEndProtection sourceEndToEndProtection = sourceEndToEndProtectionSignalIPDU.EndToEndProtection;
                        IObjectBase targetEndToEndProtection;
                        if (!EndToEndProtectionAcc.ContainsEntity(sourceEndToEndProtection.ID))
                        {
                            targetEndToEndProtection = EndToEndProtectionAcc.Generate(sourceEndToEndProtection.ID);
                            TransferNamedElementProperties(sourceEndToEndProtection, targetEndToEndProtection);
                            // The end-to-end description is generated only along with a new
                            // protection and gets only the source fields that are set.
                            if (sourceEndToEndProtection.EndToEndProfile != null)
                            {
                                IEndToEndDescription sourceEndToEndDescription = sourceEndToEndProtection.EndToEndProfile;
                                IObjectBase targetEndToEndDescription = EndToEndDescriptionAcc.Generate(sourceEndToEndDescription.ID);
                                TransferNamedElementProperties(sourceEndToEndDescription, targetEndToEndDescription);
                                EndToEndProtectionAcc.Relations.IsParentOfKMatrixEndToEndDescription.Add(targetEndToEndDescription, targetEndToEndProtection);

                                if (sourceEndToEndDescription.Category_isSet)
                                {
                                    EndToEndDescriptionAcc.Data.Category.SetValue(targetEndToEndDescription, sourceEndToEndDescription.Category);
                                }
                                if (sourceEndToEndDescription.DataIDs_isSet)
                                {
                                    // Each source data ID is added to the list returned by the
                                    // DataIDs accessor for the new description, keeping the source
                                    // order.
                                    foreach (long dataID in sourceEndToEndDescription.DataIDs)
                                    {
                                        IList<long> dataIDs = EndToEndDescriptionAcc.Data.DataIDs.GetValue(targetEndToEndDescription);
                                        dataIDs.Add(dataID);
                                    }
                                }
                                if (sourceEndToEndDescription.DataIDMode_isSet)
                                {
                                    EndToEndDescriptionAcc.Data.DataIDMode.SetValue(targetEndToEndDescription, sourceEndToEndDescription.DataIDMode);
                                }
                                if (sourceEndToEndDescription.DataLength_isSet)
                                {
                                    EndToEndDescriptionAcc.Data.DataLength.SetValue(targetEndToEndDescription, sourceEndToEndDescription.DataLength);
                                }
                                if (sourceEndToEndDescription.MaxDeltaCounterInit_isSet)
                                {
                                    EndToEndDescriptionAcc.Data.MaxDeltaCounterInit.SetValue(targetEndToEndDescription, sourceEndToEndDescription.MaxDeltaCounterInit);
                                }
                                if (sourceEndToEndDescription.CRCOffset_isSet)
                                {
                                    EndToEndDescriptionAcc.Data.CRCOffset.SetValue(targetEndToEndDescription, sourceEndToEndDescription.CRCOffset);
                                }
                                if (sourceEndToEndDescription.CounterOffset_isSet)
                                {
                                    EndToEndDescriptionAcc.Data.CounterOffset.SetValue(targetEndToEndDescription, sourceEndToEndDescription.CounterOffset);
                                }
                            }
                        }
                        else
                        {
                            targetEndToEndProtection = EndToEndProtectionAcc.GetEntity(sourceEndToEndProtection.ID);
                        }
                        // The protection IPDU is placed under the protection once, whether the
                        // protection was just created or already existed.
                        if (!EndToEndProtectionAcc.Relations.IsParentOfKMatrixEndToEndProtectionSignalIPDU.Children(targetEndToEndProtection).Contains(targetEndToEndProtectionSignalIPDU))
                        {
                            EndToEndProtectionAcc.Relations.IsParentOfKMatrixEndToEndProtectionSignalIPDU.Add(targetEndToEndProtectionSignalIPDU, targetEndToEndProtection);
                        }
                    }
                }
            }
            return null;
        }
    }
}
