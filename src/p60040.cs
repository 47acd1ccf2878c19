/*
 * Groups one board's data into three containers: system settings, user settings and runtime
 * status. Each holds parallel lists of thermal zones, valves and GPIO entries, with command lists
 * on the system side. All lists start empty rather than null, so a new instance can be iterated
 * before anything is added.
 */
using PelteTor.DataDef;
using System.Collections.Generic;
using System.Xml.Serialization;
using static P60040.GPIOOpt;
using P60040;


namespace PelteTor.Modules
{
    public class P60040SysCfg : DBoardSysCfg
    {
        public List<ThermSysCfg> ThermList = new List<ThermSysCfg>();
        public List<ValveSysCfg> ValveList = new List<ValveSysCfg>();
        public List<P60040.GPIOSysCfg> GPIOList = new List<P60040.GPIOSysCfg>();   
        
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<ClientCmd> PeriodCmds = new List<ClientCmd>();

        /// <summary>
        /// Default label and message strings in Chinese, kept unless the serialized data supplies
        /// an element with the same name.
        /// </summary>
        public string OvenName = "炉膛温度";
        public string CoolSpeedText = "炉膛降温速度";
        public string OvenReadyTimeText = "炉膛平衡时间";
        public string MaxUpValueText = "因超温已停止工作,所有温区均关闭";
        public string MaxUpTimeText = "长时间无法升到设定温度,关闭当前温区";
        public string MaxDownTimeText = "长时间无法降到设定温度,关闭当前温区";
    }

    public class P60040UsrCfg 
    {
        public bool OpenLog = false;
        public List<ThermUsrCfg> ThermList = new List<ThermUsrCfg>();
        public List<ValveUsrCfg> ValveList = new List<ValveUsrCfg>();
        public List<P60040.GPIOUsrCfg> GPIOList = new List<P60040.GPIOUsrCfg>();

        public List<MtdItem> MtdList = new List<MtdItem>();


        public double NegTimes = 1.0;

        public ThermFanCfg Fan = new ThermFanCfg();

    }

    public class P60040Status 
    {
        public double StepMotorAngle = 0;
        public ThermPCBType PCBType = ThermPCBType.NORMAL;
        public double RecordTime = 0;

        public List<ThermStatus> ThermList = new List<ThermStatus>();
        public List<ValveStatus> ValveList = new List<ValveStatus>();
        public List<P60040.GPIOStatus> GPIOList = new List<P60040.GPIOStatus>();
        public ThermFanStatus Fan = new ThermFanStatus();

        /// <summary>
        /// Starts at -1, which is not a valid index into any list.
        /// </summary>
        public int OvenIndex = -1;
    }
}
