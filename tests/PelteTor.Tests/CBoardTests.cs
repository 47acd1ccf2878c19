using DeviceSim;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Tests
{
    [Collection("Root")]
    public class CBoardTests : IDisposable
    {
        private CBoardSim _sim;
        /// <summary>
        /// Collects the modules' output lines. Tests search it for data-change lines such as
        /// "StartButton = 0".
        /// </summary>
        private StringWriter _log = new StringWriter();

        public void Dispose()
        {
            _sim?.Stop();
        }

        /// <summary>
        /// Starts the board from config/'s files in a temp root, pointed at the stand-in, as the
        /// start does; waits for the first poll.
        /// </summary>
        private List<IModule> Join(CBoardSim sim, Action<CBoardSysCfg> edit = null, IModule other = null)
        {
            sim.Start();
            string root = DxConTests.TempRoot("CBoard");
            var cfg = mConfig.XmlRead(root + "/SysCfg/CBoardSysCfg.xml", typeof(CBoardSysCfg)) as CBoardSysCfg;
            cfg.Port = sim.Port;
            edit?.Invoke(cfg);
            mConfig.XmlWrite(root + "/SysCfg/CBoardSysCfg.xml", cfg);
            // Writes a placeholder config for TestModule in every test, even when only CBoard is
            // started.
            File.WriteAllText(root + "/SysCfg/TestModuleSysCfg.xml", "<x />");
            // When another module is given, it is started ahead of CBoard.
            var modules = DxConTests.Join(root, TextWriter.Synchronized(_log), other == null ? new IModule[] { new CBoard() } : new[] { other, new CBoard() });
            // The test continues only once the board has received at least two GetGPIO polls.
            DxConTests.WaitFor(() => sim.Received.Count(l => l.StartsWith("C0..00GetGPIO")) >= 2);
            return modules;
        }

        [Fact]
        public void SetSwitchesOutput()
        {
            _sim = new CBoardSim(0);
            var modules = Join(_sim);
            Assert.Equal("CBoard Online ModComm_V1.0.3", DxConTests.Cmd(modules, "modules"));
            Assert.Equal("CB000001", modules.Single().SN);
            Assert.Equal("set Relay4: accepted", DxConTests.Cmd(modules, "set Relay4 true"));
            // Relay4 maps to level 5 on the board. The module also keeps the switched state, which
            // GetGPIO reads back.
            Assert.Equal(1, _sim.Levels[5]);
            Assert.True(((CBoard)modules.Single()).GetGPIO("Relay4"));
            Assert.Equal("set Relay4: accepted", DxConTests.Cmd(modules, "set Relay4 false"));
            Assert.Equal(0, _sim.Levels[5]);
            Assert.Equal("set Nothing: not accepted", DxConTests.Cmd(modules, "set Nothing true"));
        }

        [Fact]
        public void GetReadsInputs()
        {
            _sim = new CBoardSim(0);
            var modules = Join(_sim);
            // An input has no set point, so it shows NaN. An output such as Relay4 is not readable
            // through "get".
            Assert.Equal("StopButton = 1 (set NaN) Online", DxConTests.Cmd(modules, "get StopButton"));
            // outputs are not read back
            Assert.Equal("unknown name Relay4", DxConTests.Cmd(modules, "get Relay4"));
        }

        [Fact]
        public void ButtonPressReportsDataChanged()
        {
            _sim = new CBoardSim(0);
            var modules = Join(_sim);
            _sim.Press(10, true);
            // A press is reported as StartButton 0. The release sets the value to 1 with no log
            // line.
            DxConTests.WaitFor(() => _log.ToString().Contains("StartButton = 0"));
            // letting go is taken silently
            _sim.Press(10, false);
            DxConTests.WaitFor(() => modules.Single().GetData("StartButton").Value == 1);
            Assert.DoesNotContain("StartButton = 1", _log.ToString());
        }

        [Fact]
        public void PumpRunsWithItsDuty()
        {
            _sim = new CBoardSim(0);
            var modules = Join(_sim);
            Assert.Equal("set Fan1: accepted", DxConTests.Cmd(modules, "set Fan1 true"));
            // Switching Fan1 on makes the board run pump 1 at duty 80. The test waits because the
            // duty reaches the board after the reply.
            DxConTests.WaitFor(() => _sim.Pumps.GetValueOrDefault(1) == 80);
            Assert.Contains("Fan1 = 1", _log.ToString());
            DxConTests.Cmd(modules, "set Fan1 false");
            DxConTests.WaitFor(() => _sim.Pumps[1] == 0);
            Assert.Equal("Fan1 = 0 (set NaN) Online", DxConTests.Cmd(modules, "get Fan1"));
        }

        [Fact]
        public void BeepAndConfiguredCommandReachTheBoard()
        {
            _sim = new CBoardSim(0);
            var modules = Join(_sim);
            ((CBoard)modules.Single()).Beep(300);
            // Beep(300) sends its length as "SetBeep 300". The configured BeepShort value 120 goes
            // out the same way.
            DxConTests.WaitFor(() => _sim.Received.Contains("C0..00SetBeep 300"));
            Assert.Equal("set BeepShort: accepted", DxConTests.Cmd(modules, "set BeepShort 120"));
            DxConTests.WaitFor(() => _sim.Received.Contains("C0..00SetBeep 120"));
        }

        [Fact]
        public void RunStateLightsItsLampAndSyncsTheClock()
        {
            _sim = new CBoardSim(0);
            var modules = Join(_sim);
            // ReadyAcquisition lights level 3. Running switches level 3 off and level 4 on, with
            // level 2 staying off.
            DxConTests.Cmd(modules, "runstate ReadyAcquisition");
            Assert.Equal(1, _sim.Levels[3]);
            DxConTests.WaitFor(() => _sim.Received.Contains("C0..00Sync0"));
            DxConTests.Cmd(modules, "runstate Running");
            Assert.Equal(0, _sim.Levels[3]);
            Assert.Equal(1, _sim.Levels[4]);
            Assert.Equal(0, _sim.Levels[2]);
        }

        [Fact]
        public void RunStateTurnsAnInvertedLampOff()
        {
            _sim = new CBoardSim(0);
            // With the Running lamp inverted, its level 4 is high outside Running and goes low in
            // Running.
            var modules = Join(_sim, cfg => cfg.GPIOs.Single(g => g.Name == "Running").IsReverse = true);
            DxConTests.Cmd(modules, "runstate ReadyAcquisition");
            Assert.Equal(1, _sim.Levels[4]);
            DxConTests.Cmd(modules, "runstate Running");
            Assert.Equal(0, _sim.Levels[4]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OutputMirrorsAnotherModuleAboveThreshold(bool reverse)
        {
            _sim = new CBoardSim(0);
            // the test module's value "Temp" drives relay 5, an inverted one at the low level
            var modules = Join(_sim, cfg => cfg.GPIOs.Add(new CBoard.GPIOCfg { Id = 6, IO = CBoard.GPIOID.CTRL_RELAY5, Available = true, Name = "Temp", IsOut = true, Threshold = 50, IsReverse = reverse }), new TestModule());
            // Normal: 80 gives level 1, and 50, not above 50, gives 0. Inverted: 80 gives 0 and 50
            // gives 1.
            int on = reverse ? 0 : 1;
            DxConTests.Cmd(modules, "set Temp 80");
            DxConTests.WaitFor(() => _sim.Levels[6] == on);
            DxConTests.Cmd(modules, "set Temp 50");
            DxConTests.WaitFor(() => _sim.Levels[6] == 1 - on);
        }

        [Fact]
        public void OddGetGPIOReplyIsRejected()
        {
            _sim = new OddBoard { GpioReply = "10 1 11" };
            var modules = Join(_sim);
            // The three-word GetGPIO reply is refused, so StartButton keeps its value 0.
            Assert.Equal(0, modules.Single().GetData("StartButton").Value);
        }

        [Fact]
        public void ShortSetGPIOReplyFails()
        {
            _sim = new OddBoard { SetReplyShort = true };
            var modules = Join(_sim);
            Assert.Equal("set Relay4: not accepted", DxConTests.Cmd(modules, "set Relay4 true"));
            Assert.False(((CBoard)modules.Single()).GetGPIO("Relay4"));
        }

        [Fact]
        public void NoReplyFailsTheSwitch()
        {
            _sim = new CBoardSim(0);
            var modules = Join(_sim);
            // A silent board leaves the switch unanswered. The command reports not accepted, and
            // the module's GPIO state stays false.
            _sim.Silent = true;
            Assert.Equal("set Relay4: not accepted", DxConTests.Cmd(modules, "set Relay4 true"));
            Assert.False(((CBoard)modules.Single()).GetGPIO("Relay4"));
        }

        /// <summary>A board whose firmware answers GetGPIO or SetGPIO short.</summary>
        private class OddBoard : CBoardSim
        {
            public string GpioReply;
            public bool SetReplyShort;

            public OddBoard() : base(0)
            {
            }

            protected override string Answer(string code, string[] args)
            {
                string data = base.Answer(code, args);
                if (code == "00GetGPIO" && GpioReply != null)
                {
                    return GpioReply;
                }
                if (code == "00SetGPIO" && SetReplyShort)
                {
                    // Keeps only the first two space-separated words of the normal SetGPIO reply.
                    return string.Join(" ", data.Split(' ').Take(2));
                }
                return data;
            }
        }
    }
}
