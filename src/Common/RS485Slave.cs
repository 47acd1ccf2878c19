using System.Collections.Generic;
using PelteTor.DataDef;

namespace PelteTor.Common
{
    /// <summary>
    /// Base of the modules that sit on an RS-485 bus behind an RS485Master or a SocketMaster.
    /// Each slave declares its own IsExist, HandShake and PeriodSend; the master reaches them
    /// through Poll.
    /// </summary>
    public class RS485Slave
    {
        protected bool _isExist;
        protected List<IModule> _modules;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }

        /// <summary>
        /// One turn of the bus: a slave that is absent gets a handshake, a present one a cycle.
        /// </summary>
        internal static void Poll(List<RS485Slave> slaves)
        {
            foreach (dynamic c in slaves.ToArray())
            {
                if (!c.IsExist())
                {
                    c.HandShake();
                }
                else
                {
                    c.PeriodSend();
                }
            }
        }
    }
}
