/*
 * User levels, permission flags and permission items, a user record, and the user-interface config
 * that holds the logged-in user and the idle logout time.
 */
using System;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 用户级别：Admin 最高，GetUserList 默认只列到 Expert
    /// </summary>
    public enum UserLevelDef
    {
        /// <summary>
        /// Values rise with rank, so levels can be compared numerically: Admin (2) is above Expert
        /// (1).
        /// </summary>
        Operator = 0,
        Expert = 1,
        Admin = 2
    }

    /// <summary>
    /// As flags, Read | Write is 3 and grants both, while Forbidden (0) has no bits set.
    /// </summary>
    [Flags]
    public enum UserPermitDef
    {
        Forbidden = 0,
        Read = 1,
        Write = 2
    }

    /// <summary>
    /// 权限项目：名称即数据库中的权限键，与 UserInterface.PermitItems 一致
    /// </summary>
    public enum UserPermitItemDef
    {
        /// <summary>
        /// Because member names serve as the stored keys, renaming a member changes the key it maps
        /// to.
        /// </summary>
        主界面,
        总览视图,
        仪器视图,
        方法信息,
        序列信息,
        诊断界面,
        谱图分析界面,
        运行设置,
        仪器参数,
        处理方法
    }

    public class UserStruct
    {
        public string Name;
        public string Password;
        public UserLevelDef Level;
    }

    public class UserInterfaceUsrCfg
    {
        // 当前登录用户，各进程共用
        public UserStruct CurrentUser = new UserStruct();
        // 空闲多少秒后自动登出，0 不登出
        public int TimeLogout;
    }

    public class ViewState
    {
    }
}
