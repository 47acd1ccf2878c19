namespace PelteTor.Modules
{
    using System.Collections.Generic;
    using PelteTor.DataDef;

    public class SEPCSysCfg
    {
        public string IP = "127.0.0.1";
        public string Name;
        public uint ModuleId;
        /// <summary>
        /// Two-character address of the board: commands go as DT{CmdId}PR, replies come as {CmdId}DTPR.
        /// </summary>
        public string CmdId = "ss";
        /// <summary>
        /// One entry per named channel, stored at module*3+channel.
        /// </summary>
        public List<SEPC.ModuleCfg> Modules = new List<SEPC.ModuleCfg>();
        public List<SEPC.FIDIgnCfg> FIDCfg = new List<SEPC.FIDIgnCfg>();
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<ClientCmd> PeriodCmds = new List<ClientCmd>();
        public List<MtdItem> MtdList = new List<MtdItem>();
    }
}
