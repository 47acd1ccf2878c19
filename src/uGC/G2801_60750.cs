/*
 * Builds valve-event tables for a three-valve variant with inject, sample and switch, and no
 * deltap valve. For that reason valve_ops rejects deltap op ids and inj_chp2p yields no second
 * pressure. valve_tab keeps the single sample-open preparation step; the run closes sample,
 * switches to carrier, injects directly after tcompress, and vents DT_SWITCH_VENT after the
 * injection ends.
 */
using System;
namespace PelteTor.Modules.uGC
{
    public class G2801_60750
    {
        public static double DT_PUMP_ON = 10; /* ms */
        public static double TSPINDOWN_DFLT = 500; /* ms */
        public static double TDWELL_DFLT = 140; /* ms */
        public static double TCOMPRESS_DFLT = 330; /* ms */
        public static double TINJECT_DFLT = 0; /* ms */
        public static double DT_SWITCH_VENT = 10; /* ms */
        public static double DT_CFLOW = 10; /* ms */

        public static int V_INJECT = 1 << 1; /* Inject on sample pump outlet */
        /// <summary>
        /// Sample is 1 &lt;&lt; 3 here, the bit that the four-valve variants use for deltap, so
        /// valve words from different variants do not share a layout.
        /// </summary>
        public static int V_SAMPLE = 1 << 3; /* Sample on detector inlet */
        public static int V_SWITCH = 1 << 4; /* Pump switch to carrier */

        public static int NORMAL_IDLE = 0; /* V_SAMPLE not set */
        public static int CFLOW_IDLE = V_SAMPLE; /* V_SAMPLE set */


        public static int INJECT_ON(int v) => v | V_INJECT; /* ON: v V_INJECT */
        public static int SAMPLE_ON(int v) => v | V_SAMPLE;
        public static int SWITCH_ON(int v) => v | V_SWITCH;

        public static int INJECT_OFF(int v) => v & ~V_INJECT;
        public static int SAMPLE_OFF(int v) => v & ~V_SAMPLE;
        public static int SWITCH_OFF(int v) => v & ~V_SWITCH;

        /*
         * Bits - select valve states
         */
        public static int INJECT_PASS(int v) => v | V_INJECT; /* PASS: v | V_INJECT */
        public static int SAMPLE_PASS(int v) => v | V_SAMPLE;
        public static int SWITCH_CHP(int v) => v | V_SWITCH;

        public static int INJECT_BLOCK(int v) => v & ~V_INJECT;
        public static int SAMPLE_BLOCK(int v) => v & ~V_SAMPLE; /* BLOCK: v & ~V_SAMPLE */
        public static int SWITCH_VENT(int v) => v & ~V_SWITCH;
        /// <summary>
        /// Returns 0 after a known op; deltap ids and any other unknown id return -1 and leave pv
        /// unchanged.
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

                default:
                    ret = -1; break;
            }
            return ret;
        }
        /// <summary>
        /// p0 copies chp and p1 is NaN for every input; the result is always 0.
        /// </summary>
        public static int inj_chp2p(double chp, ref double p0, ref double p1)
        {
            p0 = chp;
            p1 = Double.NaN;
            return 0;
        }

        /// <summary>
        /// Returns A unless it is NaN, then B unless it is NaN, otherwise C.
        /// </summary>
        public static double PECKING_ORDER(double A, double B, double C)
        {
            if (!Double.IsNaN(A)) return A;
            if (!Double.IsNaN(B)) return B;
            return C;
        }
        /// <summary>
        /// Gives -1 and writes nothing on any null argument, otherwise 0. pv.evt needs 7 slots for
        /// nonzero tsamp and 6 for zero, including the NaN end slot.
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
                // Module values are scaled by 1000 and rounded, so 0.14 becomes 140; NaN module
                // values leave the default in force.
                tdwell = PECKING_ORDER(pm.tdwell, Math.Round(1000 * pc.itdwell), TDWELL_DFLT);
                tcompress = PECKING_ORDER(pm.tcompress, Math.Round(1000 * pc.itcompress), TCOMPRESS_DFLT);

                if (pm.tsamp < 0)
                {
                    pv.tprep = 0;
                    pv.tpump = 0;
                }
                else
                {
                    // tsamp 250 gives tprep 260 with one sample-open event at -260. Zero tsamp
                    // sets tprep 10 and adds no event.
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
                // With the defaults, events fall at 500, 640, 970, 970 and 980, plus 990 for
                // negative tsamp.
                evt.t = t = t + tspindown;
                evt.v = v = SAMPLE_BLOCK(v);
                evt = pv.evt[++m];

                evt.t = t = t + tdwell;
                evt.v = v = SWITCH_CHP(v);
                evt = pv.evt[++m];

                // Injection follows compression with no boost step, so tinj is tspindown + tdwell
                // + tcompress, 970 by default.
                evt.t = t = t + tcompress;
                evt.v = v = INJECT_PASS(v);
                evt = pv.evt[++m];

                pv.tinj = t; /* save the actual injection event */

                evt.t = t = t + tinject;
                evt.v = v = INJECT_BLOCK(v);
                evt = pv.evt[++m];

                evt.t = t = t + DT_SWITCH_VENT;
                evt.v = v = SWITCH_VENT(v);
                evt = pv.evt[++m];

                // With negative tsamp the word moves 8, 0, 16, 18, 16, 0 and ends at 8, back at
                // CFLOW_IDLE.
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
