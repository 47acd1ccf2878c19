/*
 * Holds configuration for an MFCFAS module: a system-level class with connection defaults,
 * command, method and error lists and display strings, and a user-level class adding two
 * calibration values and a maximum flow.
 */
using System.Collections.Generic;
using PelteTor;
using PelteTor.DataDef;
namespace PelteTor.Modules
{
    public class MFCFASSysCfg
    {
        public string ComId { get; set; } = "01";
        public uint ModuleId;
        public string Name;
        public string IP = "192.168.1.53";
        public int Port = 10005;
        public int ID = 1;
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<MtdItem> MtdList = new List<MtdItem>();

        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();

        public string MFCName = "零气流量";
        public string ValveName = "零气截止阀";
        /// <summary>
        /// Composite format string with two placeholders, {0} and {1}, so callers must supply two
        /// arguments to string.Format.
        /// </summary>
        public string StrMaxFlowError = "{0}设置值超出最大流量{1}sccm,实际值无法达到";
    }

    public class MFCFASUsrCfg : MFCItemUsrCfg
    {
        public double Calib20 = 0;
        public double Calib80 = 0;
        public double MaxFlow = 2000;
    }
}
