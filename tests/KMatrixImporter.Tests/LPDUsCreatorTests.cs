/*
 * Builds small FlexRay models with ModelBuilder, made of a cluster, channels, one controller,
 * frames, their timings and out-ports, then runs LPDUsCreator.CreateLPDUs on the entities and
 * checks the LPDUs it created. An LPDU id is built from slot, base cycle and repetition, for
 * example LPDU_3_0_2, with a channel suffix when the frames of one pattern are sent on both
 * channels. The checks cover length, the dynamic flag, short name and the frame, timing and port
 * relations of each LPDU.
 */
using System.Linq;
using torneTec.FlexRayMM.KMatrixImporter;
using TorneTec.Hbc.Data;
using Xunit;

namespace KMatrixImporter.Tests
{
    public class LPDUsCreatorTests
    {
        /// <summary>
        /// Flattens an LPDU into slot, base cycle, repetition, length, dynamic flag, short name and
        /// the ids of its frames.
        /// </summary>
        private static object[] Lpdu(ModelBuilder m, string id)
        {
            IObjectBase lpdu = m.E.LPDU.GetEntity(id);
            var d = m.E.LPDU.Data;
            return new object[]
            {
                d.SlotId.GetValue(lpdu), d.BaseCycle.GetValue(lpdu), d.CycleRepetition.GetValue(lpdu),
                d.PayloadLength.GetValue(lpdu), d.IsDynamicFlexRayFrame.GetValue(lpdu), d.ShortName.GetValue(lpdu),
                string.Join(",", m.Ids(m.E.LPDU.Relations.IsParentOfKMatrixFrame.Children(lpdu)))
            };
        }

        [Fact]
        public void CreateLPDUs_BuildsOneLPDUPerSlotAndCyclePattern()
        {
            ModelBuilder m = new ModelBuilder();
            m.Cluster(10);
            IObjectBase channel = m.Channel('A');
            IObjectBase cc = m.E.CommunicationController.Generate("CC");
            // Slot 3 carries P1 in even and P2 in odd cycles; P2 sits at byte 2 with its update bit at 50.
            IObjectBase p1 = m.Frame("P1", 3, 4);
            // Gives P1 base cycle 0 and repetition 2, which becomes LPDU_3_0_2.
            m.Timing(p1, 0, 2);
            IObjectBase p2 = m.Frame("P2", 3, 4);
            // P2 shares slot 3 with base cycle 1, so it gets its own LPDU rather than joining
            // P1's.
            m.Timing(p2, 1, 2, 2, 50);
            IObjectBase port = m.OutPort(p1, channel, cc);
            m.OutPort(p2, channel, cc);
            // Slot 12 lies in the dynamic segment.
            IObjectBase p3 = m.Frame("P3", 12, 8);
            m.Timing(p3, 1, 4);
            m.OutPort(p3, channel, cc);

            LPDUsCreator.CreateLPDUs(m.E);

            Assert.Equal(new[] { "LPDU_12_1_4", "LPDU_3_0_2", "LPDU_3_1_2" }, m.Ids(m.E.LPDU.TopNodes));
            // P1's LPDU takes the frame's 4 bytes and lies in the static segment.
            Assert.Equal(new object[] { 3, 0, 2, 4u, false, "LPDU_3_0_2", "P1" }, Lpdu(m, "LPDU_3_0_2"));
            // 51 bits up to and with the update bit round up to 7 bytes.
            Assert.Equal(new object[] { 3, 1, 2, 7u, false, "LPDU_3_1_2", "P2" }, Lpdu(m, "LPDU_3_1_2"));
            // The LPDU in slot 12 is flagged dynamic and keeps P3's 8 bytes.
            Assert.Equal(new object[] { 12, 1, 4, 8u, true, "LPDU_12_1_4", "P3" }, Lpdu(m, "LPDU_12_1_4"));
            // Only P1's port is attached here; P2's port belongs to LPDU_3_1_2.
            Assert.Equal(new[] { port }, m.E.LPDU.Relations.IsChildOfKMatrixAbstractPort.Children(m.E.LPDU.GetEntity("LPDU_3_0_2")));
        }

        [Fact]
        public void CreateLPDUs_SplitsAnLPDUWhoseFramesAreSentOnBothChannels()
        {
            ModelBuilder m = new ModelBuilder();
            m.Cluster(10);
            IObjectBase a = m.Channel('A');
            IObjectBase b = m.Channel('B');
            IObjectBase cc = m.E.CommunicationController.Generate("CC");
            IObjectBase onA = m.Frame("PA", 5, 2);
            IObjectBase astA = m.Timing(onA, 0, 1);
            IObjectBase portA = m.OutPort(onA, a, cc);
            IObjectBase onB = m.Frame("PB", 5, 2, "PA");
            m.Timing(onB, 0, 1);
            IObjectBase portB = m.OutPort(onB, b, cc);

            // PA on channel A and PB on channel B share slot 5, base cycle 0 and repetition 1.
            LPDUsCreator.CreateLPDUs(m.E);

            // The shared pattern is split into one LPDU per channel, with suffixes _chA and _chB.
            Assert.Equal(new[] { "LPDU_5_0_1_chA", "LPDU_5_0_1_chB" }, m.Ids(m.E.LPDU.TopNodes));
            IObjectBase lpduA = m.E.LPDU.GetEntity("LPDU_5_0_1_chA");
            IObjectBase lpduB = m.E.LPDU.GetEntity("LPDU_5_0_1_chB");
            Assert.Equal(new[] { onA }, m.E.LPDU.Relations.IsParentOfKMatrixFrame.Children(lpduA));
            // PA's timing follows its frame onto the channel-A LPDU.
            Assert.Equal(new[] { astA }, m.E.LPDU.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(lpduA));
            Assert.Equal(new[] { portA }, m.E.LPDU.Relations.IsChildOfKMatrixAbstractPort.Children(lpduA));
            Assert.Equal(new[] { onB }, m.E.LPDU.Relations.IsParentOfKMatrixFrame.Children(lpduB));
            Assert.Equal(new[] { portB }, m.E.LPDU.Relations.IsChildOfKMatrixAbstractPort.Children(lpduB));
            // The short name carries the channel suffix as well.
            Assert.Equal("LPDU_5_0_1_chB", m.E.LPDU.Data.ShortName.GetValue(lpduB));
        }
    }
}
