/*
 * Turns imported bus-description data into entities of the target model: it maps source data types
 * to target data types, checks that value strings fit a coded bit length, and creates or reuses
 * coding, signal, PDU and signal-instance entities. GetSignal first calls GetCoding, which builds
 * a coding key from the source coding or from the signal and then reuses or generates the coding
 * entity. The signal is then found by ID, matched by short name and system signal, or generated,
 * and is linked to that coding. GetCoding and the two ID builders share one static StringBuilder,
 * which each clears before use and reads out with ToString before returning. Three cases are
 * reported through m_SendMessage and then end the call with InvalidDataException: a signal with no
 * coding and no bit length, a PDU payload length out of range, and a signal instance without a
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Common.BusData.Importer;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Represents the CBDI adapter.
    /// </summary>
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Converts the CBDI data type to flex ray encoding type.
        /// </summary>
        /// <param name="codedBitLength">coded bit length.</param>
        /// <returns>flex ray encoding type.</returns>
        private static EDataTypes DeriveDataType(long codedBitLength)
        {
            // The result starts as None, so a length of zero, a negative length or a length above
            // 64 bits maps to no type. For example, 12 bits reach the UInt16 branch and 33 bits
            // reach UInt64.
            var derivedDataType = EDataTypes.None;
            if (codedBitLength > 0)
            {
                // Each branch takes the smallest unsigned type wide enough for the length. Only
                // the bit length is known here, so this method never yields a signed type.
                if (codedBitLength <= 8)
                {
                    derivedDataType = EDataTypes.UByte;
                }
                else if (codedBitLength <= 16)
                {
                    derivedDataType = EDataTypes.UInt16;
                }
                else if (codedBitLength <= 32)
                {
                    derivedDataType = EDataTypes.UInt32;
                }
                else if (codedBitLength <= 64)
                {
                    derivedDataType = EDataTypes.UInt64;
                }
            }

            return derivedDataType;
        }

        /// <summary>
        /// Converts the CBDI data to torneTec equivalent flex ray data type.
        /// </summary>
        /// <param name="CBDIDataType">CBDI data type.</param>
        /// <param name="bitLength">The bit length.</param>
        /// <param name="sourceCoding">The source coding.</param>
        /// <returns>torneTec equivalents of the flex ray data type.</returns>
        private static EDataTypes ConvertCBDItodSPACEDataType(EDataType CBDIDataType, long bitLength, ICoding sourceCoding)
        {
            // The result starts as None. HexBinary, RawData, Base64 and any source type not listed
            // keep that value, which means no target type.
            var test = EDataTypes.None;
            switch (CBDIDataType)
            {
                // Both narrow text encodings map to the string type. Only WChar maps to the wide
                // string type.
                case EDataType.ASCII:
                case EDataType.UTF8:
                    test = EDataTypes.String;
                    break;
                case EDataType.WChar:
                    test = EDataTypes.WString;
                    break;
                case EDataType.Int8:
                    test = EDataTypes.SByte;
                    break;
                case EDataType.Int16:
                    test = EDataTypes.Int16;
                    break;
                case EDataType.Int32:
                    test = EDataTypes.Int32;
                    break;
                case EDataType.Int64:
                    test = EDataTypes.Int64;
                    break;
                // Bit and Boolean values share the unsigned byte type with UInt8.
                case EDataType.UInt8:
                case EDataType.Bit:
                case EDataType.Boolean:
                    test = EDataTypes.UByte;
                    break;
                case EDataType.UInt16:
                    test = EDataTypes.UInt16;
                    break;
                case EDataType.UInt32:
                    test = EDataTypes.UInt32;
                    break;
                case EDataType.UInt64:
                    test = EDataTypes.UInt64;
                    break;
                case EDataType.Single:
                    test = EDataTypes.Single;
                    break;
                case EDataType.Double:
                    test = EDataTypes.Double;
                    break;
                case EDataType.HexBinary:
                    test = EDataTypes.None;
                    break;
                case EDataType.RawData:
                    test = EDataTypes.None;
                    break;
                case EDataType.Base64:
                    test = EDataTypes.None;
                    break;
                // For the two computation-function types, the width comes from bitLength and the
                // sign from the coding's physical constraints. For example, 12 bits with a set
                // lower limit of -40 give Int16, while 12 bits with limits 0 to 100 give UInt16.
                case EDataType.RATIONALFUNCTION:
                case EDataType.LINEARFUNCTION:
                    bool isSigned = IsCodingSigned(sourceCoding);

                    // Any bitLength of 8 or less falls into this byte branch, including zero and
                    // negative values such as -1. A length above 64 leaves the result at None.
                    if (bitLength <= 8)
                    {
                        if (isSigned)
                        {
                            test = EDataTypes.SByte;
                        }
                        else
                        {
                            test = EDataTypes.UByte;
                        }
                    }
                    else if (bitLength <= 16)
                    {
                        if (isSigned)
                        {
                            test = EDataTypes.Int16;
                        }
                        else
                        {
                            test = EDataTypes.UInt16;
                        }
                    }
                    else if (bitLength <= 32)
                    {
                        if (isSigned)
                        {
                            test = EDataTypes.Int32;
                        }
                        else
                        {
                            test = EDataTypes.UInt32;
                        }
                    }
                    else if (bitLength <= 64)
                    {
                        if (isSigned)
                        {
                            test = EDataTypes.Int64;
                        }
                        else
                        {
                            test = EDataTypes.UInt64;
                        }
                    }

                    break;
                default:
                    test = EDataTypes.None;
                    break;
            }

            return test;
        }

        /// <summary>
        /// Determines whether the coding is signed or not.
        /// </summary>
        /// <param name="sourceCoding">Represents the source coding.</param>
        /// <returns>true if signed; otherwise false.</returns>
        private static bool IsCodingSigned(ICoding sourceCoding)
        {
            // The coding's own internal constraints are checked first. The compu methods are
            // searched only when those constraints show no negative limit.
            bool isSigned = false;
            // sourceCoding is dereferenced directly, so a null coding raises
            // NullReferenceException here.
            if (CBDIAdapter.AreConstraintsSigned(sourceCoding.InternalConstraints))
            {
                isSigned = true;
            }
            else
            {
                // A null compu-method list counts as having no constraints. The first compu method
                // with a negative physical limit ends the search.
                if (sourceCoding.CompuMethods != null)
                {
                    foreach (var compuMethod in sourceCoding.CompuMethods)
                    {
                        if (CBDIAdapter.AreConstraintsSigned(compuMethod.InternalConstraints))
                        {
                            isSigned = true;
                            break;
                        }
                    }
                }
            }

            return isSigned;
        }

        /// <summary>
        /// Checks the constrains are signed or not.
        /// </summary>
        /// <param name="ScaleConstraints">Represents the Scale Constraints.</param>
        /// <returns>true if signed; otherwise false.</returns>
        private static bool AreConstraintsSigned(IList<IScaleConstraint> ScaleConstraints)
        {
            // A null list counts as unsigned.
            bool isSigned = false;
            if (ScaleConstraints != null)
            {
                foreach (var scaleConstraint in ScaleConstraints)
                {
                    // Only constraints of physical validity decide the sign. Constraints of any
                    // other validity type are skipped.
                    if (scaleConstraint.ValidityType == EScaleConstraintValidityType.Physical)
                    {
                        // A limit counts only when its _isSet flag is true, so a stored but unset
                        // negative value has no effect. For example, a set lower limit of -40
                        // makes the result signed, and so does a set upper limit of -5 when the
                        // lower limit is unset.
                        if (scaleConstraint.LowerLimit_isSet && scaleConstraint.LowerLimit < 0.0)
                        {
                            isSigned = true;
                            break;
                        }

                        if (scaleConstraint.UpperLimit_isSet && scaleConstraint.UpperLimit < 0.0)
                        {
                            isSigned = true;
                            break;
                        }
                    }
                }
            }

            return isSigned;
        }

        /// <summary>
        /// Checks the value correctness.
        /// </summary>
        /// <param name="value">value represents the value.</param>
        /// <param name="dataType">The data type.</param>
        /// <param name="codedBitLength">The coded bit length.</param>
        /// <returns>The converted value.</returns>
        private object CheckValueCorrectness(string value, EDataTypes dataType, uint codedBitLength)
        {
            // Each branch parses value into its target type using m_formatProvider and
            // NumberStyles.Float, which allows a decimal point and an exponent. It then checks
            // codedBitLength and whether the number fits into that many bits. The boxed value is
            // returned, or null when parsing or any check fails or when the type has no branch.
            bool valid;
            object convertedValue = null;
            float testSingle;
            double testDouble;
            short testSByte;
            ushort signed_RequiredBitLengthUsingFormulae;
            int testInt32;
            uint signedTestInt32_RequiredBitLengthUsingFormulae;
            long testInt64;
            ulong signedTestInt64_RequiredBitLengthUsingFormulae;
            int bitLengthCounter;
            byte testByte;
            sbyte test;
            ushort testUInt;
            ushort unSigned_RequiredBitLengthUsingFormulae;
            uint testUInt32;
            uint unSignedTestInt32_RequiredBitLengthUsingFormulae;
            ulong testUInt64;
            ulong unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeUInt64;
            int bitLengthCounterUInt64;
            byte testByte1;
            ulong testUInt64A;
            ulong unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeA;
                int bitLengthCounterA;
            switch (dataType)
            {
                // Floating-point values need an exact coded width: 32 bits for Single and 64 for
                // Double. Any other width makes the result null, even if parsing succeeded.
                case EDataTypes.Single:
                    valid = float.TryParse(value, NumberStyles.Float, m_formatProvider, out testSingle);
                    if (codedBitLength != 32)
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        convertedValue = testSingle;
                    }

                    break;
                case EDataTypes.Double:
                    valid = double.TryParse(value, NumberStyles.Float, m_formatProvider, out testDouble);
                    if (codedBitLength != 64)
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        convertedValue = testDouble;
                    }

                    break;
                // Signed integers are checked against a mask of the low codedBitLength - 1 bits.
                case EDataTypes.Int16:
                    valid = short.TryParse(value, NumberStyles.Float, m_formatProvider, out testSByte);
                    // A width outside 1 to 16 is rejected before the mask is built, so the mask is
                    // only computed for widths the ushort can hold.
                    if ((codedBitLength > 16) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // For codedBitLength 4 the mask is 2^3 - 1 = 7, so the accepted range is
                        // -8 to 7.
                        signed_RequiredBitLengthUsingFormulae = Convert.ToUInt16((Math.Pow(2.0, codedBitLength - 1d) - 1d), m_formatProvider);
                        // A negative value must survive sign extension: keeping its masked low
                        // bits and setting every bit above them must give back the value. With
                        // mask 7, -3 gives (-3 & 7) | ~7 = 5 | ~7 = -3 and passes. -9 gives 7 | ~7
                        // = -1 and fails.
                        if (testSByte < 0)
                        {
                            if ((decimal)testSByte != Convert.ToDecimal(((testSByte & (short)signed_RequiredBitLengthUsingFormulae) | ~signed_RequiredBitLengthUsingFormulae), m_formatProvider))
                            {
                                valid = false;
                            }
                        }
                        else if ((decimal)testSByte != Convert.ToDecimal((testSByte & signed_RequiredBitLengthUsingFormulae), m_formatProvider))
                        {
                            // A non-negative value must have no bit set above the mask. With mask
                            // 7, 9 & 7 = 1 differs from 9 and fails, while 7 passes.
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = testSByte;
                    }

                    break;
                case EDataTypes.Int32:
                    valid = int.TryParse(value, NumberStyles.Float, m_formatProvider, out testInt32);
                    if ((codedBitLength > 32) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // The Int32 mask follows the same formula. For 32 bits it is 2^31 - 1 =
                        // int.MaxValue, so the whole int range passes.
                        signedTestInt32_RequiredBitLengthUsingFormulae = Convert.ToUInt32((Math.Pow(2.0, codedBitLength - 1d) - 1d), m_formatProvider);
                        if (testInt32 < 0)
                        {
                            if ((decimal)testInt32 != Convert.ToDecimal(((testInt32 & (int)signedTestInt32_RequiredBitLengthUsingFormulae) | ~(int)signedTestInt32_RequiredBitLengthUsingFormulae), m_formatProvider))
                            {
                                valid = false;
                            }
                        }
                        else if ((decimal)testInt32 != Convert.ToDecimal((testInt32 & signedTestInt32_RequiredBitLengthUsingFormulae), m_formatProvider))
                        {
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = testInt32;
                    }

                    break;
                case EDataTypes.Int64:
                    valid = long.TryParse(value, NumberStyles.Float, m_formatProvider, out testInt64);
                    if ((codedBitLength > 64) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // Shifting gives the exact mask, whereas Math.Pow would go through a
                        // double, which cannot hold 2^63 - 1 exactly. The loop sets bits 0 to
                        // codedBitLength - 2; for codedBitLength 4 that is 7.
                        signedTestInt64_RequiredBitLengthUsingFormulae = 0;
                        for (bitLengthCounter = 0; bitLengthCounter < codedBitLength - 1; bitLengthCounter++)
                        {
                            signedTestInt64_RequiredBitLengthUsingFormulae = signedTestInt64_RequiredBitLengthUsingFormulae | ((ulong)1 << bitLengthCounter);
                        }

                        if (testInt64 < 0)
                        {
                            if ((decimal)testInt64 != Convert.ToDecimal(((testInt64 & (long)signedTestInt64_RequiredBitLengthUsingFormulae) | ~(long)signedTestInt64_RequiredBitLengthUsingFormulae), m_formatProvider))
                            {
                                valid = false;
                            }
                        }
                        else if ((decimal)testInt64 != Convert.ToDecimal((testInt64 & (long)signedTestInt64_RequiredBitLengthUsingFormulae), m_formatProvider))
                        {
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = testInt64;
                    }

                    break;
                case EDataTypes.SByte:
                    valid = sbyte.TryParse(value, NumberStyles.Float, m_formatProvider, out test);
                    if ((codedBitLength > 8) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // The SByte mask is kept in a byte. For codedBitLength 8 it is 127, giving
                        // a range of -128 to 127, and for 3 bits it is 3, giving -4 to 3.
                        testByte = Convert.ToByte((Math.Pow(2.0, codedBitLength - 1d) - 1d), m_formatProvider);
                        if (test < 0)
                        {
                            if ((decimal)test != Convert.ToDecimal(((test & (sbyte)testByte) | ~testByte), m_formatProvider))
                            {
                                valid = false;
                            }
                        }
                        else if ((decimal)test != Convert.ToDecimal((test & (sbyte)testByte), m_formatProvider))
                        {
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = test;
                    }

                    break;
                case EDataTypes.UInt16:
                    // Unsigned types only need the value to have no bit above a mask of all
                    // codedBitLength bits. Negative text already fails to parse into an unsigned
                    // type.
                    valid = ushort.TryParse(value, NumberStyles.Float, m_formatProvider, out testUInt);
                    if ((codedBitLength > 16) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // For codedBitLength 10 the mask is 1023, so 1000 passes and 1024 fails,
                        // since 1024 & 1023 = 0.
                        unSigned_RequiredBitLengthUsingFormulae = Convert.ToUInt16((Math.Pow(2.0, codedBitLength) - 1d), m_formatProvider);
                        if ((decimal)testUInt != Convert.ToDecimal((testUInt & unSigned_RequiredBitLengthUsingFormulae), m_formatProvider))
                        {
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = testUInt;
                    }

                    break;
                case EDataTypes.UInt32:
                    valid = uint.TryParse(value, NumberStyles.Float, m_formatProvider, out testUInt32);
                    if ((codedBitLength > 32) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // For 32 bits the mask is 2^32 - 1 = uint.MaxValue, so every parsed uint
                        // passes.
                        unSignedTestInt32_RequiredBitLengthUsingFormulae = Convert.ToUInt32((Math.Pow(2.0, codedBitLength) - 1d), m_formatProvider);
                        if ((decimal)testUInt32 != Convert.ToDecimal((testUInt32 & unSignedTestInt32_RequiredBitLengthUsingFormulae), m_formatProvider))
                        {
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = testUInt32;
                    }

                    break;
                case EDataTypes.UInt64:
                    valid = ulong.TryParse(value, NumberStyles.Float, m_formatProvider, out testUInt64);
                    if ((codedBitLength > 64) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // The loop sets all codedBitLength bits. For 64 bits the mask is all ones
                        // and every parsed ulong passes, while for 40 bits a value of 2^40 fails.
                        unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeUInt64 = 0;
                        for (bitLengthCounterUInt64 = 0; bitLengthCounterUInt64 < codedBitLength; bitLengthCounterUInt64++)
                        {
                            unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeUInt64 = unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeUInt64 | ((ulong)1 << bitLengthCounterUInt64);
                        }

                        if ((decimal)testUInt64 != Convert.ToDecimal((testUInt64 & unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeUInt64), m_formatProvider))
                        {
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = testUInt64;
                    }

                    break;
                case EDataTypes.UByte:
                    valid = byte.TryParse(value, NumberStyles.Float, m_formatProvider, out testByte1);
                    if ((codedBitLength > 8) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // The byte mask is stored in the ushort variable of the UInt16 branch. For
                        // codedBitLength 3 it is 7, so 8 fails.
                        unSigned_RequiredBitLengthUsingFormulae = Convert.ToByte((Math.Pow(2.0, codedBitLength) - 1d), m_formatProvider);
                        if ((decimal)testByte1 != Convert.ToDecimal((testByte1 & unSigned_RequiredBitLengthUsingFormulae), m_formatProvider))
                        {
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = testByte1;
                    }

                    break;
                // Both text types are checked exactly like UInt64: the value must parse as a ulong
                // and fit into codedBitLength bits. The parsed ulong, not the string, is returned.
                case EDataTypes.String:
                case EDataTypes.WString:
                    valid = ulong.TryParse(value, NumberStyles.Float, m_formatProvider, out testUInt64A);
                    if ((codedBitLength > 64) || (codedBitLength < 1))
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeA = 0;
                        for (bitLengthCounterA = 0; bitLengthCounterA < codedBitLength; bitLengthCounterA++)
                        {
                            unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeA = unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeA | ((ulong)1 << bitLengthCounterA);
                        }

                        if ((decimal)testUInt64A != Convert.ToDecimal((testUInt64A & unSignedTestInt64_RequiredBitLengthUsingFormulaeforDataTypeA), m_formatProvider))
                        {
                            valid = false;
                        }
                    }

                    if (valid)
                    {
                        convertedValue = testUInt64A;
                    }

                    break;
                // Types without a branch, such as None, give null.
                default:
                    convertedValue = null;
                    break;
            }

            return convertedValue;
        }

        /// <summary>
        /// Gets the coding.
        /// </summary>
        /// <param name="sourceSignal">source signal.</param>
        /// <returns>coding.</returns>
        private IObjectBase GetCoding(IISignal sourceSignal)
        {
            // The coding key decides sharing: every signal that yields the same key receives the
            // same coding entity.
            var kmatrixCoding = kMatrixEntities.Coding;
            IObjectBase temp;
            var cbdiCoding = sourceSignal.Coding;
            string codingId;
            long bitLength = -1;
            if (cbdiCoding != null)
            {
                // m_StringBld is shared with the ID builders, so it is cleared before the key is
                // built.
                m_StringBld.Length = 0;
                m_StringBld.Append(cbdiCoding.ID);
                // Outside fibex_context, a set bit length becomes part of the key. Coding C1 with
                // 12 bits gives "C1_12" and with 16 bits gives "C1_16", so one source coding can
                // produce several target codings. Otherwise the key is the coding ID alone and
                // bitLength stays -1.
                if (sourceSignal.BitLength_isSet && (!fibex_context))
                {
                    m_StringBld.Append("_");
                    m_StringBld.Append(sourceSignal.BitLength);
                    bitLength = sourceSignal.BitLength;
                }

                codingId = m_StringBld.ToString();
            }
            else
            {
                // Without a source coding, a coding named after the signal is built from the bit
                // length alone, for example "S7_Coding" for signal S7. Its data type comes from
                // DeriveDataType, and each such coding increments m_DerivedCodingDataTypesCount.
                if (sourceSignal.BitLength_isSet)
                {
                    m_StringBld.Length = 0;
                    m_StringBld.Append(sourceSignal.ID);
                    m_StringBld.Append("_Coding");
                    codingId = m_StringBld.ToString();
                    bitLength = sourceSignal.BitLength;
                    if (!kmatrixCoding.ContainsEntity(codingId))
                    {
                        temp = kmatrixCoding.Generate(codingId);
                        kmatrixCoding.Data.FibexId.SetValue(temp, codingId);
                        kmatrixCoding.Data.InvalidValueCorrectness.SetValue(temp, false);
                        // Convert.ToUInt32 throws OverflowException if the bit length is negative.
                        kmatrixCoding.Data.CodedBitLength.SetValue(temp, Convert.ToUInt32(bitLength));
                        kmatrixCoding.Data.CodedDataType.SetValue(temp, DeriveDataType(bitLength));
                        m_DerivedCodingDataTypesCount++;
                        CheckCodingBitLength(temp, bitLength);
                    }
                }
                else
                {
                    // A signal with neither a coding nor a bit length cannot be given a coding. It
                    // is reported as an error and the call ends with InvalidDataException.
                    m_SendMessage(MessageIDList.ID_SIGNALHASNEITHERCODINGNORBITLENGTH, MessagePriority.Error, this, new object[] { sourceSignal.ShortName });
                    throw new InvalidDataException();
                }
            }

            // When there was no source coding, the entity was generated just above, so this check
            // finds it and GetEntity returns it. TransferCodingProperties therefore runs only with
            // a non-null source coding.
            if (!kmatrixCoding.ContainsEntity(codingId))
            {
                temp = kmatrixCoding.Generate(codingId);
                // The new coding takes its properties from the source coding. It receives
                // bitLength, which is -1 when the length is not part of the key.
                TransferCodingProperties(bitLength, cbdiCoding, temp);
            }
            else
            {
                temp = kmatrixCoding.GetEntity(codingId);
            }

            return temp;
        }

        /// <summary>
        /// Gets the signal with the same short name.
        /// </summary>
        /// <param name="sourceSignal">source signal.</param>
        /// <returns>signal.</returns>
        private IObjectBase GetSignalWithTheSameShortName(IISignal sourceSignal)
        {
            // Every top-level signal is scanned, so each call takes time linear in the number of
            // signals.
            var kmatrixSignal = kMatrixEntities.Signal;
            IObjectBase result = null;
            foreach (var signal in kmatrixSignal.TopNodes)
            {
                // A match needs the same short name and a source signal that is different from
                // this one but belongs to the same system signal. The first such target signal is
                // returned, otherwise null.
                if (sourceSignal.ShortName.Equals(ShortNameAcc.GetValue(signal)))
                {
                    // The source signal is looked up again through the target signal's FibexId, so
                    // that its identity and its system signal can be compared by reference.
                    var testSignal = m_sourceDataModel.GetISignal(FibexIdAcc.GetValue(signal));
                    if (!ReferenceEquals(testSignal, sourceSignal) && ReferenceEquals(testSignal.SystemSignal, sourceSignal.SystemSignal))
                    {
                        result = signal;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the signal.
        /// </summary>
        /// <param name="sourceSignal">source signal.</param>
        /// <returns>signal.</returns>
        private IObjectBase GetSignal(IISignal sourceSignal)
        {
            var kmatrixSignal = kMatrixEntities.Signal;
            IObjectBase temp;
            var signalId = sourceSignal.ID;
            // The coding is fetched before the signal lookup. A signal with no coding and no bit
            // length therefore throws even when its target signal already exists, and an existing
            // signal can still cause a new coding to be generated.
            var kmatrixCoding = this.GetCoding(sourceSignal);
            if (!kmatrixSignal.ContainsEntity(signalId))
            {
                // For a new source ID, reuse is tried first. A signal of the same system signal
                // with the same short name then stands for this one and receives no property
                // transfer.
                temp = this.GetSignalWithTheSameShortName(sourceSignal);
                if (temp == null)
                {
                    temp = kmatrixSignal.Generate(signalId);
                    // Reference properties get fresh dictionaries before TransferSignalProperties
                    // copies the source values and the coding.
                    this.InitializeSignalReferenceProperties(temp, kmatrixSignal.Data);
                    this.TransferSignalProperties(sourceSignal, temp, kmatrixCoding);
                }
            }
            else
            {
                temp = kmatrixSignal.GetEntity(signalId);
            }

            // The coding is linked only if it is not already a child, so repeated calls add no
            // duplicate relation. A reused or existing signal can still collect several codings
            // when the keys differ, for example through different bit lengths.
            if (!kmatrixSignal.Relations.IsParentOfKMatrixCoding.Children(temp).Contains(kmatrixCoding))
            {
                kmatrixSignal.Relations.IsParentOfKMatrixCoding.Add(kmatrixCoding, temp);
            }

            return temp;
        }

        /// <summary>
        /// Initialize the signal reference properties.
        /// </summary>
        /// <param name="signal">signal.</param>
        /// <param name="kMatrixSignalDataIfc">kmatrix signal data.</param>
        private void InitializeSignalReferenceProperties(IObjectBase signal, IKMatrixSignalData kMatrixSignalDataIfc)
        {
            // Each call creates new, empty dictionaries, so no two signals share one instance.
            kMatrixSignalDataIfc.ECUSendingBehavior.SetValue(signal, new Dictionary<ESystemState, EECUSendingBehavior>());
            kMatrixSignalDataIfc.SignalCalculationMethodAttributes.SetValue(signal, new Dictionary<string, string>());
        }

        /// <summary>
        /// Element frame Id builder.
        /// </summary>
        /// <param name="FrameId">The frame Id.</param>
        /// <param name="FrameSlotId">The frame slot Id.</param>
        /// <param name="FrameBaseCycle">The frame base cycle.</param>
        /// <param name="FrameCycleRepetition">The frame cycle repetition.</param>
        /// <returns>The requestd Id.</returns>
        private static string ElementFrameIdBuilder(string FrameId, int FrameSlotId, int FrameBaseCycle, int FrameCycleRepetition)
        {
            // The static m_StringBld is also used by ElementSignalInstanceIdBuilder and GetCoding.
            // It is cleared first and copied out with ToString before returning. For example,
            // "F1", 5, 0, 2 gives "F1_5_0_2".
            m_StringBld.Length = 0;
            m_StringBld.Append(FrameId);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameSlotId);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameBaseCycle);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameCycleRepetition);
            return m_StringBld.ToString();
        }

        /// <summary>
        /// Element signal instance Id builder.
        /// </summary>
        /// <param name="SignalInstanceId">The signal instance Id.</param>
        /// <param name="FrameSlotId">The frame slot Id.</param>
        /// <param name="FrameBaseCycle">The frame base cycle.</param>
        /// <param name="FrameCycleRepetition">The frame cycle repetition.</param>
        /// <returns>The requestd Id.</returns>
        private static string ElementSignalInstanceIdBuilder(string SignalInstanceId, int FrameSlotId, int FrameBaseCycle, int FrameCycleRepetition)
        {
            // The format matches ElementFrameIdBuilder but starts from the signal instance ID. An
            // instance placed in several slots or cycles therefore gets distinct IDs, for example
            // "SI3_12_1_4".
            m_StringBld.Length = 0;
            m_StringBld.Append(SignalInstanceId);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameSlotId);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameBaseCycle);
            m_StringBld.Append("_");
            m_StringBld.Append(FrameCycleRepetition);
            return m_StringBld.ToString();
        }

        /// <summary>
        /// Explore the PDU.
        /// </summary>
        /// <param name="sourcePDU">The sources PDU.</param>
        /// <param name="targetPDU">The target PDU.</param>
        /// <param name="ConvertPayloadToBytes">The converted payload to bytes.</param>
        private void ExplorePDU(IIPDU sourcePDU, IObjectBase targetPDU, bool ConvertPayloadToBytes)
        {
            var kmatrixFrame = this.kMatrixEntities.Frame;
            var kmatrixSubFrame = this.kMatrixEntities.SubFrame;
            this.TransferNamedElementProperties(sourcePDU, targetPDU);
            IDataAccessor<EFrameContentType?> fContentAccessor;
            IDataAccessor<int?> fLengthAccessor;
            // Frames and sub-frames keep content type and length in different properties. The
            // accessors are chosen once here, and the code below writes through them for both
            // kinds.
            if (kmatrixFrame.CanHandleEntity(targetPDU))
            {
                fContentAccessor = kmatrixFrame.Data.FrameContentType;
                fLengthAccessor = kmatrixFrame.Data.PayloadLength;
            }
            else
            {
                fContentAccessor = kmatrixSubFrame.Data.SubPDUContentType;
                fLengthAccessor = kmatrixSubFrame.Data.Length;
            }

            // The content type is written only when the source sets PDUType; otherwise the target
            // keeps its current value.
            if (sourcePDU.PDUType_isSet)
            {
                if (sourcePDU.PDUType_isSet)
                {
                    fContentAccessor.SetValue(targetPDU, this.IPDUContentType(sourcePDU));
                }
            }

            // The length must lie within 0 to int.MaxValue to fit the int accessor. Any other
            // length is reported as an error and ends the call with InvalidDataException.
            if (sourcePDU.PayloadLength >= 0 && sourcePDU.PayloadLength <= int.MaxValue)
            {
                // With ConvertPayloadToBytes, the bit length is divided by 8, so 64 bits are
                // stored as 8. A length that is not a multiple of 8 is only logged at Debug level
                // and is still stored.
                if (ConvertPayloadToBytes)
                {
                    if (sourcePDU.PayloadLength % 8 != 0)
                    {
                        this.m_SendMessage(MessageIDList.WARNING_PDU_PAYLOAD_BIT_NOT_MULTIPLE_OF8, MessagePriority.Debug, this, new object[] { sourcePDU.ID });
                    }

                    fLengthAccessor.SetValue(targetPDU, Convert.ToInt32(sourcePDU.PayloadLength / 8));
                }
                else
                {
                    fLengthAccessor.SetValue(targetPDU, Convert.ToInt32(sourcePDU.PayloadLength));
                }
            }
            else
            {
                this.m_SendMessage(MessageIDList.ERROR_PDUPAYLOADLENGTHEXCEEDS_VALIDRANGE, MessagePriority.Error, this, new object[] { sourcePDU.ID });
                throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Explore the signal instance.
        /// </summary>
        /// <param name="sourceSignalInstance">source signal instance.</param>
        /// <param name="signalInstance">signal instance.</param>
        private void ExploreSignalInstance(ISignalInstance sourceSignalInstance, IObjectBase signalInstance)
        {
            var kmatrixSignalInstance = this.kMatrixEntities.SignalInstance;
            kmatrixSignalInstance.Data.FibexId.SetValue(signalInstance, sourceSignalInstance.ID);
            // An unset update bit position is stored as -1. A set one goes through
            // Convert.ToInt16, which throws OverflowException for values outside the short range.
            if (sourceSignalInstance.UpdateBitPosition_isSet)
            {
                kmatrixSignalInstance.Data.UpdateBitPosition.SetValue(signalInstance, Convert.ToInt16(sourceSignalInstance.UpdateBitPosition));
            }
            else
            {
                kmatrixSignalInstance.Data.UpdateBitPosition.SetValue(signalInstance, -1);
            }

            // A layout is required. When present, it is handed to ExploreLayoutDetails_UInt16 with
            // the endianness accessor; when absent, an error is reported and InvalidDataException
            // is thrown.
            if (sourceSignalInstance.Layout_isSet)
            {
                this.ExploreLayoutDetails_UInt16(sourceSignalInstance.Layout, signalInstance, kmatrixSignalInstance.Data.Endianess);
            }
            else
            {
                this.m_SendMessage(MessageIDList.F_SP_3_0_3_C_XML_SIGNALINSTANCE_NO_LAYOUT, MessagePriority.Error, this, new object[] { sourceSignalInstance.ID });
                throw new InvalidDataException();
            }
        }
    }
}
