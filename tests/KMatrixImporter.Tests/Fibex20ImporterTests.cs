/*
 * Imports FIBEX 2.0 and FIBEX+ 1.4 sample files into a KMatrixStore and checks both the model the
 * importer builds and the messages it sends. xUnit creates a new instance of the class for each
 * test, so every test starts with an empty recorder and store, and Import hands both to
 * TestData.Import. The helpers Lpdu, SignalInstance, Timings and Port flatten an entity's values
 * and relations into one string, so a single Assert.Equal shows every difference at once. Ids maps
 * entities to their Id values in ordinal order, which keeps the assertions independent of relation
 * order.
 */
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
    /// <summary>
    /// FIBEX 2.0 and FIBEX+ 1.4 files imported through ECUNetworkFileReader.
    /// The sample files are described at their top.
    /// </summary>
    public class Fibex20ImporterTests
    {
        /// <summary>
        /// Collects each message the import sends, in order. The tests compare the whole Ids
        /// sequence, so any extra or missing message fails them.
        /// </summary>
        private readonly MessageRecorder recorder = new MessageRecorder();
        private readonly KMatrixStore store = new KMatrixStore();

        /// <summary>
        /// Shortcut to the store's entity sets. It only holds content after Import has filled the
        /// store.
        /// </summary>
        private IKMatrixEntities E => store.Entities;

        /// <summary>
        /// acceptPDUFormatsOnly is passed on unchanged. With true, a file that is not PDU based is
        /// refused, as the first Refused_WithItsMessage case shows.
        /// </summary>
        private void Import(string name, bool acceptPDUFormatsOnly) => TestData.Import(TestData.File(name), store, recorder, acceptPDUFormatsOnly);

        /// <summary>
        /// Ordinal order compares character codes, so "LPDU_12_1_4" sorts before "LPDU_1_0_1": the
        /// strings agree up to "LPDU_1", then '2' (0x32) comes before '_' (0x5F). The expected
        /// arrays are written in this order.
        /// </summary>
        private string[] Ids(IEnumerable<IObjectBase> objects) =>
            objects.Select(o => E.Element.Data.Id.GetValue(o)).OrderBy(id => id, System.StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Looks an entity up through the Element set, so frames, ports, ECUs, clusters and signals
        /// are all found by Id the same way.
        /// </summary>
        private IObjectBase Get(string id) => E.Element.GetEntity(id);

        /// <summary>Slot, base cycle, repetition, payload length and segment of an LPDU, and its frames.</summary>
        private string Lpdu(string id)
        {
            IObjectBase lpdu = E.LPDU.GetEntity(id);
            IKMatrixLPDUData d = E.LPDU.Data;
            // Builds "slot base/repetition length static|dynamic frames", for example "1 0/1 4
            // static FR1_1_0_1". The == true test maps both false and null to " static ", and the
            // frame Ids are sorted and comma-joined.
            return d.SlotId.GetValue(lpdu) + " " + d.BaseCycle.GetValue(lpdu) + "/" + d.CycleRepetition.GetValue(lpdu) + " " + d.PayloadLength.GetValue(lpdu)
                + (d.IsDynamicFlexRayFrame.GetValue(lpdu) == true ? " dynamic " : " static ") + string.Join(",", Ids(E.LPDU.Relations.IsParentOfKMatrixFrame.Children(lpdu)));
        }

        /// <summary>Bit position, byte order, signal, frame and update bit of a signal instance.</summary>
        private string SignalInstance(string id)
        {
            IObjectBase si = E.SignalInstance.GetEntity(id);
            IKMatrixSignalInstanceData d = E.SignalInstance.Data;
            // Concatenating a null update bit adds nothing, so "update " with nothing after it
            // means no update bit, while a stored -1 prints as "update -1". Single() fails the
            // test if the instance hangs under more than one signal or frame.
            return d.BitPosition.GetValue(si) + " " + d.Endianess.GetValue(si) + " " + Ids(E.SignalInstance.Relations.IsChildOfKMatrixSignal.Children(si)).Single()
                + " in " + Ids(E.SignalInstance.Relations.IsChildOfKMatrixFrame.Children(si)).Single() + " update " + d.UpdateBitPosition.GetValue(si);
        }

        /// <summary>Base cycle, repetition, PDU position and PDU update bit of a frame's timings.</summary>
        private string[] Timings(string frameId) =>
            E.Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(Get(frameId)).Select(t =>
                E.AbsolutelyScheduledTiming.Data.BaseCycle.GetValue(t) + "/" + E.AbsolutelyScheduledTiming.Data.CycleRepetition.GetValue(t)
                + " " + E.AbsolutelyScheduledTiming.Data.PDUPosition.GetValue(t) + " " + E.AbsolutelyScheduledTiming.Data.PDUUpdateBitPosition.GetValue(t)).ToArray();

        /// <summary>The ECU, channel and controller a port hangs under, then its frames and signal instances.</summary>
        private string Port(string id)
        {
            IObjectBase port = Get(id);
            IKMatrixAbstractPortRelations r = E.AbstractPort.Relations;
            // The ECU part scans all top ECUs for those whose in or out ports include this port
            // and space-joins their Ids, so a port under two ECUs would show both. Channel and
            // controller must be exactly one each. Frames and signal instances follow, each
            // comma-joined after " | ".
            return string.Join(" ", Ids(E.ECU.TopNodes.Where(ecu => E.ECU.Relations.IsParentOfKMatrixInPort.Children(ecu).Concat(E.ECU.Relations.IsParentOfKMatrixOutPort.Children(ecu)).Contains(port))))
                + " " + Ids(r.IsChildOfKMatrixChannel.Children(port)).Single() + " " + Ids(r.IsChildOfKMatrixCommunicationController.Children(port)).Single()
                + " | " + string.Join(",", Ids(r.IsParentOfKMatrixFrame.Children(port))) + " | " + string.Join(",", Ids(r.IsParentOfKMatrixSignalInstance.Children(port)));
        }

        [Fact]
        public void Fibex201_NetworkFramesLPDUsSignalInstancesAndPortsComeOutAsTheFileSays()
        {
            Import("fibex20_network.xml", false);

            // Only the start and finish messages appear, so importing this file sends no warning
            // in between.
            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.Msg_867_IeoImportFileSetFinished }, recorder.Ids);
            IObjectBase root = E.Root.TopNodes.Single();
            // The PDU flag is a bool and prints as "False"; the string joins format, version and
            // that flag.
            Assert.Equal("FIBEX 2.0.1 False", E.Root.Data.ECUNetworkFileFormat.GetValue(root) + " " + E.Root.Data.ECUNetworkFileVersion.GetValue(root) + " " + E.Root.Data.ECUNetworkFileIsPDUBased.GetValue(root));

            // FR1 is triggered on A (cyclic 5 ms +-10 %) and on B (cyclic 10 ms), FR2 only on A (event, debounce 20 ms).
            Assert.Equal(new[] { "FR1_1_0_1", "FR2_12_1_4" }, Ids(E.Frame.TopNodes));
            IKMatrixFrameData f = E.Frame.Data;
            IObjectBase fr1 = Get("FR1_1_0_1");
            // Timings prints base/repetition, PDU position and PDU update bit. "0/1  " ends in two
            // spaces because both PDU values print empty for this frame, which is not PDU based.
            Assert.Equal(new object[] { "FR1", 1, 4, EFrameContentType.Application, new[] { "0/1  " } },
                new object[] { f.FibexId.GetValue(fr1), f.SlotId.GetValue(fr1), f.PayloadLength.GetValue(fr1), f.FrameContentType.GetValue(fr1), Timings("FR1_1_0_1") });
            // Channel A's triggering lands in the plain fields and channel B's in the Ch2 fields,
            // and FR1 has a triggering of its own on each.
            Assert.Equal(new object[] { EFrameTriggeringType.Static, "FT_A1", 0.005, 10.0, EFrameTriggeringType.Static, "FT_B1", 0.01 },
                new object[] { f.FrameTriggeringType.GetValue(fr1), f.FrameTriggeringId.GetValue(fr1), f.RepeatingTimeRange.GetValue(fr1), f.RepeatingTimeRangeToleranceRelative.GetValue(fr1),
                               f.FrameTriggeringTypeCh2.GetValue(fr1), f.FrameTriggeringIdCh2.GetValue(fr1), f.RepeatingTimeRangeCh2.GetValue(fr1) });
            // A 10 % tolerance around 0.005 gives 0.005 - 0.0005 = 0.0045 and 0.005 + 0.0005 =
            // 0.0055. Both bounds are compared to 12 decimal places because the computed doubles
            // need not be exact.
            Assert.Equal(0.0045, f.RepeatingTimeRangeToleranceMinValue.GetValue(fr1).Value, 12);
            Assert.Equal(0.0055, f.RepeatingTimeRangeToleranceMaxValue.GetValue(fr1).Value, 12);
            IObjectBase fr2 = Get("FR2_12_1_4");
            // FR2 is triggered only on channel A, so its channel B triggering type reads
            // NotTransmitted.
            Assert.Equal(new object[] { 12, 8, new[] { "1/4  " }, EFrameTriggeringType.Dynamic, "FT_A2", 0.02, EFrameTriggeringType.NotTransmitted },
                new object[] { f.SlotId.GetValue(fr2), f.PayloadLength.GetValue(fr2), Timings("FR2_12_1_4"), f.FrameTriggeringType.GetValue(fr2), f.FrameTriggeringId.GetValue(fr2),
                               f.DebounceTimeRange.GetValue(fr2), f.FrameTriggeringTypeCh2.GetValue(fr2) });

            // LPDU Ids follow LPDU_slot_baseCycle_repetition and are listed in ordinal order.
            Assert.Equal(new[] { "LPDU_12_1_4", "LPDU_1_0_1" }, Ids(E.LPDU.TopNodes));
            Assert.Equal("1 0/1 4 static FR1_1_0_1", Lpdu("LPDU_1_0_1"));
            Assert.Equal("12 1/4 8 dynamic FR2_12_1_4", Lpdu("LPDU_12_1_4"));

            // The group instance sits at bit 16 of FR2, its signals at 0 and 8 within the group.
            Assert.Equal(new[] { "SI_G_12_1_4_S_WL_G1", "SI_G_12_1_4_S_WR_G1", "SI_V_1_0_1_S_V" }, Ids(E.SignalInstance.TopNodes));
            // Signal instances of a group add the group's bit 16 to their own offset: WheelLeft at
            // 0 gives 16, and WheelRight at 8 gives 24. None of them has an update bit.
            Assert.Equal("0 " + EEndianessType.INTEL + " S_V in FR1_1_0_1 update ", SignalInstance("SI_V_1_0_1_S_V"));
            Assert.Equal("16 " + EEndianessType.INTEL + " S_WL in FR2_12_1_4 update ", SignalInstance("SI_G_12_1_4_S_WL_G1"));
            Assert.Equal("24 " + EEndianessType.INTEL + " S_WR in FR2_12_1_4 update ", SignalInstance("SI_G_12_1_4_S_WR_G1"));

            // Connectors link ECUs, controllers, channels and ports.
            Assert.Equal(new[] { "E1", "E2" }, Ids(E.Cluster.Relations.IsParentOfKMatrixECU.Children(Get("CL1"))));
            // Both controllers appear on both channels.
            Assert.Equal(new[] { "CC1", "CC2" }, Ids(E.Channel.Relations.IsParentOfKMatrixCommunicationController.Children(Get("CH_A"))));
            Assert.Equal(new[] { "CC1", "CC2" }, Ids(E.Channel.Relations.IsParentOfKMatrixCommunicationController.Children(Get("CH_B"))));
            // Only CN1 carries WAKE-UP-CHANNEL; CC2 gets all its channels from CalculateMissingParameter.
            Assert.Equal("A", E.CommunicationController.Data.PWakeupChannel.GetValue(Get("CC1")));

            // One port per connector and direction, named after its first port; the CAN connector adds nothing.
            Assert.Equal(new[] { "IP1", "IP3", "OP1", "OP4" }, Ids(E.AbstractPort.TopNodes));
            // The out port of E1 on channel A carries both frames and all three signal instances.
            Assert.Equal("E1 CH_A CC1 | FR1_1_0_1,FR2_12_1_4 | SI_G_12_1_4_S_WL_G1,SI_G_12_1_4_S_WR_G1,SI_V_1_0_1_S_V", Port("OP1"));
            // The gateway's controller sends on both channels, one out port each.
            Assert.Equal("E1 CH_B CC1 | FR1_1_0_1 | SI_V_1_0_1_S_V", Port("OP4"));
            // IP3 on channel B receives only FR1, the only frame triggered on B.
            Assert.Equal("E2 CH_B CC2 | FR1_1_0_1 | SI_V_1_0_1_S_V", Port("IP3"));
            // IP2's function input port receives only WheelRight of the group.
            Assert.Equal("E2 CH_A CC2 | FR1_1_0_1,FR2_12_1_4 | SI_G_12_1_4_S_WR_G1,SI_V_1_0_1_S_V", Port("IP1"));

            IObjectBase gateway = Get("E1");
            Assert.Equal(1801, E.ECU.Data.ResponseAddress.GetValue(gateway));
            // ResponseAddress and the two diagnostic addresses are checked as the file gives them.
            // The addresses are compared in relation order, since nothing sorts them here.
            Assert.Equal(new[] { "1793 Physical", "2015 Functional" },
                E.ECU.Relations.IsParentOfKMatrixECUDiagnosticAddress.Children(gateway).Select(a =>
                    E.ECUDiagnosticAddress.Data.DiagnosticAddress.GetValue(a) + " " + E.ECUDiagnosticAddress.Data.DiagnosticAddressType.GetValue(a)));
        }

        [Fact]
        public void FibexPlus14_ExtensionsLandInTheModelAndTimingsAreSplitPerBaseCycleAndRepetition()
        {
            // With acceptPDUFormatsOnly true this file is accepted because it is PDU based, as the
            // "True" in the root check confirms.
            Import("fibex20_plus14.xml", true);

            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.Msg_867_IeoImportFileSetFinished }, recorder.Ids);
            IObjectBase root = E.Root.TopNodes.Single();
            Assert.Equal("FIBEX+ 1.4 True", E.Root.Data.ECUNetworkFileFormat.GetValue(root) + " " + E.Root.Data.ECUNetworkFileVersion.GetValue(root) + " " + E.Root.Data.ECUNetworkFileIsPDUBased.GetValue(root));

            // PDU1 (slot 3) is one frame per schedule, each with its own timing, PDU position and update bit.
            Assert.Equal(new[] { "PDU1_3_0_2", "PDU1_3_1_4", "PDU2_3_0_1" }, Ids(E.Frame.TopNodes));
            // PDU1 scheduled in 0/2 and in 1/4 gives two frames. Each timing string reads
            // "base/repetition PDU-position update-bit", so PDU1 sits at position 0 with update
            // bit 16 or 18, and PDU2 at position 3 with update bit 17.
            Assert.Equal(new[] { "0/2 0 16" }, Timings("PDU1_3_0_2"));
            Assert.Equal(new[] { "1/4 0 18" }, Timings("PDU1_3_1_4"));
            Assert.Equal(new[] { "0/1 3 17" }, Timings("PDU2_3_0_1"));
            // The frame carries its schedule's base cycle and repetition together with the
            // repeating time range of its triggering.
            Assert.Equal(new object[] { 1, 4, 0.002, EFrameTriggeringType.Static },
                new object[] { E.Frame.Data.BaseCycle.GetValue(Get("PDU1_3_1_4")), E.Frame.Data.CycleRepetition.GetValue(Get("PDU1_3_1_4")),
                               E.Frame.Data.RepeatingTimeRange.GetValue(Get("PDU1_3_1_4")), E.Frame.Data.FrameTriggeringType.GetValue(Get("PDU1_3_1_4")) });

            Assert.Equal(new[] { "SI_A_3_S_A_0_2", "SI_A_3_S_A_1_4", "SI_B_3_S_B_0_1" }, Ids(E.SignalInstance.TopNodes));
            // There is one instance of S_A per PDU1 frame, and each instance Id ends in that
            // frame's base cycle and repetition. Both instances keep update bit 15.
            Assert.Equal("0 " + EEndianessType.INTEL + " S_A in PDU1_3_0_2 update 15", SignalInstance("SI_A_3_S_A_0_2"));
            Assert.Equal("0 " + EEndianessType.INTEL + " S_A in PDU1_3_1_4 update 15", SignalInstance("SI_A_3_S_A_1_4"));
            Assert.Equal("0 " + EEndianessType.INTEL + " S_B in PDU2_3_0_1 update ", SignalInstance("SI_B_3_S_B_0_1"));
            // Clamp15Off is a string; S_B has no value and reads null.
            Assert.Equal(new[] { "500", null }, new[] { E.Signal.Data.Clamp15Off.GetValue(Get("S_A")), E.Signal.Data.Clamp15Off.GetValue(Get("S_B")) });
            Assert.Equal(new bool?[] { true, false }, new[] { E.CommunicationController.Data.IsLeadingColdStarter.GetValue(Get("CC1")), E.CommunicationController.Data.IsLeadingColdStarter.GetValue(Get("CC2")) });

            // Each LPDU reaches to the end of PDU2 (bytes 3-4).
            Assert.Equal(new[] { "LPDU_3_0_2", "LPDU_3_1_4", "LPDU_3_3_4" }, Ids(E.LPDU.TopNodes));
            // PDU2 occupies bytes 3 and 4, so each LPDU is 5 bytes long. With repetition 4, PDU1's
            // 0/2 covers cycles 0 and 2 and its 1/4 covers cycle 1, while PDU2 (0/1) is in every
            // cycle. That leaves cycle 3 of 4 with PDU2 alone, which becomes LPDU_3_3_4.
            Assert.Equal("3 0/2 5 static PDU1_3_0_2,PDU2_3_0_1", Lpdu("LPDU_3_0_2"));
            Assert.Equal("3 1/4 5 static PDU1_3_1_4,PDU2_3_0_1", Lpdu("LPDU_3_1_4"));
            Assert.Equal("3 3/4 5 static PDU2_3_0_1", Lpdu("LPDU_3_3_4"));

            Assert.Equal("E1 CH_A CC1 | PDU1_3_0_2,PDU1_3_1_4,PDU2_3_0_1 | SI_A_3_S_A_0_2,SI_A_3_S_A_1_4,SI_B_3_S_B_0_1", Port("OP1"));
            // IP1 receives only the PDU1 frames and their instances, not PDU2.
            Assert.Equal("E2 CH_A CC2 | PDU1_3_0_2,PDU1_3_1_4 | SI_A_3_S_A_0_2,SI_A_3_S_A_1_4", Port("IP1"));
        }

        /// <summary>
        /// A signal instance whose extension has no UPDATE-BIT-POSITION is imported without an update bit (-1) and a
        /// low-priority message. Under MONOTONE with Intel signals the checks mirror SI_A's update bit 15 to 8; the
        /// -1 must stay -1 rather than become bit 8 too, which would be refused as an update-bit overlap.
        /// </summary>
        [Fact]
        public void FibexPlus14_InstanceWithoutUpdateBitIsImportedWithNoneNextToAMirroredUpdateBit()
        {
            // The instance SI_C in this file has no UPDATE-BIT-POSITION, yet the import still
            // finishes.
            Import("fibex20_plus14_no_update_bit.xml", true);

            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, MessageIDList.MA_CU_MK_UPDATE_ATTRIBUTE_BEYOND_PDU_ERROR, MessageIDList.Msg_867_IeoImportFileSetFinished }, recorder.Ids);
            // Messages[1] is the message between start and finish. Its priority is put in front of
            // its parameters, which are the instance and the PDU.
            Assert.Equal(new object[] { MessagePriority.Low, "SI_C", "PDU1" }, new[] { (object)recorder.Messages[1].Priority }.Concat(recorder.Messages[1].Parameters));
            Assert.Equal("0 " + EEndianessType.INTEL + " S_A in PDU1_3_0_1 update 15", SignalInstance("SI_A_3_S_A_0_1"));
            // SI_C keeps -1 as its update bit, while SI_A keeps 15.
            Assert.Equal("8 " + EEndianessType.INTEL + " S_C in PDU1_3_0_1 update -1", SignalInstance("SI_C_3_S_C_0_1"));
        }

        /// <summary>A refused file sends its one message, then the reader's cancel message, and leaves the model empty.</summary>
        [Theory]
        [InlineData("fibex20_network.xml", true, MessageIDList.FIBEX2_0_INTERNALFORMATTYPEISNOTPDUBASEDIN_ERROR, null)]
        [InlineData("fibex20_nested_mux.xml", false, MessageIDList.FIBEX2_0_NESTEDMULTIPLEXERISNOTSUPORTED, "FR_MUX")]
        [InlineData("fibex20_mux_last_subframe.xml", false, MessageIDList.SIGNALINSTANCEOUTSIDEMULTIPLEXER, "FR_MUX")]
        public void Refused_WithItsMessage(string file, bool acceptPDUFormatsOnly, MessageIDList message, string parameter)
        {
            // A refused file surfaces as an ApplicationException thrown out of the import.
            Assert.Throws<System.ApplicationException>(() => Import(file, acceptPDUFormatsOnly));

            // The check's own message comes second, between the start message and the cancel
            // message.
            Assert.Equal(new[] { MessageIDList.Msg_866_IeoImportFileSetStart, message, MessageIDList.Msg_931_IeoImportFileCancelled }, recorder.Ids);
            // SingleOrDefault gives null when the message has no parameter, and it fails the test
            // if there is more than one.
            Assert.Equal(parameter, recorder.Messages[1].Parameters.SingleOrDefault());
            // The refused import leaves no root, cluster or frame in the store.
            Assert.Empty(E.Root.TopNodes);
            Assert.Empty(E.Cluster.TopNodes);
            Assert.Empty(E.Frame.TopNodes);
        }
    }
}
