/*
 * Imports version 1.4 of the FIBEXPlus manufacturer extensions for a FlexRay KMatrix and then
 * checks the imported model for layout conflicts. The four Parse...Extension overrides each scan
 * the children of one manufacturer-extension XML node. They read values with fixed names, convert
 * them with the en-US culture, and report through their bool result whether the expected values
 * were present and readable. PostChecking walks the cluster, frames, absolutely scheduled timings
 * and signal instances held in the shared kmatrixEntities. It brings bit positions to one
 * numbering through ConvertSawtoothVSMonotone and CorrectStartBitPosition, then compares bit
 * ranges with CheckOverlapping. Each broken rule is first reported through m_SendMessage and then
 * ends the check by throwing InvalidDataException, so the model must already be filled when
 * PostChecking runs.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;

    /// <summary>
    /// FIBEXPlus_1_4 implementation
    /// </summary>
    internal class FIBEXPlus_1_4Importer : FIBEXPlusImporter
    {
        /// <summary>
        /// Fixed en-US culture passed to every conversion, so numbers read from the XML and from
        /// the model are parsed the same way whatever the culture of the machine running the
        /// import.
        /// </summary>
        private readonly IFormatProvider formatProvider;

        /// <summary>
        /// Initializes a new instance of the FIBEXPlus_1_4Importer class.
        /// </summary>
        /// <param name="sendMessage">The send method.</param>
        /// <param name="xmlNamespaceManager">The xml namespace.</param>
        /// <param name="kmatrixEntities">The KMatrix entities.</param>
        public FIBEXPlus_1_4Importer(
            SendMessage sendMessage,
            XmlNamespaceManager xmlNamespaceManager,
            IKMatrixEntities kmatrixEntities) :
            base(
            sendMessage,
            xmlNamespaceManager,
            kmatrixEntities)
        {
            // Sets the inherited version string to the FIBEXPlus version this importer handles.
            this.m_FIBEXPlusVersion = "1.4";
            this.formatProvider = CultureInfo.GetCultureInfo("en-US");
        }

        #region FIBEXPlus extensions

        /// <summary>
        /// Parses the xmlManufacturerExtension content of an ABSOLUTELY-SCHEDULED-TIMING element
        /// </summary>
        /// <param name="xmlManufacturerExtension">The xml manufacturer extension node.</param>
        /// <param name="PDUPosition">The pdu position.</param>
        /// <param name="PDUUpdateBitPosition">The pdu update bit position.</param>
        /// <returns>If parsing was successful, true is returned, otherwise false is returned</returns>
        public override bool ParseAbsolutelyScheduledTimingExtension(
            XmlNode xmlManufacturerExtension,
            out ushort PDUPosition,
            out short PDUUpdateBitPosition)
        {
            // result tracks UPDATE-BIT-POSITION and mandatoryFound tracks PDU-POSITION; both start
            // false, so a missing child makes the method return false.
            bool result = false;
            bool mandatoryFound = false;
            // Defaults that the out parameters keep when a child is absent or unreadable; -1 is
            // the value PostChecking treats as no update bit and skips.
            PDUUpdateBitPosition = -1;
            PDUPosition = 0;

            // Matching is on LocalName, so any namespace prefix is ignored, and non-element
            // children such as text or comments match no case. If a child name repeats, the later
            // one overwrites both the value and its flag.
            foreach (XmlNode childNode in xmlManufacturerExtension.ChildNodes)
            {
                switch (childNode.LocalName)
                {
                    case "PDU-POSITION":
                        try
                        {
                            // The flag is set before converting so the catch can clear it; when
                            // conversion throws, for example on empty text or a value above 65535,
                            // PDUPosition keeps its earlier value and the flag ends false.
                            mandatoryFound = true;
                            PDUPosition = Convert.ToUInt16(childNode.InnerText.Trim(), this.formatProvider);
                        }
                        catch
                        {
                            mandatoryFound = false;
                        }

                        break;

                    case "UPDATE-BIT-POSITION":
                        try
                        {
                            result = true;
                            // Any value in the short range is accepted, including -1; text such as
                            // x or 40000 throws and leaves result false.
                            PDUUpdateBitPosition = Convert.ToInt16(childNode.InnerText.Trim(), this.formatProvider);
                        }
                        catch
                        {
                            result = false;
                        }

                        break;
                }
            }

            // Succeeds only when both PDU-POSITION and UPDATE-BIT-POSITION were present and
            // readable; a node holding only PDU-POSITION 4 returns false even though PDUPosition
            // is set to 4.
            return mandatoryFound ? result : false;
        }

        /// <summary>
        /// Parses the xmlManufacturerExtension content of an SIGNAL-INSTANCE element
        /// </summary>
        /// <param name="xmlManufacturerExtension">The xml manufacturer extension node.</param>
        /// <param name="updateBitPosition">The update bit position.</param>
        /// <returns>If parsing was successful, true is returned, otherwise false is returned</returns>
        public override bool ParseSignalInstanceExtension(XmlNode xmlManufacturerExtension, out short updateBitPosition)
        {
            // Fails unless an UPDATE-BIT-POSITION child is found and converts; updateBitPosition
            // defaults to -1, the no-update-bit value used by the later checks.
            bool result = false;
            updateBitPosition = -1;

            foreach (XmlNode childNode in xmlManufacturerExtension.ChildNodes)
            {
                switch (childNode.LocalName)
                {
                    case "UPDATE-BIT-POSITION":
                        try
                        {
                            result = true;
                            // Non-numeric text or a value outside the short range throws, the
                            // catch clears result, and updateBitPosition keeps its previous value.
                            updateBitPosition = Convert.ToInt16(childNode.InnerText.Trim(), this.formatProvider);
                        }
                        catch
                        {
                            result = false;
                        }

                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the xmlManufacturerExtension content of a SIGNAL element
        /// </summary>
        /// <param name="xmlManufacturerExtension">The xml manufacturer extension node.</param>
        /// <param name="clamp15off">The switch off tick.</param>
        /// <returns>If parsing was successful, true is returned, otherwise false is returned</returns>
        public override bool ParseSignalExtension(XmlNode xmlManufacturerExtension, out string clamp15off)
        {
            bool result = false;

            // Stays null when no CLAMP-15-OFF child exists.
            clamp15off = null;

            foreach (XmlNode childNode in xmlManufacturerExtension.ChildNodes)
            {
                switch (childNode.LocalName)
                {
                    case "CLAMP-15-OFF":
                        try
                        {
                            result = true;
                            // The trimmed text is kept as a string, so any CLAMP-15-OFF child
                            // present sets result to true; an empty element yields an empty
                            // string.
                            clamp15off = Convert.ToString(childNode.InnerText.Trim(), this.formatProvider);
                        }
                        catch
                        {
                            result = false;
                        }

                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the xmlManufacturerExtension content of a CONTROLLER element
        /// </summary>
        /// <param name="xmlManufacturerExtension">The xmlManufacturerExtension parameter describes the
        /// xmlManufacturerExtension of the CONTROLLER element.</param>
        /// <param name="isLeadingColdStarter">The isLeadingColdStarter parameter describes the IS-LEADING-COLD-STARTER value of the CONTROLLER element.</param>
        /// <returns>If parsing was successful, true is returned, otherwise false is returned</returns>
        public override bool ParseControllerExtension(XmlNode xmlManufacturerExtension, out bool isLeadingColdStarter)
        {
            bool result = false;

            // Defaults to false, which is also what the caller gets when the child is missing or
            // unreadable.
            isLeadingColdStarter = false;

            foreach (XmlNode childNode in xmlManufacturerExtension.ChildNodes)
            {
                switch (childNode.LocalName)
                {
                    case "IS-LEADING-COLD-STARTER":
                        try
                        {
                            result = true;
                            // Convert.ToBoolean accepts only the words true or false, in any
                            // letter case and with surrounding spaces; text such as 1 or yes
                            // throws and makes the method return false.
                            isLeadingColdStarter = Convert.ToBoolean(childNode.InnerText.Trim(), this.formatProvider);
                        }
                        catch
                        {
                            result = false;
                        }

                        break;
                }
            }

            return result;
        }
        #endregion

        #region private functions

        /// <summary>
        /// Gets the converted sawtooth which represents the given monotone bit position
        /// </summary>
        /// <param name="positionToBeConverted">The monotone position to be converted.</param>
        /// <returns>the sawtooth position representation of the monotone positioning</returns>
        private static int ConvertSawtoothVSMonotone(int positionToBeConverted)
        {
            // Mirrors a bit index inside its byte while keeping the byte: the byte base, position
            // minus position mod 8, is kept and the bit offset b becomes 7 - b. For example 10 is
            // byte 1, bit 2, giving 8 + 5 = 13; 0 gives 7 and 7 gives 0. Applying it twice returns
            // the input, so the same function converts in either direction between sawtooth and
            // monotone numbering.
            return (positionToBeConverted - (positionToBeConverted % 8)) + (8 - ((positionToBeConverted % 8) + 1));
        }

        /// <summary>
        /// Corrects the start position of an element to clasify collisions of the signal instances with the frame or another signal instance
        /// </summary>
        /// <param name="positionToBeCorrected">The position to be corrected.</param>
        /// <param name="elementLength">Length of the element.</param>
        /// <param name="endianes">The endianes.</param>
        private void CorrectStartBitPosition(ref int positionToBeCorrected, int elementLength, EEndianessType endianes)
        {
            // Start positions are inverted depending on the bit counting policy and the endianess.
            EBitCountingPolicyType bitCountingPolicy =
                this.kmatrixEntities.Cluster.Data.BitCountingPolicy.GetValue(this.kmatrixEntities.Cluster.TopNodes.First()).Value;
            // The policy on the line above is read from the first cluster node; First throws when
            // no cluster node exists and Value throws when the policy is unset. Only monotone with
            // little endian and sawtooth with big endian change the position; the other two
            // combinations and any other policy leave it untouched.
            switch (bitCountingPolicy)
            {
                case EBitCountingPolicyType.MONOTONE:
                    switch (endianes)
                    {
                        case EEndianessType.BIG:
                            break;

                        case EEndianessType.LITTLE:
                            // The position is mirrored inside its byte and moved back by length -
                            // 1, so CheckOverlapping can take the result as the first bit of a
                            // range of elementLength bits; e.g. position 3 with length 4 gives 4 -
                            // 4 + 1 = 1, a range covering bits 1 to 4.
                            positionToBeCorrected = ConvertSawtoothVSMonotone(positionToBeCorrected) - elementLength + 1;
                            break;

                        default:
                            break;
                    }

                    break;

                case EBitCountingPolicyType.SAWTOOTH:
                    switch (endianes)
                    {
                        case EEndianessType.LITTLE:
                            break;

                        case EEndianessType.BIG:
                            // Same conversion as the monotone little-endian case, applied to
                            // sawtooth big-endian positions.
                            positionToBeCorrected = ConvertSawtoothVSMonotone(positionToBeCorrected) - elementLength + 1;
                            break;

                        default:
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Checks element overlapping.
        /// </summary>
        /// <param name="element1StartPosition">Start position in bit element1</param>
        /// <param name="element1Length">Element logth in bit of element 1</param>
        /// <param name="element2StartPosition">Start position in bit of element 2</param>
        /// <param name="element2Length">Element logth in bit of element 2</param>
        /// <returns>True if the elements are overlapping. False by no overlappings .</returns>
        private static bool CheckOverlapping(int element1StartPosition, uint element1Length, int element2StartPosition, uint element2Length)
        {
            bool result = false;

            // Ranges are half-open, start up to but not including start plus length, so ranges
            // that only touch do not overlap: (0, 16, 16, 8) tests 16 > 16 and returns false. int
            // plus uint is evaluated as long in C#, so these sums cannot overflow.
            if (element1StartPosition < element2StartPosition)
            {
                if ((element1StartPosition + element1Length) > element2StartPosition)
                {
                    result = true;
                }
            }
            else
            {
                // Also covers equal starts, which count as overlapping whenever element2 has a
                // nonzero length.
                if ((element2StartPosition + element2Length) > element1StartPosition)
                {
                    result = true;
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Checks all elements according to version specific extensions.
        /// </summary>
        public override void PostChecking()
        {
            // Local aliases for the entity tables; nodes taken from one table are passed to
            // another table's Data or Relations to read values and follow parent-child links.
            IKMatrixCluster kmatrixCluster = this.kmatrixEntities.Cluster;
            IKMatrixFrame kmatrixFrame = this.kmatrixEntities.Frame;
            IKMatrixAbsolutelyScheduledTiming kmatrixAbsoluteSchedulates = this.kmatrixEntities.AbsolutelyScheduledTiming;
            IKMatrixSignalInstance kmatrixSignalInstance = this.kmatrixEntities.SignalInstance;
            IKMatrixSignal kmatrixSignal = this.kmatrixEntities.Signal;
            IKMatrixCoding kmatrixCoding = this.kmatrixEntities.Coding;

            // Cluster-wide values come from the first cluster node only; First throws when no
            // cluster exists.
            var clusterNode = kmatrixCluster.TopNodes.First();

            EBitCountingPolicyType clusterBitCountingPolicy = kmatrixCluster.Data.BitCountingPolicy.GetValue(clusterNode).Value;
            uint numberOfStaticSlots = Convert.ToUInt32(kmatrixCluster.Data.GNumberOfStaticSlots.GetValue(clusterNode), this.formatProvider);
            uint gPayloadLengthStatic = Convert.ToUInt32(kmatrixCluster.Data.GPayloadLengthStatic.GetValue(clusterNode), this.formatProvider);

            // iterate over each frame in to order to detect miss configurated element specific according to the FIBEXPlus specification
            foreach (var frameNode in kmatrixFrame.TopNodes)
            {
                // frameLength and the other byte values are multiplied by 8 below so that every
                // range is compared in bits.
                uint frameLength = Convert.ToUInt32(kmatrixFrame.Data.PayloadLength.GetValue(frameNode), this.formatProvider);
                uint slotID = Convert.ToUInt32(kmatrixFrame.Data.SlotId.GetValue(frameNode), this.formatProvider);
                string frameName = kmatrixFrame.Data.ShortName.GetValue(frameNode);

                uint payloadSegmentLength;
                // Static-segment frames, with a slot id up to the number of static slots, get
                // twice gPayloadLengthStatic, which FlexRay counts in two-byte words, so 16 words
                // become 32 bytes; other slots get 254, the largest FlexRay payload in bytes.
                if (slotID <= numberOfStaticSlots)
                {
                    payloadSegmentLength = 2 * gPayloadLengthStatic;
                }
                else
                {
                    payloadSegmentLength = 254;
                }

                // if a multiplexer frame extension was detected
                if (kmatrixFrame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(frameNode).Count() > 0)
                {
                    // Any multiplexer child ends the whole check after the warning, because the
                    // exception leaves PostChecking.
                    this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMDF_MULTIPLEXING_NOT_SUPPORTED, MessagePriority.Low, this, new object[] { frameName });

                    // is handled as an error
                    throw new InvalidDataException();
                }

                // check for each frame with same slot id if there are cross border overlappings
                foreach (var frameNode2 in kmatrixFrame.TopNodes)
                {
                    // check if pointers are unequal.
                    if (frameNode != frameNode2)
                    {
                        // Every other frame is compared in turn, so each pair is visited twice
                        // with roles swapped. The timing checks run only for frames sharing a slot
                        // id, and the checks on the first frame's own PDU repeat once per such
                        // partner and do not run for a frame alone in its slot.
                        uint slotId2 = Convert.ToUInt32(kmatrixFrame.Data.SlotId.GetValue(frameNode2), this.formatProvider);
                        string frameName2 = kmatrixFrame.Data.ShortName.GetValue(frameNode2);

                        // according to the specification frames within the same slot (base cycle + cycle repetition) only overlappings are allowed that occure within the payload segment.
                        if (slotID == slotId2)
                        {
                            // each absoluteScheduledTiming element must be checked
                            foreach (var kmatrixAbsoluteScheduleTiming in kmatrixFrame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frameNode))
                            {
                                // Each absolutely scheduled timing of the first frame supplies the
                                // base cycle and repetition used in the cycle comparison further
                                // down.
                                int baseCycle = Convert.ToInt32(kmatrixAbsoluteSchedulates.Data.BaseCycle
                                    .GetValue(kmatrixAbsoluteScheduleTiming), this.formatProvider);
                                int cycleRepetition = Convert.ToInt32(kmatrixAbsoluteSchedulates.Data.CycleRepetition
                                    .GetValue(kmatrixAbsoluteScheduleTiming), this.formatProvider);

                                // the pdu update position must be in within the min length
                                short? pduUpdateBitPosition = kmatrixAbsoluteSchedulates.Data.PDUUpdateBitPosition.GetValue(kmatrixAbsoluteScheduleTiming);
                                int pduUpdateBit;
                                // A missing entry is an error, while a stored -1 means no update
                                // bit and skips every update-bit test below.
                                if (pduUpdateBitPosition != null)
                                {
                                    // correct the position depending on the used bit counting policy
                                    pduUpdateBit =
                                        Convert.ToInt32(kmatrixAbsoluteSchedulates.Data.PDUUpdateBitPosition
                                            .GetValue(kmatrixAbsoluteScheduleTiming), this.formatProvider);

                                    if ((pduUpdateBit != -1)
                                       &&
                                       (clusterBitCountingPolicy == EBitCountingPolicyType.SAWTOOTH))
                                    {
                                        // Sawtooth positions are mirrored into monotone numbering
                                        // so they compare directly with byte offsets times 8;
                                        // sawtooth bit 10 becomes 13.
                                        pduUpdateBit = ConvertSawtoothVSMonotone(pduUpdateBit);
                                    }
                                }
                                else
                                {
                                    this.m_SendMessage.Invoke(
                                        MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_UPDATE_BIT_POSITION_NOT_DEFINED,
                                        MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FrameTriggeringId.GetValue(frameNode) });

                                    // is handled as an error
                                    throw new InvalidDataException();
                                }

                                ushort? pduPosition = kmatrixAbsoluteSchedulates.Data.PDUPosition.GetValue(kmatrixAbsoluteScheduleTiming);
                                int pduPos;
                                // The PDU position is treated as a byte offset into the payload
                                // segment and is required just like the update bit position.
                                if (pduPosition != null)
                                {
                                    pduPos = Convert.ToInt32(pduPosition, this.formatProvider);
                                }
                                else
                                {
                                    this.m_SendMessage.Invoke(
                                        MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_UPDATE_BIT_POSITION_NOT_DEFINED,
                                        MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FrameTriggeringId.GetValue(frameNode) });

                                    // is handled as an error
                                    throw new InvalidDataException();
                                }

                                // check the pdu position within the payload segment
                                if (!CheckOverlapping(0, (payloadSegmentLength * 8), pduPos * 8, frameLength * 8))
                                {
                                    // Reached when the PDU does not start inside the segment: with
                                    // a 32-byte segment, pduPos 40 tests 0 + 256 > 320 and fails;
                                    // a pduPos of 0 counts as inside only when frameLength is
                                    // nonzero.
                                    this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_POSITION_OUT_OF_FRAME, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FibexId.GetValue(frameNode) });
                                    throw new InvalidDataException();
                                }

                                // check the pdu update bit position within the payload segment
                                if ((pduUpdateBit != -1) &&
                                    !CheckOverlapping(0, (payloadSegmentLength * 8), pduUpdateBit, 1))
                                {
                                    // The update bit must lie between 0 and the segment length in
                                    // bits minus 1; with a 32-byte segment, bit 256 ends up here.
                                    this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_UPDATE_BIT_POSITION_OUT_OF_FRAME, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FibexId.GetValue(frameNode) });

                                    throw new InvalidDataException();
                                }

                                // check overlapping of the pdu update bit with the pdu
                                if ((pduUpdateBit != -1) &&
                                    CheckOverlapping((pduPos * 8), frameLength * 8, pduUpdateBit, 1))
                                {
                                    // Reached when the update bit falls inside the PDU's own
                                    // bytes; pduPos 2 with frameLength 4 covers bits 16 to 47, so
                                    // update bit 20 fails.
                                    this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_UPDATE_BIT_IN_PDU, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FibexId.GetValue(frameNode), kmatrixFrame.Data.FibexId.GetValue(frameNode) });

                                    throw new InvalidDataException();
                                }

                                // Each timing of the second frame is compared with the current
                                // timing of the first frame.
                                foreach (var kmatrixAbsoluteScheduleTiming2 in kmatrixFrame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(frameNode2))
                                {
                                    int baseCycle2 =
                                        Convert.ToInt32(
                                            kmatrixAbsoluteSchedulates.Data.BaseCycle.GetValue(kmatrixAbsoluteScheduleTiming2),
                                            this.formatProvider);
                                    int cycleRepetition2 =
                                        Convert.ToInt32(
                                            kmatrixAbsoluteSchedulates.Data.CycleRepetition.GetValue(
                                                kmatrixAbsoluteScheduleTiming2),
                                            this.formatProvider);
                                    // The second frame's payload length, in bytes like
                                    // frameLength, bounds its PDU range in the checks below.
                                    uint payloadLength2 =
                                        Convert.ToUInt32(kmatrixFrame.Data.PayloadLength.GetValue(frameNode2),
                                            this.formatProvider);
                                    // Two distinct frame nodes with the same name, slot, base
                                    // cycle and repetition are reported as a cross overlap and end
                                    // the check.
                                    if (frameName.Equals(frameName2) &&
                                        (slotID == slotId2) &&
                                        (baseCycle == baseCycle2) &&
                                        (cycleRepetition == cycleRepetition2))
                                    {
                                        this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_FRAME_CROSS_OVERLAP, MessagePriority.Low, this, new object[] { frameName });

                                        throw new InvalidDataException();
                                    }

                                    // correct the PDU update bit position depending on the selected bit couting policy
                                    short? pduUpdateBitPosition2 = kmatrixAbsoluteSchedulates.Data.PDUUpdateBitPosition.GetValue(kmatrixAbsoluteScheduleTiming2);
                                    int pduUpdateBit2;
                                    // Same required-value rule and sawtooth-to-monotone mirroring
                                    // as for the first timing.
                                    if (pduUpdateBitPosition2 != null)
                                    {
                                        // correct the position depending on the used bit counting policy
                                        pduUpdateBit2 =
                                            Convert.ToInt32(
                                                kmatrixAbsoluteSchedulates.Data.PDUUpdateBitPosition.GetValue(
                                                    kmatrixAbsoluteScheduleTiming2), this.formatProvider);
                                        if ((pduUpdateBit2 != -1)
                                           &&
                                           (clusterBitCountingPolicy == EBitCountingPolicyType.SAWTOOTH))
                                        {
                                            pduUpdateBit2 = ConvertSawtoothVSMonotone(pduUpdateBit2);
                                        }
                                    }
                                    else
                                    {
                                        this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_UPDATE_BIT_POSITION_NOT_DEFINED, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FrameTriggeringId.GetValue(frameNode2) });

                                        // is handled as an error
                                        throw new InvalidDataException();
                                    }

                                    ushort? pduPosition2 = kmatrixAbsoluteSchedulates.Data.PDUPosition.GetValue(kmatrixAbsoluteScheduleTiming2);
                                    int pduPos2;
                                    // The second PDU position is required as well.
                                    if (pduPosition2 != null)
                                    {
                                        pduPos2 = Convert.ToInt32(pduPosition2, this.formatProvider);
                                    }
                                    else
                                    {
                                        this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_UPDATE_BIT_POSITION_NOT_DEFINED, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FibexId.GetValue(frameNode2) });

                                        // is handled as an error
                                        throw new InvalidDataException();
                                    }

                                    int minCycleRepetition;
                                    // Takes the cycle distance modulo the smaller repetition, or
                                    // modulo cycleRepetition when both are equal. Base 1 rep 4
                                    // against base 3 rep 2 gives 2 % 2 = 0, and both send in cycle
                                    // 5; base 0 rep 2 against base 1 rep 4 gives 1 % 2 = 1, and
                                    // the checks are skipped.
                                    if (cycleRepetition > cycleRepetition2)
                                    {
                                        minCycleRepetition = Math.Abs(baseCycle - baseCycle2) % cycleRepetition2;
                                    }
                                    else
                                    {
                                        minCycleRepetition = Math.Abs(baseCycle - baseCycle2) % cycleRepetition;
                                    }

                                    // Only when the remainder is zero are the update bits and PDU
                                    // ranges of the two frames compared.
                                    if (minCycleRepetition == 0)
                                    {
                                        // check overlapping of update bit positions
                                        if ((pduUpdateBit != -1)
                                            && CheckOverlapping(pduUpdateBit, 1, pduUpdateBit2, 1))
                                        {
                                            // Two one-bit ranges overlap only when the positions
                                            // are equal, so this fires when both frames use the
                                            // same update bit; a -1 in the second frame never
                                            // matches because the first is already known not to be
                                            // -1.
                                            this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_UPDATE_BIT_CROSS_OVERLAP, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FibexId.GetValue(frameNode), kmatrixFrame.Data.FibexId.GetValue(frameNode2) });

                                            throw new InvalidDataException();
                                        }

                                        // check overlapping of update bit position with pdu length of second frame
                                        if ((pduUpdateBit != -1)
                                            && CheckOverlapping(pduPos2 * 8, payloadLength2 * 8, pduUpdateBit, 1))
                                        {
                                            // The first frame's update bit must not fall inside
                                            // the bytes of the second frame's PDU.
                                            this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_UPDATE_BIT_IN_PDU, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FibexId.GetValue(frameNode), kmatrixFrame.Data.FibexId.GetValue(frameNode2) });

                                            throw new InvalidDataException();
                                        }

                                        // check overlapping of pdu with frame length of second frame
                                        if (CheckOverlapping(pduPos * 8, frameLength * 8, pduPos2 * 8, payloadLength2 * 8))
                                        {
                                            // The two PDU byte ranges must not intersect; pduPos 0
                                            // with 8 bytes and pduPos2 8 only touch at bit 64 and
                                            // pass, while pduPos2 7 fails.
                                            this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_PDU_OVERLAP, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.FibexId.GetValue(frameNode), kmatrixFrame.Data.FibexId.GetValue(frameNode2) });
                                            throw new InvalidDataException();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // each signal instance must be checked
                foreach (var kmatrixSignalInstanceNode1 in
                    kmatrixFrame.Relations.IsParentOfKMatrixSignalInstance.Children(frameNode))
                {
                    // -1 marks no update bit and stays so when the instance has none stored.
                    int updateBitPosition1 = -1;
                    // The instance's signal and that signal's coding are taken with First, which
                    // throws if either link is absent; the coding supplies the field length in
                    // bits.
                    var kmatrixSignalNode1 =
                        kmatrixSignalInstance.Relations.IsChildOfKMatrixSignal.Children(kmatrixSignalInstanceNode1).First();
                    var kmatrixCodingNode1 = kmatrixSignal.Relations.IsParentOfKMatrixCoding.Children(kmatrixSignalNode1).First();
                    uint codedLength1 = Convert.ToUInt32(kmatrixCoding.Data.CodedBitLength.GetValue(kmatrixCodingNode1), this.formatProvider);
                    // Bit position and endianness are read as stored and corrected below before
                    // any range test.
                    int bitPosition1 = Convert.ToInt32(kmatrixSignalInstance.Data.BitPosition.GetValue(kmatrixSignalInstanceNode1), this.formatProvider);
                    EEndianessType endianessType1 = kmatrixSignalInstance.Data.Endianess.GetValue(kmatrixSignalInstanceNode1).Value;

                    // get update bit position
                    short? updateBit1 = kmatrixSignalInstance.Data.UpdateBitPosition.GetValue(kmatrixSignalInstanceNode1);
                    if (updateBit1 != null)
                    {
                        updateBitPosition1 = Convert.ToInt32(kmatrixSignalInstance.Data.UpdateBitPosition.GetValue(kmatrixSignalInstanceNode1)
                            , this.formatProvider);

                        // required for check below
                        if (updateBitPosition1 != -1)
                        {
                            // Corrected as a one-bit field, so in the two converted cases it is
                            // only mirrored: monotone little-endian bit 10 becomes 13 - 1 + 1 =
                            // 13.
                            this.CorrectStartBitPosition(ref updateBitPosition1, 1, endianessType1);
                        }
                    }

                    // Turns the signal start into the lowest bit of its range, so CheckOverlapping
                    // sees bitPosition1 up to bitPosition1 plus codedLength1; monotone
                    // little-endian position 3 with 4 bits becomes 1.
                    this.CorrectStartBitPosition(ref bitPosition1, Convert.ToInt32(codedLength1, this.formatProvider), endianessType1);

                    // check of exclusive signal instances.
                    // check update bit position within frame
                    if (updateBitPosition1 != -1)
                    {
                        // Here the bound is the frame's own payload length in bits, not the
                        // payload segment used for the PDU checks.
                        if (!CheckOverlapping(0, (frameLength * 8), updateBitPosition1, 1))
                        {
                            this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_UPDATE_BIT_POSITION_OUT_OF_FRAME, MessagePriority.Low, this, new object[] { kmatrixSignalInstance.Data.FibexId.GetValue(kmatrixSignalInstanceNode1), kmatrixFrame.Data.FibexId.GetValue(frameNode) });

                            throw new InvalidDataException();
                        }

                        // The update bit must not sit inside the instance's own signal bits.
                        if (CheckOverlapping(bitPosition1, codedLength1, updateBitPosition1, 1))
                        {
                            this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_UPDATE_BIT_POSITION_IN_SIGNALINSTANCE, MessagePriority.Low, this, new object[] { kmatrixSignalInstance.Data.FibexId.GetValue(kmatrixSignalInstanceNode1), kmatrixSignalInstance.Data.FibexId.GetValue(kmatrixSignalInstanceNode1), kmatrixFrame.Data.FibexId.GetValue(frameNode) });

                            throw new InvalidDataException();
                        }
                    }

                    // check all signal instances withing same frame for overlappings
                    foreach (var kmatrixSignalInstanceNode2 in
                     kmatrixFrame.Relations.IsParentOfKMatrixSignalInstance.Children(frameNode))
                    {
                        // check if pointers are not equal
                        if (kmatrixSignalInstanceNode1 != kmatrixSignalInstanceNode2)
                        {
                            // Every ordered pair of distinct instances in the frame is visited, so
                            // each instance's update bit is tested against every other instance's
                            // range.
                            int updateBitPosition2 = -1;
                            var kmatrixSignalNode2 =
                               kmatrixSignalInstance.Relations.IsChildOfKMatrixSignal.Children(kmatrixSignalInstanceNode2).First();
                            var kmatrixCodingNode2 = kmatrixSignal.Relations.IsParentOfKMatrixCoding.Children(kmatrixSignalNode2).First();
                            uint codedLength2 = Convert.ToUInt32(kmatrixCoding.Data.CodedBitLength.GetValue(kmatrixCodingNode2), this.formatProvider);
                            int bitPosition2 = Convert.ToInt32(kmatrixSignalInstance.Data.BitPosition.GetValue(kmatrixSignalInstanceNode2), this.formatProvider);
                            EEndianessType endianessType2 = kmatrixSignalInstance.Data.Endianess.GetValue(kmatrixSignalInstanceNode2).Value;

                            // All instances in one frame must share one endianness; any mismatch
                            // ends the check.
                            if (endianessType1 != endianessType2)
                            {
                                this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_BIT_POSITION_ENDIANESS_NOT_SAME, MessagePriority.Low, this, new object[] { kmatrixFrame.Data.ShortName.GetValue(frameNode) });

                                throw new InvalidDataException();
                            }

                            // get update bit position
                            short? updateBit2 = kmatrixSignalInstance.Data.UpdateBitPosition.GetValue(kmatrixSignalInstanceNode2);
                            if (updateBit2 != null)
                            {
                                updateBitPosition2 = Convert.ToInt32(kmatrixSignalInstance.Data.UpdateBitPosition.GetValue(kmatrixSignalInstanceNode2)
                                    , this.formatProvider);

                                // required for check below
                                if (updateBitPosition2 != -1)
                                {
                                    this.CorrectStartBitPosition(ref updateBitPosition2, 1, endianessType2);
                                }
                            }

                            // After the endianness check endianessType1 equals endianessType2, so
                            // both instances are corrected the same way.
                            this.CorrectStartBitPosition(ref bitPosition2, Convert.ToInt32(codedLength2, this.formatProvider), endianessType1);

                            // check overlapping of both signal instance update bits and its bit position
                            if (updateBitPosition1 != -1)
                            {
                                // search for signalinstances with erroneous update bit overlappings
                                if (CheckOverlapping(bitPosition2, codedLength2, updateBitPosition1, 1))
                                {
                                    this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_UPDATE_BIT_POSITION_IN_SIGNALINSTANCE, MessagePriority.Low, this, new object[] { kmatrixSignalInstance.Data.FibexId.GetValue(kmatrixSignalInstanceNode1), kmatrixSignalInstance.Data.FibexId.GetValue(kmatrixSignalInstanceNode2), kmatrixFrame.Data.FibexId.GetValue(frameNode) });

                                    throw new InvalidDataException();
                                }

                                // check overlapping of both signal instance update bits and its bit position
                                if ((updateBitPosition1 != -1) && CheckOverlapping(updateBitPosition1, 1, updateBitPosition2, 1))
                                {
                                    this.m_SendMessage.Invoke(MessageIDList.W_FLEXRAYKMFIBEXPLUS_UPDATE_BIT_POSITION_OVERLAP, MessagePriority.Low, this, new object[] { kmatrixSignalInstance.Data.FibexId.GetValue(kmatrixSignalInstanceNode1), kmatrixSignalInstance.Data.FibexId.GetValue(kmatrixSignalInstanceNode2), kmatrixFrame.Data.FibexId.GetValue(frameNode) });

                                    throw new InvalidDataException();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
