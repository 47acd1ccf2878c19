/*
 * Declares the ADAM4024 module's data. The system configuration holds its identity, slave address,
 * master name, method and error lists, channel names and availability, and the names of the
 * digital inputs. The user configuration holds each channel's engineering values at 4 mA and 20
 * mA, its output type, per-input inversion flags and a logging flag. The status holds per-channel
 * force and current values and the digital input states.
 */
using System.Collections.Generic;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// 输出类型：二线制时输出不低于 4 mA
    /// </summary>
    public enum ADAM4024OutType
    {
        TwoLine,
        FourLine
    }

    public partial class ADAM4024
    {
        string _usrCfgFile;
        string _sysCfgFile;
        string _version;
        bool _firstConnect;
        ADAM4024SysCfg _sysCfg;
        ADAM4024UsrCfg _usrCfg;
        ADAM4024Status _status;
        RS485Master _master;
        static ADAMMaster mSelf;

        public partial class ChannelSysCfg
        {
            public string Name;
            public bool Available;
        }

        public partial class ADAM4024SysCfg
        {
            public uint ModuleId;
            public string Name;
            public string SlaveId;
            public string MasterName;
            public List<MtdItem> MtdList;
            public List<ErrorCfg> ErrorList;
            public List<ChannelSysCfg> Channels;
            // 4 路数字输入的名称
            public List<string> IONames;
        }

        /// <summary>
        /// 通道自定义配置：工程值与 4 mA、20 mA 的对应
        /// </summary>
        public class ChannelUsrCfg
        {
            /// <summary>
            /// With the defaults 4 and 20, the engineering value at each end of the range equals
            /// the current in mA.
            /// </summary>
            public double Value4mA = 4;
            public double Value20mA = 20;
            public ADAM4024OutType OutType;
        }

        public partial class ADAM4024UsrCfg
        {
            public List<ChannelUsrCfg> Channels;
            // 数字输入取反
            public List<bool> IOConverts;
            public bool OpenLog;
        }

        public partial class ADAM4024Status
        {
            public List<ChannelStatus> Channels;
            public List<bool> IOStatus;
        }

        public partial class ChannelStatus
        {
            /// <summary>
            /// When IsForceSet is true, ForcemA is the forced current for the channel, kept apart
            /// from the value-based setpoints ValueSet and mASet.
            /// </summary>
            public bool IsForceSet;
            public double ForcemA;
            public double ValueSet;
            public double mASet;
            public double mAAct;
        }
    }
}
