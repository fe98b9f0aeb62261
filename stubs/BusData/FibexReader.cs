// Part of the stand-in for the bus-data importer library (torneTec.Common.BusData.*): the FIBEX 3.0/3.1
// reader behind BusDataImporter.ImportBusInformation. It fills the source model with what CBDIAdapter
// reads and nothing more, one object per ID with the links set on both sides.
// A file that is not well formed, an ID that is missing or used twice, an ID-REF that points to no
// element of the expected kind, and a value that is no number, boolean or xs:duration are each reported
// as a Fatal ImportMessage; Read then returns false and the importer refuses the file (message 305).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Model;
using torneTec.Common.BusData.Model.Interfaces;
using torneTec.Common.BusData.Model.Interfaces.CommunicationInterface.MultiplexedIPDUItems;

namespace torneTec.Common.BusData.Importer.Implementation
{
    internal class FibexReader
    {
        // Message parameters: 310 file name, parser text; 311 element name, ID; 312 element name, its ID
        // (or its nearest ancestor's), reference element name, ID-REF; 313 file name, description.
        public const int NotWellFormedMessageId = 310, InvalidIdMessageId = 311, UnresolvedReferenceMessageId = 312, InvalidValueMessageId = 313;

        private static readonly XNamespace Fx = "http://www.asam.net/xml/fbx", Ho = "http://www.asam.net/xml",
            Fr = "http://www.asam.net/xml/fbx/flexray", Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        private readonly BusDataModel m_Model;
        private readonly Action<MessageEventArguments> m_Report;
        private bool m_Failed;

        public FibexReader(BusDataModel model, Action<MessageEventArguments> report)
        {
            m_Model = model;
            m_Report = report;
        }

        // Reads the file into the model; false when the file was refused (the reason has been reported).
        // Elements are read so that whatever an ID-REF names has been read before it.
        public bool Read(string fileName)
        {
            try
            {
                XElement root;
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(fileName, settings))
                {
                    root = XDocument.Load(reader).Root;
                }
                XElement elements = root.Element(Fx + "ELEMENTS"), processing = root.Element(Fx + "PROCESSING-INFORMATION");

                foreach (XElement x in root.Elements(Fx + "PROJECT"))
                {
                    RevisionStruct[] revisions = All(x, Ho + "ADMIN-DATA", Ho + "DOC-REVISIONS", Ho + "DOC-REVISION")
                        .Select(r => Text(r, Ho + "REVISION-LABEL") is string label ? new RevisionStruct { RevisionLabel = label } : new RevisionStruct()).ToArray();
                    New<Project>(x).DocRevisions = revisions.Length > 0 ? revisions : null;
                }
                foreach (XElement x in All(processing, Ho + "UNIT-SPEC", Ho + "UNITS", Ho + "UNIT"))
                {
                    New<Unit>(x).DisplayName = Text(x, Ho + "DISPLAY-NAME");
                }
                foreach (XElement x in All(processing, Fx + "CODINGS", Fx + "CODING"))
                {
                    ReadCoding(x);
                }
                foreach (XElement x in All(elements, Fx + "SIGNALS", Fx + "SIGNAL"))
                {
                    ReadSignal(x);
                }
                var multiplexed = new List<(XElement, MultiplexedIPDU)>();
                foreach (XElement x in All(elements, Fx + "PDUS", Fx + "PDU"))
                {
                    if (x.Element(Fx + "MULTIPLEXER") == null)
                    {
                        ReadStandardPdu(x);
                    }
                    else
                    {
                        multiplexed.Add((x, Pdu(New<MultiplexedIPDU>(x), x)));
                    }
                }
                foreach ((XElement x, MultiplexedIPDU pdu) in multiplexed)
                {
                    ReadMultiplexer(x.Element(Fx + "MULTIPLEXER"), pdu);
                }
                foreach (XElement x in All(elements, Fx + "FRAMES", Fx + "FRAME"))
                {
                    ReadFrame(x);
                }
                foreach (XElement x in All(elements, Fx + "CHANNELS", Fx + "CHANNEL"))
                {
                    ReadChannel(x);
                }
                foreach (XElement x in All(elements, Fx + "CLUSTERS", Fx + "CLUSTER").Where(IsFlexRay))
                {
                    ReadCluster(x);
                }
                var ecus = All(elements, Fx + "ECUS", Fx + "ECU").Select(x => (x, New<ECU>(x))).ToList();
                foreach ((XElement x, ECU ecu) in ecus)
                {
                    foreach (XElement c in All(x, Fx + "CONTROLLERS", Fx + "CONTROLLER"))
                    {
                        ReadController(c);
                    }
                }
                foreach ((XElement x, ECU ecu) in ecus)
                {
                    foreach (XElement c in All(x, Fx + "CONNECTORS", Fx + "CONNECTOR"))
                    {
                        ReadConnector(c, ecu);
                    }
                }
            }
            catch (XmlException ex)
            {
                Fail(NotWellFormedMessageId, fileName, ex.Message);
            }
            catch (FormatException ex)
            {
                Fail(InvalidValueMessageId, fileName, ex.Message);
            }
            return !m_Failed;
        }

        private void ReadCoding(XElement x)
        {
            Coding coding = New<Coding>(x);
            XElement coded = x.Element(Ho + "CODED-TYPE");
            if (coded != null)
            {
                var type = new CodedTypeStruct();
                if (Int(coded.Element(Ho + "BIT-LENGTH")) is int length) type.BitLength = length;
                if (DataType(coded) is EDataType dataType) type.BaseDataType = dataType;
                coding.CodedType = type;
            }
            if (DataType(x.Element(Ho + "PHYSICAL-TYPE")) is EDataType physical)
            {
                coding.PhysicalType = new PhysicalTypeStruct { BaseDataType = physical };
            }
            foreach (XElement m in All(x, Ho + "COMPU-METHODS", Ho + "COMPU-METHOD"))
            {
                CompuMethod method = New<CompuMethod>(m);
                method.Coding = coding;
                coding.CompuMethods.Add(method);
                if (Text(m, Ho + "CATEGORY") is string category)
                {
                    method.Category = category;
                    method.InterpretedCategory = Enum.TryParse(category.Replace('-', '_'), out ECompuMethodCategory interpreted)
                        ? interpreted : ECompuMethodCategory.eUndefinedCompuMethod;
                }
                method.Unit = Ref<Unit>(m, Ho + "UNIT-REF");
                Constraints(m.Element(Ho + "PHYS-CONSTRS"), method.PhysicalConstraints, EScaleConstraintType.Phys, method.ID + "_PHYS_");
                Constraints(m.Element(Ho + "INTERNAL-CONSTRS"), method.InternalConstraints, EScaleConstraintType.Coded, method.ID + "_INTERNAL_");
                foreach (XElement s in All(m, Ho + "COMPU-INTERNAL-TO-PHYS", Ho + "COMPU-SCALES", Ho + "COMPU-SCALE"))
                {
                    XElement coeffs = s.Element(Ho + "COMPU-RATIONAL-COEFFS");
                    method.CompuScales.Add(new CompuScale
                    {
                        CompuScaleType = ECompuScaleType.RATIONAL,
                        CompuNumerators_V = Vs(coeffs?.Element(Ho + "COMPU-NUMERATOR")),
                        CompuDenominators_V = Vs(coeffs?.Element(Ho + "COMPU-DENOMINATOR"))
                    });
                }
            }
        }

        // SCALE-CONSTRs with VALIDITY VALID, NOT-VALID or none; NOT-AVAILABLE and NOT-DEFINED have no
        // counterpart in EScaleConstraintValidityType and are left out. The constraints have no ID in FIBEX.
        private static void Constraints(XElement list, IList<IScaleConstraint> into, EScaleConstraintType type, string idPrefix)
        {
            foreach (XElement s in All(list, Ho + "SCALE-CONSTR"))
            {
                var constraint = new ScaleConstraint { ID = idPrefix + into.Count, ConstraintType = type };
                string validity = (string)s.Attribute("VALIDITY");
                if (validity == "VALID") constraint.ValidityType = EScaleConstraintValidityType.Valid;
                else if (validity == "NOT-VALID") constraint.ValidityType = EScaleConstraintValidityType.NotValid;
                else if (validity != null) continue;
                if (Limit(s.Element(Ho + "LOWER-LIMIT"), out double lower, out EIntervalType? lowerType)) constraint.LowerLimit = lower;
                if (lowerType.HasValue) constraint.LowerLimitIntervalType = lowerType.Value;
                if (Limit(s.Element(Ho + "UPPER-LIMIT"), out double upper, out EIntervalType? upperType)) constraint.UpperLimit = upper;
                if (upperType.HasValue) constraint.UpperLimitIntervalType = upperType.Value;
                into.Add(constraint);
            }
        }

        private static bool Limit(XElement limit, out double value, out EIntervalType? intervalType)
        {
            string type = (string)limit?.Attribute("INTERVAL-TYPE");
            intervalType = type == "CLOSED" ? EIntervalType.Closed : type == "OPEN" ? EIntervalType.Open : null;
            value = type == "INFINITE" ? 0 : Real(limit) ?? 0;
            return type != "INFINITE" && Text(limit) != null;
        }

        private void ReadSignal(XElement x)
        {
            Signal signal = New<Signal>(x);
            signal.Coding = Ref<ICoding>(x, Fx + "CODING-REF");
            signal.DefaultValue = Text(x, Fx + "DEFAULT-VALUE");
            XElement type = x.Element(Fx + "SIGNAL-TYPE");
            if (type != null)
            {
                // FIBEX TYPE values (ALIVE-COUNTER, CHECKSUM, ...) match no ESignalType member: not read.
                var signalType = new SignalTypeStruct();
                if (Text(type, Fx + "METHOD") is string method) signalType.Method = method;
                signalType.Attributes = type.Element(Fx + "ATTRIBUTES")?.Elements().Select(a =>
                {
                    var attribute = new AttributeStruct { Value = a.Value.Trim() };
                    if ((string)a.Attribute("name") is string name) attribute.Name = name;
                    return attribute;
                }).ToList();
                signal.SignalType = signalType;
            }
        }

        private void ReadStandardPdu(XElement x)
        {
            StandardIPDU pdu = Pdu(New<StandardIPDU>(x), x);
            foreach (XElement s in All(x, Fx + "SIGNAL-INSTANCES", Fx + "SIGNAL-INSTANCE"))
            {
                SignalInstance instance = New<SignalInstance>(s);
                instance.Signal = Ref<IISignal>(s, Fx + "SIGNAL-REF");
                if (Layout(s) is LayoutStruct layout) instance.Layout = layout;
                if (Int(s.Element(Fx + "SIGNAL-UPDATE-BIT-POSITION")) is int update) instance.UpdateBitPosition = update;
                instance.StandardIPDU = pdu;
                pdu.SignalInstances.Add(instance);
            }
        }

        // Length in bits; PDU-TYPE NM and TPL give Nm and Tp, any other type (APPLICATION, ...) or none
        // STANDARD: CBDIAdapter needs a content type on every PDU it places in a static slot.
        private static T Pdu<T>(T pdu, XElement x) where T : IPDUBase
        {
            pdu.PayloadLength = 8L * (Int(x.Element(Fx + "BYTE-LENGTH")) ?? 0);
            string type = Text(x, Fx + "PDU-TYPE");
            pdu.PDUType = type == "NM" ? EPDUType.Nm : type == "TPL" ? EPDUType.Tp : EPDUType.STANDARD;
            return pdu;
        }

        private void ReadMultiplexer(XElement x, MultiplexedIPDU pdu)
        {
            XElement muxSwitch = x.Element(Fx + "SWITCH"), dynamicPart = x.Element(Fx + "DYNAMIC-PART"), staticPart = x.Element(Fx + "STATIC-PART");
            if (muxSwitch != null)
            {
                MuxSwitch s = New<MuxSwitch>(muxSwitch);
                if (Layout(muxSwitch) is LayoutStruct layout) s.Layout = layout;
                if (Int(muxSwitch.Element(Ho + "BIT-LENGTH")) is int length) s.BitLength = length;
                pdu.MuxSwitch = s;
            }
            var dynamicSegment = new DynamicDataSegment();
            pdu.DynamicDataSegment = dynamicSegment;
            Segments(dynamicPart, dynamicSegment.DataSegmentPositions, pdu.ID + "_DYNAMIC_");
            foreach (XElement i in All(dynamicPart, Fx + "SWITCHED-PDU-INSTANCES", Fx + "SWITCHED-PDU-INSTANCE"))
            {
                SwitchedIPDUInstance instance = New<SwitchedIPDUInstance>(i);
                instance.IPDU = Ref<IIPDU>(i, Fx + "PDU-REF");
                if (Int(i.Element(Fx + "SWITCH-CODE")) is int code) instance.SwitchCode = code;
                dynamicSegment.SwitchedIPDUInstances.Add(instance);
            }
            if (staticPart != null)
            {
                var staticSegment = new StaticDataSegment
                {
                    StaticIPDUInstance = new StaticIPDUInstance { IPDU = Ref<IIPDU>(staticPart, Fx + "STATIC-PDU-INSTANCE", Fx + "PDU-REF") }
                };
                Segments(staticPart, staticSegment.DataSegmentPositions, pdu.ID + "_STATIC_");
                pdu.StaticDataSegment = staticSegment;
            }
        }

        // SEGMENT-POSITIONs have no ID in FIBEX; they get one made of the PDU's ID.
        private static void Segments(XElement part, IList<IDataSegmentPosition> into, string idPrefix)
        {
            foreach (XElement p in All(part, Fx + "SEGMENT-POSITIONS", Fx + "SEGMENT-POSITION"))
            {
                var position = new DataSegmentPosition { ID = Id(p) ?? idPrefix + into.Count };
                if (Layout(p) is LayoutStruct layout) position.Layout = layout;
                if (Int(p.Element(Ho + "BIT-LENGTH")) is int length) position.BitLength = length;
                into.Add(position);
            }
        }

        // FRAME-TYPE NM gives NM, any other type STANDARD.
        private void ReadFrame(XElement x)
        {
            Frame frame = New<Frame>(x);
            if (Int(x.Element(Fx + "BYTE-LENGTH")) is int length) frame.PayloadLength = length;
            if (Text(x, Fx + "FRAME-TYPE") is string type) frame.FrameType = type == "NM" ? EPDUType.NM : EPDUType.STANDARD;
            foreach (XElement i in All(x, Fx + "PDU-INSTANCES", Fx + "PDU-INSTANCE"))
            {
                IPDUInstance instance = New<IPDUInstance>(i);
                instance.IPDU = Ref<IIPDU>(i, Fx + "PDU-REF");
                if (Layout(i) is LayoutStruct layout) instance.Layout = layout;
                if (Int(i.Element(Fx + "PDU-UPDATE-BIT-POSITION")) is int update) instance.UpdateBitPosition = update;
                frame.IPDUInstances.Add(instance);
            }
        }

        private void ReadChannel(XElement x)
        {
            FlexRayChannel channel = New<FlexRayChannel>(x);
            string name = Text(x, Fr + "FLEXRAY-CHANNEL-NAME");
            channel.ChannelName = name == "A" ? EFlexRayChannelName.A : name == "B" ? EFlexRayChannelName.B : EFlexRayChannelName.None;
            foreach (XElement t in All(x, Fx + "FRAME-TRIGGERINGS", Fx + "FRAME-TRIGGERING"))
            {
                FlexRayFrameTriggering triggering = New<FlexRayFrameTriggering>(t);
                triggering.Channel = channel;
                triggering.Frame = Ref<IFrame>(t, Fx + "FRAME-REF");
                foreach (XElement a in All(t, Fx + "TIMINGS", Fx + "ABSOLUTELY-SCHEDULED-TIMING"))
                {
                    var timing = new AbsolutelyScheduledTiming { FlexRayFrameTriggering = triggering, SlotId = Int(a.Element(Fx + "SLOT-ID")) ?? 0 };
                    if (Int(a.Element(Fx + "BASE-CYCLE")) is int baseCycle) timing.BaseCycle = baseCycle;
                    if (Int(a.Element(Fx + "CYCLE-REPETITION")) is int repetition) timing.CycleRepetition = repetition;
                    if (Int(a.Element(Fx + "CYCLE-COUNTER")) is int counter) timing.CycleCounter = counter;
                    triggering.AbsolutelyScheduledTimings.Add(timing);
                }
            }
            foreach (XElement t in All(x, Fx + "PDU-TRIGGERINGS", Fx + "PDU-TRIGGERING"))
            {
                IPDUTriggering triggering = New<IPDUTriggering>(t);
                triggering.Channel = channel;
                triggering.IPDU = Ref<IIPDU>(t, Fx + "PDU-REF");
                (triggering.IPDU as StandardIPDU)?.IPDUTriggerings.Add(triggering);
                foreach (XElement c in All(t, Fx + "TIMINGS", Fx + "CYCLIC-TIMING"))
                {
                    var cyclic = new CyclicControlledTiming { ID = Id(c) ?? triggering.ID + "_CYCLIC_" + triggering.CyclicControlledTimings.Count };
                    if (TimeRange(c.Element(Fx + "REPEATING-TIME-RANGE")) is TimeRangeStruct range) cyclic.RepeatingTime = range;
                    triggering.CyclicControlledTimings.Add(cyclic);
                }
                foreach (XElement e in All(t, Fx + "TIMINGS", Fx + "EVENT-CONTROLLED-TIMING"))
                {
                    var controlled = new EventControlledTiming { ID = Id(e) ?? triggering.ID + "_EVENT_" + triggering.EventControlledTimings.Count };
                    if (TimeRange(e.Element(Fx + "DEBOUNCE-TIME-RANGE")) is TimeRangeStruct range) controlled.DebounceTimeRange = range;
                    triggering.EventControlledTimings.Add(controlled);
                }
            }
        }

        // VALUE in seconds; TOLERANCE's first and second child give the minimum and the maximum.
        private static TimeRangeStruct? TimeRange(XElement x)
        {
            if (x == null) return null;
            var range = new TimeRangeStruct();
            if (Seconds(x.Element(Fx + "VALUE")) is double value) range.Value = value;
            XElement[] tolerance = x.Element(Fx + "TOLERANCE")?.Elements().ToArray() ?? new XElement[0];
            if (tolerance.Length > 0 && Seconds(tolerance[0]) is double min) range.MinValue = min;
            if (tolerance.Length > 1 && Seconds(tolerance[1]) is double max) range.MaxValue = max;
            return range;
        }

        // BIT-COUNTING-POLICY (MONOTONE/SAWTOOTH) matches no EBitCountingPolicy member: not read.
        private void ReadCluster(XElement x)
        {
            FlexRayCluster c = New<FlexRayCluster>(x);
            c.Speed = Parse(x.Element(Fx + "SPEED"), text => long.Parse(text, CultureInfo.InvariantCulture)) ?? 0;
            c.Physical = Text(x, Fx + "PHYSICAL");
            c.PhysicalVersion = Text(x, Fx + "PHYSICAL-VERSION");
            c.Medium = Text(x, Fx + "MEDIUM");
            if (Int(x.Element(Fx + "NUMBER-OF-CYCLES")) is int cycles) c.NumberOfCycles = cycles;
            foreach (FlexRayChannel channel in Refs<FlexRayChannel>(x, Fx + "CHANNEL-REFS", Fx + "CHANNEL-REF"))
            {
                channel.Cluster = c;
                c.Channels.Add(channel);
            }
            Set(x, Int, ("COLD-START-ATTEMPTS", v => c.GColdStartAttempts = v), ("ACTION-POINT-OFFSET", v => c.GActionPointOffset = v),
                ("DYNAMIC-SLOT-IDLE-PHASE", v => c.GdDynamicSlotIdlePhase = v), ("MINISLOT", v => c.GdMinislot = v),
                ("MINISLOT-ACTION-POINT-OFFSET", v => c.GdMinislotActionPoint = v), ("N-I-T", v => c.GdNIT = v),
                ("STATIC-SLOT", v => c.GdStaticSlot = v), ("SYMBOL-WINDOW", v => c.GdSymbolWindow = v),
                ("T-S-S-TRANSMITTER", v => c.GdTSSTransmitter = v), ("LISTEN-NOISE", v => c.GListenNoise = v),
                ("MACRO-PER-CYCLE", v => c.GMacroPerCycle = v), ("MAX-WITHOUT-CLOCK-CORRECTION-FATAL", v => c.GMaxWithoutClockCorrectionFatal = v),
                ("MAX-WITHOUT-CLOCK-CORRECTION-PASSIVE", v => c.GMaxWithoutClockCorrectionPassive = v),
                ("NETWORK-MANAGEMENT-VECTOR-LENGTH", v => c.GNetworkManagementVectorLength = v), ("NUMBER-OF-MINISLOTS", v => c.GNumberOfMinislots = v),
                ("NUMBER-OF-STATIC-SLOTS", v => c.GNumberOfStaticSlots = v), ("OFFSET-CORRECTION-START", v => c.GOffsetCorrectionStart = v),
                ("PAYLOAD-LENGTH-STATIC", v => c.GPayloadLengthStatic = v), ("SYNC-NODE-MAX", v => c.GSyncNodeMax = v),
                ("CAS-RX-LOW-MAX", v => c.GdCASRxLowMax = v));
            Set(x.Element(Fr + "WAKE-UP"), Int, ("WAKE-UP-SYMBOL-RX-IDLE", v => c.GdWakeupSymbolRxIdle = v),
                ("WAKE-UP-SYMBOL-RX-LOW", v => c.GdWakeupSymbolRxLow = v), ("WAKE-UP-SYMBOL-RX-WINDOW", v => c.GdWakeupSymbolRxWindow = v),
                ("WAKE-UP-SYMBOL-TX-IDLE", v => c.GdWakeupSymbolTxIdle = v), ("WAKE-UP-SYMBOL-TX-LOW", v => c.GdWakeupSymbolTxLow = v));
            Set(x, Real, ("MACROTICK", v => c.GdMacrotick = v), ("BIT", v => c.GdBit = v), ("CYCLE", v => c.GdCycle = v),
                ("SAMPLE-CLOCK-PERIOD", v => c.GdSampleClockPeriod = v));
        }

        // KEY-SLOT-USAGE: STARTUP-SYNC (startup and sync) or SYNC with the key slot as text, or NONE.
        private void ReadController(XElement x)
        {
            FlexRayCommunicationController c = New<FlexRayCommunicationController>(x);
            XElement keySlot = x.Element(Fr + "KEY-SLOT-USAGE")?.Elements().FirstOrDefault();
            if (keySlot != null && keySlot.Name != Fr + "NONE")
            {
                if (Int(keySlot) is int slot) c.PKeySlotId = slot;
                c.PKeySlotUsedForSync = true;
                c.PKeySlotUsedForStartup = keySlot.Name == Fr + "STARTUP-SYNC";
            }
            Set(x, Int, ("MAX-DYNAMIC-PAYLOAD-LENGTH", v => c.PPayloadLengthDynMax = v), ("CLUSTER-DRIFT-DAMPING", v => c.PClusterDriftDamping = v),
                ("DECODING-CORRECTION", v => c.PDecodingCorrection = v), ("LISTEN-TIMEOUT", v => c.PdListenTimeout = v),
                ("MAX-DRIFT", v => c.PdMaxDrift = v), ("RATE-CORRECTION-OUT", v => c.PRateCorrectionOut = v),
                ("EXTERN-OFFSET-CORRECTION", v => c.PExternOffsetCorrection = v), ("EXTERN-RATE-CORRECTION", v => c.PExternRateCorrection = v),
                ("LATEST-TX", v => c.PLatestTx = v), ("MICRO-PER-CYCLE", v => c.PMicroPerCycle = v),
                ("OFFSET-CORRECTION-OUT", v => c.POffsetCorrectionOut = v), ("SAMPLES-PER-MICROTICK", v => c.PSamplesPerMicrotick = v),
                ("DELAY-COMPENSATION-A", v => c.PDelayCompensationA = v), ("DELAY-COMPENSATION-B", v => c.PDelayCompensationB = v),
                ("WAKE-UP-PATTERN", v => c.PWakeupPattern = v), ("ACCEPTED-STARTUP-RANGE", v => c.PdAcceptedStartupRange = v),
                ("MACRO-INITIAL-OFFSET-A", v => c.PMacroInitialOffsetA = v), ("MACRO-INITIAL-OFFSET-B", v => c.PMacroInitialOffsetB = v),
                ("MICRO-INITIAL-OFFSET-A", v => c.PMicroInitialOffsetA = v), ("MICRO-INITIAL-OFFSET-B", v => c.PMicroInitialOffsetB = v));
            Set(x, Real, ("MICROTICK", v => c.PdMicrotick = v), ("MICRO-PER-MACRO-NOM", v => c.PMicroPerMacroNom = v));
        }

        private void ReadConnector(XElement x, ECU ecu)
        {
            FlexRayECUConnector connector = New<FlexRayECUConnector>(x);
            connector.ECU = ecu;
            connector.CommunicationController = Ref<ICommunicationController>(x, Fx + "CONTROLLER-REF");
            Ref<FlexRayChannel>(x, Fx + "CHANNEL-REF")?.EcuConnectors.Add(connector);
            connector.PWakeupChannel = Parse(x.Element(Fr + "WAKE-UP-CHANNEL"), XmlConvert.ToBoolean) ?? false;
            foreach (XElement p in All(x, Fx + "INPUTS", Fx + "INPUT-PORT"))
            {
                connector.InPorts.Add(ReadPort(New<InPort>(p), p));
            }
            foreach (XElement p in All(x, Fx + "OUTPUTS", Fx + "OUTPUT-PORT"))
            {
                connector.OutPorts.Add(ReadPort(New<OutPort>(p), p));
            }
        }

        // The port's frame triggering, and the PDU triggerings and signal instances it includes:
        // COMPLETE-FRAME includes every PDU of the frame, COMPLETE-PDU the whole PDU, INCLUDED-SIGNALS the
        // listed signal instances.
        private T ReadPort<T>(T port, XElement x) where T : ECUPort
        {
            IFrameTriggering frameTriggering = Ref<IFrameTriggering>(x, Fx + "FRAME-TRIGGERING-REF");
            if (frameTriggering != null)
            {
                port.FrameTriggerings.Add(frameTriggering);
                if (Complete(x.Element(Fx + "COMPLETE-FRAME")) && frameTriggering.Frame != null)
                {
                    foreach (IIPDUInstance instance in frameTriggering.Frame.IPDUInstances)
                    {
                        Include(port, instance.IPDU, frameTriggering.Channel);
                    }
                }
            }
            foreach (XElement i in All(x, Fx + "INCLUDED-PDUS", Fx + "INCLUDED-PDU"))
            {
                IIPDUTriggering pduTriggering = Ref<IIPDUTriggering>(i, Fx + "PDU-TRIGGERING-REF");
                if (pduTriggering != null)
                {
                    AddOnce(port.IPDUTriggerings, pduTriggering);
                    if (Complete(i.Element(Fx + "COMPLETE-PDU"))) Include(port, pduTriggering.IPDU, pduTriggering.Channel);
                }
                foreach (ISignalInstance instance in Refs<ISignalInstance>(i, Fx + "INCLUDED-SIGNALS", Fx + "INCLUDED-SIGNAL", Fx + "SIGNAL-INSTANCE-REF"))
                {
                    AddOnce(port.SignalInstances, instance);
                }
            }
            return port;
        }

        // A whole PDU: its triggerings on the channel and its signal instances; for a multiplexed PDU,
        // those of its switched and static PDUs.
        private static void Include(ECUPort port, IIPDU pdu, IChannel channel)
        {
            if (pdu is IStandardIPDU standard)
            {
                foreach (IIPDUTriggering triggering in standard.IPDUTriggerings.Where(t => t.Channel == channel)) AddOnce(port.IPDUTriggerings, triggering);
                foreach (ISignalInstance instance in standard.SignalInstances) AddOnce(port.SignalInstances, instance);
            }
            else if (pdu is IMultiplexedIPDU multiplexed)
            {
                foreach (ISwitchedIPDUInstance instance in multiplexed.DynamicDataSegment.SwitchedIPDUInstances) Include(port, instance.IPDU, channel);
                if (multiplexed.StaticDataSegment != null) Include(port, multiplexed.StaticDataSegment.StaticIPDUInstance.IPDU, channel);
            }
        }

        private static bool Complete(XElement flag) => flag != null && flag.Value.Trim() != "false";

        private static void AddOnce<T>(IList<T> list, T item)
        {
            if (!list.Contains(item)) list.Add(item);
        }

        // ---- identities and references ----

        // The object for an element with its ID and names, registered in the model; an ID that is
        // missing or already used is reported and the object is left out of the model.
        private T New<T>(XElement x) where T : BusEntity, new()
        {
            var entity = new T { ID = Id(x) };
            if (entity is NamedElement named)
            {
                named.ShortName = Text(x, Ho + "SHORT-NAME");
                foreach (XElement l in x.Elements(Ho + "LONG-NAME"))
                {
                    var longName = new LongNameStruct { LongName = l.Value.Trim() };
                    if ((string)l.Attribute(XNamespace.Xml + "lang") is string language) longName.Language = language;
                    named.LongName.Add(longName);
                }
                foreach (XElement d in x.Elements(Ho + "DESC"))
                {
                    var description = new DescriptionStruct { Description = d.Value.Trim() };
                    if ((string)d.Attribute(XNamespace.Xml + "lang") is string language) description.Language = language;
                    named.Description.Add(description);
                }
            }
            if (entity.ID == null || m_Model.Find<IBusEntity>(entity.ID) != null)
            {
                Fail(InvalidIdMessageId, x.Name.LocalName, entity.ID);
            }
            else
            {
                m_Model.Add(entity);
            }
            return entity;
        }

        private T Ref<T>(XElement owner, params XName[] path) where T : class, IBusEntity => Refs<T>(owner, path).FirstOrDefault();

        // The elements named by the ID-REFs at the path; a reference to no element of type T is reported.
        private IEnumerable<T> Refs<T>(XElement owner, params XName[] path) where T : class, IBusEntity
        {
            foreach (XElement reference in All(owner, path))
            {
                string id = ((string)reference.Attribute("ID-REF"))?.Trim();
                T target = m_Model.Find<T>(id);
                if (target == null)
                {
                    Fail(UnresolvedReferenceMessageId, owner.Name.LocalName, OwnerId(owner), reference.Name.LocalName, id);
                }
                else
                {
                    yield return target;
                }
            }
        }

        private void Fail(int messageId, params object[] parameters)
        {
            m_Failed = true;
            m_Report(new MessageEventArguments(messageId, EMessageSeverity.Fatal, parameters));
        }

        private static string Id(XElement x) => ((string)x.Attribute("ID"))?.Trim();

        private static string OwnerId(XElement x) => x.AncestorsAndSelf().Select(Id).FirstOrDefault(id => id != null);

        private static bool IsFlexRay(XElement x)
        {
            string type = (string)x.Attribute(Xsi + "type");
            int colon = type?.IndexOf(':') ?? -1;
            return colon > 0 && x.GetNamespaceOfPrefix(type.Substring(0, colon)) == Fr;
        }

        // ---- values ----

        private static IEnumerable<XElement> All(XElement from, params XName[] path)
        {
            IEnumerable<XElement> level = from == null ? Enumerable.Empty<XElement>() : new[] { from };
            foreach (XName name in path)
            {
                level = level.Elements(name);
            }
            return level;
        }

        private static string Text(XElement x)
        {
            string text = x?.Value.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static string Text(XElement parent, XName name) => Text(parent.Element(name));

        // null for a missing or empty element; text that does not parse stops the reading (FormatException).
        private static T? Parse<T>(XElement x, Func<string, T> parse) where T : struct
        {
            string text = Text(x);
            try
            {
                return text == null ? null : parse(text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                throw new FormatException(x.Name.LocalName + " in " + OwnerId(x) + ": '" + text + "' is not a valid value.", ex);
            }
        }

        private static int? Int(XElement x) => Parse(x, text => int.Parse(text, CultureInfo.InvariantCulture));

        private static double? Real(XElement x) => Parse(x, text => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));

        private static double? Seconds(XElement x) => Parse(x, text => XmlConvert.ToTimeSpan(text).TotalSeconds);

        private static double[] Vs(XElement x) => x?.Elements(Ho + "V").Select(v => Real(v) ?? 0).ToArray();

        // The flexray: children of parent named in fields, each set when present.
        private static void Set<T>(XElement parent, Func<XElement, T?> read, params (string Name, Action<T> Set)[] fields) where T : struct
        {
            foreach ((string name, Action<T> set) in fields)
            {
                if (read(parent?.Element(Fr + name)) is T value) set(value);
            }
        }

        private static LayoutStruct? Layout(XElement x)
        {
            int? bit = Int(x.Element(Fx + "BIT-POSITION"));
            bool? bigEndian = Parse(x.Element(Fx + "IS-HIGH-LOW-BYTE-ORDER"), XmlConvert.ToBoolean);
            if (bit == null && bigEndian == null) return null;
            var layout = new LayoutStruct();
            if (bit.HasValue) layout.StartBitPosition = bit.Value;
            if (bigEndian.HasValue) layout.Endianness = bigEndian.Value ? EEndianness.BigEndian : EEndianness.LittleEndian;
            return layout;
        }

        // ho:BASE-DATA-TYPE of a CODED-TYPE or PHYSICAL-TYPE.
        private static EDataType? DataType(XElement x)
        {
            switch ((string)x?.Attribute(Ho + "BASE-DATA-TYPE"))
            {
                case "A_INT8": return EDataType.Int8;
                case "A_UINT8": return EDataType.UInt8;
                case "A_INT16": return EDataType.Int16;
                case "A_UINT16": return EDataType.UInt16;
                case "A_INT32": return EDataType.Int32;
                case "A_UINT32": return EDataType.UInt32;
                case "A_INT64": return EDataType.Int64;
                case "A_UINT64": return EDataType.UInt64;
                case "A_FLOAT32": return EDataType.Single;
                case "A_FLOAT64": return EDataType.Double;
                case "A_ASCIISTRING": return EDataType.ASCII;
                case "A_UNICODE2STRING": return EDataType.WChar;
                case "A_BYTEFIELD": return EDataType.RawData;
                case "A_BITFIELD": return EDataType.Bit;
                default: return null;
            }
        }
    }
}
