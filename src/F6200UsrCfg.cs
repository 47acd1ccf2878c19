using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// F6200用户配置信息
    /// </summary>
    public class F6200UsrCfg
    {
        /// <summary>
        /// 点火尝试次数
        /// </summary>
        public int IgnTryTimes = 4;

        /// <summary>
        /// 点火器自动预点火，
        /// </summary>
        public bool IgnAfterReady = true;

        /// <summary>
        /// 获取电流配置
        /// </summary>
        public SignalCfg SignalCfg = new SignalCfg() { Unit = "pA" };
    }
}
