// Stand-in for the bus-data importer library's source model (torneTec.Common.BusData.Model.Interfaces):
// the interfaces, structs and enums that CBDIAdapter reads. Only the members the K-Matrix importer uses.
using System.Collections.Generic;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Model.Interfaces.CommunicationInterface;
using torneTec.Common.BusData.Model.Interfaces.CommunicationInterface.MultiplexedIPDUItems;
using torneTec.Common.BusData.Model.Interfaces.PhysicalLayer;

namespace torneTec.Common.BusData.Model.Interfaces
{
    public interface IModel : IModelAccess { }

    public interface IBusEntity { string ID { get; } }

    public interface INamedElement : IBusEntity
    {
        bool ShortName_isSet { get; }
        string ShortName { get; }
        bool LongName_isSet { get; }
        IList<LongNameStruct> LongName { get; }
        bool Description_isSet { get; }
        IList<DescriptionStruct> Description { get; }
    }

    public interface IProject : INamedElement
    {
        bool DocRevisions_isSet { get; }
        RevisionStruct[] DocRevisions { get; }
    }

    public interface ICluster : INamedElement
    {
        long Speed { get; }
        EBitCountingPolicy BitCountingPolicy { get; }
        bool Physical_isSet { get; }
        string Physical { get; }
        bool PhysicalVersion_isSet { get; }
        string PhysicalVersion { get; }
        bool NumberOfCycles_isSet { get; }
        int NumberOfCycles { get; }
        bool Medium_isSet { get; }
        string Medium { get; }
        IList<IChannel> Channels { get; }
    }

    public interface IFlexRayCluster : ICluster
    {
        int GColdStartAttempts { get; }
        int GActionPointOffset { get; }
        int GdDynamicSlotIdlePhase { get; }
        int GdMinislot { get; }
        int GdMinislotActionPoint { get; }
        int GdNIT { get; }
        bool GdSampleClockPeriod_isSet { get; }
        double GdSampleClockPeriod { get; }
        int GdStaticSlot { get; }
        int GdSymbolWindow { get; }
        int GdTSSTransmitter { get; }
        bool GdWakeupSymbolRxIdle_isSet { get; }
        int GdWakeupSymbolRxIdle { get; }
        bool GdWakeupSymbolRxLow_isSet { get; }
        int GdWakeupSymbolRxLow { get; }
        bool GdWakeupSymbolRxWindow_isSet { get; }
        int GdWakeupSymbolRxWindow { get; }
        bool GdWakeupSymbolTxIdle_isSet { get; }
        int GdWakeupSymbolTxIdle { get; }
        bool GdWakeupSymbolTxLow_isSet { get; }
        int GdWakeupSymbolTxLow { get; }
        int GListenNoise { get; }
        int GMacroPerCycle { get; }
        double GdMacrotick { get; }
        int GMaxWithoutClockCorrectionFatal { get; }
        int GMaxWithoutClockCorrectionPassive { get; }
        bool GNetworkManagementVectorLength_isSet { get; }
        int GNetworkManagementVectorLength { get; }
        int GNumberOfMinislots { get; }
        bool GNumberOfStaticSlots_isSet { get; }
        int GNumberOfStaticSlots { get; }
        int GOffsetCorrectionStart { get; }
        int GPayloadLengthStatic { get; }
        int GSyncNodeMax { get; }
        bool GdCASRxLowMax_isSet { get; }
        int GdCASRxLowMax { get; }
        bool GdBit_isSet { get; }
        double GdBit { get; }
        bool GdCycle_isSet { get; }
        double GdCycle { get; }
    }

    public interface IChannel : INamedElement
    {
        ICluster Cluster { get; }
        IList<IECUConnector> EcuConnectors { get; }
    }

    public interface IFlexRayChannel : IChannel { EFlexRayChannelName ChannelName { get; } }

    public interface IECU : INamedElement { }

    public interface ICommunicationController : INamedElement { }

    public interface IFlexRayCommunicationController : ICommunicationController
    {
        bool PKeySlotId_isSet { get; }
        int PKeySlotId { get; }
        bool PKeySlotUsedForStartup { get; }
        bool PKeySlotUsedForSync { get; }
        int PPayloadLengthDynMax { get; }
        int PClusterDriftDamping { get; }
        int PDecodingCorrection { get; }
        bool PdListenTimeout_isSet { get; }
        int PdListenTimeout { get; }
        bool PdMaxDrift_isSet { get; }
        int PdMaxDrift { get; }
        bool PRateCorrectionOut_isSet { get; }
        int PRateCorrectionOut { get; }
        bool PExternOffsetCorrection_isSet { get; }
        int PExternOffsetCorrection { get; }
        bool PExternRateCorrection_isSet { get; }
        int PExternRateCorrection { get; }
        int PLatestTx { get; }
        int PMicroPerCycle { get; }
        int POffsetCorrectionOut { get; }
        bool PSamplesPerMicrotick_isSet { get; }
        int PSamplesPerMicrotick { get; }
        int PDelayCompensationA { get; }
        int PDelayCompensationB { get; }
        int PWakeupPattern { get; }
        int PdAcceptedStartupRange { get; }
        int PMacroInitialOffsetA { get; }
        int PMacroInitialOffsetB { get; }
        bool PMicroInitialOffsetA_isSet { get; }
        int PMicroInitialOffsetA { get; }
        bool PMicroInitialOffsetB_isSet { get; }
        int PMicroInitialOffsetB { get; }
        bool PdMicrotick_isSet { get; }
        double PdMicrotick { get; }
        bool PMicroPerMacroNom_isSet { get; }
        double PMicroPerMacroNom { get; }
    }

    public interface IECUConnector : IBusEntity
    {
        IECU ECU { get; }
        ICommunicationController CommunicationController { get; }
        IList<IInPort> InPorts { get; }
        IList<IOutPort> OutPorts { get; }
    }

    public interface IFlexRayECUConnector : IECUConnector { bool PWakeupChannel { get; } }

    public interface IECUPort : IBusEntity
    {
        IList<IFrameTriggering> FrameTriggerings { get; }
        IList<IIPDUTriggering> IPDUTriggerings { get; }
        IList<ISignalInstance> SignalInstances { get; }
    }

    public interface IInPort : IECUPort { }

    public interface IOutPort : IECUPort { }

    public interface IFrameTriggering : IBusEntity
    {
        IChannel Channel { get; }
        IFrame Frame { get; }
    }

    public interface IFlexRayFrameTriggering : IFrameTriggering
    {
        IList<IAbsolutelyScheduledTiming> AbsolutelyScheduledTimings { get; }
    }

    public interface IAbsolutelyScheduledTiming
    {
        int SlotId { get; }
        bool BaseCycle_isSet { get; }
        int BaseCycle { get; }
        bool CycleRepetition_isSet { get; }
        int CycleRepetition { get; }
        bool CycleCounter_isSet { get; }
        int CycleCounter { get; }
        IFlexRayFrameTriggering FlexRayFrameTriggering { get; }
    }

    public interface IFrame : INamedElement
    {
        bool FrameType_isSet { get; }
        EPDUType FrameType { get; }
        bool PayloadLength_isSet { get; }
        int PayloadLength { get; } // bytes
        IList<IIPDUInstance> IPDUInstances { get; }
    }

    public interface IIPDUInstance : IBusEntity
    {
        IIPDU IPDU { get; }
        bool Layout_isSet { get; }
        LayoutStruct Layout { get; }
        bool UpdateBitPosition_isSet { get; }
        int UpdateBitPosition { get; }
    }

    public interface IIPDU : INamedElement
    {
        bool PDUType_isSet { get; }
        EPDUType PDUType { get; }
        long PayloadLength { get; } // bits
    }

    public interface IStandardIPDU : IIPDU
    {
        IList<ISignalInstance> SignalInstances { get; }
        IList<IIPDUTriggering> IPDUTriggerings { get; }
        ITransmissionModeDeclaration TransmissionModeDeclaration { get; }
        IList<IIPDUGroup> IPDUGroups { get; }
    }

    public interface IMultiplexedIPDU : IIPDU
    {
        IMuxSwitch MuxSwitch { get; }
        IStaticDataSegment StaticDataSegment { get; }
        IDynamicDataSegment DynamicDataSegment { get; }
    }

    public interface ISwitchedIPDUInstance : IBusEntity
    {
        IIPDU IPDU { get; }
        bool SwitchCode_isSet { get; }
        int SwitchCode { get; }
    }

    public interface IIPDUTriggering : IBusEntity
    {
        IIPDU IPDU { get; }
        IChannel Channel { get; }
        IList<ICyclicControlledTiming> CyclicControlledTimings { get; }
        IList<IEventControlledTiming> EventControlledTimings { get; }
    }

    public interface IIPDUGroup : INamedElement
    {
        bool CommunicationMode_isSet { get; }
        string CommunicationMode { get; }
    }

    public interface ITransmissionModeTiming
    {
        ICyclicControlledTiming CyclicTiming { get; }
        IEventControlledTiming EventControlledTiming { get; }
    }

    public interface ICyclicControlledTiming : IBusEntity
    {
        bool RepeatingTime_isSet { get; }
        TimeRangeStruct RepeatingTime { get; }
    }

    public interface IEventControlledTiming : IBusEntity
    {
        bool DebounceTimeRange_isSet { get; }
        TimeRangeStruct DebounceTimeRange { get; }
    }

    public interface ISignalInstance : IBusEntity
    {
        ISignal Signal { get; }
        bool Layout_isSet { get; }
        LayoutStruct Layout { get; }
        bool UpdateBitPosition_isSet { get; }
        int UpdateBitPosition { get; }
        IStandardIPDU StandardIPDU { get; }
    }

    // Common base of IISignal and IISignalGroup (the type of ISignalInstance.Signal).
    public interface ISignal : INamedElement { }

    public interface ISystemSignal : INamedElement { }

    public interface IISignal : ISignal
    {
        ICoding Coding { get; }
        bool BitLength_isSet { get; }
        long BitLength { get; }
        ISystemSignal SystemSignal { get; }
        bool DefaultValue_isSet { get; }
        object DefaultValue { get; }
        bool SignalType_isSet { get; }
        SignalTypeStruct SignalType { get; }
    }

    public interface IISignalGroup : ISignal
    {
        IList<IISignal> ISignals { get; }
        IList<IEndToEndProtectionISignalIPDU> EndToEndProtectionISignalIPDUs { get; }
    }

    public interface IEndToEndProtectionISignalIPDU : INamedElement
    {
        bool DataOffset_isSet { get; }
        uint DataOffset { get; }
        IStandardIPDU ISignalIPdu { get; }
        IEndToEndProtection EndToEndProtection { get; }
    }

    public interface IEndToEndProtection : INamedElement { IEndToEndDescription EndToEndProfile { get; } }

    public interface IEndToEndDescription : INamedElement
    {
        bool Category_isSet { get; }
        string Category { get; }
        bool DataIDs_isSet { get; }
        IList<long> DataIDs { get; }
        bool DataIDMode_isSet { get; }
        string DataIDMode { get; }
        bool DataLength_isSet { get; }
        uint DataLength { get; }
        bool MaxDeltaCounterInit_isSet { get; }
        uint MaxDeltaCounterInit { get; }
        bool CRCOffset_isSet { get; }
        uint CRCOffset { get; }
        bool CounterOffset_isSet { get; }
        uint CounterOffset { get; }
    }

    public interface ICoding : INamedElement
    {
        bool CodedType_isSet { get; }
        CodedTypeStruct CodedType { get; }
        bool PhysicalType_isSet { get; }
        PhysicalTypeStruct PhysicalType { get; }
        IList<IScaleConstraint> InternalConstraints { get; }
        IList<IScaleConstraint> PhysicalConstraints { get; }
        IList<ICompuMethod> CompuMethods { get; }
    }

    public interface ICompuMethod : INamedElement
    {
        bool Category_isSet { get; }
        string Category { get; }
        bool InterpretedCategory_isSet { get; }
        ECompuMethodCategory InterpretedCategory { get; }
        IList<ICompuScale> CompuScales { get; }
        IUnit Unit { get; }
        IList<IScaleConstraint> InternalConstraints { get; }
        IList<IScaleConstraint> PhysicalConstraints { get; }
        ICoding Coding { get; }
    }

    public interface ICompuScale
    {
        ECompuScaleType CompuScaleType { get; }
        bool CompuNumerators_V_isSet { get; }
        double[] CompuNumerators_V { get; }
        bool CompuDenominators_V_isSet { get; }
        double[] CompuDenominators_V { get; }
    }

    public interface IScaleConstraint : IBusEntity
    {
        bool ValidityType_isSet { get; }
        EScaleConstraintValidityType ValidityType { get; }
        bool ConstraintType_isSet { get; }
        EScaleConstraintType ConstraintType { get; }
        bool LowerLimit_isSet { get; }
        double LowerLimit { get; }
        bool UpperLimit_isSet { get; }
        double UpperLimit { get; }
        bool LowerLimitIntervalType_isSet { get; }
        EIntervalType LowerLimitIntervalType { get; }
        bool UpperLimitIntervalType_isSet { get; }
        EIntervalType UpperLimitIntervalType { get; }
    }

    // Structs: value holders whose owner carries a matching X_isSet flag. Setting a property marks it set.
    public struct LongNameStruct
    {
        public bool Language_isSet { get; set; }
        public string Language { get; set { field = value; Language_isSet = true; } }
        public string LongName { get; set; }
    }

    public struct DescriptionStruct
    {
        public bool Language_isSet { get; set; }
        public string Language { get; set { field = value; Language_isSet = true; } }
        public string Description { get; set; }
    }

    public struct RevisionStruct
    {
        public bool RevisionLabel_isSet { get; set; }
        public string RevisionLabel { get; set { field = value; RevisionLabel_isSet = true; } }
    }

    public struct LayoutStruct
    {
        public bool StartBitPosition_isSet { get; set; }
        public int StartBitPosition { get; set { field = value; StartBitPosition_isSet = true; } }
        public bool Endianness_isSet { get; set; }
        public EEndianness Endianness { get; set { field = value; Endianness_isSet = true; } }
    }

    // Times in seconds.
    public struct TimeRangeStruct
    {
        public bool Value_isSet { get; set; }
        public double Value { get; set { field = value; Value_isSet = true; } }
        public bool MinValue_isSet { get; set; }
        public double MinValue { get; set { field = value; MinValue_isSet = true; } }
        public bool MaxValue_isSet { get; set; }
        public double MaxValue { get; set { field = value; MaxValue_isSet = true; } }
    }

    public struct CodedTypeStruct
    {
        public bool BitLength_isSet { get; set; }
        public long BitLength { get; set { field = value; BitLength_isSet = true; } }
        public bool BaseDataType_isSet { get; set; }
        public EDataType BaseDataType { get; set { field = value; BaseDataType_isSet = true; } }
    }

    public struct PhysicalTypeStruct
    {
        public bool BaseDataType_isSet { get; set; }
        public EDataType BaseDataType { get; set { field = value; BaseDataType_isSet = true; } }
    }

    public struct SignalTypeStruct
    {
        public bool Method_isSet { get; set; }
        public string Method { get; set { field = value; Method_isSet = true; } }
        public bool Type_isSet { get; set; }
        public ESignalType Type { get; set { field = value; Type_isSet = true; } }
        public bool Attributes_isSet { get; set; }
        public IList<AttributeStruct> Attributes { get; set { field = value; Attributes_isSet = value != null; } }
    }

    public struct AttributeStruct
    {
        public bool Name_isSet { get; set; }
        public string Name { get; set { field = value; Name_isSet = true; } }
        public string Value { get; set; }
    }

    public enum EMessageSeverity { Information, Warning, Error, Fatal }

    public enum EProtocol { FlexRay }

    public enum EFlexRayChannelName { None, A, B, ChannelB }

    public enum EEndianness { BigEndian, LittleEndian, _BIG_ENDIAN = BigEndian, _LITTLE_ENDIAN = LittleEndian }

    public enum EBitCountingPolicy { MacrotickCount, MinislotCount }

    public enum EPDUType
    {
        STANDARD, ZERO_PAYLOAD, NM, NM_PLUS_DATA, FURTHER_IDENTICAL, STRETCHABLE, FURTHER_DIFFERENT,
        MULTIPLEXER, STATIC_MULTIPLEXER, DYNAMIC_MULTIPLEXER, REPLACEABLE_MULTIPLEXER,
        StaticEvenly, StaticRestricted, NetworkManagement, ST, Dynamic, Null, Nm, StandardECU, GlobalDynamic,
        ResidualBitField, Tp
    }

    public enum EDataType
    {
        ASCII, UTF8, WChar, Int8, Int16, Int32, Int64, UInt8, Bit, Boolean, UInt16, UInt32, UInt64, Single, Double,
        HexBinary, RawData, Base64, RATIONALFUNCTION, LINEARFUNCTION
    }

    public enum ECompuMethodCategory
    {
        eUndefinedCompuMethod, IDENTICAL, LINEAR, SCALE_LINEAR, TEXTTABLE, TAB_NOINTP, FORMULA, BITFIELD_TEXTTABLE,
        SCALE_LINEAR_TEXTTABLE, TAB_INTP
    }

    public enum ECompuScaleType { RATIONAL }

    public enum EScaleConstraintValidityType { Valid, NotValid, TypeRangeConstraint, Physical }

    public enum EScaleConstraintType { Phys, Coded }

    public enum EIntervalType { Closed, Open, SemiClosedLower }

    public enum ESignalType { Unknown, Analog, Multiplex, Text, Bit }
}

// Namespaces the importer names in a using directive: the model's helper types live in three of
// them; the others hold one marker each so that the directive compiles.
namespace torneTec.Common.BusData.Model.Interfaces.CommunicationInterface
{
    public interface ITransmissionModeDeclaration
    {
        ITransmissionModeTiming TransmissionModeTrueTiming { get; }
        ITransmissionModeTiming TransmissionModeFalseTiming { get; }
    }
}

namespace torneTec.Common.BusData.Model.Interfaces.CommunicationInterface.MultiplexedIPDUItems
{
    public interface IMuxSwitch : IBusEntity
    {
        bool Layout_isSet { get; }
        LayoutStruct Layout { get; }
        bool BitLength_isSet { get; }
        int BitLength { get; }
    }

    public interface IStaticDataSegment
    {
        IStaticIPDUInstance StaticIPDUInstance { get; }
        IList<IDataSegmentPosition> DataSegmentPositions { get; }
    }

    public interface IDynamicDataSegment
    {
        IList<ISwitchedIPDUInstance> SwitchedIPDUInstances { get; }
        IList<IDataSegmentPosition> DataSegmentPositions { get; }
    }

    public interface IDataSegmentPosition : IBusEntity
    {
        bool Layout_isSet { get; }
        LayoutStruct Layout { get; }
        bool BitLength_isSet { get; }
        int BitLength { get; }
    }

    public interface IStaticIPDUInstance { IIPDU IPDU { get; } }
}

namespace torneTec.Common.BusData.Model.Interfaces.PhysicalLayer
{
    public interface IUnit
    {
        bool DisplayName_isSet { get; }
        string DisplayName { get; }
    }
}

namespace torneTec.Common.BusData.Model.Interfaces.AdaptiveAutosar { internal static class NamespaceMarker { } }

namespace torneTec.Common.BusData.Model.Interfaces.BusData { internal static class NamespaceMarker { } }

namespace torneTec.Common.BusData.Model.Interfaces.FlexRay { internal static class NamespaceMarker { } }

namespace torneTec.Common.BusData.Model.Interfaces.FlexRay.FrameTimingItems { internal static class NamespaceMarker { } }
