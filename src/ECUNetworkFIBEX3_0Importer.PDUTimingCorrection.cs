using System;
using System.Linq;

using torneTec.Common.BusData.Importer;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Imports a FIBEX file version 3.0 into the FlexRay data model.
    /// </summary>
    internal partial class ECUNetworkFIBEX3_0Importer : ECUNetworkFileReaderWorker
    {
        #region Private Methods
        /// <summary>
        /// Check whether a frame is transmitted by a controller which is communicating through the given Flexray channel.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="FlexRayChannelName">Name of the FlexRay channel.</param>
        /// <returns>
        /// 	<c>true</c> if [is frame connected with channel] [the specified frame]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsFrameConnectedWithChannel(IElementSuperUser frame, string FlexRayChannelName)
        {
            bool fIsConnected = false;

            foreach (IElement slot in frame.GetParents(EElementType.Etype_SlotDescription))
            {
                foreach (IElement frameTriggering in slot.GetParents(EElementType.Etype_FrameTriggering))
                {
                    // Only one matching triggering on the named channel is needed; comparison is
                    // ordinal and case-sensitive.
                    if (frameTriggering.GetParameter("FlexRayChannelName").Value.ToString().Equals(FlexRayChannelName))
                    {
                        fIsConnected = true;
                        break;
                    }
                }

                // Leaves the outer loop too, since break above only exits the inner one.
                if (fIsConnected) break;
            }

            // Network management slots are searched only when no ordinary slot description
            // matched.
            if (!fIsConnected)
            {
                foreach (IElement ncSlot in frame.GetParents(EElementType.Etype_NetworkManagementSlotDescription))
                {
                    foreach (IElement frameTriggering in ncSlot.GetParents(EElementType.Etype_FrameTriggering))
                    {
                        if (frameTriggering.GetParameter("FlexRayChannelName").Value.ToString().Equals(FlexRayChannelName))
                        {
                            fIsConnected = true;
                            break;
                        }
                    }

                    if (fIsConnected) break;
                }
            }
            // False when the frame has no slot parents of either kind.
            return fIsConnected;
        }

        /// <summary>
        /// Sets the FlexRay channel 1 PDU timing in the model from the channel 2 PDU timing since there is currently no support for two FlexRay channels
        /// in the FlexRay data model and the K-Matrixmporter.
        /// </summary>
        /// <param name="TimingElement">The PDU timing element.</param>
        private void CorrectPDUTiming(IElement TimingElement)
        {
            // Every Ch2 value is copied to its Ch1 counterpart, so any Ch1 value already present
            // is overwritten, including null.
            TimingElement.GetParameter("FrameTriggeringType").Value = TimingElement.GetParameter("FrameTriggeringTypeCh2").Value;
            TimingElement.GetParameter("DebounceTimeRange").Value = TimingElement.GetParameter("DebounceTimeRangeCh2").Value;
            TimingElement.GetParameter("RepeatingTimeRange").Value = TimingElement.GetParameter("RepeatingTimeRangeCh2").Value;
            TimingElement.GetParameter("FrameTriggeringId").Value = TimingElement.GetParameter("FrameTriggeringIdCh2").Value;
            TimingElement.GetParameter("DebounceTimeRangeToleranceMinValue").Value = TimingElement.GetParameter("DebounceTimeRangeToleranceMinValueCh2").Value;
            TimingElement.GetParameter("DebounceTimeRangeToleranceMaxValue").Value = TimingElement.GetParameter("DebounceTimeRangeToleranceMaxValueCh2").Value;
            TimingElement.GetParameter("RepeatingTimeRangeToleranceMinValue").Value = TimingElement.GetParameter("RepeatingTimeRangeToleranceMinValueCh2").Value;
            TimingElement.GetParameter("RepeatingTimeRangeToleranceMaxValue").Value = TimingElement.GetParameter("RepeatingTimeRangeToleranceMaxValueCh2").Value;
            // Runs only after all eight copies; clearing first would copy the reset values into
            // Ch1.
            this.ClearCh2PDUTiming(TimingElement);
        }

        /// <summary>
        /// Clears the FlexRay channel 2 PDU timing since there is currently no support for two FlexRay channels
        /// in the FlexRay data model and the K-Matrixmporter.
        /// </summary>
        /// <param name="TimingElement">The PDU timing element.</param>
        private void ClearCh2PDUTiming(IElement TimingElement)
        {
            // Ch2 is reset to Periodic rather than null, unlike the other Ch2 parameters below.
            TimingElement.GetParameter("FrameTriggeringTypeCh2").Value = EFrameTriggeringType.Periodic;
            TimingElement.GetParameter("DebounceTimeRangeCh2").Value = null;
            TimingElement.GetParameter("RepeatingTimeRangeCh2").Value = null;
            TimingElement.GetParameter("FrameTriggeringIdCh2").Value = null;
            TimingElement.GetParameter("DebounceTimeRangeToleranceMinValueCh2").Value = null;
            TimingElement.GetParameter("DebounceTimeRangeToleranceMaxValueCh2").Value = null;
            TimingElement.GetParameter("RepeatingTimeRangeToleranceMinValueCh2").Value = null;
            TimingElement.GetParameter("RepeatingTimeRangeToleranceMaxValueCh2").Value = null;
        }

        /// <summary>
        /// Determines and sets the number of static and dynamic (relative) FlexRay cycles.
        /// </summary>
        private void CalculateNumberOfCycles()
        {
            // Only the first FlexRay cluster under the root is used; an empty list throws here.
            IElement flexrayCluster = m_ECUNetworkData.GetRootElement().GetChildren(EElementType.Etype_FlexRayCluster)[0];
            // The unboxing cast requires the stored value to be exactly a uint; any other boxed
            // type throws.
            uint numberOfStaticSlots = (uint)flexrayCluster.GetParameter("gNumberOfStaticSlots").Value;
            int numberOfStaticCycles = 0;
            int numberOfDynamicCycles = 0;

            // With no absolutely scheduled timings, both counts stay 0 and are written as 0.
            foreach (IElementSuperUser slot in m_ECUNetworkData.GetElements(EElementType.Etype_AbsolutelyScheduledTiming))
            {
                int slotId = Convert.ToInt32(slot.GetParameter("SlotId").Value);
                // Slot ids from 1 up to gNumberOfStaticSlots count as static. With 60 static
                // slots, slot 60 is static and slot 61 is dynamic.
                if (slotId <= numberOfStaticSlots)
                {
                    // Each count is the largest CycleRepetition in its segment. Static slots
                    // repeating 1, 2 and 4 give 4.
                    int cycleRepetition = Convert.ToInt32(slot.GetParameter("CycleRepetition").Value, m_formatProvider);
                    if (numberOfStaticCycles < cycleRepetition)
                    {
                        numberOfStaticCycles = cycleRepetition;
                    }
                }
                else
                {
                    // slotId > gNumberOfStaticSlots: dynamic slot

                    int cycleRepetition = Convert.ToInt32(slot.GetParameter("CycleRepetition").Value, m_formatProvider);
                    if (numberOfDynamicCycles < cycleRepetition)
                    {
                        numberOfDynamicCycles = cycleRepetition;
                    }
                }
            }

            // The Convert.ToInt32 calls here leave the int values unchanged.
            flexrayCluster.GetParameter("NumberOfStaticCycles").Value = Convert.ToInt32(numberOfStaticCycles, m_formatProvider);
            flexrayCluster.GetParameter("NumberOfDynamicCycles").Value = Convert.ToInt32(numberOfDynamicCycles, m_formatProvider);

        }
        #endregion
    }
}
