/*
 * Copies properties of parsed network elements onto target objects, writing each value through a
 * SetValue accessor taken from the kMatrixEntities entity that matches the element kind. The
 * transfers are layered: the FlexRay cluster transfer calls the generic cluster transfer, which in
 * turn calls the named-element transfer. The channel, ECU and communication-controller transfers
 * start with that same named-element step. Optional source values are guarded by their _isSet
 * flags, so an unset value leaves the target's existing value untouched, while the other values
 * are converted with Convert and written without a check. Small switch helpers map source enums to
 * target enums or characters and fall back to a fixed default for any value they do not list.
 */
using System;
using System.IO;
using System.Globalization;

using TorneTec.Hbc.Data;

using torneTec.Common.BusData.Model.Interfaces;        
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// FlexRayMMAdapter Worker class.
    /// </summary>
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Writes short name, long names and descriptions onto the target; if either argument is
        /// null the method returns without writing anything or raising an error.
        /// </summary>
        private void TransferNamedElementProperties(INamedElement sourceElement, IObjectBase targetElement)
        {
            if (null != sourceElement && null != targetElement)
            {
                // All three kinds of name data are written through this one entity's Data
                // accessors, whatever concrete kind the target is.
                var entity = kMatrixEntities.AbstractNamedElement;
                var data = entity.Data;

                // The short name is written without the CanHandleEntity check that guards the long
                // names below.
                if (sourceElement.ShortName_isSet)
                {
                    data.ShortName.SetValue(targetElement, sourceElement.ShortName);
                }
                else if (sourceElement is IISignal || sourceElement is IECU || sourceElement is IStandardIPDU)
                {
                        // The message is sent before throwing because the exception itself carries
                        // no text; element kinds other than these three simply keep no short name
                        // when it is missing.
                        m_SendMessage(MessageIDList.Error, MessagePriority.Low, this, "ShortName of element is not set");
                        throw new InvalidDataException();
                }

                // Long names are copied only when the entity accepts the target, whereas
                // descriptions below are copied without that check.
                if (sourceElement.LongName_isSet && entity.CanHandleEntity(targetElement))
                {
                    // Tracks whether an explicit EN entry has been written, so an EN entry always
                    // wins over fallback entries whatever their order. Example: [FR "x", EN "y"]
                    // writes x and then overwrites it with y; [EN "y", FR "x"] writes y and then
                    // skips x.
                    var isEnLongNameSet = false;
                    foreach (var longName in sourceElement.LongName)
                    {
                        if (longName.Language_isSet)
                        {
                            // Trimming and upper-casing with a fixed culture let " en " or "En"
                            // match "EN", and stop the current culture's casing rules from
                            // changing the result.
                            var lang = longName.Language.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US"));
                            switch (lang)
                            {
                                case "EN":
                                    data.LongNameEn.SetValue(targetElement, longName.LongName);
                                    isEnLongNameSet = true;
                                    break;
                                case "DE":
                                    data.LongNameDe.SetValue(targetElement, longName.LongName);
                                    break;
                                default:
                                    // An unrecognised language fills the English slot only until a
                                    // real EN entry arrives; among several such entries before any
                                    // EN, the last one wins.
                                    if (!isEnLongNameSet)
                                    {
                                        data.LongNameEn.SetValue(targetElement, longName.LongName);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // Entries without a language tag are treated like unrecognised
                            // languages, which makes English the default slot.
                            if (!isEnLongNameSet)
                            {
                                data.LongNameEn.SetValue(targetElement, longName.LongName);
                            }
                        }
                    }
                }

                if (sourceElement.Description_isSet)
                {
                    // Same precedence scheme as the long names: explicit EN beats fallbacks, DE
                    // goes to its own slot, and the last DE entry wins.
                    var isEnDescriptionSet = false;
                    foreach (var description in sourceElement.Description)
                    {
                        if (description.Language_isSet)
                        {
                            var lang = description.Language.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US"));
                            switch (lang)
                            {
                                case "EN":
                                    data.DescriptionEn.SetValue(targetElement, description.Description);
                                    isEnDescriptionSet = true;
                                    break;
                                case "DE":
                                    data.DescriptionDe.SetValue(targetElement, description.Description);
                                    break;
                                default:
                                    if (!isEnDescriptionSet)
                                    {
                                        data.DescriptionEn.SetValue(targetElement, description.Description);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            if (!isEnDescriptionSet)
                            {
                                data.DescriptionEn.SetValue(targetElement, description.Description);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generic cluster transfer, used both for plain clusters and as the base step of the
        /// FlexRay cluster transfer.
        /// </summary>
        private void TransferClusterProperties(ICluster sourceCluster, IObjectBase targetCluster)
        {
            IKMatrixClusterData targetData = kMatrixEntities.Cluster.Data;

            TransferNamedElementProperties(sourceCluster, targetCluster);

            // Example: a source speed of 10000000 is stored as 10.0.
            targetData.Speed.SetValue(targetCluster, sourceCluster.Speed/1000000.0); // used MHz not bit/s

            // The policy is written unconditionally; an unlisted source policy becomes
            // MacrotickCount through the helper.
            targetData.BitCountingPolicy.SetValue(targetCluster, ((EBitCountingPolicyType)BitCountingPolicy(sourceCluster.BitCountingPolicy)));


            if (sourceCluster.Physical_isSet)
            {
                targetData.Physical.SetValue(targetCluster, sourceCluster.Physical);
            }
            if (sourceCluster.PhysicalVersion_isSet)
            {
                targetData.PhysicalVersion.SetValue(targetCluster, sourceCluster.PhysicalVersion);
            }
            if (sourceCluster.NumberOfCycles_isSet)
            {
                targetData.NumberOfCycles.SetValue(targetCluster, sourceCluster.NumberOfCycles);
            }
            if (sourceCluster.Medium_isSet)
            {
                // The source medium is stored in the target's PhysicalLayer field.
                targetData.PhysicalLayer.SetValue(targetCluster, sourceCluster.Medium);
            }
        }

        /// <summary>
        /// Writes FlexRay timing parameters after the generic cluster fields, all into the same
        /// Cluster entity data.
        /// </summary>
        private void TransferFlexRayClusterProperties(IFlexRayCluster sourceCluster, IObjectBase targetCluster)
        {
            IKMatrixClusterData targetData = kMatrixEntities.Cluster.Data;

            TransferClusterProperties(sourceCluster, targetCluster); // additional to TransferNamedElementProperties

            // If a source value is negative or above UInt32.MaxValue, Convert.ToUInt32 throws
            // OverflowException and the parameters that follow are not written.
            targetData.GColdStartAttempts.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GColdStartAttempts));
            // The source's GActionPointOffset is stored in the target's GdActionPointOffset field;
            // the minislot action point below is likewise stored under a name ending in Offset.
            targetData.GdActionPointOffset.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GActionPointOffset));
            targetData.GdDynamicSlotIdlePhase.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdDynamicSlotIdlePhase));
            targetData.GdMinislot.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdMinislot));
            targetData.GdMinislotActionPointOffset.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdMinislotActionPoint));
            targetData.GdNIT.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdNIT));
            if (sourceCluster.GdSampleClockPeriod_isSet)
            {
                // The sample clock period, macrotick, bit and cycle durations are kept as doubles,
                // while the other parameters become UInt32.
                targetData.GdSampleClockPeriod.SetValue(targetCluster, Convert.ToDouble(sourceCluster.GdSampleClockPeriod));
            }
            targetData.GdStaticSlot.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdStaticSlot));
            targetData.GdSymbolWindow.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdSymbolWindow));
            targetData.GdTSSTransmitter.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdTSSTransmitter));

            // The five wakeup-symbol parameters are each optional and are written only when set.
            if (sourceCluster.GdWakeupSymbolRxIdle_isSet)
            {
                targetData.GdWakeupSymbolRxIdle.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdWakeupSymbolRxIdle));
            }
            if (sourceCluster.GdWakeupSymbolRxLow_isSet)
            {
                targetData.GdWakeupSymbolRxLow.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdWakeupSymbolRxLow));
            }
            if (sourceCluster.GdWakeupSymbolRxWindow_isSet)
            {
                targetData.GdWakeupSymbolRxWindow.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdWakeupSymbolRxWindow));
            }
            if (sourceCluster.GdWakeupSymbolTxIdle_isSet)
            {
                targetData.GdWakeupSymbolTxIdle.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdWakeupSymbolTxIdle));
            }
            if (sourceCluster.GdWakeupSymbolTxLow_isSet)
            {
                targetData.GdWakeupSymbolTxLow.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdWakeupSymbolTxLow));
            }

            targetData.GListenNoise.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GListenNoise));
            targetData.GMacroPerCycle.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GMacroPerCycle));
            targetData.GdMacrotick.SetValue(targetCluster, Convert.ToDouble(sourceCluster.GdMacrotick));
            targetData.GMaxWithoutClockCorrectionFatal.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GMaxWithoutClockCorrectionFatal));
            targetData.GMaxWithoutClockCorrectionPassive.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GMaxWithoutClockCorrectionPassive));
            // The network management vector length is optional; when it is unset, the target keeps
            // whatever value it already had.
            if (sourceCluster.GNetworkManagementVectorLength_isSet)
            {
                targetData.GNetworkManagementVectorLength.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GNetworkManagementVectorLength));
            }
            targetData.GNumberOfMinislots.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GNumberOfMinislots));
            targetData.GNumberOfStaticSlots.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GNumberOfStaticSlots));
            targetData.GOffsetCorrectionStart.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GOffsetCorrectionStart));
            targetData.GPayloadLengthStatic.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GPayloadLengthStatic));
            targetData.GSyncNodeMax.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GSyncNodeMax));

            if (sourceCluster.GdCASRxLowMax_isSet)
            {
                targetData.GdCASRxLowMax.SetValue(targetCluster, Convert.ToUInt32(sourceCluster.GdCASRxLowMax));
            }
            if (sourceCluster.GdBit_isSet)
            {
                targetData.GdBit.SetValue(targetCluster, Convert.ToDouble(sourceCluster.GdBit));
            }

            // The cycle duration is written last and without a check, so it is always overwritten
            // once the method gets this far.
            targetData.GdCycle.SetValue(targetCluster, Convert.ToDouble(sourceCluster.GdCycle));
        }

        /// <summary>
        /// Copies the named-element data and then stores the channel as a single character produced
        /// by FlexRayChannelName.
        /// </summary>
        private void TransferFlexRayChannelProperties(IFlexRayChannel sourceChannel, IObjectBase targetChannel)
        {
            TransferNamedElementProperties(sourceChannel, targetChannel);
            kMatrixEntities.Channel.Data.FlexRayChannelName.SetValue(targetChannel, FlexRayChannelName(sourceChannel.ChannelName));
        }

        /// <summary>
        /// An ECU carries only named-element data; its short name is mandatory because of the IECU
        /// check in TransferNamedElementProperties.
        /// </summary>
        private void TransferECUProperties(IECU sourceECU, IObjectBase targetECU)
        {
            TransferNamedElementProperties(sourceECU, targetECU);
        }

        /// <summary>
        /// Writes controller parameters into the CommunicationController entity after the
        /// named-element data.
        /// </summary>
        private void TransferFlexRayCommunicationControllerProperties(IFlexRayCommunicationController sourceController, IObjectBase targetController)
        {
            IKMatrixCommunicationControllerData targetData = kMatrixEntities.CommunicationController.Data;

            TransferNamedElementProperties(sourceController, targetController);

            if (sourceController.PKeySlotId_isSet)
            {
                targetData.PKeySlotId.SetValue(targetController, Convert.ToUInt32(sourceController.PKeySlotId));
            }
            
            // The two key-slot flags are passed through as they are, without conversion.
            targetData.PKeySlotUsedForStartup.SetValue(targetController, sourceController.PKeySlotUsedForStartup);
            targetData.PKeySlotUsedForSync.SetValue(targetController, sourceController.PKeySlotUsedForSync);
            targetData.PPayloadLengthDynMax.SetValue(targetController, Convert.ToUInt32(sourceController.PPayloadLengthDynMax));
            targetData.PClusterDriftDamping.SetValue(targetController, Convert.ToUInt32(sourceController.PClusterDriftDamping));
            targetData.PDecodingCorrection.SetValue(targetController, Convert.ToUInt32(sourceController.PDecodingCorrection));
            
            if (sourceController.PdListenTimeout_isSet)
            {
                targetData.PdListenTimeout.SetValue(targetController, Convert.ToUInt32(sourceController.PdListenTimeout));
            }
            // When PdMaxDrift is unset, PRateCorrectionOut is used in its place; if neither is
            // set, the target's PdMaxDrift stays untouched.
            if (sourceController.PdMaxDrift_isSet)
            {
                targetData.PdMaxDrift.SetValue(targetController, Convert.ToUInt32(sourceController.PdMaxDrift));
            }
            else
            {
                if (sourceController.PRateCorrectionOut_isSet)
                {
                    targetData.PdMaxDrift.SetValue(targetController, Convert.ToUInt32(sourceController.PRateCorrectionOut));
                }
            }
            if (sourceController.PExternOffsetCorrection_isSet)
            {
                targetData.PExternOffsetCorrection.SetValue(targetController, Convert.ToUInt32(sourceController.PExternOffsetCorrection));
            }
            if (sourceController.PExternRateCorrection_isSet)
            {
                targetData.PExternRateCorrection.SetValue(targetController, Convert.ToUInt32(sourceController.PExternRateCorrection));
            }
            
            targetData.PLatestTx.SetValue(targetController, Convert.ToUInt32(sourceController.PLatestTx));
            targetData.PMicroPerCycle.SetValue(targetController, Convert.ToUInt32(sourceController.PMicroPerCycle));
            targetData.POffsetCorrectionOut.SetValue(targetController, Convert.ToUInt32(sourceController.POffsetCorrectionOut));
            // PRateCorrectionOut is still written to its own field, even when it has already been
            // used above as the value for PdMaxDrift.
            targetData.PRateCorrectionOut.SetValue(targetController, Convert.ToUInt32(sourceController.PRateCorrectionOut));
            if (sourceController.PSamplesPerMicrotick_isSet)
            {
                targetData.PSamplesPerMicrotick.SetValue(targetController, Convert.ToUInt32(sourceController.PSamplesPerMicrotick));
            }
            targetData.PDelayCompensationA.SetValue(targetController, Convert.ToUInt32(sourceController.PDelayCompensationA));
            targetData.PDelayCompensationB.SetValue(targetController, Convert.ToUInt32(sourceController.PDelayCompensationB));
            targetData.PWakeupPattern.SetValue(targetController, Convert.ToUInt32(sourceController.PWakeupPattern));
            targetData.PdAcceptedStartupRange.SetValue(targetController, Convert.ToUInt32(sourceController.PdAcceptedStartupRange));
            targetData.PMacroInitialOffsetA.SetValue(targetController, Convert.ToUInt32(sourceController.PMacroInitialOffsetA));
            targetData.PMacroInitialOffsetB.SetValue(targetController, Convert.ToUInt32(sourceController.PMacroInitialOffsetB));
            
            if (sourceController.PMicroInitialOffsetA_isSet)
            {
                targetData.PMicroInitialOffsetA.SetValue(targetController, Convert.ToUInt32(sourceController.PMicroInitialOffsetA));
            }
            if (sourceController.PMicroInitialOffsetB_isSet)
            {
                targetData.PMicroInitialOffsetB.SetValue(targetController, Convert.ToUInt32(sourceController.PMicroInitialOffsetB));
            }
            if (sourceController.PdMicrotick_isSet)
            {
                // The microtick value is passed through without conversion, unlike the
                // neighbouring integer parameters.
                targetData.PdMicrotick.SetValue(targetController, sourceController.PdMicrotick);
            }
            if (sourceController.PMicroPerMacroNom_isSet)
            {
                targetData.PMicroPerMacroNom.SetValue(targetController, Convert.ToUInt32(sourceController.PMicroPerMacroNom));
            }
        }


        /// <summary>
        /// Stores base cycle and cycle repetition as signed Int32 values; no named-element data is
        /// copied for timings.
        /// </summary>
        private void TransferASTProperties(IAbsolutelyScheduledTiming sourceTiming, IObjectBase targetTiming)
        {
            kMatrixEntities.AbsolutelyScheduledTiming.Data.BaseCycle.SetValue(targetTiming, Convert.ToInt32(sourceTiming.BaseCycle));
            kMatrixEntities.AbsolutelyScheduledTiming.Data.CycleRepetition.SetValue(targetTiming, Convert.ToInt32(sourceTiming.CycleRepetition));
        }

        /// <summary>
        /// Maps the source policy to the target enum; any value other than the two listed becomes
        /// MacrotickCount.
        /// </summary>
        private EBitCountingPolicyType BitCountingPolicy(EBitCountingPolicy sourcePolicy)
        {
            switch (sourcePolicy)
            {
                case EBitCountingPolicy.MinislotCount: return EBitCountingPolicyType.MinislotCount;
                case EBitCountingPolicy.MacrotickCount: return EBitCountingPolicyType.MacrotickCount;
                default: return EBitCountingPolicyType.MacrotickCount;
            }
        }

        /// <summary>
        /// Returns 'A' or 'B'; any unlisted channel value falls back to 'A'.
        /// </summary>
        private char FlexRayChannelName(EFlexRayChannelName channelName)
        {
            switch (channelName)
            {
                case EFlexRayChannelName.A: return 'A';
                case EFlexRayChannelName.B: return 'B';
                default: return 'A';
            }
        }
        
        /// <summary>
        /// Maps the source PDU type to a target frame content type; any unlisted value becomes
        /// Standard.
        /// </summary>
        private EFrameContentType FrameContentType(EPDUType sourceType)
        {
            switch (sourceType)
            {
                case EPDUType.STANDARD:  return EFrameContentType.Standard;
                case EPDUType.ZERO_PAYLOAD: return EFrameContentType.ZeroPayload;
                case EPDUType.NM:  return EFrameContentType.Nm;
                case EPDUType.NM_PLUS_DATA:  return EFrameContentType.NmPlusData;
                case EPDUType.FURTHER_IDENTICAL: return EFrameContentType.Identical;
                case EPDUType.STRETCHABLE: return EFrameContentType.Stretchable;
                case EPDUType.FURTHER_DIFFERENT: return EFrameContentType.Different;
                // MULTIPLEXER maps to MultiplexerContainer, whereas the static, dynamic and
                // replaceable variants below all map to Multiplex.
                case EPDUType.MULTIPLEXER: return EFrameContentType.MultiplexerContainer;

                case EPDUType.STATIC_MULTIPLEXER:
                case EPDUType.DYNAMIC_MULTIPLEXER:
                case EPDUType.REPLACEABLE_MULTIPLEXER: return EFrameContentType.Multiplex; 
                default: return EFrameContentType.Standard;
            }
        }
    }       
}
