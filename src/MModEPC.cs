/*
 * Declares G6800 EPC enums for configuration items, channels, flow-table slots, calibration types
 * and error codes. Description attributes attach labels to some members. Most numbering is
 * implicit, so a member's value is its position.
 */
using PelteTor.DataDef;
using System.Xml.Serialization;
using System.ComponentModel;

namespace PelteTor.Modules;

public enum G6800ConfigID{
    [Description("Auto Zero")]
    AutoZero = 0
};

public enum G6800ChanID
{
    Press0 = 0,
    Press1,
    Press2
}

/// <summary>
/// Values are implicit positions from 0 to 15, and the name suffixes are not indexes. For example,
/// ADLowT_3 is 2, ADLowT_9 is 3 and RefFlow is 15. Inserting a member shifts every later value.
/// </summary>
public enum G6800FlowTableID
{
    ADLowT_0,
    ADLowT_1,
    ADLowT_3,
    ADLowT_9,
    ADHighT_0,
    ADHighT_1,
    ADHighT_3,
    ADHighT_9,
    Reserved1,
    Reserved2,
    MaxFlow,
    Reserved3,
    Reserved4,
    LowT,
    HighT,
    RefFlow
};

/// <summary>
/// Values run implicitly from NONE at 0 to VOLUME at 6, matching the trailing number comments.
/// </summary>
public enum G6800CalType
{
    [Description("无")]
    NONE,               //0
    [Description("折线")]
    POLYLINE,           //1
    [Description("压力标定")]
    PRESS_TCOMP,        //2
    [Description("流量标定")]
    FLOW_TCOMP,         //3
    [Description("吹扫流量标定")]
    PURGE,              //4
    [Description("气阻流量标定")]
    FRIT_FLOW,          //5
    [Description("体积")]
    VOLUME              //6
};

/// <summary>
/// Codes are explicit and spaced by tens or more, from ValveShort at 10 to TempOutRange at 90.
/// </summary>
public enum G6800ErrorID         // 必须和 C# write_v02_module_cmdrec_c.c 里的定义完全保持同步
{
    [Description("出现阀短路")]
    ValveShort = 10,
    [Description("因超压已停止工作,所有气路均关闭")]
    MaxUpValue = 30,
    [Description("长时间无法升到设定值,关闭当前气路")]
    MaxUpTime = 50,
    [Description("长时间无法降到设定值,关闭当前气路")]
    MaxDownTime = 70,
    [Description("设定超过最大值,请注意流量是否正常")]
    OverRange = 80,
    [Description("模块温度不在0~55℃范围内,关闭气路控制")]
    TempOutRange = 90
};
