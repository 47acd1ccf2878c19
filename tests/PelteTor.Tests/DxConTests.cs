/*
 * Exercises the DXConInterface module against a simulated device that is started in the
 * constructor and stopped in Dispose, so xUnit's per-test instance gives each test a fresh device.
 * The private Join copies config into a temporary root, points the module's SysCfg at the
 * simulator's port and hands over to the internal static Join. That Join brings modules up in the
 * same order as the program start: Init for each, then SetModules for each, then Run for each. The
 * static helpers are internal so other test classes can reuse them. TempRoot changes the root path
 * through a static call, which is why the class sits in the shared "Root" collection, whose tests
 * xUnit runs one at a time.
 */
using DeviceSim;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Tests
{
    [Collection("Root")]
    public class DxConTests : IDisposable
    {
        /// <summary>
        /// Created with 0; the port it actually listens on is read back from _sim.Port and written
        /// into the module's SysCfg.
        /// </summary>
        private DxConSim _sim = new DxConSim(0);
        /// <summary>
        /// Collects every DataChanged line; Join wraps it in TextWriter.Synchronized because the
        /// events can be raised from module threads.
        /// </summary>
        private StringWriter _log = new StringWriter();

        public DxConTests()
        {
            _sim.Start();
        }

        public void Dispose()
        {
            _sim.Stop();
        }

        /// <summary>A temp root holding a copy of config/.</summary>
        internal static string TempRoot(string name)
        {
            // Walks up from the test binaries' folder until one has config/SysCfg; if no ancestor
            // has it, src turns null and Path.Combine throws.
            string src = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(src, "config", "SysCfg")))
            {
                src = Path.GetDirectoryName(src);
            }
            src = Path.Combine(src, "config");
            // The "N" Guid format gives 32 hex digits without hyphens, so each call gets a fresh
            // folder and tests never share files.
            string root = Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // Keeps the subfolder layout, e.g. config/SysCfg/A.xml becomes
                // <root>/SysCfg/A.xml, which is where Join's Init paths look.
                string to = Path.Combine(root, Path.GetRelativePath(src, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            mConfig.SetRootPath(root);
            return root;
        }

        /// <summary>
        /// Joins the modules as the start does: Init from the root's &lt;Class&gt;SysCfg/UsrCfg files,
        /// SetModules, Run; their data changes are written to the log.
        /// </summary>
        internal static List<IModule> Join(string root, TextWriter log, params IModule[] modules)
        {
            foreach (IModule m in modules)
            {
                // Uses the runtime type name, so DXConInterface reads
                // SysCfg/DXConInterfaceSysCfg.xml and UsrCfg/DXConInterfaceUsrCfg.xml.
                string name = m.GetType().Name;
                m.DataChanged += datas => datas?.ForEach(d => log.WriteLine($"{d.Name} = {d.Value}"));
                Assert.True(m.Init($"{root}/SysCfg/{name}SysCfg.xml", $"{root}/UsrCfg/{name}UsrCfg.xml"));
            }
            // SetModules runs only after every Init has passed, so each module receives the
            // complete list; Run comes last.
            foreach (IModule m in modules)
            {
                m.SetModules(modules.ToList());
            }
            foreach (IModule m in modules)
            {
                m.Run();
            }
            return modules.ToList();
        }

        /// <summary>
        /// Polls every 20 ms and fails the test with "timed out" once ms (8000 by default) have
        /// passed without done() turning true.
        /// </summary>
        internal static void WaitFor(Func<bool> done, int ms = 8000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        internal static string Cmd(List<IModule> modules, string line)
        {
            var output = new StringWriter();
            Assert.True(Program.Command(modules, line, output));
            // TrimEnd drops the trailing newline so callers can compare against a single line.
            return output.ToString().TrimEnd();
        }

        private List<IModule> Join(Action<DXConInterface.DXConInterfaceSysCfg> edit = null, int initWait = 20)
        {
            string root = TempRoot("DXConInterface");
            string sys = root + "/SysCfg/DXConInterfaceSysCfg.xml";
            // The copied file is read, given the simulator's port and the caller's edits, then
            // written back before Init reads it.
            var cfg = mConfig.XmlRead(sys, typeof(DXConInterface.DXConInterfaceSysCfg)) as DXConInterface.DXConInterfaceSysCfg;
            cfg.Port = _sim.Port;
            edit?.Invoke(cfg);
            mConfig.XmlWrite(sys, cfg);
            mConfig.XmlWrite(root + "/UsrCfg/DXConInterfaceUsrCfg.xml", new DXConInterface.DXConInterfaceUsrCfg { InitWaitSecond = initWait });
            return Join(root, TextWriter.Synchronized(_log), new DXConInterface());
        }

        [Fact]
        public void HandshakeGivesVersionAndKeepAlive()
        {
            var modules = Join();
            // Run has returned on the "+" line
            Assert.Equal(ModuleState.OK, modules.Single().GetState());
            // Polled because the version reported by the device replaces the built-in one only
            // after Run, when its reply arrives.
            WaitFor(() => Cmd(modules, "modules") == "控制板连接器 OK 2.1.0");
            // At least three identical ID lines show the command is repeated after the handshake
            // rather than sent once.
            WaitFor(() => _sim.Received.Count(l => l == "C0..00ID") >= 3);
        }

        [Fact]
        public void InitCmdsRunBeforeTheReset()
        {
            Join(cfg => cfg.InitCmds.Add(new ClientCmd { name = "Mode", cmd = "C0..00Mode {0}", paramList = new List<object> { 2 } }));
            WaitFor(() => _sim.Received.Contains("C0..00Reset"));
            var lines = _sim.Received.ToList();
            // IndexOf returns -1 when the line is missing, which falls outside the range, so this
            // checks both that Mode 2 was sent and that it came before Reset.
            Assert.InRange(lines.IndexOf("C0..00Mode 2"), 0, lines.IndexOf("C0..00Reset"));
        }

        [Fact]
        public void RunGivesUpWithoutThePlusLine()
        {
            // With nothing listening, initWait of 1 second must make Run return well inside 5
            // seconds and leave the module in NG.
            _sim.Stop();
            var start = DateTime.Now;
            var modules = Join(initWait: 1);
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(5));
            Assert.Equal(ModuleState.NG, modules.Single().GetState());
        }

        [Fact]
        public void NoIdReplyKeepsTheBuiltInVersion()
        {
            _sim.Silent = true;
            var modules = Join();
            WaitFor(() => _sim.Received.Contains("C0..00Reset"));
            // The silent device never answers ID, so the listing keeps the module's built-in
            // version string.
            Assert.Equal("控制板连接器 OK DXConInterface_V1.181107", Cmd(modules, "modules"));
        }
    }
}
