/*
 * Declares part of DevInterface: its error IDs with display descriptions and its state fields
 * (system and user config, status, config file paths, API root, sibling modules, data mirror, last
 * alarms, a period counter and version info), plus the module link properties. Also defines its
 * system config, user config and status classes.
 */
using System.Collections.Generic;
using System.ComponentModel;

using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public partial class DevInterface
    {
        /// <summary>
        /// 模块错误
        /// </summary>
        public enum ErrorID
        {
            /// <summary>
            /// Each value is fixed explicitly, and its Description supplies the text returned by
            /// GetDescription.
            /// </summary>
            [Description("远程设备数据采集错误")]
            ERR1_DataAcquisitionError = 1,
            [Description("远程设备已连接")]
            ERR2_DeviceAttach = 2,
            [Description("远程设备已断开")]
            ERR3_DeviceDetached = 3,
            [Description("远程设备固件需要升级")]
            ERR10_DeviceFWUpdateRequired = 10,
            [Description("软件需要升级")]
            ERR11_DeviceSWUpdateRequired = 11,
        }

        private DevInterfaceSysCfg _sysCfg;
        private DevInterfaceUsrCfg _usrCfg;
        /// <summary>
        /// Status, data and error lists are created with the object, so they are never null before
        /// initialization.
        /// </summary>
        private DevInterfaceStatus _status = new DevInterfaceStatus();
        private string _sysCfgFile;
        private string _usrCfgFile;
        private string _apiRoot;
        private List<IModule> _modules;
        private List<DataStruct> _datas = new List<DataStruct>();       // 远程设备数据的镜像
        private List<ErrorStatus> _errors = new List<ErrorStatus>();    // 上次查询到的远程报警
        private int _periodCount;
        private VersionInfo _versionInfo;

        /// <summary>
        /// 远程设备已连接 (上一轮查询的结果)
        /// </summary>
        public bool IsExist { get; set; }

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
    }

    /// <summary>
    /// 系统配置
    /// </summary>
    public class DevInterfaceSysCfg
    {
        public uint ModuleId;
        /// <summary>
        /// This name and the empty lists apply whenever the config file omits these elements.
        /// </summary>
        public string Name = "DevInterface";
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        public List<MtdItem> MtdList = new List<MtdItem>();
    }

    public class DevInterfaceUsrCfg
    {
    }

    public class DevInterfaceStatus
    {
    }
}
