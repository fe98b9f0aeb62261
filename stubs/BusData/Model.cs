// Stand-in for the bus-data importer library's in-memory source model (the objects behind
// torneTec.Common.BusData.Model.Interfaces). A reader creates one object per source element,
// registers the identifiable ones with BusDataModel.Add, and sets both sides of every
// link itself (e.g. channel.Cluster = cluster and cluster.Channels.Add(channel)).
// Setting a value marks its X_isSet flag (for references and strings: when not null).
using System.Collections.Generic;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Common.BusData.Model.Interfaces.CommunicationInterface;
using torneTec.Common.BusData.Model.Interfaces.CommunicationInterface.MultiplexedIPDUItems;
using torneTec.Common.BusData.Model.Interfaces.PhysicalLayer;

namespace torneTec.Common.BusData.Model
{
    public class BusDataModel : IModel
    {
        private readonly Dictionary<string, IBusEntity> m_Entities = new Dictionary<string, IBusEntity>();

        public List<IProject> Projects { get; } = new List<IProject>();
        public List<IFlexRayCluster> FlexRayClusters { get; } = new List<IFlexRayCluster>();

        // Registers an entity under its ID (IDs are unique in one model); projects and FlexRay
        // clusters are also listed for GetProjects/GetFlexRayClusters.
        public T Add<T>(T entity) where T : IBusEntity
        {
            m_Entities.Add(entity.ID, entity);
            if (entity is IProject project) Projects.Add(project);
            if (entity is IFlexRayCluster cluster) FlexRayClusters.Add(cluster);
            return entity;
        }

        public T Find<T>(string id) where T : class, IBusEntity
        {
            return id != null && m_Entities.TryGetValue(id, out IBusEntity entity) ? entity as T : null;
        }

        public ICollection<IProject> GetProjects() => Projects;
        public ICollection<IFlexRayCluster> GetFlexRayClusters() => FlexRayClusters;
        public IStandardIPDU GetStandardIPDU(string id) => Find<IStandardIPDU>(id);
        public IMultiplexedIPDU GetMultiplexedIPDU(string id) => Find<IMultiplexedIPDU>(id);
        public IISignal GetISignal(string id) => Find<IISignal>(id);
    }

    public class BusEntity : IBusEntity
    {
        public string ID { get; set; }
    }

    public class NamedElement : BusEntity, INamedElement
    {
        public bool ShortName_isSet { get; set; }
        public string ShortName { get; set { field = value; ShortName_isSet = value != null; } }
        public bool LongName_isSet => LongName.Count > 0;
        public IList<LongNameStruct> LongName { get; } = new List<LongNameStruct>();
        public bool Description_isSet => Description.Count > 0;
        public IList<DescriptionStruct> Description { get; } = new List<DescriptionStruct>();
    }

    public class Project : NamedElement, IProject
    {
        public bool DocRevisions_isSet { get; set; }
        public RevisionStruct[] DocRevisions { get; set { field = value; DocRevisions_isSet = value != null; } }
    }

    public class FlexRayCluster : NamedElement, IFlexRayCluster
    {
        public long Speed { get; set; } // bit/s
        public EBitCountingPolicy BitCountingPolicy { get; set; }
        public bool Physical_isSet { get; set; }
        public string Physical { get; set { field = value; Physical_isSet = value != null; } }
        public bool PhysicalVersion_isSet { get; set; }
        public string PhysicalVersion { get; set { field = value; PhysicalVersion_isSet = value != null; } }
        public bool NumberOfCycles_isSet { get; set; }
        public int NumberOfCycles { get; set { field = value; NumberOfCycles_isSet = true; } }
        public bool Medium_isSet { get; set; }
        public string Medium { get; set { field = value; Medium_isSet = value != null; } }
        public IList<IChannel> Channels { get; } = new List<IChannel>();

        public int GColdStartAttempts { get; set; }
        public int GActionPointOffset { get; set; }
        public int GdDynamicSlotIdlePhase { get; set; }
        public int GdMinislot { get; set; }
        public int GdMinislotActionPoint { get; set; }
        public int GdNIT { get; set; }
        public bool GdSampleClockPeriod_isSet { get; set; }
        public double GdSampleClockPeriod { get; set { field = value; GdSampleClockPeriod_isSet = true; } } // µs
        public int GdStaticSlot { get; set; }
        public int GdSymbolWindow { get; set; }
        public int GdTSSTransmitter { get; set; }
        public bool GdWakeupSymbolRxIdle_isSet { get; set; }
        public int GdWakeupSymbolRxIdle { get; set { field = value; GdWakeupSymbolRxIdle_isSet = true; } }
        public bool GdWakeupSymbolRxLow_isSet { get; set; }
        public int GdWakeupSymbolRxLow { get; set { field = value; GdWakeupSymbolRxLow_isSet = true; } }
        public bool GdWakeupSymbolRxWindow_isSet { get; set; }
        public int GdWakeupSymbolRxWindow { get; set { field = value; GdWakeupSymbolRxWindow_isSet = true; } }
        public bool GdWakeupSymbolTxIdle_isSet { get; set; }
        public int GdWakeupSymbolTxIdle { get; set { field = value; GdWakeupSymbolTxIdle_isSet = true; } }
        public bool GdWakeupSymbolTxLow_isSet { get; set; }
        public int GdWakeupSymbolTxLow { get; set { field = value; GdWakeupSymbolTxLow_isSet = true; } }
        public int GListenNoise { get; set; }
        public int GMacroPerCycle { get; set; }
        public double GdMacrotick { get; set; } // µs
        public int GMaxWithoutClockCorrectionFatal { get; set; }
        public int GMaxWithoutClockCorrectionPassive { get; set; }
        public bool GNetworkManagementVectorLength_isSet { get; set; }
        public int GNetworkManagementVectorLength { get; set { field = value; GNetworkManagementVectorLength_isSet = true; } }
        public int GNumberOfMinislots { get; set; }
        public bool GNumberOfStaticSlots_isSet { get; set; }
        public int GNumberOfStaticSlots { get; set { field = value; GNumberOfStaticSlots_isSet = true; } }
        public int GOffsetCorrectionStart { get; set; }
        public int GPayloadLengthStatic { get; set; }
        public int GSyncNodeMax { get; set; }
        public bool GdCASRxLowMax_isSet { get; set; }
        public int GdCASRxLowMax { get; set { field = value; GdCASRxLowMax_isSet = true; } }
        public bool GdBit_isSet { get; set; }
        public double GdBit { get; set { field = value; GdBit_isSet = true; } } // µs
        public bool GdCycle_isSet { get; set; }
        public double GdCycle { get; set { field = value; GdCycle_isSet = true; } } // µs
    }

    public class FlexRayChannel : NamedElement, IFlexRayChannel
    {
        public ICluster Cluster { get; set; }
        public IList<IECUConnector> EcuConnectors { get; } = new List<IECUConnector>();
        public EFlexRayChannelName ChannelName { get; set; }
    }

    public class ECU : NamedElement, IECU { }

    public class FlexRayCommunicationController : NamedElement, IFlexRayCommunicationController
    {
        public bool PKeySlotId_isSet { get; set; }
        public int PKeySlotId { get; set { field = value; PKeySlotId_isSet = true; } }
        public bool PKeySlotUsedForStartup { get; set; }
        public bool PKeySlotUsedForSync { get; set; }
        public int PPayloadLengthDynMax { get; set; }
        public int PClusterDriftDamping { get; set; }
        public int PDecodingCorrection { get; set; }
        public bool PdListenTimeout_isSet { get; set; }
        public int PdListenTimeout { get; set { field = value; PdListenTimeout_isSet = true; } }
        public bool PdMaxDrift_isSet { get; set; }
        public int PdMaxDrift { get; set { field = value; PdMaxDrift_isSet = true; } }
        public bool PRateCorrectionOut_isSet { get; set; }
        public int PRateCorrectionOut { get; set { field = value; PRateCorrectionOut_isSet = true; } }
        public bool PExternOffsetCorrection_isSet { get; set; }
        public int PExternOffsetCorrection { get; set { field = value; PExternOffsetCorrection_isSet = true; } }
        public bool PExternRateCorrection_isSet { get; set; }
        public int PExternRateCorrection { get; set { field = value; PExternRateCorrection_isSet = true; } }
        public int PLatestTx { get; set; }
        public int PMicroPerCycle { get; set; }
        public int POffsetCorrectionOut { get; set; }
        public bool PSamplesPerMicrotick_isSet { get; set; }
        public int PSamplesPerMicrotick { get; set { field = value; PSamplesPerMicrotick_isSet = true; } }
        public int PDelayCompensationA { get; set; }
        public int PDelayCompensationB { get; set; }
        public int PWakeupPattern { get; set; }
        public int PdAcceptedStartupRange { get; set; }
        public int PMacroInitialOffsetA { get; set; }
        public int PMacroInitialOffsetB { get; set; }
        public bool PMicroInitialOffsetA_isSet { get; set; }
        public int PMicroInitialOffsetA { get; set { field = value; PMicroInitialOffsetA_isSet = true; } }
        public bool PMicroInitialOffsetB_isSet { get; set; }
        public int PMicroInitialOffsetB { get; set { field = value; PMicroInitialOffsetB_isSet = true; } }
        public bool PdMicrotick_isSet { get; set; }
        public double PdMicrotick { get; set { field = value; PdMicrotick_isSet = true; } } // µs
        public bool PMicroPerMacroNom_isSet { get; set; }
        public double PMicroPerMacroNom { get; set { field = value; PMicroPerMacroNom_isSet = true; } }
    }

    public class FlexRayECUConnector : BusEntity, IFlexRayECUConnector
    {
        public IECU ECU { get; set; }
        public ICommunicationController CommunicationController { get; set; }
        public IList<IInPort> InPorts { get; } = new List<IInPort>();
        public IList<IOutPort> OutPorts { get; } = new List<IOutPort>();
        public bool PWakeupChannel { get; set; }
    }

    public abstract class ECUPort : BusEntity, IECUPort
    {
        public IList<IFrameTriggering> FrameTriggerings { get; } = new List<IFrameTriggering>();
        public IList<IIPDUTriggering> IPDUTriggerings { get; } = new List<IIPDUTriggering>();
        public IList<ISignalInstance> SignalInstances { get; } = new List<ISignalInstance>();
    }

    public class InPort : ECUPort, IInPort { }

    public class OutPort : ECUPort, IOutPort { }

    public class FlexRayFrameTriggering : BusEntity, IFlexRayFrameTriggering
    {
        public IChannel Channel { get; set; }
        public IFrame Frame { get; set; }
        public IList<IAbsolutelyScheduledTiming> AbsolutelyScheduledTimings { get; } = new List<IAbsolutelyScheduledTiming>();
    }

    public class AbsolutelyScheduledTiming : IAbsolutelyScheduledTiming
    {
        public int SlotId { get; set; }
        public bool BaseCycle_isSet { get; set; }
        public int BaseCycle { get; set { field = value; BaseCycle_isSet = true; } }
        public bool CycleRepetition_isSet { get; set; }
        public int CycleRepetition { get; set { field = value; CycleRepetition_isSet = true; } }
        public bool CycleCounter_isSet { get; set; }
        public int CycleCounter { get; set { field = value; CycleCounter_isSet = true; } }
        public IFlexRayFrameTriggering FlexRayFrameTriggering { get; set; }
    }

    public class Frame : NamedElement, IFrame
    {
        public bool FrameType_isSet { get; set; }
        public EPDUType FrameType { get; set { field = value; FrameType_isSet = true; } }
        public bool PayloadLength_isSet { get; set; }
        public int PayloadLength { get; set { field = value; PayloadLength_isSet = true; } } // bytes
        public IList<IIPDUInstance> IPDUInstances { get; } = new List<IIPDUInstance>();
    }

    public class IPDUInstance : BusEntity, IIPDUInstance
    {
        public IIPDU IPDU { get; set; }
        public bool Layout_isSet { get; set; }
        public LayoutStruct Layout { get; set { field = value; Layout_isSet = true; } }
        public bool UpdateBitPosition_isSet { get; set; }
        public int UpdateBitPosition { get; set { field = value; UpdateBitPosition_isSet = true; } }
    }

    public abstract class IPDUBase : NamedElement, IIPDU
    {
        public bool PDUType_isSet { get; set; }
        public EPDUType PDUType { get; set { field = value; PDUType_isSet = true; } }
        public long PayloadLength { get; set; } // bits
    }

    public class StandardIPDU : IPDUBase, IStandardIPDU
    {
        public IList<ISignalInstance> SignalInstances { get; } = new List<ISignalInstance>();
        public IList<IIPDUTriggering> IPDUTriggerings { get; } = new List<IIPDUTriggering>();
        public ITransmissionModeDeclaration TransmissionModeDeclaration { get; set; }
        public IList<IIPDUGroup> IPDUGroups { get; } = new List<IIPDUGroup>();
    }

    public class MultiplexedIPDU : IPDUBase, IMultiplexedIPDU
    {
        public IMuxSwitch MuxSwitch { get; set; }
        public IStaticDataSegment StaticDataSegment { get; set; }
        public IDynamicDataSegment DynamicDataSegment { get; set; }
    }

    public class MuxSwitch : BusEntity, IMuxSwitch
    {
        public bool Layout_isSet { get; set; }
        public LayoutStruct Layout { get; set { field = value; Layout_isSet = true; } }
        public bool BitLength_isSet { get; set; }
        public int BitLength { get; set { field = value; BitLength_isSet = true; } }
    }

    public class StaticDataSegment : IStaticDataSegment
    {
        public IStaticIPDUInstance StaticIPDUInstance { get; set; }
        public IList<IDataSegmentPosition> DataSegmentPositions { get; } = new List<IDataSegmentPosition>();
    }

    public class DynamicDataSegment : IDynamicDataSegment
    {
        public IList<ISwitchedIPDUInstance> SwitchedIPDUInstances { get; } = new List<ISwitchedIPDUInstance>();
        public IList<IDataSegmentPosition> DataSegmentPositions { get; } = new List<IDataSegmentPosition>();
    }

    public class DataSegmentPosition : BusEntity, IDataSegmentPosition
    {
        public bool Layout_isSet { get; set; }
        public LayoutStruct Layout { get; set { field = value; Layout_isSet = true; } }
        public bool BitLength_isSet { get; set; }
        public int BitLength { get; set { field = value; BitLength_isSet = true; } }
    }

    public class StaticIPDUInstance : IStaticIPDUInstance
    {
        public IIPDU IPDU { get; set; }
    }

    public class SwitchedIPDUInstance : BusEntity, ISwitchedIPDUInstance
    {
        public IIPDU IPDU { get; set; }
        public bool SwitchCode_isSet { get; set; }
        public int SwitchCode { get; set { field = value; SwitchCode_isSet = true; } }
    }

    public class IPDUTriggering : BusEntity, IIPDUTriggering
    {
        public IIPDU IPDU { get; set; }
        public IChannel Channel { get; set; }
        public IList<ICyclicControlledTiming> CyclicControlledTimings { get; } = new List<ICyclicControlledTiming>();
        public IList<IEventControlledTiming> EventControlledTimings { get; } = new List<IEventControlledTiming>();
    }

    public class CyclicControlledTiming : BusEntity, ICyclicControlledTiming
    {
        public bool RepeatingTime_isSet { get; set; }
        public TimeRangeStruct RepeatingTime { get; set { field = value; RepeatingTime_isSet = true; } }
    }

    public class EventControlledTiming : BusEntity, IEventControlledTiming
    {
        public bool DebounceTimeRange_isSet { get; set; }
        public TimeRangeStruct DebounceTimeRange { get; set { field = value; DebounceTimeRange_isSet = true; } }
    }

    public class SignalInstance : BusEntity, ISignalInstance
    {
        public ISignal Signal { get; set; }
        public bool Layout_isSet { get; set; }
        public LayoutStruct Layout { get; set { field = value; Layout_isSet = true; } }
        public bool UpdateBitPosition_isSet { get; set; }
        public int UpdateBitPosition { get; set { field = value; UpdateBitPosition_isSet = true; } }
        public IStandardIPDU StandardIPDU { get; set; }
    }

    // An I-signal (IISignal).
    public class Signal : NamedElement, IISignal
    {
        public ICoding Coding { get; set; }
        public bool BitLength_isSet { get; set; }
        public long BitLength { get; set { field = value; BitLength_isSet = true; } }
        public ISystemSignal SystemSignal { get; set; }
        public bool DefaultValue_isSet { get; set; }
        public object DefaultValue { get; set { field = value; DefaultValue_isSet = value != null; } }
        public bool SignalType_isSet { get; set; }
        public SignalTypeStruct SignalType { get; set { field = value; SignalType_isSet = true; } }
    }

    public class SystemSignal : NamedElement, ISystemSignal { }

    public class Coding : NamedElement, ICoding
    {
        public bool CodedType_isSet { get; set; }
        public CodedTypeStruct CodedType { get; set { field = value; CodedType_isSet = true; } }
        public bool PhysicalType_isSet { get; set; }
        public PhysicalTypeStruct PhysicalType { get; set { field = value; PhysicalType_isSet = true; } }
        public IList<IScaleConstraint> InternalConstraints { get; } = new List<IScaleConstraint>();
        public IList<IScaleConstraint> PhysicalConstraints { get; } = new List<IScaleConstraint>();
        public IList<ICompuMethod> CompuMethods { get; } = new List<ICompuMethod>();
    }

    public class CompuMethod : NamedElement, ICompuMethod
    {
        public bool Category_isSet { get; set; }
        public string Category { get; set { field = value; Category_isSet = value != null; } }
        public bool InterpretedCategory_isSet { get; set; }
        public ECompuMethodCategory InterpretedCategory { get; set { field = value; InterpretedCategory_isSet = true; } }
        public IList<ICompuScale> CompuScales { get; } = new List<ICompuScale>();
        public IUnit Unit { get; set; }
        public IList<IScaleConstraint> InternalConstraints { get; } = new List<IScaleConstraint>();
        public IList<IScaleConstraint> PhysicalConstraints { get; } = new List<IScaleConstraint>();
        public ICoding Coding { get; set; }
    }

    public class CompuScale : ICompuScale
    {
        public ECompuScaleType CompuScaleType { get; set; }
        public bool CompuNumerators_V_isSet { get; set; }
        public double[] CompuNumerators_V { get; set { field = value; CompuNumerators_V_isSet = value != null; } }
        public bool CompuDenominators_V_isSet { get; set; }
        public double[] CompuDenominators_V { get; set { field = value; CompuDenominators_V_isSet = value != null; } }
    }

    public class Unit : NamedElement, IUnit
    {
        public bool DisplayName_isSet { get; set; }
        public string DisplayName { get; set { field = value; DisplayName_isSet = value != null; } }
    }

    public class ScaleConstraint : BusEntity, IScaleConstraint
    {
        public bool ValidityType_isSet { get; set; }
        public EScaleConstraintValidityType ValidityType { get; set { field = value; ValidityType_isSet = true; } }
        public bool ConstraintType_isSet { get; set; }
        public EScaleConstraintType ConstraintType { get; set { field = value; ConstraintType_isSet = true; } }
        public bool LowerLimit_isSet { get; set; }
        public double LowerLimit { get; set { field = value; LowerLimit_isSet = true; } }
        public bool UpperLimit_isSet { get; set; }
        public double UpperLimit { get; set { field = value; UpperLimit_isSet = true; } }
        public bool LowerLimitIntervalType_isSet { get; set; }
        public EIntervalType LowerLimitIntervalType { get; set { field = value; LowerLimitIntervalType_isSet = true; } }
        public bool UpperLimitIntervalType_isSet { get; set; }
        public EIntervalType UpperLimitIntervalType { get; set { field = value; UpperLimitIntervalType_isSet = true; } }
    }
}
