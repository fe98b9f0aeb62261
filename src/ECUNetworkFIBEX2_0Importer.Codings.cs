/*
 * Reads FIBEX XML elements into K-matrix entities, writing each value onto a given entity through
 * the shared accessor objects in kMatrixEntities. ExploreCoding walks a coding node's children to
 * set the coded and physical data types and the bit length, and passes a selected compu-method
 * node to ExploreCompuMethod. ExploreXmlCommonElementDetails stores a short name, then reads the
 * LONG-NAME and DESC siblings that follow it into German or English fields. ExploreLayoutDetails
 * reads bit position, byte order and length from a bit-length node and the siblings before it, and
 * writes them into either a sub-frame or a frame multiplexer. When required data is missing, the
 * code reports an error through m_SendMessage and then throws InvalidDataException.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using TorneTec.Hbc.Data;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Xml;

    internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Fills the coding entity from its XML node; a CODED-TYPE child is mandatory, and its
        /// absence is detected only after every child has been processed.
        /// </summary>
        private void ExploreCoding(XmlNode XmlCoding, IObjectBase coding)
        {
            IKMatrixCoding KEcu = this.kMatrixEntities.Coding;
            IKMatrixCodingData data = KEcu.Data;
            bool booldataType = false;
            bool booldcodedToPhys = false;

            // The first child of the coding node is taken as the short name, whatever its element
            // name is.
            data.ShortName.SetValue(coding, XmlCoding.FirstChild.InnerText.Trim());
            // Resets the flag for every coding before any child is read.
            data.InvalidValueCorrectness.SetValue(coding, false);

            // Children are handled in document order, so a later node of the same kind overwrites
            // values set by an earlier one.
            foreach (XmlNode pNode in XmlCoding.ChildNodes)
            {
                XmlNode newNode;
                switch (pNode.LocalName)
                {
                    case "CODED-TYPE":
                        // Recorded so the check after the loop can reject codings that have no
                        // CODED-TYPE.
                        booldataType = true;
                        if (pNode.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml") == null)
                        {
                            this.m_SendMessage(MessageIDList.IMP_FIBEX_DataTypeMissing, MessagePriority.Error, this, new object[] { this.IdAcc.GetValue(coding) });
                            throw new InvalidDataException();
                        }
                        data.CodedDataType.SetValue(coding, this.ConvertASAMtodSPACEDataType(pNode.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml").Value));

                        // BIT-LENGTH must be the first child of CODED-TYPE; a bit length placed
                        // anywhere else is treated as missing.
                        if (pNode.FirstChild.LocalName != "BIT-LENGTH")
                        {
                            this.m_SendMessage(MessageIDList.IMP_FIBEX_BitLengthMissing, MessagePriority.Error, this, new object[] { this.IdAcc.GetValue(coding) });
                            throw new InvalidDataException();
                        }
                        data.CodedBitLength.SetValue(coding, System.Convert.ToUInt32(pNode.FirstChild.InnerText.Trim(), formatProvider));

                        // Widths above 64 bits force the binary type whatever the declared base
                        // type was; for example, BIT-LENGTH 128 stores length 128 and type binary.
                        if (Convert.ToInt32(pNode.FirstChild.InnerText.Trim(), formatProvider) > 64)
                        {
                            data.CodedDataType.SetValue(coding, EDataTypes.ecuNwBinary);
                        }

                        EDataTypes dataTypeRT = data.CodedDataType.GetValue(coding).Value;

                        if (dataTypeRT == EDataTypes.ecuNwAsciString ||
                            dataTypeRT == EDataTypes.ecuNwBinary ||
                            dataTypeRT == EDataTypes.ecuNwUnicode ||
                            CheckValueCorrectness("0", dataTypeRT, System.Convert.ToUInt32(data.CodedBitLength.GetValue(coding), formatProvider)) != null)
                        { continue; }
                        data.CodedDataType.SetValue(coding, EDataTypes.ecuNwBinary);
                        break;

                    // A PHYSICAL-TYPE without an ASAM BASE-DATA-TYPE attribute is skipped, and the
                    // physical type stays unset.
                    case "PHYSICAL-TYPE":
                        if (pNode.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml") == null)
                        {
                            continue;
                        }
                        data.PhysicalDataType.SetValue(coding, ConvertASAMtodSPACEDataType(pNode.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml").Value));
                        break;

                    case "COMPU-METHODS":
                        // With several compu methods, only one is applied. If m_FIBEXPlusImporter
                        // is set, GetCorrectCompuMethod chooses it; otherwise the first method
                        // whose CATEGORY converts to table or identical is used.
                        if (pNode.ChildNodes.Count > 1)
                        {
                            if (m_FIBEXPlusImporter != null)
                            {
                                newNode = GetCorrectCompuMethod(pNode.ChildNodes);
                                ExploreCompuMethod(newNode, coding);
                                booldcodedToPhys = true;
                            }
                            else
                            {
                                foreach (XmlNode cd in pNode.ChildNodes)
                                {
                                    // The CATEGORY element is looked up under the "ho" prefix,
                                    // which is resolved by m_XmlNamespaceManager.
                                    XmlNode child = cd.SelectSingleNode("./ho:CATEGORY", this.m_XmlNamespaceManager); 
                                    if (ConvertCompuMethod(child.InnerText.Trim()) == ECodedToPhysConversionType.ecuNwTable)
                                    {
                                        ExploreCompuMethod(cd, coding);
                                         booldcodedToPhys = true;
                                         break;
                                    }
                                    else if (ConvertCompuMethod(child.InnerText.Trim()) == ECodedToPhysConversionType.ecuNwIdentical)
                                    {
                                        ExploreCompuMethod(cd, coding);
                                        booldcodedToPhys = true;
                                        break;
                                    }
                                }
                            }

                            // This warning is sent whenever more than one method was present, even
                            // if one of them was applied.
                            m_SendMessage(MessageIDList.IMP_FIBEX_EncodingRuleIgnored, MessagePriority.Warning, this, new object[] { this.IdAcc.GetValue(coding) });
                        }
                        else
                        {
                            // A single child is passed on without any check of its category.
                            ExploreCompuMethod(pNode.FirstChild, coding);
                            booldcodedToPhys = true;
                        }
                        break;

                    // A COMPU-METHOD placed directly under the coding is explored as it stands.
                    case "COMPU-METHOD":
                        booldcodedToPhys = true;
                        ExploreCompuMethod(pNode, coding);
                        break;
                }
            }
            if (!booldataType)
            {
                m_SendMessage(MessageIDList.IMP_FIBEX_CodedTypeMissing, MessagePriority.Error, this, new Object[] { this.IdAcc.GetValue(coding) });
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Expects the short-name node. Only the LONG-NAME and DESC siblings directly after it are
        /// read, and the walk stops at the first sibling of any other kind or at the end of the
        /// siblings.
        /// </summary>
        private void ExploreXmlCommonElementDetails(XmlNode XmlNodeToExplore, IObjectBase element)
        {
            IKMatrixAbstractNamedElementData data = kMatrixEntities.AbstractNamedElement.Data;

            data.ShortName.SetValue(element, XmlNodeToExplore.InnerText.Trim());

            XmlNodeToExplore = XmlNodeToExplore.NextSibling;

            if (XmlNodeToExplore == null)
            { return; }

            while ((XmlNodeToExplore.LocalName == "LONG-NAME") || (XmlNodeToExplore.LocalName == "DESC"))
            {
                switch (XmlNodeToExplore.LocalName)
                {
                    case "LONG-NAME":
                        // The xml:lang value is trimmed and upper-cased with en-US rules, so "de"
                        // and " De" both match DE. Languages other than DE and EN are ignored, and
                        // an element with no lang attribute goes to the English field.
                        if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace") != null)
                        {
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("DE"))
                            {
                                data.LongNameDe.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                            }
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("EN"))
                            {
                                data.LongNameEn.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                            }
                        }
                        else
                        {
                            data.LongNameEn.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                        }
                        break;
                    case "DESC":
                        // Uses the same language rules as LONG-NAME, but writes to the description
                        // fields.
                        if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace") != null)
                        {
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("DE"))
                            {
                                data.DescriptionDe.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                            }
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("EN"))
                            {
                                data.DescriptionEn.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                            }
                        }
                        else
                        {
                            data.DescriptionEn.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                        }
                        break;
                }
                // Moves to the next sibling; when none is left, the method returns, which ends the
                // walk.
                XmlNodeToExplore = XmlNodeToExplore.NextSibling;

                if (XmlNodeToExplore == null)
                { return; }
            }
        }
        /// <summary>
        /// The bit-length node must directly follow IS-HIGH-LOW-BYTE-ORDER, and the sibling before
        /// that one must hold the bit position; any other order is reported as a missing byte
        /// order.
        /// </summary>
        private void ExploreLayoutDetails(XmlNode bitLength, IObjectBase frameElement)
        {
            IKMatrixSubFrame pSubFrame = kMatrixEntities.SubFrame;
            IKMatrixFrameMultiplexer pFrameMux = kMatrixEntities.FrameMultiplexer;
            if (bitLength.PreviousSibling.LocalName == "IS-HIGH-LOW-BYTE-ORDER")
            {
                int lenght = Convert.ToInt32(bitLength.InnerText.Trim(), formatProvider);
                uint pos = Convert.ToUInt32(bitLength.PreviousSibling.PreviousSibling.InnerText.Trim(), formatProvider);
                EEndianessType endianess;
                // Only "true" or "1" select Motorola order, so "false", "0" or any other text
                // gives Intel order.
                if (bitLength.PreviousSibling.InnerText.Trim() == "true" || bitLength.PreviousSibling.InnerText.Trim() == "1")
                { endianess = EEndianessType.MotorolaMsbLsb; }
                else
                { endianess = EEndianessType.IntelLsbMsb; }
                // Entities that the sub-frame accessor cannot handle are written through the
                // frame-multiplexer accessor.
                if (pSubFrame.CanHandleEntity(frameElement))
                {
                    pSubFrame.Data.Endianess.SetValue(frameElement, endianess);
                    pSubFrame.Data.Length.SetValue(frameElement, lenght);
                    pSubFrame.Data.BitPosition.SetValue(frameElement, pos);
                }
                else
                {
                    pFrameMux.Data.Endianess.SetValue(frameElement, endianess);
                    pFrameMux.Data.Length.SetValue(frameElement, lenght);
                    pFrameMux.Data.BitPosition.SetValue(frameElement, pos);
                }
            }
            else
            {
                // The error message identifies the element by FibexIdAcc, while ExploreCoding uses
                // IdAcc.
                m_SendMessage(MessageIDList.IMP_FIBEX_ByteOrderMissing, MessagePriority.Error, this, new object[] { FibexIdAcc.GetValue(frameElement) });
                throw new InvalidDataException();
            }
        }
    }
}
