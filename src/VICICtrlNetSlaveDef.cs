/*
 * Defines the error codes of the valve controller and the data of the valve controller module.
 * That data is the config file paths, the loaded system and user configs, the per-valve status,
 * and the two masters, serial and network. The system config carries the master's name, the valve
 * items, the method list and the error entries.
 */
using System.Collections.Generic;

using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// 閥控制器錯誤碼
    /// </summary>
    public enum SYSErr : uint
    {
        /// <summary>
        /// Numbering starts at 1, so 0 is not a named error code.
        /// </summary>
        STEPPER_MOTOR_ERR_TYPE_OFFLINE = 1,
        STEPPER_MOTOR_ERR_TYPE_RECONNECT = 2,
        STEPPER_MOTOR_ERR_TYPE_CONTROLLER_OFFLINE = 3,
    }

    partial class VICICtrlNetSlave
    {
        static VICICtrlNetSlave mSelf;

        string _usrCfgFile;
        string _sysCfgFile;
        string _version;
        bool _firstConnect;
        VICICtrlNetSlaveSysCfg _sysCfg;
        VICICtrlNetSlaveUsrCfg _usrCfg;
        VICICtrlNetSlaveStatus _status;
        // 主機: 串口或網口，從列表尋找
        RS485Master _485master;
        SocketMaster _TCPmaster;

        /// <summary>
        /// 系統參數類別
        /// </summary>
        public partial class VICICtrlNetSlaveSysCfg
        {
            public uint ModuleId;
            public string Name;
            public string SlaveId;
            public string MasterName;
            public List<VICIItemCfg> Items;
            public List<MtdItem> MtdList;
            public List<ErrorCfg> ErrorList;
        }

        /// <summary>
        /// 各閥狀態
        /// </summary>
        public partial class VICICtrlNetSlaveStatus
        {
            public List<VICIItemStatus> Items;
        }
    }
}
