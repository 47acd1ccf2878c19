/*
 * Mirrors a remote device reached through a web API and publishes its data, methods and errors to
 * the rest of the program. Init reads the XML system and user configurations, adds a warning entry
 * for each ErrorID value and takes the API root from WebApi. Run then starts a background thread
 * that sleeps 500 ms per pass and polls the device. On the first connected pass it checks
 * versions, downloads the method list, error configuration and all data points, and hands them to
 * MtdInterface and ErrorHandler. Later passes merge full or changed data into _datas, convert
 * pressure units, raise DataChanged and sync the remote error status. GetData and the merge share
 * _datas under lock(this), and IsExist follows the connection state.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using PelteTor.Logger;
using PelteTor.Common;
using PelteTor.DataDef;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PelteTor.Modules
{
    public partial class DevInterface : IModule
    {
        public DevInterfaceSysCfg SysCfg
        {
            get { return _sysCfg; }
            set { _sysCfg = value; }
        }
        public DevInterfaceUsrCfg UsrCfg
        {
            get { return _usrCfg; }
            set { _usrCfg = value; }
        }
        public DevInterfaceStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>
        /// Datas触发函数
        /// </summary>
        public event ModuleDef.DataChangedFunc DataChanged;

        /// <summary>
        /// State触发函数
        /// </summary>
        public event ModuleDef.ModuleStateFunc StateChanged;

        /// <summary>
        /// 获取子模块列表
        /// </summary>
        public List<IModule> GetChildren()
        {
            // Returns null, not an empty list, because the module has no child modules.
            return null;
        }

        

        ~DevInterface()
        {

        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        public bool Init(string sysCfg, string usrCfg)
        {
            // The paths are kept so that SaveUsrCfg writes the user configuration back to the same
            // file.
            _sysCfgFile = sysCfg;
            _usrCfgFile = usrCfg;

            //init configuration
            _sysCfg = mConfig.XmlRead(sysCfg, typeof(DevInterfaceSysCfg), false) as DevInterfaceSysCfg;
            // The as casts yield null when the read result is not of the requested type, and the
            // user configuration falls back to defaults below.
            _usrCfg = mConfig.XmlRead(usrCfg, typeof(DevInterfaceUsrCfg), false) as DevInterfaceUsrCfg;

            //init check items
            foreach (ErrorID item in Enum.GetValues(typeof(ErrorID)))
            {
                // These entries are appended to whatever the XML held. They are later replaced
                // wholesale once the remote error configuration is downloaded in ThreadRefresh.
                ErrorCfg errorCfg = new ErrorCfg()
                {
                    ErrorId = (uint)item,
                    Desc = item.GetDescription(),
                    Type = ErrorType.SYMi_Warning
                };
                _sysCfg.ErrorList.Add(errorCfg);
            }

            //init configuratioin
            if (_usrCfg == null)
            {
                _usrCfg = new DevInterfaceUsrCfg();
            }

            // The root is read once here, and every _Web helper prefixes its path with it, so Init
            // must run before Run.
            _apiRoot = WebApi.GetInstance().UsrCfg.ApiRoot;

            //feedback status
            StateChanged?.Invoke(this);

            return true;
        }
        /// <summary>
        /// 启动
        /// </summary>
        public void Run()
        {
            try
            {
                // As a background thread it does not keep the process alive. It loops with no stop
                // signal, and this catch only covers creating and starting it.
                Thread t1 = new Thread(new ThreadStart(ThreadRefresh));
                t1.Name = "DevInterface";
                t1.Priority = ThreadPriority.Lowest;
                t1.IsBackground = true;
                t1.Start();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// 设置其他模块
        /// </summary>
        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
        }
        /// <summary>
        /// 设置全局状态
        /// </summary>
        public void SetRunState(RUNState state)
        {
            
        }
        /// <summary>
        /// 保存用户配置
        /// </summary>
        public bool SaveUsrCfg()
        {
            try
            {
                // Writes to the path stored by Init. Exceptions are logged and reported as false.
                return mConfig.XmlWrite(_usrCfgFile, _usrCfg);
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// 设置Method数据
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            return false;
        }

        /// <summary>
        /// 设置参数数值范围
        /// </summary>
        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }
        /// <summary>
        /// 获取当前模块的名称
        /// </summary>
        public string GetName()
        {
            return _sysCfg.Name;
        }

        /// <summary>
        /// 获取当前模块的出错信息ID
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            //update all modify module id
            foreach(ErrorCfg err in _sysCfg.ErrorList)
            {
                // Stamps each entry with this module's id on every call, so entries replaced by
                // the remote download get it too. The live list is returned, not a copy.
                err.ModuleId = _sysCfg.ModuleId;
            }
            return _sysCfg.ErrorList;
        }

        /// <summary>
        /// 获取当前模块的Method列表
        /// </summary>
        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        /// <summary>
        /// 获取当前参数数值
        /// </summary>
        public DataStruct GetData(string key)
        {
            // Returns null when no data point has this name. Locked against the polling thread's
            // merge.
            lock (this)
            {
                return _datas.Find(a => a.Name == key);
            }
        }

        /// <summary>
        /// 获取当前模块状态
        /// </summary>
        public ModuleState GetState()
        {
            // The state depends only on IsExist: None until the polling thread first sees a
            // connection, then Normal, and None again once a pass finds the connection down.
            if (!IsExist)
            {
                return ModuleState.None;
            }

            if (IsExist)
            {
                return ModuleState.Normal;
            }

            return ModuleState.None; 
        }
        /// <summary>
        /// 获取当前模块软件版本
        /// </summary>
        public string GetVersion()
        {
            // Before any version info exists this yields "." alone. For MainVersion "3.1" and Date
            // "7" it gives "3.1.7", the form that Version.Parse reads below.
            return $"{_versionInfo?.MainVersion}.{_versionInfo?.Date}"; 
        }

        #region --- internal
       
        /// <summary>
        /// 通过OS版本号检测模块版本
        /// </summary>
        private void CheckDeviceVersion()
        {
            try
            {
                // Both update-required flags are cleared first, so a passing check leaves them
                // off. Only the comparisons below set them again.
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorID.ERR10_DeviceFWUpdateRequired, false);
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorID.ERR11_DeviceSWUpdateRequired,  false);

                _versionInfo = GetVersionInfo();

                // With no version from the device, the method waits 3 s and returns early if the
                // connection is gone. Otherwise it uses the fixed built-in version so the
                // comparisons can still run.
                if(_versionInfo == null)
                {
                    Thread.Sleep(3000);

                    if (!WebApi.GetInstance().Status.IsConnected)
                        return;

                    _versionInfo = new VersionInfo()
                    {
                        Name = "UniLite",
                        MainVersion = "5.2",
                        Date = "20231209",
                    };
                }

                //对比设备版本和OS版本
                string deviceVer = GetVersion();
                VersionInfo osVer = VersionManager.GetSWVersion();
                
                //对比OS中记录模块的版本
                var temp = osVer.Dependencies.Find(a => a.Name == "UniLite");
                // The firmware check runs only when the OS version lists a dependency entry under
                // the fixed device name with a non-empty minimum version.
                if (temp != null)
                {
                    if (!string.IsNullOrEmpty(temp.MinVersion))
                    {
                        // Compared as version numbers, part by part. The error is raised only
                        // when the required minimum is above the device's "Main.Date" version.
                        if (Version.Parse(temp.MinVersion).CompareTo(Version.Parse(deviceVer)) > 0)
                            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorID.ERR10_DeviceFWUpdateRequired, true);
                    }
                }

                // Built in the same "Main.Date" form as the device version so both are compared
                // alike.
                string osTemp = osVer.MainVersion + "." + osVer.Date;
                // The reverse check searches the device's own dependency list for the OS by name.
                // For example, a MinVersion of "3.2" against an OS value of "3.1.7" compares
                // greater, so the software-update error is raised.
                var temp1 = _versionInfo.Dependencies.Find(a => a.Name == osVer.Name);
                if (temp1 != null)
                {
                    if (!string.IsNullOrEmpty(temp1.MinVersion))
                    {
                        if (Version.Parse(temp1.MinVersion).CompareTo(Version.Parse(osTemp)) > 0)
                            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorID.ERR11_DeviceSWUpdateRequired, true);
                    }
                }

                // Version.Parse throws on text that is not two to four numeric parts. The catch
                // below then only logs it, and any flag already set stays set.
                Log.Info("[SYS] Device firmware version:"
                             + deviceVer + "; DorbeNo5 version:" + osTemp);
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// 广播Datas
        /// </summary>
        /// <param name="datas"></param>
        private void BroadcastDatas(List<DataStruct> datas)
        {
            try
            {
                // Converts pressure entries of datas in place. Each value goes from its own unit
                // to kPa, then to the display unit. Setting Unit afterwards makes later passes
                // skip entries already in the display unit.
                List<DataStruct> temps = datas.FindAll(a => DataDef.UnitConverter.IsPresUnit(a.Unit));
                // The display unit comes from the shared mConfig.UsrCfg, not from this module's
                // _usrCfg.
                PresUnit usrUnit = mConfig.UsrCfg.DisplayPresUnit;
                foreach (var temp in temps)
                {
                    // Units are compared by their description text. The list's objects are the
                    // same instances merged into _datas, so converting them here also converts
                    // what GetData returns.
                    if (temp.Unit != usrUnit.GetDescription())
                    {
                        PresUnit unit = DataDef.EnumExtension.ParseFromDesc<PresUnit>(temp.Unit);

                        temp.Value = DataDef.UnitConverter.ChangekPa2Display(
                            DataDef.UnitConverter.ChangeDisplay2kPa(temp.Value, unit), usrUnit);

                        temp.Set = DataDef.UnitConverter.ChangekPa2Display(
                            DataDef.UnitConverter.ChangeDisplay2kPa(temp.Set, unit), usrUnit);

                        temp.Max = DataDef.UnitConverter.ChangekPa2Display(
                            DataDef.UnitConverter.ChangeDisplay2kPa(temp.Max, unit), usrUnit);

                        temp.Min = DataDef.UnitConverter.ChangekPa2Display(
                            DataDef.UnitConverter.ChangeDisplay2kPa(temp.Min, unit), usrUnit);

                        temp.Unit = usrUnit.GetDescription();
                    }
                }

                // Subscribers get the same list after conversion. If datas is null, FindAll
                // throws, the exception is only logged, and no event is raised.
                DataChanged?.Invoke(datas);
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }
        }

        //查询远程设备
        private void ThreadRefresh()
        {
            //初次初始化
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorID.ERR1_DataAcquisitionError, true);

            // Each pass sleeps 500 ms before polling. The data-acquisition error raised just above
            // is cleared at the end of the first pass that reaches the error section.
            while (true)
            {
                Thread.Sleep(500);

                bool connected = WebApi.GetInstance().Status.IsConnected;

                _periodCount++;

                #region --- get new info
                try
                {
                    //checking the existence of device.
                    if (!IsExist & connected)
                    {
                        //检查设备版本
                        CheckDeviceVersion();

                        //从远程下载配置文件
                        List<MtdItem> mtdItems = GetMtdItems_Web();
                        List<ErrorCfg> errors = GetErrorConfigs_Web();
                        List<DataStruct> datas = GetAllDatas_Web();

                        // A null download skips the rest of the pass, including the error section,
                        // so IsExist stays false and the setup is retried on the next pass.
                        if (mtdItems == null || errors == null || datas == null)
                            continue;

                        // The remote lists replace the local ones wholesale, including the ErrorID
                        // warnings added in Init.
                        _sysCfg.MtdList = mtdItems;
                        _sysCfg.ErrorList = errors;
                        _datas = datas;
                        MtdInterface.GetInstance().AddMtdItems(_sysCfg.MtdList);
                        ErrorHandler.GetInstance().AddErrorCfgList(_sysCfg.ErrorList);

                        Log.Info($"[Remote Device]  mtdlist:{_sysCfg.MtdList.Count}  errorList:{_sysCfg.ErrorList.Count}  datas:{_datas.Count}");
                        BroadcastDatas(_datas);
                    }
                    // This also runs on the pass that did the initial setup, so that pass
                    // broadcasts twice.
                    if (connected)
                    {
                        List<DataStruct> datas = new List<DataStruct>();

                        // _periodCount grows on every pass, connected or not. When it reaches 11,
                        // all data is fetched and the counter resets; the other passes ask only
                        // for changed data.
                        if (_periodCount > 10)
                        {
                            _periodCount = 0;
                            datas = GetAllDatas_Web();
                        }
                        else
                        {
                            datas = GetChangedDatas_Web();
                        }

                        //update datas
                        if (datas != null)
                        {
                            // The merge goes by name: an existing entry is replaced and an unknown
                            // one is appended. Entries missing from a changed-only reply keep
                            // their old values.
                            lock (this)
                            {
                                foreach (var data in datas)
                                {
                                    int i = _datas.FindIndex(a => a.Name == data.Name);
                                    if (i < 0)
                                    {
                                        _datas.Add(data);
                                    }
                                    else
                                    {
                                        _datas[i] = data;
                                    }
                                }
                            }
                        }

                        BroadcastDatas(datas);

                        // After a short pause, the error status is synced once the data has been
                        // broadcast.
                        Thread.Sleep(100);
                        //merge error
                        RefreshErrorStatus();
                    }

                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Marking the pass as disconnected makes IsExist false below. The next
                    // connected pass then repeats the full setup.
                    connected = false;
                }
                #endregion

                #region --- update errors
                try
                {
                    ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorID.ERR1_DataAcquisitionError, false);

                    // The detached flag uses IsExist from the previous pass, because IsExist is
                    // updated only at the end of this block.
                    ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorID.ERR3_DeviceDetached, !IsExist);

                    //init Error
                    if (!IsExist && connected)
                    {
                        // This is raised only on the pass where a connection appears while IsExist
                        // is still false. Nothing in this method clears it.
                        ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorID.ERR2_DeviceAttach, true);
                    }

                    IsExist = connected;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                #endregion
            }
        }
        
        /// <summary>
        /// 刷新报警信息状态
        /// </summary>
        private void RefreshErrorStatus()
        {
            try
            {
                // Remote active errors are diffed against _errors, the snapshot from the previous
                // call, keyed by module id and error id. A null reply leaves both the snapshot and
                // the flags unchanged.
                var items = GetErrorStatus_Web();
                if (items == null)
                    return;

                foreach (var item in items)
                {
                    var temp = _errors.Find(a => a.Cfg.ModuleId == item.Cfg.ModuleId && a.Cfg.ErrorId == item.Cfg.ErrorId);
                    if (temp == null)
                    {
                        // The error's parameters are applied before it is raised, so the raised
                        // entry carries the device's current parameters.
                        ErrorHandler.GetInstance().UpdateErrorCfg(item.Cfg.ModuleId, item.Cfg.ErrorId, item.Cfg.Params);
                        ErrorHandler.GetInstance().UpdateError(item.Cfg.ModuleId, item.Cfg.ErrorId, true);
                    }
                }

                foreach (var item in _errors)
                {
                    var temp = items.Find(a => a.Cfg.ModuleId == item.Cfg.ModuleId && a.Cfg.ErrorId == item.Cfg.ErrorId);
                    if (temp == null)
                    {
                        // Errors present in the previous snapshot but missing now are cleared.
                        ErrorHandler.GetInstance().UpdateError(item.Cfg.ModuleId, item.Cfg.ErrorId, false);
                    }
                }

                // The snapshot is replaced only after both loops finish, so an exception part-way
                // keeps the old snapshot for the next comparison.
                _errors.Clear();
                _errors.AddRange(items);
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }   
        }

        #endregion

        #region -- WEB-API

        private List<MtdItem> GetMtdItems_Web()
        {
            // The result is whatever HttpFuncs.HttpApi returns for the typed GET. The callers
            // treat null as a failed fetch.
            return HttpFuncs.HttpApi<List<MtdItem>>(_apiRoot + "Method/GetMtdItems", "", "get");
        }

        private bool SetMtdValue_Web(MtdValue data)
        {
            string datastr = JsonConvert.SerializeObject(data);
            // Sends the value as a JSON body and returns the reply's Result flag.
            return HttpFuncs.HttpApi<RespMsg>(_apiRoot + "SysCtrl/SetData", datastr, "post").Result;
        }

        private List<DataStruct> GetAllDatas_Web()
        {
            // The trailing path segment selects the reply: false is used for the full data set and
            // true, below, for changed data only.
            return HttpFuncs.HttpApi<List<DataStruct>>(_apiRoot + "SysCtrl/GetDatas/false", "", "get");
        }
        private List<DataStruct> GetChangedDatas_Web()
        {
            return HttpFuncs.HttpApi<List<DataStruct>>(_apiRoot + "SysCtrl/GetDatas/true", "", "get");
        }

        private List<ErrorCfg> GetErrorConfigs_Web()
        {
            return HttpFuncs.HttpApi<List<ErrorCfg>>(_apiRoot + "DeviceInfo/GetErrorConfigs", "", "get");
        }

        private List<ErrorStatus> GetErrorStatus_Web()
        {
            return HttpFuncs.HttpApi<List<ErrorStatus>>(_apiRoot + "DeviceInfo/GetErrorStatus", "", "get");
        }

        private VersionInfo GetVersionInfo()
        {
            try
            {
                // Only this helper turns exceptions into null, which lets CheckDeviceVersion apply
                // its fallback. Exceptions from the other helpers reach the polling loop's catch.
                return HttpFuncs.HttpApi<VersionInfo>(_apiRoot + "DeviceInfo/Version", "", "get");
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }

}
