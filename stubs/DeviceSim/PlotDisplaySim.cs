// Stand-in for the display program of the live plots, the host of PlotData: sets the root to
// config/ and calls PlotData.GetInstance(), which dials the plot server on 127.0.0.1:9505, answers
// its version request and executes its lines. Once a second it prints what PlotData holds, when
// that has changed: the link and PlotData's version, each plot's title, number of points and last
// point, and the results list.
using System.Text;
using OxyPlot;
using OxyPlot.Series;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace DeviceSim
{
    public static class PlotDisplaySim
    {
        public static void Start(string root)
        {
            mConfig.SetRootPath(root);
            PlotData plots = PlotData.GetInstance();
            new Thread(() =>
            {
                string shown = "";
                while (true)
                {
                    Thread.Sleep(1000);
                    string now = Describe(plots);
                    if (now != shown)
                    {
                        Console.Write(now);
                        shown = now;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static string Describe(PlotData plots)
        {
            var text = new StringBuilder();
            text.AppendLine($"display: PlotData V{mConfig.GetVersion(typeof(PlotData).Assembly)} " + (plots.IsOnline ? "online" : "offline"));
            foreach (DataPointSeries line in plots.PlotLines.ToArray())
            {
                DataPoint[] points;
                lock (line.Points)
                {
                    points = line.Points.ToArray();
                }
                text.AppendLine($"  plot {line.Title}: {points.Length} points"
                    + (points.Length > 0 ? $", last ({points[^1].X:0.0000} min, {points[^1].Y:0.000})" : ""));
            }
            lock (plots.PlotResult)
            {
                foreach (PlotResult r in plots.PlotResult)
                {
                    text.AppendLine($"  result {plots.ResultDate}: {r.name}, RT {r.RT}, area {r.Area}, {r.RawCon} {r.Unit}");
                }
            }
            return text.ToString();
        }
    }
}
