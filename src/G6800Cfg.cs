/*
 * Holds the data for one board in three shapes: static system configuration (extending
 * DBoardSysCfg), user-adjustable settings, and live status. Each shape carries its own
 * EPC-channel, valve and GPIO lists. There are no methods, only defaults.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using PelteTor.DataDef;
using PelteTor.Modules.M6000;

namespace PelteTor.Modules
{
    // 板卡静态参数
    public class G6800SysCfg : DBoardSysCfg
    {
        public SEPC.MODULE_ID ModuleType = SEPC.MODULE_ID.AUX;
        /// <summary>
        /// Every list here starts empty through the [] collection expression, so it is non-null
        /// until something assigns over it.
        /// </summary>
        public List<PelteTor.Modules.M6000.EPCChanSysCfg> EPCList = [];
        public List<ValveSysCfg> ValveList = [];
        public List<P60040.GPIOSysCfg> GPIOList = [];
        public List<ClientCmd> InitCmds = [];
        public List<ClientCmd> CmdList = [];
        public List<ClientCmd> PeriodCmds = [];
        public List<ErrorCfg> ErrorList = [];
        public List<MtdItem> MtdList = [];
        public string EPCCfgPostfix = "配置";
        public string GasTypeText = "气体类型";
    }

    // 板卡用户侧可调参数
    public class G6800UsrCfg
    {  
        public double CoefThreshold { get; set; } = 1000;
        public double CoefValue { get; set; } = 0.667;
        /// <summary>
        /// NegTimes and OpenLog are plain fields, unlike the auto-properties beside them, so
        /// reflection that reads properties alone will not see them.
        /// </summary>
        public double NegTimes = 1;
        public bool AutoFlowZero { get; set; } = false;
        public List<PelteTor.Modules.M6000.EPCChanUsrCfg> EPCList = [];
        public List<ValveUsrCfg> ValveList = [];
        public List<P60040.GPIOUsrCfg> GPIOList = [];
        public bool OpenLog = false;
    }
    // 板卡状态和参数
    public class G6800Status
    {
        /// <summary>
        /// EPCType starts as INVALID and stays that way until something sets it.
        /// </summary>
        public EPC_TYPE EPCType = EPC_TYPE.INVALID;
        public INLET_TYPE InletType = INLET_TYPE.AUX;
        public DET_TYPE DetType = DET_TYPE.TCD;
        public List<GAS_TYPE> GasTypeList = [];
        public List<G6800CalType> CalTypeList = [];
        /// <summary>
        /// These readings default to 0 until they are filled.
        /// </summary>
        public double Temperature { get; set; }
        public double ActorI { get; set; }
        public double ActorV { get; set; }
        public List<PelteTor.Modules.M6000.EPCChanStatus> EPCList = [];
        public List<ValveStatus> ValveList = [];
        public List<P60040.GPIOStatus> GPIOList = [];
    }
}
