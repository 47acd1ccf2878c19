/*
 * Holds the data for one MFC module: system settings with default connection endpoint, command and
 * error lists, and display names; user settings adding two calibration values; and runtime status
 * with raw and converted flow readings.
 */
using PelteTor.DataDef;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace PelteTor.Modules
{
    public class MFCAK3SysCfg
    {
        public uint ModuleId;
        public string Name;
        public string ComId;
        public string IP = "192.168.0.250";
        public int Port = 9001;

        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<MtdItem> MtdList = new List<MtdItem>();
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        public string MFCName = "零气流量";
        public string ValveName = "零气截止阀";
        /// <summary>
        /// {0} receives a display name and {1} the maximum flow in sccm.
        /// </summary>
        public string StrMaxFlowError = "{0}设置值超出最大流量{1}sccm,实际值无法达到";

    }

    public class MFCAK3UsrCfg: MFCItemUsrCfg
    {
        public double Calib20;
        public double Calib80;
    }

    public class MFCAK3Status
    {
        public double RawActFlow;
        public double RawSetFlow;
        public double ActFlow;//MFC实际流量
        public double SetFlow;//MFC设置流量
        public double MaxFlow;
        public double UserZero;
        public int OffCount;
    }
}
