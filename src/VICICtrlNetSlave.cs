/*
 * Connects the units listed in the system configuration to the module framework through one shared
 * RS485Master or SocketMaster, found by the configured MasterName. Init must run first, since
 * every other method reads _sysCfg. SetModules picks the master, registers this object as a
 * client, and adds a per-unit "CP" reply handler and a status slot, so _status.Items[i] pairs with
 * _sysCfg.Items[i]. HandShake probes each unit with "VR" and marks which ones answered. PeriodSend
 * then polls "CP" on those units, and doCP turns the replies into NowPos updates and DataChanged
 * events.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    public partial class VICICtrlNetSlave : RS485Slave, IModule
    {
        #region
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;

        /// <summary>
        /// Returns null rather than an empty list, because the module has no child modules.
        /// </summary>
        public List<IModule> GetChildren()
        {
            return null;
        }

        /// <summary>
        /// The first call creates the instance and later calls return that same object.
        /// </summary>
        public static VICICtrlNetSlave GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new VICICtrlNetSlave();
            }
            return mSelf;
        }

        /// <summary>
        /// A missing or unreadable user file is replaced by an empty default. A missing system file
        /// makes this return false, because the system configuration holds the units, the master
        /// name and the error list.
        /// </summary>
        public bool Init(string sysFile, string usrFile)
        {
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;
            _sysCfg = mConfig.XmlRead(sysFile, typeof(VICICtrlNetSlaveSysCfg), false) as VICICtrlNetSlaveSysCfg;
            _usrCfg = mConfig.XmlRead(usrFile, typeof(VICICtrlNetSlaveUsrCfg), false) as VICICtrlNetSlaveUsrCfg;
            if (_usrCfg == null)
            {
                _usrCfg = new VICICtrlNetSlaveUsrCfg();
            }
            if (_sysCfg == null)
            {
                return false;
            }
            return true;
        }

        public void Run()
        {
        }

        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
            for (int i = 0; i < _modules.Count; i++)
            {
                // The loop stops at the first module whose type and name both match, so at most
                // one of _485master and _TCPmaster gets set.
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
                foreach (VICIItemCfg item in _sysCfg.Items)
                {
                    // The handler key is the unit's ComId followed by "CP", so ComId "01"
                    // registers "01CP". One status slot is added per unit, which keeps the indexes
                    // of the two lists aligned.
                    _485master.AddParseFunc($"{item.ComId}CP", doCP);
                    _status.Items.Add(new VICIItemStatus());
                }
            }
            if (_TCPmaster != null)
            {
                _TCPmaster.Clients.Add(this);
                foreach (VICIItemCfg item in _sysCfg.Items)
                {
                    _TCPmaster.AddParseFunc($"{item.ComId}CP", doCP);
                    _status.Items.Add(new VICIItemStatus());
                }
            }
        }

        public void SetRunState(RUNState state)
        {
           
        }

        /// <summary>
        /// Finds the unit whose SetPosCmd name equals data.Name. The command string is built before
        /// the existence check, but it is sent only to a unit that answered the last HandShake.
        /// SetPos is stored from the first parameter only after sending, so GetData compares
        /// against the new target. An unknown name returns false.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            for (int i = 0; i < _sysCfg.Items.Count; i++)
            {
                if (data.Name == _sysCfg.Items[i].SetPosCmd.name)
                {
                    if (_485master != null)
                    {
                        string cmd = _485master.FillCmd(_sysCfg.Items[i].SetPosCmd, data);
                        if (!_status.Items[i].IsExist)
                        {
                            return false;
                        }
                        _485master.SendData(cmd, _sysCfg.Items[i].SetPosCmd.waitTime);
                    }
                    else
                    {
                        string cmd = _TCPmaster.FillCmd(_sysCfg.Items[i].SetPosCmd, data);
                        if (!_status.Items[i].IsExist)
                        {
                            return false;
                        }
                        _TCPmaster.SendData(cmd, _sysCfg.Items[i].SetPosCmd.waitTime);
                    }
                    _status.Items[i].SetPos = AConvert.ToInt32(data.Params[0].Value);
                    return true;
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
        /// Max and Min stay NaN. An unknown key returns null rather than a result holding NaN. The
        /// state is IDLE when the reported position equals the target and READY otherwise, so
        /// NowPos 3 with SetPos 5 gives READY.
        /// </summary>
        public DataStruct GetData(string key)
        {
            DataStruct result = new DataStruct
            {
                Name = key,
                Max = double.NaN,
                Min = double.NaN,
                Set = double.NaN
            };
            for (int i = 0; i < _sysCfg.Items.Count; i++)
            {
                if (key == _sysCfg.Items[i].PosName)
                {
                    result.Value = Convert.ToDouble(_status.Items[i].NowPos);
                    result.Set = Convert.ToDouble(_status.Items[i].SetPos);
                    if (_status.Items[i].NowPos == _status.Items[i].SetPos)
                    {
                        result.State = DataState.DATA_STATE_IDLE;
                    }
                    else
                    {
                        result.State = DataState.DATA_STATE_READY;
                    }
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps _isExist directly: true gives MODULE_IS_RUNNING and false gives MODULE_NOT_EXIST.
        /// </summary>
        public ModuleState GetState()
        {
            if (!_isExist)
            {
                return ModuleState.MODULE_NOT_EXIST;
            }
            if (_isExist)
            {
                return ModuleState.MODULE_IS_RUNNING;
            }
            return ModuleState.MODULE_NOT_EXIST;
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
        /// ConnectBeginTrying clears _isExist first. Each unit is then probed with ComId+"VR" and a
        /// 5000 ms wait, and any non-empty reply marks that unit present. The module counts as
        /// present if at least one unit answered. If a send throws, ConnectTried is skipped and the
        /// result is whatever _isExist holds at that point.
        /// </summary>
        public bool HandShake()
        {
            try
            {
                ConnectBeginTrying();
                string re = "";
                for (int i = 0; i < _sysCfg.Items.Count; i++)
                {
                    if (_485master != null)
                    {
                        re = _485master.SendData($"{_sysCfg.Items[i].ComId}VR", 5000);
                    }
                    else
                    {
                        re = _TCPmaster.SendData($"{_sysCfg.Items[i].ComId}VR", 5000);
                    }
                    // This slot gates SetMtdValue and PeriodSend for this unit until the next
                    // handshake.
                    _status.Items[i].IsExist = re.Length > 0;
                }
                foreach (VICIItemStatus item in _status.Items)
                {
                    if (item.IsExist) _isExist = true;
                }
                ConnectTried();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return _isExist;
        }

        /// <summary>
        /// Polls only the units that answered the handshake. It pauses 500 ms after each poll and
        /// 300 ms after the whole round, so one round with two present units takes at least 1300
        /// ms. The replies reach doCP through the handlers registered in SetModules.
        /// </summary>
        public void PeriodSend()
        {
            try
            {
                for (int i = 0; i < _sysCfg.Items.Count; i++)
                {
                    if (_status.Items[i].IsExist)
                    {
                        if (_485master != null)
                        {
                            _485master.SendData($"{_sysCfg.Items[i].ComId}CP", 5000);
                            
                        }
                        else
                        {
                            _TCPmaster.SendData($"{_sysCfg.Items[i].ComId}CP", 5000);
                        }
                        Thread.Sleep(500);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            Thread.Sleep(300);
        }
        #endregion

        #region 通訊
        /// <summary>
        /// The offline error is raised only on the very first attempt, because _firstConnect starts
        /// true in the constructor and is cleared here.
        /// </summary>
        protected void ConnectBeginTrying()
        {
            _isExist = false;
            if (_firstConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)SYSErr.STEPPER_MOTOR_ERR_TYPE_OFFLINE, true);
                _firstConnect = false;
            }
        }

        /// <summary>
        /// Runs after each completed handshake. It notifies StateChanged subscribers and clears the
        /// first-attempt offline error. It then sets the controller-offline error to the opposite
        /// of _isExist and, when the module is present, raises the reconnect entry.
        /// </summary>
        protected void ConnectTried()
        {
            if (StateChanged != null)
            {
                StateChanged(this);
            }
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)SYSErr.STEPPER_MOTOR_ERR_TYPE_OFFLINE, false);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)SYSErr.STEPPER_MOTOR_ERR_TYPE_CONTROLLER_OFFLINE, !_isExist);
            if (_isExist)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)SYSErr.STEPPER_MOTOR_ERR_TYPE_RECONNECT, true);
            }
        }
        #endregion

        /// <summary>
        /// Reads the unit id from the first two characters of strParam and the position from index
        /// 4 to the end, skipping the two characters in between. For example, "01ab250" gives comId
        /// "01" and position 250. If that tail is not a plain integer, the fallback removes the
        /// literal prefix text and converts the rest. A string shorter than four characters throws
        /// inside Substring and returns false after logging.
        /// </summary>
        private bool doCP(string strCmd,string strParam)
        {
            try
            {
                string comId = strParam.Substring(0, 2);
                string nowPos = strParam.Substring(4, strParam.Length-4);
                int posValue = 1;
                try
                {
                    posValue = Convert.ToInt32(nowPos);
                }
                catch
                {
                    posValue = AConvert.ToInt32(strParam.Replace("Position is  = ", ""));
                }
                for (int i = 0; i < _sysCfg.Items.Count; i++)
                {
                    if (comId == _sysCfg.Items[i].ComId)
                    {
                        // DataChanged fires only when the position actually changes. The event
                        // carries a single entry built by GetData, so the reported state also
                        // reflects the stored SetPos.
                        if (posValue != _status.Items[i].NowPos)
                        {
                            _status.Items[i].NowPos = posValue;
                            List<DataStruct> change = new List<DataStruct>();
                            change.Add(GetData(_sysCfg.Items[i].PosName));
                            if (DataChanged != null)
                            {
                                DataChanged(change);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// _firstConnect starts true so that the first ConnectBeginTrying raises the offline error.
        /// </summary>
        public VICICtrlNetSlave()
        {
            _usrCfgFile = "";
            _sysCfgFile = "";
            _status = new VICICtrlNetSlaveStatus();
            _version = "VICICtrlNetSlave V1.0.20190105";
            _firstConnect = true;
        }

        #region class define
        /// <summary>
        /// System configure of module
        /// </summary>
        public partial class VICICtrlNetSlaveSysCfg
        {
            /// <summary>
            /// The lists start empty, so with no configured units every per-unit loop in the module
            /// does nothing.
            /// </summary>
            public VICICtrlNetSlaveSysCfg()
            {
                Name = "VICICtrlNetSlave";
                SlaveId = "01";
                MasterName = "ADAM控制器";
                Items = new List<VICIItemCfg>();
                MtdList = new List<MtdItem>();
                ErrorList = new List<ErrorCfg>();
            }
        }
        /// <summary>
        /// User configure of module
        /// </summary>
        public class VICICtrlNetSlaveUsrCfg
        {
            public VICICtrlNetSlaveUsrCfg()
            {
            }
        }

        public partial class VICICtrlNetSlaveStatus
        {
            public VICICtrlNetSlaveStatus()
            {
                // The list starts empty and gets one entry per unit in SetModules, but only when a
                // matching master was found.
                Items = new List<VICIItemStatus>();
            }
        }
        #endregion
    }
}
