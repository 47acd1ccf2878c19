/*
 * Wraps a socket master as a module for a networked controller. Init loads a system and a user
 * configuration from XML, and Run then connects through the base class's address-and-port Init
 * overload using the user file's IP and Port, and raises DataChanged with null. Connection
 * attempts are reported to ErrorHandler under the configured ModuleId by the ConnectBeginTrying
 * and ConnectTried overrides, and GetState maps the inherited bIsConnect flag to Online or
 * Offline. Init has to run first, because Run, the getters and both Save methods read the
 * configurations or file paths that Init sets.
 */
using System.Collections.Generic;
using System.IO.Ports;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelteTor.Modules
{
    public class ADAMMasterNet : SocketMaster, PelteTor.DataDef.IModule
    {
        /// <summary>
        /// Read from the system file. ModuleId keys every ErrorHandler update and is copied into
        /// each ErrorCfg by GetErrorCfgs.
        /// </summary>
        public class ADAMMasterNetSysCfg
        {
            public uint ModuleId;
            public string Name = "ADAM控制器";
            public List<MtdItem> MtdList = new List<MtdItem>();
            public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        }

        /// <summary>
        /// The address and TCP port that Run passes to the base class when it connects. These
        /// defaults apply only to fields the user file does not set.
        /// </summary>
        public class ADAMMasterNetUsrCfg
        {
            public string IP = "192.168.0.242";
            public int Port = 4196;
        }

        private ADAMMasterNetSysCfg _sysCfg;
        private ADAMMasterNetUsrCfg _usrCfg;

        private List<IModule> _modules;

        //获取系统配置文件
        public ADAMMasterNetSysCfg SysCfg
        {
            get { return _sysCfg; }
            set { _sysCfg = value; }
        }

        //获取用户配置文件
        public ADAMMasterNetUsrCfg UsrCfg
        {
            get { return _usrCfg; }
            set { _usrCfg = value; }
        }

        /// <summary>
        /// Init fills these paths, and the Save methods write back to them. Until Init runs they
        /// are empty.
        /// </summary>
        private string _usrCfgFile = "";
        public string SysCfgFile
        {
            get { return _sysCfgFile; }
            set { _sysCfgFile = value; }
        }

        private string _sysCfgFile = "";
        public string UsrCfgFile
        {
            get { return _usrCfgFile; }
            set { _usrCfgFile = value; }
        }

        public event ModuleDef.DataChangedFunc DataChanged;

        public event ModuleDef.ModuleStateFunc StateChanged;

        public ISysCtrl SysCtrl { get; set; }//控制接口

        public IModule Parent { get; set; }/// <summary>
        /// 序列号
        /// </summary>

        public string SN { get; set; }

        /// <summary>
        /// 获取子模块列表
        /// </summary>
        /// <returns></returns>
        public List<IModule> GetChildren()
        {
            return null;
        }

        private static ADAMMasterNet mSelf;
        /// <summary>
        /// Creates the instance on the first call and hands back that same object afterwards.
        /// </summary>
        public static ADAMMasterNet GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new ADAMMasterNet();
            }
            return mSelf;
        }

        private string _version = "ADAMMasterNet_V1.191101";

        /// <summary>
        /// Sets the reply terminator to a carriage return and stores the paths, then deserializes
        /// both files. It returns true regardless of what the reads yield.
        /// </summary>
        public bool Init(string sysFile, string usrFile)
        {
            TerminalStr = "\r";
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;
            _sysCfg = mConfig.XmlRead(sysFile, typeof(ADAMMasterNetSysCfg), false) as ADAMMasterNetSysCfg;
            _usrCfg = mConfig.XmlRead(usrFile, typeof(ADAMMasterNetUsrCfg), false) as ADAMMasterNetUsrCfg;

            return true;
        }


        //保存系统配置,cfg不为空用于更新内部参数
        public bool SaveSysCfg(ADAMMasterNetSysCfg cfg = null)
        {
            if (cfg != null)
            {
                _sysCfg = cfg;
            }
            return mConfig.XmlWrite(_sysCfgFile, _sysCfg);
        }

        //保存用户配置,cfg不为空用于更新内部参数
        public bool SaveUsrCfg(ADAMMasterNetUsrCfg cfg = null)
        {
            if (cfg != null)
            {
                _usrCfg = cfg;
            }
            return mConfig.XmlWrite(_usrCfgFile, _usrCfg);
        }

        //供集合体启动运行自身业务调用
        public void Run()
        {

            Init(_usrCfg.IP, _usrCfg.Port);

            if (DataChanged != null)
            {
                DataChanged(null);
            }
        }

        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
        }

        //设置模块运行
        public void SetRunState(RUNState state)
        {
        }

        //设置模块控制参数,如光强等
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
        /// Copies ModuleId into every error entry and returns the configuration's own list rather
        /// than a copy.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            foreach (var val in _sysCfg.ErrorList)
            {
                val.ModuleId = _sysCfg.ModuleId;
            }
            return _sysCfg.ErrorList;
        }

        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        //获取单个参数值
        public DataStruct GetData(string key)
        {
            return null;
        }

        //获取模块当前状态
        public ModuleState GetState()
        {
            if (!bIsConnect)
            {
                return ModuleState.Offline;
            }

            if (bIsConnect)
            {
                return ModuleState.Online;
            }
            return ModuleState.Offline;
        }

        public string GetVersion()
        {
            return _version;
        }

        private bool _firstConnect = true;
        /// <summary>
        /// Raises INIT_CONNECT only on the first call. _firstConnect then stays false, so the flag
        /// is raised once per instance.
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
        /// Notifies StateChanged listeners first, then clears INIT_CONNECT, sets DISCONNECT when
        /// the link is down and clears it when up, and sets TIMEOUT_2S only when connected.
        /// </summary>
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

        public delegate void NotifyFunc(object data);

    }
}
