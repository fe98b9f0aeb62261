/*
 * Fills in FlexRay cluster, frame and communication controller parameters that the imported
 * description leaves out, deriving them from the cluster's macrotick, slot, bit and microtick
 * timing. CalculateMissingParameter runs in a fixed order: cluster timing and wakeup values, then
 * frame offsets and sync/startup flags, then removal of controllers without a channel, then
 * per-controller values. Later steps read back values that earlier steps wrote, so reordering
 * would leave them reading nulls. Most values are set only when absent, but part lengths, frame
 * offsets, flags and microticks are overwritten. Problems are reported as warnings through
 * m_SendMessage. CalculateNumberOfCycles derives per-segment cycle counts from LPDU repetitions.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using TorneTec.Hbc.Data;
    using System.Text;
    using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
    using torneTec.FlexRayMM.MessageManager.Interfaces;

    /// <summary>
    /// Fibex 1.2 importer sub class
    /// </summary>
    partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Calculates the missing parameter.
        /// </summary>
        protected override void CalculateMissingParameter()
        {
            IKMatrixClusterData clusterData = kMatrixEntities.Cluster.Data;
            IKMatrixFrame frame = kMatrixEntities.Frame;
            IKMatrixChannel channel = kMatrixEntities.Channel;
            IKMatrixCommunicationController communicationController = kMatrixEntities.CommunicationController;
            IKMatrixOutPort port = kMatrixEntities.OutPort;
            // Running maximum of every remaining controller's PPayloadLengthDynMax; it is written
            // to the cluster's GMaxPayloadLengthDynamic after the controller loop.
            uint maxPayloadLengthDynamic = 0;
            // Only the first cluster under the root is processed, and First throws if the root has
            // none.
            IObjectBase cluster = kMatrixEntities.Root.Relations.IsParentOfKMatrixCluster.Children(Root).First();
            // The macrotick scales each slot count into the time unit used for the part lengths
            // and frame offsets below.
            double dMacroTick = Convert.ToDouble(clusterData.GdMacrotick.GetValue(cluster), formatProvider);

            //Calculation of StaticPartLength
            uint dStaticSlot = clusterData.GdStaticSlot.GetValue(cluster).Value;
            uint numberOfStaticSlots = clusterData.GNumberOfStaticSlots.GetValue(cluster).Value;
            // The static part length is slots × macroticks per slot × macrotick and is always
            // overwritten, even if the import supplied it. For example, 91 × 24 × 1.375 = 3003.
            // Frames in dynamic slots reuse this value as their offset.
            double staticPartLength = Convert.ToDouble(numberOfStaticSlots * dStaticSlot * dMacroTick, formatProvider);

            //Calculation of DynamicPartLength
            uint dMinislot = clusterData.GdMinislot.GetValue(cluster).Value;
            uint numberOfMinislots = clusterData.GNumberOfMinislots.GetValue(cluster).Value;
            // The dynamic part length is the same product built from minislots, e.g. 100 minislots
            // × 5 × 1.375 = 687.5.
            double dynamicPartLength = Convert.ToDouble(numberOfMinislots * dMinislot * dMacroTick, formatProvider);

            //Set the calculated parameter
            clusterData.StaticPartLength.SetValue(cluster, staticPartLength);
            clusterData.DynamicPartLength.SetValue(cluster, dynamicPartLength);

            //Calculation of dBit
            double? dBit = clusterData.GdBit.GetValue(cluster);
            // A missing bit duration is derived as the reciprocal of the cluster speed, so Speed 2
            // gives GdBit 0.5. A missing Speed converts to 0 and yields positive infinity.
            if (!dBit.HasValue)
            {
                double dSpeed = Convert.ToDouble(clusterData.Speed.GetValue(cluster), formatProvider);
                clusterData.GdBit.SetValue(cluster, (double)(1 / dSpeed));
            }

            // This read-back makes dBitInSeconds hold either the imported or the just-computed
            // value. Every wakeup, sample-clock and decoding calculation below depends on it.
            dBit = clusterData.GdBit.GetValue(cluster);
            double dBitInSeconds = Convert.ToDouble(dBit.Value, formatProvider);

            //Calculation of GdCASRxLowMax
            uint? gdCASRxLowMax = clusterData.GdCASRxLowMax.GetValue(cluster);
            // Computed only when absent, using clock accuracy 0.0015, action point offset 30, and
            // the bit duration as propagation delay. With GdTSSTransmitter 5 and dBit 0.5: 2 × 35
            // × 1.0015 / 0.9985 ≈ 70.21, plus 0.8 / 0.49925 ≈ 1.60, gives a ceiling of 72.
            if (!gdCASRxLowMax.HasValue)
            {
                double gdTSSTransmitter = Convert.ToDouble(clusterData.GdTSSTransmitter.GetValue(cluster), formatProvider);
                double dActionPointOffset = 30;
                double dClockAccuracy = 0.0015;
                double gdMaximumPosTransmitDuration = 0.4;
                double dMaxPropagationDelay = dBitInSeconds;
                double gdBitMinRx = dMaxPropagationDelay * (1 - dClockAccuracy);
                uint gdCASRxLowMaxComputed = Convert.ToUInt32(Math.Ceiling(((2 * (gdTSSTransmitter + dActionPointOffset) * (1 + dClockAccuracy)) / (1 - dClockAccuracy)) + (2 * gdMaximumPosTransmitDuration / gdBitMinRx)), formatProvider);
                clusterData.GdCASRxLowMax.SetValue(cluster, gdCASRxLowMaxComputed);
            }

            //Calculation of GdWakeupSymbolTxIdle 
            uint? gdWakeupSymbolTxIdle = clusterData.GdWakeupSymbolTxIdle.GetValue(cluster);
            // TxIdle is ceil(18 / dBit) and TxLow below is ceil(6 / dBit), so dBit 0.5 gives 36
            // and 12. Both must be set before the three receive-side values, which read them back
            // from the cluster.
            if (!gdWakeupSymbolTxIdle.HasValue)
            {
                double tSymWakeup = 18;
                double BitSec = dBitInSeconds;
                uint dWakeupSymbolTxIdleComputed = Convert.ToUInt32(Math.Ceiling(tSymWakeup / BitSec), formatProvider);
                clusterData.GdWakeupSymbolTxIdle.SetValue(cluster, dWakeupSymbolTxIdleComputed);
            }

            //Calculation of GdWakeupSymbolTxLow 
            uint? gdWakeupSymbolTxLow = clusterData.GdWakeupSymbolTxLow.GetValue(cluster);
            if (!gdWakeupSymbolTxLow.HasValue)
            {
                double tSymWakeupTxLow = 6;
                double BitSec = dBitInSeconds;
                uint dWakeupSymbolTxLowComputed = Convert.ToUInt32(Math.Ceiling(tSymWakeupTxLow / BitSec), formatProvider);
                clusterData.GdWakeupSymbolTxLow.SetValue(cluster, dWakeupSymbolTxLowComputed);
            }

            //Calculation of GdWakeupSymbolRxIdle 
            uint? gdWakeupSymbolRxIdle = clusterData.GdWakeupSymbolRxIdle.GetValue(cluster);
            // With TxIdle 36 and TxLow 12: (36 × 0.9985 − 12 × 1.0015) / 2.003 = 23.928 / 2.003 ≈
            // 11.95, floored to 11. If the difference were negative, Convert.ToUInt32 would throw
            // OverflowException.
            if (!gdWakeupSymbolRxIdle.HasValue)
            {
                double clockAccuracy = 0.0015;
                double wakeupSymbolTxIdle = Convert.ToDouble(clusterData.GdWakeupSymbolTxIdle.GetValue(cluster), formatProvider);
                double wakeupSymbolTxLow = Convert.ToDouble(clusterData.GdWakeupSymbolTxLow.GetValue(cluster), formatProvider);
                uint dWakeupSymbolRxIdleComputed = Convert.ToUInt32(Math.Floor(((wakeupSymbolTxIdle * (1 - clockAccuracy)) - (wakeupSymbolTxLow * (1 + clockAccuracy))) / (2 * (1 + clockAccuracy))), formatProvider);
                clusterData.GdWakeupSymbolRxIdle.SetValue(cluster, dWakeupSymbolRxIdleComputed);
            }

            //Calculation of GdWakeupSymbolRxLow 
            uint? gdWakeupSymbolRxLow = clusterData.GdWakeupSymbolRxLow.GetValue(cluster);
            // With TxLow 12 and dBit 0.5: (2 × 0.45 + 0.45) / 0.49925 ≈ 2.70, with a ceiling of 3.
            // Then 3 × 0.9985 / 1.0015 ≈ 2.99, and 12 − 2.99 = 9.01, floored to 9.
            if (!gdWakeupSymbolRxLow.HasValue)
            {
                double gdClockAccuracy = 0.0015;
                double wakeupSymbolTxLow = Convert.ToDouble(clusterData.GdWakeupSymbolTxLow.GetValue(cluster), formatProvider);
                double bitsInWUS = 2;
                double gdMaxPropagationDelay = 0.45;
                double maxSync = 0.45;                           //Assumed maximum synchronization offset or application dependent parameter
                double bitSec = dBitInSeconds;
                double gdBitMinRx = bitSec * (1 - gdClockAccuracy);
                uint dWakeupSymbolRxLow = Convert.ToUInt32(Math.Floor(wakeupSymbolTxLow - (Math.Ceiling((bitsInWUS * gdMaxPropagationDelay + maxSync) / gdBitMinRx) * (1 - gdClockAccuracy) / (1 + gdClockAccuracy))), formatProvider);
                clusterData.GdWakeupSymbolRxLow.SetValue(cluster, dWakeupSymbolRxLow);
            }

            //Calculation of GdWakeupSymbolRxWindow 
            uint? gdWakeupSymbolRxWindow = clusterData.GdWakeupSymbolRxWindow.GetValue(cluster);
            // With TxLow 12 and TxIdle 36: (24 + 36) × 1.0015 / 0.9985 ≈ 60.18, with a ceiling of
            // 61.
            if (!gdWakeupSymbolRxWindow.HasValue)
            {
                double gdClockAccuracy = 0.0015;
                double wakeupSymbolTxIdle = Convert.ToDouble(clusterData.GdWakeupSymbolTxIdle.GetValue(cluster), formatProvider);
                double wakeupSymbolTxLow = Convert.ToDouble(clusterData.GdWakeupSymbolTxLow.GetValue(cluster), formatProvider);
                uint dWakeupSymbolRxWindowComputed = Convert.ToUInt32(Math.Ceiling((2 * wakeupSymbolTxLow + wakeupSymbolTxIdle) * (1 + gdClockAccuracy) / (1 - gdClockAccuracy)), formatProvider);
                clusterData.GdWakeupSymbolRxWindow.SetValue(cluster, dWakeupSymbolRxWindowComputed);
            }

            //Calculation of GdSampleClockPeriod 
            double? gdSampleClockPeriod = clusterData.GdSampleClockPeriod.GetValue(cluster);
            // The sample clock period is one eighth of the bit duration, e.g. 0.5 / 8 = 0.0625. It
            // must be set before the controller loop, which divides each microtick by it for
            // PSamplesPerMicrotick.
            if (!gdSampleClockPeriod.HasValue)
            {
                double bitSec = dBitInSeconds;
                double numberOfSamples = 8;
                double gdSampleClockPeriodComputed = bitSec / numberOfSamples;
                clusterData.GdSampleClockPeriod.SetValue(cluster, gdSampleClockPeriodComputed);
            }

            //Calculation of CalculatedOffsetValue 
            foreach (IObjectBase node in frame.TopNodes)
            {
                int nodeSlotId = Convert.ToInt32(frame.Data.SlotId.GetValue(node), formatProvider);
                // Sync and startup flags are cleared on every frame first, so only frames matched
                // to a controller's static key slot below end up true, whatever the import said.
                frame.Data.IsSyncFrame.SetValue(node, false);
                frame.Data.IsStartUpFrame.SetValue(node, false);
                // Static-slot frames get the start of their slot, with slots counted from 1. Slot
                // 3 with macrotick 1.375 and 24 macroticks per slot gives 2 × 1.375 × 24 = 66. A
                // slot id of 0 would give a negative value, which Convert.ToUInt32 rejects with
                // OverflowException. Fractional offsets are rounded to the nearest integer.
                if (nodeSlotId <= numberOfStaticSlots)
                {
                    frame.Data.Offset.SetValue(node, Convert.ToUInt32((nodeSlotId - 1) * dMacroTick * dStaticSlot, formatProvider));
                }
                else
                {
                    // Every frame beyond the static slots gets the same offset: the static part
                    // length, which is the start of the dynamic segment.
                    frame.Data.Offset.SetValue(node, Convert.ToUInt32(staticPartLength, formatProvider));
                }
                // Only the frame's first out port and that port's first controller are consulted.
                // A frame without an out port raises a FrameNotAssociatedWithPort warning and
                // keeps both flags false.
                if (frame.Relations.IsChildOfKMatrixOutPort.Children(node).Count() > 0)
                {
                    IObjectBase portNode = frame.Relations.IsChildOfKMatrixOutPort.Children(node).First();
                    IObjectBase ccNode = port.Relations.IsChildOfKMatrixCommunicationController.Children(portNode).First();
                    uint? nPKeySlotId = communicationController.Data.PKeySlotId.GetValue(ccNode);
                    // A controller key slot marks the frame as sync and/or startup only when it
                    // equals the frame's slot and lies in the static segment. A matching key slot
                    // in the dynamic segment instead raises an ECCSlotCount warning naming the
                    // controller.
                    if (nPKeySlotId != null)
                    {
                        int cCKeySlotId = Convert.ToInt32(communicationController.Data.PKeySlotId.GetValue(ccNode), formatProvider);
                        if (cCKeySlotId == nodeSlotId)
                        {
                            if (cCKeySlotId <= numberOfStaticSlots)
                            {
                                if (Convert.ToBoolean(communicationController.Data.PKeySlotUsedForSync.GetValue(ccNode), formatProvider))
                                {
                                    frame.Data.IsSyncFrame.SetValue(node, true);
                                }
                                if (Convert.ToBoolean(communicationController.Data.PKeySlotUsedForStartup.GetValue(ccNode), formatProvider))
                                {
                                    frame.Data.IsStartUpFrame.SetValue(node, true);
                                }
                            }
                            else
                            {
                                m_SendMessage(MessageIDList.FIBEX_ECCSlotCount, MessagePriority.Warning, this, IdAcc.GetValue(ccNode));
                            }
                        }
                    }
                }
                else
                {
                    m_SendMessage(MessageIDList.FIBEX_FrameNotAssociatedWithPort, MessagePriority.Warning, this, IdAcc.GetValue(node));
                }
            }

            //Remove communication controllers without channel
            {
                // Controllers are collected first and deleted afterwards, so the set being
                // enumerated is not modified during the loop. Removing them here also keeps them
                // out of the payload maximum and every value computed in the next loop.
                List<IObjectBase> tempDeleteIObjectBase = new List<IObjectBase>();
                foreach (IObjectBase node in communicationController.TopNodes)
                {
                    if (communicationController.Relations.IsChildOfKMatrixChannel.Children(node).Count() == 0)
                    {
                        tempDeleteIObjectBase.Add(node);
                    }
                }
                foreach (IObjectBase node in tempDeleteIObjectBase)
                {
                    communicationController.Delete(node);
                }

                //Calculation of WakeupChannel and CalculatedMicroPerMacroNom and ExternOffsetCorrection and ExternRateCorrection and CalculatedListenTimeout and CalculatedDecodingCorrection and CalculatedMicroInitialOffset and gNetworkManagementVectorLength
                StringBuilder bld = new System.Text.StringBuilder();
                foreach (IObjectBase node in communicationController.TopNodes)
                {
                    //Adjust Macro Offset
                    uint? gdMacroInitialOffset_Nominal = kMatrixEntities.Cluster.Data.GMacroInitialOffset.GetValue(cluster);
                    // A cluster-wide GMacroInitialOffset, when present, overwrites both
                    // channel-specific macro initial offsets of every controller.
                    if (gdMacroInitialOffset_Nominal.HasValue)
                    {
                        communicationController.Data.PMacroInitialOffsetA.SetValue(node, gdMacroInitialOffset_Nominal);
                        communicationController.Data.PMacroInitialOffsetB.SetValue(node, gdMacroInitialOffset_Nominal);
                    }

                    // A missing wakeup channel is built by concatenating the names of the
                    // controller's channels, skipping any name already contained, so channels A
                    // then B yield "A" then "AB". The builder is reloaded from the stored value on
                    // each pass, and appending a null value adds nothing.
                    if (communicationController.Data.PWakeupChannel.GetValue(node) == null)
                    {
                        foreach (IObjectBase node1 in communicationController.Relations.IsChildOfKMatrixChannel.Children(node))
                        {
                            string channelName = (channel.Data.FlexRayChannelName.GetValue(node1)).Value.ToString();
                            bld.Length = 0;
                            bld.Append(communicationController.Data.PWakeupChannel.GetValue(node));
                            if (!bld.ToString().Contains(channelName))
                            {
                                bld.Append(channelName);
                                communicationController.Data.PWakeupChannel.SetValue(node, bld.ToString());
                            }
                        }
                    }
                    uint? ccPayloadLengthDynMax = communicationController.Data.PPayloadLengthDynMax.GetValue(node);
                    // A missing payload length converts to 0, so it never raises the maximum.
                    if (Convert.ToUInt32(ccPayloadLengthDynMax, formatProvider) > maxPayloadLengthDynamic)
                    {
                        maxPayloadLengthDynamic = Convert.ToUInt32(ccPayloadLengthDynMax, formatProvider);
                    }

                    uint? machineSpeed = communicationController.Data.PMicroPerMacroNom.GetValue(node);
                    // Micro-per-macro and microtick are kept consistent in both directions. A
                    // missing PMicroPerMacroNom becomes macrotick / microtick (1.375 / 0.03125 =
                    // 44); otherwise PdMicrotick is overwritten with macrotick /
                    // PMicroPerMacroNom. The decoding correction, initial offsets and samples per
                    // microtick read these values afterwards.
                    if (!machineSpeed.HasValue)
                    {
                        double ccdMicrotick = Convert.ToDouble(communicationController.Data.PdMicrotick.GetValue(node), formatProvider);
                        uint ccMicroPerMacroNom = Convert.ToUInt32(dMacroTick / ccdMicrotick, formatProvider);
                        communicationController.Data.PMicroPerMacroNom.SetValue(node, ccMicroPerMacroNom);
                    }
                    else
                    {
                        int ccMicroPerMacroNom = Convert.ToInt32(communicationController.Data.PMicroPerMacroNom.GetValue(node), formatProvider);
                        double ccdMicrotick = Convert.ToDouble(dMacroTick / ccMicroPerMacroNom, formatProvider);
                        communicationController.Data.PdMicrotick.SetValue(node, ccdMicrotick);
                    }

                    uint? ccExternOffsetCorrection = communicationController.Data.PExternOffsetCorrection.GetValue(node);
                    // Absent external offset and rate corrections default to 0.
                    if (!ccExternOffsetCorrection.HasValue)
                    {
                        communicationController.Data.PExternOffsetCorrection.SetValue(node, (uint)0);
                    }

                    uint? ccExternRateCorrection = communicationController.Data.PExternRateCorrection.GetValue(node);
                    if (!ccExternRateCorrection.HasValue)
                    {
                        communicationController.Data.PExternRateCorrection.SetValue(node, (uint)0);
                    }

                    //Calculating the remaining controller information
                    uint? ccdListenTimeout = communicationController.Data.PdListenTimeout.GetValue(node);
                    // A missing listen timeout is twice the sum of microticks per cycle and
                    // maximum drift, e.g. 2 × (220000 + 601) = 441202.
                    if (!ccdListenTimeout.HasValue)
                    {
                        double ccMicroPerCycle = Convert.ToDouble(communicationController.Data.PMicroPerCycle.GetValue(node), formatProvider); ;
                        double gdMaxDrift = Convert.ToDouble(communicationController.Data.PdMaxDrift.GetValue(node), formatProvider);
                        uint ccListenTimeout = Convert.ToUInt32((2 * (ccMicroPerCycle + gdMaxDrift)), formatProvider);
                        communicationController.Data.PdListenTimeout.SetValue(node, ccListenTimeout);
                    }

                    uint? ccDecodingCorrection = communicationController.Data.PDecodingCorrection.GetValue(node);
                    // Here sample2microfactor is the microtick divided by dBit / 8. With
                    // GdTSSTransmitter 5 the numerator is (5 + 1 + 1) × 8 + 5 + 2 = 63; dBit 0.5
                    // with microtick 0.0625 gives a factor of 1, so the result is 63. Math.Round
                    // rounds halves to even. This must run before the initial offsets, which read
                    // it.
                    if (!ccDecodingCorrection.HasValue)
                    {
                        double gdTSSTransmitter = Convert.ToDouble(clusterData.GdTSSTransmitter.GetValue(cluster), formatProvider);
                        double dWakeupPatternPrefix = 1;
                        double bitsOfCodingSymbol = 2;
                        double bits_to_Samples = 8;
                        double tDECODINGDELAY = 5;
                        double tCLKGLITCHFILTER = 2;
                        double gdClusterVPrepareEdge = dBitInSeconds;
                        double gdClusterVMicroPerSec = gdClusterVPrepareEdge / bits_to_Samples;
                        double dClusterVMicroPerMacroNomInSec = Convert.ToDouble(communicationController.Data.PdMicrotick.GetValue(node), formatProvider);
                        double sample2microfactor = dClusterVMicroPerMacroNomInSec / gdClusterVMicroPerSec;
                        uint ccDecodingCorrectionComputed = Convert.ToUInt32(Math.Round(((gdTSSTransmitter + dWakeupPatternPrefix + 0.5 * bitsOfCodingSymbol) * bits_to_Samples +
                                                                                tDECODINGDELAY + tCLKGLITCHFILTER) / sample2microfactor), formatProvider);
                        communicationController.Data.PDecodingCorrection.SetValue(node, ccDecodingCorrectionComputed);
                    }

                    uint? ccMicroInitialOffsetA = communicationController.Data.PMicroInitialOffsetA.GetValue(node);
                    // Because % binds tighter than -, this is micro-per-macro minus the remainder
                    // of (decoding correction + delay compensation) modulo micro-per-macro. For
                    // example, 40 − (63 + 10) % 40 = 40 − 33 = 7. For whole-number inputs the
                    // result lies in 1..micro-per-macro. Channel B below uses the same formula
                    // with its own delay compensation.
                    if (!ccMicroInitialOffsetA.HasValue)
                    {
                        double ccMicroPerMacroNom = Convert.ToDouble(communicationController.Data.PMicroPerMacroNom.GetValue(node), formatProvider);
                        double decodingCorrection = Convert.ToDouble(communicationController.Data.PDecodingCorrection.GetValue(node), formatProvider);
                        double ccDelayCompensationA = Convert.ToDouble(communicationController.Data.PDelayCompensationA.GetValue(node), formatProvider);
                        uint ccMicroInitialOffsetAComputed = Convert.ToUInt32(ccMicroPerMacroNom - (decodingCorrection + ccDelayCompensationA) % ccMicroPerMacroNom, formatProvider);
                        communicationController.Data.PMicroInitialOffsetA.SetValue(node, ccMicroInitialOffsetAComputed);
                    }

                    uint? ccMicroInitialOffsetB = communicationController.Data.PMicroInitialOffsetB.GetValue(node);
                    if (!ccMicroInitialOffsetB.HasValue)
                    {
                        double ccMicroPerMacroNom = Convert.ToDouble(communicationController.Data.PMicroPerMacroNom.GetValue(node), formatProvider);
                        double decodingCorrection = Convert.ToDouble(communicationController.Data.PDecodingCorrection.GetValue(node), formatProvider);
                        double ccDelayCompensationB = Convert.ToDouble(communicationController.Data.PDelayCompensationB.GetValue(node), formatProvider);
                        uint ccMicroInitialOffsetBComputed = Convert.ToUInt32(ccMicroPerMacroNom - (decodingCorrection + ccDelayCompensationB) % ccMicroPerMacroNom, formatProvider);
                        communicationController.Data.PMicroInitialOffsetB.SetValue(node, ccMicroInitialOffsetBComputed);
                    }

                    uint? ccSamplesPerMicrotick = communicationController.Data.PSamplesPerMicrotick.GetValue(node);
                    // Divides the microtick by the cluster's sample clock period and rounds the
                    // result, e.g. 0.0625 / 0.0625 = 1.
                    if (!ccSamplesPerMicrotick.HasValue)
                    {
                        double ccdMicrotick = Convert.ToDouble(communicationController.Data.PdMicrotick.GetValue(node), formatProvider);
                        double sampleClockPeriod = Convert.ToDouble(clusterData.GdSampleClockPeriod.GetValue(cluster), formatProvider);
                        uint ccSamplesPerMicrotickComputed = Convert.ToUInt32(Math.Round(ccdMicrotick / sampleClockPeriod));
                        communicationController.Data.PSamplesPerMicrotick.SetValue(node, ccSamplesPerMicrotickComputed);
                    }

                    // Check whether the parameter shall be defaulted. The definition of missing VFB-Features/Tags could occur in SIL. As definition of this cluster parameter is no longer handled in HIL feature package default is set in SIL.
                    uint? gNetworkManagementVectorLength = clusterData.GNetworkManagementVectorLength.GetValue(cluster);
                    // This is a cluster value even though it is tested inside the controller loop.
                    // Only the first pass can find it missing and set it to 0, and with no
                    // controllers left it stays unset.
                    if (!gNetworkManagementVectorLength.HasValue)
                    {
                        clusterData.GNetworkManagementVectorLength.SetValue(cluster, (uint)0);
                    }
                }

                //gMaxPayloadLengthDynamic
                clusterData.GMaxPayloadLengthDynamic.SetValue(cluster, maxPayloadLengthDynamic);
            }
        }

        /// <summary>
        /// Records on the cluster the largest cycle repetition found among LPDUs in static slots,
        /// and separately among those in dynamic slots. A segment with no LPDUs keeps a count of 0.
        /// Unlike CalculateMissingParameter, this takes the cluster as the first top node of the
        /// cluster collection, not the root's first child.
        /// </summary>
        private void CalculateNumberOfCycles()
        {
            IKMatrixCluster clusters = kMatrixEntities.Cluster;
            IKMatrixLPDU lpdu = kMatrixEntities.LPDU;
            IObjectBase cluster = (kMatrixEntities.Cluster.TopNodes).First();
            uint gNumberOfStaticSlots = clusters.Data.GNumberOfStaticSlots.GetValue(cluster).Value;
            int staticSlots = 0;
            int dynamicSlots = 0;
            foreach (IObjectBase node in lpdu.TopNodes)
            {
                int slotId = lpdu.Data.SlotId.GetValue(node).Value;
                int cycleRepetition = Convert.ToInt32(lpdu.Data.CycleRepetition.GetValue(node), formatProvider);
                // Slot ids up to the static slot count belong to the static segment, as in the
                // frame offsets. For example, with 91 static slots, repetitions 4 and 16 in slot
                // 10 and 2 in slot 95 give 16 static and 2 dynamic cycles.
                if (slotId <= gNumberOfStaticSlots)
                {
                    if (staticSlots < cycleRepetition)
                    {
                        staticSlots = cycleRepetition;
                    }
                }
                else
                {
                    if (dynamicSlots < cycleRepetition)
                    {
                        dynamicSlots = cycleRepetition;
                    }
                }
            }
            clusters.Data.NumberOfStaticCycles.SetValue(cluster, Convert.ToInt32(staticSlots, formatProvider));
            clusters.Data.NumberOfDynamicCycles.SetValue(cluster, Convert.ToInt32(dynamicSlots, formatProvider));
        }
    }
}
