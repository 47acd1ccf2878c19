/*
 * Declares thermal-zone enums: zone state bits, command and response thermal status, board type
 * and initialization test error codes. Most members carry a Description label.
 */
using System.Xml.Serialization;
using PelteTor.DataDef;
using PelteTor.Common;
using PelteTor.Modules.M6000;
using System.ComponentModel;

namespace PelteTor.Modules
{
    /*
     *   THERMAL ZONES Status Bits
     */
    public enum uZoneStateBit
    {
        zone_OK = 0, 
        zone_NotPresent = 1, 
        zone_NoActuator = 2, 
        zone_Shorted = 4, 
        zone_NotCalibrated = 8,
        /// <summary>
        /// Combined values: 8|4|2 gives 14, and zone_NotInitialized is 1|2|4|8, giving 15. Error
        /// states therefore lie in the low four bits, and informational states use 16 through 128.
        /// </summary>
        zone_VShorted = (zone_NotCalibrated | zone_Shorted | zone_NoActuator), 
        zone_NotInitialized = (zone_NotPresent | zone_NoActuator | zone_Shorted | zone_NotCalibrated),
        //errors above, informationals below
        zone_Off = 16,
        zone_Shutdown = 32,
        zone_ThermStatus = 64,
        zone_NotReady = 128
    };

    /*
     * Command/Response Thermal Status Bits
     */
    public enum THERMSTATE
    {
        [Description("状态正常")]
        OK = 0,
        [Description("控制电流过高")]
        HIGH_HtrI = 0x1,
        [Description("电路板温度过高")]
        HIGH_TotalI = 0x2,
        /// <summary>
        /// RUNAWAY is 0x3, the OR of HIGH_HtrI and HIGH_TotalI, so a raw value of 3 also has both
        /// of those bits set.
        /// </summary>
        [Description("控制区失控超限")]
        RUNAWAY = 0x3,
        [Description("控制电压过低")]
        LOW_VOLTAGE = 0x4,
        [Description("控制区自动关闭")]
        SHUTDOWN = 0x8,
        [Description("控制区关闭状态")]
        DOWN = 0x10,
        [Description("控制区PUSH状态")]
        PUSH = 0x20
    };

    /// <summary>
    /// P5100T is 0 and M6000T is 1.
    /// </summary>
    public enum ThermPCBType
    {
        P5100T          //0
        ,M6000T          //1
    };

    /// <summary>
    /// Numerically identical to uZoneStateBit, member for member, including the combined values 14
    /// and 15.
    /// </summary>
    public enum THERMZONESTATE
    {
        [Description("正常")]
        OK = 0,
        [Description("无传感器")]
        NotPresent = 0x01,
        [Description("无执行器")]
        NoActuator = 0x02,
        [Description("短路")]
        Shorted = 0x04,
        [Description("未校准")]
        NotCalibrated = 0x08,
        [Description("电压短路")]
        VShorted = (NotCalibrated | Shorted | NoActuator),
        [Description("未初始化")]
        NotInitialized = (NotPresent | NoActuator | Shorted | NotCalibrated),
        [Description("关闭")]
        Off = 0x10,
        [Description("自动关闭")]
        Shutdown = 0x20,
        [Description("电路板故障")]
        ThermStatus = 0x40,
        [Description("未就绪")]
        NotReady = 0x80
    };

    // 初始化错误
    public enum THERMTESTERROR {
        /// <summary>
        /// Starts at 150, and each later member counts up by one, so LowVolts1 is 151 and
        /// Err_HighVolts is 158.
        /// </summary>
        [Description("控制区关闭失败")]
        NotDown = 150,
        [Description("控制区关闭时电压过低")]
        LowVolts1,
        [Description("电路板温度过高")]
        HighBoardI,
        [Description("控制区关闭时加热电流过高")]
        HighHeatI1,
        [Description("控制区使能后加热电流过高")]
        HighHeatI2,
        [Description("控制区加热电流对比值偏高")]
        HighHeatI3,
        [Description("控制区使能后电压过低")]
        LowVolts2,
        [Description("初始化完成后加热电流未到零点")]
        NotZeroI,
        [Description("控制区电压过高")]
        Err_HighVolts        
    };
}
