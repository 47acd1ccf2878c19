/*
 * Drives a VICI valve position controller over a serial line as a module of the larger system.
 * Init loads the system and user XML configs, opens the port and registers doCP as the handler for
 * position replies. On each period the base class calls PeriodSend, which polls the position. It
 * can also step the valve by one position while a chosen heated zone is still away from its
 * setpoint. doCP stores the reported position and raises DataChanged only when it changes. GetData
 * compares that position with the last commanded one. Run builds the user-editable settings, and
 * SetConfigItem writes edits back to the user file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Common;

namespace PelteTor
{
    namespace Modules
    {
        /// <summary>
        /// Static description read from the system XML file: ComId prefixes every command, PosName
        /// is the data key for the position, and SetPosCmd is the command template used to move the
        /// valve.
        /// </summary>
        public class VICIControllerSysCfg
        {
            public uint ModuleId;
            public string Name = "VICI";
            public string ComId = "";
            public string PosName = "VICIPos";
            /// <summary>
            /// SetPos fills its cmd as a format string with the position as {0} and waits waitTime
            /// for the reply; its name also selects it in SetMtdValue.
            /// </summary>
            public ClientCmd SetPosCmd = new ClientCmd();
            public List<MtdItem> MtdList = new List<MtdItem>();     // 修改数据协议
            public List<ErrorCfg> ErrorList = new List<ErrorCfg>();     // 错误信息
        }

        /// <summary>
        /// User-editable settings for automatic rotation and the serial port; TempMinValue and
        /// MaxPos are also editable through the config page.
        /// </summary>
        public class VICIControllerUsrCfg
        {
            public bool OnTriggle { get; set; }
            public string TempName { get; set; } = "阀箱温度1";
            public double TempMinValue { get; set; } = 150.0;
            public int MaxPos { get; set; } = 16;
            public string ComPort = "COM1";
            public int BaudRate = 9600;
        }

        public class VICIController : UARTInterface, IModule, IConfigable
        {
            private static VICIController mSelf;
            private VICIControllerSysCfg _sysCfg;
            private VICIControllerUsrCfg _usrCfg;
            private List<IModule> _modules;
            /// <summary>
            /// Last position reported by the device; it starts at 0, so the first valid reply
            /// always counts as a change.
            /// </summary>
            private int _nowPos;

            public ISysCtrl SysCtrl { get; set; }
            public IModule Parent { get; set; }
            public string SN { get; set; }
            public event ModuleDef.DataChangedFunc DataChanged;
            public event ModuleDef.ModuleStateFunc StateChanged;
            public List<IModule> GetChildren()
            {
                return null;
            }
            public bool IsExist { get; set; } = false;
            public static VICIController GetInstance()
            {
                if (mSelf == null) mSelf = new VICIController();
                return mSelf;
            }
            public VICIController()
            {

            }
            ~VICIController()
            {
                
            }
            /// <summary>
            /// Placeholder text until HandShake stores the device's version reply.
            /// </summary>
            string _version = "-------------";

            private string _sysFile = "";
            private string _usrFile = "";
            /// <summary>
            /// Last commanded position; GetData reports it as Set, and the valve is settled when it
            /// equals _nowPos.
            /// </summary>
            private int _setPos = 1;
            /// <summary>
            /// Makes the INIT_CONNECT error get raised only on the first connection attempt.
            /// </summary>
            private bool _firstConnect = true;
            /// <summary>
            /// Both configs must parse, because they are used right away without null checks. The
            /// parse handler key is ComId followed by "CP", matching the poll sent in PeriodSend.
            /// Always returns true.
            /// </summary>
            public bool Init(string sysCfg, string usrCfg)
            {
                _sysFile = sysCfg;
                _usrFile = usrCfg;
                _sysCfg = mConfig.XmlRead(sysCfg, typeof(VICIControllerSysCfg)) as VICIControllerSysCfg;
                _usrCfg = mConfig.XmlRead(usrCfg, typeof(VICIControllerUsrCfg)) as VICIControllerUsrCfg;

                // Commands and replies end with a carriage return; ExtractCmd strips it from short
                // strings.
                TerminalStr = "\r";

                Init(_usrCfg.ComPort, _usrCfg.BaudRate);
                AddParseFunc($"{_sysCfg.ComId}CP", doCP);
                return true;
            }
            public void Run()
            {
                InitConfigItems();
            }
            public void SetModules(List<IModule> modules)
            {
                _modules = modules;
            }
            public void SetRunState(RUNState state)
            {


            }

            
            #region 方法相关

            /// <summary>
            /// Records the target before sending, so GetData reports SetRTV until a later CP reply
            /// shows the valve at the target. Send errors are logged and return false.
            /// </summary>
            public bool SetPos(int pos)
            {
                try
                {
                    _setPos = pos;
                    string cmd = string.Format(_sysCfg.SetPosCmd.cmd, _setPos);
                    SendData(cmd,_sysCfg.SetPosCmd.waitTime);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                return false;
            }
            /// <summary>
            /// Only the method item named like SetPosCmd is handled; its first parameter is the
            /// target position. Any other name returns false without sending.
            /// </summary>
            public bool SetMtdValue(MtdValue data)
            {
                if (data.Name == _sysCfg.SetPosCmd.name)
                {
                    _setPos = AConvert.ToInt32(data.Params[0].Value);
                    string cmd = FillCmd(_sysCfg.SetPosCmd, data);
                    SendData(cmd,_sysCfg.SetPosCmd.waitTime);
                    return true;
                }
                return false;
            }

            #endregion
            public bool SetDataRange(string key, double Min, double Max)
            {
                return false;
            }
            public string GetName()
            {
                return _sysCfg.Name;
            }
            /// <summary>
            /// Writes this module's id into every error entry on each call and returns the same
            /// list object, not a copy.
            /// </summary>
            public List<ErrorCfg> GetErrorCfgs()
            {
                foreach (var errcfg in _sysCfg.ErrorList)
                {
                    errcfg.ModuleId = _sysCfg.ModuleId;
                }
                return _sysCfg.ErrorList;
            }
            public List<MtdItem> GetMtdItems()
            {
                return _sysCfg.MtdList;
            }
            /// <summary>
            /// Only PosName is known; any other key returns null. Min, Max and, for unknown keys,
            /// Set stay NaN.
            /// </summary>
            public DataStruct GetData(string key)
            {
                DataStruct data = new DataStruct();
                data.Name = key;
                data.Min = data.Max = data.Set =double.NaN;
                if(key == _sysCfg.PosName)
                {
                    data.Value = Convert.ToDouble(_nowPos);
                    data.Set = Convert.ToDouble(_setPos);
                    data.Type = typeof(Int32).Name;
                    // For example, a set of 3 while the device still reports 2 gives SetRTV; after
                    // the reply of 3 it becomes SetETV.
                    if(_nowPos == _setPos)
                    {
                        data.State = DataState.SetETV;
                    }
                    else
                    {
                        data.State = DataState.SetRTV;
                    }
                    return data;
                }
                return null;
            }

            public ModuleState GetState()
            {
                if (!this.bIsConnect)
                {
                    return ModuleState.Offline;
                }
                if (this.bIsConnect)
                {
                    return ModuleState.Ready;
                }
                return ModuleState.Offline;
            }

            public string GetVersion()
            {
                return _version;
            }

            #region 类通讯

            /// <summary>
            /// A non-empty reply to the ComId + "VR" query within 5 s marks the device present and
            /// becomes the version string.
            /// </summary>
            protected override bool HandShake()
            {
                string respStr = SendData(_sysCfg.ComId + "VR", 5000);
                IsExist = (respStr.Length > 0);
                if (IsExist)
                {
                    _version = respStr;
                    return true;
                }
                return false;
            }

            protected override void InitClient()
            {

            }

            protected override void ConnectBeginTrying()
            {
                if (_firstConnect)
                {
                    ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, true);
                    _firstConnect = false;
                }
            }

            /// <summary>
            /// After each connection attempt, it clears INIT_CONNECT and raises DISCONNECT whenever
            /// the device is missing or the link is down.
            /// </summary>
            protected override void ConnectTried()
            {
                if (StateChanged != null) StateChanged(this);
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, false);//首次通信完成
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.DISCONNECT, !IsExist || !bIsConnect);// 连接丢失
                if (IsExist && bIsConnect)
                {
                    ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.TIMEOUT_2S, true);//清除联机失败提示
                }
            }

            /// <summary>
            /// Runs only after a successful handshake. Each pass polls the position, then sleeps 1
            /// s. Every fifth pass, when OnTriggle is on, it may start automatic rotation. Always
            /// returns true.
            /// </summary>
            protected override bool PeriodSend()
            {
                if (IsExist)
                {
                    SendData(_sysCfg.ComId + "CP", 5000);
                    Thread.Sleep(1000);
                    if(_usrCfg.OnTriggle && PeriodCount%5 == 0)
                    {
                        var temp = this.SysCtrl.GetData(_usrCfg.TempName);

                        // The temperature must exist under TempName and be in state SetRTV; a
                        // missing zone disables rotation for that pass.
                        if (temp != null && temp.State == DataState.SetRTV)
                        {
                            // Either the setpoint or the actual value above the limit is enough.
                            // With the default 150, a zone at 120 heading to 180 qualifies because
                            // its setpoint is 180.
                            if (temp.Set > _usrCfg.TempMinValue || temp.Value > _usrCfg.TempMinValue)//阀箱温度大于150°C启动阀旋转
                            {
                                // Rotation happens only while the zone is more than 10 degrees
                                // from its setpoint, e.g. 120 against 180 (60 apart) steps the
                                // valve, while 175 against 180 does not.
                                if (Math.Abs(temp.Value-temp.Set) > 10)
                                {
                                    // The step is from the reported position and wraps, e.g. at 16
                                    // with MaxPos 16 the next position is 1.
                                    int pos = _nowPos + 1;
                                    if (pos > _usrCfg.MaxPos)
                                    {
                                        pos = 1;
                                    }
                                    SetPos(pos);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            /// <summary>
            /// Strings of 3 or more characters are cut to ComId plus two letters, e.g. with an
            /// empty ComId, "CP\r" becomes "CP", the same form as the key registered in Init.
            /// </summary>
            public override string ExtractCmd(string strSend)
            {
                // 过滤出命令名，而不是直接取前两个字符
                if (strSend.Length < 3)
                    return strSend.Replace(TerminalStr, "");
                else
                    return strSend.Substring(0,(2+_sysCfg.ComId.Length));

            }
            /// <summary>
            /// Parses a position reply and raises DataChanged with fresh position data only when it
            /// differs from the stored one. Any parse failure is logged and returns false.
            /// </summary>
            private bool doCP(string strCmd, string strParam)
            {
                try
                {
                    // Skips the ComId plus the two command letters, e.g. with an empty ComId,
                    // "CP05" leaves "05", which parses to 5.
                    string param = strParam.Substring(2 + _sysCfg.ComId.Length, (strParam.Length - 2 - _sysCfg.ComId.Length));
                    int nowPos = 1;
                    try
                    {
                        nowPos = Convert.ToInt32(param);
                    }
                    catch
                    {
                        // If the trimmed text is not a number, the whole reply is parsed again
                        // after removing the literal prefix "Position is  = ".
                        nowPos = Convert.ToInt32(strParam.Replace("Position is  = ", ""));
                    }

                    if(nowPos != _nowPos)
                    {
                        _nowPos = nowPos;
                        List<DataStruct> datas = new List<DataStruct>();
                        datas.Add(GetData(_sysCfg.PosName));
                        if(DataChanged != null) DataChanged(datas);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                    return false;
                }
            }
            #endregion

            #region 配置相关

            private List<ConfigItem> _configItems = new List<ConfigItem>();
            /// <summary>
            /// Clears the list first so repeated Run calls do not duplicate local items. Each
            /// item's key is the module name plus a label, and SetConfigItem must match these exact
            /// strings.
            /// </summary>
            private void InitConfigItems()
            {
                _configItems.Clear();
                var name = _sysCfg.Name;
                _configItems.Add(new ConfigItem(name + "升温自转", "升温自转", Convert.ToString(_usrCfg.OnTriggle), "", ConfigComponentType.YesNo, Convert.ToString(false)));
                _configItems.Add(new ConfigItem(name + "加热温区", "加热温区", _usrCfg.TempName, "", ConfigComponentType.Box,"阀箱温度1"));
                _configItems.Add(new ConfigItem(name + "自转温度", "自转温度", _usrCfg.TempMinValue.ToString(), "°C", ConfigComponentType.Edit,"150"));
                _configItems.Add(new ConfigItem(name + "位置范围", "位置范围", _usrCfg.MaxPos.ToString(), "", ConfigComponentType.Number, "16"));

                ConfigPage page = new ConfigPage();
                page.Name = name + "配置";
                ConfigManager.AddConfigPage2UsrCfg(page);
                // Registers a page named after the module and lists the item keys on it; the items
                // themselves are returned by GetConfigItems.
                ConfigManager.AddConfigItems2Page(_configItems.Select(a => a.Name).ToList(), page.Name);
            }
            public List<ConfigItem> GetConfigItems()
            {
                return _configItems;
            }
            /// <summary>
            /// Updates the one setting whose key matches, then always rewrites the whole user file,
            /// even for an unknown key. Result is the write's outcome, and Info carries any
            /// exception message.
            /// </summary>
            public RespMsg SetConfigItem(ConfigItem item)
            {
                RespMsg resp = new RespMsg();
                try
                {
                    var name = _sysCfg.Name;
                    if (item.Name == name + "升温自转")
                    {
                        _usrCfg.OnTriggle = AConvert.ToBoolean(item.Value);
                    }
                    else if (item.Name == name + "加热温区")
                    {
                        _usrCfg.TempName = item.Value;
                    }
                    else if(item.Name == name + "自转温度")
                    {
                        _usrCfg.TempMinValue = AConvert.ToDouble(item.Value);
                    }
                    else if(item.Name == name + "位置范围")
                    {
                        // A new MaxPos takes effect at the next automatic rotation step; a manual
                        // SetPos is not checked against it.
                        _usrCfg.MaxPos = AConvert.ToInt32(item.Value);
                    }    
                    resp.Result = mConfig.XmlWrite(_usrFile, _usrCfg);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    resp.Info = ex.Message;
                }
                return resp;
            }
            #endregion
        }
    }
}
