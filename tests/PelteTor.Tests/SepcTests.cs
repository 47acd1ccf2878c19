/*
 * Drives the SEPC module, started the same way as the program start, against a simulated board
 * listening on a loopback address that belongs to this test alone. Start builds a temporary root
 * that holds only the SEPC files, plus the F6200 files when a FID board is given. It trims
 * ModuleList to those classes, writes the board's address and any caller edits into SEPCSysCfg,
 * and keeps the started modules in _modules so a test can also reach the F6200. The simulator
 * appends each line it receives to Received, which Count reads under a lock. The tests cover login
 * and polling, setpoints, gas and PWM commands, FID ignition interlocks, config items, EEPROM
 * serials, user ranges, restart, reset of a hung board, key refusal, malformed replies and
 * calibration maths.
 */
using System.Reflection;
using DeviceSim;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Tests
{
    // SEPC's port 9100 is fixed in code: each test gives its stand-in a loopback address of its own,
    // so the link of an earlier test never reaches a later test's board.
    [Collection("Root")]
    public class SepcTests : IDisposable
    {
        private static int _lastIp = 20;
        private readonly string _ip = "127.0.0." + Interlocked.Increment(ref _lastIp);
        private readonly SepcSim _sim;
        private string _root;
        private List<IModule> _modules;

        public SepcTests()
        {
            // Built here but started only in Start, so the hung flag can be applied when it
            // starts.
            _sim = new SepcSim(_ip);
        }

        public void Dispose()
        {
            _sim.Stop();
        }

        /// <summary>
        /// config/'s SEPC files in a temporary root, pointed at this test's stand-in, loaded by the start;
        /// with a FID board, config/'s F6200 too, pointed at that board.
        /// </summary>
        private SEPC Start(Action<SEPCSysCfg> edit = null, bool hung = false, FidSim fid = null)
        {
            _sim.Start(hung);
            string config = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(config, "config", "SysCfg")))
                config = Path.GetDirectoryName(config);
            config = Path.Combine(config, "config");
            _root = Path.Combine(Path.GetTempPath(), "sepc_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root + "/SysCfg");
            Directory.CreateDirectory(_root + "/UsrCfg");
            // Only these four files are copied; F6200SysCfg is written separately, and only when a
            // FID board is given.
            foreach (string f in new[] { "SysCfg/ErrorSysCfg.xml", "SysCfg/SEPCSysCfg.xml", "UsrCfg/SEPCUsrCfg.xml", "UsrCfg/F6200UsrCfg.xml" })
                File.Copy(Path.Combine(config, f), Path.Combine(_root, f));
            var list = mConfig.XmlRead<List<ModuleEntry>>(config + "/SysCfg/ModuleList.xml", false);
            // && binds tighter than ||, so this keeps SEPC always and keeps F6200 only when fid is
            // not null.
            mConfig.XmlWrite(_root + "/SysCfg/ModuleList.xml", list.FindAll(m => m.Class == "SEPC" || fid != null && m.Class == "F6200"));
            if (fid != null)
            {
                // Started and its port written before Program.Start, so the F6200 module finds the
                // board once the modules run.
                fid.Start();
                var board = mConfig.XmlRead<F6200SysCfg>(config + "/SysCfg/F6200SysCfg.xml", false);
                board.Port = fid.Port;
                mConfig.XmlWrite(_root + "/SysCfg/F6200SysCfg.xml", board);
            }
            var sys = mConfig.XmlRead<SEPCSysCfg>(_root + "/SysCfg/SEPCSysCfg.xml", false);
            sys.IP = _ip;
            edit?.Invoke(sys);
            mConfig.XmlWrite(_root + "/SysCfg/SEPCSysCfg.xml", sys);
            // TextWriter.Null throws away the start's output.
            _modules = Program.Start(_root, TextWriter.Null);
            return _modules.OfType<SEPC>().Single();
        }

        /// <summary>
        /// Returns false on timeout instead of failing the test, so callers wrap it in Assert.True;
        /// it polls every 50 ms for up to 15 seconds by default.
        /// </summary>
        private static bool WaitFor(Func<bool> cond, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Each value becomes an unnamed parameter in the order given, e.g. Mtd("Aux2Pres", true,
        /// 20.0) gives an on flag followed by a setpoint.
        /// </summary>
        private static MtdValue Mtd(string name, params object[] values)
        {
            var v = new MtdValue { Name = name };
            foreach (object o in values)
                v.Params.Add(new MtdValue.ParamValue { Value = o });
            return v;
        }

        private int Count(string prefix)
        {
            // The simulator's thread appends to Received, so it is locked while the lines are
            // counted.
            lock (_sim.Received)
                return _sim.Received.Count(l => l.StartsWith(prefix));
        }

        [Fact]
        public void LogsInDiscoversModulesAndPolls()
        {
            _sim.Modules = new[] { 3, 0, 2, 0, 1 };      // no back inlet, a TCD in front, no back detector
            SEPC sepc = Start();
            Assert.True(WaitFor(() => sepc.GetChildren().Count == 5));
            Assert.Equal("SEPC_V1.2.190301", sepc.GetVersion());
            Assert.Equal(_sim.BoardNo, sepc.SN);
            Assert.Equal(ModuleState.RUNNING, sepc.GetState());
            Assert.True(sepc.IsExist(SEPC.MODULE_ID.AUX));
            Assert.False(sepc.IsExist(SEPC.MODULE_ID.BACK_INLET));
            Assert.True(WaitFor(() => sepc.GetTemp(SEPC.MODULE_ID.FRONT_DET) > 34.9));
            // A channel that is present but switched off reads CLOSED, while the channel of the
            // missing back inlet reads XERROR.
            Assert.Equal(DataState.CLOSED, sepc.GetData("FrontInletFlow").State);
            Assert.Equal(DataState.XERROR, sepc.GetData("BackInletFlow").State);
            Assert.Null(sepc.GetData("NoSuchChannel"));
            sepc.SetData(SEPC.MODULE_ID.FRONT_DET, 1, true, 40);
            Assert.True(WaitFor(() => Math.Abs(sepc.GetData("FrontDetAir").Value - 40) < 0.1));
            // The setpoint of 40 is sent exactly once.
            Assert.Equal(1, Count("DFssNT 0,0,40000"));
            // Neither of these polls is sent with this module layout.
            Assert.Equal(0, Count("DBssST") + Count("J2ssVA"));
        }

        [Fact]
        public void SetsFlowsAndPressuresThatTheBoardReaches()
        {
            SEPC sepc = Start();
            var changed = new List<string>();
            // Locked because DataChanged is raised off the test thread.
            sepc.DataChanged += datas => { lock (changed) changed.AddRange(datas.Select(d => d.Name)); };
            Assert.True(WaitFor(sepc.IsConnected));
            Assert.True(sepc.SetMtdValue(Mtd("FrontInletFlow", true, 25.0)));
            Assert.True(sepc.SetMtdValue(Mtd("BackDetAir", true, 300.0)));
            Assert.True(sepc.SetMtdValue(Mtd("Aux2Pres", true, 20.0)));
            Assert.True(WaitFor(() => Math.Abs(sepc.GetData("FrontInletFlow").Value - 25) < 0.1
                && Math.Abs(sepc.GetData("BackDetAir").Value - 300) < 1 && Math.Abs(sepc.GetData("Aux2Pres").Value - 20) < 0.1));
            // Checked in a separate wait because a value close to its set does not mean the state
            // has already reached GOOD.
            Assert.True(WaitFor(() => sepc.GetData("FrontInletFlow").State == DataState.GOOD
                && sepc.GetData("BackDetAir").State == DataState.GOOD && sepc.GetData("Aux2Pres").State == DataState.GOOD));
            Assert.Equal("sccm", sepc.GetData("BackDetAir").Unit);
            Assert.True(sepc.GetData("FrontInletPres").Value > 0);
            lock (changed)
                Assert.Contains("Aux2Pres", changed);
            // off again
            Assert.True(sepc.SetMtdValue(Mtd("Aux2Pres", false, 20.0)));
            Assert.True(WaitFor(() => sepc.GetData("Aux2Pres").State == DataState.CLOSED));
        }

        [Fact]
        public void SetsInletFlowWithVolume()
        {
            SEPC sepc = Start();
            Assert.True(WaitFor(sepc.IsConnected));
            // The back inlet channel is switched on before its flow-and-volume method is applied.
            sepc.SetOnOff(SEPC.MODULE_ID.BACK_INLET, 1, true);
            var v = Mtd("BackInletVolume", 10.0, 5.0);
            // Naming the second parameter makes it the volume, 5, while the unnamed first
            // parameter is the flow, 10, as the asserts below confirm.
            v.Params[1].Name = "BackInletVolume";
            Assert.True(sepc.SetMtdValue(v));
            Assert.True(WaitFor(() => Math.Abs(sepc.GetVolume(SEPC.MODULE_ID.BACK_INLET) - 5) < 0.01
                && Math.Abs(sepc.GetData("BackInletFlow").Value - 10) < 0.1));
            Assert.Equal(DataState.GOOD, sepc.GetData("BackInletVolume").State);
            Assert.Equal(10, sepc.GetData("BackInletFlow").Set);
        }

        [Fact]
        public void SendsGasTypesPwmAndConfiguredCommands()
        {
            SEPC sepc = Start();
            Assert.True(WaitFor(sepc.IsConnected));
            sepc.SetGasType(SEPC.MODULE_ID.BACK_INLET, 0, GAS_TYPE.He);
            sepc.SetGasType(SEPC.MODULE_ID.FRONT_DET, 2, GAS_TYPE.Ar);
            sepc.SetPWM(SEPC.MODULE_ID.FRONT_INLET, 40);
            Assert.True(sepc.SetMtdValue(Mtd("FrontInletGas", 2.0)));
            // Each of the four calls above must produce exactly one line; a repeated line would
            // push its count to 2.
            Assert.True(WaitFor(() => Count("J2ssGS 2") == 1 && Count("F1ssTY 6") == 1 && Count("DTssPD 40,0") == 1 && Count("J1ssGS 2") == 1));
        }

        [Fact]
        public void KeepsConfiguredDutyCycles()
        {
            // The edit runs before SEPCSysCfg is written, so the module starts with a duty cycle
            // of 60 on Aux3Pres.
            SEPC sepc = Start(sys => sys.Modules.Find(m => m.name == "Aux3Pres").dutycycle = 60);
            Assert.True(WaitFor(sepc.IsConnected));
            sepc.SetData(SEPC.MODULE_ID.AUX, 2, true, 10);
            // With Aux1Pres at channel 12, AUX index 2 is Aux3Pres at channel 14.
            Assert.True(WaitFor(() => sepc.GetChanData(14).DutyAct == 60));
        }

        [Fact]
        public void DetectorGasesAreHeldWhileTheFidIgnites()
        {
            // Stopped in finally because Dispose only stops the SEPC simulator.
            var board = new FidSim(0);
            SEPC sepc = Start(fid: board);
            F6200 fid = _modules.OfType<F6200>().Single();
            try
            {
                Assert.True(WaitFor(() => sepc.IsConnected() && fid.IsConnected()));
                // no flame yet: H2 stays off, the user's H2 is kept for later
                sepc.SetData(SEPC.MODULE_ID.FRONT_DET, 0, true, 30);
                sepc.SetData(SEPC.MODULE_ID.FRONT_DET, 1, true, 350);
                sepc.SetData(SEPC.MODULE_ID.FRONT_DET, 2, true, 25);
                // Front detector indices 0, 1 and 2 are H2 (channel 6), Air and N2 (channel 8): H2
                // stays off, Air keeps 350 as its set and N2 goes on.
                Assert.True(WaitFor(() => !sepc.GetChanData(6).OnSet && sepc.GetData("FrontDetAir").Set == 350 && sepc.GetChanData(8).OnSet));

                Assert.True(fid.SetMtdValue(Mtd("FID1Ignite", 1.0)));
                // air at the ignition flow, H2 on its ramp, N2 off; a user's air set is only kept
                Assert.True(WaitFor(() => sepc.GetData("FrontDetH2").Set > 20 && sepc.GetData("FrontDetH2").Set != 30 && !sepc.GetChanData(8).OnSet));
                // While igniting, Air's set holds at 150, and the user's 300 below is stored
                // without changing it.
                Assert.Equal(150, sepc.GetData("FrontDetAir").Set);
                Assert.True(sepc.SetMtdValue(Mtd("FrontDetAir", true, 300.0)));
                Assert.Equal(150, sepc.GetData("FrontDetAir").Set);

                // lit: every gas is the user's again
                Assert.True(WaitFor(() => fid.GetData("FID1Flame").Value == (int)FIDFlameStatus.ON && fid.GetData("FID1IgnStep").Value == 0));
                // Only after the flame is on and the ignition step is back to 0 are the stored
                // user sets 300 and 30 applied and H2 and N2 both on.
                Assert.True(WaitFor(() => sepc.GetData("FrontDetAir").Set == 300 && sepc.GetData("FrontDetH2").Set == 30 && sepc.GetChanData(6).OnSet && sepc.GetChanData(8).OnSet));
                Assert.True(WaitFor(() => sepc.GetData("FrontDetN2").State == DataState.GOOD && sepc.GetData("FrontDetAir").State == DataState.GOOD));

                // the flame goes out: H2 is taken off
                Assert.True(fid.SetMtdValue(Mtd("FID1Ignite", 0.0)));
                Assert.True(WaitFor(() => !sepc.GetChanData(6).OnSet));
            }
            finally
            {
                board.Stop();
            }
        }

        [Fact]
        public void ConfigItemsOfTheFidIgnitionAreSaved()
        {
            // Renames the first FID entry before start; the saved value is then checked by reading
            // the XML file back, not through the module.
            SEPC sepc = Start(sys => sys.FIDCfg[0].FIDName = "FID1信号");
            List<ConfigItem> items = sepc.GetConfigItems();
            Assert.Equal(new[] { "FID1点火空气值", "FID1点火氢气最小值", "FID1点火氢气最大值" }, items.Select(i => i.Name));
            Assert.True(sepc.SetConfigItem(new ConfigItem { Name = "FID1点火空气值", Value = "180" }).Result);
            Assert.Equal(180, mConfig.XmlRead<SEPCSysCfg>(_root + "/SysCfg/SEPCSysCfg.xml", false).FIDCfg[0].AirFlow);
        }

        [Fact]
        public void SerialNumbersLiveInEeprom()
        {
            SEPC sepc = Start();
            Assert.True(WaitFor(() => sepc.GetChildren().Count == 5));
            // A module with no serial reads as an empty string until SetSN writes one.
            Assert.Equal("", sepc.GetSN(SEPC.MODULE_ID.BACK_DET));
            Assert.True(sepc.SetSN(SEPC.MODULE_ID.BACK_DET, "EPC35FD042"));
            Assert.True(sepc.SetSN(SEPC.MODULE_ID.FRONT_INLET, "EPC40SL007"));
            Assert.Equal("EPC35FD042", sepc.GetSN(SEPC.MODULE_ID.BACK_DET));
            Assert.Equal("EPC40SL007", sepc.GetSN(SEPC.MODULE_ID.FRONT_INLET));
            // EEPROM word 2 of the back detector must hold SEPC.FIDID after its serial is written.
            Assert.Equal(SEPC.FIDID, sepc.GetEEPROM(SEPC.MODULE_ID.BACK_DET, 2));
            Assert.Equal(_sim.Serial, sepc.GetArmSN());
            // The AUX module refuses a serial, so SetSN reports false.
            Assert.False(sepc.SetSN(SEPC.MODULE_ID.AUX, "EPC45"));
        }

        [Fact]
        public void UserRangeIsSavedAndJudged()
        {
            SEPC sepc = Start();
            Assert.True(WaitFor(sepc.IsConnected));
            Assert.True(sepc.SetDataRange("Aux1Pres", 1, 5));
            Assert.False(sepc.SetDataRange("NoSuchChannel", 1, 5));
            var usr = mConfig.XmlRead<SEPCUsrCfg>(_root + "/UsrCfg/SEPCUsrCfg.xml", false);
            // Aux1Pres is entry 12 of UsrList, and its new maximum of 5 is already in the user
            // file.
            Assert.Equal(5, usr.UsrList[12].max);
            sepc.SetData(SEPC.MODULE_ID.AUX, 0, true, 8);
            // A set of 8 lies above the saved maximum of 5, so the reading is judged OUTLIMIT.
            Assert.True(WaitFor(() => sepc.GetData("Aux1Pres").State == DataState.OUTLIMIT));
        }

        [Fact]
        public void RestartsTheBoardAndReconnects()
        {
            SEPC sepc = Start();
            Assert.True(WaitFor(sepc.IsConnected));
            Assert.True(sepc.ReStart());
            Assert.Equal(1, Count("SVssRB"));
            // One SVssHS query for each connection: the first one and the one after the restart.
            Assert.Equal(2, Count("SVssHS ?"));
            Assert.True(sepc.GetReStartStatus().Result);
        }

        [Fact]
        public void ResetsAHungBoardThroughTheResetPort()
        {
            // the board does not answer; the third failed connect touches the reset port
            SEPC sepc = Start(hung: true);
            // The simulator counts the reset and keeps listening, but the module must still not
            // report a connection.
            Assert.True(WaitFor(() => _sim.Resets == 1));
            Assert.True(_sim.IsListening());
            Assert.False(sepc.IsConnected());
        }

        [Fact]
        public void RefusesABoardWhoseCnIsWrong()
        {
            // A key the module rejects: it asks SVssCN, then drops the link before any SVssHS is
            // sent.
            _sim.CnKey = "XN6f3Qz1";
            SEPC sepc = Start();
            Assert.True(WaitFor(() => _sim.Disconnects >= 1));
            Assert.True(Count("SVssCN ?") >= 1);
            Assert.Equal(0, Count("SVssHS"));
            Assert.False(sepc.IsConnected());
        }

        [Fact]
        public void ShortOrMalformedRepliesChangeNothing()
        {
            SEPC sepc = Start();
            Assert.True(WaitFor(sepc.IsConnected));
            sepc.SetData(SEPC.MODULE_ID.AUX, 0, true, 20);
            Assert.True(WaitFor(() => sepc.GetData("Aux1Pres").State == DataState.GOOD));
            // 25 fields of 7000000 each, placed in a DTssPR reply that is followed by a second
            // line in the same reply.
            string big = string.Join(",", Enumerable.Repeat("7000000", 25));
            // Every line listed gets a reply that is short or not numeric, such as "ssDTRE x"; all
            // other lines get null.
            _sim.Reply = l => l.StartsWith("DTssPR") ? "ssDTPR " + big + "\nssDTPV 1,2,3,4,5,6,7,8,9,10,11,12"
                : l.StartsWith("CMssST") ? "ssCMST 2,2" : l.StartsWith("CMssDC") ? "ssCMDC 0,0,0"
                : l.StartsWith("DBssST") ? "ssDBST 0,0,0,0" : l.StartsWith("J1ssVA") ? "ssJ1VA 7" : l.StartsWith("DTssRE") ? "ssDTRE x" : null;
            int polls = Count("DTssPR");
            // Two more DTssPR polls after the faked replies are installed ensure at least one full
            // poll cycle has handled them.
            Assert.True(WaitFor(() => Count("DTssPR") >= polls + 2));
            // The earlier reading of 20 and its GOOD state must survive, and so must the link.
            Assert.Equal(20, sepc.GetData("Aux1Pres").Value, 0.1);
            Assert.Equal(DataState.GOOD, sepc.GetData("Aux1Pres").State);
            Assert.NotEqual(11u, sepc.GetChanData(12).Volt);
            Assert.Equal(0xffff, sepc.GetEEPROM(SEPC.MODULE_ID.AUX, 5));
            Assert.Equal("", sepc.GetSN(SEPC.MODULE_ID.AUX));
            Assert.True(sepc.IsConnected());
        }

        [Fact]
        public void CalibrationMaths()
        {
            SEPC sepc = Start();
            // two zero readings that agree give no offset drift
            string[] fit = sepc.NewCalFlowSensor().Split('\n');
            // With the two zero readings agreeing, the value after the "dvo_dt:" token on the
            // first line must be 0; the second line must have 50 fields.
            Assert.Equal(0, double.Parse(fit[0].Split(' ').Single(f => f.StartsWith("dvo_dt:")).Substring(7)));
            Assert.Equal(50, fit[1].Split(',').Length);
            string[] cal = sepc.CalFlowSensor().Split('\n');
            Assert.Equal(53, cal[1].Split(',').Length);
            // The result must fit in an unsigned 16-bit range.
            Assert.InRange(sepc.CaliTest(), 0, 65535);
            // A flow of 0 converts to a pressure of 0, to 6 decimal places, while the extreme
            // inputs on the next line give exactly 1000.
            Assert.Equal(0, sepc.ConvertDetFlowToPres(0, 0.5, 0.1, 308, 14.7, 0), 6);
            Assert.Equal(1000, sepc.ConvertDetFlowToPres(0, 1e-9, 1e-9, 308, 14.7, 1e9));
            Assert.StartsWith("TPssYQ 2,1,0,", sepc.CalcDetFritData(1, GAS_TYPE.N2, 298, 60, 14.7, 30, 298, 90, 14.7, 60));
            // For O2 these inputs give an error text in place of a TPssYQ command.
            Assert.Equal("O2 Error: alpha<=0", sepc.CalcDetFritData(1, GAS_TYPE.O2, 298, 60, 14.7, 30, 298, 90, 14.7, 60));
        }
    }
}
