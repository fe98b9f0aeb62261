using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Schema;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;
using TorneTec.Hbc.Data;
 
namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// This class represents the implementation of the adapter interface between
    /// FlexRay MapManager and FIBEX file reader.
    /// </summary>
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Determines the subframe start bit position
        /// </summary>
        /// <param name="subFrameIfc">The KMatrix subframe interface.</param>
        /// <param name="subFrame">The subframe to examine.</param>
        /// <param name="frameLength">Length of the surrounding frame (in bytes).</param>
        /// <param name="segmentBitPositions">The bit positions of the signals arranged within the subframe.</param>
        /// <param name="segmentLengths">The lengths of the signals arranged within the subframe.</param>
        /// <param name="bitCountingPolicy">The bit counting policy of the surrounding frame.</param>
        /// <returns>The determined start bit position.</returns>
        private uint DetermineSubFrameStartBitPosition(IKMatrixSubFrame subFrameIfc, IObjectBase subFrame, int? frameLength,
            IList<uint> segmentBitPositions, IList<uint> segmentLengths, EBitCountingPolicyType? bitCountingPolicy)
        {
            // Stays 0 when the subframe holds no signals, so an empty subframe starts at bit 0.
            uint sfsp = 0;
            if (segmentBitPositions.Count > 0)
            {
                // Subframe length is in bits; the frame length is in bytes, hence the factor 8 in
                // the check below.
                int? sfl = subFrameIfc.Data.Length.GetValue(subFrame);

                // Recompute the start position if the subframe length equals the whole frame length
                // but exceeds the sum of the signal lengths.
                uint sumOfSignalLengths = 0;
                // The sum is a uint, so signal lengths whose total exceeds uint range wrap around
                // and can let a full-frame subframe pass the length check.
                segmentLengths.ToList().ForEach(l => sumOfSignalLengths += l);

                // Only a subframe that spans the whole frame yet holds fewer signal bits than its
                // length gets a computed start; with any value missing, the start of the first
                // signal is used instead. Example: an 8-byte frame with a 64-bit subframe holding
                // 40 signal bits takes the computed path.
                if (sfl.HasValue &&
                    frameLength.HasValue &&
                    sfl.Value == (frameLength.Value * 8) &&
                    sfl.Value > sumOfSignalLengths &&
                    bitCountingPolicy.HasValue)
                {
                    EEndianessType? sfEndianess = subFrameIfc.Data.Endianess.GetValue(subFrame);

                    // A null endianess is not little endian, so it falls into the default branch
                    // and is treated like big endian.
                    switch (sfEndianess)
                    {
                        case EEndianessType.LittleEndian:
                            // Little endian counts from the lowest bit, so a full-frame subframe
                            // starts at bit 0.
                            sfsp = 0;
                            break;
                        default:
                            switch (bitCountingPolicy)
                            {
                                case EBitCountingPolicyType.Motorola:
                                    // With fibex_context set, Motorola counting yields the first
                                    // bit of the last byte; otherwise the start is the highest bit
                                    // of byte 0. Example: a 64-bit subframe gives (ceil(64 / 8) -
                                    // 1) * 8 = 56.
                                    if (fibex_context)
                                        sfsp = ((uint)Math.Ceiling(sfl.Value / 8.0) - 1) * 8;
                                    else
                                        sfsp = 7;
                                    break;
                                case EBitCountingPolicyType.MonotonicIncreasing:
                                    // Start is the first bit of the last byte. Example: a 16-bit
                                    // subframe gives (2 - 1) * 8 = 8. A zero length would make
                                    // ceil give 0, and 0 - 1 wraps as a uint.
                                    sfsp = ((uint)Math.Ceiling(sfl.Value / 8.0) - 1) * 8;
                                    break;
                                default:
                                    // Any other counting policy leaves the start at 0.
                                    break;
                            }
                            break;
                    }
                }
                else
                    sfsp = segmentBitPositions[0];
            }
            return sfsp;
        }

        /// <summary>
        /// Determines whether there is a connection between the specified frame and the channel.
        /// </summary>
        /// <param name="frame">An entity of the type KMatrixFrame.</param>
        /// <param name="FlexRayChannelName">Name of the FlexRay channel to which a connection should be checked.</param>
        /// <returns>Returns true, if the frame is connected with the FlexRay channel.</returns>
        private bool IsFrameConnectedWithChannel(IObjectBase frame, string FlexRayChannelName)
        {
            var frameChannelRelations = GetFrameChannels(kMatrixEntities.Frame, frame);
            foreach (IObjectBase channel in frameChannelRelations)
            {
                // Matching is exact and case sensitive. ToString throws when a related channel has
                // no name value.
                if (kMatrixEntities.Channel.Data.FlexRayChannelName.GetValue(channel).ToString().Equals(FlexRayChannelName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes a frame from the FlexRay bus data model.
        /// </summary>
        /// <param name="Frame">The object base, which represents a frame within the K-Matrix data model.</param>
        private void RemoveFrame(IObjectBase Frame)
        {
            kMatrixEntities.Frame.Delete(Frame);
        }

        /// <summary>
        /// Removes the signal instance from the FlexRay bus data model.
        /// </summary>
        /// <param name="SignalInstance">An IObjectBase instance of the type kMatrixSignalInstance.</param>
        private void RemoveSignalInstance(IObjectBase SignalInstance)
        {
            kMatrixEntities.SignalInstance.Delete(SignalInstance);
        }

        /// <summary>
        /// Removes the signal, its signal instances and, if no longer used, its coding from the K-Matrix data model.
        /// </summary>
        /// <param name="ECUSignal">An IObjectBase instance of the type kMatrixSignal.</param>
        private void RemoveSignal(IObjectBase ECUSignal)
        {
            IKMatrixSignal signalIfc = kMatrixEntities.Signal;
            // First throws if the signal has no coding child, so every signal passed here must own
            // a coding.
            IObjectBase Coding = signalIfc.Relations.IsParentOfKMatrixCoding.Children(ECUSignal).First();
            IList<IObjectBase> correspondingSignalInstances = new List<IObjectBase>();

            // If the signal's length is less or equals than 64 bits, the signal is wrongly defined with datatype BYTEARRAY
            if (Convert.ToInt32(kMatrixEntities.Coding.Data.CodedBitLength.GetValue(Coding).Value, formatProvider) <= 64)
            {
                m_SendMessage(MessageIDList.CSendMessageOfCheckingFibexContextWhileReadingIEeePacket, MessagePriority.Low, this,
                    IdAcc.GetValue(Coding), ShortNameAcc.GetValue(ECUSignal));
            }
            else
            {
                m_SendMessage(MessageIDList.CSendMessageOfCheckingFibexContextWhileReadingIEeePacket2, MessagePriority.Low, this,
                    IdAcc.GetValue(Coding), ShortNameAcc.GetValue(ECUSignal));
            }

            // Saves all corresponding signal instances in a list, because these instances must be deleted at last
            foreach (IObjectBase signalInstance in signalIfc.Relations.IsParentOfKMatrixSignalInstance.Children(ECUSignal))
            {
                correspondingSignalInstances.Add(signalInstance);
            }

            for (int i = 0; i < correspondingSignalInstances.Count(); i++)
                this.RemoveSignalInstance(correspondingSignalInstances.ElementAt(i));

            // Remove signal
            signalIfc.Delete(ECUSignal);

            // Remove also the not needed codings without signals 
            if (kMatrixEntities.Coding.Relations.IsChildOfKMatrixSignal.Children(Coding).Count() == 0)
            {
                kMatrixEntities.Coding.Delete(Coding);
            }
        }

        /// <summary>
        /// Transfers the bus data from the source data model into the K-Matrix data model.
        /// </summary>
        /// <param name="fileInformation">Informations about the source data file, such as the file name, modification time or version.</param>
        private void TransferBusData(IBusDataFileInformation fileInformation)
        {
            IKMatrixRoot root = kMatrixEntities.Root;
            IKMatrixCluster clusterIfc = kMatrixEntities.Cluster;
            IKMatrixChannel channelIfc = kMatrixEntities.Channel;

            IObjectBase rootEntity;

            // An existing top node is reused, so project and file data overwrite the values of a
            // previous import instead of adding a second root.
            if (root.TopNodes.Any())
                rootEntity = root.TopNodes.First();
            else
            {
                // No root entity exists --> create one
                rootEntity = root.Generate();
            }

            // Copy Project Information
            ICollection<IProject> projects = m_sourceDataModel.GetProjects();
            if (projects != null && projects.Count > 0)
            {
                // Only the first project is copied; further projects are ignored.
                IProject project = projects.FirstOrDefault();
                if (project != null)
                {
                    TransferNamedElementProperties(project, rootEntity);

                    if (project.DocRevisions_isSet && project.DocRevisions.Length > 0)
                    {
                        // Only the first document revision supplies the revision label.
                        RevisionStruct revisionData = project.DocRevisions[0];
                        if (revisionData.RevisionLabel_isSet)
                        {
                            root.Data.RevisionLabel.SetValue(rootEntity, revisionData.RevisionLabel);
                        }
                    }
                }
            }

            root.Data.ECUNetworkFileName.SetValue(rootEntity, fileInformation.FileName);
            root.Data.ECUNetworkFileFormat.SetValue(rootEntity, fileInformation.FileFormat.ToString());
            root.Data.ECUNetworkFileVersion.SetValue(rootEntity, fileInformation.FileVersion);
            root.Data.ECUNetworkFileTime.SetValue(rootEntity, fileInformation.FileModificationTime);
            // The imported model is always marked as PDU based.
            root.Data.ECUNetworkFileIsPDUBased.SetValue(rootEntity, true);

            IFlexRayCluster sourceCluster = null;
            ICollection<IFlexRayCluster> sourceClusters = m_sourceDataModel.GetFlexRayClusters();

            // Exactly one cluster must exist
            if (sourceClusters.Count == 0)
            {
                // There is no flexray cluster in the Network.
                m_SendMessage(MessageIDList.CSendMessageOfTransfer1, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            if (sourceClusters.Count > 1)
            {
                // Only a single flexray cluster is allowed
                m_SendMessage(MessageIDList.CSendMessageOfTransfer2Ex, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            sourceCluster = sourceClusters.First();
            // The cluster must be registered in m_CorrespondingNewElement before the channels are
            // explored, because ExploreChannel looks it up there.
            IObjectBase clusterEntity = clusterIfc.Generate(sourceCluster.ID);

            // Add FIBEX ID to the cluster
            clusterIfc.Data.FibexId.SetValue(clusterEntity, sourceCluster.ID);
            TransferFlexRayClusterProperties(sourceCluster, clusterEntity);
            root.Relations.IsParentOfKMatrixCluster.Add(clusterEntity, rootEntity);
            m_CorrespondingNewElement.Add(sourceCluster, clusterEntity);

            IList<IChannel> sourceChannels = sourceCluster.Channels;

            // there must be at least one channel
            if (sourceChannels.Count == 0)
            {
                // At least one channel must exist
                m_SendMessage(MessageIDList.CSendMessageOfTransfer3Access, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }
            if (sourceChannels.Count > 2)
            {
                // No more than two FlexRay channels are allowed
                m_SendMessage(MessageIDList.CSendMessageOfTransfer4Access, MessagePriority.Critical, this, null);
                throw new InvalidDataException();
            }

            // iterate through all channels
            foreach (IChannel channel in sourceChannels)
            {
                // The cast throws InvalidCastException if a channel of the cluster is not a
                // FlexRay channel.
                IFlexRayChannel flexrayChannel = (IFlexRayChannel)channel;
                IObjectBase channelEntity = GetChannel(flexrayChannel, clusterEntity);
                // The channel entity is registered first, because ExploreChannel reads it back
                // from the map through its source channel.
                m_CorrespondingNewElement.Add(flexrayChannel, channelEntity);

                // ECUs and controllers found on the first channel are reused on the second through
                // the map, so a controller shared by both channels ends up with two channel
                // relations.
                ExploreChannel(flexrayChannel);
            }
        }

        /// <summary>
        /// Takes the channel and explores it properties - creates all the ecus, and all it's ports
        /// and communication controllers, creates the relations, and sets up the data.
        /// </summary>
        /// <param name="sourceChannel">The channel, which will be examined.</param>
        private void ExploreChannel(IFlexRayChannel sourceChannel)
        {
            IKMatrixChannel channelIfc = kMatrixEntities.Channel;
            IKMatrixCluster clusterIfc = kMatrixEntities.Cluster;
            IKMatrixECU ecuIfc = kMatrixEntities.ECU;
            IKMatrixCommunicationController commControllerIfc = kMatrixEntities.CommunicationController;
            IKMatrixOutPort outPortIfc = kMatrixEntities.OutPort;
            IKMatrixInPort inPortIfc = kMatrixEntities.InPort;

            // retrieve FrameChannel
            IObjectBase dataChannel = m_CorrespondingNewElement[sourceChannel];

            // retrieve cluster
            IObjectBase kmatrixCluster;
            ICluster sourceCluster = sourceChannel.Cluster;
            // A channel without a cluster is skipped silently, and none of its ECUs or ports are
            // imported.
            if (sourceCluster != null)
            {
                kmatrixCluster = m_CorrespondingNewElement[sourceCluster];
            }
            else
            {
                return;
            }

            // write ECUConnectors - find ECU - handle with CommCon - create new ECUs in KMatrix
            //   *Connectors == relation PhysicalChannel -> ECU
            foreach (IECUConnector ecuConnector in sourceChannel.EcuConnectors)
            {
                IECU sourceEcu = ecuConnector.ECU;
                IObjectBase kmatrixECU;
                // An ECU attached to both channels is created once and shared.
                if (!m_CorrespondingNewElement.ContainsKey(sourceEcu))
                {
                    kmatrixECU = ecuIfc.Generate(sourceEcu.ID);

                    // Add FIBEX ID to the ECU
                    ecuIfc.Data.FibexId.SetValue(kmatrixECU, sourceEcu.ID);
                    TransferECUProperties(sourceEcu, kmatrixECU);
                    clusterIfc.Relations.IsParentOfKMatrixECU.Add(kmatrixECU, kmatrixCluster);
                    m_CorrespondingNewElement.Add(sourceEcu, kmatrixECU);
                }
                else
                {
                    kmatrixECU = m_CorrespondingNewElement[sourceEcu];
                }

                // Every ECUConnector has exactly one communication controller
                IObjectBase kmatrixCommController;
                ICommunicationController sourceCommController = null;
                // A connector without a controller aborts the whole import.
                if (ecuConnector.CommunicationController != null)
                {
                    sourceCommController = ecuConnector.CommunicationController;
                }
                else
                {
                    // The ECU {0} doesn’t contain a communication controller.
                    m_SendMessage(MessageIDList.CSendMessageOfExplore3, MessagePriority.Critical, this, ShortNameAcc.GetValue(kmatrixECU));
                    throw new InvalidDataException();
                }

                if (!m_CorrespondingNewElement.ContainsKey(sourceCommController))
                {
                    kmatrixCommController = commControllerIfc.Generate(sourceCommController.ID);

                    // Add FIBEX ID to the communication controller
                    commControllerIfc.Data.FibexId.SetValue(kmatrixCommController, sourceCommController.ID);
                    // The cast assumes every controller on a FlexRay channel is a FlexRay
                    // controller.
                    TransferFlexRayCommunicationControllerProperties((IFlexRayCommunicationController)sourceCommController, kmatrixCommController);
                    channelIfc.Relations.IsParentOfKMatrixCommunicationController.Add(kmatrixCommController, dataChannel);
                    ecuIfc.Relations.IsParentOfKMatrixCommunicationController.Add(kmatrixCommController, kmatrixECU);
                    m_CorrespondingNewElement.Add(sourceCommController, kmatrixCommController);
                }
                else
                {
                    kmatrixCommController = m_CorrespondingNewElement[sourceCommController];
                }

                // As long as a target communication controller is implemented as a wakeup
                // channel a pWakeupChannel flag needs to be set
                // take attention on the same connection from one side to two sides.
                if (((IFlexRayECUConnector)ecuConnector).PWakeupChannel)
                {
                    StringBuilder builder = new StringBuilder();
                    string channelName = sourceChannel.ChannelName.ToString();
                    builder.Length = 0;
                    builder.Append(commControllerIfc.Data.PWakeupChannel.GetValue(kmatrixCommController));
                    if (!builder.ToString().Contains(channelName))
                    {
                        builder.Append(channelName);
                        commControllerIfc.Data.PWakeupChannel.SetValue(kmatrixCommController, builder.ToString());
                    }
                }

                // Add relation between KMatrixCommunicationController and KMatrixChannel
                if (!commControllerIfc.Relations.IsChildOfKMatrixChannel.Children(kmatrixCommController).Contains(dataChannel))
                {
                    channelIfc.Relations.IsParentOfKMatrixCommunicationController.Add(kmatrixCommController, dataChannel);
                }

                IList<IFlexRayFrameTriggering> sourceFrameTriggerings = new List<IFlexRayFrameTriggering>();
                IList<IIPDUTriggering> sourceIPDUTriggerings = new List<IIPDUTriggering>();
                IList<ISignalInstance> sourceISignalInstances = new List<ISignalInstance>();
                // All in ports of a connector share one entity, built from the ID of the first
                // port; the triggerings of every port are merged into it.
                IObjectBase kmatrixInPort = null;

                foreach (IInPort sourceInPort in ecuConnector.InPorts)
                {
                    if (kmatrixInPort == null)
                    {
                        kmatrixInPort = inPortIfc.Generate(sourceInPort.ID);

                        // Add FIBEX ID to the in port
                        inPortIfc.Data.FibexId.SetValue(kmatrixInPort, sourceInPort.ID);

                        // Connect K-Matrix-Data-Entities
                        channelIfc.Relations.IsParentOfKMatrixInPort.Add(kmatrixInPort, dataChannel);
                        ecuIfc.Relations.IsParentOfKMatrixInPort.Add(kmatrixInPort, kmatrixECU);
                        commControllerIfc.Relations.IsParentOfKMatrixInPort.Add(kmatrixInPort, kmatrixCommController);

                        // Only the first in port goes into the map; later ports of the same
                        // connector have no entry.
                        m_CorrespondingNewElement.Add(sourceInPort, kmatrixInPort);
                    }

                    CollectTriggerings(sourceChannel, sourceFrameTriggerings, sourceIPDUTriggerings, sourceISignalInstances, sourceInPort);
                }

                // A connector with no in ports gets no in-port entity and nothing is explored for
                // it.
                if (kmatrixInPort != null)
                {
                    ExploreECUPort(sourceFrameTriggerings, sourceIPDUTriggerings, sourceISignalInstances, kmatrixInPort, sourceChannel);
                }

                IObjectBase kmatrixOutPort = null;
                // The lists are cleared so the out port does not inherit the in-port triggerings.
                // ExploreECUPort has already been called with them, so it must not hold on to
                // these list instances.
                sourceFrameTriggerings.Clear();
                sourceIPDUTriggerings.Clear();
                sourceISignalInstances.Clear();

                // Like the in ports, all out ports of a connector share one entity named after the
                // first port.
                foreach (IOutPort sourceOutPort in ecuConnector.OutPorts)
                {
                    if (kmatrixOutPort == null)
                    {
                        kmatrixOutPort = outPortIfc.Generate(sourceOutPort.ID);

                        // Add FIBEX ID to the out port
                        outPortIfc.Data.FibexId.SetValue(kmatrixOutPort, sourceOutPort.ID);

                        channelIfc.Relations.IsParentOfKMatrixOutPort.Add(kmatrixOutPort, dataChannel);
                        ecuIfc.Relations.IsParentOfKMatrixOutPort.Add(kmatrixOutPort, kmatrixECU);
                        commControllerIfc.Relations.IsParentOfKMatrixOutPort.Add(kmatrixOutPort, kmatrixCommController);

                        m_CorrespondingNewElement.Add(sourceOutPort, kmatrixOutPort);
                    }

                    CollectTriggerings(sourceChannel, sourceFrameTriggerings, sourceIPDUTriggerings, sourceISignalInstances, sourceOutPort);
                }

                if (kmatrixOutPort != null)
                {
                    ExploreECUPort(sourceFrameTriggerings, sourceIPDUTriggerings, sourceISignalInstances, kmatrixOutPort, sourceChannel);
                }
            }
        }

        /// <summary>
        /// Gets all specific frame, IPDU, and signal instance triggerings, that are the part of the fibex file for the selected ports.
        /// </summary>
        /// <param name="channel"> source channel</param>
        /// <param name="sourceFrameTriggerings">list for sourceport frame triggerings</param>
        /// <param name="sourceIPDUTriggerings">list for sourceport frame IPDU triggerings</param>
        /// <param name="sourceISignalInstances">list for sourceport frame signal triggerings</param>
        /// <param name="sourcePort">inport or an outport</param>
        private void CollectTriggerings(IChannel channel, IList<IFlexRayFrameTriggering> sourceFrameTriggerings, IList<IIPDUTriggering> sourceIPDUTriggerings, IList<ISignalInstance> sourceISignalInstances, IBusEntity sourcePort)
        {
            IList<IFrameTriggering> flexRayFrameTriggerings = null;
            IList<IIPDUTriggering> sourceIPDUTriggering = null;
            IList<ISignalInstance> sourceSignalTriggering = null;

            // The fields are the same for both port kinds, read through IECUPort. Any other port
            // type leaves the frame list null, and the foreach below then throws.
            if (sourcePort is IInPort)
            {
                flexRayFrameTriggerings = ((IECUPort)(IInPort)sourcePort).FrameTriggerings;
                sourceIPDUTriggering = ((IECUPort)(IInPort)sourcePort).IPDUTriggerings;
                sourceSignalTriggering = ((IECUPort)(IInPort)sourcePort).SignalInstances;
            }
            if (sourcePort is IOutPort)
            {
                flexRayFrameTriggerings = ((IECUPort)(IOutPort)sourcePort).FrameTriggerings;
                sourceIPDUTriggering = ((IECUPort)(IOutPort)sourcePort).IPDUTriggerings;
                sourceSignalTriggering = ((IECUPort)(IOutPort)sourcePort).SignalInstances;
            }

            // Each item is cast to IFlexRayFrameTriggering, so a triggering of another kind throws
            // InvalidCastException. Duplicates across the ports of one connector are dropped.
            foreach (IFlexRayFrameTriggering sourceFrameTriggering in flexRayFrameTriggerings)
            {
                if (!sourceFrameTriggerings.Contains(sourceFrameTriggering))
                    sourceFrameTriggerings.Add(sourceFrameTriggering);
            }

            if (sourceIPDUTriggering != null)
                foreach (IIPDUTriggering IPDUTriggering in sourceIPDUTriggering)
                {
                    // Only standard IPDUs are collected; other PDU kinds are skipped without a
                    // message.
                    if (IPDUTriggering.IPDU is IStandardIPDU && !sourceIPDUTriggerings.Contains(IPDUTriggering))
                    {
                        sourceIPDUTriggerings.Add(IPDUTriggering);

                        // check the right channel for the ipdu triggering
                        if (IPDUTriggering.Channel != channel)
                        {
                            //Wrong Channel Allocation
                            m_SendMessage(MessageIDList.CSendMessageOfChannelWarning, MessagePriority.Critical, this, sourcePort.ID);
                            throw new InvalidDataException();
                        }
                    }
                }

            if (sourceSignalTriggering != null)
                foreach (ISignalInstance signalInstance in sourceSignalTriggering)
                {
                    // Contains on a list makes duplicate filtering quadratic in the number of
                    // signal instances.
                    if (!sourceISignalInstances.Contains(signalInstance))
                        sourceISignalInstances.Add(signalInstance);
                }
        }

        /// <summary>
        /// Parses the source AbsolutelyScheduledTiming element and converts the raw data to the BC/CR/ID 
        /// representation used in a cluster.
        /// </summary>
        /// <param name="sourceAST">The source AbsolutelyScheduledTiming to parse.</param>
        /// <param name="ID">The slot ID.</param>
        /// <param name="BC">The base cycle.</param>
        /// <param name="CR">The cycle repetition.</param>
        private void ParseAbsolutelyScheduledTimingParameters(IAbsolutelyScheduledTiming sourceAST, out int ID, out int BC, out int CR)
        {
            IKMatrixCluster clusterIfc = kMatrixEntities.Cluster;
            ID = 0;
            BC = 0;
            CR = 0;
            // Slot ID is always taken; base cycle and repetition stay 0 unless set.
            ID = sourceAST.SlotId;

            // Both values must be set; a base cycle without a repetition, or the reverse, leaves
            // both at 0.
            if (sourceAST.BaseCycle_isSet && sourceAST.CycleRepetition_isSet)
            {
                BC = sourceAST.BaseCycle;
                CR = sourceAST.CycleRepetition;
            }

            // A cycle counter takes precedence over base cycle and repetition: it becomes the base
            // cycle, and the repetition is the number of cycles in the cluster, so the slot recurs
            // once per full cycle set.
            if (sourceAST.CycleCounter_isSet)
            {
                BC = sourceAST.CycleCounter;
                // Depends on TransferBusData having created the cluster; First throws if no
                // cluster exists.
                IObjectBase clusterEntity = clusterIfc.TopNodes.First();
                int? cyclesInFlexRaySystem = clusterIfc.Data.NumberOfCycles.GetValue(clusterEntity);

                if (!cyclesInFlexRaySystem.HasValue)
                {
                    // Number of cycles in FlexRay system must be set
                    m_SendMessage(MessageIDList.CSendMessageOfParseVarified, MessagePriority.Critical, this, null);
                    throw new InvalidDataException();
                }

                CR = clusterIfc.Data.NumberOfCycles.GetValue(clusterEntity).Value;
            }
        }
    }
}
