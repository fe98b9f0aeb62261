/*
 * Tests PostChecker on small models built through private helpers that link cluster, channel,
 * controller, out port, frame, PDU timing and signal instance. xUnit creates a new instance for
 * each test, so each test gets a fresh store, recorder and counter. A test builds its model, runs
 * PostChecking or one of the other entry points, and sends messages to recorder.Send. Expect then
 * checks whether an InvalidDataException was thrown, and Log renders the recorded messages as text
 * for comparison. The expected strings use short names, FibexIds (".fx") or triggering ids
 * (".ft"), which show which field each message reports.
 */
using System;
using System.IO;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using Xunit;

namespace KMatrixImporter.Tests
{
    /// <summary>PostChecker's rules on small K-Matrix models linked the way the import workers link them.</summary>
    public class PostCheckerTests
    {
        /// <summary>
        /// These aliases keep the InlineData rows short.
        /// </summary>
        private const EEndianessType Big = EEndianessType.BigEndian, Little = EEndianessType.LittleEndian;
        private const EBitCountingPolicyType Pdu = EBitCountingPolicyType.PDU, Simple = EBitCountingPolicyType.SimpleCounter, Macrotick = EBitCountingPolicyType.MacrotickCount;
        /// <summary>
        /// This is the expected message when the PDUs of frames A and B overlap.
        /// </summary>
        private const string IOvsIO = "IOSignalIsOverlappingWithIOSignal A.fx B.fx";

        /// <summary>
        /// This store is created once per test instance, so no model is shared between tests.
        /// </summary>
        private readonly IKMatrixEntities E = new KMatrixStore().Entities;
        private readonly MessageRecorder recorder = new MessageRecorder();
        /// <summary>
        /// The counter is appended to every generated id, so names can repeat, for example two
        /// frames called "F", without their store ids clashing.
        /// </summary>
        private int n;

        // ---- model builder: cluster → channel → controller/ECU → out port → frame → timing / signal instance ----

        /// <summary>Slots 1..10 are static; static frames are 2 * 8 words = 16 bytes, dynamic ones 254.</summary>
        private IObjectBase Cluster(EBitCountingPolicyType policy = Macrotick)
        {
            IObjectBase cluster = E.Cluster.Generate("CL" + ++n);
            E.Cluster.Data.BitCountingPolicy.SetValue(cluster, policy);
            // With 10 static slots, tests use slot 10 as the last static slot and slot 11 as a
            // dynamic one.
            E.Cluster.Data.GNumberOfStaticSlots.SetValue(cluster, 10u);
            E.Cluster.Data.GPayloadLengthStatic.SetValue(cluster, 8u);
            return cluster;
        }

        private IObjectBase Channel(IObjectBase cluster, char name)
        {
            IObjectBase channel = E.Channel.Generate("CH" + ++n);
            E.Channel.Data.FlexRayChannelName.SetValue(channel, name);
            E.Cluster.Relations.IsParentOfKMatrixChannel.Add(channel, cluster);
            return channel;
        }

        /// <summary>An ECU whose controller "CC" sits on the channels, with an out port on the first one.</summary>
        private IObjectBase OutPort(params IObjectBase[] channels)
        {
            // All three objects share one counter value, e.g. "ECU5", "CC5" and "OP5".
            IObjectBase ecu = E.ECU.Generate("ECU" + ++n), cc = E.CommunicationController.Generate("CC" + n), port = E.OutPort.Generate("OP" + n);
            // Every controller gets the short name "CC", which is the parameter the
            // OneCCInDifferentTwoClusters message carries.
            E.CommunicationController.Data.ShortName.SetValue(cc, "CC");
            E.ECU.Relations.IsParentOfKMatrixCommunicationController.Add(cc, ecu);
            foreach (IObjectBase channel in channels)
            {
                // The controller is attached to every given channel, and the two-channel checks
                // look at exactly this link.
                E.Channel.Relations.IsParentOfKMatrixCommunicationController.Add(cc, channel);
            }
            // The port sits only on the first channel, so all frames of this port belong to that
            // channel.
            E.Channel.Relations.IsParentOfKMatrixOutPort.Add(port, channels[0]);
            E.ECU.Relations.IsParentOfKMatrixOutPort.Add(port, ecu);
            E.CommunicationController.Relations.IsParentOfKMatrixOutPort.Add(port, cc);
            return port;
        }

        private IObjectBase SingleChannel(EBitCountingPolicyType policy = Macrotick) => OutPort(Channel(Cluster(policy), 'A'));

        /// <summary>A frame triggering: short name, FibexId name.fx (unless given), FrameTriggeringId name.ft.</summary>
        private IObjectBase Frame(IObjectBase port, string name, int slot, int payloadBytes, string fibexId = null, EFrameContentType content = EFrameContentType.Application)
        {
            // The store id gets "#n" so the same name can be used twice, while ShortName keeps the
            // bare name.
            IObjectBase frame = E.Frame.Generate(name + "#" + ++n);
            E.Frame.Data.ShortName.SetValue(frame, name);
            E.Frame.Data.FibexId.SetValue(frame, fibexId ?? name + ".fx");
            E.Frame.Data.FrameTriggeringId.SetValue(frame, name + ".ft");
            E.Frame.Data.SlotId.SetValue(frame, slot);
            // Each frame's own timing starts as base cycle 0, repetition 1, which means every
            // cycle, and tests override it where needed.
            E.Frame.Data.BaseCycle.SetValue(frame, 0);
            E.Frame.Data.CycleRepetition.SetValue(frame, 1);
            E.Frame.Data.PayloadLength.SetValue(frame, payloadBytes);
            E.Frame.Data.FrameContentType.SetValue(frame, content);
            // The port decides the frame's channel, which is the unit the duplicate checks compare
            // within.
            E.AbstractPort.Relations.IsParentOfKMatrixFrame.Add(frame, port);
            return frame;
        }

        /// <summary>A PDU timing of the frame: position in bytes, update bit (-1: none; null: missing).</summary>
        private void Timing(IObjectBase frame, int? bytePos, int? updateBit, EEndianessType endian = Big, int baseCycle = 0, int repetition = 1)
        {
            // The timing is generated and attached to its frame before its fields are set.
            IObjectBase ast = E.AbsolutelyScheduledTiming.Generate("AST" + ++n);
            E.Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Add(ast, frame);
            IKMatrixAbsolutelyScheduledTimingData data = E.AbsolutelyScheduledTiming.Data;
            data.BaseCycle.SetValue(ast, baseCycle);
            data.CycleRepetition.SetValue(ast, repetition);
            // A null argument stays null after the cast, so the "missing" case reaches the data
            // model, while -1 passes through as a value.
            data.PDUPosition.SetValue(ast, (ushort?)bytePos);
            data.PDUUpdateBitPosition.SetValue(ast, (short?)updateBit);
            data.PDUEndianess.SetValue(ast, endian);
        }

        /// <summary>A signal instance with FibexId name, its signal and the signal's coding.</summary>
        private IObjectBase Signal(IObjectBase frame, string name, uint bitPos, uint bitLength, EEndianessType endian, int? updateBit = null)
        {
            // The bit length is kept on the coding, so the instance must be linked to a signal and
            // the signal to a coding.
            IObjectBase instance = E.SignalInstance.Generate(name + ".si"), signal = E.Signal.Generate(name), coding = E.Coding.Generate(name + ".cod");
            E.SignalInstance.Data.FibexId.SetValue(instance, name);
            E.SignalInstance.Data.BitPosition.SetValue(instance, bitPos);
            E.SignalInstance.Data.Endianess.SetValue(instance, endian);
            E.SignalInstance.Data.UpdateBitPosition.SetValue(instance, (short?)updateBit);
            // The flag starts false, so the ConfigureInCycleRepeatedSignals tests can see which
            // instances it sets to true.
            E.SignalInstance.Data.InCycleRepeated.SetValue(instance, false);
            E.Frame.Relations.IsParentOfKMatrixSignalInstance.Add(instance, frame);
            E.Signal.Relations.IsParentOfKMatrixSignalInstance.Add(instance, signal);
            E.Signal.Relations.IsParentOfKMatrixCoding.Add(coding, signal);
            E.Coding.Data.CodedBitLength.SetValue(coding, bitLength);
            return instance;
        }

        // ---- running and messages ----

        private void Check() => PostChecker.PostChecking(new SendMessage(recorder.Send), null, E);

        /// <summary>The messages as "Name param param; …" (Name: the id without its prefix and level).</summary>
        private string Log()
        {
            // This asserts that every recorded message's priority has the same name as its id.
            Assert.All(recorder.Messages, m => Assert.Equal(m.Id.ToString(), m.Priority.ToString()));
            // Split with limit 3 drops the first two underscore parts and keeps the rest whole,
            // e.g. "P_L_Name_Figure5" becomes "Name_Figure5". The parameters follow, separated by
            // spaces.
            return string.Join("; ", recorder.Messages.Select(m => string.Join(" ", m.Parameters.Prepend(m.Id.ToString().Split('_', 3)[2]))));
        }

        /// <summary>null: passes without messages; otherwise throws InvalidDataException after sending exactly these.</summary>
        private void Expect(string refusal, Action run = null)
        {
            // Without an explicit action, the full PostChecking run is tested.
            run ??= Check;
            if (refusal == null)
            {
                run();
            }
            else
            {
                Assert.Throws<InvalidDataException>(run);
            }
            // A null refusal is compared with the empty string, so a passing run must also send no
            // message at all.
            Assert.Equal(refusal ?? "", Log());
        }

        // ---- PostChecking: frames on one channel ----

        [Theory]
        [InlineData(true, "NotUniqueFrameDefinitionForFrame F")]
        [InlineData(false, null)] // frames are compared per channel only
        public void SameFrameTwiceOnOneChannelIsRefused(bool sameChannel, string refusal)
        {
            IObjectBase cluster = Cluster(), port = OutPort(Channel(cluster, 'A'));
            Frame(port, "F", 1, 2);
            // When sameChannel is false, the second "F" goes to a new channel B of the same
            // cluster and is not reported.
            Frame(sameChannel ? port : OutPort(Channel(cluster, 'B')), "F", 1, 2);
            Expect(refusal);
        }

        /// <summary>F's PDU timing (cycles 1/2) is not F's frame timing (0/1), so a later F in cycles 1/2 is no duplicate.</summary>
        [Fact]
        public void FramesAreComparedByTheirOwnCyclesNotBySharedSlotPduTimings()
        {
            // F and G share slot 1, so they are PDUs with timings. The later F is moved to base 1,
            // repetition 2, which matches only F's PDU timing and not F's own frame cycles.
            IObjectBase port = SingleChannel(), f = Frame(port, "F", 1, 1), g = Frame(port, "G", 1, 1), later = Frame(port, "F", 1, 1);
            E.Frame.Data.BaseCycle.SetValue(later, 1);
            E.Frame.Data.CycleRepetition.SetValue(later, 2);
            Timing(f, 0, -1, Big, 1, 2);
            Timing(g, 1, -1);
            Timing(later, 2, -1, Big, 1, 2);
            Expect(null);
        }

        [Theory]
        [InlineData("A", false, "NotUniqueFrameDefinitionForPDU A.ft")]
        [InlineData("A", true, "NotUniqueFrameDefinitionForPDU A.ft")]
        [InlineData("B", false, "NotUniqueFrameDefinitionForPDU B.ft")] // the partner's own triggering id, not A's
        [InlineData("B", true, "NotUniqueFrameDefinitionForPDU B.fx")]
        public void SharedSlotTimingWithoutPositionIsRefused(string frame, bool positionMissing, string refusal)
        {
            IObjectBase port = SingleChannel(), a = Frame(port, "A", 1, 1), b = Frame(port, "B", 1, 1);
            // For example, frame "A" with positionMissing gives A the timing (null, -1) and B the
            // timing (1, -1). Otherwise A gets (0, null). The frame that is not selected keeps
            // both values.
            Timing(a, frame == "A" && positionMissing ? null : 0, frame == "A" && !positionMissing ? null : -1);
            Timing(b, frame == "B" && positionMissing ? null : 1, frame == "B" && !positionMissing ? null : -1);
            Expect(refusal);
        }

        [Theory]
        [InlineData(10, 15, null)]
        [InlineData(10, 16, "IOSignalIsNotWithinPDU A.fx")] // static frame: 16 bytes
        [InlineData(11, 16, null)]                          // dynamic frame: 254 bytes
        [InlineData(11, 254, "IOSignalIsNotWithinPDU A.fx")]
        public void SharedSlotPduMustLieInTheFrame(int slot, int bytePos, string refusal)
        {
            // Slot 10 is static with 16 bytes, so a 1-byte PDU at byte 15 fits and one at byte 16
            // does not. Slot 11 is dynamic with 254 bytes, so byte 16 fits and byte 254 does not.
            IObjectBase port = SingleChannel(), a = Frame(port, "A", slot, 1), b = Frame(port, "B", slot, 1);
            Timing(a, bytePos, -1);
            Timing(b, 0, -1);
            Expect(refusal);
        }

        /// <summary>A's PDU is byte 0, B's byte 1 of a 128-bit static frame.</summary>
        [Theory]
        [InlineData(128, -1, "UpdateBitIsNotWithinPDU A.fx")]
        [InlineData(3, -1, "IOSignalIsOverlappingWithUpdateBit A.fx A.fx")]
        [InlineData(12, -1, "IOSignalIsOverlappingWithUpdateBit A.fx B.fx")]
        [InlineData(-1, 3, "IOSignalIsOverlappingWithUpdateBit B.fx A.fx")]
        [InlineData(20, 20, "UpdateBitIsOverlapping A.fx B.fx")]
        [InlineData(20, 21, null)]
        public void SharedSlotUpdateBitsMustStayClearOfPdusAndEachOther(int updateBitA, int updateBitB, string refusal)
        {
            // A covers bits 0..7 and B bits 8..15. Bit 128 is past the frame, bit 3 lies in A's
            // own PDU, bit 12 in B's, and B's bit 3 in A's. Equal bits 20 collide, while 20 and 21
            // pass.
            IObjectBase port = SingleChannel(), a = Frame(port, "A", 1, 1), b = Frame(port, "B", 1, 1);
            Timing(a, 0, updateBitA);
            Timing(b, 1, updateBitB);
            Expect(refusal);
        }

        [Theory]
        [InlineData(0, 2, 1, 2, null)]
        [InlineData(1, 4, 5, 8, IOvsIO)] // |1-5| % the smaller repetition (4) == 0
        [InlineData(1, 8, 5, 4, IOvsIO)]
        public void SharedSlotPdusCollideOnlyInCommonCycles(int baseA, int repA, int baseB, int repB, string refusal)
        {
            // A is 2 bytes at byte 0, so its bits overlap B's byte 1 whenever they share a cycle.
            // Base 0 and base 1 with repetition 2 never meet, while bases 1 and 5 with the smaller
            // repetition 4 do.
            IObjectBase port = SingleChannel(), a = Frame(port, "A", 1, 2), b = Frame(port, "B", 1, 1);
            Timing(a, 0, -1, Big, baseA, repA);
            Timing(b, 1, -1, Big, baseB, repB);
            Expect(refusal);
        }

        /// <summary>
        /// A is 1 byte at byte 0. Where PDU+little or SimpleCounter+big applies, a PDU start is mirrored in
        /// its byte and moved back by its length-1, so B (2 bytes at byte 1) then starts at bit 0; update
        /// bits are mirrored in their byte (A's little 8 becomes 15).
        /// </summary>
        [Theory]
        [InlineData(Pdu, Big, Big, 1, 2, -1, -1, null)]
        [InlineData(Pdu, Little, Little, 1, 2, -1, -1, IOvsIO)]
        [InlineData(Simple, Big, Big, 1, 2, -1, -1, IOvsIO)]
        [InlineData(Simple, Little, Little, 1, 2, -1, -1, null)]
        [InlineData(Macrotick, Little, Little, 1, 2, -1, -1, null)]
        [InlineData(Pdu, Little, Big, 2, 1, 8, 15, "UpdateBitIsOverlapping A.fx B.fx")]
        public void SharedSlotPositionsAreCorrectedByPolicyAndEndianness(EBitCountingPolicyType policy, EEndianessType endianA, EEndianessType endianB,
            int bytePosB, int payloadB, int updateBitA, int updateBitB, string refusal)
        {
            // With PDU and big endian, B stays at bits 8..23. With PDU and little endian, B's
            // start moves back one byte to bit 0 and overlaps A. In the last row, A's little
            // update bit 8 becomes 15, which equals B's big bit 15.
            IObjectBase port = SingleChannel(policy), a = Frame(port, "A", 1, 1), b = Frame(port, "B", 1, payloadB);
            Timing(a, 0, updateBitA, endianA);
            Timing(b, bytePosB, updateBitB, endianB);
            Expect(refusal);
        }

        // ---- PostChecking: signal instances of a frame ----

        [Fact]
        public void SignalUpdateBitOutsideItsFrameIsRefused()
        {
            // The frame has 2 bytes, bits 0..15, so update bit 16 lies just outside it.
            Signal(Frame(SingleChannel(), "A", 1, 2), "S1", 0, 4, Big, 16); // the frame's own 2 bytes count
            Expect("UpdateBitIsNotWithinFrame S1 A.fx");
        }

        [Fact]
        public void MixedSignalEndiannessInAFrameIsRefused()
        {
            // S1 is big endian and S2 little, and the message names the frame by its short name
            // "A".
            IObjectBase a = Frame(SingleChannel(), "A", 1, 4);
            Signal(a, "S1", 0, 8, Big);
            Signal(a, "S2", 8, 8, Little);
            Expect("MixingStartBitsInFrame A");
        }

        /// <summary>S1 is bits 0..7, S2 bits 8..15 (big endian); little endian mirrors each position in its byte.</summary>
        [Theory]
        [InlineData(Big, 3, -1, "IOSignalIsOverlappingWithUpdateBit_Figure5 S1 S1 A.fx")]
        [InlineData(Big, 9, -1, "IOSignalIsOverlappingWithUpdateBit_Figure5 S1 S2 A.fx")]
        [InlineData(Little, 9, -1, "IOSignalIsOverlappingWithUpdateBit_Figure5 S1 S1 A.fx")] // 9 → 14 lies in S1 = 7..14
        [InlineData(Big, 20, 20, "UpdateBitIsOverlappingWithOtherUpdateBit_Figure2 S1 S2 A.fx; UpdateBitIsOverlappingWithOtherUpdateBit_Figure2 S2 S1 A.fx")]
        [InlineData(Big, 20, 21, "")]
        public void SignalUpdateBitOverlapsAreReportedAndTheCheckGoesOn(EEndianessType endian, int updateBit1, int updateBit2, string warnings)
        {
            // S1 is bits 0..7 and S2 bits 8..15 big endian.
            IObjectBase a = Frame(SingleChannel(), "A", 1, 4);
            Signal(a, "S1", 0, 8, endian, updateBit1);
            Signal(a, "S2", 8, 8, endian, updateBit2);
            // Check is called directly rather than through Expect, so any throw fails the test.
            // These overlaps are only recorded.
            Check();
            // Two equal update bits are reported twice, once from each signal's side.
            Assert.Equal(warnings, Log());
        }

        [Fact]
        public void ElementsOtherThanLpdusFramesAndSignalInstancesAreRefused()
        {
            IObjectBase cluster = Cluster();
            // A cluster is passed where LPDUs, frames or signal instances are expected, and that
            // call must throw ArgumentException.
            Assert.Throws<ArgumentException>(() => PostChecker.GetComElementsPerChannel(Channel(cluster, 'A'), E, new[] { cluster }));
        }

        // ---- PerformTwoChannelRelevantPostChecks ----

        [Theory]
        [InlineData('A', 'B', true, false, null)]
        [InlineData('A', 'A', true, false, "SameFrChannelInPair")]
        [InlineData('A', 'B', false, false, "OneCCInDifferentTwoClusters CC")]
        [InlineData('A', 'A', false, false, "SameFrChannelInPair; OneCCInDifferentTwoClusters CC")] // all errors, then one throw
        [InlineData('A', 'A', false, true, null)] // runs only for exactly two channels
        public void ChannelPairMustDifferAndShareItsControllersCluster(char name0, char name1, bool oneCluster, bool thirdChannel, string refusal)
        {
            // When oneCluster is false, channel1 gets its own new cluster, while the single
            // controller still sits on both channels.
            IObjectBase cluster = Cluster(), channel0 = Channel(cluster, name0), channel1 = Channel(oneCluster ? cluster : Cluster(), name1);
            if (thirdChannel)
            {
                // A third channel in the cluster makes the model no longer have exactly two
                // channels, so even same-named channels in different clusters pass.
                Channel(cluster, 'C');
            }
            OutPort(channel0, channel1);
            // Only the two-channel checks run here, and both errors are sent before the one throw.
            Expect(refusal, () => PostChecker.PerformTwoChannelRelevantPostChecks(new SendMessage(recorder.Send), null, E));
        }

        // ---- ConfigureInCycleRepeatedSignals ----

        [Theory]
        [InlineData(EFrameContentType.Application, 10, "F", true)]
        [InlineData(EFrameContentType.NM, 10, "F", false)]
        [InlineData(EFrameContentType.Application, 11, "F", false)] // dynamic segment
        [InlineData(EFrameContentType.Application, 10, "G", false)] // another frame
        public void SignalsOfAFrameSentInSeveralStaticSlotsAreInCycleRepeated(EFrameContentType partnerContent, int partnerSlot, string partnerFibexId, bool repeated)
        {
            IObjectBase port = SingleChannel();
            IObjectBase s1 = Signal(Frame(port, "A", 10, 4, "F"), "S1", 0, 8, Big);
            // A in static slot 10 shares FibexId "F" with B. Both are marked only when B is also
            // an Application frame in a static slot with the same FibexId.
            IObjectBase s2 = Signal(Frame(port, "B", partnerSlot, 4, partnerFibexId, partnerContent), "S2", 0, 8, Big);
            PostChecker.ConfigureInCycleRepeatedSignals(E);
            Assert.Equal(new bool?[] { repeated, repeated }, new[] { s1, s2 }.Select(E.SignalInstance.Data.InCycleRepeated.GetValue));
        }

        [Fact]
        public void AnotherFramesDynamicPartnerLeavesARepeatedFrameRepeated()
        {
            IObjectBase port = SingleChannel();
            // F is sent in static slots 9 and 10, so both of its signals are repeated. G is sent
            // in slot 8 and dynamic slot 11, so its signals are not.
            IObjectBase s1 = Signal(Frame(port, "A", 9, 4, "F"), "S1", 0, 8, Big), s2 = Signal(Frame(port, "B", 10, 4, "F"), "S2", 0, 8, Big);
            IObjectBase s3 = Signal(Frame(port, "C", 8, 4, "G"), "S3", 0, 8, Big), s4 = Signal(Frame(port, "D", 11, 4, "G"), "S4", 0, 8, Big);
            PostChecker.ConfigureInCycleRepeatedSignals(E);
            Assert.Equal(new bool?[] { true, true, false, false }, new[] { s1, s2, s3, s4 }.Select(E.SignalInstance.Data.InCycleRepeated.GetValue));
        }
    }
}
