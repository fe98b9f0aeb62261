/*
 * Models FlexRay cycle schedules as 64-entry boolean maps, one entry per communication cycle, and
 * reduces a set of absolutely scheduled timings to a short list of (base cycle, cycle repetition)
 * pairs. The building blocks at the end fill, intersect, subtract and compare these maps. CheckCR
 * is called for repetitions 1, 2, 4 up to 64 in turn; it peels off every whole pattern still
 * contained in the map and appends that pair to two parallel output lists. OptimizePDUASTs
 * computes such pairs for one PDU, and OptimizeASTs applies them to each top-level frame, either
 * writing the first pair back or cloning the frame once per pair. OptimizeBusDataImporterASTs
 * groups frame instances by FIBEX id, slot, sending controller and channel, and merges each group
 * into one clone per pair. Only after all merges of a group does it delete the old entities and
 * rename clones that had to take a temporary GUID id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces;
using torneTec.DataAccessInterface;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Holds no state besides the shared format provider; every method works on entities reached
    /// through the IKMatrixEntities passed in and changes that model in place.
    /// </summary>
    internal static class ASTOptimizer
    {
        /// <summary>
        /// Fixed culture for Convert.ToInt32, so converting timing values gives the same number
        /// whatever the current thread culture is.
        /// </summary>
        private static IFormatProvider formatProvider = CultureInfo.GetCultureInfo("en-US");

        #region Connector to export Module
        /// <summary>
        /// Builds the cycle map the PDU needs and decomposes it into the parallel lists BC and CR,
        /// where BC[i] and CR[i] form one pair. For an entity the LPDU interface handles, the map
        /// is the intersection over its child frames of each frame's timings, minus the cycles used
        /// by frames of the other LPDUs in LPDUList. Otherwise it is the union of the PDU's own
        /// timings. Set cycles that are not part of any whole pattern are left out of the output.
        /// </summary>
        public static void OptimizePDUASTs(IObjectBase PDU, out IList<int> BC, out IList<int> CR, IDictionary<IList<IObjectBase>, IObjectBase> LPDUList, IKMatrixEntities kMatrixEntities)
        {
            IKMatrixLPDU lpduIFC = kMatrixEntities.LPDU;
            IKMatrixFrame frameIFC = kMatrixEntities.Frame;
            IKMatrixAbsolutelyScheduledTiming absolutelyScheduledTimingIFC = kMatrixEntities.AbsolutelyScheduledTiming;

            IList<bool> result;
            // Both out lists start empty, so a map with no set entry returns with zero pairs.
            result = new List<bool>(64);
            BC = new List<int>();
            CR = new List<int>();

            // The capacity of 64 only reserves space; CreateList is what gives the list its 64
            // entries, one per cycle, and every later index access relies on that count.
            CreateList(result, 64);
            ClearList(result);

            if (lpduIFC.CanHandleEntity(PDU))
            {
                IList<bool> comparisonList;
                IList<IObjectBase> ecus;

                comparisonList = new List<bool>(64);
                ecus = new List<IObjectBase>();
                CreateList(comparisonList, 64);
                
                // Starts from all 64 cycles set (base 0, repetition 1), so the AND below keeps
                // only cycles that every child frame uses; with no child frame all 64 stay set.
                FillList(result, 0, 1);
                // ecus collects the PDU's own frames, used below to tell shared frames from
                // foreign ones.
                foreach (IObjectBase ispdu in lpduIFC.Relations.IsParentOfKMatrixFrame.Children(PDU))
                {
                    ClearList(comparisonList);
                    ecus.Add(ispdu);
                    // Union of all timings of this frame, e.g. timings (0,4) and (2,4) together
                    // set cycles 0, 2, 4, 6 and so on.
                    foreach (IObjectBase ast in frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(ispdu))
                    {
                        Int32 BaseCycle = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.BaseCycle.GetValue(ast), formatProvider);
                        Int32 CycleRepetition = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.CycleRepetition.GetValue(ast), formatProvider);

                        FillList(comparisonList, BaseCycle, CycleRepetition);
                    }
                    // Intersection: a cycle survives only if each frame seen so far sends in it.
                    ListAndOperator(ref result, comparisonList);
                }

                // Enumerates the values of LPDUList, so the dictionary must be supplied whenever
                // the PDU is handled by the LPDU interface.
                foreach (IObjectBase PDUivecu in LPDUList.Values)
                {
                    // Equals skips the PDU itself when it is among the values.
                    if (!(PDUivecu.Equals(PDU)))
                    {
                        foreach (IObjectBase ispdu in lpduIFC.Relations.IsParentOfKMatrixFrame.Children(PDUivecu))
                        {
                            // A frame not owned by this PDU: all of its cycles are removed from
                            // the map.
                            if (!(ecus.Contains(ispdu)))
                            {
                                ClearList(comparisonList);

                                foreach (IObjectBase ast in frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(ispdu))
                                {
                                    Int32 BaseCycle = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.BaseCycle.GetValue(ast), formatProvider);
                                    Int32 CycleRepetition = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.CycleRepetition.GetValue(ast), formatProvider);

                                    FillList(comparisonList, BaseCycle, CycleRepetition);
                                }
                                RemoveFromList(result, comparisonList);
                            }
                            else
                            {
                                // A frame this PDU shares: only its timings that are not also
                                // direct timings of the PDU are removed, so the PDU keeps the
                                // cycles it schedules itself.
                                ClearList(comparisonList);
                                foreach (IObjectBase ast in frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(ispdu))
                                {
                                    if (!(lpduIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(PDU).Contains(ast)))
                                    {
                                        Int32 BaseCycle = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.BaseCycle.GetValue(ast), formatProvider);
                                        Int32 CycleRepetition = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.CycleRepetition.GetValue(ast), formatProvider);

                                        FillList(comparisonList, BaseCycle, CycleRepetition);
                                    }
                                }
                                RemoveFromList(result, comparisonList);
                            }
                        }
                    }
                }
            }
            else
            {
                // Not an LPDU: the map is the union of the entity's own timing patterns, and the
                // pass below re-expresses those cycles as pairs.
                foreach (IObjectBase ast in frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(PDU))
                {
                    Int32 BaseCycle = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.BaseCycle.GetValue(ast), formatProvider);
                    Int32 CycleRepetition = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.CycleRepetition.GetValue(ast), formatProvider);

                    FillList(result, BaseCycle, CycleRepetition);
                }
            }

            // Shortest repetitions first. Example: a map with cycles 1,5,...,61 plus 3,11,...,59
            // gives nothing for CR 1 and 2. At CR 4 it takes (1,4); (3,4) is blocked because cycle
            // 7 is unset. At CR 8 it takes (3,8), so BC=[1,3] and CR=[4,8].
            Int32[] CycleRepetitions = { 1, 2, 4, 8, 16, 32, 64 };

            foreach (Int32 cycleRepetition in CycleRepetitions)
            {
                // The loop ends as soon as CheckCR returns false.
                if (!CheckCR(ref result, cycleRepetition, ref BC, ref CR))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Merges frame instances that share a FIBEX id, slot, sending controller and channel into
        /// instances scheduled by the decomposed pairs. sendMessage is not read here. Only frames
        /// with a slot id and an out port linked to a channel enter a group, and groups of a single
        /// instance are left as they are.
        /// </summary>
        public static void OptimizeBusDataImporterASTs(SendMessage sendMessage, IKMatrixEntities kMatrixEntities)
        {
            IKMatrixFrame frameIFC = kMatrixEntities.Frame;
            IKMatrixAbsolutelyScheduledTiming absolutelyScheduledTimingIFC = kMatrixEntities.AbsolutelyScheduledTiming;
            IKMatrixAbstractPort abstractPortIFC = kMatrixEntities.AbstractPort;
            // Same repetition order as in OptimizePDUASTs.
            int[] CycleRepetitions = { 1, 2, 4, 8, 16, 32, 64 };
            // Four nested lookups: FIBEX id to slot id to controller id to channel letter to the
            // list of frame instances.
            IPduInstancesPerFibexId ipdus = new IPduInstancesPerFibexId();


            foreach (IObjectBase ispdu in frameIFC.TopNodes)
            {
                // The FIBEX id entry is created before the slot check, so an id whose frames lack
                // a slot id keeps an empty slot map, which the second pass walks without effect.
                string fibexId = frameIFC.Data.FibexId.GetValue(ispdu);

                IPduInstancesPerSlotId pduInstancesPerSlotId;
                if (!ipdus.TryGetValue(fibexId, out pduInstancesPerSlotId))
                {
                    pduInstancesPerSlotId = new IPduInstancesPerSlotId();
                    ipdus.Add(fibexId, pduInstancesPerSlotId);
                }

                // Frames without a slot id are not grouped further.
                int? slotId = frameIFC.Data.SlotId.GetValue(ispdu);
                if (slotId.HasValue)
                {
                    IPduInstancesPerSenderId pduInstancesPerSenderId;
                    if (!pduInstancesPerSlotId.TryGetValue(slotId.Value, out pduInstancesPerSenderId))
                    {
                        pduInstancesPerSenderId = new IPduInstancesPerSenderId();
                        pduInstancesPerSlotId.Add(slotId.Value, pduInstancesPerSenderId);
                    }

                    // A frame sent over several ports lands in one group per port channel and
                    // controller.
                    IEnumerable<IObjectBase> ispduInPorts = frameIFC.Relations.IsChildOfKMatrixOutPort.Children(ispdu);

                    foreach (IObjectBase ispduInPort in ispduInPorts)
                    {
                        // Only the first channel of the port is used; a port with no channel
                        // contributes nothing.
                        IObjectBase channel = kMatrixEntities.AbstractPort.Relations.IsChildOfKMatrixChannel.Children(ispduInPort).FirstOrDefault();
                        if (channel != null)
                        {
                            // The channel letter defaults to 'A' when the channel has no name
                            // value.
                            char flexRayChannelName = 'A';
                            char? channelNameValue = kMatrixEntities.Channel.Data.FlexRayChannelName.GetValue(channel);
                            if (channelNameValue != null)
                            {
                                flexRayChannelName = (char)channelNameValue;
                            }

                            IEnumerable<IObjectBase> communicationController = abstractPortIFC.Relations.IsChildOfKMatrixCommunicationController.Children(ispduInPort);

                            foreach (IObjectBase ecu in communicationController)
                            {
                                string ecuid = kMatrixEntities.CommunicationController.Data.Id.GetValue(ecu);
                                IPduInstancesPerChannel pduInstancesPerChannel;
                                if (!pduInstancesPerSenderId.TryGetValue(ecuid, out pduInstancesPerChannel))
                                {
                                    pduInstancesPerChannel = new IPduInstancesPerChannel();
                                    pduInstancesPerSenderId.Add(ecuid, pduInstancesPerChannel);
                                }

                                IList<IObjectBase> pduInstancePerEcu;
                                if (!pduInstancesPerChannel.TryGetValue(flexRayChannelName, out pduInstancePerEcu))
                                {
                                    pduInstancePerEcu = new List<IObjectBase>();
                                    pduInstancesPerChannel.Add(flexRayChannelName, pduInstancePerEcu);
                                }

                                // Contains keeps the same instance from being listed twice when
                                // two ports map to the same controller and channel.
                                if (!pduInstancePerEcu.Contains(ispdu))
                                {
                                    pduInstancePerEcu.Add(ispdu);
                                }
                            }
                        }
                    }
                }
            }

            foreach (KeyValuePair<string, IPduInstancesPerSlotId> ipdusSlotsPair in ipdus)
            {
                string fibexId = ipdusSlotsPair.Key;

                IPduInstancesPerSlotId slots = ipdusSlotsPair.Value;

                if (slots != null)
                {
                    foreach (KeyValuePair<int, IPduInstancesPerSenderId> slotIpdusPair in slots)
                    {
                        IPduInstancesPerSenderId ipdusPerEcu = slotIpdusPair.Value;
                        if (ipdusPerEcu != null)
                        {
                            foreach (KeyValuePair<string, IPduInstancesPerChannel> ecuPair in ipdusPerEcu)
                            {
                                IPduInstancesPerChannel ipdusPerChannel = ecuPair.Value;

                                if (ipdusPerChannel != null)
                                {
                                    foreach (KeyValuePair<char, IList<IObjectBase>> channelPair in ipdusPerChannel)
                                    {
                                        IList<IObjectBase> ipdusOfFibexIdPerEcu = channelPair.Value;
                                        // At least two instances are needed for a merge.
                                        if (ipdusOfFibexIdPerEcu != null && ipdusOfFibexIdPerEcu.Count > 1)
                                        {
                                            // Only instances received by the same controllers as
                                            // the first instance are merged.
                                            if (IsPduOptimizationPossible(ipdusOfFibexIdPerEcu, frameIFC, kMatrixEntities))
                                            {
                                                // Union of the cycle patterns of all instances in
                                                // the group, decomposed below.
                                                IList<bool> CommunicationSlots = new List<bool>(64);
                                                CreateList(CommunicationSlots, 64);
                                                ClearList(CommunicationSlots);

                                                IList<int> bcCompare = new List<int>();
                                                IList<int> crCompare = new List<int>();

                                                IList<IObjectBase> entitiesToBeDeleted = new List<IObjectBase>();
                                                IList<Tuple<IObjectBase, string>> entitiesToBeRenamed = new List<Tuple<IObjectBase, string>>();

                                                foreach (IObjectBase ipduInstance in ipdusOfFibexIdPerEcu)
                                                {
                                                    foreach (IObjectBase ast in frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(ipduInstance))
                                                    {
                                                        int BaseCycle = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.BaseCycle.GetValue(ast), formatProvider);
                                                        int CycleRepetition = Convert.ToInt32(absolutelyScheduledTimingIFC.Data.CycleRepetition.GetValue(ast), formatProvider);

                                                        FillList(CommunicationSlots, BaseCycle, CycleRepetition);
                                                    }
                                                }

                                                foreach (int CR in CycleRepetitions)
                                                {
                                                    if (!CheckCR(ref CommunicationSlots, CR, ref bcCompare, ref crCompare))
                                                    {
                                                        break;
                                                    }
                                                }

                                                // CheckCR fills both lists together, so their counts
                                                // match and index i pairs them.
                                                if (bcCompare.Count == crCompare.Count)
                                                {
                                                    for (int i = 0; i < bcCompare.Count; i++)
                                                    {
                                                        // Each pair yields one merged clone; all clones of
                                                        // the group collect deletions and renames in the
                                                        // same two lists.
                                                        MergeIpduInstances(fibexId, ipdusOfFibexIdPerEcu, bcCompare[i], crCompare[i], kMatrixEntities, entitiesToBeDeleted, entitiesToBeRenamed);
                                                    }
                                                }

                                                // Deletion waits until every pair is merged, since
                                                // each MergeIpduInstances call reads the relations
                                                // of the old instances.
                                                foreach (IObjectBase ipduInstance in entitiesToBeDeleted)
                                                {
                                                    kMatrixEntities.Element.Delete(ipduInstance);
                                                }

                                                // Renaming runs after deletion, so the target ids
                                                // that the old instances held are free again by now.
                                                // An id still held by what another group merged
                                                // (the other channel or sender) stays with the GUID.
                                                foreach (Tuple<IObjectBase, string> renamedObject in entitiesToBeRenamed)
                                                {
                                                    if (!kMatrixEntities.Element.ContainsEntity(renamedObject.Item2))
                                                        kMatrixEntities.Element.UpdateId(renamedObject.Item1, renamedObject.Item2);
                                                }
                                            }
                                        }        
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when each later instance is received only by controllers that appear among
        /// the first instance's receivers, and by at least as many links. Receivers are the
        /// communication controllers of the instance's in ports. Example: the first is received by
        /// E1 and E2; a later one received only by E1 fails the count check, and one received by E1
        /// and E3 fails the membership check. An empty or single-entry list gives true.
        /// </summary>
        private static bool IsPduOptimizationPossible(IList<IObjectBase> ipduInstancesOfFibexIdPerEcu,
            IKMatrixFrame frameIfc, IKMatrixEntities kMatrixEntities)
        {
            bool result = true;
            // Receivers of the first instance; duplicates are kept, so they count toward the size
            // check.
            IList<IObjectBase> ecus = new List<IObjectBase>();
            bool first = true;

            foreach (IObjectBase ispdu in ipduInstancesOfFibexIdPerEcu)
            {
                int count = 0;
                 foreach (IObjectBase ecu in frameIfc.Relations.IsChildOfKMatrixInPort.Children(ispdu).SelectMany(
                     inport => kMatrixEntities.InPort.Relations.IsChildOfKMatrixCommunicationController.Children(inport)))
                {
                    // The first instance only fills ecus.
                    if (first)
                    {
                        ecus.Add(ecu);
                        continue;
                    }
                    count++;
                    if (!ecus.Contains(ecu))
                    {
                        // The break leaves only the inner loop; result stays false for the rest of
                        // the outer loop, since nothing sets it back to true.
                        result = false;
                        break;
                    }
                }
                // A later instance with fewer receiver links than the first fails here and ends
                // the outer loop.
                if (!first &&
                    result && count < ecus.Count)
                {
                    result = false;
                    break;
                }
                // Cleared after the first instance even if it had no receivers; in that case any
                // later receiver fails the membership check.
                first = false;
            }
            return result;
        }

        /// <summary>
        /// Clones the first instance of the group as a new frame scheduled with one (baseCycle,
        /// cycleRepetition) pair and links it to the LPDUs, ports and timings of all instances. It
        /// also copies the first instance's multiplexer, sub-frames, signal instances and
        /// transmission modes under new ids. The old instances and everything below them are only
        /// added to entitiesToBeDeleted, and the caller deletes them. Ids already taken get a GUID
        /// now and are queued in entitiesToBeRenamed.
        /// </summary>
        private static void MergeIpduInstances(string ipduId, IList<IObjectBase> ipduInstancesOfFibexIdPerEcu,
            int baseCycle, int cycleRepetition, IKMatrixEntities kMatrixEntities, IList<IObjectBase> entitiesToBeDeleted,
            IList<Tuple<IObjectBase, string>> entitiesToBeRenamed)
        {
            // Null or single-instance lists are left untouched and add nothing to either list.
            if (ipduInstancesOfFibexIdPerEcu == null || ipduInstancesOfFibexIdPerEcu.Count <= 1)
            {
                return;
            }
            IKMatrixFrame frameIFC = kMatrixEntities.Frame;
            IKMatrixFrameMultiplexer frameMultiplexerIFC = kMatrixEntities.FrameMultiplexer;
            IKMatrixSubFrame subFrameIFC = kMatrixEntities.SubFrame;
            IDataAccessor<string> kMatrixElementId = kMatrixEntities.Element.Data.FibexId;
            IKMatrixTransmissionModeDeclaration transmissionModeDeclarationIFC = kMatrixEntities.TransmissionModeDeclaration;
            IObjectBase firstIpduInstanceOfFibexIdPerEcu = ipduInstancesOfFibexIdPerEcu[0];
            // The slot is read from the first instance only; the caller groups by slot id, so all
            // instances share it.
            Int32 frameSlotPos = Convert.ToInt32(frameIFC.Data.SlotId.GetValue(firstIpduInstanceOfFibexIdPerEcu));
            // Example: FIBEX id P1, slot 12 and pair (1,4) give P1_12_1_4. Another group with the
            // same FIBEX id, slot and pair but a different channel or sender reaches the same id,
            // hence the check below.
            string mergedPduId = ipduId + "_" + frameSlotPos + "_" + baseCycle + "_" + cycleRepetition;

            // Create Instance of new IPDU according to the new tuple (BC, CR)
            IObjectBase newIPdu = null;
            if (frameIFC.ContainsEntity(mergedPduId))
            {
                // The merged id is still in use by an existing entity, so the clone gets a
                // temporary GUID id. It receives mergedPduId later, when the caller applies
                // entitiesToBeRenamed after the deletes, if the deletes freed that id.
                newIPdu = frameIFC.CloneEntity(firstIpduInstanceOfFibexIdPerEcu, Guid.NewGuid().ToString());

                entitiesToBeRenamed.Add(new Tuple<IObjectBase, string>(newIPdu, mergedPduId));
            }
            else
                newIPdu = frameIFC.CloneEntity(firstIpduInstanceOfFibexIdPerEcu, mergedPduId);

            // The clone carries the pair itself; the timings linked below still describe the old
            // instances' cycles.
            frameIFC.Data.BaseCycle.SetValue(newIPdu, baseCycle);
            frameIFC.Data.CycleRepetition.SetValue(newIPdu, cycleRepetition);

            // Relations of every instance, not only the first, are added to the clone, so it keeps
            // all their LPDUs, ports and timings.
            foreach (IObjectBase oldIPdu in ipduInstancesOfFibexIdPerEcu)
            {
                foreach (IObjectBase lpdu in frameIFC.Relations.IsChildOfKMatrixLPDU.Children(oldIPdu))
                {
                    frameIFC.Relations.IsChildOfKMatrixLPDU.Add(lpdu, newIPdu);
                }

                foreach (IObjectBase absPort in frameIFC.Relations.IsChildOfKMatrixAbstractPort.Children(oldIPdu))
                {
                    frameIFC.Relations.IsChildOfKMatrixAbstractPort.Add(absPort, newIPdu);
                }

                foreach (IObjectBase ast in frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(oldIPdu))
                {
                    frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(ast, newIPdu);
                }
            }

            // Variable IPDU
            IObjectBase firstFrameMultiplexerPerId = frameIFC.Relations.IsParentOfKMatrixFrameMultiplexer.Children(firstIpduInstanceOfFibexIdPerEcu).FirstOrDefault();


            // With a multiplexer, signals and transmission modes are copied from its sub-frames;
            // without one, from the first frame itself.
            if (firstFrameMultiplexerPerId != null)
            {
                // Only the first multiplexer of the first instance is cloned; its id follows the
                // same suffix scheme as the frame.
                string mergedFrameMultiplexerId = kMatrixElementId.GetValue(firstFrameMultiplexerPerId) + "_" + frameSlotPos + "_" + baseCycle + "_" + cycleRepetition;

                IObjectBase mergedFrameMultiplexer = null;
                if (frameMultiplexerIFC.ContainsEntity(mergedFrameMultiplexerId))
                {
                    mergedFrameMultiplexer = frameMultiplexerIFC.CloneEntity(firstFrameMultiplexerPerId, Guid.NewGuid().ToString());

                    entitiesToBeRenamed.Add(new Tuple<IObjectBase, string>(mergedFrameMultiplexer, mergedFrameMultiplexerId));
                }
                else
                    mergedFrameMultiplexer = frameMultiplexerIFC.CloneEntity(firstFrameMultiplexerPerId, mergedFrameMultiplexerId);

                frameIFC.Relations.IsParentOfKMatrixFrameMultiplexer.Add(mergedFrameMultiplexer, newIPdu);

                foreach (IObjectBase oldSubFrame in frameMultiplexerIFC.Relations.IsParentOfKMatrixSubFrame.Children(firstFrameMultiplexerPerId))
                {
                    // The sub-PDU type name, with a null type taken as 0, goes before the slot
                    // with no separator, e.g. sub-frame S1 of type name T in slot 12 with (1,4)
                    // gives S1_T12_1_4.
                    string mergedSubFrameId = kMatrixElementId.GetValue(oldSubFrame) + "_" + (ESubPDUType)(subFrameIFC.Data.SubPDUType.GetValue(oldSubFrame) ?? 0) + frameSlotPos + "_" + baseCycle + "_" + cycleRepetition;

                    IObjectBase mergedSubFrame = null;
                    if (subFrameIFC.ContainsEntity(mergedSubFrameId))
                    {
                        mergedSubFrame = subFrameIFC.CloneEntity(oldSubFrame, Guid.NewGuid().ToString());

                        entitiesToBeRenamed.Add(new Tuple<IObjectBase, string>(mergedSubFrame, mergedSubFrameId));
                    }
                    else
                        mergedSubFrame = subFrameIFC.CloneEntity(oldSubFrame, mergedSubFrameId);

                    // Links the cloned sub-frame under the cloned multiplexer.
                    subFrameIFC.Relations.IsChildOfKMatrixFrameMultiplexer.Add(mergedFrameMultiplexer, mergedSubFrame);

                    // Signal instances cloned for the sub-frame are also linked directly to the
                    // new frame.
                    IList<IObjectBase> newSignalInstances = UpdateSignalInstances(kMatrixEntities, oldSubFrame, mergedSubFrame, frameSlotPos, baseCycle, cycleRepetition, subFrameIFC.Relations, entitiesToBeRenamed);
                    if (newSignalInstances != null)
                        foreach (var signalInstance in newSignalInstances)
                            frameIFC.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, newIPdu);

                    // mergedSubFrameId is the intended id even when the sub-frame holds a GUID for
                    // now, so the transmission mode ids derive from the final name.
                    UpdateTransmissionModes(kMatrixEntities, oldSubFrame, mergedSubFrame, mergedSubFrameId, subFrameIFC.Relations, entitiesToBeRenamed);
                }
            }
            else
            {
                // The returned clones are already linked to newIPdu inside UpdateSignalInstances,
                // so the result is not needed here.
                UpdateSignalInstances(kMatrixEntities, firstIpduInstanceOfFibexIdPerEcu, newIPdu, frameSlotPos, baseCycle, cycleRepetition, frameIFC.Relations, entitiesToBeRenamed);
                UpdateTransmissionModes(kMatrixEntities, firstIpduInstanceOfFibexIdPerEcu, newIPdu, mergedPduId, frameIFC.Relations, entitiesToBeRenamed);
            }

            // remove old instances
            foreach (IObjectBase oldIPdu in ipduInstancesOfFibexIdPerEcu)
            {
                // Every old instance is queued, including the first one that served as template;
                // the queueing repeats for each pair merged from the same group.
                entitiesToBeDeleted.Add(oldIPdu);

                // Signal instances directly under the frame; those under sub-frames are queued in
                // the multiplexer branch below.
                foreach (IObjectBase signalInstance in frameIFC.Relations.IsParentOfKMatrixSignalInstance.Children(oldIPdu))
                {
                    entitiesToBeDeleted.Add(signalInstance);
                }

                foreach (IObjectBase transmissionMode in frameIFC.Relations.IsParentOfKMatrixTransmissionModeDeclaration.Children(oldIPdu))
                {
                    entitiesToBeDeleted.Add(transmissionMode);

                    foreach (IObjectBase transmissionModeTiming in transmissionModeDeclarationIFC.Relations.IsParentOfKMatrixTransmissionModeTiming.Children(transmissionMode))
                    {
                        entitiesToBeDeleted.Add(transmissionModeTiming);
                    }
                }

                // Unlike the cloning above, all multiplexers of every instance are queued.
                foreach (IObjectBase frameMultiplexer in frameIFC.Relations.IsParentOfKMatrixFrameMultiplexer.Children(oldIPdu))
                {
                    entitiesToBeDeleted.Add(frameMultiplexer);

                    foreach (IObjectBase subFrame in frameMultiplexerIFC.Relations.IsParentOfKMatrixSubFrame.Children(frameMultiplexer))
                    {
                        entitiesToBeDeleted.Add(subFrame);

                        foreach (var signalInstance in subFrameIFC.Relations.IsParentOfKMatrixSignalInstance.Children(subFrame))
                        {
                            entitiesToBeDeleted.Add(signalInstance);
                        }

                        foreach (var transmissionMode in subFrameIFC.Relations.IsParentOfKMatrixTransmissionModeDeclaration.Children(subFrame))
                        {
                            entitiesToBeDeleted.Add(transmissionMode);

                            foreach (var transmissionModeTiming in transmissionModeDeclarationIFC.Relations.IsParentOfKMatrixTransmissionModeTiming.Children(transmissionMode))
                            {
                                entitiesToBeDeleted.Add(transmissionModeTiming);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clones each signal instance under oldParentObject, names it with the element's FIBEX id
        /// plus the slot and pair suffix, links it under newParentObject and copies its port and
        /// signal links. The relation accessor decides whether the parent is a frame or a
        /// sub-frame. It returns the clones so the caller can link them to the frame as well; with
        /// no signal instances the list is empty.
        /// </summary>
        private static IList<IObjectBase> UpdateSignalInstances(IKMatrixEntities kmatrixEntities, 
            IObjectBase oldParentObject, IObjectBase newParentObject,
            int slotId, int baseCycle, int cycleRepetition,
            IKMatrixAbstractFrameRelations abstractFrameRelationAccessor, IList<Tuple<IObjectBase, string>> entitiesToBeRenamed)
        {
            IList<IObjectBase> result = new List<IObjectBase>();

            IKMatrixSignalInstance signalInstanceIFC = kmatrixEntities.SignalInstance;
            IDataAccessor<string> kMatrixElementId = kmatrixEntities.Element.Data.FibexId;

            foreach (IObjectBase oldSignalInstance in abstractFrameRelationAccessor.IsParentOfKMatrixSignalInstance.Children(oldParentObject))
            {
                // Example: signal instance SI7 in slot 12 with (0,2) becomes SI7_12_0_2.
                string mergedSignalInstanceId = kMatrixElementId.GetValue(oldSignalInstance) + "_" + slotId + "_" + baseCycle + "_" + cycleRepetition;

                IObjectBase mergedSignalInstance = null;
                // A taken id leads to a GUID clone and a queued rename, as for the frame.
                if (signalInstanceIFC.ContainsEntity(mergedSignalInstanceId))
                {
                    mergedSignalInstance = signalInstanceIFC.CloneEntity(oldSignalInstance, Guid.NewGuid().ToString());

                    entitiesToBeRenamed.Add(new Tuple<IObjectBase, string>(mergedSignalInstance, mergedSignalInstanceId));
                }
                else
                    mergedSignalInstance = signalInstanceIFC.CloneEntity(oldSignalInstance, mergedSignalInstanceId);


                result.Add(mergedSignalInstance);

                abstractFrameRelationAccessor.IsParentOfKMatrixSignalInstance.Add(mergedSignalInstance, newParentObject);

                foreach (IObjectBase absPort in signalInstanceIFC.Relations.IsChildOfKMatrixAbstractPort.Children(oldSignalInstance))
                {
                    signalInstanceIFC.Relations.IsChildOfKMatrixAbstractPort.Add(absPort, mergedSignalInstance);
                }

                foreach (IObjectBase sig in signalInstanceIFC.Relations.IsChildOfKMatrixSignal.Children(oldSignalInstance))
                {
                    signalInstanceIFC.Relations.IsChildOfKMatrixSignal.Add(sig, mergedSignalInstance);
                }
            }
            return result;
        }

        /// <summary>
        /// Clones the first transmission mode declaration under oldParentObject. For each of its
        /// timings with a mode value, it also clones a timing whose id is built from newIpduId, and
        /// it links the IPDU timings of each old timing to the new one. Timings without a mode
        /// value are not copied. Nothing happens when the parent has no declaration.
        /// </summary>
        private static void UpdateTransmissionModes(IKMatrixEntities kmatrixEntities, 
            IObjectBase oldParentObject, IObjectBase newParentObject, string newIpduId, 
            IKMatrixAbstractFrameRelations abstractFrameRelationAccessor, IList<Tuple<IObjectBase, string>> entitiesToBeRenamed)
        {
            IKMatrixTransmissionModeDeclaration transmissionModeDeclarationIFC = kmatrixEntities.TransmissionModeDeclaration;
            IKMatrixTransmissionModeTiming transmissionModeTimingIFC = kmatrixEntities.TransmissionModeTiming;

            IObjectBase transmissionModeDeclarationOld = abstractFrameRelationAccessor.IsParentOfKMatrixTransmissionModeDeclaration.Children(oldParentObject).FirstOrDefault();

            if (transmissionModeDeclarationOld != null)
            {
                // Example: newIpduId P1_12_1_4 gives P1_12_1_4_TransmissionModes.
                string mergedTransmissionModesId = newIpduId + "_TransmissionModes";

                IObjectBase transmissionModeDeclarationNew = null;
                if (transmissionModeDeclarationIFC.ContainsEntity(mergedTransmissionModesId))
                {
                    transmissionModeDeclarationNew = transmissionModeDeclarationIFC.CloneEntity(transmissionModeDeclarationOld, Guid.NewGuid().ToString());

                    entitiesToBeRenamed.Add(new Tuple<IObjectBase, string>(transmissionModeDeclarationNew, mergedTransmissionModesId));
                }
                else
                    transmissionModeDeclarationNew = transmissionModeDeclarationIFC.CloneEntity(transmissionModeDeclarationOld, mergedTransmissionModesId);

                abstractFrameRelationAccessor.IsParentOfKMatrixTransmissionModeDeclaration.Add(transmissionModeDeclarationNew, newParentObject);

                foreach (var transmissionModeTimingOld in transmissionModeDeclarationIFC.Relations.IsParentOfKMatrixTransmissionModeTiming.Children(transmissionModeDeclarationOld))
                {
                    uint? transModeInt = transmissionModeTimingIFC.Data.TransmissionMode.GetValue(transmissionModeTimingOld);

                    if (transModeInt != null)
                    {
                        // Example: mode 2 under P1_12_1_4 gives P1_12_1_4_TM_2.
                        string mergedTransmissionModeId = newIpduId + "_TM_" + transModeInt.Value;

                        IObjectBase transmissionModeTimingNew = null;
                        if (transmissionModeTimingIFC.ContainsEntity(mergedTransmissionModeId))
                        {
                            transmissionModeTimingNew = transmissionModeTimingIFC.CloneEntity(transmissionModeTimingOld, Guid.NewGuid().ToString());

                            entitiesToBeRenamed.Add(new Tuple<IObjectBase, string>(transmissionModeTimingNew, mergedTransmissionModeId));
                        }
                        else
                            transmissionModeTimingNew = transmissionModeTimingIFC.CloneEntity(transmissionModeTimingOld, mergedTransmissionModeId);

                        transmissionModeDeclarationIFC.Relations.IsParentOfKMatrixTransmissionModeTiming.Add(transmissionModeTimingNew, transmissionModeDeclarationNew);

                        foreach (var ipduTiming in transmissionModeTimingIFC.Relations.IsParentOfKMatrixIPDUTiming.Children(transmissionModeTimingOld))
                        {
                            transmissionModeTimingIFC.Relations.IsParentOfKMatrixIPDUTiming.Add(ipduTiming, transmissionModeTimingNew);
                        }
                    }
                }
            }
        }
        #endregion

        #region Connector to FIBEX Plugin

        /// <summary>
        /// Computes the pairs for every top-level frame. With fibexPlus, each frame is replaced by
        /// one clone per pair; otherwise the frame keeps its entity and takes only the first pair.
        /// </summary>
        public static void OptimizeASTs(SendMessage sendMessage, bool fibexPlus, IKMatrixEntities kMatrixEntities)
        {
            IKMatrixFrame frameIFC = kMatrixEntities.Frame;

            List<IObjectBase> ilpdus = frameIFC.TopNodes.ToList(); // need a list because node will be deleted from the access object

            foreach (IObjectBase ilpdu in ilpdus)
            {
                IList<int> result;
                IList<int> crCompare;
                // LPDUList is null here; OptimizePDUASTs reads it only on its LPDU branch.
                OptimizePDUASTs(ilpdu, out result, out crCompare, null, kMatrixEntities);

                if (fibexPlus)
                {
                    // result and crCompare are parallel, so index i selects one pair.
                    for (int i = 0; i < result.Count; i++)
                    {
                        CreateInstanceOfIPDU(ilpdu, result[i], crCompare[i], kMatrixEntities);
                    }
                    // has to be done. no multiple architecture ipdus for each ecu direction exist
                    frameIFC.Delete(ilpdu);
                }
                else
                {
                    // Needs at least one pair: with an empty decomposition, for example a frame
                    // without timings, result[0] throws.
                    frameIFC.Data.BaseCycle.SetValue(ilpdu, result[0]);
                    frameIFC.Data.CycleRepetition.SetValue(ilpdu, crCompare[0]);
                }
            }
        }

        #endregion

        #region Building Blocks

        /// <summary>
        /// True when both maps hold the same value at every index of list1; list2 must be at least
        /// as long.
        /// </summary>
        private static bool CompareLists(IList<bool> list1, IList<bool> list2)
        {
            bool result = true;
            for (int i = 0; i < list1.Count; i++)
            {
                if (list1[i] != list2[i])
                {
                    result = false;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// True when every set entry of list1 is also set in list2, i.e. list1 is a subset of
        /// list2. Example: (1,8) sets 1,9,17,..., which lies within the 1,5,9,... of (1,4), so it
        /// is covered; the reverse is not.
        /// </summary>
        private static bool CheckListsCover(IList<bool> list1, IList<bool> list2)
        {
            bool result = true;

            for (int i = 0; i < list1.Count; i++)
            {
                if (list1[i])
                {
                    if (list1[i] != list2[i])
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Clears in list1 every index set in list2; list1 must be at least as long as list2.
        /// </summary>
        private static void RemoveFromList(IList<bool> list1, IList<bool> list2)
        {
            for (int i = 0; i < list2.Count; i++)
            {
                if (list2[i])
                {
                    list1[i] = false;
                }
            }
        }

        private static void ClearList(IList<bool> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = false;
            }
        }

        /// <summary>
        /// Keeps list1 set at an index only where both lists are set, a logical AND; entries past
        /// the shorter list are left as they are.
        /// </summary>
        private static void ListAndOperator(ref IList<bool> list1, IList<bool> list2)
        {
            int size = (list1.Count < list2.Count ? list1.Count : list2.Count);

            for (int i = 0; i < size; i++)
            {
                list1[i] = (list1[i] == list2[i] ? list1[i] : false);
            }
        }

        /// <summary>
        /// Sets every index congruent to BC modulo CR and leaves the rest unchanged, so repeated
        /// calls build a union. The C# remainder is 0 for negative multiples too, so indices below
        /// BC are included: BC 5 with CR 4 sets 1,5,9 and so on. CR 0 throws DivideByZeroException.
        /// </summary>
        private static void FillList(IList<bool> list, int BC, int CR)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if ((i - BC) % CR == 0)
                {
                    list[i] = true;
                }
            }
        }

        /// <summary>
        /// Appends size false entries without touching existing ones, so it is called once on a new
        /// list, and ClearList resets the list afterwards.
        /// </summary>
        private static void CreateList(ICollection<bool> list, uint size)
        {
            for (int i = 0; i < size; i++)
            {
                list.Add(false);
            }
        }

        /// <summary>
        /// Tries each base cycle from 0 to CR-1 for the given repetition. When the whole pattern is
        /// still set in the map, it removes those cycles and appends BC and CR to the output lists.
        /// Because covered cycles are removed, a later, longer repetition only sees what earlier
        /// pairs left. The return value reflects the comparison for the last base cycle tried: it
        /// is false when that pattern equals what remains of the map.
        /// </summary>
        private static bool CheckCR(ref IList<bool> CommunicationSlotList, int CR, ref IList<int> outBC, ref IList<int> outCR)
        {
            bool rc = false;
            IList<bool> ListToCompare = new List<bool>(64);

            CreateList(ListToCompare, 64);

            // Example with CR 4 on a map of cycles 1,5,...,61: BC 0 is not covered, BC 1 is
            // covered and removed, and BC 2 and 3 find nothing.
            for (int BC = 0; BC < CR; BC++)
            {
                ClearList(ListToCompare);
                FillList(ListToCompare, BC, CR);

                if (CheckListsCover(ListToCompare, CommunicationSlotList))
                {
                    RemoveFromList(CommunicationSlotList, ListToCompare);
                    outBC.Add(BC);
                    outCR.Add(CR);
                }

                if (!CompareLists(ListToCompare, CommunicationSlotList))
                {
                    rc = true;
                }
                else
                {
                    rc = false;
                    break;
                }
            }

            return rc;
        }

        /// <summary>
        /// Clones the frame with its relations under an id ending in _BC_CR and renames the
        /// multiplexers, sub-frames and signal instances reached from the clone with the same
        /// suffix. It keeps only timings whose cycles fall within the new pair. Example: Id F1 with
        /// (1,4) gives F1_1_4.
        /// </summary>
        private static void CreateInstanceOfIPDU(IObjectBase oldIPDU, int BC, int CR,
            IKMatrixEntities kMatrixEntities)
        {
            IKMatrixFrame frameIFC = kMatrixEntities.Frame;
            IKMatrixFrameMultiplexer frameMultiplexerIFC = kMatrixEntities.FrameMultiplexer;
            IKMatrixSubFrame subFrameIFC = kMatrixEntities.SubFrame;
            IKMatrixSignalInstance signalInstanceIFC = kMatrixEntities.SignalInstance;
            IKMatrixAbsolutelyScheduledTiming absolutelyScheduledTimingIFC = kMatrixEntities.AbsolutelyScheduledTiming;
            // Element Id, not FibexId as in the merge path, is the base for the renamed children.
            IDataAccessor<string> kMatrixElementId = kMatrixEntities.Element.Data.Id;
            string idOfCloneIPDU = frameIFC.Data.Id.GetValue(oldIPDU) + "_" + BC + "_" + CR;

            IObjectBase newIPDU = frameIFC.CloneEntity(oldIPDU, idOfCloneIPDU);
            frameIFC.CloneRelations(oldIPDU, newIPDU);

            foreach (IObjectBase frameMultiplexer in frameIFC.Relations.IsParentOfKMatrixFrameMultiplexer.Children(newIPDU))
            {
                string newFrameMultiplexerId = kMatrixElementId.GetValue(frameMultiplexer) + "_" + BC + "_" + CR;
                frameMultiplexerIFC.UpdateId(frameMultiplexer, newFrameMultiplexerId);

                foreach (IObjectBase subframe in frameMultiplexerIFC.Relations.IsParentOfKMatrixSubFrame.Children(frameMultiplexer))
                {
                    string newsubframeId = kMatrixElementId.GetValue(subframe) + "_" + BC + "_" + CR;
                    subFrameIFC.UpdateId(subframe, newsubframeId);
                }
            }

            foreach (IObjectBase signalInstance in frameIFC.Relations.IsParentOfKMatrixSignalInstance.Children(newIPDU))
            {
                string newSignalInstanceId = kMatrixElementId.GetValue(signalInstance) + "_" + BC + "_" + CR;
                signalInstanceIFC.UpdateId(signalInstance, newSignalInstanceId);
            }

            // A timing stays on the clone only if all its cycles are part of (BC, CR): for (1,4) a
            // timing (1,8) stays, while (3,8) or (1,2) is unlinked.
            foreach (IObjectBase ast in frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(newIPDU))
            {
                IList<bool> frameMultiplexerAST = new List<bool>();
                IList<bool> oldAST = new List<bool>();

                CreateList(frameMultiplexerAST, 64);

                FillList(frameMultiplexerAST, BC, CR);

                CreateList(oldAST, 64);

                FillList(oldAST, Convert.ToInt32(absolutelyScheduledTimingIFC.Data.BaseCycle.GetValue(ast), formatProvider),
                                   Convert.ToInt32(absolutelyScheduledTimingIFC.Data.CycleRepetition.GetValue(ast), formatProvider));

                if (!CheckListsCover(oldAST, frameMultiplexerAST))
                {
                    frameIFC.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Remove(ast, newIPDU);
                }

                ClearList(frameMultiplexerAST);
                ClearList(oldAST);
            }

            // The clone takes the pair as its own cycle values, as OptimizeASTs does for the frame
            // when fibexPlus is false.
            frameIFC.Data.BaseCycle.SetValue(newIPDU, BC);
            frameIFC.Data.CycleRepetition.SetValue(newIPDU, CR);
        }
        #endregion
    }
}
