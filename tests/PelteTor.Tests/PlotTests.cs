/*
 * Exercises the real-time plot path end to end against one shared rig. PlotRig builds a temp root
 * with copied plot and F6200 settings, points the F6200 at the FidSim board, starts RTPlotServer
 * with its module list, and takes the PlotData singleton as the display. Tests push sample blocks
 * through Fire, poll the display's first line with WaitFor until the values show, and talk to the
 * display through Server.SendData using its line protocol. The fixture, the display and mConfig's
 * root last for the whole class, so each test leaves state behind. Assertions therefore look only
 * at the newest points, and channels a test adds are removed again.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using DeviceSim;
using Microsoft.Data.Sqlite;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Tests
{
    // a module with a list of signals, as a multi-channel detector has; it starts empty
    public class SignalList : ModuleBase, ISignalSources
    {
        /// <summary>
        /// Public and mutable, but only Add raises SignalListChanged, so sources put straight into
        /// this list are never announced.
        /// </summary>
        public List<ISignalSource> Signals { get; } = new List<ISignalSource>();
        public event Action<ISignalSources, ListChangedType, ISignalSource> SignalListChanged;

        public void Add(ISignalSource s)
        {
            Signals.Add(s);
            // Raised after the insert, so a handler that reads Signals already sees the new
            // source; with no subscribers the null-conditional call does nothing.
            SignalListChanged?.Invoke(this, ListChangedType.ItemAdded, s);
        }
    }

    /// <summary>
    /// A source that never pushes data: SignalReceived discards its handlers, so only the
    /// configuration returned by GetSignalCfg reaches a subscriber.
    /// </summary>
    public class ListSignal : ISignalSource
    {
        public string SignalName { get; set; }
        /// <summary>
        /// A field rather than a getter so an object initializer can set its members in place, as
        /// in Cfg = { Enable = false }.
        /// </summary>
        public SignalCfg Cfg = new SignalCfg();
        public double BeginTime => 0;
        /// <summary>
        /// Matches the 50 ms spacing that PlotRig.Fire uses for its blocks.
        /// </summary>
        public double IntervalTime => 50;
        public List<double> Datas { get; } = new List<double>();
        public List<DataPoint> XYDatas { get; } = new List<DataPoint>();
        public event Action<ISignalSource> SignalReceived { add { } remove { } }
        public SignalCfg GetSignalCfg() => Cfg;
    }

    // the plot server and the FID module from the settings in config/, the FID module on a stand-in
    // board whose blocks the tests send, a signal list module, and the display through GetInstance,
    // joined on 127.0.0.1:9505 for the whole run (the display dials that port)
    public class PlotRig
    {
        public string Root;
        public RTPlotServer Server = new RTPlotServer();
        public FidSim Board = new FidSim(0);
        public F6200 Fid = new F6200();
        public SignalList List = new SignalList { Name = "List" };
        public PlotData Display;
        /// <summary>
        /// Start time in ms of the next block; Fire advances it by 50 per value, so blocks join
        /// without gaps, e.g. a 20-value block moves it from 0 to 1000.
        /// </summary>
        private double _next = 0;

        public PlotRig()
        {
            // A fresh directory per fixture, so the settings rewritten below never touch the
            // copies under config/.
            Root = Path.Combine(Path.GetTempPath(), "plot_" + Guid.NewGuid().ToString("N"));
            string config = AppContext.BaseDirectory;
            // Walks up from the build output directory until an ancestor holds
            // config/SysCfg/RTPlotServerSysCfg.xml.
            while (!File.Exists(Path.Combine(config, "config/SysCfg/RTPlotServerSysCfg.xml")))
                config = Path.GetDirectoryName(config.TrimEnd('/'));
            foreach (string f in new[] { "SysCfg/RTPlotServerSysCfg.xml", "UsrCfg/RTPlotServerUsrCfg.xml", "SysCfg/PlotRealTimeSysCfg.xml", "UsrCfg/PlotRealTimeUsrCfg.xml", "SysCfg/F6200SysCfg.xml", "UsrCfg/F6200UsrCfg.xml" })
            {
                // File.Copy neither creates directories nor overwrites, so each SysCfg or UsrCfg
                // folder is made first in the new root.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, f)));
                File.Copy(Path.Combine(config, "config", f), Path.Combine(Root, f));
            }
            // Set before any Init below, since the modules read their settings relative to this
            // root.
            mConfig.SetRootPath(Root);
            // The board is started before its Port is read, and that port is written into the
            // F6200 settings next.
            Board.Start();
            var board = mConfig.XmlRead<F6200SysCfg>(Root + "/SysCfg/F6200SysCfg.xml", false);
            board.Port = Board.Port;
            // Read, change and write back: the F6200 reads this file in Init on the next line, so
            // the edit must be on disk first.
            board.InitCmds.Clear();     // no stream of its own: the blocks are the tests'
            mConfig.XmlWrite(Root + "/SysCfg/F6200SysCfg.xml", board);
            Assert.True(Fid.Init(Root + "/SysCfg/F6200SysCfg.xml", Root + "/UsrCfg/F6200UsrCfg.xml"));
            Assert.True(Server.Init(Root + "/SysCfg/RTPlotServerSysCfg.xml", Root + "/UsrCfg/RTPlotServerUsrCfg.xml"));
            // The server itself is in the list along with Fid and List; List starts empty, so
            // later tests add signals to it.
            Server.SetModules(new List<IModule> { Server, Fid, List });
            Server.Run();
            Display = PlotData.GetInstance();
            // Up to 10 s for the display's version reply, which starts with "PlotRealTime_", and
            // for the F6200 to connect to the board.
            Assert.True(PlotTests.WaitFor(() => Server.GetVersion().StartsWith("PlotRealTime_") && Fid.IsConnected(), 10000));
        }

        // a block of 50 ms samples that continues the last one
        public void Fire(params double[] values)
        {
            Board.SendBlock(_next, 50, values);
            // With 20 values and _next at 1000, the block covers 1000 to 1950 ms and the next one
            // starts at 2000.
            _next += values.Length * 50;
        }

        public List<DataPoint> Points(int index)
        {
            // Locks the same Points list the display writes to and copies it, so callers enumerate
            // a snapshot that cannot change under them.
            lock (Display.PlotLines[index].Points)
                return Display.PlotLines[index].Points.ToList();
        }

        public string DisplayClient()
        {
            // Single throws unless exactly one client is connected, which is how the tests find
            // the display's id.
            lock (Server.Clients)
                return Server.Clients.Keys.Single();
        }
    }

    /// <summary>
    /// Shares the "Root" collection with the other classes that call mConfig.SetRootPath, so they
    /// never run in parallel.
    /// </summary>
    [Collection("Root")]
    public class PlotTests : IClassFixture<PlotRig>
    {
        private readonly PlotRig _rig;

        public PlotTests(PlotRig rig)
        {
            _rig = rig;
            // Set again for every test, because tests in other classes of the collection move the
            // root elsewhere.
            mConfig.SetRootPath(rig.Root);
        }

        /// <summary>
        /// Polls every 20 ms until cond holds or ms elapse, then evaluates cond once more, so a
        /// condition that turns true at the deadline still passes.
        /// </summary>
        public static bool WaitFor(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            return cond();
        }

        private static double[] Values(double first, int count)
        {
            // Values(1000, 3) gives 1000, 1001, 1002; distinct runs let each test recognise its
            // own block among older points.
            return Enumerable.Range(0, count).Select(i => first + i).ToArray();
        }

        private bool LastYs(double[] values)
        {
            var pts = _rig.Points(0);
            return pts.Count >= values.Length && pts.Skip(pts.Count - values.Length).Select(p => p.Y).SequenceEqual(values);
        }

        [Fact]
        public void ClientInit_ConfiguresDisplayAndReadsVersion()
        {
            // The expected version is built from the assembly that holds PlotData.
            Assert.Equal("PlotRealTime_V" + mConfig.GetVersion(typeof(PlotData).Assembly), _rig.Server.GetVersion());
            Assert.Equal(ModuleState.RUNING, _rig.Server.GetState());
            Assert.True(_rig.Display.IsOnline);
            var line = (LineSeries)_rig.Display.PlotLines[0];
            Assert.Equal("FID", line.Title);
            Assert.Equal(OxyColor.FromRgb(0, 0, 255), line.Color);
            Assert.Equal("min", _rig.Display.PlotModels[0].Axes[0].Title);
            Assert.Equal("pA", _rig.Display.PlotModels[0].Axes[1].Title);
            Assert.Equal("pA", _rig.Display.PCfgs[0].YUnit);
        }

        [Fact]
        public void SignalData_ArrivesOnDisplay()
        {
            double[] v = Values(1000, 20);
            _rig.Fire(v);
            Assert.True(WaitFor(() => LastYs(v), 5000));
            var pts = _rig.Points(0);
            var last = pts.Skip(pts.Count - 20).ToList();
            for (int i = 1; i < 20; i++)
                Assert.Equal(50.0 / 60000, last[i].X - last[i - 1].X, 6);
            // the newest points in ms, oldest first
            var dv = _rig.Display.GetDateValues(0, 2);
            // GetDateValues(0, 2) yields the last two values of Values(1000, 20), 1018 and 1019,
            // with their times 50 ms apart.
            Assert.Equal(new[] { 1018.0, 1019.0 }, dv.Select(d => d.Value));
            Assert.InRange(dv[1].Time - dv[0].Time, 49, 51);
        }

        [Fact]
        public void ZeroRequest_ShiftsDisplayToNewZero()
        {
            _rig.Fire(Values(2000, 20));
            Assert.True(WaitFor(() => LastYs(Values(2000, 20)), 5000));
            var zero = new MtdValue { Name = "PlotZero" };
            zero.Params.Add(new MtdValue.ParamValue { Value = 1.0 });
            // PlotZero is sent through the server's SetMtdValue; its effect is only seen on the
            // display after the next block arrives.
            Assert.True(_rig.Server.SetMtdValue(zero));
            double[] v = Values(3000, 20);
            _rig.Fire(v);
            Assert.True(WaitFor(() => LastYs(v), 5000));
            // the zero is the end of the block the request was applied to
            var pts = _rig.Points(0);
            // The newest point lies within -0.001 to 0.0001 min of zero.
            Assert.InRange(pts[pts.Count - 1].X, -0.001, 0.0001);
            // A black line annotation at x = 0 marks the new zero.
            Assert.Contains(_rig.Display.PlotModels[0].Annotations, a => a is LineAnnotation l && l.X == 0 && l.Color == OxyColors.Black);
        }

        [Fact]
        public void NewResult_IsStreamedToDisplay()
        {
            // Cleared first, so the wait below sees the flag set again by the pushed result and
            // not left over from an earlier test.
            _rig.Display.DataRefresh = false;
            Sqliter.GetInstance().GetLastInsertDate(); // creates the schema
            using (var conn = new SqliteConnection("Data Source=" + _rig.Root + "/Data/PelteTor.db"))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // The row's Time text is matched verbatim against ResultDate below.
                cmd.CommandText = "INSERT INTO Results (Time, Name, RT, Area, RawCon, Unit) VALUES ('2026-01-02 03:04:05', 'Benzene, 1', 1.25, 300, 4.5, 'ppmV')";
                cmd.ExecuteNonQuery();
            }
            Assert.True(WaitFor(() => _rig.Display.ResultDate == "2026-01-02 03:04:05" && _rig.Display.DataRefresh, 10000));
            // Single also proves the display shows exactly this one row.
            var r = _rig.Display.PlotResult.Single();
            Assert.Equal("Benzene, 1", r.name);
            Assert.Equal(1.25, r.RT);
            Assert.Equal(300, r.Area);
            Assert.Equal(4.5, r.RawCon);
            Assert.Equal("ppmV", r.Unit);
        }

        [Fact]
        public void ClientRefusingInit_IsDisconnected()
        {
            // A second client on the display port. The server greets it with a line, and the reply
            // sent here is refused: the server closes the socket, ReadLine returns null, and the
            // client list drops back to the display alone.
            using var tcp = new TcpClient("127.0.0.1", 9505);
            var reader = new StreamReader(tcp.GetStream());
            // Without this ReadTimeout, a missing greeting would hang the test instead of failing
            // after 5 s.
            tcp.GetStream().ReadTimeout = 5000;
            Assert.Equal("C1ssSY null", reader.ReadLine());
            tcp.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("C1ssSY 3\n"));
            Assert.Null(reader.ReadLine());
            Assert.True(WaitFor(() => _rig.Server.Clients.Count == 1, 2000));
        }

        [Fact]
        public void Display_AnswersMalformedLines()
        {
            string id = _rig.DisplayClient();
            // the answer to a data block sent before is in before the one awaited below
            Assert.Equal("C1ssXU 0", _rig.Server.SendData(id, "C1ssXU min", 2000));
            // Each malformed line is answered with its key and a non-zero code instead of being
            // ignored.
            Assert.Equal("C1ssSD 3", _rig.Server.SendData(id, "C1ssSD 0.5,0.1", 2000));
            Assert.Equal("C9ssSD 2", _rig.Server.SendData(id, "C9ssSD 1,1,1", 2000));
            Assert.Equal("C9ssXU 2", _rig.Server.SendData(id, "C9ssXU min", 2000));
            Assert.Equal("C9ssZS 2", _rig.Server.SendData(id, "C9ssZS 1", 2000));
            Assert.Equal("RSssAD 3", _rig.Server.SendData(id, "RSssAD a,b,x,1,mg", 2000));
        }

        [Fact]
        public void RegisteredCommand_MatchesAnyChannel()
        {
            var got = new System.Collections.Concurrent.ConcurrentQueue<string>();
            ((IRTPlotService)_rig.Display).AddParseFunc("CXssAB", (key, param) =>
            {
                // Records key, parameters and the index GetIndex resolves, because the handler
                // runs on the server's thread; the ConcurrentQueue carries the records back to the
                // test.
                got.Enqueue(key + "|" + param + "|" + _rig.Display.GetIndex(key));
                return _rig.Display.SendACK(key, ACK_ID.OK);
            });
            string id = _rig.DisplayClient();
            // One registration under "CXssAB" serves both CB and C10 keys, and a line with no
            // parameters hands the handler an empty string.
            Assert.Equal("CBssAB 0", _rig.Server.SendData(id, "CBssAB 1,2", 2000));
            Assert.Equal("C10ssAB 0", _rig.Server.SendData(id, "C10ssAB", 2000));
            Assert.Equal(new[] { "CBssAB|1,2|10", "C10ssAB||15" }, got);
        }

        [Fact]
        public void ReZero_UsesMeanOfLinesWithData_AndLastChannelRemoves()
        {
            string id = _rig.DisplayClient();
            _rig.Fire(Values(4000, 5));
            Assert.True(WaitFor(() => LastYs(Values(4000, 5)), 5000));
            // Adds a second channel, TCD, that never receives data.
            Assert.Equal("C2ssSY 0", _rig.Server.SendData(id, "C2ssSY TCD", 2000));
            Assert.Equal("CMssZE 0", _rig.Server.SendData(id, "CMssZE", 2000));
            // the empty second line does not count
            Assert.Equal(0, _rig.Points(0).Last().X, 9);
            // removing the last channel is answered, and the display is back to one model
            Assert.Equal("C2ssSY 0", _rig.Server.SendData(id, "C2ssSY null", 2000));
            Assert.Single(_rig.Display.PlotModels);
            Assert.Single(_rig.Display.PlotLines);
        }

        [Fact]
        public void Merge_PutsAllLinesInOneModel_AndSplitsBack()
        {
            string id = _rig.DisplayClient();
            // The extra fields after the name are passed through as sent.
            Assert.Equal("C2ssSY 0", _rig.Server.SendData(id, "C2ssSY TCD,1,0,255,0", 2000));
            // Merging moves both series into model 0; splitting back puts each line in its own
            // model again.
            _rig.Display.SetMerge(true);
            Assert.Single(_rig.Display.PlotModels);
            Assert.Equal(2, _rig.Display.PlotModels[0].Series.Count);
            // a channel configured while merged is answered
            Assert.Equal("C2ssSY 0", _rig.Server.SendData(id, "C2ssSY TCD2,2", 2000));
            Assert.Equal("TCD2", _rig.Display.PlotModels[0].Series[1].Title);
            _rig.Display.SetMerge(false);
            Assert.Equal(2, _rig.Display.PlotModels.Count);
            // The same LineSeries object moves between models; it is not copied.
            Assert.Same(_rig.Display.PlotLines[1], _rig.Display.PlotModels[1].Series[0]);
            Assert.Equal("C2ssSY 0", _rig.Server.SendData(id, "C2ssSY null", 2000));
            Assert.Single(_rig.Display.PlotModels);
            // removing a channel while merged is answered, and its line goes with it
            Assert.Equal("C2ssSY 0", _rig.Server.SendData(id, "C2ssSY TCD", 2000));
            _rig.Display.SetMerge(true);
            Assert.Equal("C2ssSY 0", _rig.Server.SendData(id, "C2ssSY null", 2000));
            _rig.Display.SetMerge(false);
            // After removal while merged and a split, only the FID line and its series remain.
            Assert.Single(_rig.Display.PlotLines);
            Assert.Single(_rig.Display.PlotModels[0].Series);
        }

        [Fact]
        public void SignalListAdd_OfDisabledSignal_LeavesPlotsAlone()
        {
            _rig.List.Add(new ListSignal { SignalName = "TCD", Cfg = { Enable = false } });
            // answered after the lines sent before it
            Assert.Equal("C1ssXU 0", _rig.Server.SendData(_rig.DisplayClient(), "C1ssXU min", 2000));
            Assert.Equal("FID", _rig.Display.PlotLines[0].Title);
        }

        [Fact]
        public void PeakView_DrawsCalibratedWindows()
        {
            Directory.CreateDirectory(_rig.Root + "/DataCalib");
            // Info.xml maps the FID channel to FID.xml, which holds the calibrated peaks.
            mConfig.XmlWrite(_rig.Root + "/DataCalib/Info.xml", new DataInfo { List = { new ChannelInfo { Name = "FID", IntegCalibs = "FID.xml" } } });
            mConfig.XmlWrite(_rig.Root + "/DataCalib/FID.xml", new IntegCalibs
            {
                List =
                {
                    new IntegCalib { name = "Benzene", apexTime = 10, level = 1, RToffset = 5 },
                    new IntegCalib { name = "Toluene", apexTime = 12, level = 2, RToffset = 5 },
                }
            });
            _rig.Display.GetUsrCfg().PlotCfg[0].ShowPeak = true;
            // RefreshPeakView rereads ShowPeak, so the flag must be set before the call.
            _rig.Display.RefreshPeakView();
            var model = _rig.Display.PlotModels[0];
            var rect = model.Annotations.OfType<RectangleAnnotation>().Single();
            // Only Benzene gets a window, from 9.5 to 10.5 around its apexTime of 10, plus one
            // labelled line.
            Assert.Equal(9.5, rect.MinimumX, 9);
            Assert.Equal(10.5, rect.MaximumX, 9);
            Assert.Equal("Benzene", model.Annotations.OfType<LineAnnotation>().Single(a => !string.IsNullOrEmpty(a.Text)).Text);
            _rig.Display.GetUsrCfg().PlotCfg[0].ShowPeak = false;
            _rig.Display.RefreshPeakView();
            // Turning ShowPeak off and refreshing removes the window from the same model object.
            Assert.Empty(model.Annotations.OfType<RectangleAnnotation>());
        }

        [Fact]
        public void RunTrace_RecordsBetweenRunStates()
        {
            // RUNNING starts recording a trace on the server apart from the display's rolling
            // line.
            _rig.Server.SetRunState(RUNState.RUNNING);
            double[] v = Values(5000, 10);
            _rig.Fire(v);
            Assert.True(WaitFor(() => LastYs(v), 5000));
            Assert.Equal(1, _rig.Server.GetLineCount());
            var trace = _rig.Server.GetSingleLine(0).Points;
            Assert.Equal(v, trace.Select(p => p.Y));
            // The trace starts at x = 0 whatever the display's time is.
            Assert.Equal(0, trace[0].X, 9);
            // GetSingleLineRange(0, 3, 2) takes 2 points from index 3; (0, 8, 5) asks for 5 but
            // only indexes 8 and 9 exist, so it returns two.
            Assert.Equal(new[] { 5003.0, 5004.0 }, _rig.Server.GetSingleLineRange(0, 3, 2).Points.Select(p => p.Y));
            Assert.Equal(new[] { 5008.0, 5009.0 }, _rig.Server.GetSingleLineRange(0, 8, 5).Points.Select(p => p.Y));
            _rig.Server.SetRunState(RUNState.IDLE);
            _rig.Fire(Values(6000, 10));
            Assert.True(WaitFor(() => LastYs(Values(6000, 10)), 5000));
            // Back in IDLE, a further block is not recorded, so the trace keeps its 10 points.
            Assert.Equal(10, _rig.Server.GetSingleLine(0).Points.Count);
        }
    }
}
