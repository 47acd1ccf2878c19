namespace PelteTor.Modules
{
    using System.Collections.Generic;

    public class SEPCUsrCfg
    {
        public bool OpenLog;
        /// <summary>
        /// Alarm range per channel, in the same order and number as SEPCSysCfg.Modules.
        /// </summary>
        public List<SEPC.UsrCfgItem> UsrList = new List<SEPC.UsrCfgItem>();
    }
}
