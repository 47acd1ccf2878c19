/*
 * Exercises the three VICI valve modules against ViciValve slaves: VICIControllerNet through a TCP
 * listener run by Rs485Bus, VICICtrlNetSlave on the AdamBus environment's bus, and VICIController
 * through a pty pair whose far end Rs485Bus serves. Each test reads config objects from the
 * repository's config folder with RepoCfg, trims or edits them, and writes them under the
 * environment root with Write. It then calls Init and Run on a module and polls GetData or
 * GetState with WaitFor. Every DataChanged batch lands in _changed for later checks, and Dispose
 * tears down the bridge, the environment and any pty pair.
 */
using Xunit;
using DeviceSim;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using static PelteTor.Tests.AdamBus;

namespace PelteTor.Tests
{
    /// <summary>
    /// The VICI valve modules with config/'s settings, on stand-in valves: behind the TCP serial
    /// bridge (VICIControllerNet), on the ADAM bus (VICICtrlNetSlave) and on a pty pair (VICIController).
    /// </summary>
    [Collection("Root")]
    public class ViciTests : IDisposable
    {
        /// <summary>
        /// Supplies Root for written config files, the bus whose Slaves list the slave tests fill,
        /// StartNet and Run, and the Modules list that AddSlave joins.
        /// </summary>
        readonly AdamBus _env = new AdamBus();
        /// <summary>
        /// Serves its Slaves either over TCP or over a serial device; Port is only meaningful after
        /// StartTcp.
        /// </summary>
        readonly Rs485Bus _bridge = new Rs485Bus();
        /// <summary>
        /// Collects every DataStruct that any started module reports, so tests can look for a given
        /// name and value or expect nothing at all.
        /// </summary>
        readonly List<DataStruct> _changed = new List<DataStruct>();
        /// <summary>
        /// Set only by StartSerial, so it stays null in the other tests and Dispose uses the
        /// null-conditional call.
        /// </summary>
        PtyPair _pty;

        public void Dispose()
        {
            _bridge.Stop();
            _env.Dispose();
            _pty?.Dispose();
        }

        /// <summary>
        /// Walks up from the test binary directory until some ancestor holds config/SysCfg, then
        /// reads the file relative to that config folder; if no ancestor has it, GetDirectoryName
        /// ends at null and Path.Combine throws.
        /// </summary>
        static T RepoCfg<T>(string file) where T : class
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "config", "SysCfg")))
                dir = Path.GetDirectoryName(dir);
            return mConfig.XmlRead<T>(Path.Combine(dir, "config", file), false);
        }

        /// <summary>
        /// Returns the path handed to Init, e.g. "SerUsr" becomes Root/UsrCfg/SerUsr.xml, which
        /// Serial_ConfigPageItems reads back after SetConfigItem.
        /// </summary>
        string Write(string name, object cfg)
        {
            string path = Path.Combine(_env.Root, "UsrCfg", name + ".xml");
            Assert.True(mConfig.XmlWrite(path, cfg));
            return path;
        }

        /// <summary>
        /// Builds a method call carrying one parameter, the target position.
        /// </summary>
        static MtdValue Move(string name, int pos)
        {
            return new MtdValue { Name = name, Params = { new MtdValue.ParamValue { Value = pos } } };
        }

        VICIControllerNet StartNet(params string[] comIds)
        {
            // Port 0 lets the listener pick a free port, and it must start before the user config
            // is written so that _bridge.Port is filled in.
            _bridge.StartTcp(0);
            var sys = RepoCfg<VICIControllerNetSysCfg>("SysCfg/VICIControllerNetSysCfg.xml");
            // Keeps only repository items whose ComId was asked for, then adds one for each
            // missing id; e.g. "/3" gets PosName "Pos/3" and a "Set/3" command formatted as
            // "/3GO{0}".
            sys.Items.RemoveAll(i => !comIds.Contains(i.ComId));
            foreach (string id in comIds.Where(id => !sys.Items.Exists(i => i.ComId == id)))
                sys.Items.Add(new VICIItemCfg { ComId = id, PosName = "Pos" + id, SetPosCmd = new ClientCmd { name = "Set" + id, cmd = id + "GO{0}" } });
            var m = new VICIControllerNet();
            m.DataChanged += d => _changed.AddRange(d);
            m.Init(Write("NetSys", sys), Write("NetUsr", new VICIControllerNetUsrCfg { IP = "127.0.0.1", Port = _bridge.Port }));
            m.SetModules(new List<IModule> { m });
            m.Run();
            return m;
        }

        [Fact]
        public void Net_FindsValvesPollsAndMovesThem()
        {
            var v2 = new ViciValve("/2") { Position = 3 };
            _bridge.Slaves.AddRange(new[] { new ViciValve("/1"), v2 });
            var m = StartNet("/1", "/2");

            // The first poll must report valve /2 at 3; valve /1 has not moved, so its data stays
            // in End, and an unknown data name yields null.
            Assert.True(WaitFor(() => m.GetData("VICI2Pos").Value == 3));
            Assert.Equal(ModuleState.IDLE, m.GetState());
            Assert.Contains(_changed, d => d.Name == "VICI2Pos" && d.Value == 3);
            Assert.Equal(DataState.End, m.GetData("VICI1Pos").State);
            Assert.Null(m.GetData("nothing"));

            // Set is recorded as soon as the call returns, before the valve gets there; Value
            // follows only through later polls.
            Assert.True(m.SetMtdValue(Move("VICI2SetPos", 7)));
            Assert.Equal(7, m.GetData("VICI2Pos").Set);
            Assert.True(WaitFor(() => m.GetData("VICI2Pos").Value == 7));
            Assert.Equal(7, v2.Position);
            Assert.Equal(DataState.End, m.GetData("VICI2Pos").State);
            Assert.False(m.SetMtdValue(Move("unknown", 2)));
        }

        [Fact]
        public void Net_SkipsAValveThatDidNotAnswer()
        {
            var v3 = new ViciValve("/3");
            _bridge.Slaves.Add(new ViciValve("/1"));
            var m = StartNet("/1", "/3");

            // Valve /3 joins only after the module is idle, so discovery at startup never found
            // it.
            Assert.True(WaitFor(() => m.GetState() == ModuleState.IDLE));
            lock (_bridge.Slaves)
                _bridge.Slaves.Add(v3);
            // Because /3 was skipped, its command is refused and v3 keeps position 1, while /1
            // still moves.
            Assert.False(m.SetMtdValue(Move("Set/3", 5)));
            Assert.True(m.SetMtdValue(Move("VICI1SetPos", 5)));
            Assert.True(WaitFor(() => m.GetData("VICI1Pos").Value == 5));
            Assert.Equal(1, v3.Position);
        }

        [Fact]
        public void Net_ReconnectWithNoAnswerLeavesNoValvePresent()
        {
            _bridge.Slaves.Add(new ViciValve("/1"));
            var m = StartNet("/1");
            Assert.True(WaitFor(() => m.IsExist));

            // Restarting on the same port with no slaves means the reconnect finds no valve; the
            // 12000 ms wait leaves room for it, and the module ends in STOP.
            int port = _bridge.Port;
            _bridge.Stop();
            _bridge.Slaves.Clear();
            _bridge.StartTcp(port);
            Assert.True(WaitFor(() => !m.IsExist, 12000));
            Assert.Equal(ModuleState.STOP, m.GetState());
        }

        [Fact]
        public void Net_RefusesMalformedPositionReplies()
        {
            string bad = "/1C";
            int polls = 0;
            // Added ahead of the real valve, this slave answers only the "/1CP" poll, counting
            // each reply it gives; while bad is null it returns null for every line.
            _bridge.Slaves.Add(new FaultSlave
            {
                F = l =>
                {
                    // Reads bad once, so the null check and the reply use the same value even if
                    // the test thread changes it meanwhile.
                    string r = bad;
                    if (l != "/1CP" || r == null)
                        return null;
                    polls++;
                    return r;
                }
            });
            _bridge.Slaves.Add(new ViciValve("/1") { Position = 5 });
            var m = StartNet("/1");

            // a poll is parsed before the next one is sent
            Assert.True(WaitFor(() => polls >= 2));
            // Waiting for two more polls guarantees that at least one "/1CPxx" reply has been
            // parsed; like "/1C", it must leave the value at 1, raise no DataChanged and keep the
            // state IDLE.
            bad = "/1CPxx";
            int seen = polls;
            Assert.True(WaitFor(() => polls > seen + 1));
            Assert.Equal(1, m.GetData("VICI1Pos").Value);
            Assert.Empty(_changed);
            Assert.Equal(ModuleState.IDLE, m.GetState());

            // With the faulty replies gone, the real valve's position 5 must come through.
            bad = null;
            Assert.True(WaitFor(() => m.GetData("VICI1Pos").Value == 5));
        }

        VICICtrlNetSlave AddSlave()
        {
            var sys = RepoCfg<VICICtrlNetSlave.VICICtrlNetSlaveSysCfg>("SysCfg/VICICtrlNetSlaveSysCfg.xml");
            // Points the slave at the master named "Net"; callers start the bus before AddSlave
            // and call Run after it.
            sys.MasterName = "Net";
            var m = new VICICtrlNetSlave();
            m.DataChanged += d => _changed.AddRange(d);
            Assert.True(m.Init(Write("SlaveSys", sys), Write("SlaveUsr", new VICICtrlNetSlave.VICICtrlNetSlaveUsrCfg())));
            _env.Modules.Add(m);
            return m;
        }

        [Fact]
        public void Slave_OnTheBus_PollsAndMovesItsValve()
        {
            var v3 = new ViciValve("/3") { Position = 4 };
            _env.Bus.Slaves.Add(v3);
            _env.StartNet();
            var m = AddSlave();
            _env.Run();

            Assert.True(WaitFor(() => m.GetData("VICI3Pos").Value == 4));
            Assert.Equal(ModuleState.MODULE_IS_RUNNING, m.GetState());
            Assert.Equal(DataState.DATA_STATE_READY, m.GetData("VICI3Pos").State);

            Assert.True(m.SetMtdValue(Move("VICI3SetPos", 9)));
            Assert.Equal(9, m.GetData("VICI3Pos").Set);
            Assert.True(WaitFor(() => m.GetData("VICI3Pos").Value == 9));
            Assert.Equal(9, v3.Position);
            // Once the move finishes, the state falls back from READY to IDLE.
            Assert.Equal(DataState.DATA_STATE_IDLE, m.GetData("VICI3Pos").State);
            Assert.Contains(_changed, d => d.Name == "VICI3Pos" && d.Value == 9);
        }

        [Fact]
        public void Slave_AbsentThenBack()
        {
            _env.StartNet();
            var m = AddSlave();
            int tries = 0;
            // The first state change comes after the search for /3 fails, hence the 12000 ms wait;
            // after it the module reports not existing and refuses moves.
            m.StateChanged += s => tries++;
            _env.Run();

            Assert.True(WaitFor(() => tries >= 1, 12000));
            Assert.Equal(ModuleState.MODULE_NOT_EXIST, m.GetState());
            Assert.False(m.SetMtdValue(Move("VICI3SetPos", 2)));

            var v3 = new ViciValve("/3") { Position = 6 };
            // The lock guards the list against the bus thread that reads it; the 15000 ms wait
            // covers a later retry finding the valve.
            lock (_env.Bus.Slaves)
                _env.Bus.Slaves.Add(v3);
            Assert.True(WaitFor(() => m.GetData("VICI3Pos").Value == 6, 15000));
            Assert.Equal(ModuleState.MODULE_IS_RUNNING, m.GetState());
        }

        /// <summary>The valve alone on the stand-in's end of a socat pty pair; VICIController on the other.</summary>
        VICIController StartSerial(ViciValve valve, Action<VICIControllerUsrCfg> usrEdit = null, ISysCtrl sysCtrl = null)
        {
            // The bridge serves end B and the controller opens end A.
            _pty = new PtyPair(_env.Root);
            _bridge.Slaves.Add(valve);
            _bridge.StartSerial(_pty.B);
            return StartController(_pty.A, usrEdit, sysCtrl);
        }

        VICIController StartController(string port, Action<VICIControllerUsrCfg> usrEdit = null, ISysCtrl sysCtrl = null)
        {
            var usr = RepoCfg<VICIControllerUsrCfg>("UsrCfg/VICIControllerUsrCfg.xml");
            // The port and any usrEdit overrides are applied before Write, so they end up in
            // SerUsr.xml; SysCtrl is set before Init.
            usr.ComPort = port;
            usrEdit?.Invoke(usr);
            var m = new VICIController { SysCtrl = sysCtrl };
            m.DataChanged += d => _changed.AddRange(d);
            m.Init(Write("SerSys", RepoCfg<VICIControllerSysCfg>("SysCfg/VICIControllerSysCfg.xml")), Write("SerUsr", usr));
            m.SetModules(new List<IModule> { m });
            m.Run();
            return m;
        }

        [Fact]
        public void Serial_FindsValveAndMovesIt()
        {
            // Fails with a message when socat is absent instead of timing out.
            Assert.True(PtyPair.HasSocat, "socat is needed for the pty pair");
            // An empty address is used for the lone valve on the serial line.
            var valve = new ViciValve("") { Position = 6 };
            var m = StartSerial(valve);

            Assert.True(WaitFor(() => m.GetData("VICIPos").Value == 6));
            Assert.True(m.IsExist);
            Assert.Equal("VICI sim V1.0", m.GetVersion());
            Assert.Equal(ModuleState.Ready, m.GetState());

            Assert.True(m.SetMtdValue(Move("VICISetPos", 2)));
            Assert.Equal(2, m.GetData("VICIPos").Set);
            Assert.True(WaitFor(() => m.GetData("VICIPos").Value == 2));
            Assert.Equal(2, valve.Position);
            // After the move the position data ends in SetETV.
            Assert.Equal(DataState.SetETV, m.GetData("VICIPos").State);
        }

        [Fact]
        public void Serial_RotatesWhileItsZoneHeats()
        {
            Assert.True(PtyPair.HasSocat, "socat is needed for the pty pair");
            var web = new WebApiSim(0);
            web.Start();
            try
            {
                // The zone reads 100 against a set point of 200 in SetRTV; with OnTriggle on and
                // TempName pointing at it through SysCtrlWeb, the valve must go from 16 to 1
                // within 10 s.
                web.Datas["ValveBox"] = new DataStruct { Name = "ValveBox", Value = 100, Set = 200, State = DataState.SetRTV };
                var valve = new ViciValve("") { Position = 16 };
                StartSerial(valve, u => { u.OnTriggle = true; u.TempName = "ValveBox"; }, new SysCtrlWeb { ApiRoot = web.Root });

                Assert.True(WaitFor(() => valve.Position == 1, 10000));
            }
            finally
            {
                // Stops the web server even when an assertion fails.
                web.Stop();
            }
        }

        [Fact]
        public void Serial_ConfigPageItems()
        {
            // A port path that does not exist under Root is enough, since config items need no
            // serial traffic.
            var m = StartController(Path.Combine(_env.Root, "none"));

            var names = m.GetConfigItems().Select(i => i.Name).ToList();
            // The four item names must keep this order and equal the page's item list in
            // ConfigManagerUsrCfg.xml under Root.
            Assert.Equal(new[] { "VICI串口升温自转", "VICI串口加热温区", "VICI串口自转温度", "VICI串口位置范围" }, names);
            var pages = mConfig.XmlRead<ConfigManagerUsrCfg>(_env.Root + "/UsrCfg/ConfigManagerUsrCfg.xml", false);
            Assert.Equal(names, pages.Pages.Single(p => p.Name == "VICI串口配置").Items);

            // Values arrive as strings: "8" becomes MaxPos 8 and "True" sets OnTriggle, both read
            // back from the file passed to Init.
            Assert.True(m.SetConfigItem(new ConfigItem { Name = "VICI串口位置范围", Value = "8" }).Result);
            Assert.True(m.SetConfigItem(new ConfigItem { Name = "VICI串口升温自转", Value = "True" }).Result);
            var usr = mConfig.XmlRead<VICIControllerUsrCfg>(_env.Root + "/UsrCfg/SerUsr.xml", false);
            Assert.Equal(8, usr.MaxPos);
            Assert.True(usr.OnTriggle);
        }
    }
}
