/*
 * Defines the data of the ADAM4050 digital I/O module. A named configuration for each digital line
 * is paired in ADAMDIOStatus with the value set and the value read back. The system configuration
 * has default name, slave address 01 and master name. The module class has fields for both an
 * RS-485 master and a TCP socket master.
 */
using System.Collections.Generic;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// 一路数字量的配置
    /// </summary>
    public class ADAMDIOCfg
    {
        public string Name;
    }

    /// <summary>
    /// 一路数字量的状态：设定值与读回值
    /// </summary>
    public class ADAMDIOStatus
    {
        public ADAMDIOCfg Cfg;
        public bool OnSet;
        public bool OnAct;
    }

    public partial class ADAM4050
    {
        string _usrCfgFile;
        string _sysCfgFile;
        string _version;
        bool _firstConnect;
        ADAM4050SysCfg _sysCfg;
        ADAM4050UsrCfg _usrCfg;
        ADAM4050Status _status;
        RS485Master _485master;
        SocketMaster _TCPmaster;
        static ADAMMaster mSelf;

        public class ADAM4050SysCfg
        {
            public uint ModuleId;
            public string Name = "ADAM4050";
            public string SlaveId = "01";
            public string MasterName = "ADAM控制器";
            /// <summary>
            /// The lists start empty rather than null, so items can be added to them directly.
            /// </summary>
            public List<MtdItem> MtdList = new List<MtdItem>();
            public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
            // 数字输出 DO0.. 与数字输入 DI0..，顺序即通道号
            public List<ADAMDIOCfg> DOs = new List<ADAMDIOCfg>();
            public List<ADAMDIOCfg> DIs = new List<ADAMDIOCfg>();
        }

        public partial class ADAM4050Status
        {
            /// <summary>
            /// Each ADAMDIOStatus links back to its ADAMDIOCfg through Cfg, so a line's name
            /// travels with its state.
            /// </summary>
            public List<ADAMDIOStatus> DOs;
            public List<ADAMDIOStatus> DIs;
        }
    }
}
