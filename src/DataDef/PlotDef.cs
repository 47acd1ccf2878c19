/*
 * Contracts and data for real-time plotting: signal sources that publish evenly spaced samples or
 * XY points, a source collection that reports list changes, and a plot service on which other
 * modules register command parsers. PlotInfo holds per-channel plotting state, PlotCfg per-window
 * display settings, PlotResult a result row, and DataInfo and IntegCalibs the per-channel peak
 * calibration files. PlotDef creates OxyPlot series and models and scrolls the X axis so the
 * newest point stays in view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 信号源: 收到数据时触发 SignalReceived, 数据在 Datas (BeginTime 起每 IntervalTime(ms) 一点) 或 XYDatas 中
    /// </summary>
    public interface ISignalSource
    {
        string SignalName { get; }
        double BeginTime { get; }
        double IntervalTime { get; }
        /// <summary>
        /// Sample i lies at BeginTime + i * IntervalTime. With BeginTime 1000 and IntervalTime 50,
        /// sample 2 is at 1100 ms.
        /// </summary>
        List<double> Datas { get; }
        List<DataPoint> XYDatas { get; }
        event Action<ISignalSource> SignalReceived;
        SignalCfg GetSignalCfg();
    }

    /// <summary>
    /// 多信号源: 信号列表变化时触发 SignalListChanged
    /// </summary>
    public interface ISignalSources
    {
        List<ISignalSource> Signals { get; }
        event Action<ISignalSources, ListChangedType, ISignalSource> SignalListChanged;
    }

    /// <summary>
    /// 绘图服务: 其它模块注册自己的命令解析
    /// </summary>
    public interface IRTPlotService
    {
        void AddParseFunc(string key, Func<string, string, bool> func);
        event Func<string, object, bool> ReceivedEvent;
        event Func<string, object, bool> ConnectedEvent;
    }

    /// <summary>
    /// 一个通道的绘制信息 (时间单位 ms)
    /// </summary>
    public class PlotInfo
    {
        public bool IsValid;
        public string Name;
        public SignalCfg Cfg = new SignalCfg();
        public long ZeroTickPC;
        /// <summary>
        /// NaN marks "not yet set". Comparisons with NaN are always false, so test it with
        /// double.IsNaN; the same applies to LastData.
        /// </summary>
        public double ZeroTime = double.NaN;
        public double BeginTime;
        public double NextBeginTime;
        public double IntervalTime;
        public double LastData = double.NaN;
        public List<double> Datas = new List<double>();
        public List<DataPoint> Points = new List<DataPoint>();
    }

    /// <summary>
    /// 一个曲线窗口的显示配置
    /// </summary>
    public class PlotCfg
    {
        public string YUnit = "";
        public double XRange = 10;                          // 显示的时间宽度(min)
        public bool ShowPeak = false;
        /// <summary>
        /// Eight hex digits with alpha first, so the peak area is drawn translucent.
        /// </summary>
        public string PeakAreaColor = "#3000C000";
    }

    public enum PlotDisplayMode
    {
        Split,
        Merge,
    }

    /// <summary>
    /// 结果列表的一行
    /// </summary>
    public class PlotResult
    {
        public string name;
        public double RT;
        public double Area;
        public double RawCon;
        public string Unit;
    }

    /// <summary>
    /// 校准信息 (DataCalibPath/Info.xml): 每个通道的积分校准文件
    /// </summary>
    public class DataInfo
    {
        public List<ChannelInfo> List = new List<ChannelInfo>();
    }

    public class ChannelInfo
    {
        public string Name;
        public string IntegCalibs;                          // 文件名, 相对 DataCalibPath
    }

    public class IntegCalibs
    {
        public List<IntegCalib> List = new List<IntegCalib>();
    }

    /// <summary>
    /// 一个峰: 保留时间 apexTime(min), 窗口 ±RToffset(%)
    /// </summary>
    public class IntegCalib
    {
        public string name;
        public double apexTime;
        public int level;
        public double RToffset;
    }

    /// <summary>
    /// 曲线、图和配置的创建; 图的 Axes[0] 为 X (min), Axes[1] 为 Y
    /// </summary>
    public static class PlotDef
    {
        public static LineSeries LineCreate()
        {
            // Series are drawn with a 1-pixel stroke. Color and points are left for the caller to
            // set.
            return new LineSeries() { StrokeThickness = 1 };
        }

        /// <param name="absMin">X 轴可平移到的最小值</param>
        public static PlotModel ModelCreate(double absMin)
        {
            PlotModel model = new PlotModel();
            // Minimum and Maximum both start at 0 until AutoAxis sets a real range.
            // AbsoluteMinimum limits how far the user can pan left.
            model.Axes.Add(new LinearAxis() { Position = AxisPosition.Bottom, Title = "min", AbsoluteMinimum = absMin, Minimum = 0, Maximum = 0 });
            model.Axes.Add(new LinearAxis() { Position = AxisPosition.Left });
            return model;
        }

        public static PlotCfg CfgCreate()
        {
            return new PlotCfg();
        }

        /// <summary>
        /// X 轴显示 XRange, 最新点在其 80% 处
        /// </summary>
        public static void AutoAxis(PlotModel model, PlotCfg cfg)
        {
            // Only DataPointSeries are scanned, and each contributes the X of its last point
            // rather than its largest X.
            double last = double.MinValue;
            foreach (Series s in model.Series)
            {
                if (s is DataPointSeries line && line.Points.Count > 0)
                {
                    last = Math.Max(last, line.Points[line.Points.Count - 1].X);
                }
            }
            // With no points in any series, the window is placed as if the newest point were at 0.
            if (last == double.MinValue)
            {
                last = 0;
            }
            // With the newest point at 12 min and XRange 10, Maximum is 14 and Minimum is 4, which
            // puts the newest point at 80% of the width.
            model.Axes[0].Maximum = last + cfg.XRange * 0.2;
            model.Axes[0].Minimum = model.Axes[0].Maximum - cfg.XRange;
        }

        public static void UpdateView(PlotModel model)
        {
            if (model == null)
            {
                return;
            }
            // Passing true refreshes the series data before redrawing; a null model is ignored.
            model.InvalidatePlot(true);
        }
    }
}
