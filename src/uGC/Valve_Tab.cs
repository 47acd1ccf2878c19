/*
 * Routes valve-table building, valve bit operations and pressure conversion to a per-model class
 * picked by the exact ipn string of the module configuration. It also turns a built valveTab_t
 * plus the method into GCIO time-table command strings. valve_tab fills the table first;
 * make_ttab_md then emits TTCreate for both tables, one TTSetValve per distinct event time and
 * optional post-run pressure commands. It ends with TT_End for both tables, or TTDelete for both
 * if a pressure conversion fails. The string helpers return an empty string when their name or
 * time is out of range.
 */
using System;
using System.Collections.Generic;
using PelteTor.Common;
using PelteTor.Logger;

namespace PelteTor.Modules.uGC
{
    public class Valve_Tab
    {
        // max #commands per time-table
        public static int VPROG_NMAX = 16;
        //
        // GCIO time table identifiers
        public static string TT_SAMPLE = "ttRun";                       // injection sequence
        /// <summary>
        /// make_ttab_md puts events before time zero into ttRun, and events from zero on plus the
        /// post-run pressure commands into ttInj.
        /// </summary>
        public static string TT_INJECT = "ttInj";                       // post run chp sequence
        //
        // maximum comand time
        public static double GCIO_TTAB_DTMAX = 1000000000;             // maximum time step
        /// <summary>
        /// gcio_TTValves uses the detector count for md above 0 and the control-module count
        /// otherwise; both are 5.
        /// </summary>
        public static int GCIO_DM_NVALVES = GCIO.DM_NVALVES;
        public static int GCIO_CM_NVALVES = GCIO.CM_NVALVES;

        /// <summary>
        /// valve_tab
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="pm"></param>
        /// <param name="pv"></param>
        /// <returns></returns>
        public static int valve_tab(mdcfg_t pc, gcmeth_t pm, ref valveTab_t pv)
        {
            // rc stays 1 when pc is null or its ipn matches none of the five models.
            int rc = 1;
            if (pc != null)
            {
                if ("G2801-60740" == pc.ipn) { rc = G2801_60740.valve_tab(pc, pm, ref pv); }
                else
                if ("G2801-60741" == pc.ipn) { rc = G2801_60741.valve_tab(pc, pm, ref pv); }
                else
                if ("G2801-60755" == pc.ipn) { rc = G2801_60755.valve_tab(pc, pm, ref pv); }
                else
                if ("G2801-60760" == pc.ipn) { rc = G2801_60760.valve_tab(pc, pm, ref pv); }
                else
                if ("G2801-60770" == pc.ipn) { rc = G2801_60770.valve_tab(pc, pm, ref pv); }
            }
            // Only a model's 0 counts as success; 1 (unknown ipn or null pc) and a model's -1 fail.
            return ((rc == 0) ? 0 : (-1));
        }

        /// <summary>
        /// inj_chp2p
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="chp"></param>
        /// <param name="pA"></param>
        /// <param name="pB"></param>
        /// <returns></returns>
        public static int inj_chp2p(mdcfg_t pc, double chp, ref double pA, ref double pB) 
        {
            // Only rc of 1 (no model matched) fails here, and then both pressures become NaN and
            // -1 is returned.
            int rc = 1;
            double A = 0.0, B = 0.0;
            if (pc != null)
            {
                if ("G2801-60740" == pc.ipn) { rc = G2801_60740.inj_chp2p(chp, ref A, ref B); }
                else
                if ("G2801-60741" == pc.ipn) { rc = G2801_60741.inj_chp2p(chp, ref A, ref B); }
                else
                if ("G2801-60755" == pc.ipn) { rc = G2801_60755.inj_chp2p(chp, ref A, ref B); }
                else
                if ("G2801-60760" == pc.ipn) { rc = G2801_60760.inj_chp2p(chp, ref A, ref B); }
                else
                if ("G2801-60770" == pc.ipn) { rc = G2801_60770.inj_chp2p(chp, ref A, ref B); }
            }
            pA = (rc == 1) ? double.NaN : A;
            pB = (rc == 1) ? double.NaN : B;
            return ((rc != 1) ? 0 : (-1));
        }

        /// <summary>
        /// valve_ops
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="op"></param>
        /// <param name="pv"></param>
        /// <returns></returns>
        public static int valve_ops(mdcfg_t pc, int op, ref int pv)
        {
            // A matched model returns -1 for an unknown op and leaves pv unchanged.
            int rc = 1;
            if (pc != null)
            {
                if ("G2801-60740" == pc.ipn) { rc = G2801_60740.valve_ops(op, ref pv); }
                else
                if ("G2801-60741" == pc.ipn) { rc = G2801_60741.valve_ops(op, ref pv); }
                else
                if ("G2801-60755" == pc.ipn) { rc = G2801_60755.valve_ops(op, ref pv); }
                else
                if ("G2801-60760" == pc.ipn) { rc = G2801_60760.valve_ops(op, ref pv); }
                else
                if ("G2801-60770" == pc.ipn) { rc = G2801_60770.valve_ops(op, ref pv); }
            }
            return ((rc == 0) ? 0 : (-1));
        }
		
        /// <summary>
        /// gcio_TTValves
        /// </summary>
        /// <param name="md"></param>
        /// <param name="name"></param>
        /// <param name="msec"></param>
        /// <param name="sense"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static string gcio_TTValves(int md, string name, double msec, int sense, int mask)
        {
            int i, bit; 
            string buf = "";
            // Bit 1 of sense and mask is valve 1. Example: md 0, name ttInj, msec 140, sense 3 and
            // mask -1 give "TTSetValve ttInj 140 1 ON, 2 ON, 3 OFF, 4 OFF, 5 OFF" after the
            // trailing comma is trimmed. A valve outside the mask adds seven spaces, and trailing
            // ones are trimmed.
            int nvalves = (md > 0) ? GCIO_DM_NVALVES : GCIO_CM_NVALVES;
            // msec is written with no decimals, so fractional times are rounded; a NaN time fails
            // both bounds and yields an empty string.
            if ((!string.IsNullOrEmpty(name)) && (0.0<=msec) && (msec<=GCIO_TTAB_DTMAX))
            {
                buf = $"TTSetValve {name} {msec:0}";
                for (i = 1, bit = 1; i <= nvalves; i++, bit += bit) 
                {
                    if ((bit & mask) > 0) { buf += $" {i} " + (((sense & bit) > 0) ? "ON" : "OFF") + ","; }
                    else                  { buf += "       ";    }
                }
                buf = buf.TrimEnd(new char[] { ' ', ',' });
            }
            return (buf);
        }

        /// <summary>
        /// gcio_TTCommand
        /// </summary>
        /// <param name="md"></param>
        /// <param name="name"></param>
        /// <param name="msec"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        public static string gcio_TTCommand(int md, string name, double msec, string buf)
        {
            // Produces e.g. "TTCmd ttInj 60970 TCSet PressA 12.5 ON"; an empty name or an
            // out-of-range time gives an empty string.
            string err = "";
            if ((!string.IsNullOrEmpty(name)) && (0.0 <= msec) && (msec <= GCIO_TTAB_DTMAX)) 
            { err = $"TTCmd {name} {msec:0} {buf}"; }
            return (err);
        }

        /// <summary>
        /// gcio_TTDelete
        /// </summary>
        /// <param name="md"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string gcio_TTDelete(int md, string name)
        {
            string err = "";
            if (!string.IsNullOrEmpty(name)) { err = "TTDelete " + name; }
            return (err);
        }

        /// <summary>
        /// make_ttab_md
        /// </summary>
        /// <param name="md"></param>
        /// <param name="pc"></param>
        /// <param name="pm"></param>
        /// <param name="pv"></param>
        /// <param name="tpoff"></param>
        /// <returns></returns>
        public static List<string> make_ttab_md(int md, mdcfg_t pc, gcmeth_t pm, valveTab_t pv, double tpoff)
        {
            // overflow ORs the 0/-1 results of inj_chp2p, so any failed conversion leaves it
            // non-zero.
            int overflow = 0;
            double tbase; 
            double pA = double.NaN, pB = double.NaN;
            string buf = "";

            var err = new List<string>();
            err.Add("TTCreate " + TT_SAMPLE);
            err.Add("TTCreate " + TT_INJECT);
            for (int iii=0;iii<pv.evt.Length;iii++)
            {
                // A NaN time ends the event list.
                if (double.IsNaN(pv.evt[iii].t)) { break; }
                var evt = pv.evt[iii];
                // Of events sharing one time only the last is sent, so it carries the final state;
                // a full table without terminator ends at its last slot.
                if (iii + 1 == pv.evt.Length || evt.t != pv.evt[iii+1].t)
                {
                    // Events before zero are shifted by tpoff into ttRun: with tpoff 3510, an
                    // event at -3510 goes out at 0 and one at -3000 at 510. Mask -1 lists every
                    // valve's state.
                    if (evt.t < 0.0) { err.Add(gcio_TTValves(md, TT_SAMPLE, tpoff + evt.t, evt.v, -1)); }
                    else             { err.Add(gcio_TTValves(md, TT_INJECT, evt.t, evt.v, -1)); }
                }
            }
            // Post-run pressure is scheduled only when tpost is positive and the post pressure
            // differs from the run pressure.
            if ((overflow == 0) && (pm.tpost > 0) && (pm.chppost != pm.chprun)) 
            { 
                // Example: tinj 970, trun 60000 and tpost 30000 set the post pressure at 60970 and
                // restore the run pressure at 90970. A NaN channel is skipped, so a model giving
                // one pressure sends only PressA.
                tbase = pv.tinj + pm.trun;
                overflow |= inj_chp2p(pc, pm.chppost, ref pA, ref pB);
                if (!double.IsNaN(pA)) 
                {
                    buf = $"TCSet PressA {pA:0.0} ON";
                    err.Add(gcio_TTCommand(md, TT_INJECT, tbase, buf));
                }
                if (!double.IsNaN(pB)) 
                {
                    buf = $"TCSet PressB {pB:0.0} ON";
                    err.Add(gcio_TTCommand(md, TT_INJECT, tbase, buf));
                }
                tbase += pm.tpost;
                overflow |= inj_chp2p(pc, pm.chprun, ref pA, ref pB);
                if (!double.IsNaN(pA)) 
                {
                    buf = $"TCSet PressA {pA:0.0} ON";
                    err.Add(gcio_TTCommand(md, TT_INJECT, tbase, buf));
                }
                if (!double.IsNaN(pB)) 
                {
                    buf = $"TCSet PressB {pB:0.0} ON";
                    err.Add(gcio_TTCommand(md, TT_INJECT, tbase, buf));
                }
                if (overflow != 0) { Log.Error("make_ttab_md  Press fault"); }
            }
            if (overflow == 0)
            {
                // ttInj ends at the later of tlast and the end of the post-run period, and ttRun
                // ends at tpoff, which is where the shifted events before zero end.
                tbase = Math.Max(pv.tlast, pv.tinj + pm.trun + pm.tpost);
                err.Add(gcio_TTCommand(md, TT_SAMPLE, tpoff, "TT_End"));
                err.Add(gcio_TTCommand(md, TT_INJECT, tbase, "TT_End"));
            }
            // On a failed conversion both tables are deleted after any commands already added.
            if (overflow != 0)
            {
                err.Add(gcio_TTDelete(md, TT_SAMPLE));
                err.Add(gcio_TTDelete(md, TT_INJECT));
            }
            return (err);
        }
    }
}
