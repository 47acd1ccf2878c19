using PelteTor.Common;
using PelteTor.Logger;

namespace PelteTor.Modules.uGC
{
    /// <summary>
    /// Model wrapper that passes every call straight to G2801_60750, so this model shares that
    /// one's valve timing.
    /// </summary>
    public class G2801_60755
    {
        /// <summary>
        /// valve_ops
        /// </summary>
        /// <param name="op"></param>
        /// <param name="pv"></param>
        /// <returns></returns>
        public static int valve_ops(int op, ref int pv)
        {
            // Returns the delegate's code unchanged; callers treat 0 as success.
            return G2801_60750.valve_ops(op, ref pv);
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
            return G2801_60750.inj_chp2p(chp, ref p0, ref p1);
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
            // The table comes entirely from G2801_60750's sequence, so changing that class changes
            // this model too.
            return G2801_60750.valve_tab(pc, pm, ref pv);
        }
    }
}
