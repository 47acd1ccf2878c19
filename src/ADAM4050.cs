/*
 * Drives a digital I/O unit whose input and output states come back in one hex word, reached
 * through either an RS-485 master or a socket master. Init loads the XML configs and builds
 * _status.DIs and _status.DOs in step with the configured lists. SetModules takes the first master
 * whose name matches MasterName and registers doGetGPIO for the "$AA6" read command. HandShake
 * reads the version and sets _isExist. PeriodSend and SetDO both send "$AA6", and doGetGPIO turns
 * the reply into per-point states and raises DataChanged for the points that changed. Every send
 * uses the RS-485 master when one was found and the socket master otherwise.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using System.Threading;
using System.Xml.Serialization;

namespace PelteTor.Modules
{
    public partial class ADAM4050 : RS485Slave, IModule
    {
        public ADAM4050SysCfg SysCfg { get { return _sysCfg; } set { _sysCfg = value; } }
        public ADAM4050UsrCfg UsrCfg { get { return _usrCfg; } set { _usrCfg = value; } }
        public ADAM4050Status Status { get { return _status; } }
        public string SysCfgFile {get { return _sysCfgFile; } set { _sysCfgFile = value; }}
        public string UsrCfgFile { get { return _usrCfgFile; } set { _usrCfgFile = value; } }

        public event ModuleDef.DataChangedFunc DataChanged ;
        public event ModuleDef.ModuleStateFunc StateChanged ;

        /// <summary>
        /// The dashed version text stands until a HandShake succeeds; _firstConnect lets
        /// ConnectBeginTrying report INIT_CONNECT only on the first attempt.
        /// </summary>
        public ADAM4050()
        {
            _usrCfgFile = "";
            _sysCfgFile = "";
            _status = new ADAM4050Status();
            _version = "-------------";
            _firstConnect = true;
        }

        public class ADAM4050UsrCfg
        {
            public ADAM4050UsrCfg()
            {
            }
        }

        public partial class ADAM4050Status
        {
            /// <summary>
            /// Both lists start empty; Init adds one entry for each configured point.
            /// </summary>
            public ADAM4050Status()
            {
                DOs = new List<ADAMDIOStatus>();
                DIs = new List<ADAMDIOStatus>();
            }
        }

        #region Interface Function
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
        /// Returns false when the system config cannot be read, and the status lists then stay
        /// empty. A missing user config is replaced by defaults.
        /// </summary>
        public bool Init(string sysFile, string usrFile)
        {
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;
            // 读取配置文件
            _sysCfg = Common.mConfig.XmlRead(sysFile, typeof(ADAM4050SysCfg), false) as ADAM4050SysCfg;
            _usrCfg = Common.mConfig.XmlRead(usrFile, typeof(ADAM4050UsrCfg), false)  as ADAM4050UsrCfg;
            if (_usrCfg == null)
                _usrCfg = new ADAM4050UsrCfg();
            //准备数据
            if (_sysCfg == null)
            {
                return false;
            }
            else
            {
                // 准备2个列表
                for (int i = 0; i < _sysCfg.DOs.Count; i++)
                {
                    // Entries are appended, not cleared, so status index i matches config index i
                    // only when Init runs once. Each status entry keeps a reference to its config
                    // entry in Cfg.
                    _status.DOs.Add(new ADAMDIOStatus());
                    _status.DOs[i].Cfg = _sysCfg.DOs[i];
                }
                for (int i = 0; i < _sysCfg.DIs.Count; i++)
                {
                    _status.DIs.Add(new ADAMDIOStatus());
                    _status.DIs[i].Cfg = _sysCfg.DIs[i];
                }
                return true;
            }
        }

        public void Run()
        {
        }

        public bool SaveSysCfg(ADAM4050SysCfg cfg = null)
        {
            if (cfg != null)
                _sysCfg = cfg;
            return Common.mConfig.XmlWrite(_sysCfgFile, _sysCfg, null);
        }

        public bool SaveUsrCfg(ADAM4050UsrCfg cfg = null)
        {
            if (cfg != null)
                _usrCfg = cfg;
            return Common.mConfig.XmlWrite(_usrCfgFile, _usrCfg, null);
        }


        /// <summary>
        /// The first module that is either kind of master and has the matching name is used, and
        /// the loop stops there. At most one master is set.
        /// </summary>
        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
            for (int i = 0; i < _modules.Count; i++)
            {
                if (_modules[i] is RS485Master && _modules[i].GetName() == _sysCfg.MasterName)
                {
                    _485master = _modules[i] as RS485Master;
                    break;
                }
                else if (_modules[i] is SocketMaster && _modules[i].GetName() == _sysCfg.MasterName)
                {
                    _TCPmaster = _modules[i] as SocketMaster;
                    break;
                }
            }
            if (_485master != null)
            {
                _485master.Clients.Add(this);
                // With SlaveId "01" the key is "$016", the same string that PeriodSend and SetDO
                // send.
                _485master.AddParseFunc($"${_sysCfg.SlaveId}6", doGetGPIO);
            }

            if (_TCPmaster != null)
            {
                _TCPmaster.Clients.Add(this);
                _TCPmaster.AddParseFunc($"${_sysCfg.SlaveId}6" , doGetGPIO);
            }
        }

        public void SetRunState(RUNState state)
        {
        }

        /// <summary>
        /// Only outputs can be written. The first DO whose name matches, with exactly one
        /// parameter, receives that parameter converted by Convert.ToBoolean.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            for (int i = 0; i < _sysCfg.DOs.Count; i++)
            {
                if (_sysCfg.DOs[i].Name == data.Name && data.Params.Count == 1)
                {
                    return SetDO(i, Convert.ToBoolean(data.Params[0].Value));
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
        /// Outputs report the read-back OnAct as 0 or 1, and their State becomes MOVING while the
        /// commanded OnSet differs from it. Inputs report OnAct only. An unknown key returns null.
        /// </summary>
        public DataStruct GetData(string key)
        {
            DataStruct data = new DataStruct() { Name = key, Max = double.NaN, Min = double.NaN, Set = double.NaN, State = DataState.NOFOUND };

            for (int i = 0; i < _sysCfg.DOs.Count; i++)
            {
                if (_sysCfg.DOs[i].Name == key)
                {
                    if (_status.DOs[i].OnSet != _status.DOs[i].OnAct)
                    {
                        data.State = DataState.MOVING;
                    }

                    data.Value = Convert.ToDouble(_status.DOs[i].OnAct);
                    return data;
                }
            }
            for (int i = 0; i < _sysCfg.DIs.Count; i++)
            {
                if (_sysCfg.DIs[i].Name == key)
                {
                    data.Value = Convert.ToDouble(_status.DIs[i].OnAct);
                    return data;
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
        /// _isExist is cleared first by ConnectBeginTrying, so any failure leaves the module
        /// absent.
        /// </summary>
        public bool HandShake()
        {
            try
            {
                ConnectBeginTrying();
                string retVal = "";
                // With neither master set, the call on the null _TCPmaster throws. The catch logs
                // it and the method returns false without running ConnectTried.
                if (_485master != null)
                {
                    retVal = _485master.SendData($"${_sysCfg.SlaveId}F", 1000);
                }
                else
                {
                    retVal = _TCPmaster.SendData($"${_sysCfg.SlaveId}F", 1000);
                }
                // A reply shorter than "!AA" is no answer, so the attempt still ends in ConnectTried.
                if (!string.IsNullOrEmpty(retVal) && retVal.Length >= 3)
                {
                    // 握手成功
                    _version = $"ADAM4050_{retVal.Substring(3, retVal.Length - 3)}";
                    _isExist = true;
                }
                ConnectTried();
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Message}{ex.InnerException}{ex.StackTrace}");
            }
            return _isExist;
        }

        /// <summary>
        /// Only replies that come back empty are handled here, by marking the unit absent; point
        /// states are left as they were. Parsing of the "$AA6" reply is left to the registered
        /// doGetGPIO. The return inside the try skips the final 300 ms sleep.
        /// </summary>
        public void PeriodSend()
        {
            try
            {
                // 读取数据
                if (_485master != null)
                {
                    string retVal = _485master.SendData($"${_sysCfg.SlaveId}6", 1000);
                    if (String.IsNullOrEmpty(retVal))
                    {
                        _isExist = false;
                        return;
                    }
                }
                else
                {
                    string retVal = _TCPmaster.SendData($"${_sysCfg.SlaveId}6", 1000);
                    if (string.IsNullOrEmpty(retVal))
                    {
                        _isExist = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Message}{ex.InnerException}{ex.StackTrace}");
            }
            System.Threading.Thread.Sleep(300);
        }
        #endregion
        #region Private Function

        /// <summary>
        /// Must run before the version query. It clears _isExist and reports INIT_CONNECT as true
        /// on the first attempt only.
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
        /// Runs after the query. It fires StateChanged, clears INIT_CONNECT, sets DISCONNECT to the
        /// opposite of _isExist and, when connected, updates TIMEOUT_2S with true.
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
        /// OnSet is recorded before sending, so GetData reports MOVING until doGetGPIO sees the
        /// output change.
        /// </summary>
        private bool SetDO(int index, bool value)
        {
            try
            {
                _status.DOs[index].OnSet = value;
                // For example, SlaveId "01", index 2 and true give "#011201". The index is written
                // as plain decimal.
                var mycmd = $"#{_sysCfg.SlaveId}1{index}0{Convert.ToInt32(value)}";
                string retVal = "";
                if (_485master != null)
                {
                     retVal = _485master.SendData(mycmd, 2000);
                }
                else
                {
                    retVal = _TCPmaster.SendData(mycmd, 2000);
                }
                // Only a reply of exactly ">" counts as accepted. Anything else, including a
                // timeout, returns false with OnSet already changed.
                if (retVal == ">")
                {
                    if (_485master != null)
                    {
                        // The read-back reply is not checked. The method returns true once the
                        // write was accepted.
                        retVal = _485master.SendData($"${_sysCfg.SlaveId}6", 1000);
                    }
                    else
                    {
                        retVal = _TCPmaster.SendData($"${_sysCfg.SlaveId}6", 1000);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.Message}{ex.InnerException}{ex.StackTrace}");
            }
            return false;
        }

        /// <summary>
        /// strCmd is unused. Bits 0 to 7 of the hex word at reply index 1 to 4 are inputs, and bits
        /// 8 and up are outputs. Any parse failure is swallowed and returns false.
        /// </summary>
        private bool doGetGPIO(string strCmd, string strParam)
        {
            try
            {
                if (strParam.Length < 7)
                    return false;
                // For example, a reply "!0F0200" gives 0x0F02. Low byte 0x02 sets only DI 1, and
                // high byte 0x0F sets DO 0 to DO 3.
                int gpio = Convert.ToInt32(strParam.Substring(1, 4), 16);
                bool state = false;
                var data_state = new List<DataStruct>();
                for (int i = 0; i < _sysCfg.DIs.Count; i++)
                {
                    state = ((gpio >> i) & 1) > 0;
                    if (_status.DIs[i].OnAct != state)
                    {
                        _status.DIs[i].OnAct = state;
                        data_state.Add(GetData(_sysCfg.DIs[i].Name));
                    }
                }
                for (int i = 0; i < _sysCfg.DOs.Count; i++)
                {
                    // Output i is read from bit i + 8, so DO 0 is bit 8 of the word.
                    state = ((gpio >> (i + 8)) & 1) > 0;
                    if (_status.DOs[i].OnAct != state)
                    {
                        _status.DOs[i].OnAct = state;
                        data_state.Add(GetData(_sysCfg.DOs[i].Name));
                    }
                }
                if ((data_state.Count > 0) && (DataChanged != null))
                    DataChanged(data_state);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
