/*
 * System configuration for a module with any number of detectors, inlets, columns and EPC names,
 * one oven, client command lists, error definitions and method items.
 */
namespace PelteTor.Modules
{
    using EngrFileOpClass;
    using System.Collections.Generic;
    using PelteTor.DataDef;
    using PelteTor.Modules.M6000;

    public class M6000SysCfg
    {
        public uint ModuleId;

        public string Name;

        public string TempCtrlName;

        /// <summary>
        /// Unlike the list and oven fields, InjectMtd has no initializer and stays null until it is
        /// assigned.
        /// </summary>
        public MtdItem InjectMtd;

        public List<MDetSysCfg> DetCfgs = new List<MDetSysCfg>();
        public List<MInletSysCfg> InletCfgs = new List<MInletSysCfg>();
        public List<MColumnSysCfg> ColCfgs = new List<MColumnSysCfg>();
        public List<string> EPCNames = new List<string>();

        public OvenSysCfg OvenCfg = new OvenSysCfg();
        /// <summary>
        /// Commands are kept in three separate lists: general, initialization and periodic.
        /// </summary>
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<ClientCmd> PeriodCmds = new List<ClientCmd>();
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();

        public List<MtdItem> MtdList = new List<MtdItem>();

    }
}
