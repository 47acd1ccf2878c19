/*
 * Enumerations shared across modules: module, data and run states, error severity, gas types,
 * config control types, language, signal data kinds and pressure units. Several state enums carry
 * near-identical members from different naming schemes, such as Running and RUNNING in RUNState.
 * Each spelling is a separate value, and parsing by name is case-sensitive.
 */
using System.ComponentModel;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 模块状态 (各代模块使用的名称的并集)
    /// </summary>
    public enum ModuleState
    {
        NotInit,
        Ready,
        ERROR,
        INITED,
        Offline,
        Online,
        MODULE_NOT_EXIST,
        MODULE_IS_RUNNING,
        UNCONNECTED,
        RUNNING,
        BREAKDOWN,
        FULLY,
        None,
        Normal,
        NG,
        OK,
        STOP,
        IDLE,
        RUNING,
        NOT_INITIAL,
    }

    /// <summary>
    /// 数据状态
    /// </summary>
    public enum DataState
    {
        IdleUnknow,
        NOFOUND,
        MOVING,
        DATA_STATE_IDLE,
        DATA_STATE_READY,
        XERROR,
        CLOSED,
        GOOD,
        STAY_CHANGE,
        OUTLIMIT,
        Online,
        Normal,
        Error,
        Ignore,
        SetETV,
        SetRTV,
        End,
        SetNow,
    }

    /// <summary>
    /// 运行状态; 值按运行阶段递增 (取较大者为较后阶段), 指示灯状态在 Offline 与 UpgradingDown 之间
    /// </summary>
    public enum RUNState
    {
        /// <summary>
        /// Offline is 0, so a default RUNState is Offline. Because values rise with the stage,
        /// Math.Max of IDLE and Running gives Running.
        /// </summary>
        Offline,
        IDLE,
        INIT,
        ReadyAcquisition,
        Running,
        RUNNING,
        STAY,
        PAUSED,
        STOPPING,
        FINISH,
        UpgradingDown,
    }

    /// <summary>
    /// 错误等级, 按严重程度递增
    /// </summary>
    public enum ErrorType
    {
        /// <summary>
        /// NONE is 0 and is the default. The ascending order lets the most severe of several errors
        /// be picked by comparison; for example, the larger of Warning and Fault is Fault.
        /// </summary>
        NONE,
        Normal,
        Warning,
        SYMi_Warning,
        Error,
        Fault,
    }

    /// <summary>
    /// 气体类型, 顺序与 SEPC 的气体表一致
    /// </summary>
    public enum GAS_TYPE
    {
        /// <summary>
        /// The numbers are written out explicitly, so each gas keeps its index even if members are
        /// reordered.
        /// </summary>
        N2 = 0,
        H2 = 1,
        He = 2,
        ArMe = 3,
        O2 = 4,
        AIR = 5,
        Ar = 6,
    }

    /// <summary>
    /// 配置项的界面控件类型
    /// </summary>
    public enum ConfigComponentType
    {
        YesNo,
        Box,
        Edit,
        Number,
        NUMERICINPUT,
    }

    public enum LanguageDef
    {
        Chinese,
        English,
    }

    /// <summary>
    /// 信号数据类型 (按名称发送)
    /// </summary>
    public enum SignalType
    {
        DATA_DOUBLE,
        DATA_XY_DOUBLE,
        DATA_TABLE,
    }

    /// <summary>
    /// 压力显示单位
    /// </summary>
    public enum PresUnit
    {
        /// <summary>
        /// These Description texts are what EnumExtension.GetDescription and ParseFromDesc compare
        /// against, and UnitConverter.IsPresUnit relies on them too.
        /// </summary>
        [Description("kPa")]
        kPa,
        [Description("psi")]
        psi,
        [Description("bar")]
        bar,
    }
}
