/*
 * Tests of the data side, each on its own root folder. NewRoot points the static mConfig at a new
 * temporary folder, and the tests expect Sqliter, UserInterface and DataDefiner to work there.
 * Results are written into the SQLite file directly and then read back through Sqliter and
 * DataDefiner. The user tests log out or reset UserChanged at the end because the UserInterface
 * instance outlives each test. The Root collection keeps these tests from running in parallel with
 * ErrorHandlerTests, which also reset the root.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Tests
{
    // Sqliter, UserInterface, DataDefiner and CM4Device on a root made in a temporary folder
    [Collection("Root")]
    public class DataTests
    {
        private static string NewRoot()
        {
            // A GUID in the name keeps each test's files apart; the path is returned so tests can
            // build file names under it.
            string root = Path.Combine(Path.GetTempPath(), "PelteTor_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            mConfig.SetRootPath(root);
            return root;
        }

        // a result row as the instrument's evaluation writes it
        private static void InsertResult(string root, string time, string name, double rt)
        {
            Sqliter.GetInstance().GetLastInsertDate(); // creates the schema
            // The database file is Data/PelteTor.db under the given root.
            using var conn = new SqliteConnection("Data Source=" + root + "/Data/PelteTor.db");
            conn.Open();
            var cmd = conn.CreateCommand();
            // Every row gets Area 10, RawCon 1.5 and unit ppmV; only time, name and RT vary, and
            // they are bound as parameters.
            cmd.CommandText = "INSERT INTO Results (Time, Name, RT, Area, RawCon, Unit) VALUES ($t, $n, $rt, 10, 1.5, 'ppmV')";
            cmd.Parameters.AddWithValue("$t", time);
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$rt", rt);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Polls every 50 ms and checks once more after ms has run out.
        /// </summary>
        private static bool WaitFor(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!cond() && sw.ElapsedMilliseconds < ms) Thread.Sleep(50);
            return cond();
        }

        [Fact]
        public void UsersAndPermits()
        {
            NewRoot();
            var ui = UserInterface.GetInstance();
            ui.Init();
            Assert.True(ui.UpdateUser(new UserStruct { Name = "Tom", Password = "1", Level = UserLevelDef.Operator }));
            Assert.True(ui.UpdateUser(new UserStruct { Name = "Ann", Password = "2", Level = UserLevelDef.Expert }));
            // Adding Admin is refused, while Tom and Ann are both added.
            Assert.False(ui.UpdateUser(new UserStruct { Name = "Admin", Password = "x", Level = UserLevelDef.Admin }));
            // The list comes back as Ann, Tom even though Tom was added first, and the Operator
            // filter leaves only Tom.
            Assert.Equal(new[] { "Ann", "Tom" }, ui.GetUserList());
            Assert.Equal(new[] { "Tom" }, ui.GetUserList(UserLevelDef.Operator));

            // changing keeps one row; the new password counts
            Assert.True(ui.UpdateUser(new UserStruct { Name = "Tom", Password = "3", Level = UserLevelDef.Operator }));
            Assert.Equal(2, ui.GetUserList().Length);
            // After the change, the old password "1" no longer logs in.
            Assert.False(ui.LogIn("Tom", "1"));

            // Permits are stored per item name (the enum's ToString) as an int of UserPermitDef
            // flags, here Read plus Write.
            ui.UpdatePermit("Tom", UserPermitItemDef.仪器参数.ToString(), (int)(UserPermitDef.Read | UserPermitDef.Write));
            ui.UpdatePermit("Tom", UserPermitItemDef.运行设置.ToString(), (int)UserPermitDef.Read);
            ui.LogOut();
            Assert.False(ui.IsReadable(UserPermitItemDef.仪器参数)); // nobody logged in
            Assert.True(ui.LogIn("Tom", "3"));
            Assert.True(ui.IsWriteable(UserPermitItemDef.仪器参数));
            Assert.True(ui.IsReadable(UserPermitItemDef.运行设置));
            Assert.False(ui.IsWriteable(UserPermitItemDef.运行设置));
            // An item with no permit stored reads as not readable.
            Assert.False(ui.IsReadable(UserPermitItemDef.处理方法));

            Assert.False(ui.RemoveUser("Admin"));
            Assert.True(ui.RemoveUser("Tom"));
            Assert.Equal(new[] { "Ann" }, ui.GetUserList());
            // After RemoveUser, the removed user's permits read as Forbidden.
            Assert.Equal(UserPermitDef.Forbidden, ui.GetPermitLevel("Tom", UserPermitItemDef.仪器参数.ToString()));
            // Logging out leaves the shared UserInterface with nobody logged in for the next test.
            ui.LogOut();
        }

        [Fact]
        public void LogInFailedKeepsUser_LogOutClears()
        {
            string root = NewRoot();
            var ui = UserInterface.GetInstance();
            ui.Init();
            ui.UpdateUser(new UserStruct { Name = "Tom", Password = "pw", Level = UserLevelDef.Operator });
            // changes counts UserChanged calls: one for the login, none for the two failed logins,
            // and one more for the logout.
            int changes = 0;
            ui.UserChanged = u => { changes++; return true; };
            try
            {
                Assert.True(ui.LogIn("Tom", "pw"));
                Assert.Equal("Tom", ui.GetCurrentUser().Name);
                // GetCurrentUserFromXml agrees with GetCurrentUser both after the login and after
                // the logout.
                Assert.Equal("Tom", ui.GetCurrentUserFromXml().Name);
                Assert.Equal(1, changes);

                Assert.False(ui.LogIn("Tom", "wrong"));
                Assert.False(ui.LogIn("Nobody", "pw"));
                Assert.Equal("Tom", ui.GetCurrentUser()?.Name);
                Assert.Equal(1, changes);

                ui.LogOut();
                Assert.Null(ui.GetCurrentUser());
                Assert.Null(ui.GetCurrentUserFromXml());
                Assert.Equal(2, changes);
            }
            finally { ui.UserChanged = null; }
        }

        [Fact]
        public void CurrentUserFollowsFile()
        {
            string root = NewRoot();
            var ui = UserInterface.GetInstance();
            ui.Init();
            // A ConcurrentQueue is used because the change is noticed without any call from this
            // test, so the callback may run on another thread.
            var changed = new System.Collections.Concurrent.ConcurrentQueue<string>();
            ui.UserChanged = u => { changed.Enqueue((u as UserStruct)?.Name ?? ""); return true; };
            try
            {
                // another process logs in
                var cfg = new UserInterfaceUsrCfg { CurrentUser = new UserStruct { Name = "Ann" } };
                // Writing UserInterfaceUsrCfg.xml by hand stands for another process; within 7 s
                // GetCurrentUser must turn to Ann, and UserChanged must have been called with her.
                mConfig.XmlWrite(root + "/UsrCfg/UserInterfaceUsrCfg.xml", cfg);
                Assert.True(WaitFor(() => ui.GetCurrentUser()?.Name == "Ann", 7000));
                Assert.Contains("Ann", changed);
            }
            finally { ui.UserChanged = null; ui.LogOut(); }
        }

        [Fact]
        public void ResultsByDate()
        {
            string root = NewRoot();
            // An empty database gives "" as the last insert date.
            Assert.Equal("", Sqliter.GetInstance().GetLastInsertDate());
            InsertResult(root, "2026-05-01 10:00:00", "CH4", 1.2);
            InsertResult(root, "2026-05-02 11:30:00", "CO2", 2.5);
            // Two of the three rows share the latest time, 2026-05-02 11:30:00.
            InsertResult(root, "2026-05-02 11:30:00", "N2O", 3.5);
            Assert.NotEqual("", Sqliter.GetInstance().GetLastInsertDate());

            string last = Sqliter.GetInstance().GetLastResultDate("");
            DateTime cur = Convert.ToDateTime(last);
            // With the latest date as both bounds, only CO2 and N2O come back; in the table,
            // column 6 holds the name, 8 the RT and 11 the unit.
            DataTable dt = Sqliter.GetInstance().GetRecord(cur, cur, 0, 100, false, "");
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("CO2", dt.Rows[0][6].ToString());
            Assert.Equal(2.5, Convert.ToDouble(dt.Rows[0][8]));
            Assert.Equal("ppmV", dt.Rows[1][11].ToString());
            // Moving the third argument from 0 to 1 leaves one of the two rows.
            Assert.Single(Sqliter.GetInstance().GetRecord(cur, cur, 1, 100, false, "").Rows);
        }

        [Fact]
        public void CompoundsMergedWithResults()
        {
            string root = NewRoot();
            var usr = new DataDefiner.DataDefUsrCfg();
            // CH4 is configured with unit mg/m3 and factor 0.7; H2S exists only as a result row,
            // written a day back like CH4.
            usr.Compounds.Add(new CompoundCfg { Name = "CH4", Unit = "mg/m3", UnitFactor = 0.7 });
            usr.Units.Add(new UnitCfg { Name = "mg/m3", defFactor = 0.7 });
            mConfig.XmlWrite(root + "/UsrCfg/DataDefUsrCfg.xml", usr);
            InsertResult(root, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"), "CH4", 1.2);
            InsertResult(root, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"), "H2S", 2.2);

            var def = new DataDefiner();
            Assert.Equal(0.7, def.GetCompound("CH4").UnitFactor);
            // The definer ends up with both compounds: H2S is taken in from the results with their
            // unit ppmV.
            Assert.Equal("ppmV", def.GetCompound("H2S").Unit);
            Assert.Equal(2, def.UsrCfg.Compounds.Count);
            // An unknown compound gives an entry with an empty name rather than null, and an
            // unknown unit (ppb) gives a factor of 1.
            Assert.Equal("", def.GetCompound("CO").Name);
            Assert.Equal(0.7, def.GetUnit("mg/m3").defFactor);
            Assert.Equal(1, def.GetUnit("ppb").defFactor);
        }

        [Fact]
        public void DataFileWrittenReadAndChecked()
        {
            string root = NewRoot();
            DateTime t = new DateTime(2026, 5, 1, 10, 20, 30);
            string file = DataDefiner.GetDataPath(t, "FID.dat");
            // The path is Data/<date>/<time>.data/<name> under the root, using the formats in
            // SysParams.
            Assert.Equal(root + "/Data/" + t.ToString(SysParams.DataPathDateFormat) + "/" + t.ToString(SysParams.DataPathTimeFormat) + ".data/FID.dat", file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            var data = new DateValues { Time = "2026-05-01 10:20:30", Unit = "mV" };
            // 50 points, x in steps of 0.05 and y = sin(i); Math.Sin(7) must come back exactly
            // equal.
            for (int i = 0; i < 50; i++) data.List.Add(new DateValue(i * 0.05, Math.Sin(i)));
            Assert.True(DataDefiner.DateValues2File(file, data));
            DateValues back = DataDefiner.File2DateValues(file);
            Assert.Equal("mV", back.Unit);
            Assert.Equal(50, back.List.Count);
            Assert.Equal(Math.Sin(7), back.List[7].Value);

            byte[] bytes = File.ReadAllBytes(file);
            // Flipping one bit near the end makes the reader return null, as it also does for a
            // missing file.
            bytes[bytes.Length - 3] ^= 0x40;
            File.WriteAllBytes(file, bytes);
            Assert.Null(DataDefiner.File2DateValues(file));
            Assert.Null(DataDefiner.File2DateValues(file + ".none"));

            string xml = Path.ChangeExtension(file, ".xml");
            mConfig.XmlWrite(xml, data);
            // An XML file written by mConfig.XmlWrite from the same DateValues is read by the same
            // method.
            Assert.Equal(50, DataDefiner.File2DateValues(xml).List.Count);
        }

        private class OldImageDisk : CM4DeviceDisk
        {
            public OldImageDisk() : base(new PelteTorLocalizer("CM4", LanguageDef.Chinese)) { }
            /// <summary>
            /// Forced to false so that GetDiskInfo follows its IsBookworm-false path whatever
            /// system runs the test.
            /// </summary>
            public override bool IsBookworm() { return false; }
        }

        [Fact]
        public void DiskAndMemoryFromCommandOutput()
        {
            // df and free that print a given output, first on the PATH
            string bin = Path.Combine(NewRoot(), "bin");
            Directory.CreateDirectory(bin);
            // The fake df puts the root filesystem at 90% used (29G size, 26G used, 2.9G free)
            // beside a tmpfs line; the fake free gives 3800 total and 76 available.
            File.WriteAllText(bin + "/df", "#!/bin/sh\ncat <<'X'\nFilesystem      Size  Used Avail Use% Mounted on\n/dev/root        29G   26G  2.9G  90% /\ntmpfs           1.9G     0  1.9G   0% /dev/shm\nX\n");
            File.WriteAllText(bin + "/free", "#!/bin/sh\ncat <<'X'\n               total        used        free      shared  buff/cache   available\nMem:            3800        3600         100          10         200          76\nSwap:            99           0          99\nX\n");
            // Owner read and execute are enough for the shell scripts to run when found on the
            // PATH.
            File.SetUnixFileMode(bin + "/df", UnixFileMode.UserRead | UnixFileMode.UserExecute);
            File.SetUnixFileMode(bin + "/free", UnixFileMode.UserRead | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending bin makes these scripts be found before the real tools; the finally block
            // puts PATH back.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                var disk = new OldImageDisk();
                string info = disk.GetDiskInfo(out bool ok);
                // The root filesystem's figures lead the report; with 90% used, the out flag is
                // false and the text ends in a warning.
                Assert.False(ok);
                Assert.StartsWith("存储容量:29G,已用:26G,可用:2.9G,已用(%):90%.", info);
                Assert.EndsWith("可用存储容量不足,请及时清理!", info);
                // The overload without an out argument still returns true here.
                Assert.True(disk.GetDiskInfo());

                var mem = new CM4DeviceMem(new PelteTorLocalizer("CM4", LanguageDef.Chinese));
                info = mem.GetMemInfo(out ok);
                // With 76 of 3800 available, the flag is false here as well, and GetMemInfo()
                // again returns true.
                Assert.False(ok);
                Assert.StartsWith("总内存大小:3800M,剩余可用内存:76M(", info);
                Assert.EndsWith("系统内存资源不足.", info);
                Assert.True(mem.GetMemInfo());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
