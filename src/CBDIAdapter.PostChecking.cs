using System;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// FIBEX post checking, done only for FIBEX files (fibex_context). NULL frames and signals
        /// whose coding has no K-Matrix data type are removed with a warning, and each coding with
        /// a correct invalid value gets its coded invalid value or loses the flag with a warning.
        /// The frame, PDU and update bit checks of PostChecker follow and throw on an error.
        /// </summary>
        private void PostChecking()
        {
            if (!fibex_context)
            {
                return;
            }

            IKMatrixFrame frame = kMatrixEntities.Frame;
            foreach (IObjectBase frameObj in frame.TopNodes.ToList())
            {
                if (frame.Data.FrameContentType.GetValue(frameObj) == EFrameContentType.Null)
                {
                    m_SendMessage(MessageIDList.PR_NULL_FRAME, MessagePriority.Warning, this, new object[] { IdAcc.GetValue(frameObj) });
                    RemoveFrame(frameObj);
                }
            }

            IKMatrixCoding coding = kMatrixEntities.Coding;
            foreach (IObjectBase signalObj in kMatrixEntities.Signal.TopNodes.ToList())
            {
                // Byte arrays and codings longer than 64 bits are converted to EDataTypes.None.
                IObjectBase codingObj = kMatrixEntities.Signal.Relations.IsParentOfKMatrixCoding.Children(signalObj).FirstOrDefault();
                if (codingObj != null && coding.Data.CodedDataType.GetValue(codingObj) == EDataTypes.None)
                {
                    RemoveSignal(signalObj);
                }
            }

            foreach (IObjectBase codingObj in coding.TopNodes)
            {
                if (coding.Data.InvalidValueCorrectness.GetValue(codingObj) != true)
                {
                    continue;
                }

                EDataTypes codedType = coding.Data.CodedDataType.GetValue(codingObj) ?? EDataTypes.None;
                uint codedLength = Convert.ToUInt32(coding.Data.CodedBitLength.GetValue(codingObj), formatProvider);
                string codedInvalidValue = coding.Data.CodedInvalidValue.GetValue(codingObj);
                string physInvalidValue = coding.Data.PhysInvalidValue.GetValue(codingObj);
                ECodedToPhysConversionType? conversion = coding.Data.CodedToPhysConversionType.GetValue(codingObj);
                MessageIDList failure = MessageIDList.INVALIDVALUECORRECTNESS;
                object calculatedValue = null;
                bool valid = false;

                // An explicit coded invalid value takes priority; otherwise it is derived from the
                // physical one: unchanged for identical and text table conversions, through N0 and
                // N1 for linear ones.
                if (codedInvalidValue != null)
                {
                    object checkedValue = CheckValueCorrectness(codedInvalidValue, codedType, codedLength);
                    // Where the physical invalid value is given too, the coded value derived from
                    // it must be the same.
                    valid = checkedValue != null && (physInvalidValue == null || (conversion != null
                        && Convert.ToString(CalculateCodedInvalidValueFromPhysicalInvalidValue(codingObj), formatProvider) == checkedValue.ToString()));
                    calculatedValue = codedInvalidValue;
                }
                else if (conversion == ECodedToPhysConversionType.Identical || conversion == ECodedToPhysConversionType.Texttable)
                {
                    valid = CheckValueCorrectness(physInvalidValue, codedType, codedLength) != null;
                    calculatedValue = physInvalidValue;
                }
                else if (conversion == ECodedToPhysConversionType.Linear)
                {
                    calculatedValue = physInvalidValue == null ? null : CalculateCodedInvalidValueFromPhysicalInvalidValue(codingObj);
                    valid = calculatedValue != null && CheckValueCorrectness(calculatedValue.ToString(), codedType, codedLength) != null;
                }
                else if (conversion != null)
                {
                    failure = MessageIDList.INVALIDVALUENOTSUPPORTED;
                }

                coding.Data.CalculatedCodedInvalidValue.SetValue(codingObj, valid ? calculatedValue : null);
                if (!valid)
                {
                    coding.Data.InvalidValueCorrectness.SetValue(codingObj, false);
                    foreach (IObjectBase signalObj in coding.Relations.IsChildOfKMatrixSignal.Children(codingObj))
                    {
                        m_SendMessage(failure, MessagePriority.Warning, this, IdAcc.GetValue(codingObj), ShortNameAcc.GetValue(signalObj));
                    }
                }
            }

            PostChecker.PostChecking(m_SendMessage, null, kMatrixEntities);
        }
    }
}
