/*
 * Checks parsed attribute values against a signal's coded data type and bit length, derives a
 * coding's coded invalid value from its physical one, and turns bit positions into absolute
 * positions under the cluster's bit counting policy. CheckValueCorrectness parses a string with
 * the class's formatProvider and returns a boxed typed value, or null if the text does not parse
 * or does not fit in the given number of bits. CalculateCodedInvalidValueFromPhysicalInvalidValue
 * reads coding attributes from kMatrixEntities and inverts a linear conversion.
 * CalculateAbsolutePosition and CorrectStartBitPosition both read the bit counting policy from the
 * cluster's first top node and use ConvertSawtoothVSMonotone to mirror bit indexes within a byte.
 */
using TorneTec.Hbc.Data;
using System;
using System.Linq;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using System.Xml.Serialization;
using System.Globalization;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.DataAccessInterface;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class ECUNetworkFIBEX2_0Importer : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// Returns the parsed value boxed as the CLR type matching dataType, or null when parsing
        /// fails, the bit length is out of range for the type, or the value does not fit in
        /// codedBitLength bits. Callers can only tell success from the returned value, because the
        /// local correct flag is never returned. NumberStyles.Float lets the integer cases accept a
        /// leading sign, a decimal point and exponent notation.
        /// </summary>
        private object CheckValueCorrectness(string value, EDataTypes dataType, uint codedBitLength)
        {
            bool correct;
            object returnValue = null;

            switch (dataType)
            {
                // A float is accepted only with a coded length of exactly 32 bits, and a double
                // only with exactly 64. No range check is done beyond what TryParse itself
                // applies.
                case EDataTypes.Float:
                    float tempSingleVal;
                    correct = float.TryParse(value, NumberStyles.Float, formatProvider, out tempSingleVal);
                    if (codedBitLength != 32) correct = false;
                    if (correct) returnValue = tempSingleVal;
                    break;

                case EDataTypes.Double:
                    double tempDoubleVal;
                    correct = double.TryParse(value, NumberStyles.Float, formatProvider, out tempDoubleVal);
                    if (codedBitLength != 64) correct = false;
                    if (correct) returnValue = tempDoubleVal;
                    break;

                case EDataTypes.Signed16:
                    Int16 tempInt16Val = 0;
                    correct = Int16.TryParse(value, NumberStyles.Float, formatProvider, out tempInt16Val);

                    // The range check runs before the mask is built, so codedBitLength - 1 is
                    // never computed on a zero uint, and Math.Pow never produces a mask too large
                    // for Convert.ToUInt16.
                    if ((codedBitLength > 16) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        // Builds the largest positive value of a codedBitLength-bit two's
                        // complement number, for example 7 for 4 bits. Math.Pow is exact for these
                        // small powers of two.
                        UInt16 maxNumberInInt = Convert.ToUInt16(Math.Pow(2, codedBitLength - 1) - 1, formatProvider);
                        if (tempInt16Val < 0)
                        {
                            // Keeps the low codedBitLength - 1 bits and sets every higher bit,
                            // which sign-extends the value from codedBitLength bits. The value
                            // fits only if nothing changes. With 4 bits, -8 gives ...11111000
                            // again and passes, but -9 becomes -1 and fails.
                            if (tempInt16Val != Convert.ToInt16(tempInt16Val & maxNumberInInt | ~maxNumberInInt, formatProvider))
                                correct = false;
                        }
                        else
                        {
                            // A non-negative value fits only if no bits above the mask are set.
                            // With 4 bits, 7 passes and 8 masks to 0 and fails.
                            if (tempInt16Val != Convert.ToInt16(tempInt16Val & maxNumberInInt, formatProvider))
                                correct = false;
                        }
                    }

                    if (correct) returnValue = tempInt16Val;
                    break;

                case EDataTypes.Signed32:
                    Int32 tempInt32Val = 0;
                    correct = Int32.TryParse(value, NumberStyles.Float, formatProvider, out tempInt32Val);

                    if ((codedBitLength > 32) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        UInt32 maxNumberInInt = Convert.ToUInt32(Math.Pow(2, codedBitLength - 1) - 1, formatProvider);
                        if (tempInt32Val < 0)
                        {
                            // Same sign-extension test as the 16-bit case. The uint mask is cast
                            // to Int32 so that the bitwise operators work in signed arithmetic.
                            if (tempInt32Val != Convert.ToInt32(tempInt32Val & (Int32)maxNumberInInt | ~(Int32)maxNumberInInt, formatProvider))
                                correct = false;
                        }
                        else
                        {
                            if (tempInt32Val != Convert.ToInt32(tempInt32Val & (Int32)maxNumberInInt, formatProvider))
                                correct = false;
                        }
                    }

                    if (correct) returnValue = tempInt32Val;
                    break;

                // For 64-bit types the mask is built bit by bit rather than with Math.Pow, because
                // a double cannot hold every 64-bit integer exactly. The comparison is made
                // through decimal.
                case EDataTypes.Signed64:
                    Int64 tempInt64Val = 0;
                    correct = Int64.TryParse(value, NumberStyles.Float, formatProvider, out tempInt64Val);

                    if ((codedBitLength > 64) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        UInt64 maxNumberInInt = 0;
                        // Sets bits 0 through codedBitLength - 2. With codedBitLength 64 this
                        // gives Int64.MaxValue, so every parsed Int64 passes.
                        for (int i = 0; i < (codedBitLength - 1); i++) maxNumberInInt |= 1ul << i;
                        if (tempInt64Val < 0)
                        {
                            if ((decimal)tempInt64Val != Convert.ToDecimal(tempInt64Val & (Int64)maxNumberInInt | ~(Int64)maxNumberInInt, formatProvider))
                                correct = false;
                        }
                        else
                        {
                            if ((decimal)tempInt64Val != Convert.ToDecimal(tempInt64Val & (Int64)maxNumberInInt, formatProvider))
                            {
                                correct = false;
                            }
                        }
                    }

                    if (correct) returnValue = tempInt64Val;
                    break;

                case EDataTypes.Signed8:
                    SByte tempSbyteVal = 0;
                    correct = SByte.TryParse(value, NumberStyles.Float, formatProvider, out tempSbyteVal);

                    if ((codedBitLength > 8) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        // The byte mask is cast to SByte for the AND. The complement is taken on
                        // the byte, which is promoted to int, so the sign-extended result is then
                        // converted back to SByte for the comparison.
                        Byte maxNumberInInt = Convert.ToByte(Math.Pow(2, codedBitLength - 1) - 1, formatProvider);
                        if (tempSbyteVal < 0)
                        {
                            if (tempSbyteVal != Convert.ToSByte(tempSbyteVal & (SByte)maxNumberInInt | ~maxNumberInInt, formatProvider))
                                correct = false;
                        }
                        else
                        {
                            if (tempSbyteVal != Convert.ToSByte(tempSbyteVal & (SByte)maxNumberInInt, formatProvider))
                                correct = false;
                        }
                    }

                    if (correct) returnValue = tempSbyteVal;
                    break;

                case EDataTypes.Unsigned16:
                    UInt16 tempUint16Val = 0;
                    correct = UInt16.TryParse(value, NumberStyles.Float, formatProvider, out tempUint16Val);

                    if ((codedBitLength > 16) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        // For unsigned types the mask covers all codedBitLength bits, for example
                        // 255 for 8 bits. A value passes only if masking leaves it unchanged, so
                        // 300 fails for 8 bits because it masks to 44.
                        UInt16 maxNumberInInt = Convert.ToUInt16(Math.Pow(2, codedBitLength) - 1, formatProvider);
                        if (tempUint16Val != Convert.ToUInt16(tempUint16Val & maxNumberInInt, formatProvider))
                            correct = false;
                    }

                    if (correct) returnValue = tempUint16Val;
                    break;

                case EDataTypes.Unsigned32:
                    UInt32 tempUint32Val = 0;
                    correct = UInt32.TryParse(value, NumberStyles.Float, formatProvider, out tempUint32Val);

                    if ((codedBitLength > 32) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        UInt32 maxNumberInInt = Convert.ToUInt32(Math.Pow(2, codedBitLength) - 1, formatProvider);
                        if (tempUint32Val != Convert.ToUInt32(tempUint32Val & maxNumberInInt, formatProvider))
                            correct = false;
                    }

                    if (correct) returnValue = tempUint32Val;
                    break;

                case EDataTypes.Unsigned64:
                    UInt64 tempUint64Val;
                    correct = UInt64.TryParse(value, NumberStyles.Float, formatProvider, out tempUint64Val);
                    if ((codedBitLength > 64) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        UInt64 maxNumberInInt = 0;
                        // Sets bits 0 through codedBitLength - 1. A loop avoids Math.Pow, which
                        // cannot represent 2^64 - 1 exactly.
                        for (int i = 0; i < codedBitLength; i++) maxNumberInInt |= 1ul << i;
                        if ((decimal)tempUint64Val != Convert.ToDecimal(tempUint64Val & maxNumberInInt, formatProvider))
                        {
                            correct = false;
                        }
                    }

                    if (correct) returnValue = tempUint64Val;
                    break;

                case EDataTypes.Unsigned8:
                    Byte tempByteVal = 0;
                    correct = Byte.TryParse(value, NumberStyles.Float, formatProvider, out tempByteVal);

                    if ((codedBitLength > 8) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        Byte maxNumberInInt = Convert.ToByte(Math.Pow(2, codedBitLength) - 1, formatProvider);
                        if (tempByteVal != Convert.ToByte(tempByteVal & maxNumberInInt, formatProvider))
                            correct = false;
                    }

                    if (correct) returnValue = tempByteVal;
                    break;

                // UIntA takes any unsigned bit length from 1 to 64 and is checked like Unsigned64,
                // but against the given length. The result is returned as UInt64.
                case EDataTypes.UIntA:
                    UInt64 tempAnyVal;
                    correct = UInt64.TryParse(value, NumberStyles.Float, formatProvider, out tempAnyVal);

                    if ((codedBitLength > 64) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        UInt64 maxNumberInAny = 0;
                        for (int i = 0; i < codedBitLength; i++) maxNumberInAny |= 1ul << i;
                        if ((decimal)tempAnyVal != Convert.ToDecimal(tempAnyVal & maxNumberInAny, formatProvider))
                        {
                            correct = false;
                        }
                    }

                    if (correct) returnValue = tempAnyVal;
                    break;

                // IntA takes any signed bit length from 1 to 64 and uses the Signed64
                // sign-extension test. The result is returned as Int64.
                case EDataTypes.IntA:
                    Int64 tempVal;
                    correct = Int64.TryParse(value, NumberStyles.Float, formatProvider, out tempVal);

                    if ((codedBitLength > 64) || (codedBitLength < 1)) correct = false;

                    if (correct)
                    {
                        UInt64 maxNumber = 0;
                        for (int i = 0; i < (codedBitLength - 1); i++) maxNumber |= 1ul << i;
                        if (tempVal < 0)
                        {
                            if ((decimal)tempVal != Convert.ToDecimal(tempVal & (Int64)maxNumber | ~(Int64)maxNumber, formatProvider))
                                correct = false;
                        }
                        else
                        {
                            if ((decimal)tempVal != Convert.ToDecimal(tempVal & (Int64)maxNumber, formatProvider))
                            {
                                correct = false;
                            }
                        }
                    }

                    if (correct) returnValue = tempVal;
                    break;

                // Any data type not listed here, including an unset one, yields null.
                default:
                    correct = false;
                    returnValue = null;
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Inverts a linear conversion, coded = (physical - N0) / N1. With N0 = -40, N1 = 0.5 and a
        /// physical invalid value of 87.5, this gives 255. Returns null if N0, N1 or the physical
        /// invalid value does not parse as a double.
        /// </summary>
        private object CalculateCodedInvalidValueFromPhysicalInvalidValue(TorneTec.Hbc.Data.IObjectBase coding)
        {
            uint codeBitLength;
            double n0, n1, invalidValue;
            object codedInvalidValue = null;
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;
            EDataTypes dataType = codingData.CodedDataType.GetValue(coding).Value;
            ECodedToPhysConversionType codedToPhysConvType = codingData.CodedToPhysConversionType.GetValue(coding).Value;
            // The bit length is read and converted here, but the calculation below does not use
            // it.
            codeBitLength = Convert.ToUInt32(codingData.CodedBitLength.GetValue(coding).Value, formatProvider);

            bool correct;

            // For every conversion type other than LinearResolution, the physical invalid value is
            // passed through unchanged as a string.
            if (codedToPhysConvType == ECodedToPhysConversionType.LinearResolution)
            {
                correct = double.TryParse(codingData.N0.GetValue(coding), NumberStyles.Float, formatProvider, out n0);

                if (correct)
                {
                    correct = double.TryParse(codingData.N1.GetValue(coding), NumberStyles.Float, formatProvider, out n1);

                    if (correct)
                    {
                        // The physical invalid value is turned into text with ToString and then
                        // reparsed with formatProvider, so its string form must be readable in
                        // that format.
                        correct = double.TryParse(codingData.PhysInvalidValue.GetValue(coding).ToString(), NumberStyles.Float, formatProvider, out invalidValue);

                        if (correct)
                        {
                            // Float and double codings keep the unrounded quotient as a boxed
                            // double. Double division does not throw, so an N1 of zero gives
                            // infinity or NaN here rather than null.
                            if ((dataType == EDataTypes.Double) || (dataType == EDataTypes.Float))
                            {
                                try
                                {
                                    codedInvalidValue = (invalidValue - n0) / n1;
                                }
                                catch
                                {
                                    codedInvalidValue = null;
                                }
                            }
                            else
                            {
                                try
                                {
                                    // Integer codings round to the nearest whole number with
                                    // Math.Round's default to-even midpoint rule, so 2.5 becomes
                                    // 2, and box the result as a decimal. Convert.ToDecimal throws
                                    // on infinity, NaN or out-of-range values, and the catch below
                                    // turns that into null.
                                    codedInvalidValue = Convert.ToDecimal(Math.Round((invalidValue - n0) / n1), formatProvider);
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
                // Convert.ToString keeps the physical invalid value's own text form, and
                // formatProvider applies when the value supports a format provider.
                codedInvalidValue = Convert.ToString(codingData.PhysInvalidValue.GetValue(coding), formatProvider);
            }

            return codedInvalidValue;
        }

        /// <summary>
        /// Mirrors a bit index within its byte and keeps the byte base. For example, 10 (byte 1,
        /// bit 2) becomes 13 (byte 1, bit 5). Applying it twice returns the original index, so it
        /// converts in either direction between the two counting schemes.
        /// </summary>
        private uint ConvertSawtoothVSMonotone(uint positionToBeConverted)
        {
            uint ConvertedNumber =  positionToBeConverted - (positionToBeConverted % 8) + (7 - (positionToBeConverted % 8));

            return ConvertedNumber;
        }
        /// <summary>
        /// Updates positionToBeCorrected in place to an absolute position, using shiftPosition as
        /// the offset of the enclosing signal group. When the element's endianness matches the
        /// counting policy (Intel under Monotonic, Motorola under Sawtooth), the shift is simply
        /// added. Otherwise the position is converted only when ConsiderSignalGroup is true, and is
        /// left unchanged when it is false. The branches for the signal group's endianness are
        /// identical; that endianness only changes how the shift itself is normalized.
        /// </summary>
        private void CalculateAbsolutePosition(ref uint positionToBeCorrected, uint elementLength, EEndianessType elementEndianess, uint shiftPosition, EEndianessType signalGroupEndianess, uint signalGroupLength, bool ConsiderSignalGroup)
        {
            IKMatrixCluster clusterData = kMatrixEntities.Cluster;
            // First throws if the cluster has no top nodes, so the cluster must exist before
            // positions are calculated. CorrectStartBitPosition reads the same policy in the same
            // way.
            EBitCountingPolicyType bitCountingPolicy = clusterData.Data.BitCountingPolicy.GetValue(clusterData.TopNodes.First()).Value;

            switch (bitCountingPolicy)
            {
                case EBitCountingPolicyType.Monotonic:
                    switch (signalGroupEndianess)
                    {
                        case EEndianessType.Intel:
                            switch (elementEndianess)
                            {
                                case EEndianessType.Intel:
                                    positionToBeCorrected = shiftPosition + positionToBeCorrected;
                                    break;
                                case EEndianessType.Motorola:
                                    if (ConsiderSignalGroup)
                                    {
                                        CorrectStartBitPosition(ref shiftPosition, signalGroupLength, signalGroupEndianess);
                                        CorrectStartBitPosition(ref positionToBeCorrected, elementLength, elementEndianess);
                                        // shiftPosition is a value parameter, so its correction
                                        // stays local. Example with Monotonic counting, an Intel
                                        // group at shift 8 and a Motorola element at 3 with length
                                        // 4: the shift stays 8, the element becomes 1, and
                                        // mirroring 8 + 1 + 4 - 1 = 12 gives 11.
                                        positionToBeCorrected = ConvertSawtoothVSMonotone(shiftPosition + positionToBeCorrected + elementLength - 1);
                                    }
                                    break;
                            }
                            break;
                        case EEndianessType.Motorola:
                            switch (elementEndianess)
                            {
                                case EEndianessType.Intel:
                                    positionToBeCorrected = shiftPosition + positionToBeCorrected;
                                    break;
                                case EEndianessType.Motorola:
                                    if (ConsiderSignalGroup)
                                    {
                                        CorrectStartBitPosition(ref shiftPosition, signalGroupLength, signalGroupEndianess);
                                        CorrectStartBitPosition(ref positionToBeCorrected, elementLength, elementEndianess);
                                        positionToBeCorrected = ConvertSawtoothVSMonotone(shiftPosition + positionToBeCorrected + elementLength - 1);
                                    }
                                    break;
                            }
                            break;
                    }
                    break;

                case EBitCountingPolicyType.Sawtooth:
                    switch (signalGroupEndianess)
                    {
                        case EEndianessType.Intel:
                            switch (elementEndianess)
                            {
                                case EEndianessType.Intel:
                                    // Under Sawtooth counting an Intel element is the mismatched
                                    // case, so it goes through the same normalize-and-mirror path
                                    // that Motorola elements take under Monotonic counting.
                                    if (ConsiderSignalGroup)
                                    {
                                        CorrectStartBitPosition(ref shiftPosition, signalGroupLength, signalGroupEndianess);
                                        CorrectStartBitPosition(ref positionToBeCorrected, elementLength, elementEndianess);
                                        positionToBeCorrected = ConvertSawtoothVSMonotone(shiftPosition + positionToBeCorrected + elementLength - 1);
                                    }
                                    break;
                                case EEndianessType.Motorola:
                                    // Motorola positions already follow sawtooth numbering, so
                                    // only the group offset is added.
                                    positionToBeCorrected = positionToBeCorrected + shiftPosition;
                                    break;
                            }
                            break;
                        case EEndianessType.Motorola:
                            switch (elementEndianess)
                            {
                                case EEndianessType.Intel:
                                    if (ConsiderSignalGroup)
                                    {
                                        CorrectStartBitPosition(ref shiftPosition, signalGroupLength, signalGroupEndianess);
                                        CorrectStartBitPosition(ref positionToBeCorrected, elementLength, elementEndianess);
                                        positionToBeCorrected = ConvertSawtoothVSMonotone(shiftPosition + positionToBeCorrected + elementLength - 1);
                                    }
                                    break;
                                case EEndianessType.Motorola:
                                    positionToBeCorrected = positionToBeCorrected + shiftPosition;
                                    break;
                            }

                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Converts a start bit given in the cluster's counting scheme into the other scheme's
        /// lowest-bit position, in place, when the endianness does not match the policy. Matching
        /// combinations are left unchanged. The subtraction is unsigned, so it assumes the mirrored
        /// position is at least elementLength - 1.
        /// </summary>
        private void CorrectStartBitPosition(ref uint positionToBeCorrected, uint elementLength, EEndianessType endianes)
        {
            IKMatrixCluster clusterData = kMatrixEntities.Cluster;
            EBitCountingPolicyType bitCountingPolicy = clusterData.Data.BitCountingPolicy.GetValue(clusterData.TopNodes.First()).Value;

            switch (bitCountingPolicy)
            {
                case EBitCountingPolicyType.Monotonic:
                    switch (endianes)
                    {
                        case EEndianessType.Intel:
                            break;
                        case EEndianessType.Motorola:
                            // Under Monotonic counting a Motorola start bit is mirrored and then
                            // moved back by length - 1. Example: position 3 with length 4 mirrors
                            // to 4 and becomes 1.
                            positionToBeCorrected = ConvertSawtoothVSMonotone(positionToBeCorrected) - elementLength + 1;
                            break;
                    }
                    break;
                case EBitCountingPolicyType.Sawtooth:
                    switch (endianes)
                    {
                        case EEndianessType.Intel:
                            // Under Sawtooth counting an Intel start bit gets the same treatment.
                            // Example: position 0 with length 4 mirrors to 7 and becomes 4.
                            positionToBeCorrected = ConvertSawtoothVSMonotone(positionToBeCorrected) - elementLength + 1;
                            break;
                        case EEndianessType.Motorola:
                            break;
                    }
                    break;
            }
        }
    }
}
