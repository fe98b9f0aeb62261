using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;
using Xunit;

namespace KMatrixImporter.Tests
{
    public class Fibex12ImporterTests
    {
        private const string Sample = "fibex12_network.xml";

        /// <summary>Reads the file with the worker, the way ECUNetworkFileReader.ImportECUNetwork runs it.</summary>
        private static KMatrixStore Import(string file, MessageRecorder recorder)
        {
            KMatrixStore store = new KMatrixStore();
            new ECUNetworkFIBEX1_2Importer(new SendMessage(recorder.Send)).ReadECUNetwork(file, false, store);
            return store;
        }

        private static string[] Ids(IKMatrixEntities e, IEnumerable<IObjectBase> objects) =>
            objects.Select(o => e.Element.Data.Id.GetValue(o)).OrderBy(id => id).ToArray();

        [Fact]
        public void ReadECUNetwork_ImportsClusterEcusFramesAndSignalInstances()
        {
            MessageRecorder recorder = new MessageRecorder();
            KMatrixStore store = new KMatrixStore();
            TestData.Import(TestData.File(Sample), store, recorder);
            IKMatrixEntities e = store.Entities;

            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.Msg_867_IeoImportFileSetFinished }, recorder.Ids);
            Assert.Equal("1.2.0", e.Root.Data.ECUNetworkFileVersion.GetValue(e.Root.TopNodes.Single()));

            // The cluster refers to channel A only; channel B and the gateway's connector to it are left out.
            IObjectBase cluster = e.Cluster.TopNodes.Single();
            Assert.Equal(("CL", "Backbone", 10.0, 10u), (e.Cluster.Data.Id.GetValue(cluster), e.Cluster.Data.ShortName.GetValue(cluster),
                e.Cluster.Data.Speed.GetValue(cluster).Value, e.Cluster.Data.GNumberOfStaticSlots.GetValue(cluster).Value));
            IObjectBase channel = e.Channel.TopNodes.Single();
            Assert.Equal(new[] { "CH_A" }, Ids(e, e.Cluster.Relations.IsParentOfKMatrixChannel.Children(cluster)));
            Assert.Equal('A', e.Channel.Data.FlexRayChannelName.GetValue(channel));
            Assert.Equal(new[] { "ECU_EM", "ECU_GW" }, Ids(e, e.Cluster.Relations.IsParentOfKMatrixECU.Children(cluster)));

            // Each ECU has its controller on channel A; the gateway's key slot 3 makes its frame a startup/sync frame.
            IObjectBase gateway = e.ECU.GetEntity("ECU_GW");
            Assert.Equal("Gateway", e.ECU.Data.ShortName.GetValue(gateway));
            Assert.Equal(new[] { "CC_GW" }, Ids(e, e.ECU.Relations.IsParentOfKMatrixCommunicationController.Children(gateway)));
            Assert.Equal(new[] { "CC_EM", "CC_GW" }, Ids(e, e.Channel.Relations.IsParentOfKMatrixCommunicationController.Children(channel)));
            IObjectBase gatewayCC = e.CommunicationController.GetEntity("CC_GW");
            Assert.Equal((3u, true, "A", "GatewayCC", "Gateway controller"), (e.CommunicationController.Data.PKeySlotId.GetValue(gatewayCC).Value,
                e.CommunicationController.Data.PKeySlotUsedForStartup.GetValue(gatewayCC).Value, e.CommunicationController.Data.PWakeupChannel.GetValue(gatewayCC),
                e.CommunicationController.Data.ShortName.GetValue(gatewayCC), e.CommunicationController.Data.LongNameEn.GetValue(gatewayCC)));

            // Frames with slot, cycles and length; the gateway sends the static frame, the engine the dynamic one.
            IKMatrixFrameData f = e.Frame.Data;
            IObjectBase stat = e.Frame.GetEntity("FR_STAT");
            IObjectBase dyn = e.Frame.GetEntity("FR_DYN");
            Assert.Equal(new object[] { "StaticFrame", 3, 1, 2, 16, true, EFrameTriggeringType.CYCLICTIMING },
                new object[] { f.ShortName.GetValue(stat), f.SlotId.GetValue(stat), f.BaseCycle.GetValue(stat), f.CycleRepetition.GetValue(stat),
                    f.PayloadLength.GetValue(stat), f.IsStartUpFrame.GetValue(stat), f.FrameTriggeringType.GetValue(stat) });
            Assert.Equal(new object[] { "DynamicFrame", 15, 0, 1, 8, false, EFrameTriggeringType.APERIODICEVENTTIMING },
                new object[] { f.ShortName.GetValue(dyn), f.SlotId.GetValue(dyn), f.BaseCycle.GetValue(dyn), f.CycleRepetition.GetValue(dyn),
                    f.PayloadLength.GetValue(dyn), f.IsStartUpFrame.GetValue(dyn), f.FrameTriggeringType.GetValue(dyn) });
            Assert.Equal(new[] { "OUT_GW" }, Ids(e, e.Frame.Relations.IsChildOfKMatrixOutPort.Children(stat)));
            Assert.Equal(new[] { "IN_EM_1" }, Ids(e, e.Frame.Relations.IsChildOfKMatrixInPort.Children(stat)));
            Assert.Equal(new[] { "OUT_EM" }, Ids(e, e.Frame.Relations.IsChildOfKMatrixOutPort.Children(dyn)));
            Assert.Equal(new[] { "IN_GW" }, Ids(e, e.ECU.Relations.IsParentOfKMatrixInPort.Children(gateway)));

            // One LPDU per slot and cycle pattern.
            IKMatrixLPDUData l = e.LPDU.Data;
            Assert.Equal(new[] { "LPDU_15_0_1", "LPDU_3_1_2" }, Ids(e, e.LPDU.TopNodes));
            Assert.Equal(new object[] { 3, 1, 2, 16u, false, "FR_STAT" }, LPDU(e, "LPDU_3_1_2"));
            Assert.Equal(new object[] { 15, 0, 1, 8u, true, "FR_DYN" }, LPDU(e, "LPDU_15_0_1"));

            // Signal instances with bit position and byte order, each tied to its signal and the receiving in-port.
            Assert.Equal(new[] { "SI_MODE_A", "SI_MODE_B", "SI_SPEED", "SI_TEMP" }, Ids(e, e.Frame.Relations.IsParentOfKMatrixSignalInstance.Children(stat)));
            Assert.Equal(new[] { "SF_A", "SF_B" }, Ids(e, e.FrameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(
                e.Frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(stat).Single())));
            Assert.Equal(new[] { "SI_TORQUE" }, Ids(e, e.Frame.Relations.IsParentOfKMatrixSignalInstance.Children(dyn)));
            Assert.Equal(new object[] { 0u, "VehicleSpeed", 16u, "IN_EM_1" }, SignalInstance(e, "SI_SPEED"));
            Assert.Equal(new object[] { 24u, "OilTemperature", 8u, "IN_EM_1" }, SignalInstance(e, "SI_TEMP"));
            Assert.Equal(new object[] { 8u, "EngineTorque", 16u, "IN_GW" }, SignalInstance(e, "SI_TORQUE"));
        }

        private static object[] LPDU(IKMatrixEntities e, string id)
        {
            IObjectBase lpdu = e.LPDU.GetEntity(id);
            IKMatrixLPDUData d = e.LPDU.Data;
            return new object[] { d.SlotId.GetValue(lpdu), d.BaseCycle.GetValue(lpdu), d.CycleRepetition.GetValue(lpdu), d.PayloadLength.GetValue(lpdu),
                d.IsDynamicFlexRayFrame.GetValue(lpdu), string.Join(",", Ids(e, e.LPDU.Relations.IsParentOfKMatrixFrame.Children(lpdu))) };
        }

        private static object[] SignalInstance(IKMatrixEntities e, string id)
        {
            IObjectBase instance = e.SignalInstance.GetEntity(id);
            Assert.Equal(EEndianessType.Motorola, e.SignalInstance.Data.Endianess.GetValue(instance));
            IObjectBase signal = e.SignalInstance.Relations.IsChildOfKMatrixSignal.Children(instance).Single();
            IObjectBase coding = e.Signal.Relations.IsParentOfKMatrixCoding.Children(signal).Single();
            return new object[] { e.SignalInstance.Data.BitPosition.GetValue(instance), e.Signal.Data.ShortName.GetValue(signal),
                e.Coding.Data.CodedBitLength.GetValue(coding), string.Join(",", Ids(e, e.SignalInstance.Relations.IsChildOfKMatrixAbstractPort.Children(instance)
                    .Where(p => e.InPort.CanHandleEntity(p)))) };
        }

        /// <summary>
        /// Checks the importer runs on what it read: each case changes one spot of the sample, and the
        /// importer must send the check's message and refuse the file.
        /// </summary>
        [Theory]
        // A static LPDU longer than twice PAYLOAD-LENGTH-STATIC (8 words = 16 bytes).
        [InlineData("<fx:BYTE-LENGTH>16</fx:BYTE-LENGTH>", "<fx:BYTE-LENGTH>18</fx:BYTE-LENGTH>",
            MessageIDList.DSMSG_IMPORT_KMATRIX_FRAMELENGTH_GREATER_THAN_CLUSTER_ERROR_UNBOUNDED, "FR_STAT")]
        // A frame longer than 254 bytes.
        [InlineData("<fx:BYTE-LENGTH>8</fx:BYTE-LENGTH>", "<fx:BYTE-LENGTH>255</fx:BYTE-LENGTH>",
            MessageIDList.GENKMATRIXIMPORTER_FIBEX12IMPORTER_FRAMEISTOODAMNBIG, "FR_DYN")]
        // The importer takes one channel per cluster.
        [InlineData("<fx:CHANNEL-REFS>", "<fx:CHANNEL-REFS><fx:CHANNEL-REF ID-REF=\"CH_B\"/>",
            MessageIDList.KEY_ERR_MORETHAN_ONE_CHANNEL_NODE_FOUND, null)]
        // A connector naming another ECU's controller.
        [InlineData("<fx:CONTROLLER-REF ID-REF=\"CC_EM\"/>", "<fx:CONTROLLER-REF ID-REF=\"CC_GW\"/>",
            MessageIDList.ECUNetworkFIBEX_ControllerNotValidForECU, "ECU_EM")]
        // CYCLE differs from the sum of its segments (400 + 300 + 100 macroticks).
        [InlineData("<flexray:CYCLE>800</flexray:CYCLE>", "<flexray:CYCLE>900</flexray:CYCLE>",
            MessageIDList.PR_CycleComputationExceedCycleDuration, null)]
        // A cycle repetition that is no power of two.
        [InlineData("<fx:CYCLE-REPETITION>2</fx:CYCLE-REPETITION>", "<fx:CYCLE-REPETITION>3</fx:CYCLE-REPETITION>",
            MessageIDList.PR_WrongCycleRepetition, "FR_STAT")]
        // The dynamic frame moved into slot 3, where it meets the static frame in every odd cycle.
        [InlineData("<fx:SLOT-ID>15</fx:SLOT-ID>", "<fx:SLOT-ID>3</fx:SLOT-ID>",
            MessageIDList.BD_SlotIDsInCollision, "FR_DYN")]
        // The signal of the last sub-frame moved to bits 56-71, past the sub-frame's end at bit 63.
        [InlineData("<fx:BIT-POSITION>48</fx:BIT-POSITION>", "<fx:BIT-POSITION>56</fx:BIT-POSITION>",
            MessageIDList.PR_Signal_In_Mux_Start_Overlap, "FR_STAT")]
        // Both multiplexed signals in sub-frame SF_B, the only and so the last one, where they overlap.
        [InlineData("<fx:SUB-FRAME-REF ID-REF=\"SF_A\"/>", "<fx:SUB-FRAME-REF ID-REF=\"SF_B\"/>",
            MessageIDList.PR_SignalsOverlapping, "FR_STAT")]
        // A static signal listed before a multiplexed one moved onto it (bits 40-47).
        [InlineData("<fx:BIT-POSITION>24</fx:BIT-POSITION>", "<fx:BIT-POSITION>40</fx:BIT-POSITION>",
            MessageIDList.PR_SignalsOverlapping, "FR_STAT")]
        public void ReadECUNetwork_RefusesAFileThatFailsACheck(string find, string replace, MessageIDList expected, string subject)
        {
            string text = File.ReadAllText(TestData.File(Sample));
            // The spot to change occurs once in the sample.
            Assert.Equal(2, text.Split(find).Length);
            string file = Path.Combine(Path.GetTempPath(), "fibex12_" + System.Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, text.Replace(find, replace));
            MessageRecorder recorder = new MessageRecorder();
            try
            {
                Assert.Throws<InvalidDataException>(() => Import(file, recorder));
            }
            finally
            {
                File.Delete(file);
            }

            Assert.Equal(expected, recorder.Messages.Last().Id);
            if (subject != null)
            {
                Assert.Contains(subject, recorder.Messages.Last().Parameters);
            }
        }
    }
}
