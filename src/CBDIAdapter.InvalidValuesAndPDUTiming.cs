/*
 * Part of the K-matrix import adapter: it derives a signal's coded invalid value from its physical
 * invalid value, moves a frame's second-channel timing attributes into its primary ones, and
 * declares nested dictionaries for grouping PDU instances. Coding and frame attributes are read
 * and written through accessor objects from kMatrixEntities, each taking the element as argument.
 * The timing move calls the clearing method last, so channel-2 fields are emptied only after their
 * values have been copied. The dictionary types add no members of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;


namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        /// <summary>
        /// The string builder. Cache for import progress info
        /// </summary>
        private static readonly StringBuilder m_StringBld = new StringBuilder();

        /// <summary>
        /// Returns null when the conversion is linear but N0, N1 or the physical invalid value does
        /// not parse as a float, or when the integer conversion throws; a non-linear conversion
        /// returns the physical invalid value converted to a string with formatProvider.
        /// </summary>
        private object CalculateCodedInvalidValueFromPhysicalInvalidValue(IObjectBase coding)
        {
            IKMatrixCodingData codingData = kMatrixEntities.Coding.Data;

            object result = null;

            // The data type decides below whether the linear result is kept as a double or rounded
            // and returned as a decimal.
            EDataTypes dataType = codingData.CodedDataType.GetValue(coding).Value;
            ECodedToPhysConversionType conversionType = codingData.CodedToPhysConversionType.GetValue(coding).Value;

            if (conversionType == ECodedToPhysConversionType.Linear)
            {
                double n0;
                bool n0IsValid = double.TryParse(codingData.N0.GetValue(coding), NumberStyles.Float, m_formatProvider, out n0);
                if (n0IsValid)
                {
                    double n1;
                    bool n1IsValid = double.TryParse(codingData.N1.GetValue(coding), NumberStyles.Float, formatProvider, out n1);
                    if (n1IsValid)
                    {
                        double physInvalidValue;
                        // The physical invalid value goes through ToString before parsing, so any
                        // stored value whose text form parses as a float is accepted.
                        bool physInvalidValueIsValid = double.TryParse(codingData.PhysInvalidValue.GetValue(coding).ToString(), NumberStyles.Float, formatProvider, out physInvalidValue);
                        if (physInvalidValueIsValid)
                        {

                            if (dataType == EDataTypes.Single || dataType == EDataTypes.Double)
                            {
                                try
                                {
                                    // Linear coding: phys = n0 + n1 * coded, so coded = (phys -
                                    // n0) / n1; e.g. phys 255, n0 -40, n1 0.5 gives 590. Float
                                    // types keep the unrounded double here.
                                    result = (physInvalidValue - n0) / n1;
                                }
                                catch
                                {
                                    result = null;
                                }
                            }
                            else
                            {
                                try
                                {
                                    // Integer data types round to the nearest integer (Math.Round
                                    // uses banker's rounding, so 2.5 gives 2) and return a
                                    // decimal; a quotient that is infinite or NaN, such as from n1
                                    // = 0, makes Convert.ToDecimal throw and the result stays
                                    // null.
                                    result = Convert.ToDecimal(Math.Round((physInvalidValue - n0) / n1), m_formatProvider);
                                }
                                catch
                                {
                                    result = null;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a linear rule no inverse is computed, so the physical value is passed on
                // as text instead of a coded number.
                result = Convert.ToString(codingData.PhysInvalidValue.GetValue(coding), formatProvider);
            }

            return result;
        }

        /// <summary>
        /// Overwrites each primary timing attribute (triggering type, debounce and repeating time
        /// ranges, triggering ID and their tolerance bounds) with its channel-2 counterpart, then
        /// empties channel 2.
        /// </summary>
        private void CorrectPDUTiming(IObjectBase TimingElement)
        {
            IKMatrixAbstractFrameData TimingData = kMatrixEntities.AbstractFrame.Data;
            TimingData.FrameTriggeringType.SetValue(TimingElement, TimingData.FrameTriggeringTypeCh2.GetValue(TimingElement));
            TimingData.DebounceTimeRange.SetValue(TimingElement, TimingData.DebounceTimeRangeCh2.GetValue(TimingElement));
            TimingData.RepeatingTimeRange.SetValue(TimingElement, TimingData.RepeatingTimeRangeCh2.GetValue(TimingElement));
            TimingData.FrameTriggeringId.SetValue(TimingElement, TimingData.FrameTriggeringIdCh2.GetValue(TimingElement));
            TimingData.DebounceTimeRangeToleranceMinValue.SetValue(TimingElement, TimingData.DebounceTimeRangeToleranceMinValueCh2.GetValue(TimingElement));
            TimingData.DebounceTimeRangeToleranceMaxValue.SetValue(TimingElement, TimingData.DebounceTimeRangeToleranceMaxValueCh2.GetValue(TimingElement));
            TimingData.RepeatingTimeRangeToleranceMinValue.SetValue(TimingElement, TimingData.RepeatingTimeRangeToleranceMinValueCh2.GetValue(TimingElement));
            TimingData.RepeatingTimeRangeToleranceMaxValue.SetValue(TimingElement, TimingData.RepeatingTimeRangeToleranceMaxValueCh2.GetValue(TimingElement));

            // Must run after the copies; clearing first would copy NotDefined and nulls into the
            // primary attributes.
            ClearCh2PDUTiming(TimingElement);
        }
        /// <summary>
        /// Resets the eight channel-2 timing attributes: the triggering type to NotDefined and
        /// every other one to null.
        /// </summary>
        private void ClearCh2PDUTiming(IObjectBase TimingElement)
        {
            IKMatrixAbstractFrameData TimingData = kMatrixEntities.AbstractFrame.Data;
            TimingData.FrameTriggeringTypeCh2.SetValue(TimingElement, EFrameTriggeringType.NotDefined);
            TimingData.DebounceTimeRangeCh2.SetValue(TimingElement, null);
            TimingData.RepeatingTimeRangeCh2.SetValue(TimingElement, null);
            TimingData.FrameTriggeringIdCh2.SetValue(TimingElement, null);
            TimingData.DebounceTimeRangeToleranceMinValueCh2.SetValue(TimingElement, null);
            TimingData.DebounceTimeRangeToleranceMaxValueCh2.SetValue(TimingElement, null);
            TimingData.RepeatingTimeRangeToleranceMinValueCh2.SetValue(TimingElement, null);
            TimingData.RepeatingTimeRangeToleranceMaxValueCh2.SetValue(TimingElement, null);
        }
    }


    //==================================================================================
    //** Purpose: All PDU instances will be top-down sorted per FIBEX-ID(Key), Slot-ID(Key), Sender-ID(Key) and Channel(Key).
    internal class IPduInstancesPerFibexId : Dictionary<string, IPduInstancesPerSlotId>
    {
    }


    /// <summary>
    /// Second level: keyed by integer slot ID within one FIBEX ID.
    /// </summary>
    internal class IPduInstancesPerSlotId : Dictionary<int, IPduInstancesPerSenderId>
    {
    }


    /// <summary>
    /// Third level: keyed by sender ID string within one slot.
    /// </summary>
    internal class IPduInstancesPerSenderId : Dictionary<string, IPduInstancesPerChannel>
    {
    }


    /// <summary>
    /// Leaf level: keyed by a single-character channel, each entry holding the list of PDU instance
    /// objects for that FIBEX ID, slot, sender and channel.
    /// </summary>
    internal class IPduInstancesPerChannel : Dictionary<char, IList<IObjectBase>>
    {
    }


}
