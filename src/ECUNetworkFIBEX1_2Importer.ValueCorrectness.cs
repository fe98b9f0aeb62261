using System;
using System.Xml.Serialization;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
  internal partial class ECUNetworkFIBEX1_2Importer : ECUNetworkFileReaderWorker
  {
        /// <summary>
        /// Parses value as dataType and checks that it fits in codedBitLength bits. Returns the
        /// parsed value boxed in its own type, or null when parsing fails, the bit length is out of
        /// range for the type, or the type is not handled.
        /// </summary>
        private object CheckValueCorrectness(string value, EDataTypes dataType, uint codedBitLength)
        {
            bool noerror; //The parameter is true when the conversion is not erroneous. It the parameter is false,method will return null.
            object returnValue = null; //return value of the method. 
            float floatValue; //If the dataType is KMatrixDataTypes.float32, the result of the conversion is stored here.
            double doubleValue; //If the dataType is KMatrixDataTypes.float64, the result of the conversion is stored here.
            Int16 shortValue; //If the dataType is KMatrixDataTypes.sint16, the result of the conversion is stored here.
            UInt16 ushortValue; //If the dataType is KMatrixDataTypes.uint16, the result of the conversion is stored here.
            Int32 intValue; //If the dataType is KMatrixDataTypes.sint32, the result of the conversion is stored here.
            UInt32 uintValue; //If the dataType is KMatrixDataTypes.uint32, the result of the conversion is stored here.
            Int64 longValue; //If the dataType is KMatrixDataTypes.sint64, the result of the conversion is stored here.
            UInt64 ulongValue; //If the dataType is KMatrixDataTypes.uint64, the result of the conversion is stored here.
            Int32 bitMaskOfSignBit;
            SByte sbyteValue; //If the dataType is KMatrixDataTypes.sint8, the result of the conversion is stored here.
            Byte byteValue; //If the dataType is KMatrixDataTypes.uint8, the result of the conversion is stored here.
            ushort bitMask;
            uint bitMaskForUint;
            ulong bitMaskForUlong;
            Int32 j;
            byte bitMaskForByte;
            ulong bitMaskforUlong, bitMaskForAUint64;
            int i, k, h;
            byte sbyteBitMask;
            Int64 bitMaskResultsInNegativeNumber;

            switch (dataType)
            {
                case EDataTypes.float32:
                    // NumberStyles.Float allows a sign, a decimal point, an exponent and white
                    // space. For the integer types a fractional or exponent form is accepted only
                    // if the number is whole and in range; otherwise TryParse fails.
                    noerror = float.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out floatValue);
                    // Float types accept only their native width; any other bit length makes the
                    // value invalid even when it parses.
                    if (codedBitLength != 32) noerror = false;
                    if (noerror) returnValue = floatValue;
                    break;
                case EDataTypes.float64:
                    noerror = double.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out doubleValue);
                    if (codedBitLength != 64) noerror = false;
                    if (noerror) returnValue = doubleValue;
                    break;
                case EDataTypes.sint16:
                    shortValue = 0;
                    noerror = Int16.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out shortValue);
                    if (codedBitLength > 16 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 16 bits or its smaller than one bit, the value cannot represented by sint16.
                    if (noerror)
                    {
                        // Mask of the codedBitLength-1 magnitude bits below the sign bit. Example:
                        // codedBitLength 4 gives 2^3-1 = 7 (0x0007).
                        bitMask = Convert.ToUInt16(Math.Pow(2, codedBitLength - 1) - 1, formatProvider);
                        if (shortValue < 0)
                        { // Check the conversion for negative number.
                            // For a negative value, keeping the low bits and setting every bit
                            // above them must give the value back. Example with 4 bits: -8 & 7 |
                            // ~7 = -8 fits, while -9 gives 7 | ~7 = -1 and is rejected.
                            if (shortValue != Convert.ToDecimal(shortValue & bitMask | ~bitMask, formatProvider)) noerror = false;
                        }
                        else
                        { //Check the conversion for positive number.
                            // A non-negative value must have no bits set above the magnitude bits.
                            // Example with 4 bits: 7 passes, 8 & 7 = 0 fails.
                            if (shortValue != Convert.ToDecimal(shortValue & bitMask, formatProvider)) noerror = false;
                        }
                    }
                    if (noerror) returnValue = shortValue;
                    break;
                case EDataTypes.sint32:
                    intValue = 0;
                    noerror = Int32.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out intValue);
                    if (codedBitLength > 32 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 32 bits or its smaller than one bit, the value cannot represented by sint32.
                    if (noerror)
                    {
                        // Same magnitude mask as the 16 bit case. The Math.Pow result goes through
                        // Convert.ToInt32, so it must be exact for codedBitLength up to 32; with
                        // 32 it is 2^31-1.
                        bitMaskOfSignBit = Convert.ToInt32(Math.Pow(2, codedBitLength - 1) - 1, formatProvider);
                        if (intValue < 0)
                        { // Check the conversion for negative number.
                            if (intValue != Convert.ToDecimal(intValue & bitMaskOfSignBit | ~bitMaskOfSignBit, formatProvider)) noerror = false;
                        }
                        else
                        { //Check the conversion for positive number.
                            if (intValue != Convert.ToDecimal(intValue & bitMaskOfSignBit, formatProvider)) noerror = false;
                        }
                    }
                    if (noerror) returnValue = intValue;
                    break;
                case EDataTypes.sint64:
                    longValue = 0;
                    noerror = Int64.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out longValue);
                    if (codedBitLength > 64 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 64 bits or its smaller than one bit, the value cannot represented by sint64.
                    if (noerror)
                    {
                        // The mask is built bit by bit rather than with Math.Pow(2,
                        // codedBitLength-1)-1, because a double cannot hold 2^63-1 exactly. For 64
                        // bits the loop sets bits 0..62.
                        bitMaskResultsInNegativeNumber = 0;
                        for (i = 0; i < codedBitLength - 1; i++)
                        {
                            bitMaskResultsInNegativeNumber|=(Int64) Math.Pow(2, i);
                        }
                        if (longValue < 0)
                        { // Check the conversion for negative number.
                            if (longValue != Convert.ToDecimal(longValue & bitMaskResultsInNegativeNumber | ~bitMaskResultsInNegativeNumber, formatProvider)) noerror = false;
                        }
                        else
                        { //Check the conversion for positive number.
                            if (longValue != Convert.ToDecimal(longValue & bitMaskResultsInNegativeNumber, formatProvider)) noerror = false;
                        }
                    }
                    if (noerror) returnValue = longValue;
                    break;
                case EDataTypes.sint8:
                    sbyteValue = 0;
                    noerror = SByte.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out sbyteValue);
                    if (codedBitLength > 8 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 8 bits or its smaller than one bit, the value cannot represented by sint8.
                    if (noerror)
                    {
                        // Magnitude mask for 8 bits or less. Example: codedBitLength 8 gives 127.
                        // With codedBitLength 1 it is 0, so only 0 and -1 pass.
                        sbyteBitMask = Convert.ToByte(Math.Pow(2, codedBitLength - 1) - 1, formatProvider);
                        if (sbyteValue < 0)
                        { // Check the conversion for negative number.
                            // Mixing sbyte and byte promotes both to int. ~sbyteBitMask is
                            // therefore an int with all high bits set, and the negative check
                            // works the same way as for the wider types.
                            if (sbyteValue != Convert.ToDecimal(sbyteValue & sbyteBitMask | ~sbyteBitMask, formatProvider)) noerror = false;
                        }
                        else
                        { //Check the conversion for positive number.
                            if (sbyteValue != Convert.ToDecimal(sbyteValue & sbyteBitMask, formatProvider)) noerror = false;
                        }
                    }
                    if (noerror) returnValue = sbyteValue;
                    break;
                case EDataTypes.uint16:
                    ushortValue = 0;
                    noerror = UInt16.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out ushortValue);
                    if (codedBitLength > 16 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 16 bits or its smaller than one bit, the value cannot represented by uint16.
                    if (noerror)
                    {
                        // For unsigned types all codedBitLength bits carry magnitude. Example: 12
                        // bits gives 4095, so 4096 is rejected.
                        bitMask = Convert.ToUInt16(Math.Pow(2, codedBitLength) - 1, formatProvider);
                        if (ushortValue != Convert.ToDecimal(ushortValue & bitMask, formatProvider)) noerror = false;
                    }
                    if (noerror) returnValue = ushortValue;
                    break;
                case EDataTypes.uint32:
                    uintValue = 0;
                    noerror = UInt32.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out uintValue);
                    if (codedBitLength > 32 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 32 bits or its smaller than one bit, the value cannot represented by uint32.
                    if (noerror)
                    {
                        // With codedBitLength 32 this is 2^32-1, which still fits UInt32 and lets
                        // every uint pass.
                        bitMaskForUint = Convert.ToUInt32(Math.Pow(2, codedBitLength) - 1, formatProvider);
                        if (uintValue != Convert.ToDecimal(uintValue & bitMaskForUint, formatProvider)) noerror = false;
                    }
                    if (noerror) returnValue = uintValue;
                    break;
                case EDataTypes.uint64:
                    noerror = UInt64.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out ulongValue);
                    if (codedBitLength > 64 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 64 bits or its smaller than one bit, the value cannot represented by uint64.
                    if (noerror)
                    {
                        // Built bit by bit because 2^64-1 cannot be formed exactly from Math.Pow.
                        // For 64 bits every bit is set and every ulong passes.
                        bitMaskForUlong = 0;
                        for (j = 0; j < (int) codedBitLength; j++)
                        {
                            bitMaskForUlong |= (UInt64) Math.Pow(2, j);
                        }
                        if (ulongValue != Convert.ToDecimal(ulongValue & bitMaskForUlong, formatProvider)) noerror = false;
                    }
                    if (noerror) returnValue = ulongValue;
                    break;
                case EDataTypes.uint8:
                    byteValue = 0;
                    noerror = Byte.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out byteValue);
                    if (codedBitLength > 8 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 8 bits or its smaller than one bit, the value cannot represented by uint8.
                    if (noerror)
                    {
                        bitMaskForByte = Convert.ToByte(Math.Pow(2, codedBitLength) - 1, formatProvider);
                        if (byteValue != Convert.ToDecimal(byteValue & bitMaskForByte, formatProvider)) noerror = false;
                    }
                    if (noerror) returnValue = byteValue;
                    break;
                // A_INT64 is parsed as signed, the same way as sint64.
                case EDataTypes.A_INT64:
                    noerror = Int64.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out longValue);
                    if (codedBitLength > 64 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 64 bits or its smaller than one bit, the value cannot represented by sint64.
                    if (noerror)
                    {
                        bitMaskforUlong = 0;
                        for (h = 0; h < (int)codedBitLength - 1; h++)
                        {
                            bitMaskforUlong |= (UInt64)Math.Pow(2, h);
                        }
                        if (longValue != Convert.ToDecimal(longValue < 0 ? longValue & (long)bitMaskforUlong | ~(long)bitMaskforUlong : longValue & (long)bitMaskforUlong, formatProvider)) noerror = false;
                    }
                    if (noerror) returnValue = longValue;
                    break;
                case EDataTypes.A_UINT64:
                    noerror = UInt64.TryParse(value, System.Globalization.NumberStyles.Float, formatProvider, out ulongValue);
                    if (codedBitLength > 64 || codedBitLength < 1) noerror = false; //If the codedBitLength is larger than 64 bits or its smaller than one bit, the value cannot represented by uint64.
                    if (noerror)
                    {
                        bitMaskForAUint64 = 0;
                        for (k = 0; k < (int)codedBitLength; k++)
                        {
                            bitMaskForAUint64 |= (UInt64)Math.Pow(2, k);
                        }
                        if (ulongValue != Convert.ToDecimal(ulongValue & bitMaskForAUint64, formatProvider)) noerror = false;
                    }
                    if (noerror) returnValue = ulongValue;
                    break;
                // Unknown data types always yield null.
                default:
                    noerror = false;
                    returnValue = null;
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Turns the physical invalid value of a coding into its coded form. For linear conversion,
        /// physical = n0 + n1 * coded, so coded = (physical - n0) / n1. Returns null if n0, n1 or
        /// the invalid value does not parse. For other conversion types, the physical invalid value
        /// is returned unchanged as a string.
        /// </summary>
        private object CalculateCodedInvalidValueFromPhysicalInvalidValue(TorneTec.Hbc.Data.IObjectBase coding)
        {
            torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel.IKMatrixCodingData codeInterface = this.kMatrixEntities.Coding.Data;

            double n0, n1 = 0, invalidValue = 0;
            object codedInvalidValue = null;
            EDataTypes codedDataType = codeInterface.CodedDataType.GetValue(coding).Value;
            ECodedToPhysConversionType conversionType = codeInterface.CodedToPhysConversionType.GetValue(coding).Value;
            // CodedBitLength is read and converted here even though this method does not use it
            // afterwards, so a value that cannot convert to uint throws before any branch runs.
            uint codedBitlength = Convert.ToUInt32(codeInterface.CodedBitLength.GetValue(coding), formatProvider);

            if (conversionType == ECodedToPhysConversionType.linear)
            {
                // Each parse runs only if the earlier one succeeded, so the first failure leaves
                // codedInvalidValue null.
                bool noerror = double.TryParse(codeInterface.N0.GetValue(coding), System.Globalization.NumberStyles.Float, formatProvider, out n0);

                if (noerror) noerror = double.TryParse(codeInterface.N1.GetValue(coding), System.Globalization.NumberStyles.Float, formatProvider, out n1);

                // The physical invalid value is turned into text before parsing, so it goes
                // through formatProvider like n0 and n1.
                if (noerror) noerror = double.TryParse(codeInterface.PhysInvalidValue.GetValue(coding).ToString(), System.Globalization.NumberStyles.Float, formatProvider, out invalidValue);

                if (noerror)
                {
                    if ((codedDataType == EDataTypes.float32) || (codedDataType == EDataTypes.float64))
                    {
                        try
                        {
                            // Double division does not throw. n1 = 0 gives Infinity or NaN instead
                            // of null. Example: n0 = 10, n1 = 0.5, physical 60 gives 100.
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
                            // Integer coded types round to the nearest whole number, with ties to
                            // even as Math.Round does by default. Example: (60 - 10) / 0.3 =
                            // 166.67 becomes 167. The result is boxed as decimal, not as the coded
                            // integer type. Convert.ToDecimal throws for Infinity, NaN or values
                            // outside the decimal range, and the catch then gives null.
                            codedInvalidValue = Convert.ToDecimal(Math.Round((invalidValue - n0) / n1), formatProvider);
                        }
                        catch
                        {
                            codedInvalidValue = null;
                        }
                    }
                }
            }
            else
            {
                codedInvalidValue = codeInterface.PhysInvalidValue.GetValue(coding).ToString();
            }

            return codedInvalidValue;
        }
  }
}
