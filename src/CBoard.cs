/*
 * Drives a control board over a text command link as a module. Init reads the XML system
 * configuration, indexes GPIOs by name and by device Id, indexes named commands, registers reply
 * handlers and connects to the configured address or the one WebApi supplies. The base-class
 * overrides read the serial number and version in HandShake and run the start-up commands in
 * InitClient. PeriodSend polls the input GPIOs and drives output GPIOs from values other modules
 * report through GetData. Requests reach the board through SetMtdValue and SetRunState, and
 * doGetGPIO turns input changes into DataChanged events. The GPIOCfg and PumpCfg objects inside
 * the system configuration hold the live IsOn state that GetGPIO and GetData return.
 */
using System;
using System.Collections.Generic;

using PelteTor.DataDef;
using PelteTor.Common;
using System.Threading;
using System.Net.Sockets;
using PelteTor.Logger;
using System.Xml.Serialization;

namespace PelteTor.Modules
{
    #region 配置list
    //系统配置
    public class CBoardSysCfg
    {
        /// <summary>
        /// Key under which ConnectBeginTrying and ConnectTried raise and clear connection errors.
        /// </summary>
        public uint ModuleId;

        public string Name;

        /// <summary>
        /// When this is empty, Init connects to the address returned by WebApi instead, still using
        /// Port.
        /// </summary>
        public string IP = "127.0.0.1";
        public int Port = 9001;

        //GPIO配置
        public List<CBoard.GPIOCfg> GPIOs = new List<CBoard.GPIOCfg>();

        //风机配置
        public List<CBoard.PumpCfg> PumpList = new List<CBoard.PumpCfg>();
        //命令配置
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        //开机流程
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        //操作列表
        public List<MtdItem> MtdList = new List<MtdItem>();
    }

    //用户配置
    public class CBoardUsrCfg
    {
    }
    #endregion

    public class CBoard : ClientInterface, IModule
    {
        #region 定义
        /// <summary>
        /// Values count up from 2, so CTRL_RELAY1..6 are 2..7, CTRL_LED1 is 8, CTRL_BEEP is 9 and
        /// CTRL_INPUT1..8 are 10..17.
        /// </summary>
        public enum GPIOID :int
        {
            CTRL_RELAY1 = 2,
            CTRL_RELAY2,
            CTRL_RELAY3,
            CTRL_RELAY4,
            CTRL_RELAY5,
            CTRL_RELAY6,
            CTRL_LED1,
            CTRL_BEEP,
            CTRL_INPUT1,
            CTRL_INPUT2,
            CTRL_INPUT3,
            CTRL_INPUT4,
            CTRL_INPUT5,
            CTRL_INPUT6,
            CTRL_INPUT7,
            CTRL_INPUT8
        }


        #endregion

        #region 核心功能
        private static CBoard mSelf;

        private CBoardSysCfg _sysCfg;
        private CBoardUsrCfg _usrCfg;

        //存储每一个IO状态字节
        private Dictionary<int, int> _idIndex = new Dictionary<int, int>();
        /// <summary>
        /// _ioIndex maps a GPIO Name and _idIndex maps a GPIO Id to its position in _sysCfg.GPIOs.
        /// _cmdIndexs maps a command name to its position in CmdList. If two entries share a key,
        /// the later position wins.
        /// </summary>
        private Dictionary<string, int> _ioIndex = new Dictionary<string, int>();
        private Dictionary<string, int> _cmdIndexs = new Dictionary<string, int>();

        private string _version = "-------------";
        public string SN { get; set; } = "--------";

        private List<IModule> _modules;
        #endregion

        #region 属性
        //获取系统配置文件
        public CBoardSysCfg SysCfg
        {
            get { return _sysCfg; }
            set { _sysCfg = value; }
        }

        //获取用户配置文件
        public CBoardUsrCfg UsrCfg
        {
            get { return _usrCfg; }
            set { _usrCfg = value; }
        }
        #endregion

        #region 流程
        public event ModuleDef.DataChangedFunc DataChanged;

        public event ModuleDef.ModuleStateFunc StateChanged;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }

        public static CBoard GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new CBoard();
            }
            return mSelf;
        }

        public CBoard()
        {
        }
        ~CBoard()
        {

        }

        /// <summary>
        /// Returns false without connecting when the system file yields null. Otherwise it builds
        /// the lookup tables, registers the reply handlers, connects, and sounds a beep.
        /// </summary>
        public bool Init(string sysCfg, string usrCfg)
        {
            _sysCfg = mConfig.XmlRead(sysCfg, typeof(CBoardSysCfg), false) as CBoardSysCfg;
            _usrCfg = mConfig.XmlRead(usrCfg, typeof(CBoardUsrCfg), false) as CBoardUsrCfg;
            if (_sysCfg == null)
            {
                return false;
            }
            //初始化状态读取
            for (int i=0;i<_sysCfg.GPIOs.Count;i++)
            {
                _ioIndex[_sysCfg.GPIOs[i].Name] = i;
                _idIndex[_sysCfg.GPIOs[i].Id] = i;
                //获取输入IO状态
                if (!_sysCfg.GPIOs[i].IsOut && _sysCfg.GPIOs[i].Available)
                {
                    _inputIOs += " " + _sysCfg.GPIOs[i].Id.ToString();
                }
            }

            //记录命令
            for (int i=0;i<_sysCfg.CmdList.Count;i++)
            {
                _cmdIndexs[_sysCfg.CmdList[i].name] = i;
            }

            // Registers doGetGPIO and doConnect with the base class under these two strings.
            // doConnect is the handler that sets bIsConnect.
            AddParseFunc("..C000GetGPIO", doGetGPIO);
            AddParseFunc("+", doConnect);
            if (!string.IsNullOrEmpty(_sysCfg.IP))
            {
                Init(_sysCfg.IP, _sysCfg.Port);
            }
            else
            {
                Init(WebApi.GetInstance().GetIP(), _sysCfg.Port);
            }
            Sounder.Beep();

            return true;
        }

        public void Run()
        {
        }

        public List<IModule> GetChildren()
        {
            return null;
        }

        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
        }

        /// <summary>
        /// Resolves data.Name in a fixed order: GPIO name first, then named command, then available
        /// pump. A name matching none of them returns false, and any exception is logged and also
        /// returns false.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            try
            {
                int iIndex = 0;


                //设置GPIO
                if (_ioIndex.TryGetValue(data.Name, out iIndex))
                {
                    // A GPIO request needs at least one parameter, and the GPIO must be marked
                    // Available. The first parameter is converted to a bool and passed to SetGPIO.
                    if (data.Params.Count < 1)
                    {
                        return false;
                    }
                    if (!_sysCfg.GPIOs[iIndex].Available)
                    {
                        return false;
                    }

                    return SetGPIO(data.Name, Convert.ToBoolean(data.Params[0].Value));
                }
                else if (_cmdIndexs.TryGetValue(data.Name, out iIndex))
                {
                    // Each argument's conversion follows the runtime type of the matching
                    // paramList entry: int entries give Convert.ToInt32, string entries give
                    // ToString, and any other type leaves null. Example: template "X {0}" with an
                    // int entry and value "5" sends "X 5".
                    object[] objs = new object[_sysCfg.CmdList[iIndex].paramList.Count];
                    for (int i = 0; i < objs.Length; i++)
                    {
                        if (_sysCfg.CmdList[iIndex].paramList[i].GetType() == typeof(int))
                        {
                            objs[i] = Convert.ToInt32(data.Params[i].Value);
                        }
                        else if (_sysCfg.CmdList[iIndex].paramList[i].GetType() == typeof(string))
                        {
                            objs[i] = data.Params[i].Value.ToString();
                        }
                    }
                    string strCmd = string.Format(_sysCfg.CmdList[iIndex].cmd, objs);
                    // Sends the formatted command and waits the command's waitTime. The method
                    // then returns true whatever the board answers.
                    SendData(strCmd, _sysCfg.CmdList[iIndex].waitTime);
                    return true;
                }
                //设置风机
                else
                {
                    for (int i=0;i<_sysCfg.PumpList.Count;i++)
                    {
                        // The first available pump with a matching name gets the new on state and
                        // its configured Duty.
                        if (_sysCfg.PumpList[i].Available && data.Name == _sysCfg.PumpList[i].Name)
                        {
                            bool bOn = Convert.ToBoolean( data.Params[0].Value);
                            _sysCfg.PumpList[i].IsOn = bOn;
                            SetPump(_sysCfg.PumpList[i].Id,bOn, _sysCfg.PumpList[i].Duty);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Lights the GPIO whose Name equals the target state's name and switches off every other
        /// state-named GPIO that is on. States are visited from Offline up to, but not including,
        /// UpgradingDown.
        /// </summary>
        public void SetRunState(RUNState state)
        {
            try
            {
                int iIndex = 0;
                if (state != RUNState.Running)
                {
                    Log.Info("SetGPIO" + state.ToString());
                }
                for(RUNState s = RUNState.Offline;s<RUNState.UpgradingDown;s++)
                {
                    if (_ioIndex.TryGetValue(s.ToString(), out iIndex))
                    {
                        // The logical level is IsOn flipped when IsReverse is set. Example: IsOn
                        // false on a reversed GPIO counts as on.
                        bool bOn = _sysCfg.GPIOs[iIndex].IsOn != _sysCfg.GPIOs[iIndex].IsReverse;
                        if (bOn && s != state)
                        {
                            SetGPIO(_sysCfg.GPIOs[iIndex].Name, false);
                        }
                        else if (!bOn && s == state)
                        {
                            SetGPIO(_sysCfg.GPIOs[iIndex].Name, true);
                        }
                    }
                }
                //状态变更后同步CBoard时间
                if (state == RUNState.ReadyAcquisition)
                {
                    SendData("C0..00Sync0", 0);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        public List<ErrorCfg> GetErrorCfgs()
        {
            return null;
        }

        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        public string GetName()
        {
            return _sysCfg.Name;
        }

        public ModuleState GetState()
        {
            if (bIsConnect)
            {
                return ModuleState.Online;
            }
            return ModuleState.Offline;
        }

        /// <summary>
        /// Reports input GPIOs, and then available pumps, as a 1 or 0 Value with NaN limits. Output
        /// GPIOs and unknown keys return null.
        /// </summary>
        public DataStruct GetData(string key)
        {
            int iIndex = 0;
            if (_ioIndex.TryGetValue(key, out iIndex) && !_sysCfg.GPIOs[iIndex].IsOut)
            {
                return new DataStruct
                {
                    Name = key,
                    Max = double.NaN,
                    Min = double.NaN,
                    Set = double.NaN,
                    State = DataState.Online,
                    Value = Convert.ToDouble(_sysCfg.GPIOs[iIndex].IsOn)
                };
            }
            for (int i = 0; i < _sysCfg.PumpList.Count; i++)
            {
                if (_sysCfg.PumpList[i].Available && key == _sysCfg.PumpList[i].Name)
                {
                    return new DataStruct
                    {
                        Name = key,
                        Max = double.NaN,
                        Min = double.NaN,
                        Set = double.NaN,
                        State = DataState.Online,
                        Value = Convert.ToDouble(_sysCfg.PumpList[i].IsOn)
                    };
                }
            }
            return null;
        }
        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public string GetVersion()
        {
            return _version;
        }
        /// <summary>
        /// 控制Beep鸣响指定时间
        /// </summary>
        /// <param name="mTime">单位ms</param>
        /// <returns></returns>
        public bool Beep(int mTime)
        {
            if (!bIsConnect)
            {
                return false;
            }
            try
            {
                string cmd = string.Format("C0..00SetBeep {0}", mTime);
                SendData(cmd, 0);
                return true;
            }
            catch
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Returns the cached IsOn without querying the board. An unknown name or a lost connection
        /// gives false.
        /// </summary>
        public bool GetGPIO(string name)
        {
            if (!bIsConnect)
            {
                return false;
            }
            try
            {
                int iIndex = 0;
                if (_ioIndex .TryGetValue(name,out iIndex))
                {
                    return _sysCfg.GPIOs[iIndex].IsOn;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flips the request for reversed GPIOs, then sends only when the GPIO is an output and its
        /// level differs. Example: a reversed output with IsOn true asked for true becomes false
        /// and sends "C0..00SetGPIO &lt;Id&gt; 0".
        /// </summary>
        public bool SetGPIO(string name, bool value)
        {
            if (!bIsConnect)
            {
                return false;
            }
            try
            {
                int iIndex = 0;
                if (_ioIndex.TryGetValue(name, out iIndex))
                {
                    //修改状态为相反
                    if (_sysCfg.GPIOs[iIndex].IsReverse)
                    {
                        value = !value;
                    }
                    if (_sysCfg.GPIOs[iIndex].IsOn != value && _sysCfg.GPIOs[iIndex].IsOut)
                    {
                        string strCmd = string.Format("C0..00SetGPIO {0} {1}", _sysCfg.GPIOs[iIndex].Id, Convert.ToInt32(value));
                        // Waits up to 5000 for the reply, appends a newline before SplitRecv, and
                        // lets doSetGPIO update IsOn from the first two items. An empty reply
                        // returns false.
                        string strRtn = SendData(strCmd, 5000);
                        if (!string.IsNullOrEmpty(strRtn))
                        {
                            string[] strItems = SplitRecv(strRtn +"\n");
                            return doSetGPIO(strItems[0], strItems[1]);
                        }
                        return false;
                    }
                    //已经是相同状态则不需要修改
                    return true;

                }
            }
            catch
            {
                return false;
            }
            return false;
        }
        #endregion



        #region 重载基类
        //握手接口
        protected override bool HandShake()
        {
            try
            {
                string strRst = SendData("C0..00Get_SN", 5000);
                var sns = strRst.Split(',');
                if (sns.Length >= 3)
                {
                    SN = sns[2];
                }
                strRst = SendData("C0..00ID", 5000);
                if (strRst.Contains("00ID"))
                {
                    string strVersion = strRst.Split(' ')[1];
                    _version = strVersion.Replace("P5100C", "ModComm");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        //执行Client初始化流程
        protected override void InitClient()
        {
            if (_sysCfg != null && _sysCfg.InitCmds != null)
            {
                RunCmds(_sysCfg.InitCmds);
            }
            if (StateChanged != null)
            {
                StateChanged(this);
            }
        }

        private bool _firstConnect = true;
        /// <summary>
        /// Raises INIT_CONNECT only on the first attempt, using _firstConnect so it is raised once
        /// per instance.
        /// </summary>
        protected override void ConnectBeginTrying()
        {
            if (_firstConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, true);
                _firstConnect = false;
            }
        }

        /// <summary>
        /// Clears INIT_CONNECT, sets DISCONNECT to the inverse of bIsConnect, and sets TIMEOUT_2S
        /// when connected, after notifying listeners.
        /// </summary>
        protected override void ConnectTried()
        {
            ////子类功能实现
            if (StateChanged != null)
            {
                StateChanged(this);
            }
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, false);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.DISCONNECT, !bIsConnect);
            if (bIsConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.TIMEOUT_2S, true);
            }
        }

        /// <summary>
        /// Each cycle polls the available inputs, pauses 400 ms, then updates the outputs from
        /// other modules' data. It always returns true.
        /// </summary>
        protected override bool PeriodSend()
        {
            //获取输入IO内容
            SendData("C0..00GetGPIO" + _inputIOs, 5000);
            Thread.Sleep(400);
            //刷新输出内容的数据
            Refresh_Output();
            return true;
        }
        #endregion

        #region 内部方法

        /// <summary>
        /// Asks each module in _modules except this one, in list order, and returns the first
        /// non-null answer. Skipping this instance keeps its own GetData out of the search. With no
        /// module list it returns null.
        /// </summary>
        private DataStruct GetDataFromOther(string name)
        {
            if (_modules == null)
            {
                return null;
            }
            for (int i=0;i<_modules.Count;i++)
            {
                if (_modules[i] != this)
                {
                    DataStruct ds = _modules[i].GetData(name);
                    if (ds != null)
                    {
                        return ds;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Drives each available output GPIO from the value another module reports under the same
        /// name. Outputs with no reporting module stay as they are.
        /// </summary>
        private void Refresh_Output()
        {
            try
            {
                for (int i = 0; i < _sysCfg.GPIOs.Count; i++)
                {
                    if (_sysCfg.GPIOs[i].IsOut && _sysCfg.GPIOs[i].Available)
                    {
                        DataStruct ds = GetDataFromOther(_sysCfg.GPIOs[i].Name);
                        if (ds != null)
                        {
                            //设置输出
                            bool bNew = ds.Value > _sysCfg.GPIOs[i].Threshold;
                            if (_sysCfg.GPIOs[i].IsOn != (bNew != _sysCfg.GPIOs[i].IsReverse))
                            {
                                SetGPIO(_sysCfg.GPIOs[i].Name, bNew);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        //设置某个工控机的风机速度
        public bool SetPump(int id,bool onoff, int duty)
        {
            // Sends the duty when switching on and 0 when switching off, without waiting. It then
            // reports the first pump with this Id through DataChanged. That list entry is null
            // when the pump is not Available, because GetData skips such pumps.
            string cmd = string.Format("{0}..00SetPump {1} {2}", "C0", id, onoff? duty:0);
            SendData(cmd, 0);
            List<DataStruct> dses = new List<DataStruct>();
            foreach (var val in _sysCfg.PumpList)
            {
                if (val.Id == id)
                {
                    dses.Add(GetData(val.Name));
                    break;
                }
            }
            if (DataChanged != null)
            {
                DataChanged(dses);
            }
            return true;
        }
        #endregion

        #region 指令实现
        /// <summary>
        /// Any reply handled under the "+" key marks the link as connected.
        /// </summary>
        private bool doConnect(string strCmd, string strParam)
        {
            bIsConnect = true;
            return true;
        }

        private string _inputIOs = "";

        /// <summary>
        /// Expects at least three tokens, with the GPIO Id first and its level second, where any
        /// nonzero number means on. It stores the level without the IsReverse flip. An unknown Id
        /// is ignored and still returns true.
        /// </summary>
        private bool doSetGPIO(string strCmd, string strParam)
        {
            string[] strItems = GetParam(strParam);
            if (strItems.Length < 3)
            {
                return false;
            }
            int iId = Convert.ToInt32(strItems[0]);
            int iIndex = 0;
            if (_idIndex.TryGetValue(iId, out iIndex))
            {
                _sysCfg.GPIOs[iIndex].IsOn = Convert.ToBoolean(Convert.ToUInt32(strItems[1]));
            }

            return true;
        }

        /// <summary>
        /// The reply must hold a positive, even number of tokens, read as Id and level pairs.
        /// Example: "10 1 11 0" gives Id 10 on and Id 11 off, each flipped when reversed.
        /// </summary>
        private bool doGetGPIO(string strCmd, string strParam)
        {
            string[] strItems = GetParam(strParam);
            if (strItems.Length < 2 || strItems.Length % 2 != 0)
            {
                return false;
            }
            List<DataStruct> dses = new List<DataStruct>();
            for (int i = 0; i < strItems.Length / 2; i++)
            {
                int iId = Convert.ToInt32(strItems[i * 2]);
                bool bOn = Convert.ToBoolean(Convert.ToUInt32(strItems[i * 2 + 1]));
                int iIndex = 0;
                if (_idIndex.TryGetValue(iId, out iIndex))
                {
                    //修改状态为相反
                    if (_sysCfg.GPIOs[iIndex].IsReverse)
                    {
                        bOn = !bOn;
                    }

                    if (_sysCfg.GPIOs[iIndex].IsOn != bOn)
                    {
                        _sysCfg.GPIOs[iIndex].IsOn = bOn;
                        // Only changes to the off state are logged as button presses and
                        // collected. Any such change causes one beep and one DataChanged call with
                        // the whole batch.
                        if (!_sysCfg.GPIOs[iIndex].IsOn)
                        {
                            Log.Info("<USER> 按下按钮:"+iId.ToString()+ _sysCfg.GPIOs[iIndex].Name );
                            dses.Add(GetData(_sysCfg.GPIOs[iIndex].Name));
                        }
                    }
                }
            }

            if (dses.Count > 0)
            {
                Sounder.Beep();
                if (DataChanged != null)
                {
                    DataChanged(dses);
                }
            }
            return true;
        }

        /// <summary>
        /// Needs at least three tokens and takes the second comma-separated field of the third
        /// token as SN.
        /// </summary>
        private bool doGetSN(string strCmd, string strParam)
        {
            string[] strItems = GetParam(strParam);
            if (strItems.Length < 3)
            {
                return false;
            }
            string[] sns = strItems[2].Split(',');
            if (sns.Length < 2)
            {
                return false;
            }
            SN = sns[1];
            return true;
        }

        #endregion
        #region Utility
        /// <summary>
        /// Splits on single spaces and drops the empty tokens that repeated spaces produce.
        /// Example: "  10 1" yields ["10", "1"].
        /// </summary>
        private string[] GetParam(string strParam)
        {
            string[] strItems = strParam.Split(' ');
            int iLen = 0;
            for (int i = 0; i < strItems.Length; i++)
            {
                if (strItems[i] != "")
                {
                    iLen++;
                }
            }
            string[] strVals = new string[iLen];
            iLen = 0;
            for (int i = 0; i < strItems.Length; i++)
            {
                if (strItems[i] != "")
                {
                    strVals[iLen] = strItems[i];
                    iLen++;
                }
            }
            return strVals;
        }
        #endregion
        #region 扩展类型


        /// <summary>
        /// One GPIO read from XML attributes. Id is the board's number used in commands and
        /// replies, Name links it to requests, state names and other modules' data, and Threshold
        /// is the level an output compares against in Refresh_Output.
        /// </summary>
        public class GPIOCfg
        {
            [XmlAttribute("Id")]
            public int Id;
            [XmlAttribute("IO")]
            public GPIOID IO;
            [XmlAttribute("Available")]
            public bool Available;
            [XmlAttribute("Name")]
            public string Name;
            [XmlAttribute("IsOn")]
            public bool IsOn;
            [XmlAttribute("IsOut")]
            public bool IsOut;
            [XmlAttribute("Threshold")]
            public double Threshold;
            [XmlAttribute("IsReverse")]
            public bool IsReverse;
        }
        #endregion

        /// <summary>
        /// One pump read from XML attributes. Duty is the value sent when the pump is switched on,
        /// and IsOn is the last requested state that GetData reports.
        /// </summary>
        public class PumpCfg
        {
            [XmlAttribute("Id")]
            public int Id;
            [XmlAttribute("Available")]
            public bool Available;
            [XmlAttribute("Name")]
            public string Name;
            [XmlAttribute("Duty")]
            public int Duty;
            [XmlAttribute("IsOn")]
            public bool IsOn;
        }


    }
}
