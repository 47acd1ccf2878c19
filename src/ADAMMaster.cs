/*
 * Wraps an RS485 serial master as a module. Init loads a system and a user configuration from XML
 * and copies the plain COM and Baudrate fields into the UART settings when no port is set there.
 * Run then opens the link through the base class's port-and-baud Init overload and raises
 * DataChanged with null. Connection progress is reported to ErrorHandler under the configured
 * ModuleId by the ConnectBeginTrying and ConnectTried overrides, and GetState maps the inherited
 * bIsConnect flag to Online or Offline. Init must run before Run, the getters and the Save
 * methods, since all of them read the loaded configurations or the stored file paths.
 */
using System.Collections.Generic;
using System.IO.Ports;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using System.Xml.Serialization;

namespace PelteTor.Modules
{
    public class ADAMMaster : RS485Master, PelteTor.DataDef.IModule
    {
        /// <summary>
        /// Read from the system file. ModuleId is the key under which connection errors are raised,
        /// and GetErrorCfgs copies it into each ErrorCfg.
        /// </summary>
        public class ADAMMasterSysCfg
        {
            public uint ModuleId;
            public string Name = "ADAM控制器";
            public List<MtdItem> MtdList = new List<MtdItem>();
            public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        }

        /// <summary>
        /// COM and Baudrate are fallbacks. Init copies them into UartCfg only when UartCfg.Port is
        /// empty, so a port already set in UartCfg takes precedence.
        /// </summary>
        public class ADAMMasterUsrCfg
        {
            public string COM = "COM1";
            public int Baudrate = 9600;
            public ModbusComCfg UartCfg = new ModbusComCfg();
        }

        private ADAMMasterSysCfg _sysCfg;
        private ADAMMasterUsrCfg _usrCfg;

        private List<IModule> _modules;

        //获取系统配置文件
        public ADAMMasterSysCfg  SysCfg
        {
            get { return _sysCfg; }
            set {  _sysCfg = value; }
        }

        //获取用户配置文件
        public ADAMMasterUsrCfg UsrCfg
        {
            get { return _usrCfg; }
            set { _usrCfg = value; }
        }

        /// <summary>
        /// Init records these paths, and SaveSysCfg and SaveUsrCfg write back to them. They stay
        /// empty until Init has run.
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

        private static ADAMMaster mSelf;
        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static ADAMMaster GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new ADAMMaster();
            }
            return mSelf;
        }

        private string _version = "ADAMMaster_V1.170222";

        /// <summary>
        /// Sets the reply terminator to a carriage return and stores both paths before reading, so
        /// the Save methods later write to the same files. It returns true whatever the reads
        /// produce.
        /// </summary>
        public bool Init(string sysFile, string usrFile)
        {
            TerminalStr = "\r";
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;
            _sysCfg = mConfig.XmlRead(sysFile, typeof(ADAMMasterSysCfg), false) as ADAMMasterSysCfg;
            _usrCfg = mConfig.XmlRead(usrFile, typeof(ADAMMasterUsrCfg), false) as ADAMMasterUsrCfg;
            // Example: with UartCfg.Port empty, COM "COM3" and Baudrate 19200, UartCfg ends up
            // with Port "COM3" and Baudrate 19200.
            if (string.IsNullOrEmpty(_usrCfg.UartCfg.Port))
            {
                _usrCfg.UartCfg.Port = _usrCfg.COM;
                _usrCfg.UartCfg.Baudrate = _usrCfg.Baudrate;
            }
            return true;
        }

        //供集合体启动运行自身业务调用
        public void Run()
        {

            // A port name plus a baud value does not match the two-file Init above, so this call
            // goes to a base-class overload that opens the serial link. Init(string,string) must
            // already have loaded _usrCfg.
            Init(_usrCfg.UartCfg.Port, _usrCfg.UartCfg.Baudrate);

            if (DataChanged != null)
            {
                DataChanged(null);
            }
        }

        private bool _firstConnect = true;

        //保存系统配置,cfg不为空用于更新内部参数
        public bool SaveSysCfg(ADAMMasterSysCfg cfg = null)
        {
            if (cfg != null)
            {
                _sysCfg = cfg;
            }
            return mConfig.XmlWrite(_sysCfgFile, _sysCfg);
        }

        //保存用户配置,cfg不为空用于更新内部参数
        public bool SaveUsrCfg(ADAMMasterUsrCfg cfg = null)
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
        /// Stamps ModuleId into every entry and returns the stored list itself, so callers get the
        /// configuration's own objects.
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


        /// <summary>
        /// Raises INIT_CONNECT only on the first attempt. Clearing _firstConnect keeps later
        /// reconnect attempts from raising it again.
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
        /// Notifies StateChanged listeners first, then clears INIT_CONNECT, sets DISCONNECT to the
        /// inverse of bIsConnect, and sets TIMEOUT_2S only when the link is up.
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
