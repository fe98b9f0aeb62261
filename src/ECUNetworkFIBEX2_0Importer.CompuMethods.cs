/*
 * Turns FIBEX 2.0 computation-method XML into coding data: value limits, invalid values, linear
 * factors and a unit display name. GetCorrectCompuMethod picks one COMPU-METHOD node from a list,
 * and ExploreCompuMethod walks that node's children in document order. It sends constraint blocks
 * to ExploreConstr, which keeps NOT-VALID intervals as invalid values and hands valid ones to
 * ImportValidConstraint for the min/max limits. It sends the internal-to-phys block to
 * ExploreCompuScales for the linear factors. Every result is written through
 * kMatrixEntities.Coding.Data; problems go out through m_SendMessage, and the affected values are
 * set to null. CATEGORY must come before the constraint and scale children, since those read the
 * conversion type it stores.
 */
using System;
using System.IO;
using System.Xml;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Implements a <see cref="ECUNetworkFileReaderWorker"/>.
    /// </summary>
    internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        #region private



        /// <summary>
        /// Trims the ASAM type name and matches it case-sensitively. ASCII strings map to
        /// UTF8STRING, while Unicode strings, byte fields, bit fields and any unrecognised name,
        /// such as "a_uint8", fall to DATAAREA, so unknown input never throws. A null argument
        /// fails inside Trim.
        /// </summary>
        private EDataTypes ConvertASAMtodSPACEDataType(string ASAMDataType)
        {
            EDataTypes result;
            switch (ASAMDataType.Trim())
            {
                case "A_UINT8": result = EDataTypes.UINT8; break;
                case "A_INT8": result = EDataTypes.INT8; break;
                case "A_UINT16": result = EDataTypes.UINT16; break;
                case "A_INT16": result = EDataTypes.INT16; break;
                case "A_UINT32": result = EDataTypes.UINT32; break;
                case "A_INT32": result = EDataTypes.INT32; break;
                case "A_UINT64": result = EDataTypes.UINT64; break;
                case "A_INT64": result = EDataTypes.INT64; break;
                case "A_FLOAT32": result = EDataTypes.FLOAT32; break;
                case "A_FLOAT64": result = EDataTypes.FLOAT64; break;
                case "A_ASCIISTRING": result = EDataTypes.UTF8STRING; break;
                case "A_UNICODE2STRING": result = EDataTypes.DATAAREA; break;
                case "A_BYTEFIELD": result = EDataTypes.DATAAREA; break;
                case "A_BITFIELD": result = EDataTypes.DATAAREA; break;
                case "OTHER": result = EDataTypes.OTHER; break;
                default: result = EDataTypes.DATAAREA; break;
            }
            return result;
        }

        /// <summary>
        /// Only IDENTICAL, LINEAR, TEXTTABLE and SCALE-LINEAR-TEXTTABLE get their own conversion
        /// type. SCALE-LINEAR, TAB-NOINTP, FORMULA and unknown categories all collapse to OTHER and
        /// cannot be told apart later.
        /// </summary>
        private ECodedToPhysConversionType ConvertCompuMethod(string compuMethod)
        {
            ECodedToPhysConversionType result;
            switch (compuMethod.Trim())
            {
                case "IDENTICAL": result = ECodedToPhysConversionType.IDENTICAL; break;
                case "LINEAR": result = ECodedToPhysConversionType.LINEAR; break;
                case "SCALE-LINEAR": result = ECodedToPhysConversionType.OTHER; break;
                case "TEXTTABLE": result = ECodedToPhysConversionType.TEXT_TABLE; break;
                case "TAB-NOINTP": result = ECodedToPhysConversionType.OTHER; break;
                case "FORMULA": result = ECodedToPhysConversionType.OTHER; break;
                case "SCALE-LINEAR-TEXTTABLE": result = ECodedToPhysConversionType.TEXT_TABLE_PARTITIONED_BY_LINEAR_SCALE; break;
                default: result = ECodedToPhysConversionType.OTHER; break;
            }
            return result;
        }

        /// <summary>
        /// Picks by priority: the first LINEAR method wins at once, else the last IDENTICAL, else
        /// the last TEXTTABLE, else the first node seen. Examples: [TEXTTABLE, IDENTICAL,
        /// IDENTICAL] gives the second IDENTICAL, [FORMULA, TEXTTABLE] gives TEXTTABLE, and
        /// [FORMULA, SCALE-LINEAR] gives the FORMULA node. An empty list returns null. A method
        /// without a CATEGORY child fails when its InnerText is read.
        /// </summary>
        private XmlNode GetCorrectCompuMethod(XmlNodeList CompuMethodList)
        {
            XmlNode retVal = null;
            XmlNode TextTable = null;
            XmlNode IdenticalMethod = null;
            XmlNode OtherMethod = null;
            XmlNode FirstMethod = null;

            foreach (XmlNode node in CompuMethodList)
            {
                XmlNode xmlCompuCategory = node.SelectSingleNode(@"./ho:CATEGORY", m_XmlNamespaceManager);
                ECodedToPhysConversionType codedToPhysConversionType = ConvertCompuMethod(xmlCompuCategory.InnerText.Trim());
                switch (codedToPhysConversionType)
                {
                    case ECodedToPhysConversionType.LINEAR:
                        {
                            retVal = node;
                            break;
                        }
                    case ECodedToPhysConversionType.IDENTICAL:
                        {
                            IdenticalMethod = node;
                            break;
                        }
                    case ECodedToPhysConversionType.TEXT_TABLE:
                        {
                            TextTable = node;
                            break;
                        }
                }
                // Leaving the loop here means no later node can displace the LINEAR match; it also
                // skips the fallback assignment below.
                if (codedToPhysConversionType == ECodedToPhysConversionType.LINEAR)
                {
                    break;
                }
                // Only the first non-LINEAR node is kept as the fallback, whatever its category.
                if (OtherMethod == null)
                {
                    OtherMethod = node;
                }
            }

            if (retVal != null)
            {
                FirstMethod = retVal;
            }
            else if (IdenticalMethod != null)
            {
                FirstMethod = IdenticalMethod;
            }
            else if (TextTable != null)
            {
                FirstMethod = TextTable;
            }
            else
            {
                FirstMethod = OtherMethod;
            }

            return FirstMethod;

        }

        /// <summary>
        /// A missing INTERVAL-TYPE attribute counts as CLOSED. Any value other than OPEN, CLOSED or
        /// INFINITE, including different casing, throws InvalidDataException and ends the import of
        /// the coding.
        /// </summary>
        private EIntervalType ConvertXmlLimitIntervalType(XmlNode Limit)
        {
            EIntervalType intervalType;
            if (Limit.Attributes["INTERVAL-TYPE"] != null)
            {
                switch (Limit.Attributes["INTERVAL-TYPE"].Value.Trim())
                {
                    case "OPEN":
                        {
                            intervalType = EIntervalType.OPEN;
                            break;
                        }
                    case "CLOSED":
                        {
                            intervalType = EIntervalType.CLOSED;
                            break;
                        }
                    case "INFINITE":
                        {
                            intervalType = EIntervalType.INFINITE;
                            break;
                        }
                    default:
                        {
                            throw new InvalidDataException();
                        }
                }
            }
            else
            {
                intervalType = EIntervalType.CLOSED;
            }

            return intervalType;
        }

        private void ExploreConstr(XmlNode constrs, IObjectBase coding, ECodedToPhysConversionType codedToPhysConversionType)
        {
            // The constrs node's local name, PHYS-CONSTRS or INTERNAL-CONSTRS, decides whether
            // physical or coded properties are written. Any other name leaves the value fields
            // untouched.
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;

            // These flags span all intervals of one constraint block. ValidAlreadyFound is passed
            // by reference so that ImportValidConstraint can report a second valid interval.
            bool NotValidAlreadyFound = false;
            bool ValidAlreadyFound = false;

            foreach (XmlNode Constr in constrs.ChildNodes)
            {
                if (Constr.Attributes["VALIDITY"] != null)
                {
                    //If at least two not valid the whole xml is not compliant with the FIBEX2.0 standard
                    if (Constr.Attributes["VALIDITY"].Value.Trim() == "NOT-VALID")
                    {

                        if (!NotValidAlreadyFound)
                        {
                            // Only the first NOT-VALID interval is checked for an invalid value;
                            // every later one takes the multiple-intervals branch.
                            NotValidAlreadyFound = true;

                            if (!Constr.HasChildNodes)
                            {
                                // An empty interval is reported but, unlike the other error
                                // branches, leaves InvalidValueCorrectness and the stored invalid
                                // values unchanged.
                                m_SendMessage( MessageIDList.FIBEX20IMPORT_MISSING_INTERNALORPHYSICALLIMIT, MessagePriority.FATAL_ERROR, this, IdAcc.GetValue(coding));
                            }
                            else if (Constr.FirstChild.LocalName == Constr.LastChild.LocalName)
                            {
                                // Equal local names for the first and last child mean only one
                                // kind of limit is present, e.g. a single LOWER-LIMIT child, so no
                                // point value can be formed.
                                m_SendMessage(MessageIDList.FIBEX20IMPORT_MISSING_INTERNALORPHYSICALLIMIT, MessagePriority.FATAL_ERROR, this, IdAcc.GetValue(coding));
                                codingData.InvalidValueCorrectness.SetValue(coding,(false));
                                if (constrs.LocalName == "PHYS-CONSTRS")
                                {
                                    codingData.PhysInvalidValue.SetValue(coding,(null));
                                }
                                else
                                {
                                    if (constrs.LocalName == "INTERNAL-CONSTRS")
                                    {
                                        codingData.CodedInvalidValue.SetValue(coding,(null));
                                    }
                                }
                            }
                            //If both are present then internal limits should be the same
                            else if (Constr.FirstChild.InnerText.Trim() != Constr.LastChild.InnerText.Trim())
                            {
                                // An invalid value must be a single point, so lower and upper
                                // limit texts must match; LOWER-LIMIT 254 with UPPER-LIMIT 255
                                // lands here.
                                m_SendMessage(MessageIDList.FIBEX20IMPORT_INTERNALLIMITS_UNEQUAL, MessagePriority.FATAL_ERROR, this, IdAcc.GetValue(coding));
                                codingData.InvalidValueCorrectness.SetValue(coding,(false));
                                if (constrs.LocalName == "PHYS-CONSTRS")
                                {
                                    codingData.PhysInvalidValue.SetValue(coding,(null));
                                }
                                else
                                {
                                    if (constrs.LocalName == "INTERNAL-CONSTRS")
                                    {
                                        codingData.CodedInvalidValue.SetValue(coding,(null));
                                    }
                                }
                            }
                            else
                            {
                                //physInvalidValue and codedInvalidValue are stored as strings here
                                if (constrs.LocalName == "PHYS-CONSTRS")
                                {
                                    // For LOWER-LIMIT 255 and UPPER-LIMIT 255 the text "255" is
                                    // stored for the block named by constrs.
                                    codingData.PhysInvalidValue.SetValue(coding,(Constr.FirstChild.InnerText.Trim()));
                                }
                                else
                                {
                                    if (constrs.LocalName == "INTERNAL-CONSTRS")
                                    {
                                        codingData.CodedInvalidValue.SetValue(coding,(Constr.FirstChild.InnerText.Trim()));
                                    }
                                }

                                //This identifies the VALID/INVALID value
                                //ISO 17356-4:2005, 3.1.6.10: The value "closed" is used, when the VALID/INVALID value is included in the value range
                                if ((ConvertXmlLimitIntervalType(Constr.FirstChild) != EIntervalType.CLOSED) || (ConvertXmlLimitIntervalType(Constr.LastChild) != EIntervalType.CLOSED))
                                {
                                    // Both limits must be CLOSED, with a missing attribute
                                    // counting as closed. On failure both the physical and the
                                    // coded invalid values are cleared, not just the one for this
                                    // block.
                                    m_SendMessage(MessageIDList.INTERVAL_TYPE_NOT_CLOSED, MessagePriority.FATAL_ERROR, this, IdAcc.GetValue(coding));
                                    codingData.InvalidValueCorrectness.SetValue(coding,(false));
                                    //physInvalidValue and codedInvalidValue are erased
                                    codingData.PhysInvalidValue.SetValue(coding,(null));
                                    codingData.CodedInvalidValue.SetValue(coding,(null));
                                }
                                else
                                {
                                    // Correctness is set true only when a point value was stored
                                    // and both ends are closed. A later block can still set it
                                    // back to false.
                                    codingData.InvalidValueCorrectness.SetValue(coding,(true));
                                }
                            }
                        }
                        else
                        {
                            // Any second NOT-VALID interval voids the invalid value for this
                            // block, even when the first one was well formed.
                            m_SendMessage(MessageIDList.FIBEX20IMPORT_MULTIPLE_NOT_VALID_INTERVALS, MessagePriority.FATAL_ERROR, this, IdAcc.GetValue(coding));
                            codingData.InvalidValueCorrectness.SetValue(coding,(false));
                            if (constrs.LocalName == "PHYS-CONSTRS")
                            {
                                codingData.PhysInvalidValue.SetValue(coding,(null));
                            }
                            else
                            {
                                if (constrs.LocalName == "INTERNAL-CONSTRS")
                                {
                                    codingData.CodedInvalidValue.SetValue(coding,(null));
                                }
                            }
                        }

                    }

                    // This is a separate check rather than an else branch; VALIDITY values other
                    // than VALID and NOT-VALID are skipped entirely.
                    if (Constr.Attributes["VALIDITY"].Value.Trim() == "VALID")
                    {
                        ImportValidConstraint(constrs, Constr, coding, ref ValidAlreadyFound);
                    }

                }
                else//ISO 17356-4:2005, 3.1.6.10: When no attribute VALIDITY is present all values within the value range are valid.
                {
                    // Intervals without VALIDITY are imported as valid, so they count towards the
                    // single valid interval allowed.
                    ImportValidConstraint(constrs, Constr, coding, ref ValidAlreadyFound);
                }
            }
        }

        /// <summary>
        /// The first valid interval copies each LOWER-LIMIT and UPPER-LIMIT text, with its interval
        /// type, into the min/max properties of the block. Every later one is reported and clears
        /// both min and max of that block. The foreach casts each child to XmlElement, so a
        /// non-element child such as an XML comment throws InvalidCastException.
        /// </summary>
        private void ImportValidConstraint(XmlNode constrs, XmlNode Constr, IObjectBase coding, ref bool ValidAlreadyFound)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;

            // The flag stays true, so every further valid interval also clears the limits. The
            // min/max interval types are left as they were.
            if (ValidAlreadyFound)
            {
                m_SendMessage(MessageIDList.FIBEX20IMPORT_MULTIPLE_STANDARD_INTERVALS, MessagePriority.FATAL_ERROR, this, IdAcc.GetValue(coding));
                if (constrs.LocalName == "PHYS-CONSTRS")
                {
                    codingData.PhysicalMaxValue.SetValue(coding,(null));
                    codingData.PhysicalMinValue.SetValue(coding,(null));
                    return;
                }
                else
                {
                    if (constrs.LocalName == "INTERNAL-CONSTRS")
                    {
                        codingData.CodedMaxValue.SetValue(coding,(null));
                        codingData.CodedMinValue.SetValue(coding,(null));
                        return;
                    }
                }
            }
            else
            {
                // A limit missing from the interval leaves the earlier value of that property in
                // place; only the limits present are written.
                foreach (XmlElement elem in Constr.ChildNodes)
                {
                    if (elem.LocalName == "LOWER-LIMIT")
                    {
                        if (constrs.LocalName == "PHYS-CONSTRS")
                        {
                            codingData.PhysicalMinValue.SetValue(coding,(elem.InnerText.Trim()));
                            codingData.PhysicalMinValueIntervalType.SetValue(coding,(ConvertXmlLimitIntervalType(elem)));
                        }
                        else
                        {
                            if (constrs.LocalName == "INTERNAL-CONSTRS")
                            {
                                codingData.CodedMinValue.SetValue(coding,(elem.InnerText.Trim()));
                                codingData.CodedMinValueIntervalType.SetValue(coding,(ConvertXmlLimitIntervalType(elem)));
                            }
                        }
                    }
                    if (elem.LocalName == "UPPER-LIMIT")
                    {
                        if (constrs.LocalName == "PHYS-CONSTRS")
                        {
                            codingData.PhysicalMaxValue.SetValue(coding,(elem.InnerText.Trim()));
                            codingData.PhysicalMaxValueIntervalType.SetValue(coding,(ConvertXmlLimitIntervalType(elem)));
                        }
                        else
                        {
                            if (constrs.LocalName == "INTERNAL-CONSTRS")
                            {
                                codingData.CodedMaxValue.SetValue(coding,(elem.InnerText.Trim()));
                                codingData.CodedMaxValueIntervalType.SetValue(coding,(ConvertXmlLimitIntervalType(elem)));
                            }
                        }
                    }

                }
                // Set even if the interval had no limit children, so a later interval still counts
                // as a duplicate.
                ValidAlreadyFound = true;
            }
        }

        /// <summary>
        /// Reads the type stored on the coding rather than the codedToPhysConversionType argument,
        /// so the CATEGORY must already have been stored; otherwise .Value on the empty nullable
        /// throws InvalidOperationException.
        /// </summary>
        private void ExploreCompuScales(XmlNode CompuScales, IObjectBase coding, ECodedToPhysConversionType codedToPhysConversionType)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;

            //ISO 17356-4:2005, 3.1.4.4: In this case only linear formulas can be used for the import.
            if (codingData.CodedToPhysConversionType.GetValue(coding).Value == ECodedToPhysConversionType.LINEAR)
            {
                // This collects the numerator V values of every COMPU-SCALE. Denominators are not
                // read.
                XmlNodeList xmlFactors = CompuScales.SelectNodes(@"./ho:COMPU-SCALE/ho:COMPU-RATIONAL-COEFFS/ho:COMPU-NUMERATOR/ho:V", m_XmlNamespaceManager);
                // Exactly two values are accepted. With V 0 and V 0.5, N0 becomes "0" and N1
                // "0.5", both kept as trimmed text. Two linear scales would yield four values and
                // take the error path.
                if (xmlFactors.Count != 2)
                {
                    m_SendMessage(MessageIDList.FIBEX20IMPORT_ONLY_FIRST_LINEAR_COMPU_SCALE_IMPORTED_FOR_CODING_OBJECT, MessagePriority.FATAL_ERROR, this, IdAcc.GetValue(coding));
                    codingData.InvalidValueCorrectness.SetValue(coding,(false));
                    return;
                }

                codingData.N0.SetValue(coding,(xmlFactors[0].InnerText.Trim()));
                codingData.N1.SetValue(coding,(xmlFactors[1].InnerText.Trim()));
            }
        }

        /// <summary>
        /// Children are handled in document order. Unknown child names are ignored, and a repeated
        /// CATEGORY overwrites the earlier conversion type.
        /// </summary>
        private void ExploreCompuMethod(XmlNode XmlCompuMethod, IObjectBase coding)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;

            foreach (XmlNode node in XmlCompuMethod.ChildNodes)
            {
                // Re-read on every child so that constraint and scale children see a CATEGORY that
                // appears before them. If none has been stored yet, .Value below throws
                // InvalidOperationException.
                ECodedToPhysConversionType? CodedToPhysConversionType = codingData.CodedToPhysConversionType.GetValue(coding);
                switch (node.LocalName)
                {
                    case "CATEGORY":
                        {
                            codingData.CodedToPhysConversionType.SetValue(coding, (ConvertCompuMethod(node.InnerText.Trim())));
                            break;
                        }
                    case "UNIT-REF":
                        {
                            XmlNode Unit = null;
                            // UnitDictionary is looked up by the trimmed ID-REF. A UNIT-REF
                            // without that attribute fails with NullReferenceException before the
                            // lookup.
                            if (!UnitDictionary.TryGetValue(node.Attributes["ID-REF"].Value.Trim(), out Unit))
                            {
                                m_SendMessage(MessageIDList.FIBEX20IMPORT_CANT_FIND_LINKED_UNIT, MessagePriority.ERROR, this, null);
                                // A dangling unit reference is sent with ERROR priority and no
                                // object id, then aborts with InvalidDataException.
                                throw new InvalidDataException();
                            }
                            else
                            {
                                // The referenced unit must have a DISPLAY-NAME child, otherwise
                                // reading its text throws NullReferenceException.
                                codingData.UnitDisplayName.SetValue(coding,(Unit.SelectSingleNode("./ho:DISPLAY-NAME", m_XmlNamespaceManager).InnerText.Trim()));
                            }
                            break;
                        }
                    case "PHYS-CONSTRS":
                        {
                            // Both constraint kinds share ExploreConstr, which tells them apart by
                            // this node's local name.
                            ExploreConstr(node, coding, CodedToPhysConversionType.Value);
                            break;
                        }
                    case "INTERNAL-CONSTRS":
                        {
                            ExploreConstr(node, coding, CodedToPhysConversionType.Value);
                            break;
                        }
                    case "COMPU-INTERNAL-TO-PHYS":
                        {
                            // FirstChild is treated as the COMPU-SCALES container. A different
                            // first child, such as an XML comment, would leave the factor path
                            // finding no V values.
                            ExploreCompuScales(node.FirstChild, coding, CodedToPhysConversionType.Value);
                            break;
                        }
                }
            }
        }

        #endregion private
    }
}
