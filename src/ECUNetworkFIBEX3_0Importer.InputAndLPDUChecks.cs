/*
 * Checks an imported FlexRay network model, stopping the import with a fatal message and
 * InvalidDataException on hard conflicts and reporting softer issues as warnings. PostLPDUChecking
 * reads the static-segment limits from the first cluster and then runs two passes. The first pass,
 * per ECU, compares frames that share a slot ID for clashing cycle schedules. The second pass, per
 * frame, looks at reuse across triggerings, static slot use across channels, how a frame's PDUs
 * spread over channels, flags on diagnostic responses and payload size. CheckInputFile is an empty
 * override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Linq;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Checker.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Expects m_ECUNetworkData to hold at least one cluster under the root, and that cluster's
        /// gNumberOfStaticSlots value must be boxed as uint for the direct cast. The first fatal
        /// check ends the method with InvalidDataException, so frames after it are not checked.
        /// </summary>
        private void PostLPDUChecking()
        {
            IElement clusterElement = m_ECUNetworkData.GetRootElement().GetChildren(EElementType.Cluster)[0];
            var nPayloadLengthStatic = Convert.ToUInt32(clusterElement.GetParameter("gPayloadLengthStatic").Value);
            var nNumberOfStaticSlots = (uint)clusterElement.GetParameter("gNumberOfStaticSlots").Value;

            // first checking pass of data in ECUs and the corresponding channels
            foreach (IElementSuperUser element in m_ECUNetworkData.GetElements(EElementType.ECU))
            {
                // Each element here is an ECU despite the variable name;
                // PostChecker.GetComElementsPerChannel supplies the frames that the inner loops
                // compare pairwise.
                IElement cluster = (IElement)element;
                IList<IElement> frameTriggerings1 = PostChecker.GetComElementsPerChannel(cluster, m_ECUNetworkData, EElementType.Frame);
                // comparing values of frame elements in the same channel
                for (int i = 0; i < frameTriggerings1.Count; i++)
                {
                    int nSlotID = Convert.ToInt32(frameTriggerings1[i].GetParameter("SlotId").Value, m_formatProvider);
                    // Starting j at i + 1 checks each unordered pair once and never compares a
                    // frame with itself.
                    for (int j = i + 1; j < frameTriggerings1.Count; j++)
                    {
                        if (nSlotID == Convert.ToInt32(frameTriggerings1[j].GetParameter("SlotId").Value, m_formatProvider))
                        {
                            // Timing is read from the first CommunicationCycleTiming child of each
                            // frame, so each frame with a shared slot needs at least one.
                            IElement timingSet = frameTriggerings1[i].GetChildren(EElementType.CommunicationCycleTiming)[0];
                            int nBaseCycle1 = Convert.ToInt32(timingSet.GetParameter("BaseCycle").Value);
                            int nCycleRepetiation1 = Convert.ToInt32(timingSet.GetParameter("CycleRepetition").Value);
                            timingSet = frameTriggerings1[j].GetChildren(EElementType.CommunicationCycleTiming)[0];
                            int nBaseCycle2 = Convert.ToInt32(timingSet.GetParameter("BaseCycle").Value);
                            int nCycleRepetiation2 = Convert.ToInt32(timingSet.GetParameter("CycleRepetition").Value);
                            int nDistance;
                            // The schedules count as clashing when the base cycle difference is a
                            // multiple of the smaller repetition. For example, base 1 rep 4
                            // against base 5 rep 8 gives 4 % 4 = 0, a clash, while base 1 rep 4
                            // against base 2 rep 8 gives 1 % 4 = 1, no clash; equal repetitions
                            // take the else branch.
                            if (nCycleRepetiation1 > nCycleRepetiation2)
                            {
                                nDistance = Math.Abs(nBaseCycle1 - nBaseCycle2) % nCycleRepetiation2;
                            }
                            else
                            {
                                nDistance = Math.Abs(nBaseCycle1 - nBaseCycle2) % nCycleRepetiation1;
                            }
                            if (nDistance == 0)
                            {
                                // Both FibexIds are reported before the throw aborts the whole
                                // check.
                                m_SendMessage(MessageIDList.IDS_Import_NonMc_CheckingMsg, MessagePriority.priorityFatal, this,
                                    frameTriggerings1[i].GetParameter("FibexId").Value.ToString(),
                                    frameTriggerings1[j].GetParameter("FibexId").Value.ToString());
                                throw new InvalidDataException();
                            }
                        }
                    }
                }
            }


            // second checking pass of frames and static segment.
            // creation of some data structures
            Dictionary<UInt32, IElement> staticSlotTable = new Dictionary<uint, IElement>();
            // staticSlotTable records, per static slot ID, the channel of the first
            // single-triggering frame seen in that slot.
            foreach (IElementSuperUser element in m_ECUNetworkData.GetElements(EElementType.Frame))
            {
                IElement frame = (IElement)element;

                // These come from the frame's own parameters, unlike the first pass, which reads
                // cycles from the timing child; here they feed the warning texts and the payload
                // limits.
                UInt32 nPayloadLengthFrame = Convert.ToUInt32(frame.GetParameter("PayloadLength").Value);
                UInt32 nSlotID = Convert.ToUInt32(frame.GetParameter("SlotId").Value);
                UInt32 nBaseCycle = Convert.ToUInt32(frame.GetParameter("BaseCycle").Value);
                UInt32 nCycleRepetition = Convert.ToUInt32(frame.GetParameter("CycleRepetition").Value);

                // it seems that fibex3_0 has a "bug". It provides states of "nw:Cluster/nw:InitialFrameStates/nw:AFInitialFrameState" which
                // represents the frame in two different channels. It defines an initial state for each channel. This is not needed by
                // the model. When one transmits a frame in two different channels one has to set enable the "transmit in Channel A"
                // and "transmit in Channel B" setting. 
                // We will check if a frame has been used twice and the connected pdus has the same type.
                if (frame.GetParents(EElementType.FrameTriggering).Count > 1)
                {
                    IElement sendingEcu = null;
                    // isSameSender stays true unless both of the first two triggerings have an ECU
                    // parent and those ECUs differ, so a missing sender on either side counts as
                    // the same sender.
                    bool isSameSender = true;
                    if (frame.GetParents(EElementType.FrameTriggering)[0].GetParents(EElementType.ECU).Count > 0)
                    {
                        sendingEcu = frame.GetParents(EElementType.FrameTriggering)[0].GetParents(EElementType.ECU)[0];
                    }
                    if (frame.GetParents(EElementType.FrameTriggering)[1].GetParents(EElementType.ECU).Count > 0)
                    {
                        var newSendingEcu = frame.GetParents(EElementType.FrameTriggering)[1].GetParents(EElementType.ECU)[0];
                        if (sendingEcu != null)
                        {
                            isSameSender = sendingEcu.Equals(newSendingEcu);
                        }
                    }
                    // A warning is raised when the frame is triggered twice by one sender, or by
                    // more than two triggerings whatever the senders. Only the first PDU's content
                    // type is checked, and diagnostic requests and responses are exempt.
                    if (isSameSender || frame.GetParents(EElementType.FrameTriggering).Count > 2)
                    {
                        if (frame.GetChildren(EElementType.PduInstance).Count > 0)
                        {
                            var TxDataPdu = frame.GetChildren(EElementType.PduInstance)[0];
                            if ((EFrameContentType)TxDataPdu.GetParameter("FrameContentType").Value != EFrameContentType.DIAG_REQ &&
                                (EFrameContentType)TxDataPdu.GetParameter("FrameContentType").Value != EFrameContentType.DIAG_RESP)
                            {
                                m_SendMessage(MessageIDList.WarningCommon, MessagePriority.priorityWarning, this,
                                    " in slot ID: " + nSlotID + "; BC: " + nBaseCycle + "; CR: " + nCycleRepetition);
                            }
                        }
                    }
                }

                // check if frame is used in one slot only
                if (!(bool)frame.GetParameter("IsDynamicFlexRayFrame").Value)
                {
                    // Only frames with exactly one triggering take part in the cross-channel slot
                    // check.
                    if (frame.GetParents(EElementType.FrameTriggering).Count == 1)
                    {
                        IElement channel = frame.GetParents(EElementType.FrameTriggering)[0].GetParents(EElementType.Channel)[0];
                        // if the slot ID was already used
                        if (staticSlotTable.ContainsKey(nSlotID))
                        {
                            // if the channel is not the same
                            if (!staticSlotTable[nSlotID].Equals(channel))
                            {
                                // The first PDU's content type decides whether the slot conflict
                                // is warned about, so the frame must have at least one PDU here.
                                IElement TxDataPdu = frame.GetChildren(EElementType.PduInstance)[0];
                                if ((EFrameContentType)TxDataPdu.GetParameter("FrameContentType").Value != EFrameContentType.DIAG_REQ &&
                                    (EFrameContentType)TxDataPdu.GetParameter("FrameContentType").Value != EFrameContentType.DIAG_RESP)
                                {
                                    m_SendMessage(MessageIDList.WarningCommon, MessagePriority.priorityWarning, this,
                                        "slot ID: " + nSlotID);
                                }
                            }
                        }
                        else
                        {
                            // Only the first channel seen for a slot is stored, so a later frame
                            // in the same slot on the same channel passes silently.
                            staticSlotTable.Add(nSlotID, channel);
                        }
                    }
                    // it is supposed that there will be less channels than pdus connected to a frame.
                    IList<IElement> channels = new List<IElement>();
                    // This stays true only until the first PDU with exactly one triggering has
                    // been handled, so that PDU seeds the channel list and never warns. Each later
                    // PDU on a channel not yet listed warns unless it is diagnostic; for example
                    // PDUs on channels A, A, B give one warning, at the third PDU.
                    bool isSameChannelAsBefore = true;
                    foreach (IElement pdu2 in frame.GetChildren(EElementType.PduInstance))
                    {
                        if (pdu2.GetParents(EElementType.FrameTriggering).Count == 1)
                        {
                            IElement channel = pdu2.GetParents(EElementType.FrameTriggering)[0].GetParents(EElementType.Channel)[0];
                            // if the channel doesn't exist in the list and it is not the first pdu has been checked
                            if (!channels.Contains(channel) && !isSameChannelAsBefore &&
                                (EFrameContentType)pdu2.GetParameter("FrameContentType").Value != EFrameContentType.DIAG_REQ &&
                                (EFrameContentType)pdu2.GetParameter("FrameContentType").Value != EFrameContentType.DIAG_RESP)
                            {
                                m_SendMessage(MessageIDList.WarningCommon, MessagePriority.priorityWarning, this,
                                    "slot ID: " + nSlotID + "; BC: " + nBaseCycle + "; CR: " + nCycleRepetition);
                            }
                            if (!channels.Contains(channel))
                            {
                                channels.Add(channel);
                            }
                            if (isSameChannelAsBefore)
                            {
                                isSameChannelAsBefore = false;
                            }
                        }
                        // diagnostic response pdus must not be used as sync frame or startup frame
                        if ((EFrameContentType)pdu2.GetParameter("FrameContentType").Value == EFrameContentType.DIAG_RESP)
                        {
                            // This runs for every PDU of a static frame, whatever its number of
                            // triggerings, and is fatal rather than a warning.
                            if ((bool)pdu2.GetParameter("IsSyncFrame").Value ||
                                (bool)pdu2.GetParameter("IsStartUpFrame").Value)
                            {
                                m_SendMessage(MessageIDList.IDS_Msg_UnsupFeature_Common, MessagePriority.priorityFatal, this, pdu2.ShortName);
                                throw new InvalidDataException();
                            }
                        }
                    }
                }

                // compare frame length with size of static payload
                if (nSlotID <= nNumberOfStaticSlots)
                {
                    // The limit is twice the cluster's gPayloadLengthStatic; with a value of 16, a
                    // payload of 32 passes and 33 fails.
                    if (nPayloadLengthFrame > nPayloadLengthStatic * 2)
                    {
                        m_SendMessage(MessageIDList.IDS_AppNote_StaticFrameExceedsSlot, MessagePriority.priorityFatal, this, frame.GetParameter("FibexId").Value.ToString());
                        throw new InvalidDataException();
                    }
                }
                else if(nPayloadLengthFrame > 254)
                {
                    // Slot IDs above the static slot count get a fixed limit of 254, whatever the
                    // cluster settings; a payload of 255 fails.
                    m_SendMessage(MessageIDList.IDS_DispFrameExceeds254Bytes, MessagePriority.priorityFatal, this, frame.GetParameter("FibexId").Value.ToString());
                    throw new InvalidDataException();
                }
            }
        }

        /// <summary>
        /// Has no body, so no input file check happens here and any file name is accepted.
        /// </summary>
        protected override void CheckInputFile(string inputFileName)
        {
            // do nothing on default, overwrite on request.
        }
    }
}
