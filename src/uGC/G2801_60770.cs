using PelteTor.Common;

namespace PelteTor.Modules.uGC
{
    /// <summary>
    /// Model wrapper that passes every call straight to G2801_60760.
    /// </summary>
    public class G2801_60770
    {
        /// <summary>
        /// valve_ops
        /// </summary>
        /// <param name="op"></param>
        /// <param name="pv"></param>
        /// <returns></returns>
        public static int valve_ops(int op, ref int pv)
        {
            // Uses the same operation ids and returns the same codes as G2801_60760.
            return G2801_60760.valve_ops(op, ref pv);
        }

        /// <summary>
        /// inj_chp2p
        /// </summary>
        /// <param name="chp"></param>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <returns></returns>
        public static int inj_chp2p(double chp, ref double p0, ref double p1)
        {
            return G2801_60760.inj_chp2p(chp, ref p0, ref p1);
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
            // Any change to G2801_60760's timing constants also changes this model's table.
            return G2801_60760.valve_tab(pc, pm, ref pv);
        }
    }
}
