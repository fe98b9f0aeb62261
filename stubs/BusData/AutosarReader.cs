// Part of the stand-in for the bus-data importer library (torneTec.Common.BusData.*): the reader that
// fills the source model from the FlexRay parts of an AUTOSAR 4.x system description, as far as
// CBDIAdapter reads them. Every identifiable element of a read kind becomes one model object whose ID
// is its absolute path (/Package/.../Element, built from the SHORT-NAMEs); a reference (...-REF) names
// that path. Durations (seconds in AUTOSAR) are carried in microseconds, as the model expects.
// A file that is not well formed, a path used twice, a reference to no element of the file and a
// value that is no number are each reported as a Fatal ImportMessage with the FIBEX reader's numbers
// (310 file name, parser text; 311 element name, path; 312 name and path of the element that holds
// the reference, reference element name, path; 313 file name, description); Read then returns false
// and the importer refuses the file (message 305).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Model;
using torneTec.Common.BusData.Model.Interfaces;

namespace torneTec.Common.BusData.Importer.Implementation
{
    internal sealed class AutosarReader
    {
        private const double Micro = 1e6; // s to µs

        // FLEXRAY-CLUSTER-CONDITIONAL element, cluster property, factor.
        private static readonly (string, string, double)[] ClusterParameters =
        {
            ("BAUDRATE", nameof(FlexRayCluster.Speed), 1),
            ("COLD-START-ATTEMPTS", nameof(FlexRayCluster.GColdStartAttempts), 1),
            ("ACTION-POINT-OFFSET", nameof(FlexRayCluster.GActionPointOffset), 1),
            ("DYNAMIC-SLOT-IDLE-PHASE", nameof(FlexRayCluster.GdDynamicSlotIdlePhase), 1),
            ("MINISLOT-DURATION", nameof(FlexRayCluster.GdMinislot), 1),
            ("MINISLOT-ACTION-POINT-OFFSET", nameof(FlexRayCluster.GdMinislotActionPoint), 1),
            ("NETWORK-IDLE-TIME", nameof(FlexRayCluster.GdNIT), 1),
            ("SAMPLE-CLOCK-PERIOD", nameof(FlexRayCluster.GdSampleClockPeriod), Micro),
            ("STATIC-SLOT-DURATION", nameof(FlexRayCluster.GdStaticSlot), 1),
            ("SYMBOL-WINDOW", nameof(FlexRayCluster.GdSymbolWindow), 1),
            ("TRANSMISSION-START-SEQUENCE-DURATION", nameof(FlexRayCluster.GdTSSTransmitter), 1),
            ("WAKEUP-RX-IDLE", nameof(FlexRayCluster.GdWakeupSymbolRxIdle), 1),
            ("WAKEUP-RX-LOW", nameof(FlexRayCluster.GdWakeupSymbolRxLow), 1),
            ("WAKEUP-RX-WINDOW", nameof(FlexRayCluster.GdWakeupSymbolRxWindow), 1),
            ("WAKEUP-TX-IDLE", nameof(FlexRayCluster.GdWakeupSymbolTxIdle), 1),
            ("WAKEUP-TX-ACTIVE", nameof(FlexRayCluster.GdWakeupSymbolTxLow), 1),
            ("LISTEN-NOISE", nameof(FlexRayCluster.GListenNoise), 1),
            ("MACRO-PER-CYCLE", nameof(FlexRayCluster.GMacroPerCycle), 1),
            ("MACROTICK-DURATION", nameof(FlexRayCluster.GdMacrotick), Micro),
            ("MAX-WITHOUT-CLOCK-CORRECTION-FATAL", nameof(FlexRayCluster.GMaxWithoutClockCorrectionFatal), 1),
            ("MAX-WITHOUT-CLOCK-CORRECTION-PASSIVE", nameof(FlexRayCluster.GMaxWithoutClockCorrectionPassive), 1),
            ("NETWORK-MANAGEMENT-VECTOR-LENGTH", nameof(FlexRayCluster.GNetworkManagementVectorLength), 1),
            ("NUMBER-OF-MINISLOTS", nameof(FlexRayCluster.GNumberOfMinislots), 1),
            ("NUMBER-OF-STATIC-SLOTS", nameof(FlexRayCluster.GNumberOfStaticSlots), 1),
            ("OFFSET-CORRECTION-START", nameof(FlexRayCluster.GOffsetCorrectionStart), 1),
            ("PAYLOAD-LENGTH-STATIC", nameof(FlexRayCluster.GPayloadLengthStatic), 1),
            ("SYNC-FRAME-ID-COUNT-MAX", nameof(FlexRayCluster.GSyncNodeMax), 1),
            ("CAS-RX-LOW-MAX", nameof(FlexRayCluster.GdCASRxLowMax), 1),
            ("BIT", nameof(FlexRayCluster.GdBit), Micro),
            ("CYCLE", nameof(FlexRayCluster.GdCycle), Micro),
        };

        // FLEXRAY-COMMUNICATION-CONTROLLER-CONDITIONAL element, controller property, factor.
        private static readonly (string, string, double)[] ControllerParameters =
        {
            ("KEY-SLOT-ID", nameof(FlexRayCommunicationController.PKeySlotId), 1),
            ("KEY-SLOT-USED-FOR-START-UP", nameof(FlexRayCommunicationController.PKeySlotUsedForStartup), 1),
            ("KEY-SLOT-USED-FOR-SYNC", nameof(FlexRayCommunicationController.PKeySlotUsedForSync), 1),
            ("MAXIMUM-DYNAMIC-PAYLOAD-LENGTH", nameof(FlexRayCommunicationController.PPayloadLengthDynMax), 1),
            ("CLUSTER-DRIFT-DAMPING", nameof(FlexRayCommunicationController.PClusterDriftDamping), 1),
            ("DECODING-CORRECTION", nameof(FlexRayCommunicationController.PDecodingCorrection), 1),
            ("LISTEN-TIMEOUT", nameof(FlexRayCommunicationController.PdListenTimeout), 1),
            ("MAX-DRIFT", nameof(FlexRayCommunicationController.PdMaxDrift), 1),
            ("RATE-CORRECTION-OUT", nameof(FlexRayCommunicationController.PRateCorrectionOut), 1),
            ("EXTERN-OFFSET-CORRECTION", nameof(FlexRayCommunicationController.PExternOffsetCorrection), 1),
            ("EXTERN-RATE-CORRECTION", nameof(FlexRayCommunicationController.PExternRateCorrection), 1),
            ("LATEST-TX", nameof(FlexRayCommunicationController.PLatestTx), 1),
            ("MICRO-PER-CYCLE", nameof(FlexRayCommunicationController.PMicroPerCycle), 1),
            ("OFFSET-CORRECTION-OUT", nameof(FlexRayCommunicationController.POffsetCorrectionOut), 1),
            ("SAMPLES-PER-MICROTICK", nameof(FlexRayCommunicationController.PSamplesPerMicrotick), 1),
            ("DELAY-COMPENSATION-A", nameof(FlexRayCommunicationController.PDelayCompensationA), 1),
            ("DELAY-COMPENSATION-B", nameof(FlexRayCommunicationController.PDelayCompensationB), 1),
            ("WAKE-UP-PATTERN", nameof(FlexRayCommunicationController.PWakeupPattern), 1),
            ("ACCEPTED-STARTUP-RANGE", nameof(FlexRayCommunicationController.PdAcceptedStartupRange), 1),
            ("MACRO-INITIAL-OFFSET-A", nameof(FlexRayCommunicationController.PMacroInitialOffsetA), 1),
            ("MACRO-INITIAL-OFFSET-B", nameof(FlexRayCommunicationController.PMacroInitialOffsetB), 1),
            ("MICRO-INITIAL-OFFSET-A", nameof(FlexRayCommunicationController.PMicroInitialOffsetA), 1),
            ("MICRO-INITIAL-OFFSET-B", nameof(FlexRayCommunicationController.PMicroInitialOffsetB), 1),
            ("MICROTICK-DURATION", nameof(FlexRayCommunicationController.PdMicrotick), Micro),
        };

        private readonly BusDataModel m_Model;
        private readonly Action<MessageEventArguments> m_Report;
        private readonly Dictionary<string, XElement> m_Elements = new Dictionary<string, XElement>();
        private readonly Dictionary<XElement, BusEntity> m_Objects = new Dictionary<XElement, BusEntity>();
        private readonly HashSet<XElement> m_Unresolved = new HashSet<XElement>();
        private XNamespace m_Ns;
        private bool m_Failed;

        public AutosarReader(BusDataModel model, Action<MessageEventArguments> report)
        {
            m_Model = model;
            m_Report = report;
        }

        // Fills the model; false when a failure was reported (the importer then refuses the file).
        public bool Read(string fileName)
        {
            try
            {
                XElement root = XDocument.Load(fileName).Root;
                m_Ns = root.Name.Namespace;
                foreach (XElement element in root.Descendants().Where(e => ShortName(e) != null))
                {
                    string path = PathOf(element);
                    if (!m_Elements.TryAdd(path, element))
                    {
                        Fail(FibexReader.InvalidIdMessageId, element.Name.LocalName, path);
                        continue;
                    }
                    BusEntity entity = NewEntity(element);
                    if (entity != null)
                    {
                        entity.ID = path;
                        if (entity is NamedElement named) named.ShortName = ShortName(element);
                        if (entity is CompuMethod compuMethod) NewCoding(compuMethod);
                        m_Objects.Add(element, m_Model.Add(entity));
                    }
                }
                foreach (KeyValuePair<XElement, BusEntity> item in m_Objects)
                {
                    Fill(item.Key, item.Value);
                }
                LinkSignalPorts(root);
            }
            catch (XmlException ex)
            {
                Fail(FibexReader.NotWellFormedMessageId, fileName, ex.Message);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Fail(FibexReader.InvalidValueMessageId, fileName, ex.Message);
            }
            return !m_Failed;
        }

        // The model object for an element of a read kind; PDU triggerings and ports only on the FlexRay side.
        private BusEntity NewEntity(XElement element)
        {
            string grandParent = element.Parent?.Parent?.Name.LocalName;
            switch (element.Name.LocalName)
            {
                case "FLEXRAY-CLUSTER": return new FlexRayCluster();
                case "FLEXRAY-PHYSICAL-CHANNEL": return new FlexRayChannel();
                case "ECU-INSTANCE": return new ECU();
                case "FLEXRAY-COMMUNICATION-CONTROLLER": return new FlexRayCommunicationController();
                case "FLEXRAY-COMMUNICATION-CONNECTOR": return new FlexRayECUConnector();
                case "FRAME-PORT":
                case "I-PDU-PORT":
                case "I-SIGNAL-PORT":
                    if (grandParent != "FLEXRAY-COMMUNICATION-CONNECTOR") return null;
                    return Text(element, "COMMUNICATION-DIRECTION") == "IN" ? new InPort() : new OutPort();
                case "FLEXRAY-FRAME-TRIGGERING": return new FlexRayFrameTriggering();
                case "PDU-TRIGGERING": return grandParent == "FLEXRAY-PHYSICAL-CHANNEL" ? new IPDUTriggering() : null;
                case "FLEXRAY-FRAME": return new Frame();
                case "PDU-TO-FRAME-MAPPING": return new IPDUInstance();
                case "I-SIGNAL-I-PDU": return new StandardIPDU();
                case "I-SIGNAL-TO-I-PDU-MAPPING": return new SignalInstance();
                case "I-SIGNAL": return new Signal();
                case "SYSTEM-SIGNAL": return new SystemSignal();
                case "COMPU-METHOD": return new CompuMethod();
                default: return null;
            }
        }

        private void Fill(XElement e, BusEntity entity)
        {
            switch (entity)
            {
                case FlexRayCluster cluster:
                    XElement conditional = e.Element(m_Ns + "FLEXRAY-CLUSTER-VARIANTS")?.Element(m_Ns + "FLEXRAY-CLUSTER-CONDITIONAL");
                    SetParameters(cluster, conditional, ClusterParameters);
                    if (Text(conditional, "CYCLE-COUNT-MAX") is string cycleCountMax) cluster.NumberOfCycles = Int(cycleCountMax) + 1;
                    foreach (FlexRayChannel channel in Children(conditional, "PHYSICAL-CHANNELS").Select(Obj<FlexRayChannel>).Where(c => c != null))
                    {
                        channel.Cluster = cluster;
                        cluster.Channels.Add(channel);
                    }
                    break;
                case FlexRayChannel channel:
                    string channelName = Text(e, "CHANNEL-NAME");
                    channel.ChannelName = channelName == "CHANNEL-A" ? EFlexRayChannelName.A : channelName == "CHANNEL-B" ? EFlexRayChannelName.B : EFlexRayChannelName.None;
                    foreach (IECUConnector connector in Refs<IECUConnector>(e.Element(m_Ns + "COMM-CONNECTORS"), "COMMUNICATION-CONNECTOR-REF")) channel.EcuConnectors.Add(connector);
                    break;
                case FlexRayCommunicationController controller:
                    SetParameters(controller, e.Element(m_Ns + "FLEXRAY-COMMUNICATION-CONTROLLER-VARIANTS")?.Element(m_Ns + "FLEXRAY-COMMUNICATION-CONTROLLER-CONDITIONAL"), ControllerParameters);
                    break;
                case FlexRayECUConnector connector:
                    connector.ECU = Obj<ECU>(e.Ancestors(m_Ns + "ECU-INSTANCE").FirstOrDefault());
                    connector.CommunicationController = Ref<ICommunicationController>(e.Element(m_Ns + "COMM-CONTROLLER-REF"));
                    connector.PWakeupChannel = Bool(Text(e, "WAKE-UP-CHANNEL"));
                    foreach (ECUPort port in Children(e, "ECU-COMM-PORT-INSTANCES").Select(Obj<ECUPort>))
                    {
                        if (port is InPort inPort) connector.InPorts.Add(inPort);
                        if (port is OutPort outPort) connector.OutPorts.Add(outPort);
                    }
                    break;
                case FlexRayFrameTriggering frameTriggering:
                    frameTriggering.Channel = Obj<FlexRayChannel>(e.Ancestors(m_Ns + "FLEXRAY-PHYSICAL-CHANNEL").FirstOrDefault());
                    frameTriggering.Frame = Ref<IFrame>(e.Element(m_Ns + "FRAME-REF"));
                    foreach (ECUPort port in Refs<ECUPort>(e.Element(m_Ns + "FRAME-PORT-REFS"), "FRAME-PORT-REF")) port.FrameTriggerings.Add(frameTriggering);
                    foreach (XElement timing in Children(e, "ABSOLUTELY-SCHEDULED-TIMINGS"))
                    {
                        var ast = new AbsolutelyScheduledTiming { SlotId = Int(Text(timing, "SLOT-ID")), FlexRayFrameTriggering = frameTriggering };
                        XElement cycle = timing.Element(m_Ns + "COMMUNICATION-CYCLE");
                        if (cycle?.Element(m_Ns + "CYCLE-REPETITION") is XElement repetition)
                        {
                            ast.BaseCycle = Int(Text(repetition, "BASE-CYCLE"));
                            string value = Text(repetition, "CYCLE-REPETITION"); // CYCLE-REPETITION-n
                            ast.CycleRepetition = Int(value?.Substring(value.LastIndexOf('-') + 1));
                        }
                        if (cycle?.Element(m_Ns + "CYCLE-COUNTER") is XElement counter) ast.CycleCounter = Int(Text(counter, "CYCLE-COUNTER"));
                        frameTriggering.AbsolutelyScheduledTimings.Add(ast);
                    }
                    break;
                case IPDUTriggering pduTriggering:
                    pduTriggering.Channel = Obj<FlexRayChannel>(e.Ancestors(m_Ns + "FLEXRAY-PHYSICAL-CHANNEL").FirstOrDefault());
                    pduTriggering.IPDU = Ref<IIPDU>(e.Element(m_Ns + "I-PDU-REF"));
                    (pduTriggering.IPDU as StandardIPDU)?.IPDUTriggerings.Add(pduTriggering);
                    foreach (ECUPort port in Refs<ECUPort>(e.Element(m_Ns + "I-PDU-PORT-REFS"), "I-PDU-PORT-REF")) port.IPDUTriggerings.Add(pduTriggering);
                    break;
                case Frame frame:
                    if (Text(e, "FRAME-LENGTH") is string frameLength) frame.PayloadLength = Int(frameLength);
                    foreach (IPDUInstance pduInstance in Children(e, "PDU-TO-FRAME-MAPPINGS").Select(Obj<IPDUInstance>).Where(i => i != null)) frame.IPDUInstances.Add(pduInstance);
                    break;
                case IPDUInstance pduInstance:
                    pduInstance.IPDU = Ref<IIPDU>(e.Element(m_Ns + "PDU-REF"));
                    pduInstance.Layout = Layout(e);
                    if (Text(e, "UPDATE-INDICATION-BIT-POSITION") is string pduUpdateBit) pduInstance.UpdateBitPosition = Int(pduUpdateBit);
                    break;
                case StandardIPDU pdu:
                    // Set, so that CBDIAdapter gives the PDU a content type (Static for a standard PDU).
                    pdu.PDUType = EPDUType.STANDARD;
                    pdu.PayloadLength = 8L * Int(Text(e, "LENGTH"));
                    foreach (SignalInstance signalInstance in e.Descendants(m_Ns + "I-SIGNAL-TO-I-PDU-MAPPING").Select(Obj<SignalInstance>).Where(i => i != null))
                    {
                        signalInstance.StandardIPDU = pdu;
                        pdu.SignalInstances.Add(signalInstance);
                    }
                    break;
                case SignalInstance signalInstance:
                    signalInstance.Signal = Ref<ISignal>(e.Element(m_Ns + "I-SIGNAL-REF"));
                    signalInstance.Layout = Layout(e);
                    if (Text(e, "UPDATE-INDICATION-BIT-POSITION") is string updateBit) signalInstance.UpdateBitPosition = Int(updateBit);
                    break;
                case Signal signal:
                    if (Text(e, "LENGTH") is string length) signal.BitLength = Int(length);
                    signal.DefaultValue = e.Element(m_Ns + "INIT-VALUE")?.Descendants(m_Ns + "VALUE").FirstOrDefault()?.Value.Trim();
                    XElement systemSignal = Target(e.Element(m_Ns + "SYSTEM-SIGNAL-REF"));
                    signal.SystemSignal = Obj<SystemSignal>(systemSignal);
                    // The compu method of the network representation, else the system signal's physical one.
                    CompuMethod method = Ref<CompuMethod>(e.Element(m_Ns + "NETWORK-REPRESENTATION-PROPS")?.Descendants(m_Ns + "COMPU-METHOD-REF").FirstOrDefault())
                        ?? Ref<CompuMethod>(systemSignal?.Element(m_Ns + "PHYSICAL-PROPS")?.Descendants(m_Ns + "COMPU-METHOD-REF").FirstOrDefault());
                    signal.Coding = method?.Coding;
                    break;
                case CompuMethod compuMethod:
                    if (Text(e, "CATEGORY") is string category)
                    {
                        compuMethod.InterpretedCategory = Enum.TryParse(category.Replace("_AND_", "_"), out ECompuMethodCategory interpreted)
                            ? interpreted : ECompuMethodCategory.eUndefinedCompuMethod;
                    }
                    foreach (XElement coefficients in e.Element(m_Ns + "COMPU-INTERNAL-TO-PHYS")?.Descendants(m_Ns + "COMPU-RATIONAL-COEFFS") ?? Enumerable.Empty<XElement>())
                    {
                        compuMethod.CompuScales.Add(new CompuScale
                        {
                            CompuScaleType = ECompuScaleType.RATIONAL,
                            CompuNumerators_V = coefficients.Element(m_Ns + "COMPU-NUMERATOR")?.Elements(m_Ns + "V").Select(v => Number(v.Value)).ToArray(),
                            CompuDenominators_V = coefficients.Element(m_Ns + "COMPU-DENOMINATOR")?.Elements(m_Ns + "V").Select(v => Number(v.Value)).ToArray(),
                        });
                    }
                    break;
            }
        }

        // A port's signal instances: the mappings of the I-signals whose FlexRay I-SIGNAL-TRIGGERING names the port.
        private void LinkSignalPorts(XElement root)
        {
            ILookup<ISignal, SignalInstance> instances = m_Objects.Values.OfType<SignalInstance>().Where(i => i.Signal != null).ToLookup(i => i.Signal);
            foreach (XElement triggering in root.Descendants(m_Ns + "FLEXRAY-PHYSICAL-CHANNEL").SelectMany(c => c.Descendants(m_Ns + "I-SIGNAL-TRIGGERING")))
            {
                ISignal signal = Ref<ISignal>(triggering.Element(m_Ns + "I-SIGNAL-REF"));
                foreach (ECUPort port in Refs<ECUPort>(triggering.Element(m_Ns + "I-SIGNAL-PORT-REFS"), "I-SIGNAL-PORT-REF"))
                {
                    foreach (SignalInstance instance in instances[signal]) port.SignalInstances.Add(instance);
                }
            }
        }

        // The coding that signals with this compu method refer to: one per compu method, with its path
        // as ID (not registered in the model); the coded bit length comes from each signal's LENGTH.
        private static void NewCoding(CompuMethod compuMethod)
        {
            var coding = new Coding { ID = compuMethod.ID, ShortName = compuMethod.ShortName };
            coding.CompuMethods.Add(compuMethod);
            compuMethod.Coding = coding;
        }

        private LayoutStruct Layout(XElement e)
        {
            var layout = new LayoutStruct();
            if (Text(e, "START-POSITION") is string start) layout.StartBitPosition = Int(start);
            // MOST-SIGNIFICANT-BYTE-LAST and OPAQUE count like little endian.
            if (Text(e, "PACKING-BYTE-ORDER") is string order) layout.Endianness = order == "MOST-SIGNIFICANT-BYTE-FIRST" ? EEndianness.BigEndian : EEndianness.LittleEndian;
            return layout;
        }

        // Sets each listed property whose element is present (which also marks its _isSet flag).
        private void SetParameters(object target, XElement source, (string, string, double)[] parameters)
        {
            foreach ((string element, string property, double factor) in parameters)
            {
                if (Text(source, element) is string text)
                {
                    System.Reflection.PropertyInfo info = target.GetType().GetProperty(property);
                    info.SetValue(target, info.PropertyType == typeof(bool)
                        ? Bool(text)
                        : Convert.ChangeType(Number(text, factor), info.PropertyType, CultureInfo.InvariantCulture));
                }
            }
        }

        // The element a reference names; null when there is no reference. A path that names no
        // element of the file is reported once.
        private XElement Target(XElement reference)
        {
            if (reference == null) return null;
            string path = reference.Value.Trim();
            if (m_Elements.TryGetValue(path, out XElement target)) return target;
            if (m_Unresolved.Add(reference))
            {
                XElement holder = reference.Ancestors().First(a => ShortName(a) != null);
                Fail(FibexReader.UnresolvedReferenceMessageId, holder.Name.LocalName, PathOf(holder), reference.Name.LocalName, path);
            }
            return null;
        }

        private void Fail(int messageId, params object[] parameters)
        {
            m_Failed = true;
            m_Report(new MessageEventArguments(messageId, EMessageSeverity.Fatal, parameters));
        }

        // The object a reference names; null also when it names an element of a kind that is not read.
        private T Ref<T>(XElement reference) where T : class => Obj<T>(Target(reference));

        private IEnumerable<T> Refs<T>(XElement scope, string referenceName) where T : class =>
            (scope?.Descendants(m_Ns + referenceName) ?? Enumerable.Empty<XElement>()).Select(Ref<T>).Where(o => o != null);

        private T Obj<T>(XElement e) where T : class => e != null && m_Objects.TryGetValue(e, out BusEntity o) ? o as T : null;

        private IEnumerable<XElement> Children(XElement e, string container) =>
            e?.Element(m_Ns + container)?.Elements() ?? Enumerable.Empty<XElement>();

        private string Text(XElement e, string name) => e?.Element(m_Ns + name)?.Value.Trim();

        private string ShortName(XElement e) => e.Element(m_Ns + "SHORT-NAME")?.Value.Trim();

        private string PathOf(XElement e) =>
            string.Concat(e.AncestorsAndSelf().Reverse().Select(ShortName).Where(n => n != null).Select(n => "/" + n));

        // Scaled in decimal, so that 2.5E-8 s gives 0.025 µs exactly.
        private static double Number(string text, double factor = 1) =>
            (double)(decimal.Parse(text ?? throw new FormatException("A number is missing."), NumberStyles.Float, CultureInfo.InvariantCulture) * (decimal)factor);

        private static int Int(string text) => checked((int)Number(text));

        private static bool Bool(string text) => text == "true" || text == "1";
    }
}
