/*
 * Validates the LPDU, frame and cluster data built from an imported FIBEX file, and derives the
 * cluster's cycle counts from it. PostLPDUChecking walks every LPDU top node. It reports slots
 * used twice across channels or communication controllers, and rejects signal I-PDU frames marked
 * as sync or startup, NM or signal I-PDU frames that share an LPDU, and payloads that are too
 * long. ValidationHandler turns schema validation events into messages and aborts on them.
 * CalculateNumberOfCycles stores the largest static and dynamic cycle repetition on the cluster.
 * All three read the shared kMatrixEntities model, report through m_SendMessage and abort with
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using torneTec.Common.BusData.Importer;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Bus.Common.BusDataAccessSupporter;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

using TorneTec.Hbc.Data;

using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// To perform post LPDU check
        /// </summary>
        private void PostLPDUChecking()
        {
            IKMatrixCluster kMatrixCluster = kMatrixEntities.Cluster;
            IKMatrixLPDU kMatrixLPDU = kMatrixEntities.LPDU;
            IKMatrixLPDUData kMatrixLPDUData = kMatrixLPDU.Data;
            IKMatrixOutPort kMatrixOutPort = kMatrixEntities.OutPort;
            IKMatrixFrame kMatrixFrame = kMatrixEntities.Frame;

            // Only the first cluster top node is used for the cluster-wide limits; First() throws
            // if the model holds no cluster node.
            IObjectBase kMatrixClusterIObjectBase = kMatrixCluster.TopNodes.First();

            // The static payload limit from the cluster is compared against each static LPDU's
            // payload length, doubled, in the payload check below.
            uint payloadLenghtStatic = Convert.ToUInt32(kMatrixCluster.Data.GPayloadLengthStatic.GetValue(kMatrixClusterIObjectBase).Value);
            uint numberOfStaticSlot = kMatrixCluster.Data.GNumberOfStaticSlots.GetValue(kMatrixClusterIObjectBase).Value;
            // Status object val like <SlotId, communication controller>
            IDictionary<uint, IObjectBase> slotsStatus = new Dictionary<uint, IObjectBase>();

            // Each LPDU is checked on its own, except for slotsStatus, which persists across
            // iterations so that a later static LPDU is compared with the controller of the first
            // LPDU that claimed the same slot ID.
            foreach (IObjectBase kMatrixLPDUIObjectBase in kMatrixLPDU.TopNodes)
            {
                uint LPDUPayloadLength = Convert.ToUInt32(kMatrixLPDUData.PayloadLength.GetValue(kMatrixLPDUIObjectBase).Value);
                uint slotID = Convert.ToUInt32(kMatrixLPDUData.SlotId.GetValue(kMatrixLPDUIObjectBase).Value);
                uint baseCycle = Convert.ToUInt32( kMatrixLPDUData.BaseCycle.GetValue(kMatrixLPDUIObjectBase).Value);
                uint cycleRepetition = Convert.ToUInt32(kMatrixLPDUData.CycleRepetition.GetValue(kMatrixLPDUIObjectBase).Value);

                #region Check for valid data storage
                // Set when the LPDU is attached to more out ports than the channel layout allows.
                bool flag = false;
                // value checking for LPDU->OutPort->Channel
                List<IObjectBase> lpduToOutportChannel = kMatrixLPDU.Relations.IsChildOfKMatrixOutPort.Children(kMatrixLPDUIObjectBase).ToList();
                int lpduToOutportChannelCount = lpduToOutportChannel.Count();
                // In a two-channel system an LPDU may reach two out ports only if they lead to
                // different channels. The Ids of the first channel of each out port are compared,
                // and equal Ids mean the same channel is used twice.
                if (isTwoChannelSystem)
                {
                    if (lpduToOutportChannelCount > 2)
                    {
                        flag = true;
                    }
                    else if (lpduToOutportChannelCount == 2 && kMatrixEntities.Element.Data.Id.GetValue(kMatrixOutPort.Relations.IsChildOfKMatrixChannel.Children(lpduToOutportChannel[0]).First()).Equals(kMatrixEntities.Element.Data.Id.GetValue(kMatrixOutPort.Relations.IsChildOfKMatrixChannel.Children(lpduToOutportChannel[1]).First())))
                    {
                        flag = true;
                    }
                }
                else
                {
                    // A single-channel system allows at most one out port per LPDU.
                    if (lpduToOutportChannelCount > 1)
                    {
                        flag = true;
                    }
                }
                // A duplicate is reported as critical but does not throw, so checking continues.
                // The frame type comes only from the LPDU's first child frame, and NM and signal
                // I-PDU frames are exempt.
                if (flag)
                {
                    EFrameContentType frameCntType;
                    IObjectBase KMatrixFrameIObjectBase = kMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(kMatrixLPDUIObjectBase).First();
                    frameCntType = (EFrameContentType)kMatrixFrame.Data.FrameContentType.GetValue(KMatrixFrameIObjectBase);
                    if (frameCntType != EFrameContentType.NM && frameCntType != EFrameContentType.SIGNAL_I_PDU)
                    {
                        m_SendMessage(MessageIDList.DSMSG_IMPORT_KMATRIX_DUPLICATE_SLOTID_ERROR, MessagePriority.Critical, this, new object[] { " in slot ID: " + slotID + "; BC: " + baseCycle + "; CR: " + cycleRepetition });
                    }
                }
                #endregion

                bool isDynamicFlexRayFrame = kMatrixLPDUData.IsDynamicFlexRayFrame.GetValue(kMatrixLPDUIObjectBase).Value;
                // The controller and slot-sharing checks below run only for static frames.
                if (isDynamicFlexRayFrame == false) // in case of static
                {
                    #region Check for valid data storage
                    // value checking for LPDU->OutPort->CC
                    IEnumerable<IObjectBase> lpduToOutport = kMatrixLPDU.Relations.IsChildOfKMatrixOutPort.Children(kMatrixLPDUIObjectBase);
                    // Only LPDUs with exactly one out port take part, and the first of these for a
                    // slot ID claims it for its controller.
                    if (lpduToOutport.Count() == 1)
                    {
                        IObjectBase outportToCC = kMatrixOutPort.Relations.IsChildOfKMatrixCommunicationController.Children(lpduToOutport.First()).First();
                        if (slotsStatus.ContainsKey(slotID)) // slot is already assigned
                        {
                            // Example: LPDU A in slot 5 via controller CC1 is recorded first. LPDU
                            // B in slot 5 via CC2 is reported, while B in slot 5 via CC1 passes
                            // silently.
                            if (!slotsStatus[slotID].Equals(outportToCC))
                            {
                                EFrameContentType frameCntType;
                                IObjectBase KMatrixFrameIObjectBase = kMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(kMatrixLPDUIObjectBase).First();
                                frameCntType = (EFrameContentType)kMatrixFrame.Data.FrameContentType.GetValue(KMatrixFrameIObjectBase);
                                if (frameCntType != EFrameContentType.NM && frameCntType != EFrameContentType.SIGNAL_I_PDU)
                                {
                                    m_SendMessage(MessageIDList.DSMSG_IMPORT_KMATRIX_DUPLICATE_SLOTID_ERROR, MessagePriority.Critical, this, new object[] { "slot ID: " + slotID });
                                }
                            }
                        }
                        else
                        {
                            // add slot in the slotsStatus list
                            slotsStatus.Add(slotID, outportToCC);
                        }
                    }

                    // enterdCCList collects the controllers reached by this LPDU's frames. Despite
                    // its name, isFirstLPDU marks the first qualifying frame, which is accepted
                    // because the list is still empty.
                    IList<IObjectBase> enterdCCList = new List<IObjectBase>();
                    bool isFirstLPDU = true; // has to cross check the first LPDU creation, as there is no chance to add any CC in enterdCCList

                    foreach (IObjectBase KMatrixFrameIObjectBase in kMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(kMatrixLPDUIObjectBase))
                    {
                        IEnumerable<IObjectBase> frameToOutport = kMatrixFrame.Relations.IsChildOfKMatrixOutPort.Children(KMatrixFrameIObjectBase);
                        // Frames with zero or several out ports skip the controller comparison but
                        // still go through the sync and sharing checks below.
                        if (frameToOutport.Count() == 1)
                        {
                            IObjectBase outportToCC = kMatrixOutPort.Relations.IsChildOfKMatrixCommunicationController.Children(frameToOutport.First()).First();
                            // Example: frames reaching CC1, CC1, CC2 produce one report, at the
                            // third frame. Each newly seen controller is reported once and then
                            // added to the list, so it is not reported again.
                            if (enterdCCList.Contains(outportToCC) || isFirstLPDU)
                            {

                            }
                            else
                            {
                                EFrameContentType frameCntType;
                                frameCntType = (EFrameContentType)kMatrixFrame.Data.FrameContentType.GetValue(KMatrixFrameIObjectBase);
                                if (frameCntType != EFrameContentType.NM && frameCntType != EFrameContentType.SIGNAL_I_PDU)
                                {
                                    m_SendMessage(MessageIDList.DSMSG_IMPORT_KMATRIX_DUPLICATE_SLOTID_ERROR, MessagePriority.Critical, this, new object[] { "slot ID: " + slotID + "; BC: " + baseCycle + "; CR: " + cycleRepetition });
                                }
                            }
                            if (!enterdCCList.Contains(outportToCC))
                            {
                                enterdCCList.Add(outportToCC);
                            }
                            if (isFirstLPDU)
                            {
                                isFirstLPDU = false;
                            }
                        }

                        #region Sync frame validity check
                        // A signal I-PDU frame flagged as sync or startup is fatal and stops the
                        // import.
                        if (((EFrameContentType)kMatrixFrame.Data.FrameContentType.GetValue(KMatrixFrameIObjectBase).Value) == EFrameContentType.SIGNAL_I_PDU)
                        {
                            if (kMatrixFrame.Data.IsSyncFrame.GetValue(KMatrixFrameIObjectBase).Value || kMatrixFrame.Data.IsStartUpFrame.GetValue(KMatrixFrameIObjectBase).Value)
                            {
                                m_SendMessage(MessageIDList.DSMSG_IMPORT_KMATRIX_SIGNAL_IPDU_NOT_VALID_IN_SYNC_OR_STARTUP_FRAME, MessagePriority.Error, this, new object[] { ShortNameAcc.GetValue(KMatrixFrameIObjectBase) });
                                throw new InvalidDataException();
                            }
                        }
                        // An NM or signal I-PDU frame must be the only frame under its LPDU. If
                        // the LPDU has more than one child frame, this throws on the first such
                        // frame found.
                        if (((EFrameContentType)kMatrixFrame.Data.FrameContentType.GetValue(KMatrixFrameIObjectBase).Value) == EFrameContentType.NM || ((EFrameContentType)kMatrixFrame.Data.FrameContentType.GetValue(KMatrixFrameIObjectBase).Value) == EFrameContentType.SIGNAL_I_PDU)
                        {
                            if (kMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(kMatrixLPDUIObjectBase).Count() > 1)
                            {
                                m_SendMessage(MessageIDList.DSMSG_IMPORT_KMATRIX_NM_OR_SIGNALIPDU_IN_COMMON_SLOT_ID_ERROR, MessagePriority.Error, this, new object[] { " slot ID: " + slotID + "; BC: " + baseCycle + "; CR: " + cycleRepetition });
                                throw new InvalidDataException();
                            }
                        }
                        #endregion
                    }
                    #endregion
                }

                #region Payload length validity check
                // The segment is chosen by comparing the slot ID with the cluster's static slot
                // count, not by the IsDynamicFlexRayFrame flag used above.
                if (slotID <= numberOfStaticSlot)
                {
                    // Example: with payloadLenghtStatic 8, a static LPDU may have a payload length
                    // of up to 16, and 17 fails.
                    if (LPDUPayloadLength > payloadLenghtStatic * 2)
                    {
                        // The message names the FIBEX id of the LPDU's first frame, and First()
                        // throws if the LPDU has no frame.
                        m_SendMessage(MessageIDList.DSMSG_IMPORT_KMATRIX_FRAMELENGTH_GREATER_THAN_CLUSTER_ERROR_UNBOUNDED, MessagePriority.Error, this, new object[] {FibexIdAcc.GetValue( kMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(kMatrixLPDUIObjectBase).First()) });
                        throw new InvalidDataException();
                    }
                }
                else
                {
                    // In the dynamic segment the limit is fixed at 254, whatever the cluster
                    // setting.
                    if (LPDUPayloadLength > 254)
                    {
                        m_SendMessage(MessageIDList.DSMSG_IMPORT_KMATRIX_FRAMELENGTH_DYNMSG_LENGTH_GREATER_THAN_254_WORDS_ERROR, MessagePriority.Error, this, new object[] { FibexIdAcc.GetValue( kMatrixLPDU.Relations.IsParentOfKMatrixFrame.Children(kMatrixLPDUIObjectBase).First()) });
                        throw new InvalidDataException();
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Handler to check XML validation errors with the specified XSD file
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="args">Event arguments</param>
        private void ValidationHandler(object sender, System.Xml.Schema.ValidationEventArgs args)
        {
            // Both severities send a message. Errors throw unless their text contains
            // "CAS-RX-LOW-MIN", in which case validation goes on.
            switch (args.Severity)
            {
                case System.Xml.Schema.XmlSeverityType.Error:
                    m_SendMessage(MessageIDList.DSMSG_COMMON_KMATRIX_VALIDATION_ERROR, MessagePriority.Error, this, new object[] { args.Message });
                    if (!args.Message.Contains("CAS-RX-LOW-MIN"))
                        throw new InvalidDataException();
                    else
                        break;
                case System.Xml.Schema.XmlSeverityType.Warning:
                    // Warnings are sent with Error priority and always abort validation.
                    m_SendMessage(MessageIDList.DSMSG_COMMON_KMATRIX_VALIDATION_WARNING, MessagePriority.Error, this, new object[] { args.Message });
                    throw new InvalidDataException();
            }
        }

        /// <summary>
        /// To caluclate NOV for static and dynamic slots 
        /// </summary>
        private void CalculateNumberOfCycles()
        {
            IKMatrixCluster kMatrixCluster = kMatrixEntities.Cluster;
            IKMatrixLPDU kMatrixLPDU = kMatrixEntities.LPDU;
            // The results are written back onto this first cluster node.
            IObjectBase kMatrixClusterIObjectBase = kMatrixCluster.TopNodes.First();

            uint numberOfStaticSlots = kMatrixCluster.Data.GNumberOfStaticSlots.GetValue(kMatrixClusterIObjectBase).Value;

            // The maxima start at 0, so a segment with no LPDUs gets a cycle count of 0.
            int maxCycleStaticSlot = 0;
            int currentCycleStatic = 0;

            int maxCycleDynamicSlot = 0;
            int currentCycleDynamic = 0;

            foreach (IObjectBase lpduObjectBase in kMatrixLPDU.TopNodes)
            {
                // The static/dynamic split uses the same slot ID rule as PostLPDUChecking.
                int slotId = kMatrixLPDU.Data.SlotId.GetValue(lpduObjectBase).Value;

                if (slotId <= numberOfStaticSlots) // static slot
                {
                    // Example: static LPDUs with cycle repetitions 1, 4 and 2 give
                    // maxCycleStaticSlot 4.
                    currentCycleStatic = Convert.ToInt32(kMatrixLPDU.Data.CycleRepetition.GetValue(lpduObjectBase).Value, formatProvider);
                    if (maxCycleStaticSlot < currentCycleStatic)
                    {
                        maxCycleStaticSlot = currentCycleStatic;
                    }
                }
                else
                {
                    // Dynamic-segment LPDUs are tracked separately, so a large repetition in one
                    // segment does not affect the other segment's count.
                    currentCycleDynamic = Convert.ToInt32(kMatrixLPDU.Data.CycleRepetition.GetValue(lpduObjectBase).Value, formatProvider);
                    if (maxCycleDynamicSlot < currentCycleDynamic)
                    {
                        maxCycleDynamicSlot = currentCycleDynamic;
                    }
                }
            }

            kMatrixCluster.Data.NumberOfStaticCycles.SetValue(kMatrixClusterIObjectBase, Convert.ToInt32(maxCycleStaticSlot, formatProvider));
            kMatrixCluster.Data.NumberOfDynamicCycles.SetValue(kMatrixClusterIObjectBase, Convert.ToInt32(maxCycleDynamicSlot, formatProvider));
        }
    }
}
