/*
 * Tests SysCtrlWeb and DevInterface against a WebApiSim that serves the instrument's web API. Each
 * test makes a fresh root and simulator, points the shared WebApi singleton's ApiRoot at it, and
 * waits until WebApi reports a connection. ErrorHandler, MtdInterface and SeqInterface are
 * process-wide, so module ids come from a static counter to keep alarm entries apart. All state
 * arrives by polling, so assertions wait, and WaitCycle lets two status polls pass before checking
 * that a value did not change.
 */
using System.Diagnostics;
using DeviceSim;
using Newtonsoft.Json;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Tests
{
    // SysCtrlWeb and DevInterface against the stand-in of the instrument's web API on a free port
    [Collection("Root")]
    public class WebApiTests
    {
        /// <summary>
        /// Each StartDev takes the next id, so no two DevInterfaces in a run share alarm entries.
        /// </summary>
        private static uint _moduleId = 600;

        private static bool WaitFor(Func<bool> cond, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            return cond();
        }

        // a new root and a stand-in that WebApi's settings point at
        private static WebApiSim StartSim()
        {
            string root = Path.Combine(Path.GetTempPath(), "PelteTor_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            mConfig.SetRootPath(root);
            var sim = new WebApiSim(0);
            sim.Start();
            // Repointing the singleton is what moves WebApi to this test's simulator.
            WebApi.GetInstance().UsrCfg.ApiRoot = sim.Root;
            Assert.True(WaitFor(() => WebApi.GetInstance().Status.IsConnected));
            return sim;
        }

        private static SysCtrlWeb StartSysCtrl()
        {
            var ctrl = new SysCtrlWeb();
            ctrl.Init();
            return ctrl;
        }

        // until two more status polls have run, so the poll cycle under way is complete
        private static void WaitCycle(WebApiSim sim, SysCtrlWeb ctrl)
        {
            for (int i = 0; i < 2; i++)
            {
                // Current time plus one always differs from the value already seen, while RunState
                // is carried over so only the time changes.
                double mark = ctrl.Status.NowTime + 1;
                sim.Status = new SysCtrlStatus() { RunState = sim.Status.RunState, NowTime = mark };
                // Once the mark shows up, a poll has run after the change; the second round covers
                // a poll that was already in flight.
                Assert.True(WaitFor(() => ctrl.Status.NowTime == mark));
            }
        }

        // a DevInterface as the start joins it: its alarms registered, then run until attached
        private static DevInterface StartDev(out uint id)
        {
            string root = mConfig.GetRootPath();
            id = ++_moduleId;
            mConfig.XmlWrite(root + "/SysCfg/DevInterfaceSysCfg.xml", new DevInterfaceSysCfg() { ModuleId = id });
            // Names the minimum instrument software version; DevInterfaceVersionCheck relies on
            // this file when the simulator reports an older one.
            mConfig.XmlWrite(root + "/SysCfg/DorbeNoVersion.xml", new DorbeNoVersion()
            {
                Dependencies = { new VerDependency() { Name = "UniLite", MinVersion = "5.2.20231209" } }
            });
            // ErrorHandler is initialised once per process with empty settings, and later calls
            // reuse it.
            if (ErrorHandler.GetInstance().SysCfg == null)
            {
                mConfig.XmlWrite(root + "/SysCfg/ErrorSysCfg.xml", new ErrorSysCfg());
                ErrorHandler.GetInstance().Init();
            }
            var dev = new DevInterface();
            Assert.True(dev.Init(root + "/SysCfg/DevInterfaceSysCfg.xml", root + "/UsrCfg/DevInterfaceUsrCfg.xml"));
            // Alarms are registered before Run, the same order the start uses.
            ErrorHandler.GetInstance().AddErrorCfgList(dev.GetErrorCfgs());
            dev.Run();
            Assert.True(WaitFor(() => dev.IsExist));
            return dev;
        }

        private static bool Active(uint moduleId, uint errorId)
        {
            var eh = ErrorHandler.GetInstance();
            // Reads Status under a lock on the handler instance.
            lock (eh)
            {
                return eh.Status.Exists(a => a.Cfg.ModuleId == moduleId && a.Cfg.ErrorId == errorId);
            }
        }

        private static void SetOnInstrument(WebApiSim sim, string name, double value)
        {
            var mtd = new MtdValue() { Name = name, Params = { new MtdValue.ParamValue() { Name = name, Value = value } } };
            // Posts directly to the simulator, bypassing SysCtrlWeb, as a change made on the
            // instrument would.
            HttpFuncs.HttpApi(sim.Root + "SysCtrl/SetData", JsonConvert.SerializeObject(mtd), "post");
        }

        [Fact]
        public void StartFollowsRunStatusUntilStop()
        {
            StartSim();
            var ctrl = StartSysCtrl();
            var states = new List<RUNState>();
            ctrl.SysStateChanged += (s, o) => { lock (states) states.Add(s.RunState); };
            Assert.True(WaitFor(() => ctrl.IsIdle()));

            // Result blocks until the start request is answered.
            Assert.True(ctrl.Start(2).Result);
            Assert.True(WaitFor(() => ctrl.IsRunning()));
            Assert.False(ctrl.IsIdle());
            // NowTime climbing past 0.3 shows the poll keeps updating while running.
            Assert.True(WaitFor(() => ctrl.Status.NowTime > 0.3));
            lock (states) Assert.Contains(RUNState.RUNNING, states);

            Assert.True(ctrl.Stop().Result);
            Assert.True(WaitFor(() => ctrl.IsIdle()));
            Assert.False(ctrl.IsRunning());
        }

        [Fact]
        public void StartHandsSysCtrlToModulesAndRunsCommands()
        {
            StartSim();
            string root = mConfig.GetRootPath();
            mConfig.XmlWrite(root + "/SysCfg/ErrorSysCfg.xml", new ErrorSysCfg());
            mConfig.XmlWrite(root + "/SysCfg/DevInterfaceSysCfg.xml", new DevInterfaceSysCfg() { ModuleId = ++_moduleId });
            File.WriteAllText(root + "/SysCfg/ModuleList.xml", "<ArrayOfModuleEntry><ModuleEntry><Class>DevInterface</Class>"
                + "<SysCfg>SysCfg/DevInterfaceSysCfg.xml</SysCfg><UsrCfg>UsrCfg/DevInterfaceUsrCfg.xml</UsrCfg></ModuleEntry></ArrayOfModuleEntry>");
            var log = new StringWriter();
            TextWriter output = TextWriter.Synchronized(log);
            List<IModule> modules = Program.Start(root, output);
            // Start gives each module the SysCtrlWeb singleton as its SysCtrl.
            Assert.Same(SysCtrlWeb.GetInstance(), Assert.Single(modules).SysCtrl);
            // before the first download the module has no version yet
            Program.Command(modules, "modules", output);
            Assert.Contains("DevInterface None .", log.ToString());

            Program.Command(modules, "start 2", output);
            Assert.Contains("start: True", log.ToString());
            Assert.True(WaitFor(() => SysCtrlWeb.GetInstance().IsRunning()));
            Program.Command(modules, "status", output);
            Assert.Contains("RUNNING idle=False running=True", log.ToString());
            Program.Command(modules, "stop", output);
            Assert.Contains("stop: True", log.ToString());
            Assert.True(WaitFor(() => SysCtrlWeb.GetInstance().IsIdle()));
        }

        [Fact]
        public void StopCurrentMtdEndsOneRun_ToIdleState()
        {
            var sim = StartSim();
            var ctrl = StartSysCtrl();
            ctrl.Start(2);
            // Start(2) begins two runs; the first StopCurrentMtd ends only the current one, so the
            // instrument stays RUNNING until the second call.
            ctrl.StopCurrentMtd();
            Assert.Equal(RUNState.RUNNING, sim.Status.RunState);
            ctrl.StopCurrentMtd();
            Assert.True(WaitFor(() => ctrl.GetState() == RUNState.FINISH));
            Assert.True(ctrl.IsIdle());

            ctrl.Start(1);
            Assert.True(WaitFor(() => ctrl.IsRunning()));
            // ToIdleState ends the run and returns the controller to IDLE rather than FINISH.
            Assert.True(ctrl.ToIdleState());
            Assert.True(WaitFor(() => ctrl.GetState() == RUNState.IDLE));
        }

        [Fact]
        public void SecondStatusCountsOnlyWithOpenSeq2()
        {
            var sim = StartSim();
            var ctrl = StartSysCtrl();
            // The second status is ignored while no open sequence has OpenSeq2, so the state stays
            // IDLE after a full cycle.
            sim.Status2 = new SysCtrlStatus() { RunState = RUNState.PAUSED };
            WaitCycle(sim, ctrl);
            Assert.Equal(RUNState.IDLE, ctrl.GetState());

            SeqInterface.GetInstance().CurSeq = new Sequence() { OpenSeq2 = true };
            try
            {
                Assert.True(WaitFor(() => ctrl.GetState() == RUNState.PAUSED));
                Assert.True(ctrl.IsRunning());
            }
            finally
            {
                // The sequence is cleared in finally because SeqInterface is shared with every
                // later test.
                SeqInterface.GetInstance().CurSeq = null;
            }
        }

        [Fact]
        public void UsrCfgEditIsSavedAndKept()
        {
            var sim = StartSim();
            var ctrl = StartSysCtrl();
            ctrl.UsrCfg.OpenLog = true;
            Assert.False(sim.UsrCfg.OpenLog);
            // SaveUsrCfg writes through to the simulator at once; the cycle after it checks that
            // the next poll does not undo the edit.
            ctrl.SaveUsrCfg();
            Assert.True(sim.UsrCfg.OpenLog);
            WaitCycle(sim, ctrl);
            Assert.True(ctrl.UsrCfg.OpenLog);

            // a change made on the instrument replaces it
            sim.UsrCfg = new SysCtrlUsrCfg() { OpenLog = false };
            Assert.True(WaitFor(() => !ctrl.UsrCfg.OpenLog));
        }

        [Fact]
        public void DataCommandsAndSN()
        {
            var sim = StartSim();
            var ctrl = StartSysCtrl();
            var set = new MtdValue() { Name = "OvenTemp", Params = { new MtdValue.ParamValue() { Name = "OvenTemp", Value = 80.5 } } };
            Assert.True(ctrl.SetData(set).Result);
            Assert.Equal(80.5, ctrl.GetData("OvenTemp").Value);
            // An unknown name yields null rather than an empty entry.
            Assert.Null(ctrl.GetData("NoSuchData"));

            ctrl.RunCmd(new SysCtrlCmd() { Name = "Ignite", Value = "FID1" });
            Assert.Equal("FID1", Assert.Single(sim.Cmds).Value);
            Assert.Equal(sim.SN, ctrl.GetDeviceSN());
        }

        [Fact]
        public void RefusedRequests()
        {
            var sim = StartSim();
            var ctrl = StartSysCtrl();
            Assert.True(ctrl.Start(1).Result);
            // A second Start while a run is going is refused.
            Assert.False(ctrl.Start(3).Result);
            var bad = new MtdValue() { Name = "OvenTemp", Params = { new MtdValue.ParamValue() { Name = "OvenTemp", Value = "hot" } } };
            Assert.False(ctrl.SetData(bad).Result);
            // A rejected SetData leaves OvenTemp at its initial 35.
            Assert.Equal(35, ctrl.GetData("OvenTemp").Value);
        }

        [Fact]
        public void DevInterfaceMirrorsDataAndRaisesChanges()
        {
            var sim = StartSim();
            var dev = StartDev(out uint id);
            Assert.Equal(ModuleState.Normal, dev.GetState());
            Assert.Equal("5.2.20231209", dev.GetVersion());
            Assert.Equal(35, dev.GetData("OvenTemp").Value);
            // psi of the instrument shown in the display unit (kPa)
            var pres = dev.GetData("FrontInletPres");
            Assert.Equal("kPa", pres.Unit);
            // 68.95 kPa is 10 psi at 6.895 kPa per psi.
            Assert.Equal(68.95, pres.Value, 2);
            Assert.Null(dev.GetData("NoSuchData"));

            var changes = new List<List<DataStruct>>();
            dev.DataChanged += d => { lock (changes) changes.Add(d); };
            SetOnInstrument(sim, "BackInletPres", 20);
            // 20 psi is about 137.9 kPa, hence the check for more than 137.
            Assert.True(WaitFor(() => dev.GetData("BackInletPres").Value > 137));
            lock (changes) Assert.Contains(changes, d => d.Count == 1 && d[0].Name == "BackInletPres" && d[0].Unit == "kPa");
        }

        [Fact]
        public void DevInterfaceTakesMethodItemsAndAlarms()
        {
            var sim = StartSim();
            // Far above the local counter, so the simulator's alarm ids cannot collide with those
            // StartDev hands out.
            uint remote = _moduleId + 1000;
            sim.ErrorCfgs = new List<ErrorCfg>() { new ErrorCfg() { ModuleId = remote, ErrorId = 5, Desc = "柱温箱温度超限 {0}", Type = ErrorType.Error } };
            var dev = StartDev(out uint id);
            Assert.Equal(2, dev.GetMtdItems().Count);
            Assert.All(dev.GetMtdItems(), m => Assert.Contains(m, MtdInterface.GetInstance().MtdItems));
            Assert.Contains(ErrorHandler.GetInstance().SysCfg.List, e => e.ModuleId == remote && e.ErrorId == 5);

            // The "410" parameter is copied into the registered alarm's Params.
            sim.Errors = new List<ErrorStatus>() { new ErrorStatus() { Cfg = new ErrorCfg() { ModuleId = remote, ErrorId = 5, Params = { "410" } } } };
            Assert.True(WaitFor(() => Active(remote, 5)));
            Assert.Equal("410", ErrorHandler.GetInstance().SysCfg.List.Find(e => e.ModuleId == remote).Params[0].ToString());
            sim.Errors = new List<ErrorStatus>();
            Assert.True(WaitFor(() => !Active(remote, 5)));
        }

        [Fact]
        public void DevInterfaceVersionCheck()
        {
            var sim = StartSim();
            var dev = StartDev(out uint fits);
            // Neither alarm 10 nor 11 is active while the versions fit; the older version set
            // below raises both for the next DevInterface.
            Assert.False(Active(fits, 10));
            Assert.False(Active(fits, 11));

            sim.Version = new VersionInfo()
            {
                Name = "UniLite", MainVersion = "5.1", Date = "20230101",
                Dependencies = { new VerDependency() { Name = "DorbeNo", MinVersion = "2.4.20240101" } },
            };
            StartDev(out uint old);
            Assert.True(Active(old, 10));
            Assert.True(Active(old, 11));
        }

        [Fact]
        public void LostConnectionKeepsLastStatusAndRaisesDetach()
        {
            var sim = StartSim();
            var ctrl = StartSysCtrl();
            var dev = StartDev(out uint id);
            // Alarm 2 is active right after start, and alarm 3 clears once the link is up.
            Assert.True(Active(id, 2));
            Assert.True(WaitFor(() => !Active(id, 3)));
            ctrl.Start(1);
            Assert.True(WaitFor(() => ctrl.IsRunning()));

            // With the simulator gone, the last polled values stay in place: OvenTemp keeps 35,
            // the run state stays RUNNING, and Stop fails with an exception.
            sim.Stop();
            Assert.True(WaitFor(() => !WebApi.GetInstance().Status.IsConnected));
            Assert.True(WaitFor(() => Active(id, 3)));
            Assert.Equal(ModuleState.None, dev.GetState());
            Assert.Equal(35, dev.GetData("OvenTemp").Value);
            Assert.Equal(RUNState.RUNNING, ctrl.GetState());
            Assert.ThrowsAny<Exception>(() => ctrl.Stop());
        }
    }
}
