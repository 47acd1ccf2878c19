using System.Diagnostics;
using DeviceSim;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;
using PelteTor.Modules;

namespace PelteTor.Tests
{
    /// <summary>A test's own slave on the stand-in bus, answering before the modules it shadows.</summary>
    class FaultSlave : IBusSlave
    {
        /// <summary>
        /// F starts as a function that returns null for every line (see the Fault field); a test
        /// replaces it to give its own answers.
        /// </summary>
        public Func<string, string> F;
        public string Answer(string line) => F(line);
    }

    /// <summary>
    /// A linked pseudo-terminal pair made by socat: the program opens A, a stand-in B. Dispose
    /// removes the links before socat ends, so a module still retrying can't reach the pty
    /// numbers a later pair reuses.
    /// </summary>
    class PtyPair : IDisposable
    {
        public string A, B;
        Process _socat;

        /// <summary>
        /// Looks only at these two fixed paths, while the constructor starts socat through the
        /// PATH.
        /// </summary>
        public static bool HasSocat => File.Exists("/usr/bin/socat") || File.Exists("/bin/socat");

        public PtyPair(string dir)
        {
            A = Path.Combine(dir, "ttyA");
            B = Path.Combine(dir, "ttyB");
            // Two raw pty ends without echo, each reached through a symbolic link at A or B; the
            // test fails unless both links appear within 5 s.
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}"));
            Assert.True(AdamBus.WaitFor(() => File.Exists(A) && File.Exists(B), 5000));
        }

        public void Dispose()
        {
            File.Delete(A);
            File.Delete(B);
            // socat is killed only when it is still running, and only after the links are gone.
            if (!_socat.HasExited)
            {
                _socat.Kill();
            }
        }
    }

    /// <summary>
    /// The ADAM modules joined as the start joins them (Init, SetModules, Run) on the stand-in
    /// bus, over TCP or through a socat pseudo-terminal pair.
    /// </summary>
    class AdamBus : IDisposable
    {
        public Rs485Bus Bus = new Rs485Bus();
        public Adam4017Sim Sim4017 = new Adam4017Sim("01");
        public Adam4024Sim Sim4024 = new Adam4024Sim("02");
        public Adam4050Sim Sim4050 = new Adam4050Sim("03");
        public FaultSlave Fault = new FaultSlave { F = l => null };
        public List<IModule> Modules = new List<IModule>();
        public string Root;
        PtyPair _pty;

        public AdamBus()
        {
            // A new GUID-named folder for each instance, with SysCfg and UsrCfg made before
            // mConfig is pointed at it, so no two buses share config files.
            Root = Path.Combine(Path.GetTempPath(), "adam_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "SysCfg"));
            Directory.CreateDirectory(Path.Combine(Root, "UsrCfg"));
            mConfig.SetRootPath(Root);
            // Fault goes first in the list, ahead of the simulators at addresses 01, 02 and 03.
            Bus.Slaves.AddRange(new IBusSlave[] { Fault, Sim4017, Sim4024, Sim4050 });
        }

        /// <summary>The bus on a TCP port with ADAMMasterNet on it; the master's name is "Net".</summary>
        public ADAMMasterNet StartNet()
        {
            Bus.StartTcp(0);
            var m = new ADAMMasterNet();
            m.Init(Write("NetSys", new ADAMMasterNet.ADAMMasterNetSysCfg { ModuleId = 90, Name = "Net" }),
                Write("NetUsr", new ADAMMasterNet.ADAMMasterNetUsrCfg { IP = "127.0.0.1", Port = Bus.Port }));
            Modules.Add(m);
            return m;
        }

        /// <summary>The bus on one end of a pty pair, ADAMMaster ("Uart") on the other.</summary>
        public ADAMMaster StartSerial()
        {
            // The links live inside Root; the bus opens B, and the master's UART config gets A at
            // 9600 baud.
            _pty = new PtyPair(Root);
            Bus.StartSerial(_pty.B);
            var m = new ADAMMaster();
            var usr = new ADAMMaster.ADAMMasterUsrCfg();
            usr.UartCfg.Port = _pty.A;
            usr.UartCfg.Baudrate = 9600;
            // Its Name "Uart" is the master name to pass to the Add methods when the bus runs over
            // the pty.
            m.Init(Write("UartSys", new ADAMMaster.ADAMMasterSysCfg { ModuleId = 91, Name = "Uart" }), Write("UartUsr", usr));
            Modules.Add(m);
            return m;
        }

        public ADAM4017 Add4017(string master, double value0V = 4, double value10V = 20)
        {
            // SlaveId 01 matches the address of Sim4017; all eight channels are available and
            // share PeriodMs 50 and the same Value0V and Value10V, which are 4 and 20 unless the
            // test gives others.
            var sys = new ADAM4017.ADAM4017SysCfg { ModuleId = 92, SlaveId = "01", MasterName = master };
            var usr = new ADAM4017.ADAM4017UsrCfg { PeriodMs = 50 };
            for (int i = 0; i < 8; i++)
            {
                sys.Channels.Add(new ADAM4017.ChannelSysCfg { Name = "AI" + i, Available = true });
                usr.Channels.Add(new ADAM4017.ChannelUsrCfg { Value0V = value0V, Value10V = value10V });
            }
            var m = new ADAM4017();
            Assert.True(m.Init(Write("4017Sys", sys), Write("4017Usr", usr)));
            Modules.Add(m);
            return m;
        }

        public ADAM4024 Add4024(string master)
        {
            // SlaveId 02 matches Sim4024; the four AO channels map 4 mA to 0 and 20 mA to 100, and
            // of the four IOConverts only the last (i == 3) is true.
            var sys = new ADAM4024.ADAM4024SysCfg { ModuleId = 93, SlaveId = "02", MasterName = master };
            var usr = new ADAM4024.ADAM4024UsrCfg();
            for (int i = 0; i < 4; i++)
            {
                sys.Channels.Add(new ADAM4024.ChannelSysCfg { Name = "AO" + i, Available = true });
                sys.IONames.Add("DI" + i);
                usr.Channels.Add(new ADAM4024.ChannelUsrCfg { Value4mA = 0, Value20mA = 100 });
                usr.IOConverts.Add(i == 3);
            }
            var m = new ADAM4024();
            Assert.True(m.Init(Write("4024Sys", sys), Write("4024Usr", usr)));
            Modules.Add(m);
            return m;
        }

        public ADAM4050 Add4050(string master)
        {
            // SlaveId 03 matches Sim4050; it gets eight outputs DO0–DO7, seven inputs DI0–DI6 and
            // an empty user config.
            var sys = new ADAM4050.ADAM4050SysCfg { ModuleId = 94, SlaveId = "03", MasterName = master };
            for (int i = 0; i < 8; i++)
            {
                sys.DOs.Add(new ADAMDIOCfg { Name = "DO" + i });
            }
            for (int i = 0; i < 7; i++)
            {
                sys.DIs.Add(new ADAMDIOCfg { Name = "DI" + i });
            }
            var m = new ADAM4050();
            Assert.True(m.Init(Write("4050Sys", sys), Write("4050Usr", new ADAM4050.ADAM4050UsrCfg())));
            Modules.Add(m);
            return m;
        }

        public GC2010IO AddGC2010IO()
        {
            // IOCtrlor names "ADAM4050", and the IO list ties Prepare and Start to DO0 and DO2 and
            // the Ready and Running inputs to DI0 and DI1, names that Add4050 defines; no master
            // argument is taken.
            var sys = new GC2010IOSysCfg { ModuleId = 95, Name = "GC2010IO", ReadyName = "Ready", RunningName = "Running", StateName = "State", IOCtrlor = "ADAM4050" };
            sys.IOList.Add(new GC2010GPIO { Id = GC2010IOID.Prepare, Name = "Prepare", CtrlName = "DO0" });
            sys.IOList.Add(new GC2010GPIO { Id = GC2010IOID.Start, Name = "Start", CtrlName = "DO2" });
            sys.IOList.Add(new GC2010GPIO { Id = GC2010IOID.Ready, Name = "ReadyIn", CtrlName = "DI0" });
            sys.IOList.Add(new GC2010GPIO { Id = GC2010IOID.Running, Name = "RunningIn", CtrlName = "DI1" });
            var m = new GC2010IO();
            Assert.True(m.Init(Write("GCSys", sys), Write("GCUsr", new GC2010IOUsrCfg())));
            Modules.Add(m);
            return m;
        }

        /// <summary>SetModules, then Run, on every module, as the start does.</summary>
        public void Run()
        {
            // Two passes, so every module has been given the full list before any module's Run is
            // called.
            Modules.ForEach(m => m.SetModules(Modules));
            Modules.ForEach(m => m.Run());
        }

        /// <summary>
        /// User configs go under SysCfg as well; the write is asserted, and the returned path is
        /// what Init receives.
        /// </summary>
        string Write(string name, object cfg)
        {
            string path = Path.Combine(Root, "SysCfg", name + ".xml");
            Assert.True(mConfig.XmlWrite(path, cfg));
            return path;
        }

        /// <summary>
        /// Polls every 20 ms until ms has elapsed (15 s by default), then checks once more so that
        /// a condition met during the last sleep still counts.
        /// </summary>
        public static bool WaitFor(Func<bool> cond, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (cond())
                {
                    return true;
                }
                Thread.Sleep(20);
            }
            return cond();
        }

        public void Dispose()
        {
            // _pty is null unless StartSerial ran.
            Bus.Stop();
            _pty?.Dispose();
        }
    }
}
