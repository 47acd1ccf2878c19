/*
 * Drives one FID detector board over the line link of its ClientInterface base. Init loads both
 * XML configs, indexes the configured commands by name, builds the list of data types to poll,
 * registers handlers for GetData answers and signal blocks, and then starts the connection.
 * HandShake, InitClient, ConnectBeginTrying, ConnectTried and PeriodSend override the base's
 * connection hooks: they read the version, send the init commands, update error flags and poll the
 * data types. GetData answers update the configured data items. Each signal block replaces
 * BeginTime, IntervalTime and Datas and raises SignalReceived.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

using OxyPlot;
using PelteTor.DataDef;
using PelteTor.Common;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// 检测器电路板系统配置: 模块号, 名称, 电路板地址
    /// </summary>
    public class DBoardSysCfg
    {
        public uint ModuleId;

        public string Name;

        public string IP = "127.0.0.1";
        public int Port;
    }

    /// <summary>
    /// FID检测器板: 信号块送往曲线服务, 点火步骤和火焰状态作为数据项, 配置的命令按名称执行
    /// </summary>
    public class F6200 : ClientInterface, IModule, ISignalSource
    {
        #region 定义
        /// <summary>
        /// 电路板数据的种类, 数值即 GetData 命令中的编号
        /// </summary>
        public enum DataType
        {
            IgnStep = 0,        //点火步骤
            FlameStatus = 1     //火焰状态 (FIDFlameStatus)
        }
        #endregion

        #region 核心功能
        private F6200SysCfg _sysCfg;
        private F6200UsrCfg _usrCfg;

        /// <summary>
        /// Maps a command name to its index in _sysCfg.CmdList. It is filled in Init, and when
        /// names repeat, the later command wins.
        /// </summary>
        private Dictionary<string, int> _cmdIndexs = new Dictionary<string, int>();
        //GetData 命令查询的数据种类
        private string _dataTypes = "";

        private string _version = "-------------";
        /// <summary>
        /// Lets ConnectBeginTrying raise INIT_CONNECT only before the first connection attempt.
        /// </summary>
        private bool _firstConnect = true;
        public string SN { get; set; } = "--------";
        #endregion

        #region 流程
        public event ModuleDef.DataChangedFunc DataChanged;

        public event ModuleDef.ModuleStateFunc StateChanged;

        public event Action<ISignalSource> SignalReceived;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }

        //最近一个信号块: 起始时间和间隔 (ms), 数据 (pA)
        public string SignalName => _sysCfg.SignalName;
        public double BeginTime { get; private set; }
        public double IntervalTime { get; private set; }
        public List<double> Datas { get; private set; } = new List<double>();
        public List<DataPoint> XYDatas { get; } = new List<DataPoint>();

        public bool Init(string sysCfg, string usrCfg)
        {
            // Both configs must load. If either is null, Init returns false before any handler is
            // registered or any connection is started.
            _sysCfg = mConfig.XmlRead(sysCfg, typeof(F6200SysCfg), false) as F6200SysCfg;
            _usrCfg = mConfig.XmlRead(usrCfg, typeof(F6200UsrCfg), false) as F6200UsrCfg;
            if (_sysCfg == null || _usrCfg == null)
            {
                return false;
            }
            //记录命令
            for (int i = 0; i < _sysCfg.CmdList.Count; i++)
            {
                _cmdIndexs[_sysCfg.CmdList[i].name] = i;
            }
            foreach (F6200Data data in _sysCfg.DataList)
            {
                // Example: data items of types IgnStep and FlameStatus give " 0 1", so PeriodSend
                // sends F0..00GetData 0 1. Two items of the same type add the number twice.
                _dataTypes += " " + (int)data.Type;
            }

            // The handler keys put the two address pairs in the opposite order to the F0..00
            // commands that are sent.
            AddParseFunc("..F000GetData", doGetData);
            AddParseFunc("..F000Signal", doSignal);
            // Called last, after the command index, the data type list and the handlers are in
            // place.
            Init(_sysCfg.IP, _sysCfg.Port);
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
        }

        /// <summary>
        /// 按名称执行配置的命令, 参数依次填入命令
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            int iIndex = 0;
            // An unknown name returns false without sending anything.
            if (!_cmdIndexs.TryGetValue(data.Name, out iIndex))
            {
                return false;
            }
            try
            {
                // The command text comes from FillCmd with the command entry and data, and
                // waitTime bounds the wait. The answer is not checked, so true only means the
                // command was sent without an exception.
                SendData(FillCmd(_sysCfg.CmdList[iIndex], data), _sysCfg.CmdList[iIndex].waitTime);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        public void SetRunState(RUNState state)
        {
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

        /// <summary>
        /// 未连接时为 UNCONNECTED, SEPC 此时不跟随点火
        /// </summary>
        public ModuleState GetState()
        {
            // Only these two states are reported, chosen by the base class's bIsConnect.
            if (bIsConnect)
            {
                return ModuleState.Online;
            }
            return ModuleState.UNCONNECTED;
        }

        public DataStruct GetData(string key)
        {
            // Uses the first item with that name; an unknown name gives null. Only Value carries
            // board data: Max, Min and Set are NaN, and State is always Online.
            F6200Data data = _sysCfg.DataList.Find(a => a.Name == key);
            if (data == null)
            {
                return null;
            }
            return new DataStruct
            {
                Name = key,
                Max = double.NaN,
                Min = double.NaN,
                Set = double.NaN,
                State = DataState.Online,
                Value = data.dValue
            };
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public string GetVersion()
        {
            return _version;
        }

        public SignalCfg GetSignalCfg()
        {
            return _usrCfg.SignalCfg;
        }
        #endregion

        #region 重载基类
        //握手接口: 读取版本
        protected override bool HandShake()
        {
            // Waits up to 5000 ms. An empty answer or one without 00ID and a space fails the
            // handshake. Example: ..F000ID 1.2 sets the version to 1.2, the word after the first
            // space.
            string strRst = SendData("F0..00ID", 5000);
            if (!strRst.Contains("00ID "))
            {
                return false;
            }
            _version = strRst.Split(' ')[1];
            return true;
        }

        //执行Client初始化流程
        protected override void InitClient()
        {
            // Listeners get StateChanged only after the init commands have been sent.
            RunCmds(_sysCfg.InitCmds);
            if (StateChanged != null)
            {
                StateChanged(this);
            }
        }

        protected override void ConnectBeginTrying()
        {
            // INIT_CONNECT is raised once, before the first attempt; ConnectTried clears it after
            // any attempt, and DISCONNECT then follows bIsConnect.
            if (_firstConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, true);
                _firstConnect = false;
            }
        }

        protected override void ConnectTried()
        {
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

        //读取数据项
        protected override bool PeriodSend()
        {
            // doGetData, registered in Init, parses the answer. The sleep adds 200 ms after each
            // poll.
            SendData("F0..00GetData" + _dataTypes, 5000);
            Thread.Sleep(200);
            return true;
        }
        #endregion

        #region 指令实现
        /// <summary>
        /// 应答为 种类/数值 对, 如 "0 5 1 2": 步骤 5, 火焰 TRY; 有变化的数据项通过 DataChanged 通知
        /// </summary>
        private bool doGetData(string strCmd, string strParam)
        {
            // Empty entries are removed, so repeated spaces do not shift the pairs.
            string[] strItems = strParam.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Needs whole type/value pairs. An odd count or fewer than two words rejects the whole
            // answer with nothing updated.
            if (strItems.Length < 2 || strItems.Length % 2 != 0)
            {
                return false;
            }
            List<DataStruct> dses = new List<DataStruct>();
            for (int i = 0; i < strItems.Length / 2; i++)
            {
                // A type number that matches no data item updates nothing. A non-numeric word
                // makes Convert throw.
                DataType type = (DataType)Convert.ToInt32(strItems[i * 2]);
                double value = Convert.ToDouble(strItems[i * 2 + 1], CultureInfo.InvariantCulture);
                // Every data item of that type gets the value, and only items whose isChanged is
                // true after the assignment are reported. Example: 0 5 1 2 sets IgnStep items to 5
                // and FlameStatus items to 2.
                foreach (F6200Data data in _sysCfg.DataList.FindAll(a => a.Type == type))
                {
                    data.dValue = value;
                    if (data.isChanged)
                    {
                        dses.Add(GetData(data.Name));
                    }
                }
            }
            if (dses.Count > 0 && DataChanged != null)
            {
                // One DataChanged call carries all changed items of this answer.
                DataChanged(dses);
            }
            return true;
        }

        /// <summary>
        /// 信号块 "起始时间,间隔,数据0,数据1,..." (ms, pA)
        /// </summary>
        private bool doSignal(string strCmd, string strParam)
        {
            // Invariant culture keeps the dot as the decimal mark, which does not clash with the
            // comma separator, whatever the machine's locale. A non-numeric field throws before
            // any property changes.
            double[] values = strParam.Split(',').Select(s => Convert.ToDouble(s, CultureInfo.InvariantCulture)).ToArray();
            // A block needs a start time, an interval and at least one sample. With fewer than
            // three values, the previous block stays in place.
            if (values.Length < 3)
            {
                return false;
            }
            BeginTime = values[0];
            IntervalTime = values[1];
            // Example: 1000,50,1.2,1.3 gives BeginTime 1000, IntervalTime 50 and Datas [1.2, 1.3].
            // The list is replaced, not cleared, so a listener holding the old list still sees it
            // unchanged.
            Datas = values.Skip(2).ToList();
            if (SignalReceived != null)
            {
                SignalReceived(this);
            }
            return true;
        }
        #endregion
    }
}
