/*
 * Runs Program.Start on a temp root whose module list has three entries, then checks the load
 * report and the console commands. The entries are a loadable TestModule, a TestModule whose
 * settings file is missing so its Init fails, and an unknown class; only the first is kept.
 * TestModule needs no device, keeps one value, Temp, and stores the last run state in a static
 * field, so the test can see which commands reached it.
 */
using System.Diagnostics;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Modules
{
    // Test-only module that needs no device: one value "Temp" that SetMtdValue sets.
    public class TestModule : ModuleBase, IModule
    {
        /// <summary>
        /// TestModule lists IModule again, so calls through the interface map to these new members
        /// and not to ModuleBase's.
        /// </summary>
        public new event ModuleDef.DataChangedFunc DataChanged;
        public new event ModuleDef.ModuleStateFunc StateChanged;
        /// <summary>
        /// Static, so the test reads it without a module reference; every instance writes the same
        /// field.
        /// </summary>
        public static RUNState LastRunState;
        private readonly DataStruct _temp = new DataStruct { Name = "Temp" };
        private ModuleState _state = ModuleState.NotInit;

        public new bool Init(string sysFile, string usrFile)
        {
            // "SysCfg/Oven.xml" gives the name "Oven", which appears in the "Oven: Ready" output.
            Name = Path.GetFileNameWithoutExtension(sysFile);
            // Init succeeds only when the sys file exists, which is why the Missing.xml entry is
            // dropped.
            return File.Exists(sysFile);
        }

        public new void Run()
        {
            _state = ModuleState.Ready;
            StateChanged?.Invoke(this);
        }

        public new List<ErrorCfg> GetErrorCfgs()
        {
            // Module 950, error 3 is the alarm the test raises later through ErrorHandler.
            return new List<ErrorCfg> { new ErrorCfg { ModuleId = 950, ErrorId = 3, Desc = "TestModule 断开", Type = ErrorType.Fault } };
        }

        public new ModuleState GetState() { return _state; }
        public new DataStruct GetData(string name) { return name == _temp.Name ? _temp : null; }
        public new void SetRunState(RUNState state) { LastRunState = state; }

        public new bool SetMtdValue(MtdValue data)
        {
            // Rejects a different name, a parameter count other than one, or a non-double value,
            // so "set Temp on" is not accepted.
            if (data.Name != _temp.Name || data.Params.Count != 1 || !(data.Params[0].Value is double v))
                return false;
            // Set and Value both take the new value, and DataChanged then reports Temp, which
            // Start prints as "Temp = 2.5".
            _temp.Set = _temp.Value = v;
            DataChanged?.Invoke(new List<DataStruct> { _temp });
            return true;
        }
    }
}

namespace PelteTor.Tests
{
    [Collection("Root")]
    public class ProgramTests
    {
        [Fact]
        public void StartLoadsModulesAndAnswersCommands()
        {
            string root = Path.Combine(Path.GetTempPath(), "PelteTor_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root + "/SysCfg");
            // An empty alarm list, so the only alarm configuration comes from the loaded module.
            File.WriteAllText(root + "/SysCfg/ErrorSysCfg.xml", "<ErrorSysCfg><LoopTime>1000</LoopTime><List /></ErrorSysCfg>");
            File.WriteAllText(root + "/SysCfg/Oven.xml", "<x />");
            File.WriteAllText(root + "/SysCfg/ModuleList.xml", @"<ArrayOfModuleEntry>
  <ModuleEntry><Class>TestModule, PelteTor.Tests</Class><SysCfg>SysCfg/Oven.xml</SysCfg><UsrCfg>UsrCfg/Oven.xml</UsrCfg></ModuleEntry>
  <ModuleEntry><Class>TestModule, PelteTor.Tests</Class><SysCfg>SysCfg/Missing.xml</SysCfg><UsrCfg>UsrCfg/Missing.xml</UsrCfg></ModuleEntry>
  <ModuleEntry><Class>NoSuchModule</Class><SysCfg>SysCfg/X.xml</SysCfg><UsrCfg>UsrCfg/X.xml</UsrCfg></ModuleEntry>
</ArrayOfModuleEntry>");
            var log = new StringWriter();
            // Synchronized because module events may write to the log from other threads.
            TextWriter output = TextWriter.Synchronized(log);

            List<IModule> modules = Program.Start(root, output);

            Assert.Equal(root, mConfig.GetRootPath());
            Assert.Single(modules);
            string text = log.ToString();
            Assert.Contains("init failed: TestModule, PelteTor.Tests (SysCfg/Missing.xml)", text);
            Assert.Contains("unknown module class NoSuchModule", text);
            Assert.Contains("Oven: Ready", text);

            // the module's alarm list reached the alarm centre, whose display the start prints
            foreach (ErrorStatus s in ErrorHandler.GetInstance().Status.ToArray())
                ErrorHandler.GetInstance().UpdateError(s.Cfg.ModuleId, s.Cfg.ErrorId, false);
            // The loop just before clears every active alarm, so raising 950/3 here is a fresh
            // change that gets printed.
            ErrorHandler.GetInstance().UpdateError(950, 3, true);
            ErrorHandler.GetInstance().UpdateError(950, 3, false);
            Assert.Contains("alarm: Fault TestModule 断开", log.ToString());
            Assert.Contains("alarm level: Fault", log.ToString());

            Assert.Equal("Oven Ready", Run(modules, "modules"));
            Assert.Equal("set Temp: accepted", Run(modules, "set Temp 2.5"));
            Assert.Contains("Temp = 2.5" + Environment.NewLine, log.ToString());
            // TestModule never sets a DataState, so the default is printed.
            Assert.Equal($"Temp = 2.5 (set 2.5) {default(DataState)}", Run(modules, "get Temp"));
            Assert.Equal("set Temp: not accepted", Run(modules, "set Temp on"));
            Assert.Equal("unknown name Nope", Run(modules, "get Nope"));

            Assert.Equal("", Run(modules, "runstate RUNNING"));
            Assert.Equal(RUNState.RUNNING, TestModule.LastRunState);
            Assert.Equal("unknown state Going", Run(modules, "runstate Going"));
            Assert.Equal("unknown command: fly away", Run(modules, "fly away"));
            // Both "quit" and a null line, which ends the input, return false to stop the command
            // loop.
            Assert.False(Program.Command(modules, "quit", TextWriter.Null));
            Assert.False(Program.Command(modules, null, TextWriter.Null));
        }

        private static string Run(List<IModule> modules, string line)
        {
            var output = new StringWriter();
            // Every other command must return true, so the loop would keep reading.
            Assert.True(Program.Command(modules, line, output));
            return output.ToString().TrimEnd();
        }
    }
}
