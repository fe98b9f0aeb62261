/*
 * Fills in FlexRay timing and configuration values that the imported description leaves empty, and
 * writes them back into the cluster, frame, subframe and communication controller entities of
 * kMatrixEntities. Cluster values are settled first because later steps read them: part lengths,
 * bit time, wakeup symbol lengths and sample clock period. Each frame then gets its per-channel
 * triggering type folded from its subframes, its sync and startup flags from its sender's key
 * slot, and its offset in the cycle. Subframe triggering types are normalized, controllers without
 * a channel are removed, and the remaining controllers get derived microtick, offset and
 * correction values. Unusable frame triggering data is reported through m_SendMessage and ends the
 * import with InvalidDataException.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using TorneTec.Hbc.Data;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
    using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using System.IO;

    internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Calculates the FlexRay parameters which are not or not accurately defined in the imported FIBEX description
        /// </summary>
        protected override void CalculateMissingParameter()
        {
            // Each entity accessor pairs a set of objects (TopNodes, Relations) with a Data
            // accessor whose GetValue and SetValue read and write one attribute of a given object;
            // they are fetched once and shared by every step below.
            IKMatrixCluster kMatrixCluster = kMatrixEntities.Cluster;
            IKMatrixClusterData kMatrixClusterData = kMatrixCluster.Data;
            IKMatrixCommunicationController kMatrixCommunicationController = kMatrixEntities.CommunicationController;
            IKMatrixCommunicationControllerData kMatrixCommunicationControllerData = kMatrixCommunicationController.Data;
            IKMatrixFrame kMatrixFrame = kMatrixEntities.Frame;
            IKMatrixFrameData kMatrixFrameData = kMatrixFrame.Data;
            IKMatrixFrameMultiplexer kMatrixFrameMultiplexer = kMatrixEntities.FrameMultiplexer;
            IKMatrixSubFrame kMatrixSubFrame = kMatrixEntities.SubFrame;

            // Running maximum of PPayloadLengthDynMax over the communication controllers. It is
            // raised in the last controller loop and written to the cluster at the very end, so it
            // stays 0 when no controller is left.
            uint maxPayloadLengthDynamic = 0x00;

            // Only the first cluster node is used for every cluster value read or written here;
            // First() throws InvalidOperationException when there is no cluster node at all.
            IObjectBase kMatrixClusterObj = kMatrixCluster.TopNodes.First();
            double gdMacrotickClusterData = Convert.ToDouble(kMatrixClusterData.GdMacrotick.GetValue(kMatrixClusterObj), this.formatProvider);
            // The explicit (uint) casts on the nullable values differ from the Convert calls: they
            // need the value to be present and throw InvalidOperationException when it is null.
            uint gdStaticSlotClusterData = (uint)kMatrixClusterData.GdStaticSlot.GetValue(kMatrixClusterObj);
            uint gNumberOfStaticSlotsClusterData = (uint)kMatrixClusterData.GNumberOfStaticSlots.GetValue(kMatrixClusterObj);
            // Static part length = number of static slots × macroticks per slot × macrotick, e.g.
            // 60 × 20 × 1.0 = 1200. The first product is taken in uint arithmetic before the
            // double multiply. The length is always overwritten, even when the import supplied
            // one.
            double staticPartLengthClusterData = Convert.ToDouble(gNumberOfStaticSlotsClusterData * gdStaticSlotClusterData * gdMacrotickClusterData, this.formatProvider);

            uint gdMinislotClusterData = (uint)kMatrixClusterData.GdMinislot.GetValue(kMatrixClusterObj);
            uint gNumberOfMinislotsClusterData = (uint)kMatrixClusterData.GNumberOfMinislots.GetValue(kMatrixClusterObj);
            // Same calculation for the dynamic part, e.g. 100 minislots × 5 macroticks × 1.0 =
            // 500; this value is also always overwritten.
            double dynamicPartLengthClusterData = Convert.ToDouble(gNumberOfMinislotsClusterData * gdMinislotClusterData * gdMacrotickClusterData, this.formatProvider);

            kMatrixClusterData.StaticPartLength.SetValue(kMatrixClusterObj, staticPartLengthClusterData);
            kMatrixClusterData.DynamicPartLength.SetValue(kMatrixClusterObj, dynamicPartLengthClusterData);

            // GdBit needed to calculate other values
            if (!kMatrixClusterData.GdBit.GetValue(kMatrixClusterObj).HasValue)
            {
                // Bit time is the reciprocal of the speed, e.g. speed 10 gives GdBit 0.1.
                double speedClusterData = Convert.ToDouble(kMatrixClusterData.Speed.GetValue(kMatrixClusterObj), this.formatProvider);
                kMatrixClusterData.GdBit.SetValue(kMatrixClusterObj, 1.0 / speedClusterData);
            }
            // Read back after the optional fill, so every later formula uses the stored value
            // whether it was imported or derived; every bit-based value below divides by it.
            double gdBitClusterData = Convert.ToDouble(kMatrixClusterData.GdBit.GetValue(kMatrixClusterObj), this.formatProvider);

            // GdCASRxLowMax needed to calculate other values
            if (!kMatrixClusterData.GdCASRxLowMax.GetValue(kMatrixClusterObj).HasValue)
            {
                // The constants below are fixed inputs of the formula and are not read from the
                // import.
                double gdTSSTransmitterClusterData = Convert.ToDouble(kMatrixClusterData.GdTSSTransmitter.GetValue(kMatrixClusterObj), this.formatProvider);
                double timeWindowConstant = Convert.ToDouble(30.0, this.formatProvider);
                double bitClockDeviationConstant = Convert.ToDouble(0.0015, this.formatProvider);
                double initializationConstant = Convert.ToDouble(40.0 / 100.0, this.formatProvider);
                // Despite its name, this variable holds the settled GdBit, not the speed.
                double speedclusterData = Convert.ToDouble(gdBitClusterData, this.formatProvider);

                double bitDuration = speedclusterData * (1.0 - bitClockDeviationConstant);
                // With GdTSSTransmitter 9 and GdBit 0.1: 2 × (9 + 30) × 1.0015 / 0.9985 ≈ 78.234,
                // plus 2 × 0.4 / (0.1 × 0.9985) ≈ 8.012, totals about 86.25, rounded up to 87.
                uint gdCASRxLowMaxClusterData = Convert.ToUInt32(Math.Ceiling(2.0 * (gdTSSTransmitterClusterData + timeWindowConstant) * (1.0 + bitClockDeviationConstant) / (1.0 - bitClockDeviationConstant) + 2.0 * initializationConstant / bitDuration));
                kMatrixClusterData.GdCASRxLowMax.SetValue(kMatrixClusterObj, gdCASRxLowMaxClusterData);
            }

            // GdWakeupSymbolTxIdle needed to calculate other values
            if (!kMatrixClusterData.GdWakeupSymbolTxIdle.GetValue(kMatrixClusterObj).HasValue)
            {
                double maximumInitializationErrorConstant = Convert.ToDouble(18.0, this.formatProvider);
                // Rounded up so the idle phase covers at least the full constant, e.g. 18 / 0.1 =
                // 180. This value, and the low phase below, must be settled before the
                // receive-side wakeup values, which read them back from the cluster.
                uint gdWakeupSymbolTxIdleClusterData = Convert.ToUInt32(Math.Ceiling(maximumInitializationErrorConstant / gdBitClusterData));
                kMatrixClusterData.GdWakeupSymbolTxIdle.SetValue(kMatrixClusterObj, gdWakeupSymbolTxIdleClusterData);
            }

            // GdWakeupSymbolTxLow needed to calculate other values
            if (!kMatrixClusterData.GdWakeupSymbolTxLow.GetValue(kMatrixClusterObj).HasValue)
            {
                double fallingEdgeTimeConstant = Convert.ToDouble(6.0, this.formatProvider);
                // With GdBit 0.1 the low phase becomes ceil(6 / 0.1) = 60 bits.
                uint gdWakeupSymbolTxLowClusterData = Convert.ToUInt32(Math.Ceiling(fallingEdgeTimeConstant / gdBitClusterData));
                kMatrixClusterData.GdWakeupSymbolTxLow.SetValue(kMatrixClusterObj, gdWakeupSymbolTxLowClusterData);
            }

            // GdWakeupSymbolRxIdle needed to calculate other values
            if (!kMatrixClusterData.GdWakeupSymbolRxIdle.GetValue(kMatrixClusterObj).HasValue)
            {
                double bitClockDeviation = Convert.ToDouble(0.0015, this.formatProvider);
                // Read back from the cluster, so a value imported for TxIdle or TxLow is used here
                // in the same way as one derived above.
                double gdWakeupSymbolTxIdleClusterData = Convert.ToDouble(kMatrixClusterData.GdWakeupSymbolTxIdle.GetValue(kMatrixClusterObj), this.formatProvider);
                double gdWakeupSymbolTxLowClusterData = Convert.ToDouble(kMatrixClusterData.GdWakeupSymbolTxLow.GetValue(kMatrixClusterObj), this.formatProvider);

                // Rounded down: with TxIdle 180 and TxLow 60, (180 × 0.9985 − 60 × 1.0015) / (2 ×
                // 1.0015) = (179.73 − 60.09) / 2.003 ≈ 59.73, stored as 59.
                uint gdWakeupSymbolRxIdleClusterData = Convert.ToUInt32(Math.Floor((gdWakeupSymbolTxIdleClusterData * (1.0 - bitClockDeviation) - gdWakeupSymbolTxLowClusterData * (1.0 + bitClockDeviation)) / (2.0 * (1.0 + bitClockDeviation))));
                kMatrixClusterData.GdWakeupSymbolRxIdle.SetValue(kMatrixClusterObj, gdWakeupSymbolRxIdleClusterData);
            }

            // GdWakeupSymbolRxLow needed to calculate other values
            if (!kMatrixClusterData.GdWakeupSymbolRxLow.GetValue(kMatrixClusterObj).HasValue)
            {
                double bitClockDeviation = Convert.ToDouble(0.0015, this.formatProvider);
                double gdWakeupSymbolTxLowClusterData = Convert.ToDouble(kMatrixClusterData.GdWakeupSymbolTxLow.GetValue(kMatrixClusterObj), this.formatProvider);
                double maximumWakeupSymbolLength = Convert.ToDouble(2.0, this.formatProvider);
                double maximumLevelChangeTime = Convert.ToDouble(0.45, this.formatProvider);
                double halfChannelIdleDetectionTime = Convert.ToDouble(0.45, this.formatProvider);

                // Bit time shortened by the clock deviation, e.g. 0.1 × 0.9985 = 0.09985.
                double bitDuration = gdBitClusterData * (1.0 - bitClockDeviation);
                // By operator precedence the rounded-up quotient is scaled by the deviation ratio
                // before it is subtracted from TxLow. With TxLow 60 and GdBit 0.1: (2 × 0.45 +
                // 0.45) / 0.09985 ≈ 13.52, ceil 14, × 0.9985 / 1.0015 ≈ 13.96, and floor(60 −
                // 13.96) = 46.
                uint gdWakeupSymbolRxLowClusterData = Convert.ToUInt32(Math.Floor(gdWakeupSymbolTxLowClusterData - Math.Ceiling((maximumWakeupSymbolLength * maximumLevelChangeTime + halfChannelIdleDetectionTime) / bitDuration) * (1.0 - bitClockDeviation) / (1.0 + bitClockDeviation)));
                kMatrixClusterData.GdWakeupSymbolRxLow.SetValue(kMatrixClusterObj, gdWakeupSymbolRxLowClusterData);
            }

            // GdWakeupSymbolRxWindow needed to calculate other values
            if (!kMatrixClusterData.GdWakeupSymbolRxWindow.GetValue(kMatrixClusterObj).HasValue)
            {
                double bitClockDeviation = Convert.ToDouble(0.0015, this.formatProvider);
                double gdWakeupSymbolTxIdleClusterData = Convert.ToDouble(kMatrixClusterData.GdWakeupSymbolTxIdle.GetValue(kMatrixClusterObj), this.formatProvider);
                double gdWakeupSymbolTxLowClusterData = Convert.ToDouble(kMatrixClusterData.GdWakeupSymbolTxLow.GetValue(kMatrixClusterObj), this.formatProvider);

                // Window spans two low phases plus one idle phase, widened by the deviation ratio:
                // (2 × 60 + 180) × 1.0015 / 0.9985 ≈ 300.9, rounded up to 301.
                uint gdWakeupSymbolRxWindowClusterData = Convert.ToUInt32(Math.Ceiling((2.0 * gdWakeupSymbolTxLowClusterData + gdWakeupSymbolTxIdleClusterData) * (1.0 + bitClockDeviation) / (1.0 - bitClockDeviation)));
                kMatrixClusterData.GdWakeupSymbolRxWindow.SetValue(kMatrixClusterObj, gdWakeupSymbolRxWindowClusterData);
            }

            // GdSampleClockPeriod
            if (!kMatrixClusterData.GdSampleClockPeriod.GetValue(kMatrixClusterObj).HasValue)
            {
                double averageNumberSamples = Convert.ToDouble(8.0, this.formatProvider);
                // The sample clock period is one eighth of the bit time, e.g. 0.1 / 8 = 0.0125.
                // PSamplesPerMicrotick in the controller loop divides by this value.
                double gdSampleClockPeriodClusterData = gdBitClusterData / averageNumberSamples;
                kMatrixClusterData.GdSampleClockPeriod.SetValue(kMatrixClusterObj, gdSampleClockPeriodClusterData);
            }

            // Calculate missing values for FrameTriggeringType, FrameTriggeringTypeCh2
            foreach (IObjectBase kMatrixFrameobj in kMatrixFrame.TopNodes)
            {
                // Channel 1 triggering is derived only when it is absent. The subframes of every
                // multiplexer under the frame are folded into a single value in enumeration order,
                // so the order of subframes can change the result.
                if (!kMatrixFrameData.FrameTriggeringType.GetValue(kMatrixFrameobj).HasValue)
                {
                    // Calculate the frame triggering of the frame depending on the frame triggerings of its subframes.
                    // Look for subframes
                    EFrameTriggeringType detectedFrameTriggeringType = EFrameTriggeringType.NotTransmitted;
                    // Records whether any subframe carried a value. This separates a frame with no
                    // subframe data at all, which is stored as NotTransmitted, from data that
                    // folds to NotTransmitted, which is an error.
                    bool bFrameTriggeringDataFound = false;
                    foreach (IObjectBase kMatrixFrameMultiplexerObj in kMatrixFrame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(kMatrixFrameobj))
                    {
                        foreach (IObjectBase kMatrixSubFrameObj in kMatrixFrameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(kMatrixFrameMultiplexerObj))
                        {
                            EFrameTriggeringType? subFrameFrameTriggeringType = kMatrixSubFrame.Data.FrameTriggeringType.GetValue(kMatrixSubFrameObj);
                            if (subFrameFrameTriggeringType != null)
                            {
                                bFrameTriggeringDataFound = true;

                                // Content and other content combine to
                                // TransmittedContentAndOtherContent in either order:
                                // SubFrameContent then SubFrameOtherContent gives
                                // TransmittedContent, then TransmittedContentAndOtherContent.
                                // SubFrameSyncFrame replaces whatever came before, and any other
                                // subframe value resets the result to NotTransmitted, from which a
                                // later subframe can raise it again.
                                switch (subFrameFrameTriggeringType)
                                {
                                    // If the subframe content will be transmitted on this channel, set frametriggering of kMatrixFrame to TransmittedContent.
                                    case EFrameTriggeringType.SubFrameContent:
                                        // Content only moves the two weaker states upward;
                                        // SyncFrame and TransmittedContentAndOtherContent stay
                                        // unchanged.
                                        if (detectedFrameTriggeringType == EFrameTriggeringType.NotTransmittedButOtherContent)
                                        {
                                            detectedFrameTriggeringType = EFrameTriggeringType.TransmittedContentAndOtherContent;
                                        }
                                        else if (detectedFrameTriggeringType == EFrameTriggeringType.NotTransmitted)
                                        {
                                            detectedFrameTriggeringType = EFrameTriggeringType.TransmittedContent;
                                        }
                                        break;
                                    // If the subframe content and other content will be transmitted, set frametriggering of kMatrixFrame to TransmittedContentAndOtherContent
                                    case EFrameTriggeringType.SubFrameContentAndOtherContent:
                                        detectedFrameTriggeringType = EFrameTriggeringType.TransmittedContentAndOtherContent;
                                        break;
                                    // If the subframe content is not transmitted but otherContent is transmitted, set frametriggering of kMatrixFrame to NotTransmittedButOtherContent
                                    case EFrameTriggeringType.SubFrameOtherContent:
                                        // Mirror of the content case: other content only upgrades
                                        // TransmittedContent or NotTransmitted and leaves every
                                        // other state as it is.
                                        if (detectedFrameTriggeringType == EFrameTriggeringType.TransmittedContent)
                                        {
                                            detectedFrameTriggeringType = EFrameTriggeringType.TransmittedContentAndOtherContent;
                                        }
                                        else if (detectedFrameTriggeringType == EFrameTriggeringType.NotTransmitted)
                                        {
                                            detectedFrameTriggeringType = EFrameTriggeringType.NotTransmittedButOtherContent;
                                        }
                                        break;
                                    // syncframes are definded correctify in fibex => skip this values and set it to the propriate frame triggering
                                    case EFrameTriggeringType.SubFrameSyncFrame:

                                        detectedFrameTriggeringType = EFrameTriggeringType.SyncFrame;
                                        break;
                                    default:
                                        detectedFrameTriggeringType = EFrameTriggeringType.NotTransmitted;
                                        break;
                                }
                            }
                        }
                    }
                    // NotTransmitted is the starting value as well as the reset value, so the flag
                    // decides which of the two cases applies.
                    if (detectedFrameTriggeringType == EFrameTriggeringType.NotTransmitted)
                    {
                        if (bFrameTriggeringDataFound == true)
                        {
                            // Subframe data exists but folded to NotTransmitted, for example
                            // because the last subframe hit the default branch. The frame's FIBEX
                            // id is reported as an error and the whole import stops.
                            m_SendMessage(MessageIDList.FrameControllingTypeDataPortsAccessFails, MessagePriority.Error, this, FibexIdAcc.GetValue(kMatrixFrameobj));
                            throw new InvalidDataException();
                        }
                    }
                    // Reached when there is no subframe data, or when the fold ended in a
                    // non-NotTransmitted state; the derived value is stored.
                    kMatrixFrameData.FrameTriggeringType.SetValue(kMatrixFrameobj, detectedFrameTriggeringType);
                }

                // On single-channel clusters the else branch forces channel 2 to NotTransmitted
                // for every frame, overwriting any imported value.
                if (isTwoChannelSystem)
                {
                    // Same fold as for channel 1, but over the subframes' FrameTriggeringTypeCh2.
                    // A change to the transition rules in one branch needs the matching change in
                    // the other.
                    if (!kMatrixFrameData.FrameTriggeringTypeCh2.GetValue(kMatrixFrameobj).HasValue)
                    {
                        // Calculate the frame triggering of the frame depending on the frame triggerings of its subframes.
                        EFrameTriggeringType detectedFrameTriggeringType = EFrameTriggeringType.NotTransmitted;
                        bool bFrameTriggeringDataFound = false;
                        foreach (IObjectBase kMatrixFrameMultiplexerObj in kMatrixFrame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(kMatrixFrameobj))
                        {
                            foreach (IObjectBase kMatrixSubFrameObj in kMatrixFrameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(kMatrixFrameMultiplexerObj))
                            {
                                EFrameTriggeringType? subFrameFrameTriggeringType = kMatrixSubFrame.Data.FrameTriggeringTypeCh2.GetValue(kMatrixSubFrameObj);
                                if (subFrameFrameTriggeringType != null)
                                {
                                    bFrameTriggeringDataFound = true;

                                    switch (kMatrixSubFrame.Data.FrameTriggeringTypeCh2.GetValue(kMatrixSubFrameObj))
                                    {
                                        // If the subframe content will be transmitted on this channel, set frametriggering of kMatrixFrame to TransmittedContent.
                                        case EFrameTriggeringType.SubFrameContent:
                                            if (detectedFrameTriggeringType == EFrameTriggeringType.NotTransmittedButOtherContent)
                                            {
                                                detectedFrameTriggeringType = EFrameTriggeringType.TransmittedContentAndOtherContent;
                                            }
                                            else if (detectedFrameTriggeringType == EFrameTriggeringType.NotTransmitted)
                                            {
                                                detectedFrameTriggeringType = EFrameTriggeringType.TransmittedContent;
                                            }
                                            break;
                                        // If the subframe content and other content will be transmitted, set frametriggering of kMatrixFrame to TransmittedContentAndOtherContent
                                        case EFrameTriggeringType.SubFrameContentAndOtherContent:
                                            detectedFrameTriggeringType = EFrameTriggeringType.TransmittedContentAndOtherContent;
                                            break;
                                        // If the subframe content is not transmitted but otherContent is transmitted, set frametriggering of kMatrixFrame to NotTransmittedButOtherContent
                                        case EFrameTriggeringType.SubFrameOtherContent:
                                            if (detectedFrameTriggeringType == EFrameTriggeringType.TransmittedContent)
                                            {
                                                detectedFrameTriggeringType = EFrameTriggeringType.TransmittedContentAndOtherContent;
                                            }
                                            else if (detectedFrameTriggeringType == EFrameTriggeringType.NotTransmitted)
                                            {
                                                detectedFrameTriggeringType = EFrameTriggeringType.NotTransmittedButOtherContent;
                                            }
                                            break;
                                        // syncframes are definded correctify in fibex => skip this values and set it to the propriate frame triggering
                                        case EFrameTriggeringType.SubFrameSyncFrame:
                                            detectedFrameTriggeringType = EFrameTriggeringType.SyncFrame;
                                            break;
                                        default:
                                            detectedFrameTriggeringType = EFrameTriggeringType.NotTransmitted;
                                            break;
                                    }
                                }
                            }
                        }
                       
                        // Same error rule as on channel 1: channel 2 data that folds to
                        // NotTransmitted stops the import after reporting the frame's FIBEX id.
                        if (detectedFrameTriggeringType == EFrameTriggeringType.NotTransmitted)
                        {
                            if (bFrameTriggeringDataFound == true)
                            {
                                m_SendMessage(MessageIDList.FrameControllingTypeDataPortsAccessFails, MessagePriority.Error, this, FibexIdAcc.GetValue(kMatrixFrameobj));
                                throw new InvalidDataException();                                
                            }
                        }
                        kMatrixFrameData.FrameTriggeringTypeCh2.SetValue(kMatrixFrameobj, detectedFrameTriggeringType);
                    }
                }
                else
                {
                    kMatrixFrameData.FrameTriggeringTypeCh2.SetValue(kMatrixFrameobj, EFrameTriggeringType.NotTransmitted);
                }

                    // Calculate missing values for IsSyncFrame, IsStartUpFrame
                    int iSlotId = Convert.ToInt32(kMatrixFrameData.SlotId.GetValue(kMatrixFrameobj), this.formatProvider);
                    // Both flags are reset to false for every frame, overwriting imported values.
                    // Only the key-slot check below can set them back to true. A missing SlotId
                    // reads as 0 through Convert.
                    kMatrixFrameData.IsSyncFrame.SetValue(kMatrixFrameobj, false);
                    kMatrixFrameData.IsStartUpFrame.SetValue(kMatrixFrameobj, false);

                    // Calculate missing value for Offset
                    if (iSlotId <= gNumberOfStaticSlotsClusterData)
                    {
                        // A static-slot frame starts (slot − 1) × macrotick × static slot length
                        // into the cycle, e.g. slot 3 with macrotick 1.0 and 20 macroticks per
                        // slot gives 40. Convert rounds the double to the nearest integer. A slot
                        // id of 0 gives a negative value, for which Convert.ToUInt32 throws
                        // OverflowException.
                        kMatrixFrameData.Offset.SetValue(kMatrixFrameobj, Convert.ToUInt32((iSlotId - 1) * gdMacrotickClusterData * gdStaticSlotClusterData, this.formatProvider));
                    }
                    else
                    {
                        // Every dynamic-slot frame gets the same offset, the static part length,
                        // which is where the dynamic segment begins.
                        kMatrixFrameData.Offset.SetValue(kMatrixFrameobj, Convert.ToUInt32(staticPartLengthClusterData, this.formatProvider));
                    }

                    // detect whether the frame is transmitted by a designated sync node on this cluster or not. 
                    var querryResult = kMatrixFrame.Relations.IsChildOfKMatrixOutPort.Children(kMatrixFrameobj);
                    // Only the first out port the frame belongs to is considered, and only that
                    // port's first controller; First() throws if that port has no controller.
                    if (querryResult.Count() > 0)
                    {
                        IObjectBase outPortController = kMatrixEntities.OutPort.Relations.IsChildOfKMatrixCommunicationController.Children(querryResult.First()).First();
                        // A controller without a key slot leaves both flags false and raises no
                        // message.
                        if (kMatrixCommunicationControllerData.PKeySlotId.GetValue(outPortController) != null)
                        {
                            int iPKeySlotId = Convert.ToInt32(kMatrixCommunicationControllerData.PKeySlotId.GetValue(outPortController), this.formatProvider);

                            if (iPKeySlotId == iSlotId)
                            {
                                // Matching slot ids mark the frame only inside the static segment,
                                // e.g. with 60 static slots and a key slot of 5 used for sync, the
                                // frame in slot 5 gets IsSyncFrame true. A matching key slot
                                // beyond the static part only raises a warning that names the
                                // controller.
                                if (iPKeySlotId <= gNumberOfStaticSlotsClusterData)
                                                        {
                                    if (Convert.ToBoolean(kMatrixCommunicationControllerData.PKeySlotUsedForSync.GetValue(outPortController), this.formatProvider))
                                                            {
                                        kMatrixFrameData.IsSyncFrame.SetValue(kMatrixFrameobj, true);
                                    }

                                    if (Convert.ToBoolean(kMatrixCommunicationControllerData.PKeySlotUsedForStartup.GetValue(outPortController), this.formatProvider))
                                                        {
                                        kMatrixFrameData.IsStartUpFrame.SetValue(kMatrixFrameobj, true);
                                    }

                                                    }
                                else
                                {
                                    m_SendMessage(MessageIDList.KeyslotOutsideStaticPart, MessagePriority.Warning, this, IdAcc.GetValue(outPortController));
                                                        }
                                                        }
                        }
                                            }
                                    else
                                    {
                        // A frame that is not linked to any out port keeps both flags false and
                        // produces a warning with its FIBEX id.
                        m_SendMessage(MessageIDList.FrameNotLinkedToCommunicationController, MessagePriority.Warning, this, FibexIdAcc.GetValue(kMatrixFrameobj));
                    }
            }

            // Normalizes each subframe's two triggering types, using the cluster's channel count
            // to decide how missing values are filled.
            foreach (IObjectBase kMatrixSubFrameObj in kMatrixSubFrame.TopNodes)
            {
                // Both values are read before any SetValue, so the second check sees the original
                // channel 1 value. (null, X) sets channel 1 to NotTransmitted, and (Y, null) sets
                // channel 2 to NotTransmitted. (null, null) sets only channel 2, and only on
                // single-channel clusters; on two-channel clusters both stay null.
                var frameTriggeringTypeCh1 = kMatrixSubFrame.Data.FrameTriggeringType.GetValue(kMatrixSubFrameObj);
                var frameTriggeringTypeCh2 = kMatrixSubFrame.Data.FrameTriggeringTypeCh2.GetValue(kMatrixSubFrameObj);

                // Idea:
                // ChannelB definded and A not allocated
                if (frameTriggeringTypeCh1 == null && frameTriggeringTypeCh2 != null)
                {
                    // the frametriggering was not defined in FIBEX
                    // set frametriggering to NotTransmitted
                    kMatrixSubFrame.Data.FrameTriggeringType.SetValue(kMatrixSubFrameObj, EFrameTriggeringType.NotTransmitted);
                }

                // Idea:
                // Not defined if is couldn't found or not aggregated to a channel
                if (frameTriggeringTypeCh2 == null)
                {
                    if (frameTriggeringTypeCh1 != null || isTwoChannelSystem == false)
                    {
                        // the frame triggering on channel B was not defined in FIBEX
                        // The Frame is not aggregated no channel B
                        // Set frame triggering on channel B to "NotTransmitted"
                        kMatrixSubFrame.Data.FrameTriggeringTypeCh2.SetValue(kMatrixSubFrameObj, EFrameTriggeringType.NotTransmitted);
                    }
                }
            }
            // Clean up dummy channel (fibex bug: duplicate nodearefs inside nodeclass during import)
            {
                // Controllers not linked to any channel are gathered first and deleted afterwards,
                // so TopNodes is not changed while it is being enumerated. This runs before the
                // next loop, so deleted controllers add nothing to the payload maximum or to the
                // derived values.
                List<IObjectBase> itemsToDelete = new List<IObjectBase>();
                foreach (IObjectBase kMatrixCommunicationControllerObj in kMatrixCommunicationController.TopNodes)
                {
                    if (kMatrixCommunicationController.Relations.IsChildOfKMatrixChannel.Children(kMatrixCommunicationControllerObj).Count() == 0)
                    {
                        itemsToDelete.Add(kMatrixCommunicationControllerObj);
                    }
                }

                foreach (IObjectBase kMatrixCommunicationControllerObj in itemsToDelete)
                {
                    kMatrixCommunicationController.Delete(kMatrixCommunicationControllerObj);
                }
            }
            {
                // Fill missing data concerning wakeup
                StringBuilder sbConcatenateChannel = new StringBuilder();
                // Within each controller the steps depend on their order, because later ones read
                // values set earlier in the same pass. PMicroPerMacroNom and PdMicrotick come
                // before PDecodingCorrection, both come before PMicroInitialOffsetA/B, and
                // PdMicrotick comes before PSamplesPerMicrotick.
                foreach (IObjectBase kMatrixCommunicationControllerObj in kMatrixCommunicationController.TopNodes)
                {
                    // Take macroInitialOffset from the cluster data if it is defined there
                    uint? gMacroInitialOffset = kMatrixClusterData.GMacroInitialOffset.GetValue(kMatrixClusterObj);
                    // A cluster-wide GMacroInitialOffset overwrites both per-channel controller
                    // values, including ones imported for the controller itself.
                    if (gMacroInitialOffset != null)
                    {
                        kMatrixCommunicationControllerData.PMacroInitialOffsetA.SetValue(kMatrixCommunicationControllerObj, gMacroInitialOffset);
                        kMatrixCommunicationControllerData.PMacroInitialOffsetB.SetValue(kMatrixCommunicationControllerObj, gMacroInitialOffset);
                    }

                    // Calculate missing Value pWakeupChannel
                    string detectedWakeupChannel = kMatrixCommunicationControllerData.PWakeupChannel.GetValue(kMatrixCommunicationControllerObj);
                    if (detectedWakeupChannel == null)
                    {
                        // The null check is made once, before this loop, so names keep being
                        // appended after the first one has been stored.
                        foreach (IObjectBase channelObj in kMatrixCommunicationController.Relations.IsChildOfKMatrixChannel.Children(kMatrixCommunicationControllerObj))
                        {
                            string channelName = kMatrixEntities.Channel.Data.FlexRayChannelName.GetValue(channelObj).ToString();
                            // The builder is cleared and reloaded with the stored value on each
                            // channel, so names accumulate: channels "A" then "B" give "A", then
                            // "AB". Contains is a substring test, so a name that already occurs
                            // inside the stored text is not appended again.
                            sbConcatenateChannel.Length = 0;
                            sbConcatenateChannel.Append(kMatrixCommunicationControllerData.PWakeupChannel.GetValue(kMatrixCommunicationControllerObj));
                            if (!sbConcatenateChannel.ToString().Contains(channelName))
                            {
                                sbConcatenateChannel.Append(channelName);
                                kMatrixCommunicationControllerData.PWakeupChannel.SetValue(kMatrixCommunicationControllerObj, sbConcatenateChannel.ToString());
                            }
                        }
                    }

                    uint? payloadLengthDynMax = kMatrixCommunicationControllerData.PPayloadLengthDynMax.GetValue(kMatrixCommunicationControllerObj);
                    // A missing PPayloadLengthDynMax converts to 0 and so never raises the
                    // maximum.
                    if (Convert.ToUInt32(payloadLengthDynMax, this.formatProvider) > maxPayloadLengthDynamic)
                    {
                        maxPayloadLengthDynamic = Convert.ToUInt32(payloadLengthDynMax, this.formatProvider);
                    }

                    // Calculate missing Value pMicroPerMacroNom
                    if (kMatrixCommunicationControllerData.PMicroPerMacroNom.GetValue(kMatrixCommunicationControllerObj) == null)
                    {
                        double pdMicrotickCommunicationControllerData = Convert.ToDouble(kMatrixCommunicationControllerData.PdMicrotick.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        // A missing nominal ratio is derived as macrotick / microtick, rounded by
                        // Convert, e.g. 1.0 / 0.025 = 40.
                        uint pMicroPerMacroNomCommunicationControllerData = Convert.ToUInt32(gdMacrotickClusterData / pdMicrotickCommunicationControllerData, this.formatProvider);
                        kMatrixCommunicationControllerData.PMicroPerMacroNom.SetValue(kMatrixCommunicationControllerObj, pMicroPerMacroNomCommunicationControllerData);
                    }
                    else
                    {
                        // When the ratio is present, the microtick is recomputed from it and
                        // overwrites any imported PdMicrotick, e.g. 1.0 / 40 = 0.025. Either way
                        // the pair is consistent for the steps below.
                        int pMicroPerMacroNom = Convert.ToInt32(kMatrixCommunicationControllerData.PMicroPerMacroNom.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        double pdMicrotick = Convert.ToDouble(gdMacrotickClusterData / pMicroPerMacroNom, this.formatProvider);
                        kMatrixCommunicationControllerData.PdMicrotick.SetValue(kMatrixCommunicationControllerObj, pdMicrotick);
                    }

                    // Calculate missing Value pExternOffsetCorrection
                    if (kMatrixCommunicationControllerData.PExternOffsetCorrection.GetValue(kMatrixCommunicationControllerObj) == null)
                    {
                        // Unset external offset and rate corrections both default to 0.
                        kMatrixCommunicationControllerData.PExternOffsetCorrection.SetValue(kMatrixCommunicationControllerObj, 0);
                    }

                    // Calculate missing Value pExternRateCorrection
                    if (kMatrixCommunicationControllerData.PExternRateCorrection.GetValue(kMatrixCommunicationControllerObj) == null)
                    {
                        kMatrixCommunicationControllerData.PExternRateCorrection.SetValue(kMatrixCommunicationControllerObj, 0);
                    }

                    // Calculate missing Value pdListenTimeout
                    if (kMatrixCommunicationControllerData.PdListenTimeout.GetValue(kMatrixCommunicationControllerObj) == null)
                    {
                        double PMicroPerCycle = Convert.ToDouble(kMatrixCommunicationControllerData.PMicroPerCycle.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        double pdMaxDrift = Convert.ToDouble(kMatrixCommunicationControllerData.PdMaxDrift.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        // Twice the sum of microticks per cycle and maximum drift, e.g. 2 ×
                        // (200000 + 601) = 401202; missing inputs count as 0.
                        uint pdListenTimeoutCommunicationControllerData = Convert.ToUInt32(((2 * (PMicroPerCycle + pdMaxDrift))), this.formatProvider);
                        kMatrixCommunicationControllerData.PdListenTimeout.SetValue(kMatrixCommunicationControllerObj, pdListenTimeoutCommunicationControllerData);
                    }

                    // Calculate missing Value pDecodingCorrection
                    if (kMatrixCommunicationControllerData.PDecodingCorrection.GetValue(kMatrixCommunicationControllerObj) == null)
                    {
                        double gdTSSTransmitterClusterData = Convert.ToDouble(kMatrixClusterData.GdTSSTransmitter.GetValue(kMatrixClusterObj), this.formatProvider);
                        double tSSPropagationDelay = Convert.ToDouble(1.0, this.formatProvider);
                        double rxMDExtraBuffering = Convert.ToDouble(2.0, this.formatProvider);
                        double tSSSampleNumber = Convert.ToDouble(8.0, this.formatProvider);
                        double rxOSHIUnMYInverse = Convert.ToDouble(5.0, this.formatProvider);
                        double busGuardianExtraBuffering = Convert.ToDouble(2.0, this.formatProvider);
                        double gdBitCluster = Convert.ToDouble(kMatrixClusterData.GdBit.GetValue(kMatrixClusterObj), this.formatProvider);

                        // Nominal sample time is one eighth of a bit, e.g. 0.1 / 8 = 0.0125, which
                        // makes the microtick 0.025 / 0.0125 = 2 samples.
                        double tSSBitDurationNom = Convert.ToDouble(gdBitCluster / tSSSampleNumber, this.formatProvider);
                        double pdMicrotickCommunicationControllerData = Convert.ToDouble(kMatrixCommunicationControllerData.PdMicrotick.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        double tSSMicrotickNom = Convert.ToDouble(pdMicrotickCommunicationControllerData / tSSBitDurationNom, this.formatProvider);

                        // With GdTSSTransmitter 9: ((9 + 1 + 0.5 × 2) × 8 + 5 + 2) / 2 = 95 / 2 =
                        // 47.5. Math.Round rounds halves to the even neighbour, which gives 48.
                        uint pDecodingCorrectionCommunicationControllerData = Convert.ToUInt32(Math.Round((((gdTSSTransmitterClusterData + tSSPropagationDelay + 0.5 * rxMDExtraBuffering) * tSSSampleNumber + rxOSHIUnMYInverse + busGuardianExtraBuffering) / tSSMicrotickNom)), this.formatProvider);
                        kMatrixCommunicationControllerData.PDecodingCorrection.SetValue(kMatrixCommunicationControllerObj, pDecodingCorrectionCommunicationControllerData);
                    }

                    // Calculate missing Value pMicroInitialOffsetA
                    if (kMatrixCommunicationControllerData.PMicroInitialOffsetA.GetValue(kMatrixCommunicationControllerObj) == null)
                    {
                        double pMicroPerMacroNom = Convert.ToDouble(kMatrixCommunicationControllerData.PMicroPerMacroNom.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        double pDecodingCorrection = Convert.ToDouble(kMatrixCommunicationControllerData.PDecodingCorrection.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        double pDelayCompensationA = Convert.ToDouble(kMatrixCommunicationControllerData.PDelayCompensationA.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);

                        // Remainder of the ratio: nominal ratio 40, decoding correction 48 and
                        // delay compensation 1 give 40 − (49 % 40) = 31. When the sum is an exact
                        // multiple of the ratio, the result is the ratio itself (40), not 0. A
                        // missing delay compensation counts as 0.
                        uint pMicroInitialOffsetACommunicationControllerData = Convert.ToUInt32(pMicroPerMacroNom - ((pDecodingCorrection + pDelayCompensationA) % pMicroPerMacroNom), this.formatProvider);
                        kMatrixCommunicationControllerData.PMicroInitialOffsetA.SetValue(kMatrixCommunicationControllerObj, pMicroInitialOffsetACommunicationControllerData);
                    }

                    // Calculate missing Value pMicroInitialOffsetB
                    if (kMatrixCommunicationControllerData.PMicroInitialOffsetB.GetValue(kMatrixCommunicationControllerObj) == null)
                    {
                        double pMicroPerMacroNom = Convert.ToDouble(kMatrixCommunicationControllerData.PMicroPerMacroNom.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        double pDecodingCorrection = Convert.ToDouble(kMatrixCommunicationControllerData.PDecodingCorrection.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        double pDelayCompensationB = Convert.ToDouble(kMatrixCommunicationControllerData.PDelayCompensationB.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);

                        // Same formula as for channel A, using PDelayCompensationB.
                        uint pMicroInitialOffsetBCommunicationControllerData = Convert.ToUInt32(pMicroPerMacroNom - ((pDecodingCorrection + pDelayCompensationB) % pMicroPerMacroNom), this.formatProvider);
                        kMatrixCommunicationControllerData.PMicroInitialOffsetB.SetValue(kMatrixCommunicationControllerObj, pMicroInitialOffsetBCommunicationControllerData);
                    }

                    // Calculate missing Value pSamplesPerMicrotick
                    if (kMatrixCommunicationControllerData.PSamplesPerMicrotick.GetValue(kMatrixCommunicationControllerObj) == null)
                    {
                        double pdMicrotick = Convert.ToDouble(kMatrixCommunicationControllerData.PdMicrotick.GetValue(kMatrixCommunicationControllerObj), this.formatProvider);
                        double gdSampleClockPeriodCluster = Convert.ToDouble(kMatrixClusterData.GdSampleClockPeriod.GetValue(kMatrixClusterObj), this.formatProvider);
                        // Samples per microtick, rounded to the nearest integer, e.g. 0.025 /
                        // 0.0125 = 2.
                        uint pSamplesPerMicrotickCommunicationControllerData = Convert.ToUInt32(Math.Round(pdMicrotick / gdSampleClockPeriodCluster));
                        kMatrixCommunicationControllerData.PSamplesPerMicrotick.SetValue(kMatrixCommunicationControllerObj, pSamplesPerMicrotickCommunicationControllerData);
                    }

                    // Calculate missing Value gNetworkManagementVectorLength
                    if (kMatrixClusterData.GNetworkManagementVectorLength.GetValue(kMatrixClusterObj) == null)
                    {
                        // 0 because there is no MC attribut to FIBEX or IfX Import for this parameter.
                        kMatrixClusterData.GNetworkManagementVectorLength.SetValue(kMatrixClusterObj, 0);
                    }
                }

                // The maximum is written unconditionally and overwrites any imported value.
                // GNetworkManagementVectorLength is filled inside the controller loop, so with no
                // controller left it stays unset and this maximum is 0.
                kMatrixClusterData.GMaxPayloadLengthDynamic.SetValue(kMatrixClusterObj, maxPayloadLengthDynamic);
            }
        }
    }
}
