// Stand-in for the host's K-Matrix data model interfaces (torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel).
// Only the members the importer uses; KMatrixStore.cs implements them in memory.
using System;
using System.Collections.Generic;
using TorneTec.Hbc.Data;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel
{
    public interface IKMatrixData
    {
        IKMatrixEntities Entities { get; }
        void Clear();
    }

    public interface IKMatrixEntities
    {
        IKMatrixElement Element { get; }
        IKMatrixAbstractNamedElement AbstractNamedElement { get; }
        IKMatrixRoot Root { get; }
        IKMatrixCluster Cluster { get; }
        IKMatrixChannel Channel { get; }
        IKMatrixECU ECU { get; }
        IKMatrixECUDiagnosticAddress ECUDiagnosticAddress { get; }
        IKMatrixCommunicationController CommunicationController { get; }
        IKMatrixAbstractPort AbstractPort { get; }
        IKMatrixInPort InPort { get; }
        IKMatrixOutPort OutPort { get; }
        IKMatrixAbstractFrame AbstractFrame { get; }
        IKMatrixFrame Frame { get; }
        IKMatrixSubFrame SubFrame { get; }
        IKMatrixLPDU LPDU { get; }
        IKMatrixFrameMultiplexer FrameMultiplexer { get; }
        IKMatrixSignal Signal { get; }
        IKMatrixSignalGroup SignalGroup { get; }
        IKMatrixSignalInstance SignalInstance { get; }
        IKMatrixCoding Coding { get; }
        IKMatrixAbsolutelyScheduledTiming AbsolutelyScheduledTiming { get; }
        IKMatrixTransmissionModeDeclaration TransmissionModeDeclaration { get; }
        IKMatrixTransmissionModeTiming TransmissionModeTiming { get; }
        IKMatrixCyclicControlledTiming CyclicControlledTiming { get; }
        IKMatrixEventControlledTiming EventControlledTiming { get; }
        IKMatrixEndToEndProtectionSignalIPDU EndToEndProtectionSignalIPDU { get; }
        IKMatrixEndToEndProtection EndToEndProtection { get; }
        IKMatrixEndToEndDescription EndToEndDescription { get; }
    }

    /// <summary>One side of a parent/child link; Children(self) gives self's linked objects of the named kind.</summary>
    public interface IKMatrixRelation
    {
        IEnumerable<IObjectBase> Children(IObjectBase self);
        IObjectBase Add(IObjectBase other, IObjectBase self, object reserved = null);
        void Remove(IObjectBase other, IObjectBase self);
    }

    public interface IKMatrixEntityAccessor<TData, TRelations>
    {
        IEnumerable<IObjectBase> TopNodes { get; }
        IObjectBase Generate();
        IObjectBase Generate(string id);
        bool ContainsEntity(string id);
        IObjectBase GetEntity(string id);
        void Delete(IObjectBase entity);
        IObjectBase CloneEntity(IObjectBase source, string newId);
        void CloneRelations(IObjectBase source, IObjectBase target);
        bool CanHandleEntity(IObjectBase entity);
        void UpdateId(IObjectBase entity, string newId);
        TData Data { get; }
        TRelations Relations { get; }
    }

    public interface IKMatrixElement : IKMatrixEntityAccessor<IKMatrixElementData, IKMatrixElementRelations> { }
    public interface IKMatrixElementData : IBusEntityData
    {
        IDataAccessor<string> FibexId { get; }
        IDataAccessor<string> Id { get; }
        IDataAccessor<string> ShortName { get; }
    }
    public interface IKMatrixElementRelations
    {
    }

    public interface IKMatrixAbstractNamedElement : IKMatrixEntityAccessor<IKMatrixAbstractNamedElementData, IKMatrixAbstractNamedElementRelations> { }
    public interface IKMatrixAbstractNamedElementData : IKMatrixElementData
    {
        IDataAccessor<string> DescriptionDe { get; }
        IDataAccessor<string> DescriptionEn { get; }
        IDataAccessor<string> LongNameDe { get; }
        IDataAccessor<string> LongNameEn { get; }
    }
    public interface IKMatrixAbstractNamedElementRelations
    {
    }

    public interface IKMatrixRoot : IKMatrixEntityAccessor<IKMatrixRootData, IKMatrixRootRelations> { }
    public interface IKMatrixRootData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<string> ECUNetworkFileFormat { get; }
        IDataAccessor<bool?> ECUNetworkFileIsPDUBased { get; }
        IDataAccessor<string> ECUNetworkFileName { get; }
        IDataAccessor<DateTime?> ECUNetworkFileTime { get; }
        IDataAccessor<string> ECUNetworkFileVersion { get; }
        IDataAccessor<string> RevisionLabel { get; }
    }
    public interface IKMatrixRootRelations
    {
        IKMatrixRelation IsParentOfKMatrixCluster { get; }
    }

    public interface IKMatrixCluster : IKMatrixEntityAccessor<IKMatrixClusterData, IKMatrixClusterRelations> { }
    public interface IKMatrixClusterData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<EBitCountingPolicyType?> BitCountingPolicy { get; }
        IDataAccessor<double?> DynamicPartLength { get; }
        IDataAccessor<uint?> GColdStartAttempts { get; }
        IDataAccessor<uint?> GListenNoise { get; }
        IDataAccessor<uint?> GMacroInitialOffset { get; }
        IDataAccessor<uint?> GMacroPerCycle { get; }
        IDataAccessor<uint?> GMaxPayloadLengthDynamic { get; }
        IDataAccessor<uint?> GMaxWithoutClockCorrectionFatal { get; }
        IDataAccessor<uint?> GMaxWithoutClockCorrectionPassive { get; }
        IDataAccessor<uint?> GNetworkManagementVectorLength { get; }
        IDataAccessor<uint?> GNumberOfMinislots { get; }
        IDataAccessor<uint?> GNumberOfStaticSlots { get; }
        IDataAccessor<uint?> GOffsetCorrectionStart { get; }
        IDataAccessor<uint?> GPayloadLengthStatic { get; }
        IDataAccessor<uint?> GSyncNodeMax { get; }
        IDataAccessor<uint?> GdActionPointOffset { get; }
        IDataAccessor<double?> GdBit { get; }
        IDataAccessor<uint?> GdCASRxLowMax { get; }
        IDataAccessor<double?> GdCycle { get; }
        IDataAccessor<uint?> GdDynamicSlotIdlePhase { get; }
        IDataAccessor<double?> GdMacrotick { get; }
        IDataAccessor<uint?> GdMinislot { get; }
        IDataAccessor<uint?> GdMinislotActionPointOffset { get; }
        IDataAccessor<uint?> GdNIT { get; }
        IDataAccessor<double?> GdSampleClockPeriod { get; }
        IDataAccessor<uint?> GdStaticSlot { get; }
        IDataAccessor<uint?> GdSymbolWindow { get; }
        IDataAccessor<uint?> GdTSSTransmitter { get; }
        IDataAccessor<uint?> GdWakeupSymbolRxIdle { get; }
        IDataAccessor<uint?> GdWakeupSymbolRxLow { get; }
        IDataAccessor<uint?> GdWakeupSymbolRxWindow { get; }
        IDataAccessor<uint?> GdWakeupSymbolTxIdle { get; }
        IDataAccessor<uint?> GdWakeupSymbolTxLow { get; }
        IDataAccessor<int?> NumberOfCycles { get; }
        IDataAccessor<int?> NumberOfDynamicCycles { get; }
        IDataAccessor<int?> NumberOfStaticCycles { get; }
        IDataAccessor<string> Physical { get; }
        IDataAccessor<string> PhysicalLayer { get; }
        IDataAccessor<string> PhysicalVersion { get; }
        IDataAccessor<double?> Speed { get; }
        IDataAccessor<double?> StaticPartLength { get; }
    }
    public interface IKMatrixClusterRelations
    {
        IKMatrixRelation IsParentOfKMatrixChannel { get; }
        IKMatrixRelation IsParentOfKMatrixECU { get; }
    }

    public interface IKMatrixChannel : IKMatrixEntityAccessor<IKMatrixChannelData, IKMatrixChannelRelations> { }
    public interface IKMatrixChannelData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<char?> FlexRayChannelName { get; }
    }
    public interface IKMatrixChannelRelations
    {
        IKMatrixRelation IsChildOfKMatrixCluster { get; }
        IKMatrixRelation IsParentOfKMatrixCommunicationController { get; }
        IKMatrixRelation IsParentOfKMatrixInPort { get; }
        IKMatrixRelation IsParentOfKMatrixOutPort { get; }
    }

    public interface IKMatrixECU : IKMatrixEntityAccessor<IKMatrixECUData, IKMatrixECURelations> { }
    public interface IKMatrixECUData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<int?> ResponseAddress { get; }
    }
    public interface IKMatrixECURelations
    {
        IKMatrixRelation IsChildOfKMatrixCluster { get; }
        IKMatrixRelation IsParentOfKMatrixCommunicationController { get; }
        IKMatrixRelation IsParentOfKMatrixECUDiagnosticAddress { get; }
        IKMatrixRelation IsParentOfKMatrixInPort { get; }
        IKMatrixRelation IsParentOfKMatrixOutPort { get; }
    }

    public interface IKMatrixECUDiagnosticAddress : IKMatrixEntityAccessor<IKMatrixECUDiagnosticAddressData, IKMatrixECUDiagnosticAddressRelations> { }
    public interface IKMatrixECUDiagnosticAddressData : IKMatrixElementData
    {
        IDataAccessor<int?> DiagnosticAddress { get; }
        IDataAccessor<EDiagnosticAddressType?> DiagnosticAddressType { get; }
    }
    public interface IKMatrixECUDiagnosticAddressRelations
    {
    }

    public interface IKMatrixCommunicationController : IKMatrixEntityAccessor<IKMatrixCommunicationControllerData, IKMatrixCommunicationControllerRelations> { }
    public interface IKMatrixCommunicationControllerData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<bool?> IsLeadingColdStarter { get; }
        IDataAccessor<uint?> PClusterDriftDamping { get; }
        IDataAccessor<uint?> PDecodingCorrection { get; }
        IDataAccessor<uint?> PDelayCompensationA { get; }
        IDataAccessor<uint?> PDelayCompensationB { get; }
        IDataAccessor<uint?> PExternOffsetCorrection { get; }
        IDataAccessor<uint?> PExternRateCorrection { get; }
        IDataAccessor<uint?> PKeySlotId { get; }
        IDataAccessor<bool?> PKeySlotUsedForStartup { get; }
        IDataAccessor<bool?> PKeySlotUsedForSync { get; }
        IDataAccessor<uint?> PLatestTx { get; }
        IDataAccessor<uint?> PMacroInitialOffsetA { get; }
        IDataAccessor<uint?> PMacroInitialOffsetB { get; }
        IDataAccessor<uint?> PMicroInitialOffsetA { get; }
        IDataAccessor<uint?> PMicroInitialOffsetB { get; }
        IDataAccessor<uint?> PMicroPerCycle { get; }
        IDataAccessor<uint?> PMicroPerMacroNom { get; }
        IDataAccessor<uint?> POffsetCorrectionOut { get; }
        IDataAccessor<uint?> PPayloadLengthDynMax { get; }
        IDataAccessor<uint?> PRateCorrectionOut { get; }
        IDataAccessor<uint?> PSamplesPerMicrotick { get; }
        IDataAccessor<string> PWakeupChannel { get; }
        IDataAccessor<uint?> PWakeupPattern { get; }
        IDataAccessor<uint?> PdAcceptedStartupRange { get; }
        IDataAccessor<uint?> PdListenTimeout { get; }
        IDataAccessor<uint?> PdMaxDrift { get; }
        IDataAccessor<double?> PdMicrotick { get; }
    }
    public interface IKMatrixCommunicationControllerRelations
    {
        IKMatrixRelation IsChildOfKMatrixChannel { get; }
        IKMatrixRelation IsChildOfKMatrixECU { get; }
        IKMatrixRelation IsParentOfKMatrixInPort { get; }
        IKMatrixRelation IsParentOfKMatrixOutPort { get; }
    }

    public interface IKMatrixAbstractPort : IKMatrixEntityAccessor<IKMatrixAbstractPortData, IKMatrixAbstractPortRelations> { }
    public interface IKMatrixAbstractPortData : IKMatrixElementData
    {
    }
    public interface IKMatrixAbstractPortRelations
    {
        IKMatrixRelation IsChildOfKMatrixChannel { get; }
        IKMatrixRelation IsChildOfKMatrixCommunicationController { get; }
        IKMatrixRelation IsParentOfKMatrixFrame { get; }
        IKMatrixRelation IsParentOfKMatrixLPDU { get; }
        IKMatrixRelation IsParentOfKMatrixSignalInstance { get; }
    }

    public interface IKMatrixInPort : IKMatrixEntityAccessor<IKMatrixInPortData, IKMatrixInPortRelations> { }
    public interface IKMatrixInPortData : IKMatrixAbstractPortData
    {
    }
    public interface IKMatrixInPortRelations : IKMatrixAbstractPortRelations
    {
    }

    public interface IKMatrixOutPort : IKMatrixEntityAccessor<IKMatrixOutPortData, IKMatrixOutPortRelations> { }
    public interface IKMatrixOutPortData : IKMatrixAbstractPortData
    {
    }
    public interface IKMatrixOutPortRelations : IKMatrixAbstractPortRelations
    {
    }

    public interface IKMatrixAbstractFrame : IKMatrixEntityAccessor<IKMatrixAbstractFrameData, IKMatrixAbstractFrameRelations> { }
    public interface IKMatrixAbstractFrameData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<double?> DebounceTimeRange { get; }
        IDataAccessor<double?> DebounceTimeRangeCh2 { get; }
        IDataAccessor<double?> DebounceTimeRangeToleranceAbsolute { get; }
        IDataAccessor<double?> DebounceTimeRangeToleranceMaxValue { get; }
        IDataAccessor<double?> DebounceTimeRangeToleranceMaxValueCh2 { get; }
        IDataAccessor<double?> DebounceTimeRangeToleranceMinValue { get; }
        IDataAccessor<double?> DebounceTimeRangeToleranceMinValueCh2 { get; }
        IDataAccessor<double?> DebounceTimeRangeToleranceRelative { get; }
        IDataAccessor<string> FrameTriggeringId { get; }
        IDataAccessor<string> FrameTriggeringIdCh2 { get; }
        IDataAccessor<EFrameTriggeringType?> FrameTriggeringType { get; }
        IDataAccessor<EFrameTriggeringType?> FrameTriggeringTypeCh2 { get; }
        IDataAccessor<double?> RepeatingTimeRange { get; }
        IDataAccessor<double?> RepeatingTimeRangeCh2 { get; }
        IDataAccessor<double?> RepeatingTimeRangeToleranceAbsolute { get; }
        IDataAccessor<double?> RepeatingTimeRangeToleranceMaxValue { get; }
        IDataAccessor<double?> RepeatingTimeRangeToleranceMaxValueCh2 { get; }
        IDataAccessor<double?> RepeatingTimeRangeToleranceMinValue { get; }
        IDataAccessor<double?> RepeatingTimeRangeToleranceMinValueCh2 { get; }
        IDataAccessor<double?> RepeatingTimeRangeToleranceRelative { get; }
    }
    public interface IKMatrixAbstractFrameRelations
    {
        IKMatrixRelation IsParentOfKMatrixSignalInstance { get; }
        IKMatrixRelation IsParentOfKMatrixTransmissionModeDeclaration { get; }
    }

    public interface IKMatrixFrame : IKMatrixEntityAccessor<IKMatrixFrameData, IKMatrixFrameRelations> { }
    public interface IKMatrixFrameData : IKMatrixAbstractFrameData
    {
        IDataAccessor<int?> BaseCycle { get; }
        IDataAccessor<int?> CycleRepetition { get; }
        IDataAccessor<EFrameContentType?> FrameContentType { get; }
        IDataAccessor<bool?> IsStartUpFrame { get; }
        IDataAccessor<bool?> IsSyncFrame { get; }
        IDataAccessor<uint?> Offset { get; }
        IDataAccessor<int?> PayloadLength { get; }
        IDataAccessor<int?> SlotId { get; }
    }
    public interface IKMatrixFrameRelations : IKMatrixAbstractFrameRelations
    {
        IKMatrixRelation IsChildOfKMatrixAbstractPort { get; }
        IKMatrixRelation IsChildOfKMatrixInPort { get; }
        IKMatrixRelation IsChildOfKMatrixLPDU { get; }
        IKMatrixRelation IsChildOfKMatrixOutPort { get; }
        IKMatrixRelation IsParentOfKMatrixAbsolutelyScheduledTiming { get; }
        IKMatrixRelation IsParentOfKMatrixFrameMultiplexer { get; }
    }

    public interface IKMatrixSubFrame : IKMatrixEntityAccessor<IKMatrixSubFrameData, IKMatrixSubFrameRelations> { }
    public interface IKMatrixSubFrameData : IKMatrixAbstractFrameData
    {
        IDataAccessor<uint?> BitPosition { get; }
        IDataAccessor<EEndianessType?> Endianess { get; }
        IDataAccessor<int?> Length { get; }
        IDataAccessor<EFrameContentType?> SubPDUContentType { get; }
        IDataAccessor<ESubPDUType?> SubPDUType { get; }
        IDataAccessor<int?> SwitchCode { get; }
    }
    public interface IKMatrixSubFrameRelations : IKMatrixAbstractFrameRelations
    {
        IKMatrixRelation IsChildOfKMatrixFrameMultiplexer { get; }
    }

    public interface IKMatrixLPDU : IKMatrixEntityAccessor<IKMatrixLPDUData, IKMatrixLPDURelations> { }
    public interface IKMatrixLPDUData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<int?> BaseCycle { get; }
        IDataAccessor<int?> CycleRepetition { get; }
        IDataAccessor<EFrameContentType?> FrameContentType { get; }
        IDataAccessor<bool?> IsDynamicFlexRayFrame { get; }
        IDataAccessor<uint?> Offset { get; }
        IDataAccessor<uint?> PayloadLength { get; }
        IDataAccessor<int?> SlotId { get; }
    }
    public interface IKMatrixLPDURelations
    {
        IKMatrixRelation IsChildOfKMatrixAbstractPort { get; }
        IKMatrixRelation IsChildOfKMatrixOutPort { get; }
        IKMatrixRelation IsParentOfKMatrixAbsolutelyScheduledTiming { get; }
        IKMatrixRelation IsParentOfKMatrixFrame { get; }
    }

    public interface IKMatrixFrameMultiplexer : IKMatrixEntityAccessor<IKMatrixFrameMultiplexerData, IKMatrixFrameMultiplexerRelations> { }
    public interface IKMatrixFrameMultiplexerData : IKMatrixElementData
    {
        IDataAccessor<uint?> BitPosition { get; }
        IDataAccessor<IList<uint>> DynamicSegmentBitPositions { get; }
        IDataAccessor<IList<EEndianessType>> DynamicSegmentEndianesses { get; }
        IDataAccessor<IList<uint>> DynamicSegmentLengths { get; }
        IDataAccessor<EEndianessType?> Endianess { get; }
        IDataAccessor<int?> Length { get; }
        IDataAccessor<IList<uint>> StaticSegmentBitPositions { get; }
        IDataAccessor<IList<EEndianessType>> StaticSegmentEndianesses { get; }
        IDataAccessor<IList<uint>> StaticSegmentLengths { get; }
    }
    public interface IKMatrixFrameMultiplexerRelations
    {
        IKMatrixRelation IsChildOfKMatrixFrame { get; }
        IKMatrixRelation IsParentOfKMatrixSubFrame { get; }
    }

    public interface IKMatrixSignal : IKMatrixEntityAccessor<IKMatrixSignalData, IKMatrixSignalRelations> { }
    public interface IKMatrixSignalData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<string> Clamp15Off { get; }
        IDataAccessor<double?> CodedDefaultValue { get; }
        IDataAccessor<IDictionary<ESystemState, EECUSendingBehavior>> ECUSendingBehavior { get; }
        IDataAccessor<string> SignalCalculationMethod { get; }
        IDataAccessor<IDictionary<string, string>> SignalCalculationMethodAttributes { get; }
        IDataAccessor<ESignalType?> SignalType { get; }
    }
    public interface IKMatrixSignalRelations
    {
        IKMatrixRelation IsParentOfKMatrixCoding { get; }
        IKMatrixRelation IsParentOfKMatrixSignalInstance { get; }
    }

    public interface IKMatrixSignalGroup : IKMatrixEntityAccessor<IKMatrixSignalGroupData, IKMatrixSignalGroupRelations> { }
    public interface IKMatrixSignalGroupData : IKMatrixAbstractNamedElementData
    {
    }
    public interface IKMatrixSignalGroupRelations
    {
        IKMatrixRelation IsParentOfKMatrixSignal { get; }
    }

    public interface IKMatrixSignalInstance : IKMatrixEntityAccessor<IKMatrixSignalInstanceData, IKMatrixSignalInstanceRelations> { }
    public interface IKMatrixSignalInstanceData : IKMatrixElementData
    {
        IDataAccessor<uint?> BitPosition { get; }
        IDataAccessor<EEndianessType?> Endianess { get; }
        IDataAccessor<bool?> InCycleRepeated { get; }
        IDataAccessor<short?> UpdateBitPosition { get; }
    }
    public interface IKMatrixSignalInstanceRelations
    {
        IKMatrixRelation IsChildOfKMatrixAbstractPort { get; }
        IKMatrixRelation IsChildOfKMatrixFrame { get; }
        IKMatrixRelation IsChildOfKMatrixSignal { get; }
        IKMatrixRelation IsChildOfKMatrixSubFrame { get; }
    }

    public interface IKMatrixCoding : IKMatrixEntityAccessor<IKMatrixCodingData, IKMatrixCodingRelations> { }
    public interface IKMatrixCodingData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<object> CalculatedCodedInvalidValue { get; }
        IDataAccessor<uint?> CodedBitLength { get; }
        IDataAccessor<EDataTypes?> CodedDataType { get; }
        IDataAccessor<string> CodedInvalidValue { get; }
        IDataAccessor<string> CodedMaxValue { get; }
        IDataAccessor<EIntervalType?> CodedMaxValueIntervalType { get; }
        IDataAccessor<string> CodedMinValue { get; }
        IDataAccessor<EIntervalType?> CodedMinValueIntervalType { get; }
        IDataAccessor<ECodedToPhysConversionType?> CodedToPhysConversionType { get; }
        IDataAccessor<bool?> InvalidValueCorrectness { get; }
        IDataAccessor<bool?> IsPhysicalDataTypeUsable { get; }
        IDataAccessor<string> N0 { get; }
        IDataAccessor<string> N1 { get; }
        IDataAccessor<string> PhysInvalidValue { get; }
        IDataAccessor<EDataTypes?> PhysicalDataType { get; }
        IDataAccessor<string> PhysicalMaxValue { get; }
        IDataAccessor<EIntervalType?> PhysicalMaxValueIntervalType { get; }
        IDataAccessor<string> PhysicalMinValue { get; }
        IDataAccessor<EIntervalType?> PhysicalMinValueIntervalType { get; }
        IDataAccessor<string> UnitDisplayName { get; }
    }
    public interface IKMatrixCodingRelations
    {
        IKMatrixRelation IsChildOfKMatrixSignal { get; }
    }

    public interface IKMatrixAbsolutelyScheduledTiming : IKMatrixEntityAccessor<IKMatrixAbsolutelyScheduledTimingData, IKMatrixAbsolutelyScheduledTimingRelations> { }
    public interface IKMatrixAbsolutelyScheduledTimingData : IKMatrixElementData
    {
        IDataAccessor<int?> BaseCycle { get; }
        IDataAccessor<int?> CycleRepetition { get; }
        IDataAccessor<EEndianessType?> PDUEndianess { get; }
        IDataAccessor<ushort?> PDUPosition { get; }
        IDataAccessor<short?> PDUUpdateBitPosition { get; }
    }
    public interface IKMatrixAbsolutelyScheduledTimingRelations
    {
        IKMatrixRelation IsChildOfKMatrixFrame { get; }
    }

    public interface IKMatrixTransmissionModeDeclaration : IKMatrixEntityAccessor<IKMatrixTransmissionModeDeclarationData, IKMatrixTransmissionModeDeclarationRelations> { }
    public interface IKMatrixTransmissionModeDeclarationData : IKMatrixElementData
    {
    }
    public interface IKMatrixTransmissionModeDeclarationRelations
    {
        IKMatrixRelation IsParentOfKMatrixTransmissionModeTiming { get; }
    }

    public interface IKMatrixTransmissionModeTiming : IKMatrixEntityAccessor<IKMatrixTransmissionModeTimingData, IKMatrixTransmissionModeTimingRelations> { }
    public interface IKMatrixTransmissionModeTimingData : IKMatrixElementData
    {
        IDataAccessor<EFrameTriggeringType?> FrameTriggeringType { get; }
        IDataAccessor<uint?> TransmissionMode { get; }
    }
    public interface IKMatrixTransmissionModeTimingRelations
    {
        IKMatrixRelation IsParentOfKMatrixCyclicControlledTiming { get; }
        IKMatrixRelation IsParentOfKMatrixEventControlledTiming { get; }
        IKMatrixRelation IsParentOfKMatrixIPDUTiming { get; }
    }

    public interface IKMatrixCyclicControlledTiming : IKMatrixEntityAccessor<IKMatrixCyclicControlledTimingData, IKMatrixCyclicControlledTimingRelations> { }
    public interface IKMatrixCyclicControlledTimingData : IKMatrixElementData
    {
        IDataAccessor<double?> RepeatingTimeRangeMaxValue { get; }
        IDataAccessor<double?> RepeatingTimeRangeMinValue { get; }
        IDataAccessor<double?> RepeatingTimeRangeValue { get; }
    }
    public interface IKMatrixCyclicControlledTimingRelations
    {
    }

    public interface IKMatrixEventControlledTiming : IKMatrixEntityAccessor<IKMatrixEventControlledTimingData, IKMatrixEventControlledTimingRelations> { }
    public interface IKMatrixEventControlledTimingData : IKMatrixElementData
    {
        IDataAccessor<double?> DebounceTimeRangeMaxValue { get; }
        IDataAccessor<double?> DebounceTimeRangeMinValue { get; }
        IDataAccessor<double?> DebounceTimeRangeValue { get; }
    }
    public interface IKMatrixEventControlledTimingRelations
    {
    }

    public interface IKMatrixEndToEndProtectionSignalIPDU : IKMatrixEntityAccessor<IKMatrixEndToEndProtectionSignalIPDUData, IKMatrixEndToEndProtectionSignalIPDURelations> { }
    public interface IKMatrixEndToEndProtectionSignalIPDUData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<uint?> DataOffset { get; }
    }
    public interface IKMatrixEndToEndProtectionSignalIPDURelations
    {
        IKMatrixRelation IsParentOfKMatrixFrame { get; }
        IKMatrixRelation IsParentOfKMatrixSignalGroup { get; }
    }

    public interface IKMatrixEndToEndProtection : IKMatrixEntityAccessor<IKMatrixEndToEndProtectionData, IKMatrixEndToEndProtectionRelations> { }
    public interface IKMatrixEndToEndProtectionData : IKMatrixAbstractNamedElementData
    {
    }
    public interface IKMatrixEndToEndProtectionRelations
    {
        IKMatrixRelation IsParentOfKMatrixEndToEndDescription { get; }
        IKMatrixRelation IsParentOfKMatrixEndToEndProtectionSignalIPDU { get; }
    }

    public interface IKMatrixEndToEndDescription : IKMatrixEntityAccessor<IKMatrixEndToEndDescriptionData, IKMatrixEndToEndDescriptionRelations> { }
    public interface IKMatrixEndToEndDescriptionData : IKMatrixAbstractNamedElementData
    {
        IDataAccessor<uint?> CRCOffset { get; }
        IDataAccessor<string> Category { get; }
        IDataAccessor<uint?> CounterOffset { get; }
        IDataAccessor<string> DataIDMode { get; }
        IDataAccessor<IList<long>> DataIDs { get; }
        IDataAccessor<uint?> DataLength { get; }
        IDataAccessor<uint?> MaxDeltaCounterInit { get; }
    }
    public interface IKMatrixEndToEndDescriptionRelations
    {
    }

}
