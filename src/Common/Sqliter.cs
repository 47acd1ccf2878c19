/*
 * Stores users, per-item permissions and results in one SQLite file under the current root,
 * opening a new connection for each call. Open creates the folder and runs the schema the first
 * time it sees a given file path, then remembers that path. Execute, Scalar and Query wrap each
 * statement with numbered $p parameters. The public methods are SQL statements over these three
 * helpers.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 数据库 &lt;root&gt;/Data/PelteTor.db：用户、权限和结果。
    /// The schema is created on the first open under a root. Results.Time is the result date as
    /// 'yyyy-MM-dd HH:mm:ss'; InsertDate is filled by the database on every insert, e.g.
    /// INSERT INTO Results (Time, Name, RT, Area, RawCon, Unit) VALUES (...).
    /// </summary>
    public class Sqliter
    {
        private static Sqliter mSelf = null;
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Time and InsertDate are TEXT, so MAX and range checks compare strings; this orders
        /// correctly because both formats run year first and are fixed width down to the seconds.
        /// </summary>
        private const string Schema =
            "CREATE TABLE IF NOT EXISTS Users (Name TEXT PRIMARY KEY, Password TEXT, Level INTEGER);" +
            "CREATE TABLE IF NOT EXISTS Permits (User TEXT, Item TEXT, Flags INTEGER, PRIMARY KEY (User, Item));" +
            "CREATE TABLE IF NOT EXISTS Results (Id INTEGER PRIMARY KEY AUTOINCREMENT, Time TEXT," +
            " InsertDate TEXT DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'))," +
            " Sample TEXT, Method TEXT, Channel TEXT, Name TEXT, PeakNo INTEGER, RT REAL, Area REAL, RawCon REAL, Unit TEXT);";
        // 已建表的数据库文件
        private string _dbFile = "";
        /// <summary>
        /// Guards _dbFile and the schema step, so two threads opening a new root don't both run it
        /// at once.
        /// </summary>
        private object _lock = new object();

        public static Sqliter GetInstance()
        {
            if (mSelf == null) mSelf = new Sqliter();
            return mSelf;
        }

        private SqliteConnection Open()
        {
            string file = mConfig.GetRootPath() + "/Data/PelteTor.db";
            lock (_lock)
            {
                // Checked only when the path differs from the last one given the schema, such as
                // after the root moves.
                if (file != _dbFile) Directory.CreateDirectory(Path.GetDirectoryName(file));
                SqliteConnection conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
                conn.Open();
                if (file != _dbFile)
                {
                    using (SqliteCommand cmd = Command(conn, Schema)) cmd.ExecuteNonQuery();
                    _dbFile = file;
                    Log.Info("<Sqliter> open " + file);
                }
                return conn;
            }
        }

        // 参数依次为 $p0, $p1 ...
        private static SqliteCommand Command(SqliteConnection conn, string sql, params object[] values)
        {
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // Null becomes DBNull.Value and is stored as SQL NULL; a name may appear more than
            // once in the SQL, as $p0 does in User_RemoveUser.
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        private void Execute(string sql, params object[] values)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, values)) cmd.ExecuteNonQuery();
        }

        private string Scalar(string sql, params object[] values)
        {
            // Convert.ToString turns a null or DBNull result into "", so a missing row or a NULL
            // aggregate reads as empty.
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, values)) return Convert.ToString(cmd.ExecuteScalar());
        }

        private DataTable Query(string sql, params object[] values)
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, values))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                DataTable dt = new DataTable();
                // Load reads every row before the reader and connection are disposed.
                dt.Load(reader);
                return dt;
            }
        }

        public string[] User_GetUserList(UserLevelDef maxLevel)
        {
            // Compared as integers: a maxLevel whose value is 2 includes levels 0, 1 and 2.
            DataTable dt = Query("SELECT Name FROM Users WHERE Level <= $p0 ORDER BY Name", (int)maxLevel);
            string[] names = new string[dt.Rows.Count];
            for (int i = 0; i < names.Length; i++) names[i] = dt.Rows[i][0].ToString();
            return names;
        }

        /// <summary>
        /// 添加或修改用户
        /// </summary>
        public void User_UpdateUser(UserStruct user)
        {
            // Upsert on Name: a new name is inserted, an existing one gets its password and level
            // replaced; a null password is stored as "".
            Execute("INSERT INTO Users (Name, Password, Level) VALUES ($p0, $p1, $p2)" +
                " ON CONFLICT (Name) DO UPDATE SET Password = excluded.Password, Level = excluded.Level",
                user.Name, user.Password ?? "", (int)user.Level);
        }

        public void User_RemoveUser(string name)
        {
            // Both statements run in one command with $p0 reused, so the user's permits are
            // deleted along with the user.
            Execute("DELETE FROM Users WHERE Name = $p0; DELETE FROM Permits WHERE User = $p0", name);
        }

        /// <summary>
        /// 用户名和密码都对时返回该用户（不含密码），否则返回 null
        /// </summary>
        public UserStruct User_GetUser(string name, string pwd)
        {
            // Both name and password must match, so a wrong password and an unknown name both
            // return null; a null pwd is compared as "".
            DataTable dt = Query("SELECT Name, Level FROM Users WHERE Name = $p0 AND Password = $p1", name, pwd ?? "");
            if (dt.Rows.Count == 0) return null;
            return new UserStruct { Name = dt.Rows[0][0].ToString(), Level = (UserLevelDef)Convert.ToInt32(dt.Rows[0][1]) };
        }

        public UserPermitDef User_GetPermitLevel(string user, string item)
        {
            string flags = Scalar("SELECT Flags FROM Permits WHERE User = $p0 AND Item = $p1", user, item);
            // No row gives "" from Scalar, which maps to Forbidden; otherwise the stored integer
            // is cast to the enum.
            return string.IsNullOrEmpty(flags) ? UserPermitDef.Forbidden : (UserPermitDef)Convert.ToInt32(flags);
        }

        public void User_UpdatePermit(string user, string item, int permitFlag)
        {
            // Upsert on (User, Item): each pair keeps one flags value, replaced on later calls.
            Execute("INSERT INTO Permits (User, Item, Flags) VALUES ($p0, $p1, $p2)" +
                " ON CONFLICT (User, Item) DO UPDATE SET Flags = excluded.Flags", user, item, permitFlag);
        }

        /// <summary>
        /// 最后一次插入结果的时间，每次插入都会变；无结果时为 ""
        /// </summary>
        public string GetLastInsertDate()
        {
            return Scalar("SELECT MAX(InsertDate) FROM Results");
        }

        /// <summary>
        /// 最新结果的日期（name 非空时只看该化合物）；无结果时为 ""
        /// </summary>
        public string GetLastResultDate(string name)
        {
            // A name of "" or null makes $p0 = '' true, so every row counts.
            return Scalar("SELECT MAX(Time) FROM Results WHERE $p0 = '' OR Name = $p0", name ?? "");
        }

        /// <summary>
        /// from 至 to 之间的结果，从第 start 条起最多 count 条（name 非空时只取该化合物）
        /// </summary>
        public DataTable GetRecord(DateTime from, DateTime to, int start, int count, bool desc, string name)
        {
            // Both bounds are inclusive to the second. Id breaks ties among equal times and stays
            // ascending even when desc is set. With start 20 and count 10, rows 21 to 30 of the
            // ordered set are returned.
            return Query("SELECT Id, Time, InsertDate, Sample, Method, Channel, Name, PeakNo, RT, Area, RawCon, Unit FROM Results" +
                " WHERE Time >= $p0 AND Time <= $p1 AND ($p2 = '' OR Name = $p2)" +
                " ORDER BY Time" + (desc ? " DESC" : "") + ", Id LIMIT $p3 OFFSET $p4",
                from.ToString(TimeFormat), to.ToString(TimeFormat), name ?? "", count, start);
        }

        /// <summary>
        /// from 至 to 之间结果中出现过的化合物名称（第 0 列）
        /// </summary>
        public DataTable GetCompoundName(DateTime from, DateTime to)
        {
            // Uses the same inclusive text bounds as GetRecord; with no ORDER BY, the order of
            // names is whatever SQLite returns.
            return Query("SELECT DISTINCT Name FROM Results WHERE Time >= $p0 AND Time <= $p1",
                from.ToString(TimeFormat), to.ToString(TimeFormat));
        }
    }
}
