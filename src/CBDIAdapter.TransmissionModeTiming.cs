/*
 * Converts one source transmission-mode timing into K-matrix entities. It creates a timing entity
 * keyed by PDU id and mode value and links it to the given declaration. It then links cyclic and
 * event-controlled child timings, reusing existing entities by source ID. A frame triggering type
 * is derived from where the frame slot lies relative to the static-slot count and from which child
 * timings exist, and it is stored last. With no source timing and a mode value of 99, a new event
 * timing is created instead, with a debounce value computed from cycle length and cycle
 * repetition.
 */
using System;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.DataAccessInterface;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using torneTec.FlexRayMM.ProjectManager.Interfaces;
using TorneTec.Hbc.Data;
using torneTec.Common.BusData.Importer;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    internal partial class CBDIAdapter : ECUNetworkFileReaderWorker
    {
        private void CreateTransmissionModeTiming(
          IKMatrixTransmissionModeDeclaration kMatrixTransmissionModeDeclaration,
          IKMatrixTransmissionModeTiming kMatrixTransmissionModeTiming,
          IKMatrixCyclicControlledTiming kMatrixCyclicControlledTiming,
          IKMatrixEventControlledTiming kMatrixEventControlledTiming,
          ITransmissionModeTiming sourceTransmissionModeTiming,
          IObjectBase targetTransmissionModeDeclaration,
          int gNumberOfStaticSlots,
          double gdCycle,
          int frameSlotId,
          int frameCycleRepetition,
          uint targetTransmissionModeTimingValue,
          string elementPduId)
        {
            // Continuous is kept whenever no branch below picks another type: a negative slot
            // count or slot ID, no child timings, or a null source with a mode value other than
            // 99.
            EFrameTriggeringType frameTriggeringType = EFrameTriggeringType.Continuous;
            // Entity id example: PDU id "P1" with mode value 3 gives "P1_TM_3".
            string str = elementPduId + "_TM_" + targetTransmissionModeTimingValue.ToString();
            IObjectBase targetObject1 = kMatrixTransmissionModeTiming.Generate(str);
            kMatrixTransmissionModeTiming.Data.TransmissionMode.SetValue(targetObject1, new uint?(targetTransmissionModeTimingValue));
            // The new timing is passed first and the declaration second, the same
            // child-then-parent argument order used by the other relation Add calls in this
            // method.
            kMatrixTransmissionModeDeclaration.Relations.IsParentOfKMatrixTransmissionModeTiming.Add(targetObject1, targetTransmissionModeDeclaration, null);
            if (sourceTransmissionModeTiming != null)
            {
                ICyclicControlledTiming cyclicTiming = sourceTransmissionModeTiming.CyclicTiming;
                IEventControlledTiming controlledTiming = sourceTransmissionModeTiming.EventControlledTiming;
                if (cyclicTiming != null)
                {
                    IObjectBase targetObject2 = null;
                    // Cyclic timings are shared by source ID. An existing entity is reused as it
                    // is, so its repeating-time values are written only the first time that ID is
                    // met, and a later source with the same ID but different values leaves them
                    // unchanged.
                    if (kMatrixCyclicControlledTiming.ContainsEntity(cyclicTiming.ID))
                    {
                        targetObject2 = kMatrixCyclicControlledTiming.GetEntity(cyclicTiming.ID);
                    }
                    else
                    {
                        targetObject2 = kMatrixCyclicControlledTiming.Generate(cyclicTiming.ID);
                        // Value, minimum and maximum are each written only when flagged as set, so
                        // an unset part stays empty rather than becoming zero.
                        if (cyclicTiming.RepeatingTime_isSet)
                        {
                            if (cyclicTiming.RepeatingTime.Value_isSet)
                                kMatrixCyclicControlledTiming.Data.RepeatingTimeRangeValue.SetValue(targetObject2, new double?(cyclicTiming.RepeatingTime.Value));
                            if (cyclicTiming.RepeatingTime.MinValue_isSet)
                                kMatrixCyclicControlledTiming.Data.RepeatingTimeRangeMinValue.SetValue(targetObject2, new double?(cyclicTiming.RepeatingTime.MinValue));
                            if (cyclicTiming.RepeatingTime.MaxValue_isSet)
                                kMatrixCyclicControlledTiming.Data.RepeatingTimeRangeMaxValue.SetValue(targetObject2, new double?(cyclicTiming.RepeatingTime.MaxValue));
                        }
                    }
                    kMatrixTransmissionModeTiming.Relations.IsParentOfKMatrixCyclicControlledTiming.Add(targetObject2, targetObject1, null);
                }
                if (controlledTiming != null)
                {
                    IObjectBase targetObject2 = null;
                    // Event-controlled timings are shared by source ID in the same way as cyclic
                    // ones, so debounce values come only from the first source carrying that ID.
                    if (kMatrixEventControlledTiming.ContainsEntity(controlledTiming.ID))
                    {
                        targetObject2 = kMatrixEventControlledTiming.GetEntity(controlledTiming.ID);
                    }
                    else
                    {
                        targetObject2 = kMatrixEventControlledTiming.Generate(controlledTiming.ID);
                        if (controlledTiming.DebounceTimeRange_isSet)
                        {
                            if (controlledTiming.DebounceTimeRange.Value_isSet)
                                kMatrixEventControlledTiming.Data.DebounceTimeRangeValue.SetValue(targetObject2, new double?(controlledTiming.DebounceTimeRange.Value));
                            if (controlledTiming.DebounceTimeRange.MinValue_isSet)
                                kMatrixEventControlledTiming.Data.DebounceTimeRangeMinValue.SetValue(targetObject2, new double?(controlledTiming.DebounceTimeRange.MinValue));
                            if (controlledTiming.DebounceTimeRange.MaxValue_isSet)
                                kMatrixEventControlledTiming.Data.DebounceTimeRangeMaxValue.SetValue(targetObject2, new double?(controlledTiming.DebounceTimeRange.MaxValue));
                        }
                    }
                    kMatrixTransmissionModeTiming.Relations.IsParentOfKMatrixEventControlledTiming.Add(targetObject2, targetObject1, null);
                }
                // A negative static-slot count or slot ID skips classification and leaves the type
                // at Continuous.
                if (gNumberOfStaticSlots > -1 && frameSlotId > -1)
                {
                    // A slot above the static-slot count (slot 70 with 60 static slots) gives
                    // Cyclic, Event, or Undefined when both timings exist. A slot at or below it
                    // (slot 60 of 60) gives Single, EventSingle, or SingleOrEvent. With neither
                    // timing present, the type stays Continuous.
                    if (frameSlotId > gNumberOfStaticSlots)
                    {
                        if (cyclicTiming != null)
                            frameTriggeringType = controlledTiming == null ? EFrameTriggeringType.Cyclic : EFrameTriggeringType.Undefined;
                        else if (controlledTiming != null)
                            frameTriggeringType = EFrameTriggeringType.Event;
                    }
                    else if (cyclicTiming != null)
                        frameTriggeringType = controlledTiming == null ? EFrameTriggeringType.Single : EFrameTriggeringType.SingleOrEvent;
                    else if (controlledTiming != null)
                        frameTriggeringType = EFrameTriggeringType.EventSingle;
                }
            }
            else if (targetTransmissionModeTimingValue == 99U)
            {
                // The same slot rule applies here: slot 10 with 60 static slots gives EventSingle,
                // and slot 61 gives Event.
                if (gNumberOfStaticSlots > -1 && frameSlotId > -1)
                    frameTriggeringType = frameSlotId <= gNumberOfStaticSlots ? EFrameTriggeringType.EventSingle : EFrameTriggeringType.Event;
                // This entity is generated per PDU under its own id, for example "P1_TM_99_Event",
                // rather than being looked up by a source ID.
                string entityId = str + "_Event";
                IObjectBase targetObject2 = kMatrixEventControlledTiming.Generate(entityId);
                if (!double.IsNaN(gdCycle) && frameCycleRepetition > 0)
                {
                    // Example: a gdCycle of 5000 with a repetition of 4 gives 5000 * 4 / 1000000 =
                    // 0.02. The debounce value stays unset when gdCycle is NaN or the repetition
                    // is zero or negative.
                    double num = gdCycle * (double)frameCycleRepetition / 1000000.0;
                    kMatrixEventControlledTiming.Data.DebounceTimeRangeValue.SetValue(targetObject2, new double?(num));
                }
                kMatrixTransmissionModeTiming.Relations.IsParentOfKMatrixEventControlledTiming.Add(targetObject2, targetObject1, null);
            }
            // This write comes after every branch, so each created timing gets a triggering type,
            // Continuous when nothing else was chosen.
            kMatrixTransmissionModeTiming.Data.FrameTriggeringType.SetValue(targetObject1, new EFrameTriggeringType?(frameTriggeringType));
        }
    }
}
