/*
 * Reads FIBEX coding definitions from XML into coding elements of the network model by setting
 * named parameters on each element. GetCoding creates a coding the first time an ID is seen and
 * passes it to ExploreXmlCoding, which records the coded bit length and data type, the physical
 * data type and the chosen compu method. ExploreCompuMethod then sets the conversion type, the
 * unit display name, the constraint limits and the linear coefficients. ExploreConstr separates
 * NOT-VALID entries, which define the single invalid value, from valid ranges, which
 * ImportValidConstraint handles. Problems are reported through m_SendMessage, and the fatal ones
 * also throw InvalidDataException.
 */
namespace torneTec.FlexRayMM.KMatrixImporter
{
	using System;
	using System.IO;
	using System.Xml;

	using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
	using torneTec.FlexRayMM.MessageManager.Interfaces;

	internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
	{
		/// <summary>
		/// Maps a FIBEX compu-method category to a conversion type after trimming, with
		/// case-sensitive matching; SCALE-LINEAR, TAB-NOINTP, FORMULA and any unknown category all
		/// become LinearText.
		/// </summary>
		private static ECodedToPhysConversionType ConvertCompuMethod(string compuMethod)
		{
			ECodedToPhysConversionType ConversionType;
			switch (compuMethod.Trim())
			{
				case "IDENTICAL": ConversionType = ECodedToPhysConversionType.Identical;
					break;
				case "LINEAR": ConversionType = ECodedToPhysConversionType.Linear;
					break;
				case "SCALE-LINEAR": ConversionType = ECodedToPhysConversionType.LinearText;
					break;
				case "TEXTTABLE": ConversionType = ECodedToPhysConversionType.TextTable;
					break;
				case "TAB-NOINTP": ConversionType = ECodedToPhysConversionType.LinearText;
					break;
				case "FORMULA": ConversionType = ECodedToPhysConversionType.LinearText;
					break;
				case "SCALE-LINEAR-TEXTTABLE": ConversionType = ECodedToPhysConversionType.ScaleLinearTextTable;
					break;
				default: ConversionType = ECodedToPhysConversionType.LinearText;
					break;
			}
			return ConversionType;
		}

		/// <summary>
		/// Reads the INTERVAL-TYPE attribute of a limit element; a missing attribute counts as
		/// Closed, and any value other than OPEN, CLOSED or INFINITE throws InvalidDataException.
		/// </summary>
		private static EIntervalType ConvertXmlLimitIntervalType(XmlNode Limit)
		{
			EIntervalType interval;
			if (Limit.Attributes["INTERVAL-TYPE"] != null) {
				switch (Limit.Attributes["INTERVAL-TYPE"].Value.Trim()) {

					case "OPEN":
						interval = EIntervalType.Open;
						break;
					case "CLOSED":
						interval = EIntervalType.Closed;
						break;
					case "INFINITE":
						interval = EIntervalType.Infinite;
						break;
					default:
						throw new InvalidDataException();

				}
			}
			else {
				interval = EIntervalType.Closed;
			}
			return interval;
		}

		/// <summary>
		/// Walks the children of a PHYS-CONSTRS or INTERNAL-CONSTRS node. The first NOT-VALID entry
		/// is accepted as the invalid value only if it is a single closed point; for example, lower
		/// 255 closed and upper 255 closed store "255" and set InvalidValueCorrectness to true. A
		/// second NOT-VALID entry marks the value incorrect and clears it for this constraint kind.
		/// Valid entries, including those without a VALIDITY attribute, go to
		/// ImportValidConstraint.
		/// </summary>
		private void ExploreConstr(XmlNode constrs, IElementSuperUser coding)
		{
			// usedValid records that a NOT-VALID entry was already taken; validFound is passed by
			// ref to ImportValidConstraint, so only the first valid range is imported.
			var usedValid = false;
			var validFound = false;

			foreach (XmlNode Constr in constrs.ChildNodes) {
				if (Constr.Attributes["VALIDITY"] != null) {
					if (Constr.Attributes["VALIDITY"].Value.Trim() == "NOT-VALID") {
						if (usedValid) {
							m_SendMessage(MessageIDList.M1092, MessagePriority.Info, this, coding.Id);
							coding.GetParameter("InvalidValueCorrectness").Value = false;
							if (constrs.LocalName == "PHYS-CONSTRS")
								coding.GetParameter("PhysInvalidValue").Value = null;
							else if (constrs.LocalName == "INTERNAL-CONSTRS")
								coding.GetParameter("CodedInvalidValue").Value = null;
						}
						else {
							usedValid = true;
							if (!Constr.HasChildNodes)
								m_SendMessage(MessageIDList.M1079, MessagePriority.Info, this, coding.Id);
							else if (Constr.FirstChild.LocalName == Constr.LastChild.LocalName) {
								m_SendMessage(MessageIDList.M1079, MessagePriority.Info, this, coding.Id);
								coding.GetParameter("InvalidValueCorrectness").Value = false;
								if (constrs.LocalName == "PHYS-CONSTRS")
									coding.GetParameter("PhysInvalidValue").Value = null;
								else if (constrs.LocalName == "INTERNAL-CONSTRS")
									coding.GetParameter("CodedInvalidValue").Value = null;
							}
							else {
								// Limits with different text describe a range rather than one
								// invalid value, which this code does not support.
								if (Constr.FirstChild.InnerText.Trim() != Constr.LastChild.InnerText.Trim()) {
									m_SendMessage(MessageIDList.M1108, MessagePriority.Info, this, coding.Id);
									coding.GetParameter("InvalidValueCorrectness").Value = false;
									if (constrs.LocalName == "PHYS-CONSTRS")
										coding.GetParameter("PhysInvalidValue").Value = null;
									else if (constrs.LocalName == "INTERNAL-CONSTRS")
										coding.GetParameter("CodedInvalidValue").Value = null;
								}
								else {
									// The value is stored before the interval check; if either
									// limit is not closed, both the physical and the coded invalid
									// values are cleared, whichever constraint kind is being read.
									if (constrs.LocalName == "PHYS-CONSTRS")
										coding.GetParameter("PhysInvalidValue").Value = Constr.FirstChild.InnerText.Trim();
									else if (constrs.LocalName == "INTERNAL-CONSTRS")
										coding.GetParameter("CodedInvalidValue").Value = Constr.FirstChild.InnerText.Trim();
									if (ConvertXmlLimitIntervalType(Constr.FirstChild) != EIntervalType.Closed ||
										ConvertXmlLimitIntervalType(Constr.LastChild) != EIntervalType.Closed) {
										m_SendMessage(MessageIDList.M1119, MessagePriority.Info, this, coding.Id);
										coding.GetParameter("InvalidValueCorrectness").Value = false;
										coding.GetParameter("PhysInvalidValue").Value = null;
										coding.GetParameter("CodedInvalidValue").Value = null;
									}
									else {
										coding.GetParameter("InvalidValueCorrectness").Value = true;
									}
								}
							}
						}
					}
					// A NOT-VALID entry fails this check, so each entry takes one path only;
					// VALIDITY values other than VALID and NOT-VALID are ignored.
					if (Constr.Attributes["VALIDITY"].Value.Trim() == "VALID")
						ImportValidConstraint(constrs, Constr, coding, ref validFound);
				}
				else {
					ImportValidConstraint(constrs, Constr, coding, ref validFound);
				}
			}
		}

		/// <summary>
		/// Copies the lower and upper limits, with their interval types, into the min and max
		/// parameters for the constraint kind. A second valid range is reported and clears the min
		/// and max values, but the interval-type parameters keep what the first range set.
		/// </summary>
		private void ImportValidConstraint(XmlNode constrs, XmlNode Constr, IElementSuperUser coding,
			ref bool ValidAlreadyFound)
		{
			if (ValidAlreadyFound) {
				m_SendMessage(MessageIDList.M1112, MessagePriority.Info, this, coding.Id);
				if (constrs.LocalName == "PHYS-CONSTRS") {
					coding.GetParameter("PhysicalMaxValue").Value = null;
					coding.GetParameter("PhysicalMinValue").Value = null;
				}
				else if (constrs.LocalName == "INTERNAL-CONSTRS") {
					coding.GetParameter("CodedMaxValue").Value = null;
					coding.GetParameter("CodedMinValue").Value = null;
				}
			}
			else {
				foreach (XmlElement LUL in Constr.ChildNodes) {
					if (LUL.LocalName == "LOWER-LIMIT") {
						if (constrs.LocalName == "PHYS-CONSTRS") {
							coding.GetParameter("PhysicalMinValue").Value = LUL.InnerText.Trim();
							coding.GetParameter("PhysicalMinValueIntervalType").Value = ConvertXmlLimitIntervalType(LUL);
						}
						else if (constrs.LocalName == "INTERNAL-CONSTRS") {
							coding.GetParameter("CodedMinValue").Value = LUL.InnerText.Trim();
							coding.GetParameter("CodedMinValueIntervalType").Value = ConvertXmlLimitIntervalType(LUL);
						}
					}
					if (LUL.LocalName == "UPPER-LIMIT") {
						if (constrs.LocalName == "PHYS-CONSTRS") {
							coding.GetParameter("PhysicalMaxValue").Value = LUL.InnerText.Trim();
							coding.GetParameter("PhysicalMaxValueIntervalType").Value = ConvertXmlLimitIntervalType(LUL);
						}
						else if (constrs.LocalName == "INTERNAL-CONSTRS") {
							coding.GetParameter("CodedMaxValue").Value = LUL.InnerText.Trim();
							coding.GetParameter("CodedMaxValueIntervalType").Value = ConvertXmlLimitIntervalType(LUL);
						}
					}
				}
				// Set after the loop, so every later valid range takes the branch above.
				ValidAlreadyFound = true;
			}
		}

		/// <summary>
		/// Acts only on Linear conversions, which need exactly two numerator values across the
		/// scales, stored as N0 and N1 in document order; any other count sends M1113 and marks the
		/// invalid value incorrect. Denominators are not read.
		/// </summary>
		private void ExploreCompuScales(XmlNode CompuScales, IElementSuperUser coding)
		{
			// This parameter is set from CATEGORY, so CATEGORY has to come before
			// COMPU-INTERNAL-TO-PHYS among the children for this check to see the current method's
			// type.
			if ((ECodedToPhysConversionType)coding.GetParameter("CodedToPhysConversionType").Value ==
				ECodedToPhysConversionType.Linear) {
				XmlNodeList Nums = CompuScales.SelectNodes(@"./ho:COMPU-SCALE/ho:COMPU-RATIONAL-COEFFS/ho:COMPU-NUMERATOR/ho:V",
					m_XmlNamespaceManager);
				if (Nums.Count != 2) {
					m_SendMessage(MessageIDList.M1113, MessagePriority.Info, this, coding.Id);
					coding.GetParameter("InvalidValueCorrectness").Value = false;
					return;
				}
				coding.GetParameter("N0").Value = Nums[0].InnerText.Trim();
				coding.GetParameter("N1").Value = Nums[1].InnerText.Trim();
			}
		}

		private void ExploreCompuMethod(XmlNode XmlCompuMethod, IElementSuperUser coding)
		{
			// Children are handled in document order, and unrecognised element names are skipped.
			foreach (XmlNode node in XmlCompuMethod.ChildNodes) {
				switch (node.LocalName) {
					case "CATEGORY":
						coding.GetParameter("CodedToPhysConversionType").Value = ConvertCompuMethod(node.InnerText.Trim());
						break;
					case "UNIT-REF":
						XmlNode Unit;
						// An unknown unit reference is fatal: an error is sent and
						// InvalidDataException is thrown.
						if (!m_UnitDictionary.TryGetValue(node.Attributes["ID-REF"].Value.Trim(), out Unit)) {
							m_SendMessage(MessageIDList.M1095, MessagePriority.Error, this, null);
							throw new InvalidDataException();
						}
						coding.GetParameter("UnitDisplayName").Value =
							Unit.SelectSingleNode("./ho:DISPLAY-NAME", m_XmlNamespaceManager).InnerText.Trim();
						break;
					case "PHYS-CONSTRS":
						ExploreConstr(node, coding);
						break;
					case "INTERNAL-CONSTRS":
						ExploreConstr(node, coding);
						break;
					case "COMPU-INTERNAL-TO-PHYS":
						// Only the first child of COMPU-INTERNAL-TO-PHYS is used as the scales
						// container.
						XmlNode CompuScales = node.FirstChild;
						ExploreCompuScales(CompuScales, coding);
						break;
				}
			}
		}

		/// <summary>
		/// Fills one coding element from its XML. ShortName comes from the first child's text, and
		/// InvalidValueCorrectness starts false, so only a fully accepted point invalid value can
		/// make it true. A CODED-TYPE child is required; without one, an error is sent and
		/// InvalidDataException is thrown after the loop.
		/// </summary>
		private void ExploreXmlCoding(XmlNode XmlCoding, IElementSuperUser coding)
		{
			var compuMethodAlreadyInspected = false;
			coding.GetParameter("ShortName").Value = XmlCoding.FirstChild.InnerText.Trim();
			coding.GetParameter("InvalidValueCorrectness").Value = false;
			coding.GetParameter("FibexId").Value = XmlCoding.Attributes["ID"].Value.Trim();
			foreach (XmlNode node in XmlCoding.ChildNodes) {
				switch (node.LocalName) {

					case "CODED-TYPE":

						compuMethodAlreadyInspected = true;
						// BIT-LENGTH must be the first child of CODED-TYPE; otherwise the import
						// stops with an error.
						if (node.FirstChild.LocalName != "BIT-LENGTH") {
							m_SendMessage(MessageIDList.M1109, MessagePriority.Error, this, coding.Id);
							throw new InvalidDataException();
						}
						var bitlength = Convert.ToInt32(node.FirstChild.InnerText.Trim(),
							m_formatProvider);
						coding.GetParameter("CodedBitLength").Value = bitlength;
						// Without an ASAM BASE-DATA-TYPE attribute, the type is derived from the
						// bit length and the derived-type counter goes up.
						if (node.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml") ==
							null) {
							m_DerivedCodingDataTypesCount++;
							coding.GetParameter("CodedDataType").Value = DeriveDataType(bitlength);
						}
						else
							coding.GetParameter("CodedDataType").Value =
								ConvertASAMtodSPACEDataType(
									node.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml").Value);
						// More than 64 bits forces the string type, whatever type was declared.
						if (bitlength > 64)
							coding.GetParameter("CodedDataType").Value = EDataTypes.DataTypeString;


						// For types other than double, real and string, a null result from
						// CheckValueCorrectness for "0" at this bit length makes the type fall
						// back to string.
						if ((EDataTypes)coding.GetParameter("CodedDataType").Value != EDataTypes.DataTypeDouble &&
							(EDataTypes)coding.GetParameter("CodedDataType").Value != EDataTypes.DataTypeReal &&
							(EDataTypes)coding.GetParameter("CodedDataType").Value != EDataTypes.DataTypeString &&
							CheckValueCorrectness("0", (EDataTypes)coding.GetParameter("CodedDataType").Value,
								Convert.ToUInt32(coding.GetParameter("CodedBitLength").Value, m_formatProvider)) ==
							null)
							coding.GetParameter("CodedDataType").Value = EDataTypes.DataTypeString;
						break;
					case "PHYSICAL-TYPE":
						if (node.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml") !=
							null)
							coding.GetParameter("PhysicalDataType").Value =
								ConvertASAMtodSPACEDataType(
									node.Attributes.GetNamedItem("BASE-DATA-TYPE", "http://www.asam.net/xml").Value);
						break;
					case "COMPU-METHODS":

						// With several compu methods, only the first one whose category is LINEAR
						// or IDENTICAL is explored. If none matches, nothing is read, and M1141 is
						// sent in both cases; a single compu method is explored directly.
						if (node.ChildNodes.Count > 1) {

							foreach (XmlNode XmlCompuMethod in node.ChildNodes) {
								var Category = XmlCompuMethod.SelectSingleNode("./ho:CATEGORY",
									m_XmlNamespaceManager);
								if (ConvertCompuMethod(Category.InnerText.Trim()) ==
									ECodedToPhysConversionType.Linear) {
									ExploreCompuMethod(XmlCompuMethod, coding);
									break;
								}
								if (ConvertCompuMethod(Category.InnerText.Trim()) ==
									ECodedToPhysConversionType.Identical) {
									ExploreCompuMethod(XmlCompuMethod, coding);
									break;
								}
							}
							m_SendMessage(MessageIDList.M1141, MessagePriority.Info, this, coding.Id);
						}
						else {
							ExploreCompuMethod(node.FirstChild, coding);
						}
						break;
				}
			}
			if (!compuMethodAlreadyInspected) {
				m_SendMessage(MessageIDList.M1090, MessagePriority.Error, this, coding.Id);
				throw new InvalidDataException();
			}
		}

		/// <summary>
		/// Returns the coding for the element's ID and fills it only when the ID is new; a repeated
		/// ID returns the existing element without parsing it again, so the first occurrence wins.
		/// </summary>
		private IElementSuperUser GetCoding(XmlNode XmlCoding)
		{
			IElementSuperUser Coding;
			var id = XmlCoding.Attributes["ID"].InnerText.Trim();
			if (!m_ECUNetworkData.ContainsElement(id)) {
				Coding = m_ECUNetworkData.CreateElement(id, EElementType.CodingElement);
				ExploreXmlCoding(XmlCoding, Coding);
			}
			else {
				Coding = m_ECUNetworkData.GetElement(id);
			}
			return Coding;
		}
	}
}
