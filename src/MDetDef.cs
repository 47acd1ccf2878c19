/*
 * Declares status and error enums for the FID, NPD, ECD and TCD detectors. Each family has a flame
 * or state enum, or both, along with bit masks. Most members carry a System.ComponentModel
 * Description attribute that holds a Chinese label. Error and status values are single bits within
 * one byte, so a raw byte can be tested with a bitwise AND against each member.
 */
using System.ComponentModel;

namespace PelteTor.Modules
{
    public enum FIDFlameStatus
    {
        [Description("未点火")]
        OFF = 0,
        [Description("已点火")]
        ON = 1,
        [Description("正在点火")]
        TRY = 2,
        [Description("点火失败")]
        FAIL = 3
    };

    /// <summary>
    /// Each member occupies a distinct bit from 0x01 to 0x80, so all eight fit in one byte.
    /// </summary>
    public enum FIDErrorBit
    {
        [Description("ADC偏移电压低")]
        ADCOffsetLow = 0x01,
        [Description("ADC偏移电压高")]
        ADCOffsetHigh = 0x02,
        [Description("ADC偏移电压超限")]
        ADCOffsetOver = 0x04,
        [Description("点火电压低")]
        IgnitorVLow = 0x08,
        [Description("点火电压高")]
        IgnitorVHigh = 0x10,
        [Description("点火电流低")]
        IgnitorILow = 0x20,
        [Description("高压信号故障")]
        HighV = 0x40,
        [Description("ADC参考电压故障")]
        ADCRefV = 0x80
    };

    /// <summary>
    /// Bits 0x08, 0x10, 0x20 and 0x80 have no member, and SYNC_LOST uses 0x40.
    /// </summary>
    public enum FIDStatusBit
    {
        HighV_ON = 0x01,
        CALIB_MODE = 0x02,
        IGN_ON = 0x04,
        SYNC_LOST = 0x40
    };

    /// <summary>
    /// Uses the same numbers as FIDFlameStatus, so a value cast between the two keeps its meaning.
    /// </summary>
    public enum NPDFlameStatus
    {
        [Description("未点火")]
        OFF = 0,
        [Description("已点火")]
        ON = 1,
        [Description("正在点火")]
        TRY = 2,
        [Description("点火失败")]
        FAIL = 3
    };

    /// <summary>
    /// Bit for bit, the members match FIDErrorBit in both name and value.
    /// </summary>
    public enum NPDErrorBit
    {
        [Description("ADC偏移电压低")]
        ADCOffsetLow = 0x01,
        [Description("ADC偏移电压高")]
        ADCOffsetHigh = 0x02,
        [Description("ADC偏移电压超限")]
        ADCOffsetOver = 0x04,
        [Description("点火电压低")]
        IgnitorVLow = 0x08,
        [Description("点火电压高")]
        IgnitorVHigh = 0x10,
        [Description("点火电流低")]
        IgnitorILow = 0x20,
        [Description("高压信号故障")]
        HighV = 0x40,
        [Description("ADC参考电压故障")]
        ADCRefV = 0x80
    };

    public enum NPDStatusBit
    {
        HighV_ON = 0x01,
        CALIB_MODE = 0x02,
        IGN_ON = 0x04,
        SYNC_LOST = 0x40
    };

    /// <summary>
    /// Members have no Description attributes. The bit layout matches FIDErrorBit except that 0x40
    /// is PulseV here.
    /// </summary>
    public enum ECDErrorBit
    {
        ADCOffsetLow = 0x01,
        ADCOffsetHigh = 0x02,
        ADCOffsetOver = 0x04,
        IgnitorVLow = 0x08,
        IgnitorVHigh = 0x10,
        IgnitorILow = 0x20,
        PulseV = 0x40,
        ADCRefV = 0x80
    };

    /// <summary>
    /// Bit 0x04 names an argon gas type here, whereas the FID and NPD status enums use that bit for
    /// IGN_ON.
    /// </summary>
    public enum ECDStatusBit
    {
        PULSEV_ON = 0x01,
        CALIB_MODE_BIT = 0x02,
        GAS_TYPE_Ar = 0x04,
        SYNC_LOST = 0x40
    };

    public enum TCDErrorBit
    {
        [Description("电路板ADC偏移电压低")]
        ADCOffsetLow = 0x01,
        [Description("电路板ADC偏移电压高")]
        ADCOffsetHigh = 0x02,
        [Description("电路板桥电压故障")]
        BridgeV = 0x04,
        [Description("切换阀短路")]
        ValveShort = 0x08,
        [Description("切换阀断路")]
        ValveOpen = 0x10,
        [Description("热丝断路")]
        FilaOpen = 0x20,
        [Description("热丝短路")]
        FilaShort = 0x40,
        [Description("电路板ADC参考电压故障")]
        ADCRefV = 0x80
    };

    /// <summary>
    /// SYNC_LOST is the only member without a Description. It uses 0x40, as in the other detector
    /// status enums.
    /// </summary>
    public enum TCDStatusBit
    {
        [Description("热丝打开")]
        FILA_ON = 0x01,
        [Description("ArN2气体")]
        ARN2_GAS = 0x02,
        [Description("信号反向")]
        NEGATIVE_SIG = 0x04,
        SYNC_LOST = 0x40
    };

    /// <summary>
    /// Values start at 5 and run to 10.
    /// </summary>
    public enum TCDErrorItemID
    {
        ElectricBoardError = 5,
        FlowNotReady = 6,
        FlowReady = 7,
        TemperatureNotReady = 8,
        TemperatureReady = 9,
        /// <summary>
        /// The label contains a {0} composite-format placeholder that string.Format fills with one
        /// argument.
        /// </summary>
        [Description("参考流量值达到,等待稳定{0}min后开始启动")]
        FlowTimeNotEnough = 10
    };
}
