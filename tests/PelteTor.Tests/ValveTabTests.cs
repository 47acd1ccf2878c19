/*
 * Tests Valve_Tab without any device. valve_tab picks a model by mdcfg_t.ipn, fills valveTab_t
 * with timed valve events that end at the first NaN time, and returns 0, or -1 when the model
 * fails or is unknown. valve_ops applies one valve operation to a state passed by ref.
 * make_ttab_md turns a built table plus method times into the text commands of the ttRun and ttInj
 * time tables.
 */
using PelteTor.Modules.uGC;
using Xunit;

namespace PelteTor.Tests
{
    public class ValveTabTests
    {
        private static gcmeth_t DefaultMethod()
        {
            // NaN selects each model's default time
            return new gcmeth_t
            {
                tsamp = double.NaN, tspindown = double.NaN, tdwell = double.NaN, tcompress = double.NaN,
                tinject = double.NaN, tfflush = double.NaN, tbflush = double.NaN,
            };
        }

        private static int Count(valveTab_t pv)
        {
            // Events are counted up to the first NaN time, or the full array when no slot is NaN.
            int n = 0;
            while (n < pv.evt.Length && !double.IsNaN(pv.evt[n].t))
                n++;
            return n;
        }

        [Fact]
        public void ValveTab_BuildsEachModelsSequenceWithItsDefaultTimes()
        {
            var pv = new valveTab_t();
            var pm = DefaultMethod();
            pm.tsamp = 0;
            Assert.Equal(0, Valve_Tab.valve_tab(new mdcfg_t { ipn = "G2801-60740" }, pm, ref pv));
            // prep 1000 + 10 + 10, spindown 500, dwell 140, compress 320, boost 10
            Assert.Equal(-1020, pv.evt[0].t);
            Assert.Equal(G2801_60740.V_DELTAP, pv.evt[0].v);
            // tinj adds up the rest: spindown 500 + dwell 140 + compress 320 + boost 10 = 970.
            Assert.Equal(970, pv.tinj);
            Assert.Equal(G2801_60740.V_SWITCH | G2801_60740.V_DELTAP | G2801_60740.V_INJECT, pv.evt[5].v);
            Assert.Equal(9, Count(pv));
            // The ninth and last event sets every valve off.
            Assert.Equal(0, pv.evt[8].v);

            // a new method leaves every time unset
            pv = new valveTab_t();
            Assert.Equal(0, Valve_Tab.valve_tab(new mdcfg_t { ipn = "G2801-60760" }, new gcmeth_t(), ref pv));
            Assert.Equal(3510, pv.tprep);
            // Again the first event sits at minus tprep, here 3510.
            Assert.Equal(-3510, pv.evt[0].t);
            Assert.Equal(970, pv.tinj);
            Assert.Equal(10, Count(pv));
            // this model's BLOCK sets the inject bit, so the final PASS clears it
            Assert.Equal(G2801_60760.V_INJECT, pv.evt[0].v);
            Assert.Equal(0, pv.evt[9].v);

            // with no forward flush the vent switch still waits for the inject time
            pm = DefaultMethod();
            pm.tinject = 1000;
            pv = new valveTab_t();
            Valve_Tab.valve_tab(new mdcfg_t { ipn = "G2801-60760" }, pm, ref pv);
            Assert.Equal(G2801_60760.SWITCH_VENT(pv.evt[9].v), pv.evt[10].v);
            // The added event comes after the last one (index 10 of an 11-event table) and carries
            // SWITCH_VENT of the state before it, at tinj + tinject 1000 + DT_SWITCH_VENT.
            Assert.Equal(pv.tinj + 1000 + G2801_60760.DT_SWITCH_VENT, pv.evt[10].t);
        }

        [Fact]
        public void ValveTab_ModelFailureAndUnknownModelAreErrors()
        {
            var pv = new valveTab_t();
            var pm = DefaultMethod();
            pm.tsamp = -200;
            Assert.Equal(-1, Valve_Tab.valve_tab(new mdcfg_t { ipn = "G2801-60760" }, pm, ref pv));
            // On failure the table stays empty: its first time is NaN.
            Assert.True(double.IsNaN(pv.evt[0].t));
            Assert.Equal(-1, Valve_Tab.valve_tab(new mdcfg_t { ipn = "X" }, pm, ref pv));
        }

        [Fact]
        public void ValveOps_AppliesOneOperationAndRefusesUnknownOnes()
        {
            int v = 0;
            var pc = new mdcfg_t { ipn = "G2801-60741" };
            // v is updated in place; the return is 0 when the operation applies and -1 for an
            // unknown operation or model.
            Assert.Equal(0, Valve_Tab.valve_ops(pc, 0x201, ref v));     // INJECT_ON
            Assert.Equal(G2801_60741.V_INJECT, v);
            Assert.Equal(0, Valve_Tab.valve_ops(pc, 0x200, ref v));     // INJECT_OFF
            Assert.Equal(0, v);
            Assert.Equal(-1, Valve_Tab.valve_ops(pc, 0x999, ref v));
            Assert.Equal(-1, Valve_Tab.valve_ops(new mdcfg_t { ipn = "X" }, 0x201, ref v));
        }

        [Fact]
        public void MakeTtabMd_BuildsTheTimeTableCommands()
        {
            var pc = new mdcfg_t { ipn = "G2801-60740" };
            var pm = DefaultMethod();
            pm.tsamp = 0;
            pm.trun = 60000;
            pm.tpost = 5000;
            pm.chprun = 100000;
            pm.chppost = 120000;
            var pv = new valveTab_t();
            Valve_Tab.valve_tab(pc, pm, ref pv);

            // The last argument shifts ttRun times: the first event at -1020 lands at 2000 - 1020
            // = 980.
            var cmds = Valve_Tab.make_ttab_md(1, pc, pm, pv, 2000);

            Assert.Equal("TTCreate ttRun", cmds[0]);
            Assert.Equal("TTCreate ttInj", cmds[1]);
            Assert.Equal("TTSetValve ttRun 980 1 OFF, 2 OFF, 3 OFF, 4 ON, 5 OFF", cmds[2]);
            // the two events at 980 ms give one command carrying the last state
            Assert.Equal(2 + 7, cmds.FindIndex(c => c.StartsWith("TTCmd")));
            // 60970 is trun 60000 + tinj 970; the next line adds tpost 5000 to reach 65970, which
            // is also when ttInj ends.
            Assert.Contains("TTCmd ttInj 60970 TCSet PressA 120000.0 ON", cmds);
            Assert.Contains("TTCmd ttInj 65970 TCSet PressB 150000.0 ON", cmds);
            // ttRun ends at 2000, the same value passed as the last argument.
            Assert.Equal("TTCmd ttRun 2000 TT_End", cmds[cmds.Count - 2]);
            Assert.Equal("TTCmd ttInj 65970 TT_End", cmds[cmds.Count - 1]);
        }

        [Fact]
        public void MakeTtabMd_FullTableWithoutTerminatorEndsAtLastSlot()
        {
            var pv = new valveTab_t();
            // Every slot gets a real time (i * 10 ms) and alternates off and on, so no NaN marks
            // the end.
            for (int i = 0; i < pv.evt.Length; i++)
            {
                pv.evt[i].t = i * 10;
                pv.evt[i].v = i % 2;
            }
            var cmds = Valve_Tab.make_ttab_md(0, new mdcfg_t { ipn = "G2801-60740" }, DefaultMethod(), pv, 0);

            Assert.Equal(16, cmds.FindAll(c => c.StartsWith("TTSetValve ttInj")).Count);
            // After the two TTCreate lines, the last slot, index 15 at 150 ms with value 1, gives
            // the sixteenth ttInj command, which opens with valve 1 ON.
            Assert.StartsWith("TTSetValve ttInj 150 1 ON,", cmds[2 + 15]);
        }
    }
}
