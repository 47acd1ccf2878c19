using System.Collections.Generic;

namespace PelteTor.Modules
{
    partial class ADAM4017
    {
        /// <summary>
        /// 系統參數類別
        /// </summary>
        public partial class ADAM4017SysCfg
        {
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
		}
        /// <summary>
        /// 使用者參數類別
        /// </summary>
        public partial class ADAM4017UsrCfg
        {
            public ADAM4017UsrCfg()
            {
                // Default poll interval of 1500 ms between PeriodSend reads.
                PeriodMs = 1500;
                Channels = new List<ChannelUsrCfg>();
            }
        }
        /// <summary>
        /// 各通道狀態
        /// </summary>
        public partial class ChannelStatus
        {
        }
        /// <summary>
        /// 狀態類別
        /// </summary>
        public partial class ADAM4017Status
        {
            public ADAM4017Status()
            {
                // Starts empty; Init pads it to eight channels before any poll.
                Channels = new List<ChannelStatus>();
            }
        }
    }
}
