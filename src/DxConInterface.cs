/*
 * Manages the link to an external connector program through the inherited client connection. Init
 * reads the system and user XML configs, prepares an OS-command restarter and, on Windows, starts
 * or attaches to the executable. Run then registers reply handlers, opens the connection to the
 * configured IP and port, and waits for the connect flag. The base-class hooks run the handshake,
 * send the init commands, poll with an ID query and report connect errors to the error handler.
 * Init must run before Run, state queries or restarts, because they all read the configs and
 * restarter it sets.
 */
using System;
using System.Collections.Generic;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using System.Diagnostics;
using System.Threading;

namespace PelteTor.Modules
{
    public class DXConInterface : ClientInterface,IModule, IRestartable
    {
        private DXConInterfaceSysCfg _sysCfg;
        private DXConInterfaceUsrCfg _usrCfg;
        private List<IModule> _modules;
        /// <summary>
        /// Created on first GetInstance call and reused after that; nothing stops other code from
        /// creating further instances with new.
        /// </summary>
        private static DXConInterface mSelf = null;
        private string _usrCfgFile = "";
        private string _sysCfgFile = "";
        private Process _process;
        /// <summary>
        /// Replaced by the second space-separated token of the handshake reply once a reply
        /// containing "00ID" arrives.
        /// </summary>
        private string _version = "DXConInterface_V1.181107";
        /// <summary>
        /// Keeps the INIT_CONNECT error from being raised again after the first connect attempt.
        /// </summary>
        private bool _firstConnect = true;
        /// <summary>
        /// Set only in Init, so ReStart and GetReStartStatus need Init to have run first.
        /// </summary>
        private RestartFuncs _restarter;
        
        public DXConInterfaceSysCfg SysCfg 
        {
            get { return _sysCfg; }
            set { _sysCfg = value; }
        }
        public DXConInterfaceUsrCfg UsrCfg 
        {
            get { return _usrCfg; }
            set { _usrCfg = value; }
        }
        public string SysCfgFile 
        {
            get { return _sysCfgFile; }
            set { _sysCfgFile = value; }
        }
        public string UsrCfgFile
        {
            get { return _usrCfgFile; }
            set { _usrCfgFile = value; }
        }
        /// <summary>
        /// Filled by XML deserialization of the system file; any field the file omits keeps the
        /// default shown here.
        /// </summary>
        public class DXConInterfaceSysCfg
        {
            #region 系统配置
            public uint ModuleId;
            public string Name = "控制板连接器";
            public string EXEName = "UniDXConnector";
            public string EXEPath = "/";
            public string IP = "127.0.0.1";
            public int Port = 9001;
            public List<MtdItem> MtdList = new List<MtdItem>();
            public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
            public List<ClientCmd> CmdList = new List<ClientCmd>();
            public List<ClientCmd> InitCmds = new List<ClientCmd>();
            #endregion
        }

        public class DXConInterfaceUsrCfg
        {
            /// <summary>
            /// Upper bound, in one-second steps, on how long Run blocks waiting for the first
            /// connection.
            /// </summary>
            public int InitWaitSecond { get; set; } = 20;
        }
        
        public delegate void NotifyFunc(Object data);

        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get ; set ; }
        public string SN { get ; set ; }

        public static DXConInterface GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new DXConInterface();
            }
            return mSelf;
        }
        /// <summary>
        /// Returns false and logs the error if any step throws. A system file that does not read as
        /// this type leaves _sysCfg null; on Windows the EXEName access then throws and Init
        /// returns false, elsewhere Init still returns true.
        /// </summary>
        public bool Init(string sysFile, string usrFile)
        {
            try
            {
                _usrCfgFile = usrFile;
                _sysCfgFile = sysFile;
                _sysCfg = mConfig.XmlRead(sysFile, typeof(DXConInterfaceSysCfg), false) as DXConInterfaceSysCfg;
                _usrCfg = mConfig.XmlRead(usrFile, typeof(DXConInterfaceUsrCfg), false) as DXConInterfaceUsrCfg;
                // A missing or unreadable user file falls back to defaults, so InitWaitSecond
                // becomes 20.
                if (_usrCfg == null)
                {
                    _usrCfg = new DXConInterfaceUsrCfg();
                }
                // The restart command is built the same way on every platform; only the process
                // handling below depends on Windows.
                _restarter = new RestartFuncs(new RestartParams()
                {
                    Type = RestartType.OS,
                    Cmd = "systemctl",
                    Params = "restart UniDxConnector",
                    MaxWaitTime = 10
                });
                if (OperatingSystem.IsWindows())
                {
                    // Attaches to a process that is already running by name instead of starting a
                    // second copy.
                    var ExeInstances = Process.GetProcessesByName(_sysCfg.EXEName);
                    if (ExeInstances.Length == 0)
                    {
                        // With the default EXEPath "/" and EXEName "UniDxConnector", the path is
                        // root + "/UniDxConnector.exe", the same path checked for autorun below.
                        _process = Process.Start(mConfig.GetRootPath() + _sysCfg.EXEPath + _sysCfg.EXEName + ".exe");
                        // Autorun with argument " -d 1" is registered only when the process was
                        // started here and no matching entry exists yet.
                        if (!SysFunc.GetAutoRun(mConfig.GetRootPath() + "/UniDxConnector.exe", " -d 1"))
                        {
                            Log.Info("UniDxConnector设为开机自启动");
                            SysFunc.SetAutoRun(mConfig.GetRootPath() + "/UniDxConnector.exe", " -d 1", true);
                        }
                    }
                    else
                    {
                        _process = ExeInstances[0];
                    }
                }

                return true;
            }
            catch (Exception er) { Log.Error(er.Message + er.InnerException + er.StackTrace); }
            return false;
        }

        public void Run()
        {
            if (DataChanged != null)
                DataChanged(new List<DataStruct>());
            if (StateChanged != null)
                StateChanged(this);
            // An empty IP skips the connection entirely, so GetState keeps reporting NG.
            if (!String.IsNullOrEmpty(_sysCfg.IP))
            {
                // Handlers are keyed by reply prefix; a "+" reply goes to doConnect, which sets
                // the connect flag that the wait loop below checks.
                AddParseFunc("..C000XID", doGetXID);
                AddParseFunc("+", doConnect);
                // Calls the inherited connection overload that takes IP, port and priority, not
                // this class's Init that takes config file paths.
                Init(_sysCfg.IP, _sysCfg.Port, ThreadPriority.Normal);
                // With InitWaitSecond 20, Run blocks for up to about 20 s and returns after the
                // first one-second check that finds the link connected.
                for (int i = 0; i < _usrCfg.InitWaitSecond && !bIsConnect; i++)
                    Thread.Sleep(1000);
            }
        }

        public List<IModule> GetChildren()
        {
            return null;
        }

        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
        }
        public void SetRunState(RUNState state)
        {

        }
        /// <summary>
        /// Method writes and range changes are not handled by this module; both calls return false.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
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
        /// Stamps each error entry with this module's id in place before returning the same list.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            foreach (var er in _sysCfg.ErrorList)
                er.ModuleId = _sysCfg.ModuleId;
            return _sysCfg.ErrorList;
        }

        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        public DataStruct GetData(string key)
        {
            return null;
        }

        /// <summary>
        /// On Windows, a missing process handle gives NG even if the socket is connected; on other
        /// platforms only the connect flag counts.
        /// </summary>
        public ModuleState GetState()
        {
            if (OperatingSystem.IsWindows() && _process == null)
                return ModuleState.NG;
            return bIsConnect ? ModuleState.OK : ModuleState.NG;
        }

        public string GetVersion()
        {
            return _version;
        }
        /// <summary>
        /// A reply without "00ID" still counts as success. For example, the reply "C0..00ID V2"
        /// sets the version to "V2". A reply with no space, or a null reply, throws; the exception
        /// is logged and the method returns false.
        /// </summary>
        protected override bool HandShake()
        {
            try
            {
                string ret = base.SendData("C0..00ID", 5000);
                if (ret.Contains("00ID"))
                {
                    var strs = ret.Split(' ');
                    _version = strs[1];
                }
                return true;
            }
            catch (Exception er) { Log.Error(er.Message + er.InnerException + er.StackTrace); }
            return false;
        }

        /// <summary>
        /// The init commands run before the state event and the reset command; the reset is sent
        /// with a timeout of 0.
        /// </summary>
        protected override void InitClient()
        {
            try
            {
                if (_sysCfg != null && _sysCfg.InitCmds != null)
                    base.RunCmds(_sysCfg.InitCmds);
                if (StateChanged != null)
                    StateChanged(this);
                SendData("C0..00Reset", 0);

            }
            catch (Exception er) { Log.Error(er); }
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
        /// Clears INIT_CONNECT and sets DISCONNECT to the opposite of the connect flag. After a
        /// successful connect, it also raises TIMEOUT_2S.
        /// </summary>
        protected override void ConnectTried()
        {
            if (StateChanged != null)
                StateChanged(this);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, false);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.DISCONNECT, !bIsConnect);
            if (bIsConnect)
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.TIMEOUT_2S, true);
        }

        /// <summary>
        /// Each poll sends the ID query and then sleeps one second, so the interval is the reply
        /// wait plus at least 1 s.
        /// </summary>
        protected override bool PeriodSend()
        {
            base.SendData("C0..00ID", 5000);
            Thread.Sleep(1000);
            return true;
        }
        #region 私有函数
        /// <summary>
        /// Returns the first non-null value for the key from the other modules, in list order, and
        /// skips this module itself.
        /// </summary>
        private DataStruct GetDataFromOther(string name)
        {
            if (_modules == null)
                return null;
            for (int i = 0; i < _modules.Count; i++)
            {
                if (_modules[i] != this)
                {
                    DataStruct ds = _modules[i].GetData(name);
                    if (ds != null)
                        return ds;
                }
            }
            return null;
        }

        private bool doConnect(string strCmd, string strParam)
        {
            bIsConnect = true;
            return true;
        }

        /// <summary>
        /// Reports every XID reply as handled.
        /// </summary>
        private bool doGetXID(string strCmd, string strParam)
        {
            string[] parms = GetParam(strParam);
            return true;
        }

        /// <summary>
        /// Works in two passes: the first counts the non-empty tokens and the second copies them.
        /// For example, "a  b" splits into "a", "" and "b", so cnt is 2 and the result is "a", "b".
        /// </summary>
        private string[] GetParam(string strParam)
        {
            string[] parms = strParam.Split(' ');
            int cnt = 0;
            for (int i = 0; i < parms.Length; i++)
            {
                if (parms[i] != "")
                    cnt++;
            }
            string[] realparams = new string[cnt];
            cnt = 0;
            for (int i = 0; i < parms.Length; i++)
            {
                if (parms[i] != "")
                {
                    realparams[cnt] = parms[i];
                    cnt++;
                }
            }
            return realparams;
        }
        #endregion

        public bool ReStart()
        {
            return _restarter.Restart();
        }

        public RestartInfo GetReStartStatus()
        {
            return _restarter.GetInfo();
        }
    }
}
