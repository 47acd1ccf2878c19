/*
 * Keeps track of the logged-in user and answers permission checks for it, with the user and
 * permission data stored through Sqliter. The current user lives both in memory (_curUsr) and in
 * an XML user config file. LogIn and LogOut update both sides together under a lock on the loaded
 * config object. A low-priority background thread, started by Init, polls every 3 s. It logs the
 * user out after the configured idle time and copies any change in the file's current user back
 * into memory. Every change of user raises UserChanged. Init must run before login, logout or file
 * access, because those lock on the config it loads.
 */
using System;
using System.Xml.Serialization;
using System.Threading;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Common;
using System.Runtime.InteropServices;

namespace PelteTor
{
    namespace Modules
    {
        public class UserInterface
        {
            /// <summary>
            /// Lazily created by GetInstance with no locking, so the first call should come from a
            /// single thread.
            /// </summary>
            private static UserInterface mSelf = null;

            // 权限项目集合
            public static string[] PermitItems = new string[] { 
                                                                  "主界面", 
                                                                  "总览视图", 
                                                                  "仪器视图", 
                                                                  "方法信息", 
                                                                  "序列信息", 
                                                                  "诊断界面", 
                                                                  "谱图分析界面", 
                                                                  "运行设置", 
                                                                  "仪器参数",
                                                                  "处理方法"
                                                              };
            public UserInterfaceUsrCfg UsrCfg
            {
                get { return _usrCfg; }

                set { _usrCfg = value; }
            }
            /// <summary>
            /// Matches the Win32 LASTINPUTINFO layout: cbSize must hold the struct size before the
            /// call, and dwTime receives the tick count of the last keyboard or mouse input.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct LASTINPUTINFO
            {
                [MarshalAs(UnmanagedType.U4)]
                public Int32 cbSize;

                [MarshalAs(UnmanagedType.U4)]
                public UInt32 dwTime;
            }

            [DllImport("user32.dll")]//获取PC终端空闲时间
            public static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
            private UserInterfaceUsrCfg _usrCfg;
            private UserStruct _curUsr;

            /// <summary>
            /// Loop flag for TimerThread; setting it to false ends the loop at its next check,
            /// after up to a 3 s sleep.
            /// </summary>
            private bool bIsTimerRun = false;
            private Thread _timerThread;

            // 视图配置
            protected ViewState _viewcfg;

            private PelteTorLocalizer Localizer;

            /// <summary>
            /// Called with the new current user, which is null after a logout; the returned bool is
            /// ignored.
            /// </summary>
            public Func<Object, bool> UserChanged;
            public UserInterface()
            {
            }
            ~UserInterface()
            {
                bIsTimerRun = false;
            }
            /// <summary>
            /// Returns the shared instance; the public constructor can still create separate
            /// objects that do not share this state.
            /// </summary>
            public static UserInterface GetInstance()
            {
                if (mSelf == null) mSelf = new UserInterface();
                return mSelf;
            }
            /// <summary>
            /// Order matters. The config must be loaded first because SaveCurrentUserToXml locks on
            /// it. The empty user is written before the thread starts, so the first poll sees
            /// nobody logged in. Always returns true.
            /// </summary>
            public bool Init()
            {
                _usrCfg = mConfig.XmlRead<UserInterfaceUsrCfg>(mConfig.GetRootPath() + @"/UsrCfg/UserInterfaceUsrCfg.xml", true);
                SaveCurrentUserToXml(new UserStruct());
                bIsTimerRun = true;
                _timerThread = new Thread(TimerThread);
                _timerThread.Name = "UserInterface";
                _timerThread.IsBackground = true;
                _timerThread.Priority = ThreadPriority.Lowest;
                _timerThread.Start();

                string configFile = this.GetType().ToString();
                _viewcfg = mConfig.XmlRead<ViewState>(mConfig.GetRootPath() + "/SysCfg/Language/" + configFile + ".xml", false);

                Localizer = new PelteTorLocalizer(typeof(UserInterface).ToString(), PelteTorLocalizer.CurrentLanguage);
                // Replaces each entry of the static array in place with its localized text, so a
                // second Init would look up already translated strings.
                for (int i = 0; i < PermitItems.Length; ++i)
                {
                    PermitItems[i] = Localizer[PermitItems[i]];
                }
                return true;
            }
            public UserStruct GetCurrentUser()
            {
                return _curUsr;
            }
            /// <summary>
            /// 获取用户名称
            /// </summary>
            /// <param name="maxLevel"></param>
            public string[] GetUserList(UserLevelDef maxLevel = UserLevelDef.Expert)
            {
                try
                {
                    return Sqliter.GetInstance().User_GetUserList(maxLevel);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return null;
            }

            /// <summary>
            /// 更改用户信息
            /// </summary>
            /// <param name="usr"></param>
            public bool UpdateUser(UserStruct usr)
            {
                try
                {
                    // Ordinal, case-sensitive comparison, so only the exact name "Admin" is
                    // protected; the same rule applies in RemoveUser.
                    if (usr.Name == "Admin") return false;   // 不许改管理员
                    Sqliter.GetInstance().User_UpdateUser(usr);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return false;
            }

            /// <summary>
            /// 移除用户
            /// </summary>
            public bool RemoveUser(string name)
            {
                try
                {
                    if (name == "Admin") return false;  // 不许删管理员
                    Sqliter.GetInstance().User_RemoveUser(name);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return false;
            }
            public bool IsReadable(UserPermitItemDef def)
            {
                try
                {
                    UserPermitDef permit = GetCurrentUserPermit(def);
                    // Permissions are bit flags; any set Read bit passes, and an exception or a
                    // missing user yields false.
                    if ((permit & UserPermitDef.Read) > 0) return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return false;
            }
            public bool IsWriteable(UserPermitItemDef def)
            {
                try
                {
                    UserPermitDef permit = GetCurrentUserPermit(def);
                    if ((permit & UserPermitDef.Write) > 0) return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return false;
            }
            /// <summary>
            /// 获取当前用户权限
            /// </summary>
            /// <param name="def"></param>
            /// <returns></returns>
            public UserPermitDef GetCurrentUserPermit(UserPermitItemDef def)
            {
                try
                {
                    // The database item key is the enum member name, so the stored items must be
                    // named exactly like UserPermitItemDef members.
                    string item = def.ToString();
                    // With no user, or a user with an empty name, the answer is Forbidden without
                    // querying the database.
                    if (_curUsr == null || string.IsNullOrEmpty(_curUsr.Name))
                    {
                        Log.Info("当前无用户登录，如需操作需先登陆");
                        if (_curUsr == null || string.IsNullOrEmpty(_curUsr.Name))
                        {
                            return UserPermitDef.Forbidden;
                        }
                        else
                        {
                            Notify_UserChanged();
                        }
                    }
                    return Sqliter.GetInstance().User_GetPermitLevel(_curUsr.Name, item);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return UserPermitDef.Forbidden;
            }
            public UserPermitDef GetPermitLevel(string usr, string item)
            {
                try
                {
                    return Sqliter.GetInstance().User_GetPermitLevel(usr, item);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return UserPermitDef.Forbidden;
            }
            public void UpdatePermit(string name, string item, int permitFlag)
            {
                try
                {
                    Sqliter.GetInstance().User_UpdatePermit(name, item, permitFlag);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
            }
            /// <summary>
            /// 登录
            /// </summary>
            /// <param name="name"></param>
            /// <param name="pwd"></param>
            /// <returns></returns>
            public bool LogIn(string name, string pwd)
            {
                try
                {
                    // A null user, or one with an empty name, means the name and password did not
                    // match.
                    UserStruct usr = Sqliter.GetInstance().User_GetUser(name, pwd);
                    if (usr == null)
                    {
                        return false;
                    }
                    if (string.IsNullOrEmpty(usr.Name))
                    {
                        return false;
                    }
                    // 与定时线程的文件同步互斥, 内存和文件一起更新
                    lock (_usrCfg)
                    {
                        _curUsr = usr;
                        SaveCurrentUserToXml(_curUsr);
                    }
                    // Raised after the lock is released so handlers cannot block the timer
                    // thread's file sync.
                    Notify_UserChanged();
                    Log.Info(string.Format("<USER> Login:{0}", usr.Name));
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return false;
            }
            /// <summary>
            /// 登出
            /// </summary>
            public void LogOut()
            {
                try
                {
                    // LogOut also runs when nobody is logged in, still rewriting the file and
                    // raising UserChanged with null.
                    if (_curUsr != null && !string.IsNullOrEmpty(_curUsr.Name))
                    {
                        Log.Info(string.Format("<USER> Logout:{0}", _curUsr.Name));
                    }
                    lock (_usrCfg)
                    {
                        _curUsr = null;
                        // An empty UserStruct, not null, is written, so the file always holds a
                        // CurrentUser whose empty Name means logged out.
                        SaveCurrentUserToXml(new UserStruct());
                    }
                    Notify_UserChanged();
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
            }
            /// <summary>
            /// 保存当前用户信息
            /// </summary>
            /// <param name="user"></param>
            public void SaveCurrentUserToXml(UserStruct user)
            {
                try
                {
                    // Throws if Init has not loaded _usrCfg; the exception is only logged.
                    lock (_usrCfg)
                    {
                        // A null user is stored as an empty UserStruct, the same way LogOut
                        // records "nobody logged in".
                        if (user == null)
                        {
                            _usrCfg.CurrentUser = new UserStruct();
                        }
                        else
                        {
                            _usrCfg.CurrentUser = mConfig.Clone<UserStruct>(user);
                        }
                        mConfig.XmlWrite(mConfig.GetRootPath() + "/UsrCfg/UserInterfaceUsrCfg.xml", _usrCfg);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
            public UserStruct GetCurrentUserFromXml()
            {
                try
                {
                    lock (_usrCfg)
                    {
                        // Rereads the whole file on each call instead of using the in-memory
                        // config, so changes written by other sources are seen. An empty name, or
                        // any read error, gives null.
                        UserInterfaceUsrCfg usrCfg = mConfig.XmlRead<UserInterfaceUsrCfg>(mConfig.GetRootPath() + "/UsrCfg/UserInterfaceUsrCfg.xml", true);
                        if (string.IsNullOrEmpty(usrCfg.CurrentUser.Name))
                        {
                            return null;
                        }
                        return usrCfg.CurrentUser;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                return null;
            }
            private void Notify_UserChanged()
            {
                if (UserChanged != null)
                {
                    // Handlers run on the caller's thread: a UI call for LogIn and LogOut, or the
                    // background thread for timer-driven changes.
                    UserChanged(_curUsr);
                }
            }
            public long GetIdleTick()
            {
                LASTINPUTINFO lpInput = new LASTINPUTINFO();
                // The API rejects the call unless cbSize is set to the struct's size first.
                lpInput.cbSize = Marshal.SizeOf(lpInput);
                if (!GetLastInputInfo(ref lpInput))
                {
                    return 0;
                }
                // Both counters are read as unsigned 32-bit milliseconds, e.g. a current tick of
                // 500000 and a last input at 200000 gives 300000 ms idle.
                return (long)unchecked((uint)Environment.TickCount) - (long)lpInput.dwTime;
            }
            private void TimerThread()
            {
                while (bIsTimerRun)
                {
                    try
                    {
                        // A TimeLogout of 0 turns auto-logout off; otherwise it is in seconds,
                        // e.g. 300 logs out after 300000 ms without input.
                        if (_curUsr != null && _usrCfg.TimeLogout != 0)
                        {
                            if (GetIdleTick() > 1000 * _usrCfg.TimeLogout)
                            {
                                LogOut();
                            }
                        }
                        bool changed = false;
                        UserStruct user;
                        // 读文件到更新内存之间不许登入/登出插入
                        lock (_usrCfg)
                        {
                            // This nested lock on the same object is allowed because .NET monitors
                            // are reentrant for the owning thread.
                            user = GetCurrentUserFromXml();
                            if (user != null && _curUsr == null)
                            {
                                //当前状态为未登入,将要变成已登入
                                Log.Info(string.Format("<USER> Login:{0}", user.Name));
                                changed = true;
                            }
                            else if (user == null && _curUsr != null)
                            {
                                //当前状态为已登入,将要变成未登入
                                Log.Info(string.Format("<USER> Logout:{0}", _curUsr.Name));
                                changed = true;
                            }
                            else if (user != null && _curUsr != null && _curUsr.Name != user.Name)
                            {
                                //当前状态为已登入,且已切换到另一用户，将要变成已登入到另一个用户
                                Log.Info(string.Format("<USER> Changed:{0}-->{1}", _curUsr.Name, user.Name));
                                changed = true;
                            }

                            // Users are compared by Name only, so a changed record for the same
                            // name is not copied into memory.
                            if (changed)
                            {
                                _curUsr = user;
                            }
                        }
                        // The notification is raised outside the lock, like in LogIn, so a slow
                        // handler cannot hold up logins.
                        if (changed)
                        {
                            Notify_UserChanged();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                    }
                    // A 3 s poll period means idle logout and file-driven user changes can lag by
                    // up to that long.
                    Thread.Sleep(3000);
                }
            }
        }
    }
}
