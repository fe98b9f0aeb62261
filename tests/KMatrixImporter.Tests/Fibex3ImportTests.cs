/*
 * Runs FIBEX 3.1 sample files through ECUNetworkFileReader and checks the model it fills in a
 * KMatrixStore and the messages it sends. Reader binds a reader to the test's store and routes
 * messages either through a SendMessage delegate to the recorder or through a given message saver.
 * Some tests copy the sample into a uniquely named temporary file with one spot edited, import it,
 * and delete the file in a finally block. Lpdu, SignalInstance and FibexId read values back by Id,
 * and Ids sorts entity Ids ordinally so that relation order does not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;
using Xunit;

namespace KMatrixImporter.Tests
{
    /// <summary>FIBEX 3.1 files imported as the host does, through ECUNetworkFileReader, CBDIAdapter and the bus-data stand-in's FIBEX reader.</summary>
    public class Fibex3ImportTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class per test, so recorder and store start empty in
        /// every test.
        /// </summary>
        private readonly MessageRecorder recorder = new MessageRecorder();
        private readonly KMatrixStore store = new KMatrixStore();

        private IKMatrixEntities E => store.Entities;

        /// <summary>
        /// Without a saver, messages go to the recorder through a SendMessage delegate. With a
        /// saver, they go to that saver instead; the refused-file test builds its saver on the
        /// recorder.
        /// </summary>
        private ECUNetworkFileReader Reader(IMessageManagerMessageSaver saver = null)
        {
            ECUNetworkFileReader reader = saver == null ? new ECUNetworkFileReader(new SendMessage(recorder.Send)) : new ECUNetworkFileReader(saver);
            // Ties the reader to this test's store, so each later ImportECUNetwork call writes
            // into that store.
            reader.SetDataStructureReference(store);
            return reader;
        }

        private string[] Ids(IEnumerable<IObjectBase> objects) => objects.Select(o => E.Element.Data.Id.GetValue(o)).OrderBy(id => id, StringComparer.Ordinal).ToArray();

        [Fact]
        public void ImportECUNetwork_Fibex31_ModelHoldsWhatTheFileSays()
        {
            string file = TestData.File("fibex31_network.xml");
            ECUNetworkFileReader reader = Reader();
            // GetFileInfo reads format, version and support level without filling the model; the
            // model is filled only by ImportECUNetwork.
            IECUNetworkFileInfo info = reader.GetFileInfo(file);
            Assert.Equal(("FIBEX", "3.1.0", EKMatrixFileSupportInfo.Complete), (info.FileFormat, info.FileVersion, info.FileSupportInfo));

            reader.ImportECUNetwork(file, false);

            // Between start and end only CBDIAdapter's hint that the multiplexed frame has no triggering type of its own.
            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.MessageID_1341, MessageIDList.Msg_867_IeoImportFileSetFinished }, recorder.Ids);
            IObjectBase root = E.Root.TopNodes.Single();
            // The root also keeps the file's revision label.
            Assert.Equal(("FIBEX", "3.1.0", "R7"), (E.Root.Data.ECUNetworkFileFormat.GetValue(root), E.Root.Data.ECUNetworkFileVersion.GetValue(root), E.Root.Data.RevisionLabel.GetValue(root)));

            // Cluster parameters (SPEED in Mbit/s) and the two channels.
            IKMatrixClusterData c = E.Cluster.Data;
            IObjectBase cluster = E.Cluster.TopNodes.Single();
            // The expected array mixes uint, int, double and string values because object equality
            // compares the boxed type too: writing 60 instead of 60u would fail even though the
            // numbers match. The expected values agree with each other: GdCycle 5000.0 equals
            // GMacroPerCycle 5000 times GdMacrotick 1.0.
            Assert.Equal(new object[] { "CL", "Backbone", 10.0, 64, "ELECTRICAL", 60u, 50u, 300u, 6u, 8u, 1.0, 0.1, 5000.0, 5000u, 200u, 62u, 87u, 4981u },
                new object[] { c.Id.GetValue(cluster), c.ShortName.GetValue(cluster), c.Speed.GetValue(cluster), c.NumberOfCycles.GetValue(cluster), c.PhysicalLayer.GetValue(cluster),
                    c.GNumberOfStaticSlots.GetValue(cluster), c.GdStaticSlot.GetValue(cluster), c.GNumberOfMinislots.GetValue(cluster), c.GdMinislot.GetValue(cluster),
                    c.GPayloadLengthStatic.GetValue(cluster), c.GdMacrotick.GetValue(cluster), c.GdBit.GetValue(cluster), c.GdCycle.GetValue(cluster),
                    c.GMacroPerCycle.GetValue(cluster), c.GdNIT.GetValue(cluster), c.GdWakeupSymbolTxLow.GetValue(cluster), c.GdCASRxLowMax.GetValue(cluster),
                    c.GOffsetCorrectionStart.GetValue(cluster) });
            Assert.Equal(new[] { "CH_A", "CH_B" }, Ids(E.Cluster.Relations.IsParentOfKMatrixChannel.Children(cluster)));
            // The channel names are nullable chars, so .Value unwraps them before the tuple
            // compare.
            Assert.Equal(('A', 'B'), (E.Channel.Data.FlexRayChannelName.GetValue(E.Channel.GetEntity("CH_A")).Value, E.Channel.Data.FlexRayChannelName.GetValue(E.Channel.GetEntity("CH_B")).Value));

            // ECUs and controllers: key slot usage, microtick or micro-per-macro, wake-up channel of the connector.
            Assert.Equal(new[] { "ECU_BR", "ECU_GW" }, Ids(E.Cluster.Relations.IsParentOfKMatrixECU.Children(cluster)));
            Assert.Equal(new[] { "CC_GW" }, Ids(E.ECU.Relations.IsParentOfKMatrixCommunicationController.Children(E.ECU.GetEntity("ECU_GW"))));
            // The gateway controller is on both channels, and the brake controller only on A.
            Assert.Equal(new[] { "CC_BR", "CC_GW" }, Ids(E.Channel.Relations.IsParentOfKMatrixCommunicationController.Children(E.Channel.GetEntity("CH_A"))));
            Assert.Equal(new[] { "CC_GW" }, Ids(E.Channel.Relations.IsParentOfKMatrixCommunicationController.Children(E.Channel.GetEntity("CH_B"))));
            IKMatrixCommunicationControllerData cc = E.CommunicationController.Data;
            IObjectBase gw = E.CommunicationController.GetEntity("CC_GW"), br = E.CommunicationController.GetEntity("CC_BR");
            // The gateway controller sets PdMicrotick 0.025, while the brake controller sets
            // PMicroPerMacroNom 40, so each controller is checked in its own array. The wake-up
            // channel "A" comes from the connector.
            Assert.Equal(new object[] { "GatewayCC", 5u, true, true, 0.025, 32u, 401202u, 14u, 12u, "A" },
                new object[] { cc.ShortName.GetValue(gw), cc.PKeySlotId.GetValue(gw), cc.PKeySlotUsedForStartup.GetValue(gw), cc.PKeySlotUsedForSync.GetValue(gw),
                    cc.PdMicrotick.GetValue(gw), cc.PPayloadLengthDynMax.GetValue(gw), cc.PdListenTimeout.GetValue(gw), cc.PMicroInitialOffsetA.GetValue(gw),
                    cc.PMicroInitialOffsetB.GetValue(gw), cc.PWakeupChannel.GetValue(gw) });
            Assert.Equal(new object[] { "BrakeCC", 10u, false, true, 40u, 10u },
                new object[] { cc.ShortName.GetValue(br), cc.PKeySlotId.GetValue(br), cc.PKeySlotUsedForStartup.GetValue(br), cc.PKeySlotUsedForSync.GetValue(br),
                    cc.PMicroPerMacroNom.GetValue(br), cc.PDelayCompensationB.GetValue(br) });

            // LPDUs: the engine frame on both channels is one LPDU; slot 100 is in the dynamic segment.
            Assert.Equal(new[] { "FR_DIAG_100_0_2", "FR_ENGINE_5_0_1", "FR_MUX_10_1_4" }, Ids(E.LPDU.TopNodes));
            // LPDU Ids are the frame Id followed by slot, base cycle and repetition. Slot 100 lies
            // in the dynamic segment, so IsDynamicFlexRayFrame is true only for the diagnostic
            // frame.
            Assert.Equal(new object[] { "EngineFrame", 5, 0, 1, 16u, false }, Lpdu("FR_ENGINE_5_0_1"));
            Assert.Equal(new object[] { "MuxFrame", 10, 1, 4, 16u, false }, Lpdu("FR_MUX_10_1_4"));
            Assert.Equal(new object[] { "DiagFrame", 100, 0, 2, 8u, true }, Lpdu("FR_DIAG_100_0_2"));
            // The engine frame sent on both channels is a single LPDU with one out port per
            // channel.
            Assert.Equal(new[] { "OP_GW_A", "OP_GW_B" }, Ids(E.LPDU.Relations.IsChildOfKMatrixOutPort.Children(E.LPDU.GetEntity("FR_ENGINE_5_0_1"))));

            // PDUs with length, key slot flags and PDU timings (cyclic on A, event-controlled debounce).
            IKMatrixFrameData f = E.Frame.Data;
            // Frame entities here are PDUs, named after the PDU with the same slot, base cycle and
            // repetition suffix as their LPDU.
            IObjectBase engine = E.Frame.GetEntity("PDU_ENGINE_5_0_1"), diag = E.Frame.GetEntity("PDU_DIAG_100_0_2");
            // Channel A's PDU triggering id goes into FrameTriggeringId, and channel B's into
            // FrameTriggeringIdCh2.
            Assert.Equal(new object[] { "EngineData", 8, true, true, 0.005, "PT_ENGINE_A", "PT_ENGINE_B" },
                new object[] { f.ShortName.GetValue(engine), f.PayloadLength.GetValue(engine), f.IsStartUpFrame.GetValue(engine), f.IsSyncFrame.GetValue(engine),
                    f.RepeatingTimeRange.GetValue(engine), f.FrameTriggeringId.GetValue(engine), f.FrameTriggeringIdCh2.GetValue(engine) });
            Assert.Equal(new object[] { "DiagData", 4, 0.02 }, new object[] { f.ShortName.GetValue(diag), f.PayloadLength.GetValue(diag), f.DebounceTimeRange.GetValue(diag) });
            Assert.Equal(new[] { "PDU_ENGINE_5_0_1" }, Ids(E.LPDU.Relations.IsParentOfKMatrixFrame.Children(E.LPDU.GetEntity("FR_ENGINE_5_0_1"))));

            // The multiplexed PDU: switch, dynamic and static segment, switched PDUs with their codes and the static PDU.
            IObjectBase mux = E.Frame.Relations.IsParentOfKMatrixFrameMultiplexer.Children(E.Frame.GetEntity("PDU_MUX_10_1_4")).Single();
            IKMatrixFrameMultiplexerData m = E.FrameMultiplexer.Data;
            // The segments follow one another: the 8-bit switch at bit 0, then the dynamic segment
            // from bit 8 for 32 bits up to bit 40, then the static segment from bit 40 for 16 bits
            // up to bit 56. Position and length lists are comma-joined.
            Assert.Equal(new object[] { "SW_MUX", 0u, 8, "8", "32", "40", "16" },
                new object[] { m.FibexId.GetValue(mux), m.BitPosition.GetValue(mux), m.Length.GetValue(mux), string.Join(",", m.DynamicSegmentBitPositions.GetValue(mux)),
                    string.Join(",", m.DynamicSegmentLengths.GetValue(mux)), string.Join(",", m.StaticSegmentBitPositions.GetValue(mux)), string.Join(",", m.StaticSegmentLengths.GetValue(mux)) });
            IKMatrixSubFrameData s = E.SubFrame.Data;
            // Each sub-frame becomes "FibexId:SubPDUType:SwitchCode:Length:instances", with
            // instances mapped to their FIBEX ids. The static part has no switch code, which
            // leaves "::". The list is sorted after it is built.
            Assert.Equal(new[] { "PDU_M1:SubPDU:1:32:SI_TEMP", "PDU_M2:SubPDU:2:32:SI_PRESS", "PDU_MS:STATIC::16:SI_STATUS" },
                E.FrameMultiplexer.Relations.IsParentOfKMatrixSubFrame.Children(mux).Select(sub => string.Join(":", s.FibexId.GetValue(sub), s.SubPDUType.GetValue(sub),
                    s.SwitchCode.GetValue(sub), s.Length.GetValue(sub), string.Join(",", Ids(E.SubFrame.Relations.IsParentOfKMatrixSignalInstance.Children(sub)).Select(FibexId))))
                    .OrderBy(x => x, StringComparer.Ordinal).ToArray());

            // Signal instances with bit position, byte order and update bit, their signals and codings.
            Assert.Equal(new[] { "SI_RPM_5_0_1", "SI_SPEED_5_0_1" }, Ids(E.Frame.Relations.IsParentOfKMatrixSignalInstance.Children(engine)));
            // UpdateBitPosition is a short, so 63 and -1 are cast to short to compare equal as
            // objects. A value of -1 means no update bit.
            Assert.Equal(new object[] { 0u, EEndianessType.LittleEndian, (short)63, "VehicleSpeed", "COD_SPEED" }, SignalInstance("SI_SPEED_5_0_1"));
            Assert.Equal(new object[] { 16u, EEndianessType.LittleEndian, (short)-1, "EngineSpeed", "COD_U16" }, SignalInstance("SI_RPM_5_0_1"));
            Assert.Equal(new object[] { 8u, EEndianessType.LittleEndian, (short)-1, "ErrorCount", "COD_U8" }, SignalInstance("SI_ERR_100_0_2"));
            IKMatrixCodingData k = E.Coding.Data;
            IObjectBase speed = E.Coding.GetEntity("COD_SPEED");
            // N0, N1 and PhysicalMaxValue are strings. The 16-bit speed coding is UInt16 with a
            // linear conversion.
            Assert.Equal(new object[] { 16u, EDataTypes.UInt16, ECodedToPhysConversionType.Linear, "0", "0.01", "km/h", "320" },
                new object[] { k.CodedBitLength.GetValue(speed), k.CodedDataType.GetValue(speed), k.CodedToPhysConversionType.GetValue(speed),
                    k.N0.GetValue(speed), k.N1.GetValue(speed), k.UnitDisplayName.GetValue(speed), k.PhysicalMaxValue.GetValue(speed) });
            IObjectBase raw8 = E.Coding.GetEntity("COD_U8");
            // The 8-bit raw coding is UByte with an Identical conversion, so no scaling is
            // applied.
            Assert.Equal(new object[] { 8u, EDataTypes.UByte, ECodedToPhysConversionType.Identical },
                new object[] { k.CodedBitLength.GetValue(raw8), k.CodedDataType.GetValue(raw8), k.CodedToPhysConversionType.GetValue(raw8) });

            // Ports get what the file includes: a complete PDU, a complete frame, or only the listed signal instance.
            Assert.Equal(new[] { "SI_RPM_5_0_1", "SI_SPEED_5_0_1" }, Ids(E.AbstractPort.Relations.IsParentOfKMatrixSignalInstance.Children(E.InPort.GetEntity("IP_BR_ENGINE"))));
            // OP_BR_MUX also sends SI_ERR, while IP_GW_MUX receives only the four others, so a
            // port's instances come from what the file includes for it.
            Assert.Equal(new[] { "SI_DIAG_100_0_2", "SI_ERR_100_0_2", "SI_PRESS_10_1_4", "SI_STATUS_10_1_4", "SI_TEMP_10_1_4" },
                Ids(E.AbstractPort.Relations.IsParentOfKMatrixSignalInstance.Children(E.OutPort.GetEntity("OP_BR_MUX"))));
            Assert.Equal(new[] { "SI_DIAG_100_0_2", "SI_PRESS_10_1_4", "SI_STATUS_10_1_4", "SI_TEMP_10_1_4" },
                Ids(E.AbstractPort.Relations.IsParentOfKMatrixSignalInstance.Children(E.InPort.GetEntity("IP_GW_MUX"))));
        }

        /// <summary>The multiplexed PDU scheduled in cycles 1/4 and 3/4: both schedules are frames of that PDU, joined into one frame for cycles 1/2.</summary>
        [Fact]
        public void ImportECUNetwork_MultiplexedPduInTwoSchedules_IsOneFrameOfThatPdu()
        {
            // The timing string ends with the closing tag, so appending an opening tag plus a copy
            // adds a second timing right after the first. Replacing ">1<" changes only BASE-CYCLE,
            // because ">10<" and ">4<" do not match, which yields base cycle 3.
            const string timing = "<fx:SLOT-ID>10</fx:SLOT-ID><fx:BASE-CYCLE>1</fx:BASE-CYCLE><fx:CYCLE-REPETITION>4</fx:CYCLE-REPETITION></fx:ABSOLUTELY-SCHEDULED-TIMING>";
            // A unique temporary name keeps parallel runs from sharing a file.
            string file = Path.Combine(Path.GetTempPath(), "fibex31_" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, File.ReadAllText(TestData.File("fibex31_network.xml"))
                .Replace(timing, timing + "<fx:ABSOLUTELY-SCHEDULED-TIMING>" + timing.Replace(">1<", ">3<")));
            try
            {
                Reader().ImportECUNetwork(file, false);
            }
            finally
            {
                // The file is deleted even when the import throws.
                File.Delete(file);
            }

            // Cycles 1, 5, 9 and so on together with cycles 3, 7, 11 and so on make up every odd
            // cycle, which is base cycle 1 with repetition 2. Hence the frame Id PDU_MUX_10_1_2.
            IObjectBase frame = E.Frame.GetEntity("PDU_MUX_10_1_2");
            Assert.Equal("PDU_MUX", E.Frame.Data.FibexId.GetValue(frame));
            // The two LPDUs keep their own schedules, and both hold that one frame.
            Assert.Equal(new[] { "FR_MUX_10_1_4", "FR_MUX_10_3_4" }, Ids(E.Frame.Relations.IsChildOfKMatrixLPDU.Children(frame)));
        }

        /// <summary>The engine PDU in cycles 0/2 and 1/2 on channel A and in the four cycles of repetition 4 on B: each channel merges to 0/1, into a frame with an id of its own.</summary>
        [Fact]
        public void ImportECUNetwork_PduMergedToTheSameCyclesOnBothChannels_KeepsEveryIdUnique()
        {
            string Timing(int baseCycle, int repetition) => "<fx:ABSOLUTELY-SCHEDULED-TIMING><fx:SLOT-ID>5</fx:SLOT-ID><fx:BASE-CYCLE>" + baseCycle
                + "</fx:BASE-CYCLE><fx:CYCLE-REPETITION>" + repetition + "</fx:CYCLE-REPETITION></fx:ABSOLUTELY-SCHEDULED-TIMING>";
            string text = File.ReadAllText(TestData.File("fibex31_network.xml"));
            // LastIndexOf picks the last engine timing in the file, which the test treats as
            // channel B's. It is swapped for 0/4 to 3/4 before Replace runs, so the later Replace
            // only hits the remaining 0/1 timing on channel A.
            int channelB = text.LastIndexOf(Timing(0, 1));
            text = text.Substring(0, channelB) + Timing(0, 4) + Timing(1, 4) + Timing(2, 4) + Timing(3, 4) + text.Substring(channelB + Timing(0, 1).Length);
            string file = Path.Combine(Path.GetTempPath(), "fibex31_" + Guid.NewGuid().ToString("N") + ".xml");
            // Channel A gets 0/2 and 1/2 in place of 0/1. Each channel then merges back to 0/1,
            // because 0/2 plus 1/2 covers every cycle, and so do the four cycles of repetition 4.
            File.WriteAllText(file, text.Replace(Timing(0, 1), Timing(0, 2) + Timing(1, 2)));
            try
            {
                Reader().ImportECUNetwork(file, false);
            }
            finally
            {
                File.Delete(file);
            }

            Assert.True(E.Frame.ContainsEntity("PDU_ENGINE_5_0_1"));
            // The PDU ends up as two frames with identical cycles, one per channel, and these must
            // still get different Ids.
            Assert.Equal(2, E.Frame.TopNodes.Count(f => E.Frame.Data.FibexId.GetValue(f) == "PDU_ENGINE"));
            // A sequence equals its Distinct() only when no Id occurs twice.
            Assert.Equal(Ids(E.Frame.TopNodes).Distinct(), Ids(E.Frame.TopNodes));
            Assert.Equal(Ids(E.SignalInstance.TopNodes).Distinct(), Ids(E.SignalInstance.TopNodes));
        }

        [Fact]
        public void ImportECUNetwork_FrameReferenceToNowhere_IsReportedAndRefused()
        {
            // The recorder still sees the id-based messages, and saver.Numbered is read later for
            // the reader's numbered message.
            MessageSaver saver = new MessageSaver(recorder);
            ECUNetworkFileReader reader = Reader(saver);
            // A first, valid import fills the model, so the later checks show that the refused
            // import clears this earlier content.
            reader.ImportECUNetwork(TestData.File("fibex31_network.xml"), false);
            // Clearing drops the first import's messages, leaving only those of the refused
            // import.
            recorder.Messages.Clear();

            Assert.Throws<ApplicationException>(() => reader.ImportECUNetwork(TestData.File("fibex31_dangling_frame_ref.xml"), false));

            // The reader's message names the triggering and the reference; the file is then refused and the model cleared.
            Assert.Equal((312, MessagePriority.High, "FRAME-TRIGGERING FT_LOST FRAME-REF FR_MISSING"), saver.Numbered.Single());
            // The file is refused with the importer's no-valid-file message and then the cancel
            // message.
            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.LoadKMFibFile_NoCBDIImporter_NoValidFile, MessageIDList.Msg_931_IeoImportFileCancelled },
                recorder.Ids);
            // Nothing from the first import remains: root, cluster and LPDU sets are all empty.
            Assert.Empty(E.Root.TopNodes.Concat(E.Cluster.TopNodes).Concat(E.LPDU.TopNodes));
        }

        [Fact]
        public void ImportECUNetwork_InvalidValueThatDoesNotFitItsCoding_IsWarnedAndLosesItsCorrectness()
        {
            Reader().ImportECUNetwork(TestData.File("fibex31_invalid_values.xml"), false);

            // CBDIAdapter's FIBEX post check: 300 does not fit the 8 bit coding; the warning names the coding and its signal.
            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.INVALIDVALUECORRECTNESS, MessageIDList.Msg_867_IeoImportFileSetFinished }, recorder.Ids);
            // The warning's priority is prepended to its parameters, which are the coding and then
            // its signal.
            Assert.Equal(new object[] { MessagePriority.Warning, "COD_ERR", "ErrorCount" }, recorder.Messages[1].Parameters.Prepend(recorder.Messages[1].Priority));
            // 255 fits and becomes the calculated coded invalid value; 300 gets none and loses the correctness flag.
            IKMatrixCodingData k = E.Coding.Data;
            IObjectBase ok = E.Coding.GetEntity("COD_TEMP"), bad = E.Coding.GetEntity("COD_ERR");
            // 255 fits an 8-bit coding, whose top value is 255. 300 does not fit, so it gets no
            // calculated coded invalid value and its correctness flag turns false.
            Assert.Equal(new object[] { "255", true, "255", "300", false, null },
                new object[] { k.PhysInvalidValue.GetValue(ok), k.InvalidValueCorrectness.GetValue(ok), k.CalculatedCodedInvalidValue.GetValue(ok),
                    k.PhysInvalidValue.GetValue(bad), k.InvalidValueCorrectness.GetValue(bad), k.CalculatedCodedInvalidValue.GetValue(bad) });
            // Linear codings: the float coding keeps the unrounded 2.5, the integer one rounds it to 2.
            IObjectBase real = E.Coding.GetEntity("COD_FLOAT"), whole = E.Coding.GetEntity("COD_INT");
            // The float coding yields a double (2.5) and the integer coding a decimal (2m). The
            // types must match for object equality, so each literal is written in its own type.
            Assert.Equal(new object[] { true, 2.5, true, 2m }, new object[] { k.InvalidValueCorrectness.GetValue(real), k.CalculatedCodedInvalidValue.GetValue(real),
                k.InvalidValueCorrectness.GetValue(whole), k.CalculatedCodedInvalidValue.GetValue(whole) });
            // All signals stay in the model.
            Assert.Equal(new[] { "SI_ERR_5_0_1", "SI_FLOAT_5_0_1", "SI_INT_5_0_1", "SI_TEMP_5_0_1" }, Ids(E.SignalInstance.TopNodes));
        }

        private object[] Lpdu(string id)
        {
            IObjectBase lpdu = E.LPDU.GetEntity(id);
            IKMatrixLPDUData l = E.LPDU.Data;
            // Returns short name, slot, base cycle, repetition, payload length and dynamic flag,
            // in the order the expected arrays use.
            return new object[] { l.ShortName.GetValue(lpdu), l.SlotId.GetValue(lpdu), l.BaseCycle.GetValue(lpdu), l.CycleRepetition.GetValue(lpdu),
                l.PayloadLength.GetValue(lpdu), l.IsDynamicFlexRayFrame.GetValue(lpdu) };
        }

        private object[] SignalInstance(string id)
        {
            IObjectBase instance = E.SignalInstance.GetEntity(id);
            IObjectBase signal = E.SignalInstance.Relations.IsChildOfKMatrixSignal.Children(instance).Single();
            IKMatrixSignalInstanceData i = E.SignalInstance.Data;
            // Single() requires exactly one signal for the instance and exactly one coding for
            // that signal.
            return new object[] { i.BitPosition.GetValue(instance), i.Endianess.GetValue(instance), i.UpdateBitPosition.GetValue(instance),
                E.Signal.Data.ShortName.GetValue(signal), Ids(E.Signal.Relations.IsParentOfKMatrixCoding.Children(signal)).Single() };
        }

        /// <summary>
        /// Maps a signal instance Id to its FIBEX id, for the sub-frame strings.
        /// </summary>
        private string FibexId(string id) => E.SignalInstance.Data.FibexId.GetValue(E.SignalInstance.GetEntity(id));
    }
}
