/*
 * Maps one source PDU, its signal instances and their layout and coding data into K-matrix model
 * entities. GetSubPDU finds or creates a sub-frame entity keyed by the PDU id, the sub-PDU type
 * and the owning frame's slot and cycle values, and fills it only when it is first created. It
 * then links the sub-frame under a multiplexer and, if asked, links each signal instance to its
 * signal, the frame and the sub-frame. The layout helpers copy endianness and start bit onto an
 * element; when a value is missing or invalid they report an error message and throw
 * InvalidDataException. The compu method helpers choose a conversion type, and ExploreCompuScales
 * then checks a Linear coding's rational coefficients and either writes N0/N1 or changes the
 * coding to Formula.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;
using System.Security.Cryptography;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    #region \internal CBDIAdapter

    /// <summary>
    /// The adapter to map the CBD contents onto the data model.
    /// </summary>
    /// <remarks>This class implements interface 
    /// <see cref="torneTec.Common.BusData.Importer.Interfaces.IModelAccess"/> and hereby shows the
    /// other way round from sources model to target 
    /// <see cref="torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.IBusDataAccessSupporterBase"/>.
    /// 
    /// We use CBDI to access the FIBEX (FIBEX 1.0.x, FIBEX 2.x.x,..) instead of using interface 
    /// implementations which can access FIBEX. Alternatively these FIBEX interface implementations could be 
    /// injected as well.
    /// </remarks>
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        #region Non-public methods


        /// <summary>
        /// Gives a multiplexer element six new, empty lists: bit positions, endiannesses and
        /// lengths, each for the static and the dynamic segment. The element then starts with no
        /// segment data, and later code can add entries to these fresh lists.
        /// </summary>
        private void InitializeMultiplexerReferenceProperties(TorneTec.Hbc.Data.IObjectBase multiplexerElement, torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixFrameMultiplexerData kMatrixFrameMultiplexerDataIfc)
        {
            // A separate list instance is created for each property, so adding to one property's
            // list never changes another property's list.
            kMatrixFrameMultiplexerDataIfc.DynamicSegmentBitPositions.SetValue(multiplexerElement, new List<uint>());
            kMatrixFrameMultiplexerDataIfc.DynamicSegmentEndianesses.SetValue(multiplexerElement, new List<torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EEndianessType>());
            kMatrixFrameMultiplexerDataIfc.DynamicSegmentLengths.SetValue(multiplexerElement, new List<uint>());
            kMatrixFrameMultiplexerDataIfc.StaticSegmentBitPositions.SetValue(multiplexerElement, new List<uint>());
            kMatrixFrameMultiplexerDataIfc.StaticSegmentEndianesses.SetValue(multiplexerElement, new List<torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EEndianessType>());
            kMatrixFrameMultiplexerDataIfc.StaticSegmentLengths.SetValue(multiplexerElement, new List<uint>());
        }

        #endregion

        #region Private methods


        /// <summary>
        /// Returns the sub-frame entity for source PDU PDUId inside frame PDU and also returns its
        /// element id through elementSubPDUId. Repeated calls with the same id and frame timing
        /// reuse one entity, and only the first call fills its attributes and transmission modes.
        /// Every call makes sure the sub-frame is a child of multiplexerElement. When
        /// exploreSignalInstances is true, it also creates or reuses one signal instance entity per
        /// source signal instance and links each one to its signal, to the frame and to the
        /// sub-frame.
        /// </summary>
        private TorneTec.Hbc.Data.IObjectBase GetSubPDU(string PDUId, TorneTec.Hbc.Data.IObjectBase PDU, out string elementSubPDUId, TorneTec.Hbc.Data.IObjectBase multiplexerElement, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ESubPDUType subPDUType, bool exploreSignalInstances, IFrameTriggering sourceFrameTriggering)
        {

            torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixSubFrame kMatrixSubFrameIfc = this.kMatrixEntities.SubFrame;
            torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixFrame kMatrixFrameIfc = this.kMatrixEntities.Frame;
            torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixFrameMultiplexer kMatrixFrameMultiplexerIfc = this.kMatrixEntities.FrameMultiplexer;
            torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixSignalInstance kMatrixSignalInstanceIfc = this.kMatrixEntities.SignalInstance;
            torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixSignal kMatrixSignalIfc = this.kMatrixEntities.Signal;
            // The frame's slot id, base cycle and cycle repetition become part of the sub-frame
            // and signal instance ids, so the same source PDU placed in two frames with different
            // timing gets separate entities.
            int frameSlotId = Convert.ToInt32(kMatrixFrameIfc.Data.SlotId.GetValue(PDU));
            int frameBaseCycle = Convert.ToInt32(kMatrixFrameIfc.Data.BaseCycle.GetValue(PDU));
            int frameCycleRepetition = Convert.ToInt32(kMatrixFrameIfc.Data.CycleRepetition.GetValue(PDU));


            // A PDU id that is also a multiplexed IPDU is only reported as an error here;
            // processing continues and the id is looked up as a standard IPDU below.
            if (m_sourceDataModel.GetMultiplexedIPDU(PDUId) != null)
            {
                m_SendMessage(MessageIDList.FLXMM_IMP_MULT_IPDU_OF_FRAME, MessagePriority.Error, this, new object[] { PDUId });
            }

            TorneTec.Hbc.Data.IObjectBase elementSubPDU;

            // The source PDU is looked up before the existence check, because the signal instance
            // loop further down reads it on both the create and the reuse path.
            torneTec.Common.BusData.Model.Interfaces.IStandardIPDU sourceSubPDU = m_sourceDataModel.GetStandardIPDU(PDUId);
            // ElementSubFrameIdBuilder returns a new string from the shared builder, so later
            // builder calls do not change this id.
            elementSubPDUId = ElementSubFrameIdBuilder(PDUId, subPDUType, frameSlotId, frameBaseCycle, frameCycleRepetition);
            // The lookup key is the combined id rather than PDUId alone, so each sub-PDU type and
            // frame timing has its own entity.
            if (kMatrixSubFrameIfc.ContainsEntity(elementSubPDUId) == false)
            {
                elementSubPDU = kMatrixSubFrameIfc.Generate(elementSubPDUId);
                kMatrixSubFrameIfc.Data.FibexId.SetValue(elementSubPDU, PDUId);
                kMatrixSubFrameIfc.Data.SubPDUType.SetValue(elementSubPDU, subPDUType);

                // The trailing false is passed unchanged to ExplorePDU; this only runs when the
                // entity is new, so attributes are not re-explored when the sub-frame is reused.
                ExplorePDU(sourceSubPDU, elementSubPDU, false);

                torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixTransmissionModeDeclaration kMatrixTransmissionModeDeclarationIfc = this.kMatrixEntities.TransmissionModeDeclaration;

                // Transmission modes are created only when the model offers a transmission mode
                // declaration entity; otherwise the sub-frame gets none.
                if (kMatrixTransmissionModeDeclarationIfc != null)
                {
                    torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixTransmissionModeTiming kMatrixTransmissionModeTimingIfc = this.kMatrixEntities.TransmissionModeTiming;
                    torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixCyclicControlledTiming kMatrixCyclicControlledTimingIfc = this.kMatrixEntities.CyclicControlledTiming;
                    torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixEventControlledTiming kMatrixEventControlledTimingIfc = this.kMatrixEntities.EventControlledTiming;

                    // The sentinels -1 and NaN are kept when the triggering has no channel, the
                    // cluster is not an IFlexRayCluster, or the cluster leaves the value unset.
                    int numberOfStaticSlots = -1;
                    double extendedCycleDuration = double.NaN;
                    if (sourceFrameTriggering.Channel != null)
                    {
                        IFlexRayCluster cluster = sourceFrameTriggering.Channel.Cluster as IFlexRayCluster;
                        if (cluster != null)
                        {
                            if (cluster.GNumberOfStaticSlots_isSet)
                            {
                                numberOfStaticSlots = cluster.GNumberOfStaticSlots;
                            }
                            if (cluster.GdCycle_isSet)
                            {
                                extendedCycleDuration = cluster.GdCycle;
                            }
                        }
                    }

                    // The declaration id is derived from the sub-frame id, so it is unique to each
                    // new sub-frame, for example "P_T5_0_4_TransmissionModes".
                    string elementTransmissionModeDeclarationId = elementSubPDUId + "_TransmissionModes";
                    IObjectBase elementTransmissionModeDeclaration = kMatrixTransmissionModeDeclarationIfc.Generate(elementTransmissionModeDeclarationId);
                    kMatrixSubFrameIfc.Relations.IsParentOfKMatrixTransmissionModeDeclaration.Add(elementTransmissionModeDeclaration, elementSubPDU);

                    torneTec.Common.BusData.Model.Interfaces.ITransmissionModeTiming sourceTMTDefault = null;
                    torneTec.Common.BusData.Model.Interfaces.ITransmissionModeTiming sourceTMTTrueOnly = null;

                    // Without a source declaration, the true timing stays null and the second
                    // timing call below receives null.
                    if (sourceSubPDU.TransmissionModeDeclaration != null)
                    {
                        sourceTMTTrueOnly = sourceSubPDU.TransmissionModeDeclaration.TransmissionModeTrueTiming;
                    }

                    // All three timings are attached to the same declaration and share the cluster
                    // and frame values. They differ only in the source timing passed in and in the
                    // integer argument after the cycle repetition.
                    CreateTransmissionModeTiming(kMatrixTransmissionModeDeclarationIfc, kMatrixTransmissionModeTimingIfc, kMatrixCyclicControlledTimingIfc, kMatrixEventControlledTimingIfc,
                        sourceTMTDefault, elementTransmissionModeDeclaration, numberOfStaticSlots, extendedCycleDuration, frameSlotId, frameCycleRepetition, 0, elementSubPDUId);

                    CreateTransmissionModeTiming(kMatrixTransmissionModeDeclarationIfc, kMatrixTransmissionModeTimingIfc, kMatrixCyclicControlledTimingIfc, kMatrixEventControlledTimingIfc,
                        sourceTMTTrueOnly, elementTransmissionModeDeclaration, numberOfStaticSlots, extendedCycleDuration, frameSlotId, frameCycleRepetition, 1, elementSubPDUId);

                    CreateTransmissionModeTiming(kMatrixTransmissionModeDeclarationIfc, kMatrixTransmissionModeTimingIfc, kMatrixCyclicControlledTimingIfc, kMatrixEventControlledTimingIfc,
                        null, elementTransmissionModeDeclaration, numberOfStaticSlots, extendedCycleDuration, frameSlotId, frameCycleRepetition, 99, elementSubPDUId);

                }
            }
            else
            {
                // On reuse the stored entity is returned as it is; its FibexId, type, explored
                // data and transmission modes come from the first call.
                elementSubPDU = kMatrixSubFrameIfc.GetEntity(elementSubPDUId);
            }

            // The Contains check keeps the multiplexer from getting the same sub-frame as a child
            // twice when this method runs again for the same multiplexer.
            if (kMatrixFrameMultiplexerIfc.Relations.IsParentOfKMatrixSubFrame.Children(multiplexerElement).Contains(elementSubPDU) == false) // Performance
            {
                kMatrixFrameMultiplexerIfc.Relations.IsParentOfKMatrixSubFrame.Add(elementSubPDU, multiplexerElement);
            }

            //In ExtendedFormat Signals are organized in PDUs, we cannot use dbc.GetSignalInstanceReferences(),  loop over the PDUs to retrieve all SignalInstances
            if (exploreSignalInstances)
            {
                // Signal instances are always read from the standard IPDU, even when the sub-frame
                // entity was reused.
                IList<ISignalInstance> sourceSignalInstances = sourceSubPDU.SignalInstances;
                IObjectBase elementSignal;
                string elementSignalInstanceId;
                IObjectBase elementSignalInstance;
                string elementSignalId;
                foreach (ISignalInstance sourceSignalInstance in sourceSignalInstances)
                {
                    elementSignalInstanceId = sourceSignalInstance.ID;
                    elementSignal = GetSignal((IISignal)sourceSignalInstance.Signal);
                    // The signal instance id gets the frame timing suffix, so one source signal
                    // instance carried in several frames becomes one element per frame timing.
                    elementSignalId = ElementSignalInstanceIdBuilder(elementSignalInstanceId, frameSlotId, frameBaseCycle, frameCycleRepetition);
                    // A new signal instance is explored only once; a reused one keeps the data
                    // from its first exploration.
                    if (kMatrixSignalInstanceIfc.ContainsEntity(elementSignalId) == false)
                    {
                        elementSignalInstance = kMatrixSignalInstanceIfc.Generate(elementSignalId);
                        ExploreSignalInstance(sourceSignalInstance, elementSignalInstance);
                    }
                    else
                    {
                        elementSignalInstance = kMatrixSignalInstanceIfc.GetEntity(elementSignalId);
                    }

                    // Each of the three parent relations is checked before adding, so repeated
                    // calls leave one link per parent rather than duplicates.
                    if (kMatrixSignalIfc.Relations.IsParentOfKMatrixSignalInstance.Children(elementSignal).Contains(elementSignalInstance) == false) // Performance
                    {
                        kMatrixSignalIfc.Relations.IsParentOfKMatrixSignalInstance.Add(elementSignalInstance, elementSignal);
                    }

                    // The instance is linked to the frame PDU as well as to the sub-frame, so it
                    // can be reached from either parent.
                    if (kMatrixFrameIfc.Relations.IsParentOfKMatrixSignalInstance.Children(PDU).Contains(elementSignalInstance) == false) // Performance
                    {
                        kMatrixFrameIfc.Relations.IsParentOfKMatrixSignalInstance.Add(elementSignalInstance, PDU);
                    }

                    if (kMatrixSubFrameIfc.Relations.IsParentOfKMatrixSignalInstance.Children(elementSubPDU).Contains(elementSignalInstance) == false) // Performance
                    {
                        kMatrixSubFrameIfc.Relations.IsParentOfKMatrixSignalInstance.Add(elementSignalInstance, elementSubPDU);
                    }
                }
            }

            return elementSubPDU;
        }


        /// <summary>
        /// Builds the sub-frame id as id, underscore, sub-PDU type name, slot id, then
        /// underscore-separated base cycle and repetition. For example, id P, a type whose name is
        /// T, slot 5, base cycle 0 and repetition 4 give "P_T5_0_4". The static m_StringBld is
        /// shared with ElementFrameMultiplexerIdBuilder, and both clear it first, so only the
        /// returned string stays valid.
        /// </summary>
        private static string ElementSubFrameIdBuilder(string SubFrameId, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ESubPDUType subPDUType, int FrameSlotId, int FrameBaseCycle, int FrameCycleRepetition)
        {
            // Always good practice to clear the buffer before writing new data.            
            m_StringBld.Length = 0;
            m_StringBld.Append(SubFrameId);
            m_StringBld.Append("_");
            // Appending an enum value writes its name, with no separator before the slot id that
            // follows.
            m_StringBld.Append(subPDUType);
            m_StringBld.Append(FrameSlotId);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameBaseCycle);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameCycleRepetition);

            return m_StringBld.ToString();
        }


        /// <summary>
        /// Copies a layout onto a frame element: first the endianness, through the accessor the
        /// caller passes in, then the start bit as a UInt32 in the frame multiplexer's BitPosition.
        /// If either value is missing, a message is sent and an InvalidDataException stops the
        /// caller.
        /// </summary>
        private void ExploreLayoutDetails(LayoutStruct layout, TorneTec.Hbc.Data.IObjectBase frameElement, TorneTec.Hbc.Data.IDataAccessor<torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EEndianessType?> endianessAccessor)
        {
            torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixAbstractFrameData abstractFrameDataIfc = this.kMatrixEntities.AbstractFrame.Data;

            // Endianness is checked first, so a layout that lacks both values reports only the
            // endianness problem before it throws.
            ExploreEndianess(layout, frameElement, endianessAccessor);

            if (layout.StartBitPosition_isSet)
            {
                kMatrixEntities.FrameMultiplexer.Data.BitPosition.SetValue(frameElement, Convert.ToUInt32(layout.StartBitPosition));
            }
            else
            {
                // The message names the element by IdAcc, while the endianness errors use
                // FibexIdAcc.
                m_SendMessage(MessageIDList.FLXMM_IMP_BIT_POSITION_MISSING_FOR_MULTIPLEXER, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frameElement) });
                throw new System.IO.InvalidDataException();
            }

        }

        /// <summary>
        /// Same steps as ExploreLayoutDetails, but the start bit is stored as a UInt16 in the
        /// signal instance's BitPosition.
        /// </summary>
        private void ExploreLayoutDetails_UInt16(LayoutStruct layout, TorneTec.Hbc.Data.IObjectBase frameElement, TorneTec.Hbc.Data.IDataAccessor<torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EEndianessType?> endianessAccessor)
        {
            ExploreEndianess(layout, frameElement, endianessAccessor);

            if (layout.StartBitPosition_isSet)
            {
                // Convert.ToUInt16 throws OverflowException for values outside 0 to 65535 rather
                // than cutting them short.
                kMatrixEntities.SignalInstance.Data.BitPosition.SetValue(frameElement, Convert.ToUInt16(layout.StartBitPosition));
            }
            else
            {
                m_SendMessage(MessageIDList.FLXMM_IMP_BIT_POSITION_MISSING_FOR_MULTIPLEXER, MessagePriority.Error, this, new object[] { IdAcc.GetValue(frameElement) });
                throw new System.IO.InvalidDataException();
            }
        }

        /// <summary>
        /// Writes BigEndian or LittleEndian through the caller's accessor, so the same check serves
        /// any element type that has an endianness property. An unset endianness and any value
        /// other than the two byte orders each send their own message and throw
        /// InvalidDataException.
        /// </summary>
        private void ExploreEndianess(LayoutStruct layout, TorneTec.Hbc.Data.IObjectBase layoutedElement, TorneTec.Hbc.Data.IDataAccessor<torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EEndianessType?> endianessAccessor)
        {
            if (layout.Endianness_isSet)
            {
                if (layout.Endianness == EEndianness._BIG_ENDIAN)
                {
                    endianessAccessor.SetValue(layoutedElement, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EEndianessType.BigEndian);
                }
                else if (layout.Endianness == EEndianness._LITTLE_ENDIAN)
                {
                    endianessAccessor.SetValue(layoutedElement, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EEndianessType.LittleEndian);
                }
                else
                {
                    // This error is for an endianness that is set but is neither big nor little
                    // endian.
                    m_SendMessage(MessageIDList.FLXMM_IMP_INVALID_BYTEORDER, MessagePriority.Error, this, new object[] { FibexIdAcc.GetValue(layoutedElement) });
                    throw new System.IO.InvalidDataException();
                }
            }
            else
            {
                m_SendMessage(MessageIDList.FLXMM_IMP_ENDIANESS_MISSING, MessagePriority.Error, this, new object[] { FibexIdAcc.GetValue(layoutedElement) });
                throw new System.IO.InvalidDataException();
            }
        }


        /// <summary>
        /// Builds the multiplexer id as id_slot_base_repetition; for example Mux, 5, 0 and 4 give
        /// "Mux_5_0_4". It uses the same shared static builder as ElementSubFrameIdBuilder.
        /// </summary>
        private static string ElementFrameMultiplexerIdBuilder(string FrameMultiplexerId, int FrameSlotId, int FrameBaseCycle, int FrameCycleRepetition)
        {
            // Always good practice to clear the buffer before writing new data.            
            m_StringBld.Length = 0;
            m_StringBld.Append(FrameMultiplexerId);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameSlotId);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameBaseCycle);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameCycleRepetition);

            return m_StringBld.ToString();
        }


        /// <summary>
        /// Maps an enum compu method category to a conversion type. SCALE_LINEAR and
        /// SCALE_LINEAR_TEXTTABLE become Linear, TEXTTABLE becomes Texttable, and the table,
        /// bitfield and any unknown categories fall back to Formula.
        /// </summary>
        private static torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType ConvertCompuMethod(ECompuMethodCategory category)
        {
            switch (category)
            {
                case ECompuMethodCategory.IDENTICAL:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Identical;
                case ECompuMethodCategory.LINEAR:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Linear;
                // Linear here is what makes ExploreCompuScales check the coefficients and write
                // N0/N1 for this coding.
                case ECompuMethodCategory.SCALE_LINEAR:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Linear;
                case ECompuMethodCategory.TEXTTABLE:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Texttable;
                case ECompuMethodCategory.TAB_NOINTP:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula;
                case ECompuMethodCategory.FORMULA:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula;
                case ECompuMethodCategory.BITFIELD_TEXTTABLE:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula; //not supported
                case ECompuMethodCategory.SCALE_LINEAR_TEXTTABLE:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Linear;
                case ECompuMethodCategory.TAB_INTP:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula; // Not supported
                default:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula;
            }
        }

        /// <summary>
        /// The string-based mapping matches case-sensitively, and unknown or null categories go to
        /// default and give Formula. Unlike ConvertCompuMethod, it maps "SCALE-LINEAR" to Formula
        /// and "SCALE-LINEAR-TEXTTABLE" to ScaleLinearTexttable, so only "LINEAR" gives Linear.
        /// </summary>
        private static torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType ConvertFIBEXCompuMethod(string category)
        {
            switch (category)
            {
                case "IDENTICAL":
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Identical;
                case "LINEAR":
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Linear;
                case "SCALE-LINEAR":
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula;
                case "TEXTTABLE":
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Texttable;
                case "TAB-NOINTP":
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula;
                case "FORMULA":
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula;
                case "SCALE-LINEAR-TEXTTABLE":
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.ScaleLinearTexttable;
                default:
                    return torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula;
            }
        }

        /// <summary>
        /// Acts only when the target coding is already Linear. It checks that the chosen rational
        /// scale is an affine map, x0 + x1·v divided by one constant, and writes x0 and x1 as N0
        /// and N1. Otherwise it sends a critical message and in most failure cases switches the
        /// coding to Formula. For example, numerators [2, 0.5, 0] with denominators [4] give N0 0.5
        /// and N1 0.125.
        /// </summary>
        private void ExploreCompuScales(IList<torneTec.Common.BusData.Model.Interfaces.ICompuScale> sourceCompuScales, TorneTec.Hbc.Data.IObjectBase targetCoding)
        {
            torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixCodingData codingDataIfc = this.kMatrixEntities.Coding.Data;

            // The list must hold at least one scale, because index 0 is read before any check; an
            // empty list throws here.
            ICompuScale sourceScale = sourceCompuScales[0];

            // Picks the first scale that has numerators set; if none has them, the first scale is
            // kept and fails the numerator check below.
            foreach (ICompuScale scale in sourceCompuScales)
            {
                //If not null choose the first one
                if (scale.CompuNumerators_V_isSet)
                {
                    sourceScale = scale;
                    break;
                }
            }

            // Any other conversion type returns without a message and without changes.
            if (codingDataIfc.CodedToPhysConversionType.GetValue(targetCoding) == torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Linear)
            {
                // A non-rational Linear scale is only reported, and the conversion type stays
                // Linear.
                if (sourceScale.CompuScaleType == torneTec.Common.BusData.Model.Interfaces.ECompuScaleType.RATIONAL)
                {
                    double x1, x0;
                    //x0
                    if ((sourceScale.CompuNumerators_V_isSet == false))
                    {
                        m_SendMessage(MessageIDList.FLXMM_IMP_MISSING_NUMERATOR_PARAMS_IN_FIBEX, MessagePriority.Critical, this, new object[] { FibexIdAcc.GetValue(targetCoding) });
                        return;
                    }
                    // At least x0 and x1 are needed; with fewer than two numerators the method
                    // returns and the type stays Linear.
                    if (sourceScale.CompuNumerators_V.Length < 2)
                    {
                        m_SendMessage(MessageIDList.FLXMM_IMP_MISSING_NUMERATOR_PARAMS_IN_FIBEX, MessagePriority.Critical, this, new object[] { FibexIdAcc.GetValue(targetCoding) });
                        return;
                    }
                    else
                    {
                        // Check higher order numerator parameters are zero
                        int endValue = sourceScale.CompuNumerators_V.Length;
                        bool tryScaleLinear = true;

                        // Coefficients from index 2 on must be zero within EPSILON; for example,
                        // numerators [1, 2, 3] fail here and the coding becomes Formula.
                        for (int pos = 2; pos < endValue; ++pos)
                        {
                            double numerator = sourceScale.CompuNumerators_V[pos];
                            if (Math.Abs(numerator - 0.0) > EPSILON)
                            {
                                tryScaleLinear = false;
                                break;
                            }
                        }

                        if (tryScaleLinear)
                        {
                            x0 = sourceScale.CompuNumerators_V[0];
                            x1 = sourceScale.CompuNumerators_V[1];

                            // Without denominators, x0 and x1 are written exactly as given.
                            if (sourceScale.CompuDenominators_V_isSet)
                            {
                                int denominatorLength = sourceScale.CompuDenominators_V.Length;

                                if (denominatorLength >= 1)
                                {
                                    // Only denominator index 0 may be non-zero. For example, [2,
                                    // 1] fails this check and becomes Formula with the invalid
                                    // x0/x1 message, without returning early.
                                    for (int denomPos = 1; denomPos < denominatorLength; ++denomPos)
                                    {
                                        double denominator = sourceScale.CompuDenominators_V[denomPos];

                                        if (Math.Abs(denominator - 0.0) > EPSILON)
                                        {
                                            tryScaleLinear = false;
                                            break;
                                        }
                                    }
                                }

                                if (tryScaleLinear)
                                {
                                    // An empty denominator array skips the division and keeps x0
                                    // and x1 unchanged.
                                    if (denominatorLength > 0)
                                    {
                                        double denominator = sourceScale.CompuDenominators_V[0];

                                        // A denominator within EPSILON of 1 needs no division; any
                                        // other non-zero value scales both terms, for example [4]
                                        // turns 2 and 0.5 into 0.5 and 0.125.
                                        if (Math.Abs(denominator - 1.0) > EPSILON)
                                        {
                                            // A denominator within EPSILON of zero cannot be
                                            // divided out, so the coding becomes Formula instead
                                            // of taking infinite or NaN coefficients.
                                            if (Math.Abs(denominator - 0.0) >= EPSILON)
                                            {
                                                x0 /= denominator;
                                                x1 /= denominator;
                                            }
                                            else
                                            {
                                                // A bad KMatrix (Denominator ZERO) but MatrixFactory generated. Lets not wrongfly use scale linear
                                                tryScaleLinear = false;
                                                codingDataIfc.CodedToPhysConversionType.SetValue(targetCoding, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula);
                                                m_SendMessage(MessageIDList.FLXMM_IMP_DEN_ZERO_FLOAT_SCALE_LINEAR_CONVTYP, MessagePriority.Critical, this, new object[] { FibexIdAcc.GetValue(targetCoding) });
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    codingDataIfc.CodedToPhysConversionType.SetValue(targetCoding, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula);
                                    m_SendMessage(MessageIDList.FLXMM_IMP_INVALID_X0X1_FLOAT_SCALE_LINEAR_CONVTYP, MessagePriority.Critical, this, new object[] { FibexIdAcc.GetValue(targetCoding) });
                                }
                            }

                            // Reached with tryScaleLinear true only when every check passed; the
                            // values are formatted with m_formatProvider so their text form does
                            // not depend on the thread's culture.
                            if (tryScaleLinear)
                            {
                                codingDataIfc.N0.SetValue(targetCoding, x0.ToString(m_formatProvider));
                                codingDataIfc.N1.SetValue(targetCoding, x1.ToString(m_formatProvider));
                                return;
                            }
                        }
                        else
                        {
                            // This branch handles non-zero higher-order numerators, so the coding
                            // becomes Formula and the method stops before x0 and x1 are read.
                            codingDataIfc.CodedToPhysConversionType.SetValue(targetCoding, torneTec.FlexRayMM.FlexRayDataModel.Interfaces.ECodedToPhysConversionType.Formula);
                            m_SendMessage(MessageIDList.FLXMM_IMP_INVALID_X0X1_FLOAT_SCALE_LINEAR_CONVTYP, MessagePriority.Critical, this, new object[] { FibexIdAcc.GetValue(targetCoding) });
                            return;
                        }
                    }
                }
                else
                {
                    // The message is sent but the conversion type stays Linear, and no N0/N1 is
                    // written.
                    m_SendMessage(MessageIDList.FLXMM_IMP_COMPU_SCALE_CAT_SCL_LIN_NOT_RATIONAL, MessagePriority.Critical, this, new object[] { FibexIdAcc.GetValue(targetCoding) });
                }
            }
        }
        #endregion
    }
    #endregion
}
