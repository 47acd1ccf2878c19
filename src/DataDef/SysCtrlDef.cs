/*
 * Data types for the instrument's system control API (run status, user config, commands and run
 * replies), several placeholder types, and two helpers. EnumExtension maps enum values to and from
 * their [Description] text. UnitConverter converts pressures between kPa and a display unit using
 * a per-unit kPa factor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 系统运行状态 (仪器 Web API: SysCtrl/RunStatus)
    /// </summary>
    public class SysCtrlStatus
    {
        public RUNState RunState;
        public double NowTime;                              // 本次运行已进行的时间(s)
    }

    /// <summary>
    /// 系统用户配置 (SysCtrl/GetUsrCfg, SetUsrCfg)
    /// </summary>
    public class SysCtrlUsrCfg
    {
        public bool OpenLog;
    }

    /// <summary>
    /// 系统命令 (SysCtrl/RunCmd)
    /// </summary>
    public class SysCtrlCmd
    {
        public string Name;
        public string Value;
    }

    /// <summary>
    /// 运行命令的应答 (SysCtrl/Start, Stop)
    /// </summary>
    public class RunRespMsg : RespMsg
    {
    }

    public class DisplayMsg
    {
    }

    public class TableData
    {
    }

    public enum LoadStep
    {
        None,
        Init,
    }

    public enum InitResult
    {
        OK,
    }

    public enum DeviceState
    {
    }

    public delegate void SysStatNotify(SysCtrlStatus status, object obj);

    /// <summary>
    /// 枚举的描述 ([Description])
    /// </summary>
    public static class EnumExtension
    {
        public static string GetDescription(this Enum value)
        {
            // A value with no named member, such as a cast integer, has no matching field. In that
            // case its ToString text is returned.
            var field = value.GetType().GetField(value.ToString());
            var attr = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return attr == null ? value.ToString() : attr.Description;
        }

        public static T ParseFromDesc<T>(string desc) where T : struct, Enum
        {
            // Values are searched in declaration order and the first exact, case-sensitive match
            // wins. For PresUnit, "psi" yields psi and "PSI" throws.
            foreach (T item in Enum.GetValues(typeof(T)))
            {
                if (item.GetDescription() == desc)
                    return item;
            }
            throw new ArgumentException("Unknown description of " + typeof(T).Name + ": " + desc);
        }
    }

    /// <summary>
    /// 压力单位换算, 以 kPa 为中间单位
    /// </summary>
    public static class UnitConverter
    {
        /// <summary>
        /// Each entry is the number of kPa in one unit; for example, 1 psi is 6.894757 kPa.
        /// </summary>
        private static readonly Dictionary<PresUnit, double> _kPaPerUnit = new Dictionary<PresUnit, double>()
        {
            { PresUnit.kPa, 1 },
            { PresUnit.psi, 6.894757 },
            { PresUnit.bar, 100 },
        };

        public static bool IsPresUnit(string unit)
        {
            // True only for the exact texts "kPa", "psi" and "bar".
            return _kPaPerUnit.Keys.Any(a => a.GetDescription() == unit);
        }

        public static double ChangeDisplay2kPa(double value, PresUnit unit)
        {
            // For example, 2 bar gives 200 kPa. A PresUnit value outside the three listed members
            // throws KeyNotFoundException.
            return value * _kPaPerUnit[unit];
        }

        public static double ChangekPa2Display(double value, PresUnit unit)
        {
            // For example, 100 kPa shown in psi is 100 / 6.894757, about 14.5038.
            return value / _kPaPerUnit[unit];
        }
    }
}
