/*
 * Builds valve-event tables for a four-valve variant with the same bit layout and helpers as
 * G2801_60740, but without the burp step. Preparation is at most one sample-open event. The run
 * from 0 closes sample, switches to carrier, raises deltap, injects, then undoes these steps in
 * reverse.
 */
using System;
namespace PelteTor.Modules.uGC
{
    public class G2801_60741
    {
        public static double DT_PUMP_ON = 10; /* ms */
        public static double TSPINDOWN_DFLT = 500; /* ms */
        public static double TDWELL_DFLT = 140; /* ms */
        public static double TCOMPRESS_DFLT = 320; /* ms */
        public static double DT_BOOST = 10; /* ms */
        public static double TINJECT_DFLT = 0; /* ms */
        public static double DT_UNBOOST = 10; /* ms */
        public static double DT_SWITCH_VENT = 0; /* ms */
        public static double DT_CFLOW = 10; /* ms */

        /// <summary>
        /// The masks are 2, 4, 8 and 16; CFLOW_IDLE is therefore 4.
        /// </summary>
        public static int V_INJECT = 1 << 1; /* Inject on sample pump outlet */
        public static int V_SAMPLE = 1 << 2; /* Sample on detector inlet */
        public static int V_DELTAP = 1 << 3; /* Sample port pressure var */
        public static int V_SWITCH = 1 << 4; /* Pump switch to carrier */

        public static int NORMAL_IDLE = 0; /* V_SAMPLE not set */
        public static int CFLOW_IDLE = V_SAMPLE; /* V_SAMPLE set */

        public static double DELTA_P = 50000; /* Pa */

        public static int INJECT_ON(int v) => v | V_INJECT; /* ON: v V_INJECT */
        public static int SAMPLE_ON(int v) => v | V_SAMPLE;
        public static int DELTAP_ON(int v) => v | V_DELTAP;
        public static int SWITCH_ON(int v) => v | V_SWITCH;

        public static int INJECT_OFF(int v) => v & ~V_INJECT;
        public static int SAMPLE_OFF(int v) => v & ~V_SAMPLE;
        public static int DELTAP_OFF(int v) => v & ~V_DELTAP;
        public static int SWITCH_OFF(int v) => v & ~V_SWITCH;

        /*
         * Bits - select valve states
         */
        public static int INJECT_PASS(int v) => v | V_INJECT; /* PASS: v | V_INJECT */
        public static int SAMPLE_PASS(int v) => v | V_SAMPLE;
        public static int DELTAP_PASS(int v) => v | V_DELTAP;
        public static int SWITCH_CHP(int v) => v | V_SWITCH;

        public static int INJECT_BLOCK(int v) => v & ~V_INJECT;
        public static int SAMPLE_BLOCK(int v) => v & ~V_SAMPLE; /* BLOCK: v & ~V_SAMPLE */
        public static int DELTAP_BLOCK(int v) => v & ~V_DELTAP;
        public static int SWITCH_VENT(int v) => v & ~V_SWITCH;

        /// <summary>
        /// Returns 0 once a known op has been applied to pv, and -1 for any other id, leaving pv as
        /// it was.
        /// </summary>
        public static int valve_ops(int op, ref int pv)
        {
            int ret = 0;
            switch ((VALVE_OP_ID)op)
            {
                case VALVE_OP_ID.VALVE_OP_SWITCH_ON:
                    pv = SWITCH_ON(pv); break;
                case VALVE_OP_ID.VALVE_OP_SWITCH_OFF:
                    pv = SWITCH_OFF(pv); break;
                case VALVE_OP_ID.VALVE_OP_SWITCH_CHP:
                    pv = SWITCH_CHP(pv); break;
                case VALVE_OP_ID.VALVE_OP_SWITCH_VENT:
                    pv = SWITCH_VENT(pv); break;

                case VALVE_OP_ID.VALVE_OP_INJECT_ON:
                    pv = INJECT_ON(pv); break;
                case VALVE_OP_ID.VALVE_OP_INJECT_OFF:
                    pv = INJECT_OFF(pv); break;
                case VALVE_OP_ID.VALVE_OP_INJECT_PASS:
                    pv = INJECT_PASS(pv); break;
                case VALVE_OP_ID.VALVE_OP_INJECT_BLOCK:
                    pv = INJECT_BLOCK(pv); break;

                case VALVE_OP_ID.VALVE_OP_SAMPLE_ON:
                    pv = SAMPLE_ON(pv); break;
                case VALVE_OP_ID.VALVE_OP_SAMPLE_OFF:
                    pv = SAMPLE_OFF(pv); break;
                case VALVE_OP_ID.VALVE_OP_SAMPLE_PASS:
                    pv = SAMPLE_PASS(pv); break;
                case VALVE_OP_ID.VALVE_OP_SAMPLE_BLOCK:
                    pv = SAMPLE_BLOCK(pv); break;

                case VALVE_OP_ID.VALVE_OP_DELTAP_ON:
                    pv = DELTAP_ON(pv); break;
                case VALVE_OP_ID.VALVE_OP_DELTAP_OFF:
                    pv = DELTAP_OFF(pv); break;
                case VALVE_OP_ID.VALVE_OP_DELTAP_PASS:
                    pv = DELTAP_PASS(pv); break;
                case VALVE_OP_ID.VALVE_OP_DELTAP_BLOCK:
                    pv = DELTAP_BLOCK(pv); break;
                default:
                    ret = -1; break;
            }
            return ret;
        }
        /// <summary>
        /// p1 is p0 plus 50000 Pa, so chp 120000 gives 170000; NaN propagates to both. Always
        /// returns 0.
        /// </summary>
        public static int inj_chp2p(double chp, ref double p0, ref double p1)
        {
            p0 = chp;
            p1 = Double.IsNaN(chp) ? Double.NaN : (chp + DELTA_P);
            return 0;
        }

        /// <summary>
        /// Gives the first value among A and B that is not NaN, falling back to C; (NaN, NaN, 320)
        /// gives 320.
        /// </summary>
        public static double PECKING_ORDER(double A, double B, double C)
        {
            if (!Double.IsNaN(A)) return A;
            if (!Double.IsNaN(B)) return B;
            return C;
        }
        /// <summary>
        /// Returns -1 without writing when any argument is null, otherwise 0. pv.evt needs 9 slots
        /// for nonzero tsamp and 8 for zero, counting the NaN end slot.
        /// </summary>
        public static int valve_tab(mdcfg_t pc, gcmeth_t pm, ref valveTab_t pv)
        {
            int v;
            double t = 0;
            double tdwell, tspindown, tcompress, tinject;
            valveEvt_t evt;
            int m = 0;

            if (pc != null && pm != null && pv != null)
            {
                evt = pv.evt[m];
                v = pv.vidle = (pm.tsamp >= 0) ? NORMAL_IDLE : CFLOW_IDLE;
                tspindown = Double.IsNaN(pm.tspindown) ? TSPINDOWN_DFLT : pm.tspindown;
                tinject = Double.IsNaN(pm.tinject) ? TINJECT_DFLT : pm.tinject;
                // A module value such as 0.14 is scaled to 140 ms; NaN module fields fall through
                // to the defaults.
                tdwell = PECKING_ORDER(pm.tdwell, Math.Round(1000 * pc.itdwell), TDWELL_DFLT);
                tcompress = PECKING_ORDER(pm.tcompress, Math.Round(1000 * pc.itcompress), TCOMPRESS_DFLT);

                // Negative tsamp adds no preparation: tprep and tpump are 0, and the idle word
                // already has the sample bit set.
                if (pm.tsamp < 0)
                {
                    pv.tprep = 0;
                    pv.tpump = 0;
                }
                else
                {
                    // tsamp 300 gives tprep 310 and one sample-open event at -310. tsamp 0 gives
                    // tprep 10 but no event.
                    pv.tprep = DT_PUMP_ON + pm.tsamp;
                    pv.tpump = pm.tsamp;
                    if (pm.tsamp > 0)
                    {
                        evt.t = t = -pv.tprep;
                        evt.v = v = SAMPLE_PASS(v);
                        evt = pv.evt[++m];
                    }
                }
                /*
                 * Begining of the run until injection event.
                 */
                t = 0;
                // With the default timings, events fall at 500, 640, 960, 970, 970, 980 and 980,
                // so tinj is 970 and tlast is 980.
                evt.t = t = t + tspindown;
                evt.v = v = SAMPLE_BLOCK(v);
                evt = pv.evt[++m];

                evt.t = t = t + tdwell;
                evt.v = v = SWITCH_CHP(v);
                evt = pv.evt[++m];

                evt.t = t = t + tcompress;
                evt.v = v = DELTAP_PASS(v);
                evt = pv.evt[++m];

                evt.t = t = t + DT_BOOST;
                evt.v = v = INJECT_PASS(v);
                evt = pv.evt[++m];

                pv.tinj = t; /* save the actual injection event */

                evt.t = t = t + tinject;
                evt.v = v = INJECT_BLOCK(v);
                evt = pv.evt[++m];

                evt.t = t = t + DT_UNBOOST;
                evt.v = v = DELTAP_BLOCK(v);
                evt = pv.evt[++m];

                evt.t = t = t + DT_SWITCH_VENT;
                evt.v = v = SWITCH_VENT(v);
                evt = pv.evt[++m];

                // The word runs 4, then 0, 16, 24, 26, 24 and 16, then 0. Only negative tsamp adds
                // this event, which restores 4 at 990.
                if (pm.tsamp < 0)
                {
                    evt.t = t = t + DT_CFLOW;
                    evt.v = v = SAMPLE_PASS(v);
                    evt = pv.evt[++m];
                }
                pv.tlast = t;
                evt.t = Double.NaN; /* end */
            }
            return (pc == null || pm == null || pv == null) ? -1 : 0;
        }
    }
}
