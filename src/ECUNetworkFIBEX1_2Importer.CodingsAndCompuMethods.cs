/*
 * Reads the XML description of a coding, including its coded and physical types, its computation
 * method, its unit, its constraints and its linear coefficients, and writes the results into the
 * coding entity of the shared kMatrixEntities model. Two other helpers fill the names and
 * descriptions of any named element and the bit layout of a sub-frame. ExploreCoding leads the
 * coding chain: it hands the COMPU-METHOD child to ExploreCompuMethod, which passes constraint
 * blocks to ExploreConstr (valid ranges go to ImportValidConstraint) and the conversion block to
 * ExploreCompuScales. Recoverable problems are reported through m_SendMessage as warnings and the
 * affected fields are set to null, while missing mandatory parts raise InvalidDataException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

using TorneTec.Hbc.Data;

using torneTec.Common.BusData.Model.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Common.BusData.Checker.Interfaces;
namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Handles one PHYS-CONSTRS or INTERNAL-CONSTRS block; the block's LocalName chooses
        /// whether physical or coded fields are written. InvalidValueCorrectness is one flag shared
        /// by both blocks and by ExploreCompuScales, so whichever of them writes last decides its
        /// value. For example, a NOT-VALID entry with closed LOWER-LIMIT 255 and UPPER-LIMIT 255
        /// stores "255" as the invalid value and sets the flag to true.
        /// </summary>
        void ExploreConstr(XmlNode constrs, IObjectBase coding, ECodedToPhysConversionType codedToPhysConversionType)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;
            // These flags are local to one call, so one NOT-VALID entry in PHYS-CONSTRS and
            // another in INTERNAL-CONSTRS do not clash.
            bool invalidFound = false;
            bool validFound = false;
            foreach (XmlNode constr in constrs.ChildNodes)
            {
                // An entry with no VALIDITY attribute counts as a valid range. A VALIDITY value
                // other than NOT-VALID or VALID is skipped.
                if (constr.Attributes["VALIDITY"] != null)
                {
                    if (constr.Attributes["VALIDITY"].Value.Trim() == "NOT-VALID")
                    {
                        // A second NOT-VALID entry in the same block cancels the invalid value for
                        // that side even if the first one was accepted.
                        if (invalidFound)
                        {
                            m_SendMessage((MessageIDList)821, MessagePriority.Warning, this, IdAcc.GetValue(coding));
                            codingData.InvalidValueCorrectness.SetValue(coding, false);
                            if (constrs.LocalName == "PHYS-CONSTRS")
                            {
                                codingData.PhysInvalidValue.SetValue(coding, null);
                            }
                            else if (constrs.LocalName == "INTERNAL-CONSTRS")
                            {
                                codingData.CodedInvalidValue.SetValue(coding, null);
                            }
                        }
                        else
                        {
                            invalidFound = true;
                            // An empty NOT-VALID entry only raises a warning and does not touch
                            // the flag, which ExploreCoding has already set to false.
                            if (!constr.HasChildNodes)
                            {
                                m_SendMessage(MessageIDList.KMI_FLX_ERR808, MessagePriority.Warning, this, IdAcc.GetValue(coding));
                            }
                            else if (constr.FirstChild.LocalName == constr.LastChild.LocalName)
                            {
                                m_SendMessage(MessageIDList.KMI_FLX_ERR808, MessagePriority.Warning, this, IdAcc.GetValue(coding));
                                codingData.InvalidValueCorrectness.SetValue(coding, false);
                                if (constrs.LocalName == "PHYS-CONSTRS")
                                {
                                    codingData.PhysInvalidValue.SetValue(coding, null);
                                }
                                else if (constrs.LocalName == "INTERNAL-CONSTRS")
                                {
                                    codingData.CodedInvalidValue.SetValue(coding, null);
                                }
                            }
                            else if (constr.FirstChild.InnerText.Trim() != constr.LastChild.InnerText.Trim())
                            {
                                m_SendMessage((MessageIDList)837, MessagePriority.Warning, this, IdAcc.GetValue(coding));
                                codingData.InvalidValueCorrectness.SetValue(coding, false);
                                if (constrs.LocalName == "PHYS-CONSTRS")
                                {
                                    codingData.PhysInvalidValue.SetValue(coding, null);
                                }
                                else if (constrs.LocalName == "INTERNAL-CONSTRS")
                                {
                                    codingData.CodedInvalidValue.SetValue(coding, null);
                                }
                            }
                            else
                            {
                                if (constrs.LocalName == "PHYS-CONSTRS")
                                {
                                    codingData.PhysInvalidValue.SetValue(coding, constr.FirstChild.InnerText.Trim());
                                }
                                else if (constrs.LocalName == "INTERNAL-CONSTRS")
                                {
                                    codingData.CodedInvalidValue.SetValue(coding, constr.FirstChild.InnerText.Trim());
                                }
                                // Both limits must be closed. An open
                                // bound would exclude the very point that marks the invalid value.
                                if (ConvertXmlLimitIntervalType(constr.FirstChild) != torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType.CLOSED ||
                                    ConvertXmlLimitIntervalType(constr.LastChild) != torneTec.FlexRayMM.FlexRayDataModel.Interfaces.EIntervalType.CLOSED)
                                {
                                    m_SendMessage((MessageIDList)848, MessagePriority.Warning, this, IdAcc.GetValue(coding));
                                    codingData.InvalidValueCorrectness.SetValue(coding, false);
                                    // Here both the physical and the coded invalid values are
                                    // cleared, whichever block is being read.
                                    codingData.PhysInvalidValue.SetValue(coding, null);
                                    codingData.CodedInvalidValue.SetValue(coding, null);
                                }
                                else
                                {
                                    codingData.InvalidValueCorrectness.SetValue(coding, true);
                                }
                            }
                        }
                    }
                    if (constr.Attributes["VALIDITY"].Value.Trim() == "VALID")
                    {
                        ImportValidConstraint(constrs, constr, coding, ref validFound);
                    }
                }
                else
                {
                    ImportValidConstraint(constrs, constr, coding, ref validFound);
                }
            }
        }
        /// <summary>
        /// ValidAlreadyFound is shared with the caller's loop across one constraint block. The
        /// first valid entry copies each limit's text and interval type, and any later valid entry
        /// in the same block reports a warning and nulls that side's min and max. The interval
        /// types are kept.
        /// </summary>
        void ImportValidConstraint(XmlNode constrs, XmlNode Constr, IObjectBase coding, ref bool ValidAlreadyFound)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;
            if (ValidAlreadyFound)
            {
                m_SendMessage((MessageIDList)841, MessagePriority.Warning, this, IdAcc.GetValue(coding));
                if (constrs.LocalName == "PHYS-CONSTRS")
                {
                    codingData.PhysicalMaxValue.SetValue(coding, null);
                    codingData.PhysicalMinValue.SetValue(coding, null);
                }
                else if (constrs.LocalName == "INTERNAL-CONSTRS")
                {
                    codingData.CodedMaxValue.SetValue(coding, null);
                    codingData.CodedMinValue.SetValue(coding, null);
                }
            }
            else
            {
                // A missing LOWER-LIMIT or UPPER-LIMIT leaves the matching field as it was. Other
                // child elements are ignored.
                foreach (XmlElement limit in Constr.ChildNodes)
                {
                    if (limit.LocalName == "LOWER-LIMIT")
                    {
                        if (constrs.LocalName == "PHYS-CONSTRS")
                        {
                            codingData.PhysicalMinValue.SetValue(coding, limit.InnerText.Trim());
                            codingData.PhysicalMinValueIntervalType.SetValue(coding, ConvertXmlLimitIntervalType(limit));
                        }
                        else if (constrs.LocalName == "INTERNAL-CONSTRS")
                        {
                            codingData.CodedMinValue.SetValue(coding, limit.InnerText.Trim());
                            codingData.CodedMinValueIntervalType.SetValue(coding, ConvertXmlLimitIntervalType(limit));
                        }
                    }
                    if (limit.LocalName == "UPPER-LIMIT")
                    {
                        if (constrs.LocalName == "PHYS-CONSTRS")
                        {
                            codingData.PhysicalMaxValue.SetValue(coding, limit.InnerText.Trim());
                            codingData.PhysicalMaxValueIntervalType.SetValue(coding, ConvertXmlLimitIntervalType(limit));
                        }
                        else if (constrs.LocalName == "INTERNAL-CONSTRS")
                        {
                            codingData.CodedMaxValue.SetValue(coding, limit.InnerText.Trim());
                            codingData.CodedMaxValueIntervalType.SetValue(coding, ConvertXmlLimitIntervalType(limit));
                        }
                    }
                }
                ValidAlreadyFound = true;
            }
        }
        /// <summary>
        /// The coefficients are read only when the stored conversion type is LINEAR. The conversion
        /// type is read from the model and not from the parameter, so CATEGORY must already have
        /// been processed.
        /// </summary>
        void ExploreCompuScales(XmlNode CompuScales, IObjectBase coding, ECodedToPhysConversionType codedToPhysConversionType)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;
            if (codingData.CodedToPhysConversionType.GetValue(coding).Value == ECodedToPhysConversionType.LINEAR)
            {
                // The count covers all COMPU-SCALE children together. Two scales with two
                // numerators each give 4 and trigger the warning, and so does a single numerator.
                XmlNodeList numerators = CompuScales.SelectNodes(@"./ho:COMPU-SCALE/ho:COMPU-RATIONAL-COEFFS/ho:COMPU-NUMERATOR/ho:V", m_XmlNamespaceManager);
                if (numerators.Count != 2)
                {
                    m_SendMessage((MessageIDList)842, MessagePriority.Warning, this, IdAcc.GetValue(coding));
                    codingData.InvalidValueCorrectness.SetValue(coding, false);
                    return;
                }
                // The numerator values are taken in document order: the first V becomes N0 and the
                // second becomes N1.
                codingData.N0.SetValue(coding, numerators[0].InnerText.Trim());
                codingData.N1.SetValue(coding, numerators[1].InnerText.Trim());
            }
        }
        /// <summary>
        /// Children are handled in document order. The conversion type passed to ExploreConstr and
        /// ExploreCompuScales is whatever the model holds when that child is reached, so it matches
        /// this method's CATEGORY only if CATEGORY comes first. Children with other names are
        /// ignored.
        /// </summary>
        void ExploreCompuMethod(XmlNode XmlCompuMethod, IObjectBase coding)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;
            foreach (XmlNode child in XmlCompuMethod.ChildNodes)
            {
                switch (child.LocalName)
                {
                    case "CATEGORY":
                        codingData.CodedToPhysConversionType.SetValue(coding, ConvertCompuMethod(child.InnerText.Trim()));
                        break;
                    case "UNIT-REF":
                        XmlNode unit = null;
                        // A unit reference that is not found in UnitDictionary stops the import.
                        // The message for it carries no object id.
                        if (!UnitDictionary.TryGetValue(child.Attributes["ID-REF"].Value.Trim(), out unit))
                        {
                            m_SendMessage((MessageIDList)824, MessagePriority.Default, this, null);
                            throw new InvalidDataException();
                        }
                        codingData.UnitDisplayName.SetValue(coding, unit.SelectSingleNode("./ho:DISPLAY-NAME", m_XmlNamespaceManager).InnerText.Trim());
                        break;
                    case "PHYS-CONSTRS":
                        ExploreConstr(child, coding, codingData.CodedToPhysConversionType.GetValue(coding).Value);
                        break;
                    case "INTERNAL-CONSTRS":
                        ExploreConstr(child, coding, codingData.CodedToPhysConversionType.GetValue(coding).Value);
                        break;
                    case "COMPU-INTERNAL-TO-PHYS":
                        // FirstChild is expected to be the COMPU-SCALES container.
                        ExploreCompuScales(child.FirstChild, coding, codingData.CodedToPhysConversionType.GetValue(coding).Value);
                        break;
                }
            }
        }
        /// <summary>
        /// The first child's text is taken as the short name. The correctness flag starts at false
        /// so that only an accepted invalid-value definition can set it to true.
        /// </summary>
        void ExploreCoding(XmlNode XmlCoding, IObjectBase coding)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;
            bool codedTypeFound = false;
            bool compuMethodFound = false;
            codingData.ShortName.SetValue(coding, XmlCoding.FirstChild.InnerText.Trim());
            codingData.InvalidValueCorrectness.SetValue(coding, false);
            foreach (XmlNode child in XmlCoding.ChildNodes)
            {
                switch (child.LocalName)
                {
                    case "CODED-TYPE":
                        codedTypeFound = true;
                        // The base data type attribute must be in the ASAM namespace. Without it
                        // in CODED-TYPE the coding cannot be imported, while PHYSICAL-TYPE below
                        // simply skips the element.
                        if (child.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml") == null)
                        {
                            m_SendMessage((MessageIDList)820, MessagePriority.Default, this, IdAcc.GetValue(coding));
                            throw new InvalidDataException();
                        }
                        codingData.CodedDataType.SetValue(coding, ConvertASAMtodSPACEDataType(child.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml").Value));
                        // BIT-LENGTH must be the first child of CODED-TYPE.
                        if (child.FirstChild.LocalName != "BIT-LENGTH")
                        {
                            m_SendMessage((MessageIDList)838, MessagePriority.Default, this, IdAcc.GetValue(coding));
                            throw new InvalidDataException();
                        }
                        // The bit length is parsed as unsigned first, so a negative length throws
                        // before the 64-bit check runs. A length of 72 with a 64-bit type, for
                        // example, is stored as 72 and the type becomes UNKNOWN.
                        codingData.CodedBitLength.SetValue(coding, Convert.ToUInt32(child.FirstChild.InnerText.Trim(), formatProvider));
                        if (Convert.ToInt32(child.FirstChild.InnerText.Trim(), formatProvider) > 64)
                        {
                            codingData.CodedDataType.SetValue(coding, EDataTypes.UNKNOWN);
                        }
                        // The type is read back after the possible downgrade, so a length over 64
                        // also skips the probe below.
                        EDataTypes codedDataType = codingData.CodedDataType.GetValue(coding).Value;
                        // Byte fields, byte arrays and UNKNOWN skip the probe. For other types,
                        // the value "0" is checked against the type and bit length. A null result
                        // (the value does not fit) makes the type downgrade to UNKNOWN.
                        if (!(codedDataType == EDataTypes.TYPE_BYTEFIELD || codedDataType == EDataTypes.TYPE_BYTEARRAY || codedDataType == EDataTypes.UNKNOWN ||
                            CheckValueCorrectness("0", codedDataType, Convert.ToUInt32(codingData.CodedBitLength.GetValue(coding), formatProvider)) != null))
                        {
                            codingData.CodedDataType.SetValue(coding, EDataTypes.UNKNOWN);
                        }
                        break;
                    case "PHYSICAL-TYPE":
                        if (child.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml") == null)
                        {
                            continue;
                        }
                        codingData.PhysicalDataType.SetValue(coding, ConvertASAMtodSPACEDataType(child.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml").Value));
                        break;
                    case "COMPU-METHOD":
                        // compuMethodFound is set but never checked. Only a missing CODED-TYPE
                        // stops the import.
                        compuMethodFound = true;
                        ExploreCompuMethod(child, coding);
                        break;
                }
            }

            if (!codedTypeFound)
            {
                m_SendMessage((MessageIDList)819, MessagePriority.Default, this, IdAcc.GetValue(coding));
                throw new InvalidDataException();
            }
        }
        /// <summary>
        /// XmlNodeToExplore is expected to be the short-name node. The following siblings are read
        /// only while they are LONG-NAME or DESC, and the walk stops at the first other sibling or
        /// at the end.
        /// </summary>
        void ExploreXmlCommonElementDetails(XmlNode XmlNodeToExplore, IObjectBase element)
        {
            IKMatrixAbstractNamedElementData namedElementData = kMatrixEntities.AbstractNamedElement.Data;
            namedElementData.ShortName.SetValue(element, XmlNodeToExplore.InnerText.Trim());
            XmlNodeToExplore = XmlNodeToExplore.NextSibling;
            if (XmlNodeToExplore == null)
            {
                return;
            }
            while (XmlNodeToExplore.LocalName == "LONG-NAME" || XmlNodeToExplore.LocalName == "DESC")
            {
                switch (XmlNodeToExplore.LocalName)
                {
                    case "LONG-NAME":
                        // The xml:lang value is trimmed and upper-cased with a fixed culture, so
                        // "de", "De" and "DE" all select the German field. Languages other than DE
                        // or EN are ignored, and a text without xml:lang is treated as English.
                        // Repeated entries for one language overwrite each other, so the last one
                        // wins.
                        if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace") != null)
                        {
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("DE"))
                            {
                                namedElementData.LongNameDe.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                            }
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("EN"))
                            {
                                namedElementData.LongNameEn.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                            }
                        }
                        else
                        {
                            namedElementData.LongNameEn.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                        }
                        break;
                    case "DESC":
                        if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace") != null)
                        {
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("DE"))
                            {
                                namedElementData.DescriptionDe.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                            }
                            if (XmlNodeToExplore.Attributes.GetNamedItem("lang", "http://www.w3.org/XML/1998/namespace").Value.Trim().ToUpper(CultureInfo.GetCultureInfo("en-US")).Equals("EN"))
                            {
                                namedElementData.DescriptionEn.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                            }
                        }
                        else
                        {
                            namedElementData.DescriptionEn.SetValue(element, XmlNodeToExplore.InnerText.Trim());
                        }
                        break;
                }
                XmlNodeToExplore = XmlNodeToExplore.NextSibling;
                if (XmlNodeToExplore == null)
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Works backwards from BIT-LENGTH. Its previous sibling must be IS-HIGH-LOW-BYTE-ORDER and
        /// the sibling before that holds the bit position. For example, 8, false, 16 gives position
        /// 8, length 16 and little endian.
        /// </summary>
        void ExploreLayoutDetails(XmlNode bitLength, IObjectBase frame)
        {
            IKMatrixSubFrame subFrame = kMatrixEntities.SubFrame;

            // Length is written before the byte-order check, so it stays set even when the method
            // then throws.
            subFrame.Data.Length.SetValue(frame, Convert.ToInt32(bitLength.InnerText.Trim(), formatProvider));
            if (bitLength.PreviousSibling.LocalName == "IS-HIGH-LOW-BYTE-ORDER")
            {
                subFrame.Data.BitPosition.SetValue(frame, Convert.ToUInt32(bitLength.PreviousSibling.PreviousSibling.InnerText.Trim(), formatProvider));
                // Only the literal texts "true" or "1" select big endian. Any other text,
                // including "TRUE", selects little endian.
                if (bitLength.PreviousSibling.InnerText.Trim() == "true" || bitLength.PreviousSibling.InnerText.Trim() == "1")
                {
                    subFrame.Data.Endianess.SetValue(frame, EEndianessType.BigEndianType);
                }
                else
                {
                    subFrame.Data.Endianess.SetValue(frame, EEndianessType.LittleEndianType);
                }
            }
            else
            {
                m_SendMessage((MessageIDList)830, MessagePriority.Default, this, IdAcc.GetValue(frame));
                throw new InvalidDataException();
            }
        }
    }
}
