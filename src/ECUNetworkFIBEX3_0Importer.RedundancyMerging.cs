/*
 * Merges channel-duplicated elements of the imported ECU network model, and provides helpers for
 * bit layout and value checks. MergeRedundantPDUs folds a source PDU into a destination PDU in
 * three steps. First it renames or merges the source's multiplexer sub-PDUs, its multiplexers and
 * its signal group signal instances through GetCorrectId. Then it reconnects the source's links to
 * the destination, and finally it copies timing parameters. Every change goes through the shared
 * m_ECUNetworkData model and addresses elements by id. The other members test bit ranges for
 * overlap, remove a signal with its instances and unused coding, check that a literal fits a coded
 * data type and bit length, and derive a coded invalid value from a physical one.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    #region Using Directives

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml.Xsl;

    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;

    #endregion

    partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        #region Methods

        // copy all needed paramters from 
        //  source PDU to destination PDU to complete timing characteristics
        void CopyTimingParameters(IElement SourceSubPDU, IElement DestinationSubPDU, string ChannelId)
        {
            string channelQualifier;

            // ChB parameters are stored under names ending in "Ch2". Any other channel id,
            // including null, uses the bare names, so ChA and unrecognised ids both copy the same
            // unsuffixed set.
            if (ChannelId == "ChB")
            {
                channelQualifier = "Ch2";
            }
            else
            {
                channelQualifier = "";
            }

            // Each parameter is copied under the same qualified name on both sides. Every one of
            // the eight names must exist on both elements, because the result of GetParameter is
            // dereferenced without a check.
            DestinationSubPDU.GetParameter("FrameTriggeringType" + channelQualifier).Value = SourceSubPDU.GetParameter("FrameTriggeringType" + channelQualifier).Value;
            DestinationSubPDU.GetParameter("DebounceTimeRange" + channelQualifier).Value = SourceSubPDU.GetParameter("DebounceTimeRange" + channelQualifier).Value;
            DestinationSubPDU.GetParameter("RepeatingTimeRange" + channelQualifier).Value = SourceSubPDU.GetParameter("RepeatingTimeRange" + channelQualifier).Value;
            DestinationSubPDU.GetParameter("FrameTriggeringId" + channelQualifier).Value = SourceSubPDU.GetParameter("FrameTriggeringId" + channelQualifier).Value;
            DestinationSubPDU.GetParameter("DebounceTimeRangeToleranceMinValue"+ channelQualifier).Value = SourceSubPDU.GetParameter("DebounceTimeRangeToleranceMinValue" + channelQualifier).Value;
            DestinationSubPDU.GetParameter("DebounceTimeRangeToleranceMaxValue" + channelQualifier).Value = SourceSubPDU.GetParameter("DebounceTimeRangeToleranceMaxValue" + channelQualifier).Value;
            DestinationSubPDU.GetParameter("RepeatingTimeRangeToleranceMinValue" + channelQualifier).Value = SourceSubPDU.GetParameter("RepeatingTimeRangeToleranceMinValue" + channelQualifier).Value;
            DestinationSubPDU.GetParameter("RepeatingTimeRangeToleranceMaxValue" + channelQualifier).Value = SourceSubPDU.GetParameter("RepeatingTimeRangeToleranceMaxValue" + channelQualifier).Value;
        }

        /// <summary>
        /// Gives the destination multiplexer the source's PDU parents and SUB_PDU children. Links
        /// the destination already has are skipped, so no connection is made twice. The source
        /// keeps its own links; RemoveChQualifierFromAllChildrensOfPDU deletes it right after this
        /// call.
        /// </summary>
        void MergeRedundantFrameMultiplexer(string DestinationPDUId, string SourcePDUId, string ChannelId)
        {
            // Both ids must resolve to elements, since GetElement's result is cast and used
            // without a null check.
            IElement destinationPDU = (IElement)(m_ECUNetworkData.GetElement(DestinationPDUId));
            IElement sourcePDU = (IElement)(m_ECUNetworkData.GetElement(SourcePDUId));

            //move SourcePDU parents to destination PDU
            foreach (IElement parent in sourcePDU.GetParents(EElementType.PDU))
            {
                // A PDU that already contains the destination is not connected again, so a parent
                // shared by both multiplexers keeps a single link.
                if (!destinationPDU.GetParents(EElementType.PDU).Contains(parent))
                {
                    m_ECUNetworkData.ConnectElements(parent.Id, destinationPDU.Id);
                }
            }

            //move SourcepDU childs to destination PDU
            foreach (IElement child in sourcePDU.GetChildren(EElementType.SUB_PDU))
            {
                // Same rule for children: a sub-PDU already under the destination, for example one
                // renamed or merged earlier, is not linked a second time.
                if (!destinationPDU.GetChildren(EElementType.SUB_PDU).Contains(child))
                {
                    m_ECUNetworkData.ConnectElements(destinationPDU.Id, child.Id);
                }
            }
        }

        /// <summary>
        /// Hands every parent of the source signal group signal instance to the destination
        /// instance across five parent kinds: signal group signal, PDU, sub-PDU, frame and NM
        /// frame. Each kind is filtered with Contains, so after the source is deleted the surviving
        /// instance holds the union of both sets of links without duplicates.
        /// </summary>
        void MergeRedundantSignalInstances(string DestinationPDUId, string SourcePDUId, string ChannelId)
        {
            IElement destinationPDU = (IElement)(m_ECUNetworkData.GetElement(DestinationPDUId));
            IElement sourcePDU = (IElement)(m_ECUNetworkData.GetElement(SourcePDUId));

            //move SourcePDU Signal from parent to destination
            foreach (IElement parent in sourcePDU.GetParents(EElementType.SIGNAL_GROUP_SIGNAL))
            {
                // Parents are looked up by kind, so a parent of any kind other than these five is
                // not carried over to the destination.
                if (!destinationPDU.GetParents(EElementType.SIGNAL_GROUP_SIGNAL).Contains(parent))
                {
                    m_ECUNetworkData.ConnectElements(parent.Id, destinationPDU.Id);
                }
            }

            //move SourcePDU PDU from parent to destionation
            foreach (IElement parent in sourcePDU.GetParents(EElementType.PDU))
            {
                if (!destinationPDU.GetParents(EElementType.PDU).Contains(parent))
                {
                    m_ECUNetworkData.ConnectElements(parent.Id, destinationPDU.Id);
                }
            }

            //move SourcePDU SUBPDU from parent to destionation
            foreach (IElement parent in sourcePDU.GetParents(EElementType.SUB_PDU))
            {
                if (!destinationPDU.GetParents(EElementType.SUB_PDU).Contains(parent))
                {
                    m_ECUNetworkData.ConnectElements(parent.Id, destinationPDU.Id);
                }
            }
            //move SourcePDU Frame from parent to destination
            foreach (IElement parent in sourcePDU.GetParents(EElementType.FRAME))
            {
                if (!destinationPDU.GetParents(EElementType.FRAME).Contains(parent))
                {
                    m_ECUNetworkData.ConnectElements(parent.Id, destinationPDU.Id);
                }
            }

            //move SourcePDU NMFrame from parent to destination
            foreach (IElement parent in sourcePDU.GetParents(EElementType.N_M_FRAME))
            {
                if (!destinationPDU.GetParents(EElementType.N_M_FRAME).Contains(parent))
                {
                    m_ECUNetworkData.ConnectElements(parent.Id, destinationPDU.Id);
                }
            }
        }

        /// <summary>
        /// Folds the source PDU into the destination by id. It cleans the source's child ids first,
        /// then adds the source's links to the destination, then copies timing parameters, where
        /// ChannelId "ChB" selects the Ch2-suffixed set. The source PDU itself is neither deleted
        /// nor disconnected here.
        /// </summary>
        void MergeRedundantPDUs(string DestinationPDUId, string SourcePDUId, string ChannelId)
        {
            IElement destinationPDU = (IElement)(m_ECUNetworkData.GetElement(DestinationPDUId));
            IElement sourcePDU = (IElement)(m_ECUNetworkData.GetElement(SourcePDUId));

            //remove ChannelQualifier (Ch1/Ch2) from all Signals so that no mulltiple entries occur, if a PDU is found allready contained
            RemoveChQualifierFromAllChildrensOfPDU(sourcePDU);

            //move SourcePDU SignalIntance from child to destination
            foreach (IElement Child in sourcePDU.GetChildren(EElementType.SIGNAL_INSTANCE))
            {
                // Signal instances, ECUs, frames and NM frames are connected without checking for
                // an existing link. Only PDU instance parents are filtered with Contains.
                m_ECUNetworkData.ConnectElements(DestinationPDUId, Child.Id);
            }

            //move SourcePDU PDUInstance from parent to destination
            foreach (IElement parent in sourcePDU.GetParents(EElementType.PDU_INSTANCE))
            {
                // A PDU instance that already points to the destination is skipped, so each PDU
                // instance links to the destination once.
                if (!destinationPDU.GetParents(EElementType.PDU_INSTANCE).Contains(parent))
                {
                    m_ECUNetworkData.ConnectElements(parent.Id, DestinationPDUId);
                }
            }

            //move SourcePDU ECU from parent to destination
            foreach (IElement parent in sourcePDU.GetParents(EElementType.ECU))
            {
                m_ECUNetworkData.ConnectElements(parent.Id, DestinationPDUId);
            }

            //move SourcePDU Frame from parent to destination
            foreach (IElement parent in sourcePDU.GetParents(EElementType.FRAME))
            {
                m_ECUNetworkData.ConnectElements(parent.Id, DestinationPDUId);
            }

            //move SourcePDU NMFrame from parent to destination
            foreach (IElement parent in sourcePDU.GetParents(EElementType.N_M_FRAME))
            {
                m_ECUNetworkData.ConnectElements(parent.Id, DestinationPDUId);
            }

            // copy all needed timing parameters to complete
            CopyTimingParameters(sourcePDU, destinationPDU, ChannelId);
        }

        // removes all Ch1/Ch2 qualifiers from all Signal instances so that no
        // ambiiguity is created by copying SignalInstances with diffrent qualifier
        void RemoveChQualifierFromAllChildrensOfPDU(IElement SourcePDU)
        {
            // One id list serves three passes and is cleared before each: the sub-PDUs of each
            // multiplexer, then the multiplexers, then signal group signal instances. Ids are
            // captured first, so renames and deletions start only after the children have been
            // enumerated.
            IList<String> SubPDUIds = new List<String>();
            //iterate the multiplexers to get their SubPDUs
            foreach (IElement Multiplexer in SourcePDU.GetChildren(EElementType.MULTIPLEXER))
            {
                // Cleared per multiplexer, so each inner loop handles only the sub-PDUs of the
                // current multiplexer.
                SubPDUIds.Clear();
                foreach (IElement SubPDU in Multiplexer.GetChildren(EElementType.SUB_PDU))
                {
                    SubPDUIds.Add(SubPDU.Id);
                }

                foreach (string SubPDUId in SubPDUIds)
                {
                    string ChannelQualifier;
                    // GetCorrectId supplies the target id and, through ChannelQualifier, the value
                    // passed to the merge as its channel id.
                    string CorrectSubPDUId = GetCorrectId(SubPDUId, out ChannelQualifier);

                    // If no element holds the target id yet, the element is simply renamed and
                    // keeps all its links. Otherwise its links are merged into the existing
                    // element and it is deleted, so the earlier element is the one that survives.
                    if (!m_ECUNetworkData.ContainsElement(CorrectSubPDUId))
                    {
                        m_ECUNetworkData.ChangeElementId(SubPDUId, CorrectSubPDUId);
                        continue;
                    }
                    // The existing element is the merge destination and the qualified one the
                    // source. The source is deleted only after the merge has copied its links.
                    MergeRedundantSubPDUs(CorrectSubPDUId, SubPDUId, ChannelQualifier);
                    m_ECUNetworkData.DeleteElement(SubPDUId);
                }
            }

            // Multiplexers are processed after their sub-PDUs, so a multiplexer merged here hands
            // over children that already have their final ids.
            SubPDUIds.Clear();
            //iterate the multiplexers
            foreach (IElement FrameMUX in SourcePDU.GetChildren(EElementType.MULTIPLEXER))
            {
                SubPDUIds.Add(FrameMUX.Id);
            }

            foreach (string SubPDUId in SubPDUIds)
            {
                string ChannelQualifier;
                string CorrectSubPDUId = GetCorrectId(SubPDUId, out ChannelQualifier);

                if (!m_ECUNetworkData.ContainsElement(CorrectSubPDUId))
                {
                    m_ECUNetworkData.ChangeElementId(SubPDUId, CorrectSubPDUId);
                    continue;
                }
                // MergeRedundantFrameMultiplexer moves PDU parents and sub-PDU children onto the
                // existing multiplexer before the duplicate is deleted.
                MergeRedundantFrameMultiplexer(CorrectSubPDUId, SubPDUId, ChannelQualifier);
                m_ECUNetworkData.DeleteElement(SubPDUId);
            }

            // The third pass handles signal group signal instances directly under the PDU, using
            // the same rename-or-merge rule with MergeRedundantSignalInstances.
            SubPDUIds.Clear();
            //iterate the signal instances
            foreach (IElement SignalInstance in SourcePDU.GetChildren(EElementType.SIGNAL_GROUP_SIGNAL_INSTANCE))
            {
                SubPDUIds.Add(SignalInstance.Id);
            }

            foreach (string SubPDUId in SubPDUIds)
            {
                string ChannelQualifier;
                string CorrectSubPDUId = GetCorrectId(SubPDUId, out ChannelQualifier);

                if (!m_ECUNetworkData.ContainsElement(CorrectSubPDUId))
                {
                    m_ECUNetworkData.ChangeElementId(SubPDUId, CorrectSubPDUId);
                    continue;
                }
                MergeRedundantSignalInstances(CorrectSubPDUId, SubPDUId, ChannelQualifier);
                m_ECUNetworkData.DeleteElement(SubPDUId);
            }

            SubPDUIds.Clear();
        }

        // compares 2 signals to check whether they overlap
        bool CompareSignalsOverlaping(IElementSuperUser signal1, IElementSuperUser signal2)
        {
            // Treats each element as the bit range [start, start + length), after moving Motorola
            // start bits into Intel numbering. It reports overlap when the range that starts lower
            // reaches past the other's start. Example: starts 8 and 12 with lengths 8 and 4 give 8
            // + 8 = 16 > 12, so they overlap. With the second start at 16, 16 > 16 is false, so
            // touching ranges do not overlap.
            uint Signal1SbpBitPos;
            uint Signal2SbpBitPos;

            // Length stays 0 for any element type other than signal group signal instance or
            // multiplexer, so such an element never reaches past another range's start itself.
            uint Signal1Length = 0;
            uint Signal2Length = 0;
            EEndianessType Signal1Endianness;
            EEndianessType Signal2Endianness;
            Signal1SbpBitPos = Convert.ToUInt32(signal1.GetParameter("BitPosition").Value, m_formatProvider);

            if (signal1.Type == EElementType.SIGNAL_GROUP_SIGNAL_INSTANCE)
            {
                // A signal group signal instance takes its length from CodedBitLength on the
                // coding of its first signal group signal parent. Both the parent list and the
                // coding list must be non-empty.
                Signal1Length = Convert.ToUInt32(signal1.GetParents(EElementType.SIGNAL_GROUP_SIGNAL)[0].GetChildren(EElementType.CODING)[0].GetParameter("CodedBitLength").Value, m_formatProvider);
            }
            else if (signal1.Type == EElementType.MULTIPLEXER)
            {
                // A multiplexer carries its own Length parameter.
                Signal1Length = Convert.ToUInt32(signal1.GetParameter("Length").Value, m_formatProvider);
            }

            Signal2SbpBitPos = Convert.ToUInt32(signal2.GetParameter("BitPosition").Value, m_formatProvider);

            if (signal2.Type == EElementType.SIGNAL_GROUP_SIGNAL_INSTANCE)
            {
                Signal2Length = Convert.ToUInt32(signal2.GetParents(EElementType.SIGNAL_GROUP_SIGNAL)[0].GetChildren(EElementType.CODING)[0].GetParameter("CodedBitLength").Value, m_formatProvider);
            }
            else if (signal2.Type == EElementType.MULTIPLEXER)
            {
                Signal2Length = Convert.ToUInt32(signal2.GetParameter("Length").Value, m_formatProvider);
            }

            // The Endianess parameter must hold an EEndianessType value, because it is cast
            // directly.
            Signal1Endianness = (EEndianessType)signal1.GetParameter("Endianess").Value;
            Signal2Endianness = (EEndianessType)signal2.GetParameter("Endianess").Value;

            // Only Motorola positions change, and the conversion mirrors the start bit inside its
            // byte without using the length.
            CorrectStartBitPosition(ref Signal1SbpBitPos, Signal1Length, Signal1Endianness);
            CorrectStartBitPosition(ref Signal2SbpBitPos, Signal2Length, Signal2Endianness);

            bool check;
            // Equal start positions take the else branch, which reports overlap whenever signal1's
            // length is above zero.
            if (Signal1SbpBitPos > Signal2SbpBitPos)
            {
                check = Signal2SbpBitPos + Signal2Length > Signal1SbpBitPos ? true : false;
            }
            else
            {
                check = Signal1SbpBitPos + Signal1Length > Signal2SbpBitPos ? true : false;
            }

            return check;
        }

        /// <summary>
        /// removes a single Frame
        /// </summary>
        void RemoveFrame(IElement Frame)

        {
            m_ECUNetworkData.DeleteElement(Frame.Id);
        }

        void RemoveSignalInstance(IElement SignalInstance)
        {
            m_ECUNetworkData.DeleteElement(SignalInstance.Id);
        }

        /// <summary>
        /// Reports and then deletes a signal. A coded bit length up to 64 sends the unknown data
        /// type message and anything longer sends the out-of-bounds message; both carry the coding
        /// id and the signal's short name. The signal group signal instances are deleted first,
        /// then the signal, then its coding if no signal group signal still uses it. The signal
        /// must have at least one CODING child.
        /// </summary>
        void RemoveSignal(IElement ECUSignal)
        {
            IElement coding = ECUSignal.GetChildren(EElementType.CODING)[0];
            IList<IElement> subSignalsTemp = new List<IElement>();

            if (Convert.ToInt32(coding.GetParameter("CodedBitLength").Value, m_formatProvider) <= 64)
            {
                m_SendMessage(MessageIDList.eUNKNOWN_DATA_TYPE, MessagePriority.eMEDIUM_PRIORITY, this, new object[] { coding.Id, ECUSignal.ShortName });
            }
            else
            {
                m_SendMessage(MessageIDList.eCODED_DATA_TYPE_OUT_OF_BOUNDS, MessagePriority.eMEDIUM_PRIORITY, this, new object[] { coding.Id, ECUSignal.ShortName });
            }
            // Instances are copied to a list first, so the deletions happen only after the
            // children have been enumerated.
            foreach (IElement signalInstance in ECUSignal.GetChildren(EElementType.SIGNAL_GROUP_SIGNAL_INSTANCE))
            {
                subSignalsTemp.Add(signalInstance);
            }

            for (int i = 0; i < subSignalsTemp.Count; i++)
            {
                RemoveSignalInstance(subSignalsTemp[i]);
            }
            m_ECUNetworkData.DeleteElement(ECUSignal.Id);

            //also remove the corresponding coding-element, if no corresponding signal left
            if (coding.GetParents(EElementType.SIGNAL_GROUP_SIGNAL).Count == 0)
            {
                // This check runs after the signal is deleted, so a coding still shared with
                // another signal group signal is kept.
                m_ECUNetworkData.DeleteElement(coding.Id);
            }
        }

        // check if value is correct to be converted into datainformationtype
        object CheckValueCorrectness(string value, EDataTypes dataType, uint codedBitLength)
        {
            // Returns the value parsed into the CLR type matching dataType, boxed, or null. Null
            // results when parsing fails, when codedBitLength lies outside the type's allowed
            // range, when the value needs more than codedBitLength bits, or when the type is not
            // listed. Every parse uses NumberStyles.Float with m_formatProvider, which allows a
            // sign, a decimal point and an exponent.
            bool retVal;
            object returnValue = null;

            switch (dataType)
            {
                case EDataTypes.A_FLOAT32:
                    float floatNumber;
                    retVal = Single.TryParse(value, NumberStyles.Float, m_formatProvider, out floatNumber);
                    // Floating-point types must match their storage width exactly: 32 bits for
                    // A_FLOAT32, 64 for A_FLOAT64. No further range check follows the parse.
                    if (codedBitLength != 32)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        returnValue = floatNumber;
                    }
                    break;
                case EDataTypes.A_FLOAT64:
                    double doubleNumber;
                    retVal = Double.TryParse(value, NumberStyles.Float, m_formatProvider, out doubleNumber);
                    if (codedBitLength != 64)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        returnValue = doubleNumber;
                    }
                    break;
                case EDataTypes.A_INT16:
                    short shortNumber;
                    retVal = Int16.TryParse(value, NumberStyles.Float, m_formatProvider, out shortNumber);
                    // The length is limited to 1–16 bits; the mask below is built only when both
                    // the parse and this check passed.
                    if (codedBitLength > 16 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        // maxValue = 2^(n-1) - 1 covers the magnitude bits of an n-bit signed
                        // value; for n = 8 it is 127, and for n = 1 it is 0, so only 0 and -1 fit.
                        UInt16 maxValue = Convert.ToUInt16((Math.Pow(2, codedBitLength - 1) - 1), m_formatProvider);
                        if (shortNumber < 0)
                        {
                            // A negative value fits when every bit above the mask is set, which
                            // the OR with ~maxValue rebuilds. For n = 8, -128 & 127 = 0 and 0 |
                            // ~127 = -128, which equals the input, so it is accepted. For -129,
                            // 127 | ~127 = -1, so it is rejected.
                            if (Convert.ToDecimal(shortNumber, m_formatProvider) != Convert.ToDecimal(shortNumber & maxValue | (~maxValue), m_formatProvider))
                            {
                                retVal = false;
                            }
                        }
                        else
                        {
                            // A non-negative value fits when masking leaves it unchanged. For n =
                            // 8, 100 passes, while 200 & 127 = 72, so 200 is rejected.
                            if (Convert.ToDecimal(shortNumber, m_formatProvider) != Convert.ToDecimal(shortNumber & maxValue, m_formatProvider))
                            {
                                retVal = false;
                            }
                        }
                    }

                    if (retVal)
                    {
                        returnValue = shortNumber;
                    }

                    break;
                case EDataTypes.A_INT32:
                    int intNumber;
                    retVal = Int32.TryParse(value, NumberStyles.Float, m_formatProvider, out intNumber);
                    if (codedBitLength > 32 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        // Same rule for 32-bit values; n = 32 gives 2^31 - 1, which still fits the
                        // UInt32 mask.
                        UInt32 maxValue = Convert.ToUInt32((Math.Pow(2, codedBitLength - 1) - 1), m_formatProvider);
                        if (intNumber < 0)
                        {
                            if (Convert.ToDecimal(intNumber, m_formatProvider) != Convert.ToDecimal((intNumber & (int)maxValue) | ~(int)maxValue, m_formatProvider))
                            {
                                retVal = false;
                            }
                        }
                        else
                        {
                            if (Convert.ToDecimal(intNumber, m_formatProvider) != Convert.ToDecimal(intNumber & maxValue, m_formatProvider))
                            {
                                retVal = false;
                            }
                        }

                    }

                    if (retVal)
                    {
                        returnValue = intNumber;
                    }

                    break;
                case EDataTypes.A_INT64:
                    Int64 longNumber;
                    retVal = Int64.TryParse(value, NumberStyles.Float, m_formatProvider, out longNumber);
                    if (codedBitLength > 64 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        // The mask of the low n - 1 bits is built by shifting rather than with
                        // Math.Pow, whose double result cannot hold 2^63 - 1 exactly. For n = 64
                        // it becomes Int64.MaxValue, so every long passes.
                        UInt64 maxValue = 0;
                        for (int i = 0; i < (codedBitLength - 1); i++)
                        {
                            maxValue |= Convert.ToUInt64((UInt64)0x1 << i);
                        }

                        if (longNumber < 0)
                        {
                            if (Convert.ToDecimal(longNumber, m_formatProvider) != Convert.ToDecimal((longNumber & Convert.ToInt64(maxValue)) | ~(Convert.ToInt64(maxValue)), m_formatProvider))
                            {
                                retVal = false;
                            }
                        }
                        else
                        {
                            if (Convert.ToDecimal(longNumber, m_formatProvider) != Convert.ToDecimal(longNumber & Convert.ToInt64(maxValue), m_formatProvider))
                            {
                                retVal = false;
                            }
                        }

                    }
                    if (retVal)
                    {
                        returnValue = longNumber;
                    }
                    break;
                case EDataTypes.A_INT8:
                    SByte sbyteNumber;
                    retVal = SByte.TryParse(value, NumberStyles.Float, m_formatProvider, out sbyteNumber);
                    if (codedBitLength > 8 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        // Same signed rule in 8 bits: n = 4 gives mask 7, which accepts -8 through
                        // 7.
                        Byte maxValue = Convert.ToByte((Math.Pow(2, codedBitLength - 1) - 1), m_formatProvider);
                        if (sbyteNumber < 0)
                        {
                            if (Convert.ToDecimal(sbyteNumber, m_formatProvider) != Convert.ToDecimal((sbyteNumber & maxValue | ~maxValue), m_formatProvider))
                            {
                                retVal = false;
                            }
                        }
                        else
                        {
                            if (Convert.ToDecimal(sbyteNumber, m_formatProvider) != Convert.ToDecimal(sbyteNumber & maxValue, m_formatProvider))
                            {
                                retVal = false;
                            }
                        }

                    }
                    if (retVal)
                    {
                        returnValue = sbyteNumber;
                    }

                    break;
                case EDataTypes.A_UINT16:
                    UInt16 uintNumber;
                    retVal = UInt16.TryParse(value, NumberStyles.Float, m_formatProvider, out uintNumber);
                    if (codedBitLength > 16 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        // Unsigned types use maxValue = 2^n - 1, so the value must be below 2^n.
                        // For n = 4, 15 passes, while 16 & 15 = 0, so 16 is rejected.
                        UInt16 maxValue = Convert.ToUInt16((Math.Pow(2, codedBitLength) - 1), m_formatProvider);
                        if (Convert.ToDecimal(uintNumber, m_formatProvider) != Convert.ToDecimal(uintNumber & maxValue, m_formatProvider))
                        {
                            retVal = false;
                        }
                    }
                    if (retVal)
                    {
                        returnValue = uintNumber;
                    }

                    break;
                case EDataTypes.A_UINT32:
                    UInt32 uint32Number;
                    retVal = UInt32.TryParse(value, NumberStyles.Float, m_formatProvider, out uint32Number);
                    if (codedBitLength > 32 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        UInt32 maxValue = Convert.ToUInt32((Math.Pow(2, codedBitLength) - 1), m_formatProvider);
                        if (Convert.ToDecimal(uint32Number, m_formatProvider) != Convert.ToDecimal(uint32Number & maxValue, m_formatProvider))
                        {
                            retVal = false;
                        }
                    }
                    if (retVal)
                    {
                        returnValue = uint32Number;
                    }

                    break;
                case EDataTypes.A_UINT64:

                    UInt64 uint64Number;
                    retVal = UInt64.TryParse(value, NumberStyles.Float, m_formatProvider, out uint64Number);
                    if (codedBitLength > 64 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        // Sets bits 0 to n - 1. For n = 64 the mask is all ones, so every UInt64
                        // passes the width check.
                        UInt64 maxValue = 0;
                        for (int i = 0; i < codedBitLength; i++)
                        {
                            maxValue |= Convert.ToUInt64((UInt64)0x1 << i);
                        }

                        if (Convert.ToDecimal(uint64Number, m_formatProvider) != Convert.ToDecimal(uint64Number & maxValue, m_formatProvider))
                        {
                            retVal = false;
                        }
                    }
                    if (retVal)
                    {
                        returnValue = uint64Number;
                    }

                    break;
                case EDataTypes.A_UINT8:
                    byte byteNumber;
                    retVal = Byte.TryParse(value, NumberStyles.Float, m_formatProvider, out byteNumber);
                    if (codedBitLength > 8 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        Byte maxValue = Convert.ToByte((Math.Pow(2, codedBitLength) - 1), m_formatProvider);
                        if (Convert.ToDecimal(byteNumber, m_formatProvider) != Convert.ToDecimal(byteNumber & maxValue, m_formatProvider))
                        {
                            retVal = false;
                        }
                    }
                    if (retVal)
                    {
                        returnValue = byteNumber;
                    }

                    break;
                // VALUE_A_UINT64 and VALUE_A_UNICODE2STRING both go through the same parse, 1–64
                // bit range and mask check as A_UINT64.
                case EDataTypes.VALUE_A_UINT64:
                    UInt64 uintNumber1;
                    retVal = UInt64.TryParse(value, NumberStyles.Float, m_formatProvider, out uintNumber1);
                    if (codedBitLength > 64 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        UInt64 maxValue = 0;
                        for (int i = 0; i < codedBitLength; i++)
                        {
                            maxValue = maxValue | Convert.ToUInt64((UInt64)0x1 << i);

                        }

                        if (Convert.ToDecimal(uintNumber1, m_formatProvider) != Convert.ToDecimal(uintNumber1 & maxValue, m_formatProvider))
                        {
                            retVal = false;
                        }
                    }
                    if (retVal)
                    {
                        returnValue = uintNumber1;
                    }
                    break;
                case EDataTypes.VALUE_A_UNICODE2STRING:
                    UInt64 uintNumber2;
                    retVal = UInt64.TryParse(value, NumberStyles.Float, m_formatProvider, out uintNumber2);

                    if (codedBitLength > 64 || codedBitLength < 1)
                    {
                        retVal = false;
                    }

                    if (retVal)
                    {
                        UInt64 maxValue = 0;
                        for (int i = 0; i < codedBitLength; i++)
                        {
                            maxValue = maxValue | Convert.ToUInt64((UInt64)0x1 << i);
                        }

                        if (Convert.ToDecimal(uintNumber2, m_formatProvider) != Convert.ToDecimal(uintNumber2 & maxValue, m_formatProvider))
                        {
                            retVal = false;
                        }
                    }
                    if (retVal)
                    {
                        returnValue = uintNumber2;
                    }
                    break;
                // An unlisted type returns null, the same result as a rejected value.
                default:
                    returnValue = null;
                    break;
            }

            return returnValue;
        }

        object CalculateCodedInvalidValueFromPhysicalInvalidValue(IElement coding)
        {
            // For a LINEAR coding the coded invalid value is (phys - N0) / N1, the inverse of phys
            // = N0 + N1 · coded. Example: N0 = -40, N1 = 0.5 and phys = 100 give (100 + 40) / 0.5
            // = 280.
            object codedInvalidValue = null; 
            EDataTypes codedValueDataType = (EDataTypes)coding.GetParameter("CodedDataType").Value;
            ECodedToPhysConversionType codedToPhysConversionType = (ECodedToPhysConversionType)coding.GetParameter("CodedToPhysConversionType").Value;

            if (codedToPhysConversionType == ECodedToPhysConversionType.LINEAR)
            {
                // coding is lineary ...
                bool parseSuccessfull;
                double coefficientZero;
                // N0, N1 and PhysInvalidValue are read as text and parsed in turn. If any parse
                // fails, codedInvalidValue stays null.
                parseSuccessfull = double.TryParse(coding.GetParameter("N0").Value.ToString(), NumberStyles.Float, m_formatProvider, out coefficientZero);
                if (parseSuccessfull)
                {
                    double coefficientOne;
                    parseSuccessfull = double.TryParse(coding.GetParameter("N1").Value.ToString(), NumberStyles.Float, m_formatProvider, out coefficientOne);
                    if (parseSuccessfull)
                    {
                        // get physical invalid value
                        double physInvalidValue;
                        parseSuccessfull = double.TryParse(coding.GetParameter("PhysInvalidValue").Value.ToString(), NumberStyles.Float, m_formatProvider, out physInvalidValue);
                        if (parseSuccessfull)
                        {
                            // calculate coded invalid value

                            if ((codedValueDataType == EDataTypes.A_FLOAT32) || (codedValueDataType == EDataTypes.A_FLOAT64))
                            {
                                // no rounding necessary
                                try
                                {
                                    // Float types receive the unrounded double quotient. Double
                                    // division does not throw, so N1 = 0 yields an infinity or NaN
                                    // here instead of null.
                                    codedInvalidValue = (physInvalidValue - coefficientZero) / coefficientOne;
                                }
                                catch
                                {
                                    codedInvalidValue = null;
                                }
                            }
                            else
                            {
                                // round if data type does not represent floting point number
                                try
                                {
                                    // Other types receive the quotient rounded by Math.Round's
                                    // default to-even rule (2.5 gives 2, 3.5 gives 4) and
                                    // converted to decimal. An infinite or NaN quotient makes
                                    // Convert.ToDecimal throw, which leaves null.
                                    codedInvalidValue = Convert.ToDecimal(Math.Round((physInvalidValue - coefficientZero) / coefficientOne), m_formatProvider);
                                }
                                catch
                                {
                                    codedInvalidValue = null;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // coding is a saw tooth function (or has no coding at all)
                codedInvalidValue = coding.GetParameter("PhysInvalidValue").Value.ToString();
            }

            // Any non-linear conversion type returns the physical invalid value's text unchanged.
            // The result is therefore a string, a double, a decimal or null, depending on the
            // branch taken.
            return codedInvalidValue;
        }

        // converts a bit position between sawtooth and monotone bit counting
        static uint ConvertSawtoothVSMonotone(uint positionToBeConverted)
        {
            // Keeps the byte base and mirrors the bit index inside the byte as 7 - p % 8. For
            // example, 3 becomes 4, and 13 (byte 1, bit 5) becomes 10. Applying it twice returns
            // the input, and since 8 - (p % 8 + 1) is never negative, no unsigned wrap occurs.
            uint convertedPosition = positionToBeConverted - positionToBeConverted % 8 + (8 - (positionToBeConverted % 8 + 1));
            return convertedPosition;
        }

        // corrects the start bit position depending on the byte order
        void CorrectStartBitPosition(ref uint positionToBeCorrected, uint elementLength, EEndianessType endianes)
        {
            // Intel positions stay as they are and Motorola positions are mirrored. Any other
            // endianness value also passes through unchanged, because the switch has no default,
            // and elementLength does not enter the result.
            switch (endianes)
            {
                case EEndianessType.INTEL:
                    break;
                case EEndianessType.MOTOROLA:
                    positionToBeCorrected = ConvertSawtoothVSMonotone(positionToBeCorrected);
                    break;
            }
        }
        #endregion
    }
}
