/*
 * Tests ASTOptimizer on K-Matrix models built in memory with ModelBuilder. OptimizePDUASTs is
 * checked through the base-cycle and cycle-repetition lists it returns, for a single frame and for
 * an LPDU that shares cycles with another LPDU. OptimizeASTs is checked through the model it
 * leaves behind. Without FibexPlus, a frame keeps its identity and gets one pair. With FibexPlus,
 * the frame is split into per-pair copies that carry its timings, its port and its signal
 * instances.
 */
using System.Collections.Generic;
using System.Linq;
using torneTec.FlexRayMM.KMatrixImporter;
using TorneTec.Hbc.Data;
using Xunit;

namespace KMatrixImporter.Tests
{
    public class ASTOptimizerTests
    {
        /// <summary>Timings as "BC/CR" pairs; the expected minimal pairs, densest repetition first.</summary>
        [Theory]
        [InlineData("0/4 2/4", "0/2")]
        [InlineData("0/2 1/4", "0/2 1/4")]
        public void OptimizePDUASTs_ReducesAFramesTimingsToTheFewestCyclePairs(string timings, string expected)
        {
            // Each timing is parsed from "BC/CR" text. "0/4 2/4" covers cycles 0, 4, 8, … and 2,
            // 6, 10, …, which together are every even cycle, so they collapse to "0/2". "0/2 1/4"
            // covers the even cycles and 1, 5, 9, …, which no single pair reaches, so it stays as
            // given.
            ModelBuilder m = new ModelBuilder();
            IObjectBase frame = m.Frame("F", 3, 8);
            foreach (string t in timings.Split(' '))
            {
                m.Timing(frame, int.Parse(t.Split('/')[0]), int.Parse(t.Split('/')[1]));
            }

            // No LPDU map is passed, so only the frame's own timings feed the result.
            ASTOptimizer.OptimizePDUASTs(frame, out IList<int> bc, out IList<int> cr, null, m.E);

            // bc and cr are parallel lists, so index i of both forms one pair for the comparison.
            Assert.Equal(expected, string.Join(" ", bc.Select((b, i) => b + "/" + cr[i])));
        }

        [Fact]
        public void OptimizePDUASTs_ForAnLPDU_KeepsCyclesOfItsFramesThatNoOtherLPDUUses()
        {
            ModelBuilder m = new ModelBuilder();
            IObjectBase own = m.Frame("F1", 3, 8);
            m.Timing(own, 0, 2);
            IObjectBase other = m.Frame("F2", 3, 8);
            m.Timing(other, 0, 4);
            IObjectBase lpdu1 = m.E.LPDU.Generate("L1");
            m.E.LPDU.Relations.IsParentOfKMatrixFrame.Add(own, lpdu1);
            IObjectBase lpdu2 = m.E.LPDU.Generate("L2");
            m.E.LPDU.Relations.IsParentOfKMatrixFrame.Add(other, lpdu2);
            // The keys are two separate empty lists, which List compares by reference, so both
            // LPDUs get their own entry despite equal contents.
            var lpdus = new Dictionary<IList<IObjectBase>, IObjectBase> { { new List<IObjectBase>(), lpdu1 }, { new List<IObjectBase>(), lpdu2 } };

            ASTOptimizer.OptimizePDUASTs(lpdu1, out IList<int> bc, out IList<int> cr, lpdus, m.E);

            // Cycles 0, 2, 4, ... less 0, 4, 8, ... leave 2, 6, 10, ...
            Assert.Equal(new[] { 2 }, bc);
            Assert.Equal(new[] { 4 }, cr);
        }

        [Fact]
        public void OptimizeASTs_WithoutFibexPlus_WritesTheFirstPairOntoTheFrame()
        {
            ModelBuilder m = new ModelBuilder();
            IObjectBase frame = m.Frame("F", 3, 8);
            m.Timing(frame, 0, 2);
            m.Timing(frame, 1, 4);

            // Passing false selects the case the test name calls without FibexPlus. The frame
            // stays a single entity and takes the first pair, 0/2, rather than the later 1/4.
            ASTOptimizer.OptimizeASTs(new MessageRecorder().Send, false, m.E);

            Assert.Same(frame, m.E.Frame.TopNodes.Single());
            Assert.Equal(0, m.E.Frame.Data.BaseCycle.GetValue(frame));
            Assert.Equal(2, m.E.Frame.Data.CycleRepetition.GetValue(frame));
        }

        [Fact]
        public void OptimizeASTs_WithFibexPlus_ReplacesTheFrameByOneInstancePerCyclePair()
        {
            ModelBuilder m = new ModelBuilder();
            IObjectBase cc = m.E.CommunicationController.Generate("CC");
            IObjectBase frame = m.Frame("F", 3, 8);
            IObjectBase even = m.Timing(frame, 0, 2);
            IObjectBase odd = m.Timing(frame, 1, 4);
            IObjectBase port = m.OutPort(frame, m.Channel('A'), cc);
            IObjectBase signal = m.E.Signal.Generate("S");
            // The signal instance hangs under both the frame and signal S. Each frame copy must
            // therefore get its own instance, and S must become the parent of all of them.
            m.E.Signal.Relations.IsParentOfKMatrixSignalInstance.Add(m.SignalInstance(frame, "SI", 4), signal);

            ASTOptimizer.OptimizeASTs(new MessageRecorder().Send, true, m.E);

            // The original frame id is gone, and each copy's id is the frame id followed by
            // _BC_CR.
            Assert.False(m.E.Frame.ContainsEntity("F"));
            Assert.Equal(new[] { "F_0_2", "F_1_4" }, m.Ids(m.E.Frame.TopNodes));
            IObjectBase f02 = m.E.Frame.GetEntity("F_0_2");
            IObjectBase f14 = m.E.Frame.GetEntity("F_1_4");
            Assert.Equal((0, 2), (m.E.Frame.Data.BaseCycle.GetValue(f02).Value, m.E.Frame.Data.CycleRepetition.GetValue(f02).Value));
            Assert.Equal((1, 4), (m.E.Frame.Data.BaseCycle.GetValue(f14).Value, m.E.Frame.Data.CycleRepetition.GetValue(f14).Value));
            // Each instance keeps only the timings inside its own cycles, its port, and its own signal instance.
            Assert.Equal(new[] { even }, m.E.Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(f02));
            Assert.Equal(new[] { odd }, m.E.Frame.Relations.IsParentOfKMatrixAbsolutelyScheduledTiming.Children(f14));
            Assert.Equal(new[] { port }, m.E.Frame.Relations.IsChildOfKMatrixAbstractPort.Children(f14));
            // F_1_4 owns only its own renamed instance, while S below is parent of both copies.
            // The last assertion shows the copy kept the value 4 given when SI was created.
            Assert.Equal(new[] { "SI_1_4" }, m.Ids(m.E.Frame.Relations.IsParentOfKMatrixSignalInstance.Children(f14)));
            Assert.Equal(new[] { "SI_0_2", "SI_1_4" }, m.Ids(m.E.Signal.Relations.IsParentOfKMatrixSignalInstance.Children(signal)));
            Assert.Equal(4u, m.E.SignalInstance.Data.BitPosition.GetValue(m.E.SignalInstance.GetEntity("SI_1_4")));
        }
    }
}
