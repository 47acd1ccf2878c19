/*
 * Config classes for the plot service: system settings (port, send period, zeroing method value,
 * channels, init commands), per-channel user line colors, and system and user settings for the
 * real-time curve display.
 */
using System.Collections.Generic;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// 绘图服务系统配置
    /// </summary>
    public class PlotSysCfg
    {
        public uint ModuleId;
        public string Name = "";
        public int Port = 9505;                             // 加上 PortBase - 9500
        /// <summary>
        /// 500 ms means two sends per second.
        /// </summary>
        public int UpdateTime = 500;                        // 发送周期(ms)
        public MtdValue ZeroMtd = new MtdValue();           // 调零的方法值
        public List<PlotChan> Channels = new List<PlotChan>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
    }

    /// <summary>
    /// 绘图通道
    /// </summary>
    public class PlotChan
    {
        public int Id;
        public string DataName;
        public string DataSource;                           // 信号源模块名
        public string DataUnit;
        public string RawFileName;
        /// <summary>
        /// Channels start unavailable (false) unless the config sets this field.
        /// </summary>
        public bool IsAvailable;
    }

    /// <summary>
    /// 绘图服务用户配置
    /// </summary>
    public class PlotUsrCfg
    {
        public List<PlotChannelUsrCfg> Channels = new List<PlotChannelUsrCfg>();
    }

    public class PlotChannelUsrCfg
    {
        /// <summary>
        /// Each channel's raw line defaults to "#FF0000".
        /// </summary>
        public string RawLineColor = "#FF0000";
    }

    /// <summary>
    /// 实时曲线显示的系统配置
    /// </summary>
    public class PlotRealTimeSysCfg
    {
        public int MaxDataNum = 20000;                      // 每条曲线保留的点数
    }

    /// <summary>
    /// 实时曲线显示的用户配置
    /// </summary>
    public class PlotRealTimeUsrCfg
    {
        /// <summary>
        /// Defaults to Split, the first PlotDisplayMode member.
        /// </summary>
        public PlotDisplayMode DisplyMode;
        /// <summary>
        /// Holds one PlotCfg per curve window, each with its own unit, X range and peak display.
        /// </summary>
        public List<PlotCfg> PlotCfg = new List<PlotCfg>();
        public bool OpenLog;
    }
}
