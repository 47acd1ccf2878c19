using System;
using System.Collections.Generic;
using System.Threading;
using PelteTor.Common;
using PelteTor.Logger;
using PelteTor.DataDef;
using System.Diagnostics;
using System.Runtime.ConstrainedExecution;

namespace PelteTor.Modules
{
    public partial class ADAM4017 : RS485Slave, IModule
    {
        #region event

        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;

        #endregion
        #region private

        string _usrCfgFile = "";
        string _sysCfgFile = "";
        RS485Master _master;
        ADAM4017UsrCfg _usrCfg;
        ADAM4017SysCfg _sysCfg;
        ADAM4017Status _status = new ADAM4017Status();

        string _version = "-------------";
        bool _firstConnect = true;

        #endregion


        #region public
        public ADAM4017SysCfg SysCfg
        {
            get => _sysCfg; 
            set => _sysCfg = value; 
        }

        public ADAM4017UsrCfg UsrCfg 
        { 
            get => _usrCfg; 
            set => _usrCfg = value;
        }

        public ADAM4017Status Status 
        {
            get => _status; 
        }

        public string SysCfgFile { get => _sysCfgFile; set => _sysCfgFile = value; }
        public string UsrCfgFile { get => _usrCfgFile; set => _usrCfgFile = value; }

        /// <summary>
        /// 通道系统配置
        /// </summary>
        public class ChannelSysCfg
        {

        }
        /// <summary>
        /// 通道用户配置
        /// </summary>
        public partial class ChannelUsrCfg
        { 
            public ChannelUsrCfg() 
            {
                // By default 0 V maps to 4 and 10 V maps to 20, the range GetData scales onto.
                Value0V = 4;
                Value10V = 20;
            }
        }
        /// <summary>
        /// ADAM4017系统配置
        /// </summary>
		public partial class ADAM4017SysCfg
        {
            public ADAM4017SysCfg()
            {
                Name = "ADAM4017";
                SlaveId = "01";
                MasterName = "ADAM控制器";
                Channels = new List<ChannelSysCfg>();
                MtdList = new List<MtdItem>();
                ErrorList = new List<ErrorCfg>();
            }
        }

        /// <summary>
        /// ADAM4017用户配置
        /// </summary>
        public partial class ADAM4017UsrCfg
        {
            public ADAM4017UsrCfg()
            {
                Channels = new List<ChannelUsrCfg>();
            }
        }

        /// <summary>
        /// ADAM4017状态
        /// </summary>
        public partial class ADAM4017Status
        {
            public ADAM4017Status()
            {
                Channels = new List<ChannelStatus>();    
            }
        }

        /// <summary>
        /// 通道状态
        /// </summary>
        public class ChannelStatus
        {

        }

        #endregion

        /// <summary>
        /// 取得子模块
        /// </summary>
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

        public bool Init(string sysFile, string usrFile)
        {
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;

            _sysCfg = mConfig.XmlRead(sysFile, typeof(ADAM4017SysCfg)) as ADAM4017SysCfg;
            _usrCfg = mConfig.XmlRead(usrFile, typeof(ADAM4017UsrCfg)) as ADAM4017UsrCfg;
            if (_usrCfg == null)
            {
                _usrCfg = new ADAM4017UsrCfg();
            }
            // Pads the user and status channel lists up to eight entries, because PeriodSend and
            // GetData index them from 0 to 7. These lists are filled even when Init returns false
            // for a missing system configuration.
            while (_usrCfg.Channels.Count < 8)
            {
                _usrCfg.Channels.Add(new ChannelUsrCfg());
            }
            while (_status.Channels.Count < 8)
            {
                _status.Channels.Add( new ChannelStatus());
            }
            // Returns false only when the system configuration could not be read. A missing user
            // configuration is replaced by the defaults.
            if (_sysCfg == null)
            {
                return false;
            }

            return true;
        }


        public void Run()
        {
        }

        public bool SaveSysCfg(ADAM4017SysCfg cfg = null)
        {
            if (cfg != null)
            {
                _sysCfg = cfg;
            }
            return mConfig.XmlWrite(_sysCfgFile, _sysCfg);
        }

        public bool SaveUsrCfg(ADAM4017UsrCfg cfg = null)
        {
            if (cfg != null)
            {
                _usrCfg = cfg;
            }
            return mConfig.XmlWrite(_usrCfgFile, _usrCfg);
        }


        public void SetModules(List<IModule> modules)
        {
            _modules = modules;

            for (int i = 0; i < _modules.Count; i++)
            {
                // Connects to the first RS485Master whose name matches MasterName. If none
                // matches, _master stays null and this slave is not registered with any master.
                if (_modules[i] is RS485Master && _modules[i].GetName() == _sysCfg.MasterName)
                {
                    _master = _modules[i] as RS485Master;
                    break;
                }
            }

            if (_master != null)
            {
                _master.Clients.Add(this);
            }
        }

        public void SetRunState(RUNState state)
        {
        }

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
                // A channel matches only when the name is equal and exactly one parameter is
                // given. Channels marked unavailable are refused.
                if (_sysCfg.Channels[i].Name == data.Name && data.Params.Count == 1)                
                {
                    if(!_sysCfg.Channels[i].Available)
                    {
                        return false;
                    }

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

        public List<ErrorCfg> GetErrorCfgs()
        {
            // Stamps every error entry with this module's ModuleId before returning it. The
            // returned list is the configuration's own list, not a copy.
            foreach (ErrorCfg ei in _sysCfg.ErrorList)
            {
                ei.ModuleId = _sysCfg.ModuleId;
            }

            return _sysCfg.ErrorList;
        }

        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        public DataStruct GetData(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            DataStruct result = new DataStruct()
            {
                Name = key,
                Max = double.NaN,
                Min = double.NaN,
                Set = double.NaN,
                State = DataState.Invalid
            };

            for (int i = 0; i < _sysCfg.Channels.Count; i++)
            {
                if (_sysCfg.Channels[i].Name == key)
                {
                    result.State = DataState.Invalid;
                    // Scales the 0 to 10 V reading onto the range Value0V to Value10V. With the
                    // defaults 4 and 20, a reading of 5 V gives (5 - 0) * (20 - 4) / 10 + 4 = 12.
                    // The state stays Invalid here, so callers get the value with an Invalid
                    // state.
                    double value = (_status.Channels[i].VAct - 0) * (_usrCfg.Channels[i].Value10V - _usrCfg.Channels[i].Value0V) / 10 + _usrCfg.Channels[i].Value0V;
                    result.Value = value;
                    return result;
                }
            }

            return null;
        }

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

        public ModuleState GetState()
        {
            if (!_isExist)
            {
                return ModuleState.NotPresent;
            }
            else if (_isExist)
            {
                return ModuleState.Listening;
            }
            return ModuleState.NotPresent;
        }

        public string GetVersion()
        {
            return _version;
        }


        public bool IsExist()
        {
            return _isExist;
        }

        public bool HandShake()
        {
            try
            {
                ConnectBeginTrying();

                string reply = _master.SendData($"${_sysCfg.SlaveId}F", 1000);
                if (!string.IsNullOrEmpty(reply))
                {
                    // Takes the reply from the fourth character on as the version text. A reply
                    // shorter than three characters throws, which is logged, and then ConnectTried
                    // is skipped.
                    _version = $"ADAM4017_{reply.Substring(3, reply.Length - 3)}";
                    _isExist = true;
                }

                ConnectTried();

            }
            catch (Exception e)
            {
                Log.Error($"{e.Message}{e.InnerException}{e.StackTrace}");
            }

            // Returns true whether or not the module answered. IsExist reports the actual outcome.
            return true;
        }

        public void PeriodSend()
        {
            try
            {
                List<DataStruct> datas = new List<DataStruct>();
                string reply = _master.SendData($"#{_sysCfg.SlaveId}", 1000);
                // An empty reply is the only case where the module is marked absent. A reply with
                // a wrong prefix or wrong length leaves _isExist as it is.
                if (string.IsNullOrEmpty(reply))
                {
                    _isExist = false;                
                    return;
                }
                if (reply.Substring(0, 1) != ">")
                {
                    return;
                }
                // A valid reply is '>' followed by eight 7-character fields, so 1 + 8 * 7 = 57
                // characters. Any other length is dropped without changing the status or the
                // presence flag.
                if (reply.Length != 57)
                {
                    return;
                }
                
                for (int i = 0; i < 8; i++)
                {
                    // Channel i is read from characters i*7+1 to i*7+7. Channel 0 starts at 1,
                    // just after '>', and channel 7 starts at 50. If a field does not parse as a
                    // number, the exception goes to the catch and the remaining channels in that
                    // reply are skipped.
                    double value = Convert.ToDouble(reply.Substring(i * 7 + 1, 7));
                    // Only channels whose voltage changed are reported. A reading equal to the
                    // last one raises no DataChanged for that channel.
                    if (_status.Channels[i].VAct != value)
                    {
                        _status.Channels[i].VAct = value;
                        // This looks up _sysCfg.Channels by index i from 0 to 7, so the system
                        // configuration must list at least eight channels, or an out-of-range
                        // exception ends the cycle in the catch.
                        datas.Add(GetData(_sysCfg.Channels[i].Name));
                    }
                    
                }
                if (datas.Count > 0)
                {
                    DataChanged?.Invoke(datas);
                }
                // After a successful read, the poll waits 1500 ms plus the 300 ms below, about 1.8
                // s per cycle. An early return skips the 1500 ms wait and pauses only 300 ms.
                Thread.Sleep(1500);
            }
            catch (Exception e)
            {
                Log.Error($"{e.Message}{e.InnerException}{e.StackTrace}");
            }
            Thread.Sleep(300);
        }
        protected void ConnectBeginTrying()
        {
            _isExist = false;
            // The disconnect error is raised only on the first connection attempt, before any
            // reply has been seen.
            if (_firstConnect)
            {
                ErrorHandler.GetInstance().UpdateError(this._sysCfg.ModuleId, (uint)CommonModuleErrorCode.ModuleDisconnect, true);
                _firstConnect = false;
            }
        }

        protected void ConnectTried()
        {
            if (this.StateChanged != null)
            {
                StateChanged(this);
            }
            // Clears the disconnect error and sets the communication error to match whether the
            // module answered.
            ErrorHandler.GetInstance().UpdateError(this._sysCfg.ModuleId, (uint)CommonModuleErrorCode.ModuleDisconnect, false);
            ErrorHandler.GetInstance().UpdateError(this._sysCfg.ModuleId, (uint)CommonModuleErrorCode.ModuleCommunicationAbnormal, !_isExist);
            if (_isExist)
            {
                ErrorHandler.GetInstance().UpdateError(this._sysCfg.ModuleId, (uint)CommonModuleErrorCode.ModuleCheckInAbnormal, true);
            }
        }

        bool SetValue(int index, double value)
        {
            return false;
        }
    }
}
