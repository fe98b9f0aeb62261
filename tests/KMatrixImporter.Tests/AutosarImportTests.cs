/*
 * Imports an AUTOSAR FlexRay file through ECUNetworkFileReader into a KMatrixStore and checks that
 * the model holds the file's cluster, channels, ECUs, controllers, LPDUs, PDUs, signal instances
 * and codings. MessageRecorder receives every message the reader sends through the SendMessage
 * delegate, so the test can assert the exact id sequence. Each check flattens entities and their
 * relations into strings built from short names and sorted, so the order in which TopNodes or
 * Children return objects never matters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;
using Xunit;

namespace KMatrixImporter.Tests
{
    /// <summary>AUTOSAR 4.x files imported as the host does, through ECUNetworkFileReader, CBDIAdapter and the bus-data stand-in's AUTOSAR reader.</summary>
    public class AutosarImportTests
    {
        private static readonly string File = TestData.File("autosar_flexray.arxml");

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own empty
        /// recorder and store.
        /// </summary>
        private readonly MessageRecorder recorder = new MessageRecorder();
        private readonly KMatrixStore store = new KMatrixStore();

        private IKMatrixEntities E => store.Entities;

        /// <summary>
        /// Reads ShortName through the shared Element data, so it works for an entity of any kind.
        /// </summary>
        private string Name(IObjectBase o) => E.Element.Data.ShortName.GetValue(o);

        /// <summary>
        /// The names are sorted before joining, so the comparison is independent of relation order;
        /// no objects give "".
        /// </summary>
        private string Names(IEnumerable<IObjectBase> objects) => string.Join(",", objects.Select(Name).OrderBy(n => n));

        /// <summary>
        /// Throws unless exactly one object carries the name.
        /// </summary>
        private IObjectBase Single(IEnumerable<IObjectBase> objects, string name) => objects.Single(o => Name(o) == name);

        /// <summary>
        /// Builds a reader that reports to the recorder and is pointed at this test's store, where
        /// the import writes its entities.
        /// </summary>
        private ECUNetworkFileReader Reader()
        {
            ECUNetworkFileReader reader = new ECUNetworkFileReader(new SendMessage(recorder.Send));
            reader.SetDataStructureReference(store);
            return reader;
        }

        [Fact]
        public void ImportECUNetwork_ModelHoldsWhatTheFileSays()
        {
            ECUNetworkFileReader reader = Reader();
            // The file info is read before any import; an AUTOSAR 4.3.0 file counts as fully
            // supported.
            IECUNetworkFileInfo info = reader.GetFileInfo(File);
            Assert.Equal(("AUTOSAR", "4.3.0", EKMatrixFileSupportInfo.Complete), (info.FileFormat, info.FileVersion, info.FileSupportInfo));

            reader.ImportECUNetwork(File, false);

            // Only the start and finished messages are expected, so any warning or error during
            // the import fails here.
            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.Msg_867_IeoImportFileSetFinished }, recorder.Ids);
            IObjectBase root = E.Root.TopNodes.Single();
            Assert.Equal(("AUTOSAR", "4.3.0"), (E.Root.Data.ECUNetworkFileFormat.GetValue(root), E.Root.Data.ECUNetworkFileVersion.GetValue(root)));

            IObjectBase cluster = E.Cluster.TopNodes.Single();
            var c = E.Cluster.Data;
            // The expected values are boxed, so each must match the stored value's type as well as
            // its value: 60u is not equal to a boxed int 60, and 10.0 is not equal to an int 10.
            Assert.Equal(new object[] { "Powertrain", 10.0, 1.0, 5000.0, 0.1, 60u, 200u, 64 },
                new object[] { Name(cluster), c.Speed.GetValue(cluster), c.GdMacrotick.GetValue(cluster), c.GdCycle.GetValue(cluster),
                    c.GdBit.GetValue(cluster), c.GNumberOfStaticSlots.GetValue(cluster), c.GNumberOfMinislots.GetValue(cluster), c.NumberOfCycles.GetValue(cluster) });
            // Each channel is shown as its short name joined to its FlexRay channel letter.
            Assert.Equal(new[] { "ChannelA:A", "ChannelB:B" },
                E.Cluster.Relations.IsParentOfKMatrixChannel.Children(cluster).Select(ch => Name(ch) + ":" + E.Channel.Data.FlexRayChannelName.GetValue(ch)).OrderBy(s => s));

            // ECUs with their controllers, the controllers' channels and parameters.
            Assert.Equal("Gateway,Sensor", Names(E.Cluster.Relations.IsParentOfKMatrixECU.Children(cluster)));
            // Controller builds one line per ECU: controller name, its channels, key slot,
            // microtick, listen timeout and wake-up channel.
            var cc = E.CommunicationController;
            string Controller(string ecu)
            {
                IObjectBase controller = E.ECU.Relations.IsParentOfKMatrixCommunicationController.Children(Single(E.ECU.TopNodes, ecu)).Single();
                // A null value joins as an empty string, so the gateway's missing key slot gives
                // the double space after its channels; the microtick is formatted with the
                // invariant culture so 0.025 never becomes 0,025.
                return string.Join(" ", Name(controller), Names(cc.Relations.IsChildOfKMatrixChannel.Children(controller)), cc.Data.PKeySlotId.GetValue(controller),
                    cc.Data.PdMicrotick.GetValue(controller)?.ToString(CultureInfo.InvariantCulture), cc.Data.PdListenTimeout.GetValue(controller), cc.Data.PWakeupChannel.GetValue(controller));
            }
            // No connector names a wake-up channel: a controller wakes up on all its channels.
            Assert.Equal("GatewayCC ChannelA,ChannelB  0.025 401202 AB", Controller("Gateway"));
            // The sensor's controller sits on channel A only and has key slot 5.
            Assert.Equal("SensorCC ChannelA 5 0.025 401202 A", Controller("Sensor"));

            // LPDUs (the FlexRay frames): slot, base cycle, repetition, length in bytes, their PDU and who sends/receives them where.
            string Lpdu(IObjectBase l)
            {
                // A port counts as outgoing when the OutPort entity can handle it and as incoming
                // otherwise; each port must have exactly one controller and one channel.
                IEnumerable<string> ports = E.LPDU.Relations.IsChildOfKMatrixAbstractPort.Children(l).Select(p =>
                    (E.OutPort.CanHandleEntity(p) ? "out " : "in ") + Name(E.AbstractPort.Relations.IsChildOfKMatrixCommunicationController.Children(p).Single())
                    + "@" + E.Channel.Data.FlexRayChannelName.GetValue(E.AbstractPort.Relations.IsChildOfKMatrixChannel.Children(p).Single()));
                // The fields are name, slot, base cycle, repetition, length in bytes, carried PDU
                // and ports.
                return string.Join(" ", Name(l), E.LPDU.Data.SlotId.GetValue(l), E.LPDU.Data.BaseCycle.GetValue(l), E.LPDU.Data.CycleRepetition.GetValue(l),
                    E.LPDU.Data.PayloadLength.GetValue(l), Names(E.LPDU.Relations.IsParentOfKMatrixFrame.Children(l)), string.Join(",", ports.OrderBy(p => p)));
            }
            // Command, for example, uses slot 7 from cycle 1 every 4 cycles with 8 bytes; the
            // gateway sends it on both channels and the sensor receives it on A.
            Assert.Equal(new[]
            {
                "Command 7 1 4 8 CommandPdu in SensorCC@A,out GatewayCC@A,out GatewayCC@B",
                "Status 5 0 2 8 StatusPdu in GatewayCC@A,out SensorCC@A",
                "Sync 2 3 64 2 SyncPdu out GatewayCC@B",
            }, E.LPDU.TopNodes.Select(Lpdu).OrderBy(s => s));

            // PDUs: length in bytes and byte position in their frame.
            string Pdu(IObjectBase f) => string.Join(" ", Name(f), E.Frame.Data.PayloadLength.GetValue(f),
                E.AbsolutelyScheduledTiming.Data.PDUPosition.GetValue(E.Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(f).Single()));
            // Each PDU must have exactly one absolutely scheduled timing, and its byte position
            // comes from that timing; CommandPdu is 2 bytes long at byte 2.
            Assert.Equal(new[] { "CommandPdu 2 2", "StatusPdu 4 0", "SyncPdu 2 0" }, E.Frame.TopNodes.Select(Pdu).OrderBy(s => s));

            // Signal instances: signal, PDU, start bit, byte order, update bit.
            var si = E.SignalInstance;
            // The fields are signal, PDU, start bit, byte order and update bit; Speed has update
            // bit 24, while Request and Temp expect -1.
            Assert.Equal(new[] { "Request CommandPdu 7 Motorola -1", "Speed StatusPdu 0 Intel 24", "Temp StatusPdu 16 Intel -1" },
                si.TopNodes.Select(i => string.Join(" ", Name(si.Relations.IsChildOfKMatrixSignal.Children(i).Single()), Name(si.Relations.IsChildOfKMatrixFrame.Children(i).Single()),
                    si.Data.BitPosition.GetValue(i), si.Data.Endianess.GetValue(i), si.Data.UpdateBitPosition.GetValue(i))).OrderBy(s => s));

            // Codings: bit length and the linear conversion of the compu method (from the I-signal, else its system signal).
            string Coding(string signal)
            {
                IObjectBase s = Single(E.Signal.TopNodes, signal);
                IObjectBase coding = E.Signal.Relations.IsParentOfKMatrixCoding.Children(s).Single();
                // Null values join as empty strings, which produces the trailing blanks in the
                // expected lines below.
                return string.Join(" ", E.Coding.Data.CodedBitLength.GetValue(coding), E.Coding.Data.N0.GetValue(coding), E.Coding.Data.N1.GetValue(coding), E.Signal.Data.CodedDefaultValue.GetValue(s));
            }
            // Speed is 16 bits wide with offset 0, factor 0.01 and coded default 100.
            Assert.Equal("16 0 0.01 100", Coding("Speed"));
            // Temp has offset -40 and factor 1 but no default, hence the trailing space.
            Assert.Equal("8 -40 1 ", Coding("Temp"));
            // Request yields only its bit length; the three empty fields leave three spaces.
            Assert.Equal("4   ", Coding("Request"));
        }
    }
}
