/*
 * Holds the ADAM4017's private state and the settings and status classes that Init loads from XML
 * and the Save methods write back. Settings are split into system values (identity, slave address,
 * master name, channel names, methods and errors) and user values (polling and per-channel
 * scaling). The status keeps the last voltage for each channel, at the same index as the system
 * channel list.
 */
using System.Collections.Generic;
using PelteTor.Common;

namespace PelteTor.Modules
{
    partial class ADAM4017
    {
        string _usrCfgFile = "";
        string _sysCfgFile = "";
        /// <summary>
        /// Set by SetModules; until then, polling calls throw.
        /// </summary>
        RS485Master _master;
        ADAM4017UsrCfg _usrCfg;
        ADAM4017SysCfg _sysCfg;
        /// <summary>
        /// Init pads this to eight channels.
        /// </summary>
        ADAM4017Status _status = new ADAM4017Status();

        /// <summary>
        /// GetVersion shows this placeholder until HandShake gets a reply.
        /// </summary>
        string _version = "-------------";
        /// <summary>
        /// The first ConnectBeginTrying clears this, so INIT_CONNECT is raised only once.
        /// </summary>
        bool _firstConnect = true;
        /// <summary>
        /// Static, so every instance shares one ADAMMaster.
        /// </summary>
        static ADAMMaster mSelf;

        /// <summary>
        /// 系統參數類別
        /// </summary>
        public partial class ADAM4017SysCfg
        {
            public uint ModuleId;
            public string Name;
            // 從站位址，兩個字元
            public string SlaveId;
            public string MasterName;
            public List<DataDef.MtdItem> MtdList;
            public List<DataDef.ErrorCfg> ErrorList;
            /// <summary>
            /// Empty by default. The file must list at least eight channels in device order,
            /// because the list position is the field number in a reply.
            /// </summary>
            public List<ChannelSysCfg> Channels;
            /// <summary>
            /// 物件名稱
            /// </summary>
            public ADAM4017SysCfg()
            {
                Name = "ADAM4017";
                SlaveId = "01";
                // 主機名稱，從列表尋找
                MasterName = "ADAM控制器";
                Channels = new List<ChannelSysCfg>();
                // 可設定列表
                MtdList = new List<DataDef.MtdItem>();
                // 錯誤文字
                ErrorList = new List<DataDef.ErrorCfg>();
            }
        }
        /// <summary>
        /// 各通道系統參數
        /// </summary>
        public partial class ChannelSysCfg
        {
            public string Name;
            /// <summary>
            /// SetMtdValue refuses a channel when this is false.
            /// </summary>
            public bool Available;
		}
        /// <summary>
        /// 使用者參數類別
        /// </summary>
        public partial class ADAM4017UsrCfg
        {
            public List<ChannelUsrCfg> Channels;
            /// <summary>
            /// When true, PeriodSend logs each raw reply.
            /// </summary>
            public bool OpenLog;
            /// <summary>
            /// Thread.Sleep uses this value in milliseconds after each PeriodSend.
            /// </summary>
            public int PeriodMs;
            public ADAM4017UsrCfg()
            {
                PeriodMs = 1500;
                Channels = new List<ChannelUsrCfg>();
            }
        }
        /// <summary>
        /// 各通道使用者參數，0 V 與 10 V 對應的數值
        /// </summary>
        public partial class ChannelUsrCfg
        { 
            public ChannelUsrCfg() 
            {
                // By default 0 V maps to 4 and 10 V to 20, and GetData scales the readings between
                // them linearly.
                Value0V = 4;
                Value10V = 20;
            }
            public double Value0V;
            public double Value10V;
        }
        /// <summary>
        /// 各通道狀態
        /// </summary>
        public partial class ChannelStatus
        {
            // 實際電壓 (V)
            public double VAct;
        }
        /// <summary>
        /// 狀態類別
        /// </summary>
        public partial class ADAM4017Status
        {
            public List<ChannelStatus> Channels;
            public ADAM4017Status()
            {
                // Starts empty; Init adds eight entries.
                Channels = new List<ChannelStatus>();
            }
        }
    }
}
