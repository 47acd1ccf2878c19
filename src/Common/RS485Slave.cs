using System.Collections.Generic;
using PelteTor.DataDef;

namespace PelteTor.Common
{
    /// <summary>
    /// RS-485 总线从站的基类 (挂在 RS485Master 或 SocketMaster 上);
    /// 各从站自带 IsExist、HandShake、PeriodSend, 主站通过 Poll 调用
    /// </summary>
    public class RS485Slave
    {
        protected bool _isExist;
        protected List<IModule> _modules;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }

        /// <summary>
        /// 总线轮询一轮: 不在线的从站握手, 在线的从站执行一个周期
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
