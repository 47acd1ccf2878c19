/*
 * Builds the timed valve schedule for one module model and supplies the valve bit operations it
 * uses. Each valve is one bit of an int state, and the named helpers set or clear those bits;
 * valve_ops maps an operation id onto one helper. valve_tab resolves each timing from the method,
 * the module configuration or a default. It then writes a fixed sequence of time/state events into
 * a valveTab_t: times below zero cover the sample steps, and times from zero on cover the switch,
 * injection and flushes. inj_chp2p turns one pressure setting into the single pressure value this
 * model uses.
 */
using System;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules.uGC
{
    public class G2801_60760
    {
        /// <summary>
        /// DT_ values are fixed gaps in ms between schedule steps, and _DFLT values replace a
        /// method timing left as NaN; several gaps are 0, so their events share a time.
        /// </summary>
        public static double DT_INJECT_BLOCK = 0;
        public static double DT_SAMP_PASS_1 = 0;                        // (ms)
        public static double DT_PUMP_ON = 10;                           // (ms) 
        public static double TSAMP_DFLT = 0;                            // (ms) <== default
        public static double DT_INJECT_PASS_1 = 0;                      // (ms)
        public static double TBURP_DFLT = 500;                          // (ms) <== default
        public static double DT_SAMP_PASS_2 = 0;                        // (ms)
        public static double TFILL_DFLT = 3000;                         // (ms) <== default
        public static double TSPINDOWN_DFLT = 500;                      // (ms) <== default
        public static double TDWELL_DFLT = 140;                         // (ms) <== default
        public static double TCOMPRESS_DFLT = 328;                      // (ms) <== default
        public static double DT_INJECT_PASS_2 = 2;                      // (ms)
        public static double TINJECT_DFLT = 0;                          // (ms) <== default
        public static double DT_SWITCH_VENT = 4;                        // (ms)
        public static double TFFLUSH_DFLT = 0;                          // (ms) <== default
        public static double DT_BFLUSH_PASS = 2;                        // (ms)
       

        // default backflush time (msec)
        public static double TBFLUSH_DFLT(double tinject, double tfflush)
        {
            // Example: tinject 100 and tfflush 50 give 300 ms.
            return (2*(tinject + tfflush));
        }

        // valve operation definitions
        public static int V_BFLUSH = (1 << 0);                       // mask for back flush
        /// <summary>
        /// In the state int the bits are backflush 1, inject 2, sample 4, forward flush 8 and
        /// switch 16, so state 18 means the inject and switch bits are set.
        /// </summary>
        public static int V_INJECT = (1 << 1);                       // mask for injector
        public static int V_SAMPLE = (1 << 2);                       // mask for sample
        public static int V_FFLUSH = (1 << 3);                       // mask for forward flush
        public static int V_SWITCH = (1 << 4);                       // mask for valve switch
        public static int NORMAL_IDLE = 0;                           // normal valve setting

        public static int BFLUSH_ON(int v)
        { 
            return (v | V_BFLUSH);
        }
        public static int INJECT_ON(int v)
        { 
            return (v | V_INJECT);
        }
        public static int SAMPLE_ON(int v)
        { 
            return (v | V_SAMPLE);
        }
        public static int FFLUSH_ON(int v)
        { 
            return (v | V_FFLUSH);
        }
        public static int SWITCH_ON(int v)
        { 
            return (v | V_SWITCH);
        }

        public static int BFLUSH_OFF(int v)
        { 
            return (v & ~V_BFLUSH);
        }
        public static int INJECT_OFF(int v)
        { 
            return (v & ~V_INJECT);
        }
        public static int SAMPLE_OFF(int v)
        { 
            return (v & ~V_SAMPLE);
        }
        public static int FFLUSH_OFF(int v)
        { 
            return (v & ~V_FFLUSH);
        }
        public static int SWITCH_OFF(int v)
        { 
            return (v & ~V_SWITCH);
        }

        /// <summary>
        /// PASS and BLOCK do not map to one bit value: PASS clears the backflush and inject bits
        /// but sets the sample and forward-flush bits, and BLOCK does the reverse; CHP sets the
        /// switch bit and VENT clears it.
        /// </summary>
        public static int BFLUSH_PASS(int v)
        { 
            return (v & ~V_BFLUSH);
        }
        public static int INJECT_PASS(int v)
        { 
            return (v & ~V_INJECT);
        }
        public static int SAMPLE_PASS(int v)
        { 
            return (v | V_SAMPLE);
        }
        public static int FFLUSH_PASS(int v)
        { 
            return (v | V_FFLUSH);
        }
        public static int SWITCH_CHP(int v)
        { 
            return (v | V_SWITCH);
        }

        public static int BFLUSH_BLOCK(int v)
        { 
            return (v | V_BFLUSH);
        }
        public static int INJECT_BLOCK(int v)
        { 
            return (v | V_INJECT);
        }
        public static int SAMPLE_BLOCK(int v)
        { 
            return (v & ~V_SAMPLE);
        }
        public static int FFLUSH_BLOCK(int v)
        { 
            return (v & ~V_FFLUSH);
        }
        public static int SWITCH_VENT(int v)
        { 
            return (v & ~V_SWITCH);
        }

        /// <summary>
        /// Unknown op ids return -1 and leave pv unchanged; every listed id returns 0.
        /// </summary>
        public static int valve_ops(int op, ref int pv)
        {
            int rc = 0;
            switch ((VALVE_OP_ID)op)            
            {
                case VALVE_OP_ID.VALVE_OP_SWITCH_ON:  pv = SWITCH_ON(pv);  break;
                case VALVE_OP_ID.VALVE_OP_SWITCH_OFF: pv = SWITCH_OFF(pv); break;
                case VALVE_OP_ID.VALVE_OP_SWITCH_CHP: pv = SWITCH_CHP(pv); break;
                case VALVE_OP_ID.VALVE_OP_SWITCH_VENT:pv = SWITCH_VENT(pv);break;

                case VALVE_OP_ID.VALVE_OP_INJECT_ON:   pv = INJECT_ON(pv);   break;
                case VALVE_OP_ID.VALVE_OP_INJECT_OFF:  pv = INJECT_OFF(pv);  break;
                case VALVE_OP_ID.VALVE_OP_INJECT_PASS: pv = INJECT_PASS(pv); break;
                case VALVE_OP_ID.VALVE_OP_INJECT_BLOCK:pv = INJECT_BLOCK(pv);break;
                
                case VALVE_OP_ID.VALVE_OP_SAMPLE_ON:   pv = SAMPLE_ON(pv);   break;
                case VALVE_OP_ID.VALVE_OP_SAMPLE_OFF:  pv = SAMPLE_OFF(pv);  break;
                case VALVE_OP_ID.VALVE_OP_SAMPLE_PASS: pv = SAMPLE_PASS(pv); break;
                case VALVE_OP_ID.VALVE_OP_SAMPLE_BLOCK:pv = SAMPLE_BLOCK(pv);break;

                case VALVE_OP_ID.VALVE_OP_FFLUSH_ON:   pv = FFLUSH_ON(pv);   break;
                case VALVE_OP_ID.VALVE_OP_FFLUSH_OFF:  pv = FFLUSH_OFF(pv);  break;
                case VALVE_OP_ID.VALVE_OP_FFLUSH_PASS: pv = FFLUSH_PASS(pv); break;
                case VALVE_OP_ID.VALVE_OP_FFLUSH_BLOCK:pv = FFLUSH_BLOCK(pv);break;

                case VALVE_OP_ID.VALVE_OP_BFLUSH_ON:   pv = BFLUSH_ON(pv);   break;
                case VALVE_OP_ID.VALVE_OP_BFLUSH_OFF:  pv = BFLUSH_OFF(pv);  break;
                case VALVE_OP_ID.VALVE_OP_BFLUSH_PASS: pv = BFLUSH_PASS(pv); break;
                case VALVE_OP_ID.VALVE_OP_BFLUSH_BLOCK:pv = BFLUSH_BLOCK(pv);break;
                
                default: rc = -1; break;
            }
            return rc;
        }

        /// <summary>
        /// Only one pressure is produced: p0 takes chp as given and p1 is NaN, which make_ttab_md
        /// treats as a channel to skip.
        /// </summary>
        public static int inj_chp2p(double chp, ref double p0, ref double p1)
        {
            p0 = chp;
            p1 = double.NaN;
            return (0);
        }

        /// <summary>
        /// PECKING_ORDER
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        /// <returns></returns>
        public static double PECKING_ORDER(double A, double B, double C)
        {
            // Returns the first of A, B, C that is not NaN; C is returned as is, even if it is
            // NaN.
            if (!double.IsNaN(A)) { return (A); }
            else
            if (!double.IsNaN(B)) { return (B); }
            else                  { return (C); }
        }

        /// <summary>
        /// valve_tab
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="pm"></param>
        /// <param name="pv"></param>
        /// <returns></returns>
        public static int valve_tab(mdcfg_t pc, gcmeth_t pm, ref valveTab_t pv)
        {
            double tbase, tsamp, tburp, tfill, tspindown, tdwell, tcompress, tinject, tfflush, tbflush;

            // The table is built fresh and assigned to pv at the end when pv is non-null, so a
            // failed call still hands back a zeroed table.
            valveTab_t v = new valveTab_t();
            // valveEvt_t is a class, so s refers to a slot and each assignment through s writes
            // into v.evt; m indexes the next free slot.
            valveEvt_t s;
            int m = 0;

            bool err = true;
            if ((pc != null) && (pm != null))
            {
                tsamp      = (double.IsNaN(pm.tsamp     )) ? TSAMP_DFLT     : ((pm.tsamp     ));
                tburp      = (TBURP_DFLT                      );
                tfill      = (TFILL_DFLT                      );
                tspindown  = (double.IsNaN(pm.tspindown )) ? TSPINDOWN_DFLT : ((pm.tspindown ));

                tinject    = (double.IsNaN(pm.tinject   )) ? TINJECT_DFLT   : ((pm.tinject   ));
                tfflush    = (double.IsNaN(pm.tfflush   )) ? TFFLUSH_DFLT   : ((pm.tfflush   ));
                // A NaN backflush time defaults to twice the inject plus forward-flush time, so
                // those two must be resolved first.
                tbflush    = (double.IsNaN(pm.tbflush   )) ? TBFLUSH_DFLT(tinject,tfflush)      : ((pm.tbflush   ));

                // Method value first, then the configuration value scaled by 1000 and rounded
                // (0.15 gives 150), then the default; a NaN configuration value falls through to
                // the default.
                tdwell     = (PECKING_ORDER(pm.tdwell, Math.Round(1000.0*pc.itdwell), TDWELL_DFLT));
                tcompress  = (PECKING_ORDER(pm.tcompress, Math.Round(1000.0*pc.itcompress), TCOMPRESS_DFLT));

                // Any negative timing leaves err set and produces the empty table below.
                if ((tsamp>=0.0) && (tburp>=0.0) && (tfill>=0.0) && (tspindown>=0.0) && (tdwell>=0.0) && (tcompress>=0.0) && (tinject>=0.0) && (tfflush>=0.0) && (tbflush>=0.0))
                {
                    // tprep is the whole span before zero. With defaults tpump = 0+0+500+0+3000 =
                    // 3500 and tprep = 0+0+10+3500 = 3510, so the schedule starts at -3510 and the
                    // fill period ends exactly at 0.
                    v.tpump = tsamp + DT_INJECT_PASS_1 + tburp + DT_SAMP_PASS_2 + tfill;
                    v.tprep = DT_INJECT_BLOCK + DT_SAMP_PASS_1 + DT_PUMP_ON + v.tpump;
                    v.vidle = NORMAL_IDLE;
                    int vop  = v.vidle; 
                    tbase = -v.tprep;
                    // Each step adds its gap to tbase and applies one bit change to the running
                    // state vop. Defaults give: -3510 inject block (2), -3510 sample pass (6),
                    // -3500 sample block (2), -3500 inject pass (0), -3000 inject block (2), -3000
                    // sample pass (6).
                    s = v.evt[m]; s.t = tbase = tbase + DT_INJECT_BLOCK; s.v = vop = INJECT_BLOCK(vop); m++;
                    s = v.evt[m]; s.t = tbase = tbase + DT_SAMP_PASS_1;  s.v = vop =  SAMPLE_PASS(vop); m++;
                    s = v.evt[m]; s.t = tbase = tbase + (DT_PUMP_ON + tsamp); s.v = vop =  SAMPLE_BLOCK(vop); m++;
                    s = v.evt[m]; s.t = tbase = tbase + DT_INJECT_PASS_1; s.v = vop =  INJECT_PASS(vop); m++;
                    s = v.evt[m]; s.t = tbase = tbase + tburp; s.v = vop = INJECT_BLOCK(vop); m++;
                    s = v.evt[m]; s.t = tbase = tbase + DT_SAMP_PASS_2;  s.v = vop =  SAMPLE_PASS(vop); m++;
                    // tbase restarts at 0 here; with defaults, sample block comes at 500 (state 2)
                    // and switch CHP at 640 (state 18).
                    s = v.evt[m]; tbase = 0.0; s.t = tbase = tbase + tspindown;  s.v = vop =  SAMPLE_BLOCK(vop); m++;
                    s = v.evt[m]; s.t = tbase = tbase + tdwell; s.v = vop = SWITCH_CHP(vop); m++;
                    s = v.evt[m];

                    // Example with tinject 100 and tfflush 0: backflush block at 968 (19), inject
                    // pass at 970 (17), switch vent at 1074 (1), backflush pass at 1076 (0).
                    if ((tinject>0)||(tfflush>0))
                    {
                        s.t = tbase = tbase + tcompress; s.v = vop = BFLUSH_BLOCK(vop); m++;
                        s = v.evt[m]; s.t = tbase = tbase + DT_INJECT_PASS_2; s.v = vop = INJECT_PASS(vop); m++;
                        // tinj is the time of the inject-pass event, which make_ttab_md uses as
                        // the base for the run and post-run times.
                        s = v.evt[m]; v.tinj = tbase;
                        if (tfflush > 0.0)
                        {
                            // This forward-flush path writes the most events, 14 in all, with the
                            // terminator in slot 14 of the 16 slots.
                            s.t = tbase = tbase + tinject; s.v = vop = FFLUSH_PASS(vop); m++;
                            s = v.evt[m]; s.t = tbase = tbase + DT_SWITCH_VENT; s.v = vop = SWITCH_VENT(vop); m++;
                            s = v.evt[m]; s.t = tbase = tbase + tfflush; s.v = vop = FFLUSH_BLOCK(vop); m++;
                            s = v.evt[m];
                        }
                        else
                        {
                            s.t = tbase = tbase + tinject + DT_SWITCH_VENT; s.v = vop = SWITCH_VENT(vop); m++;
                            s = v.evt[m];
                        }
                        s.t = tbase = tbase + DT_BFLUSH_PASS; s.v = vop = BFLUSH_PASS(vop); m++;
                        s = v.evt[m];
                    }
                    else
                    {
                        // With no inject and no forward-flush time the backflush bit is never
                        // changed; defaults give switch vent at 968 and inject pass at 970, so
                        // tinj is 970.
                        s.t = tbase = tbase + tcompress;  s.v = vop = SWITCH_VENT(vop);    m++;
                        s = v.evt[m]; s.t = tbase = tbase + DT_INJECT_PASS_2; s.v = vop = INJECT_PASS(vop); m++;
                        s = v.evt[m]; v.tinj = tbase;
                    }
                    // s now refers to the slot after the last event, and its NaN time ends the
                    // list; tlast adds the backflush time to the last step, e.g. 970 + 0 = 970
                    // with defaults.
                    v.tlast = tbase + tbflush; s.t = double.NaN; err = false;
                }
            }
            // On failure the table reads as empty: zero times and a NaN in the first slot.
            if (err)
            {
                v.vidle  = NORMAL_IDLE;
                v.tprep  = 0.0;
                v.tpump  = 0.0;
                v.tinj   = 0.0;
                v.tlast  = 0.0;
                v.evt[0].t   = double.NaN;
            }
            if (pv != null) { pv = v; }
            return ((!err) ? 0 : (-1));
        }
    }
}
