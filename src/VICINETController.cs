/*
 * Configuration and status data for a networked VICI setup with several valves. Each VICIItemCfg
 * gives one valve's address prefix, data key and set-position command, and VICIItemStatus holds
 * that valve's presence plus set and reported positions.
 */
using System.Collections.Generic;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Common;

namespace PelteTor
{
    namespace Modules
    {
        public class VICIItemCfg
        {
            public string ComId = "/1";
            public string PosName = "VICIPos";
            public ClientCmd SetPosCmd = new ClientCmd();
        }
        public class VICIItemStatus
        {
            public bool IsExist = false;
            public int SetPos = 1;
            public int NowPos = 1;
        }
        public class VICIControllerNetStatus
        {
            public List<VICIItemStatus> Items = new List<VICIItemStatus>();
        }
        public class VICIControllerNetSysCfg
        {
            public uint ModuleId;
            public string Name = "VICI";
            public List<VICIItemCfg> Items = new List<VICIItemCfg>();
            public List<MtdItem> MtdList = new List<MtdItem>();     // 修改数据协议
            public List<ErrorCfg> ErrorList = new List<ErrorCfg>();     // 错误信息
        }
        /// <summary>
        /// User settings for the network link, consisting of the host address and TCP port.
        /// </summary>
        public class VICIControllerNetUsrCfg
        {
            public string IP = "192.168.0.242";
            public int Port = 4196;
        }
    }
}
