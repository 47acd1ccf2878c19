/*
 * Tests of the ErrorHandler singleton. xUnit builds the class anew for each test, and the
 * constructor points mConfig at a fresh root, writes three alarms of module 700 there, and calls
 * Init. It then clears every alarm still active and subscribes a callback that records each status
 * shown. Tests raise and clear alarms with UpdateError and check Status, GetErrorType and the
 * latest shown status through Last.
 */
using System.Diagnostics;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Tests
{
    // The alarm centre is a singleton: each test loads its own ErrorSysCfg from a temporary root
    // and clears the alarms it raised.
    [Collection("Root")]
    public class ErrorHandlerTests
    {
        private readonly List<ErrorShowStatus> _shown = new List<ErrorShowStatus>();
        private readonly ErrorHandler _errors = ErrorHandler.GetInstance();

        private const uint Mod = 700;

        public ErrorHandlerTests()
        {
            string root = Path.Combine(Path.GetTempPath(), "PelteTor_" + Guid.NewGuid().ToString("N"));
            mConfig.SetRootPath(root);
            // Only ErrorId 2 has a Time (300); it is the alarm that ExpiredAlarmDropsSeverity
            // waits to see dropped.
            var cfg = new ErrorSysCfg { LoopTime = 100 };
            cfg.List.Add(new ErrorCfg { ModuleId = Mod, ErrorId = 1, Desc = "{0} 连接中", Type = ErrorType.Warning });
            cfg.List.Add(new ErrorCfg { ModuleId = Mod, ErrorId = 2, Desc = "已连接", Type = ErrorType.Error, Time = 300 });
            cfg.List.Add(new ErrorCfg { ModuleId = Mod, ErrorId = 3, Desc = "断开", Type = ErrorType.Fault });
            mConfig.XmlWrite(root + "/SysCfg/ErrorSysCfg.xml", cfg);
            _errors.Init();
            _errors.TypeChanged += type => true;
            // Iterates over a copy, since clearing alarms can change Status during the loop.
            foreach (ErrorStatus s in _errors.Status.ToArray())
                _errors.UpdateError(s.Cfg.ModuleId, s.Cfg.ErrorId, false);
            _errors.Subscribe(status => { lock (_shown) _shown.Add(status); return true; });
        }

        private static bool WaitFor(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
            return cond();
        }

        private ErrorShowStatus Last()
        {
            // Takes the same lock as the subscriber, which may add entries while a test reads.
            lock (_shown) return _shown[_shown.Count - 1];
        }

        [Fact]
        public void RaiseAndClear()
        {
            _errors.UpdateError(Mod, 3, true);
            // Checked without waiting, so the subscriber has already been called by the time
            // UpdateError returns.
            Assert.Equal("断开", Last().Desc);
            Assert.Equal(ErrorType.Fault, Last().Type);
            Assert.Equal(ErrorType.Fault, _errors.GetErrorType());

            _errors.UpdateError(Mod, 3, false);
            // Clearing the only alarm shows Normal with an empty text.
            Assert.Equal(ErrorType.Normal, Last().Type);
            Assert.Equal("", Last().Desc);
            Assert.Equal(ErrorType.Normal, _errors.GetErrorType());

            // an id nobody registered never becomes active
            _errors.UpdateError(Mod, 9, true);
            Assert.DoesNotContain(_errors.Status, s => s.Cfg.ModuleId == Mod);
        }

        [Fact]
        public void ExpiredAlarmDropsSeverity()
        {
            _errors.UpdateError(Mod, 2, true);
            Assert.Equal(ErrorType.Error, _errors.GetErrorType());
            // With Time 300 and LoopTime 100, the alarm must leave Status within 3 s, and then the
            // severity and the display go back to Normal.
            Assert.True(WaitFor(() => !_errors.Status.Exists(s => s.Cfg.ModuleId == Mod), 3000));
            Assert.True(WaitFor(() => _errors.GetErrorType() == ErrorType.Normal, 1000));
            Assert.True(WaitFor(() => Last().Type == ErrorType.Normal, 1000));
        }

        [Fact]
        public void DisplayRotatesAndShowsHighestSeverity()
        {
            _errors.UpdateError(Mod, 3, true);
            _errors.UpdateError(Mod, 1, true);
            // The shown type is Fault even though the Warning was raised last; the shown text then
            // alternates between the two alarms, with {0} left unformatted.
            Assert.Equal(ErrorType.Fault, Last().Type);
            Assert.True(WaitFor(() => Last().Desc == "断开", 2000));
            Assert.True(WaitFor(() => Last().Desc == "{0} 连接中", 2000));

            // Both alarms are cleared so the singleton carries nothing into the next test.
            _errors.UpdateError(Mod, 3, false);
            _errors.UpdateError(Mod, 1, false);
        }

        [Fact]
        public void ModuleAlarmsAreAddedAndFormatted()
        {
            _errors.AddErrorCfgList(new List<ErrorCfg>
            {
                new ErrorCfg { ModuleId = Mod, ErrorId = 4, Desc = "{0} 温度 {1}", Guid = "T {0} {1}", Type = ErrorType.Warning },
                new ErrorCfg { ModuleId = Mod, ErrorId = 3, Desc = "不用", Type = ErrorType.Warning },
            });
            // The arguments SEPC and 80 fill the placeholders of both Desc and Guid.
            _errors.UpdateErrorCfg(Mod, 4, new List<object> { "SEPC", 80 });
            _errors.UpdateError(Mod, 4, true);
            _errors.UpdateError(Mod, 3, true);
            ErrorStatus status = _errors.Status.Find(s => s.Cfg.ErrorId == 4);
            // The localizer is English in both calls; the language argument alone picks Desc for
            // Chinese and Guid for English.
            Assert.Equal("SEPC 温度 80", ErrorHandler.GetErrorString(status, new PelteTorLocalizer("Error", LanguageDef.English), LanguageDef.Chinese));
            Assert.Equal("T SEPC 80", ErrorHandler.GetErrorString(status, new PelteTorLocalizer("Error", LanguageDef.English), LanguageDef.English));
            // the first definition of a pair wins
            Assert.Equal("断开", _errors.Status.Find(s => s.Cfg.ErrorId == 3).Cfg.Desc);

            _errors.UpdateError(Mod, 4, false);
            _errors.UpdateError(Mod, 3, false);
        }
    }
}
