/*
 * Drives a unit with four current channels and four input bits through a named RS-485 master, and
 * exposes it through IModule. Init loads the XML system and user configs and pads the user and
 * status lists to four entries. SetModules then finds the master, joins its clients and registers
 * doGetLastmA for the four per-channel read commands. HandShake sets _isExist, which SetMtdValue
 * requires. Writes go from SetMtdValue or SetData to SetValue, which scales to mA, and then to
 * SetmA, which clamps, sends and reads back. PeriodSend polls the currents and input bits, and the
 * parse handlers update _status and raise DataChanged for changed points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;



namespace PelteTor.Modules
{
    public partial class ADAM4024 : RS485Slave, IModule
    { 
        public partial class ChannelSysCfg
        {
            public ChannelSysCfg()
            {
            }
        }
        /// <summary>
        /// 系统配置信息
        /// </summary>
        public partial class ADAM4024SysCfg
        {
            /// <summary>
            /// Defaults name the module ADAM4024 at slave address "01" under the master named by
            /// MasterName, and start every list empty so deserialised or hand-built configs never
            /// carry null lists.
            /// </summary>
            public ADAM4024SysCfg()
            {
                Name = "ADAM4024";
                SlaveId = "01";
                MasterName = "ADAM控制器";
                Channels = new List<ChannelSysCfg>();
                MtdList = new List<MtdItem>();
                ErrorList = new List<ErrorCfg>();
                IONames = new List<string>();
            }
        }

        /// <summary>
        /// 自定义配置
        /// </summary>
        public partial class ADAM4024UsrCfg
        {
            /// <summary>
            /// Both lists start empty; Init pads them to four entries so each hardware channel and
            /// input bit has a slot.
            /// </summary>
            public ADAM4024UsrCfg()
            {
                Channels = new List<ChannelUsrCfg>();
                IOConverts = new List<Boolean>();
            }
        }

        /// <summary>
        /// 设备状态
        /// </summary>
        public partial class ADAM4024Status
        {
            public ADAM4024Status()
            {
                Channels = new List<ChannelStatus>();
                IOStatus = new List<bool>();
            }
        }

        public partial class ChannelStatus
        {
            public ChannelStatus()
            {
            }
        }

        public ADAM4024SysCfg SysCfg { get { return _sysCfg; } set { _sysCfg = value; } }
        public ADAM4024UsrCfg UsrCfg { get { return _usrCfg; } set { _usrCfg = value; } }
        public ADAM4024Status Status { get { return _status; } }
        public string SysCfgFile { get { return _sysCfgFile; } set { _sysCfgFile = value; } }
        public string UsrCfgFile { get { return _usrCfgFile; } set { _usrCfgFile = value; } }

        /// <summary>
        /// The dashed version text is what GetVersion returns until a HandShake succeeds;
        /// _firstConnect lets ConnectBeginTrying report INIT_CONNECT only on the first attempt.
        /// </summary>
        public ADAM4024()
        {
            _usrCfgFile = "";
            _sysCfgFile = "";
            _status = new ADAM4024Status();
            _version = "-------------";
            _firstConnect = true;
        }

        #region Interface Function

        public event ModuleDef.DataChangedFunc DataChanged ;
        public event ModuleDef.ModuleStateFunc StateChanged ;

        public List<IModule> GetChildren()
        {
            return null;
        }

        public static ADAMMaster GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new ADAMMaster();
            }
            return mSelf;
        }

        /// <summary>
        /// Returns false only when the system config cannot be read; a missing user config is
        /// replaced by defaults instead.
        /// </summary>
        public bool Init(string sysFile, string usrFile)
        {
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;
            // 读取配置文件
            _sysCfg = Common.mConfig.XmlRead(sysFile, typeof(ADAM4024SysCfg), false) as ADAM4024SysCfg;
            _usrCfg = Common.mConfig.XmlRead(usrFile, typeof(ADAM4024UsrCfg), false) as ADAM4024UsrCfg;

            if (_usrCfg == null)
                _usrCfg = new ADAM4024UsrCfg();

            // 准备数据
            while (_usrCfg.Channels.Count < 4)
                _usrCfg.Channels.Add(new ChannelUsrCfg());
            // Padding happens whether or not _sysCfg loaded, so SetValue, SetmA and the parse
            // handlers can index channels 0 to 3 and input bits 0 to 3 safely; a second call adds
            // nothing because the loops only fill up to four.
            while (_usrCfg.IOConverts.Count < 4)
                _usrCfg.IOConverts.Add(false);

            while (_status.Channels.Count < 4)
                _status.Channels.Add(new ChannelStatus());
            while (_status.IOStatus.Count < 4)
                _status.IOStatus.Add(false);

            // By this point _usrCfg and _status are always usable, even when the result is false.
            if (_sysCfg == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void Run()
        {
        }

        /// <summary>
        /// The index found in _sysCfg.Channels also indexes _status.Channels and _usrCfg.Channels,
        /// so the config order must follow hardware channels 0 to 3.
        /// </summary>
        public bool SetData(string name, bool isForce, Double value)
        {
            int findIndex =  _sysCfg.Channels.FindIndex(a => a.Name == name);
            if ( findIndex < 0)
            { return false; }

            _status.Channels[findIndex].IsForceSet = isForce;
            _status.Channels[findIndex].ForcemA = value;
            // Forcing sends the raw mA value unscaled; releasing replays the last engineering
            // value through SetValue, which now scales because IsForceSet is false.
            if (isForce)
            {
                return SetmA(findIndex, value);
            }
            else
            {
                return SetValue( findIndex, _status.Channels[findIndex].ValueSet);
            }
        }


        /// <summary>
        /// A null argument re-saves the current config; the file path is the one given to Init or
        /// set through SysCfgFile.
        /// </summary>
        public bool SaveSysCfg(ADAM4024SysCfg cfg = null)
        {
            if (cfg != null)
                _sysCfg = cfg;
            return Common.mConfig.XmlWrite(_sysCfgFile, _sysCfg, null);
        }

        public bool SaveUsrCfg(ADAM4024UsrCfg cfg = null)
        {
            if (cfg != null)
                _usrCfg = cfg;
            return Common.mConfig.XmlWrite(_usrCfgFile, _usrCfg, null);
        }
        /// <summary>
        /// Only the first RS485Master whose name equals MasterName is used; when none matches,
        /// _master stays null and nothing is registered.
        /// </summary>
        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
            for (int i = 0; i < _modules.Count; i++)
            {
                if (_modules[i] is RS485Master && _modules[i].GetName() == _sysCfg.MasterName)
                {
                    _master = _modules[i] as RS485Master;
                    break;
                }
            }
            if (_master != null)
            {
                _master.Clients.Add(this);
                // With SlaveId "01" these keys are "$016C0" to "$016C3", the same strings that
                // PeriodSend and SetmA send.
                _master.AddParseFunc($"${_sysCfg.SlaveId}6C0", doGetLastmA);
                _master.AddParseFunc($"${_sysCfg.SlaveId}6C1", doGetLastmA);
                _master.AddParseFunc($"${_sysCfg.SlaveId}6C2", doGetLastmA);
                _master.AddParseFunc($"${_sysCfg.SlaveId}6C3", doGetLastmA);
            }
        }

        public void SetRunState(RUNState state)
        {
        }

        /// <summary>
        /// A write needs a non-empty name, a connected unit, a channel marked Available and exactly
        /// one parameter. The first channel with a matching name wins.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            if (data == null || string.IsNullOrEmpty(data.Name))
            {
                return false;
            }
            if (!_isExist)
            {
                return false;
            }
            
            for (int i = 0; i < _sysCfg.Channels.Count; i++)
            {
                if (_sysCfg.Channels[i].Name == data.Name && data.Params.Count == 1)
                {
                    if (!_sysCfg.Channels[i].Available)
                        return false;
                    if (_usrCfg.OpenLog)
                        Log.Info($"用户将{data.Name}设为{data.Params[0].Value}");
                    return SetValue(i, Convert.ToDouble(data.Params[0].Value));
                }
            }
            return false;
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public string GetName()
        {
            return _sysCfg.Name;
        }

        /// <summary>
        /// Each entry is stamped in place with this module's ModuleId, and the config's own list is
        /// returned rather than a copy.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            foreach (ErrorCfg err in _sysCfg.ErrorList)
            {
                err.ModuleId = _sysCfg.ModuleId;
            }
            return _sysCfg.ErrorList;
        }

        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        /// <summary>
        /// Channel keys report the read-back current in mA, not the scaled engineering value.
        /// Input-bit keys report 0 or 1. An unknown key returns null rather than the NOFOUND struct
        /// built here.
        /// </summary>
        public DataStruct GetData(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            DataStruct data = new DataStruct() { Name = key, Max = double.NaN, Min = double.NaN, Set = double.NaN, State=DataState.NOFOUND };

            for (int i = 0; i < _sysCfg.Channels.Count; i++)
            {
                if (_sysCfg.Channels[i].Name == key)
                {
                    // State becomes MOVING only while the read-back current differs from the last
                    // commanded mASet; otherwise it keeps its initial value.
                    if (_status.Channels[i].mAAct != _status.Channels[i].mASet)
                    {
                        data.State = DataState.MOVING;
                    }
                    data.Value = _status.Channels[i].mAAct;
                    return data;
                }
            }
            for (int i = 0; i < _sysCfg.IONames.Count; i++)
            {
                if (_sysCfg.IONames[i] == key)
                {
                    // The raw bit is XORed with IOConverts, so a true input with IOConverts true
                    // reports 0.
                    data.Value = Convert.ToDouble(_status.IOStatus[i] ^ _usrCfg.IOConverts[i]);
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the live status object, so callers see later updates and their own changes reach
        /// GetData.
        /// </summary>
        public ChannelStatus GetChannel(string key)
        {
            for (int i = 0; i < _sysCfg.Channels.Count; i++)
            {
                if (_sysCfg.Channels[i].Name == key)
                {
                    return _status.Channels[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Only two outcomes occur: ERROR while the unit is absent and INITED once HandShake has
        /// found it.
        /// </summary>
        public ModuleState GetState()
        {
            if (!_isExist)
            {
                return ModuleState.ERROR;
            }
            else if (_isExist)
            {
                return ModuleState.INITED;
            }
            else
            {
                return ModuleState.ERROR;
            }
        }

        public string GetVersion()
        {
            return _version;
        }

        public bool IsExist()
        {
            return _isExist;
        }

        /// <summary>
        /// Any exception is logged and leaves _isExist false. In that case ConnectTried is skipped,
        /// so StateChanged does not fire and the error flags are not updated.
        /// </summary>
        public bool HandShake()
        {
            try
            {
                // _isExist is cleared before the query so that a failed attempt always leaves the
                // module marked absent.
                ConnectBeginTrying();
                // Version text is everything after the first three reply characters, e.g. a reply
                // "!01A1.2" gives "ADAM4024_A1.2"; a shorter reply counts as no answer.
                string retVal = _master.SendData($"${_sysCfg.SlaveId}F", 1000);
                if (!string.IsNullOrEmpty(retVal) && retVal.Length >= 3)
                {
                    // 握手成功
                    _version = $"ADAM4024_{retVal.Substring(3, retVal.Length - 3)}";
                    _isExist = true;
                    Log.Info($"{GetName()}  {_version}连接成功");
                }
                else
                {
                    if (_usrCfg.OpenLog)
                    {
                        Log.Error($"{GetName()}尝试连接失败");
                    }
                }
                ConnectTried();
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Message}{ex.InnerException}{ex.StackTrace}");
            }
            // Returns whether the unit answered, as IsExist does.
            return _isExist;
        }

        /// <summary>
        /// Each channel read is followed by a 300 ms pause. If any read returns empty, the unit is
        /// marked absent, every actual current is zeroed and the method returns early, skipping the
        /// input query and the final 300 ms sleep.
        /// </summary>
        public void PeriodSend()
        {
            try
            {
                // 读取数据
                for (int i = 0; i < 4; i++)
                    if (String.IsNullOrEmpty(_master.SendData($"${_sysCfg.SlaveId}6C{i}", 1000)))
                    {
                        _isExist = false;
                        foreach (ChannelStatus sta in _status.Channels)
                        {
                            sta.mAAct = 0;
                        }
                        return;
                    }
                   else
                      Thread.Sleep(300);

                 // The reply to "#**" is ignored; a 100 ms pause follows before the input query.
                 _master.SendData("#**",200);
                 Thread.Sleep(100);
                 string retVal = _master.SendData($"${_sysCfg.SlaveId}I", 1000);
                 if (String.IsNullOrEmpty(retVal))
                 {
                        _isExist = false;
                        return;
                  }
                  // The input reply is parsed here directly, whereas no handler is registered for
                  // the "I" command.
                  doGetIOStatus("", retVal);
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Message}{ex.InnerException}{ex.StackTrace}");
            }
            Thread.Sleep(300);
        }
        #endregion
        #region Private Function

        /// <summary>
        /// Must be called before the query. It clears _isExist and reports INIT_CONNECT as true
        /// once, on the first attempt only.
        /// </summary>
        protected void ConnectBeginTrying()
        {
            _isExist = false;
            if (_firstConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, true);
                _firstConnect = false;
            }
        }

        /// <summary>
        /// Called after the query. It fires StateChanged, clears INIT_CONNECT, sets DISCONNECT to
        /// the opposite of _isExist and, when connected, updates TIMEOUT_2S with true.
        /// </summary>
        protected void ConnectTried()
        {
            if (StateChanged != null)
                StateChanged(this);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, false);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.DISCONNECT, !_isExist);
            if (_isExist)
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.TIMEOUT_2S, true);
        }

        /// <summary>
        /// Records ValueSet before sending, so SetData can replay it after a force is released.
        /// While a channel is forced, the force current is sent instead of the scaled value.
        /// </summary>
        private bool SetValue(int index, Double value)
        {
            try
            { 
                if (index > 3)
                    return false;

                _status.Channels[index].ValueSet = value;
                if (_status.Channels[index].IsForceSet)
                    return SetmA(index, _status.Channels[index].ForcemA);

                // Linear map of the Value4mA to Value20mA range onto 4 to 20 mA. For example, with
                // Value4mA 0, Value20mA 100 and value 50: (50 × 16) / 100 + 4 = 12 mA.
                Double mA = ((value - _usrCfg.Channels[index].Value4mA) * 16) / (_usrCfg.Channels[index].Value20mA - _usrCfg.Channels[index].Value4mA) + 4;
                
                return SetmA(index, mA);
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Message}{ex.InnerException}{ex.StackTrace}");
            }
            return false;
        }

        /// <summary>
        /// Values below 4 mA are raised to 4 only in TwoLine mode, and values above 20 mA are cut
        /// to 20. Success needs a reply containing "!" and then a non-empty reply to the channel
        /// read-back; the read-back content is not checked here.
        /// </summary>
        public bool SetmA(int channel, Double mA)
        {
            try
            {
                if (channel > 3)
                    return false;
                // 判断是否为2线模式
                if (mA < 4 && _usrCfg.Channels[channel].OutType == ADAM4024OutType.TwoLine)
                    mA = 4;
                else if (mA > 20)
                    mA = 20;
                // mASet holds the value after clamping, so GetData reports MOVING until the
                // read-back current matches it.
                _status.Channels[channel].mASet = mA;
                string cmd = string.Format("#{0}C{1}", _sysCfg.SlaveId, channel);
                // With SlaveId "01", channel 2 and 12.5 mA, the formatted text is "#01C2" followed
                // by "+12.500", which gives the seven-character field that doGetLastmA reads back.
                string param = string.Format("{0:+00.000}", mA);
                if (_usrCfg.OpenLog)
                {
                    Log.Info($"{_sysCfg.Name}发送数据:{cmd}{param}");
                }
                string retVal = _master.SendData(cmd + param, 2000);
                if (string.IsNullOrEmpty(retVal))
                    return false;
                if (!retVal.Contains("!"))
                    return false;
                // A 300 ms pause separates the write from the "$AA6C{n}" read-back of the same
                // channel.
                Thread.Sleep(300);
                retVal = _master.SendData($"${_sysCfg.SlaveId}6C{channel}", 1000);
                if (string.IsNullOrEmpty(retVal))
                    return false;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"ADAM {System.Reflection.MethodBase.GetCurrentMethod().Name}:{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// strCmd is unused. strParam must contain "!" and carry a hex digit at index 3 whose bits
        /// 0 to 3 are input bits 0 to 3. IONames needs an entry for every bit that changes;
        /// otherwise the exception is caught and the method returns false.
        /// </summary>
        private bool doGetIOStatus(string strCmd, string strParam)
        {
            try
            {
                if (!strParam.Contains("!"))
                    return false;
                // For example, a reply "!01A" gives hex A = 10, binary 1010, so bits 1 and 3 are
                // true and bits 0 and 2 are false.
                int ioState = Convert.ToInt32(strParam.Substring(3, 1), 16);
                var data_state = new List<DataStruct>();
                for (int i = 0; i < 4; i++)
                {
                    bool state = (ioState & (1 << i)) > 0;
                    // Only changed bits are logged, stored and reported, so DataChanged carries
                    // just the points that moved.
                    if (state != _status.IOStatus[i])
                    {
                        if (_usrCfg.OpenLog)
                            Log.Info( $"ADAM4024-{_sysCfg.SlaveId}  {_sysCfg.IONames[i]} from {_status.IOStatus[i]} to {state}");
                        _status.IOStatus[i] = state;

                        // IOConverts only changes the log text here; GetData applies the actual
                        // inversion.
                        if (_usrCfg.IOConverts[i])
                        {
                            if (_usrCfg.OpenLog)
                                Log.Info($"ADAM4024-{_sysCfg.SlaveId}  convert value to {!state}");
                        }
                        data_state.Add(GetData(_sysCfg.IONames[i]));
                    }
                }

                if ((data_state.Count > 0) && (DataChanged != null))
                    DataChanged(data_state);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Message}{ex.InnerException}{ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// The channel comes from the command key and the current from the reply. For example, for
        /// key "$016C2" and reply "!01+12.500", index 5 of the key gives channel 2 and characters 3
        /// to 9 of the reply give 12.5. DataChanged fires only when the value differs from the
        /// stored mAAct.
        /// </summary>
        private bool doGetLastmA(string strCmd, string strParam)
        {
            try
            {
                if (strParam.Length < 10)
                    return false;
                if (!strParam.Contains("!"))
                    return false;
                // Index 5 holds the channel digit only when SlaveId is two characters long, as in
                // "$016C2".
                int channel = Convert.ToInt32(strCmd.Substring(5, 1));
                Double mAReg = Convert.ToDouble(strParam.Substring(3, 7));
                var data_state = new List<DataStruct>();
                if (mAReg != _status.Channels[channel].mAAct)
                {
                    _status.Channels[channel].mAAct = mAReg;
                    data_state.Add(GetData(_sysCfg.Channels[channel].Name));
            }
                if ((data_state.Count > 0) && (DataChanged != null))
                    DataChanged(data_state);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Message}{ex.InnerException}{ex.StackTrace}");
                return false;
            }
        }
        #endregion
    }
}
