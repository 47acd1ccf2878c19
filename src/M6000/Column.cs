/*
 * Declares the data holders for a column in the M6000 module: configuration and calibration values
 * mapped to XML attributes, ramp settings and the workfile, live status and setpoint values, and
 * the display-name and user configuration. No methods are defined here. MColumnStatus bundles a
 * system config, a user config and a COLUMN_STATUS_STRUCT. That struct nests COLUMN_CONFIG_STRUCT
 * (which holds COLUMN_CALIB) and COLUMN_WKFILE_STRUCT (which holds RAMPTBL and RAMPS). Nested
 * objects are created by field initializers except Ramp_Setpt, Ramp_Info, SysCfg and UsrCfg, which
 * stay null until a caller assigns them.
 */
using System;
using System.Net.Sockets;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules.M6000
{
    #region structures
    #region COLUMN_CALIB_STRUCT

    /// <summary>
    /// Calibration results stored under a column's configuration; every member is a public field
    /// marked as an XML attribute, so XmlSerializer writes them all on the single Calib element.
    /// Until a calibration fills them, Date stays DateTime.MinValue and Mode the enum's zero value.
    /// </summary>
    public class COLUMN_CALIB
    {
        /// <summary>
        /// 标定后算出的柱长
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Calib_Length")]
        public double Calib_Length = 0;

        /// <summary>
        /// 标定后算出的柱内径
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Calib_Diam")]
        public double Calib_Diam = 0;

        /// <summary>
        /// 色谱柱标定时间
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Date")]
        public DateTime Date;

        /// <summary>
        /// 死时间
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Holdup_Time")]
        public double Holdup_Time = 0.0;

        /// <summary>
        /// 标定结束时色谱柱出口的流速
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Measured_Flow")]
        public double Measured_Flow = 0;

        /// <summary>
        /// 标定模式
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Mode")]
        public CALIB_MODE Mode;
    }
    #endregion

    #region RAMP_STRUCT
    /// <summary>
    /// These fields carry no XML attributes, so XmlSerializer would write them as child elements
    /// named after the fields.
    /// </summary>
    public class RAMP_SETPT
    {
        public double Head_Pressure = 0;

        public double Column_V_Flow = 0;

        public double Ramp_Flow_Scaling = 0;

        public double Ramp_Pres_Scaling = 0;
    }
    #endregion

    #region COLUMN_CONFIG_STRUCT

    /// <summary>
    /// Persisted column settings; most members are XML attributes with defaults, so a missing
    /// attribute keeps the initializer value (for example Max_Temperature stays 400 and Defined
    /// stays false).
    /// </summary>
    public class COLUMN_CONFIG_STRUCT
    {
        /// <summary>
        /// 是否定义色谱柱
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Defined")]
        public bool Defined { get; set; } = false;

        /// <summary>
        /// 色谱柱长
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Length")]
        public double Length { get; set; } = 0;

        /// <summary>
        /// 色谱柱三菲尔直径
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Diam")]
        public double Diam { get; set; } = 0;

        /// <summary>
        /// 液膜厚度
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Film_Thickness")]
        public double Film_Thickness { get; set; } = 0;

        /// <summary>
        /// 最大温度
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Max_Temperature")]
        public double Max_Temperature { get; set; } = 400;

        /// <summary>
        /// 色谱柱的标定系数
        /// </summary>
        public COLUMN_CALIB Calib { get; set; } = new COLUMN_CALIB();

        /// <summary>
        /// An enum written to XML by member name; with no initializer it defaults to the enum's
        /// zero value, as does Outlet.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Source")]
        public SOURCE_CONNECTION Source { get; set; }

        /// <summary>
        /// 色谱柱出口
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Outlet")]
        public OUTLET_CONNECTION Outlet { get; set; }

        /// <summary>
        /// 色谱柱真空补偿
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Vacuum_Comp")]
        public bool Vacuum_Comp { get; set; } = false;

        /// <summary>
        /// 出口压力校正
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Outlet_Pressure_Correction")]
        public bool Outlet_Pressure_Correction { get; set; } = false;

        /// <summary>
        /// 出口压力修正系数
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Outlet_Correction")]
        public double Outlet_Correction { get; set; } = 0;

        /// <summary>
        /// 色谱柱ID字符串
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("ID_String")]
        public string ID_String { get; set; } = "";


        /// <summary>
        /// Defaults to an empty string like ID_String, so readers get "" rather than null when the
        /// attribute is absent.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Description")]
        public string Description { get; set; } = "";
    }
    #endregion

    /// <summary>
    /// One rate, final value and final time; COLUMN_WKFILE_STRUCT holds a single instance rather
    /// than a collection.
    /// </summary>
    public class RAMPS
    {
        public double rate = 0;

        public double final_value = 0;

        public double final_time = 0;
    }
    public class RAMPTBL
    {
        /// <summary>
        /// Declared as long while the other time and value fields are double, so it holds only
        /// whole numbers; assigning from a double needs an explicit cast that drops the fraction.
        /// </summary>
        public long init_time = 0;

        public double init_value = 0;

        public double post_value = 0;

        /// <summary>
        /// No initializer, so it starts as the enum's zero value.
        /// </summary>
        public RAMP_TYPE ramp_type;
    }

    /// <summary>
    /// 色谱柱工作文件
    /// </summary>
    public class COLUMN_WKFILE_STRUCT
    {
        /// <summary>
        /// 控制模式
        /// </summary>
        public CONTROL_MODE Control_Mode;

        /// <summary>
        /// Created eagerly together with Ramp_Rate, so a new workfile can be filled without null
        /// checks.
        /// </summary>
        public RAMPTBL Ramp_Init_And_Post_Values = new RAMPTBL();

        public RAMPS Ramp_Rate = new RAMPS();
    }

    /// <summary>
    /// 色谱柱状态
    /// </summary>
    public class COLUMN_STATUS_STRUCT
    {
        /// <summary>
        /// 色谱柱配置
        /// </summary>
        public COLUMN_CONFIG_STRUCT Config = new COLUMN_CONFIG_STRUCT();

        public COLUMN_WKFILE_STRUCT Wkfile = new COLUMN_WKFILE_STRUCT();
        /// <summary>
        /// Unlike Config and Wkfile this has no initializer and is null in a new status object; a
        /// RAMP_SETPT must be assigned before its fields are written.
        /// </summary>
        public RAMP_SETPT Ramp_Setpt;

        /// <summary>
        /// 实际压力跃变
        /// </summary>
        public double Active_Pressure;

        /// <summary>
        /// 实际流量
        /// </summary>
        public double Active_Flow;

        public double Intermediate_Flow;

        /// <summary>
        /// 目标进样口压力
        /// </summary>
        public double Desired_Head_Pressure;

        /// <summary>
        /// 目标载气流量
        /// </summary>
        public double Desired_Column_Flow;

        public double Prev_Setpt;

        /// <summary>
        /// 实时参考压力
        /// </summary>
        public double Real_Ref_Pres;

        /// <summary>
        /// 实时参条流量
        /// </summary>
        public double Real_Ref_Flow;

        /// <summary>
        /// 参考出口压力 
        /// </summary>
        public double Ref_Po;

        /// <summary>
        /// Both scaling factors start at 1, so multiplying by them leaves a value unchanged until
        /// they are set.
        /// </summary>
        public double Vel_IU_Scaling = 1;

        public double IU_Scaling = 1;

        /// <summary>
        /// 最高箱体温度
        /// </summary>
        public double Max_Oven_Temp;

        public bool Periodic_Update_Request;

        /// <summary>
        /// 当前进样口压力
        /// </summary>
        public double Current_Head_Pressure;

        /// <summary>
        /// 当前气体流量
        /// </summary>
        public double Current_V_Flow;

        /// <summary>
        /// 温压经修正后的当前进样口压力
        /// </summary>
        public double NTP_Adjusted_Current_Pressure;

        /// <summary>
        /// 温压校正后的气体流量
        /// </summary>
        public double NTP_Adjusted_Current_Flow;

        /// <summary>
        /// Starts at 320 while the other numeric status fields start at zero.
        /// </summary>
        public double Dcm2_Per_IU = 320;

        /// <summary>
        /// 气体类型
        /// </summary>
        public GAS_TYPE Gas_Type;

        public double C1;

        public double C2;

        public double C3;

        public double C4;

        /// <summary>
        /// 自己在从站中的位置
        /// </summary>
        public byte Position;

        /// <summary>
        /// 大气压补偿
        /// </summary>
        public bool Atm_Pres_Comp_Enabled;

        /// <summary>
        /// Typed as object and null by default, so readers must check for null and cast to the
        /// concrete type they expect.
        /// </summary>
        public object Ramp_Info;

        /// <summary>
        /// Setpoints and actuals come in parallel sets for pressure, flow and Uavg, each with an
        /// NTP_ variant; nothing here links a variant to its counterpart, so each must be written
        /// on its own.
        /// </summary>
        public double NTP_Pres_Setpt;

        public double NTP_Flow_Setpt;

        public double NTP_Uavg_Setpt;

        public double Pres_Setpt;

        public double Flow_Setpt;

        public double Uavg_Setpt;

        public double NTP_Pres_Actual;

        public double NTP_Flow_Actual;

        public double NTP_Uavg_Actual;

        public double Pres_Actual;

        public double Flow_Actual;

        public double Uavg_Actual;
    };


    #endregion


    #region System config
    /// <summary>
    /// Display labels for single column parameters; only ColMaxTempName, ColMode and ColDescription
    /// have non-empty defaults, and the other names stay "" until configured.
    /// </summary>
    public class MColInfoSysCfg
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name = "";

        //单项色谱柱参数配置
        public string ColLengthName = "";
        public string ColDiameterName = "";
        public string ColThickName = "";
        public string ColInletName = "";
        public string ColOutletModeName = "";
        public string ColOutletPresName = "";
        public string ColMaxTempName = "最高温度";

        //这俩项是ID列显示的
        public string ColMode = "型号";

        public string ColDescription = "描述";
    }
    /// <summary>
    /// Label set for a column; ColInfo is created eagerly, so its label defaults are available even
    /// when the XML omits it.
    /// </summary>
    public class MColumnSysCfg
    {
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name = "";

        //单项色谱柱参数配置
        public string ColModeName = "";
        public string ColFlowName = "";
        public string ColPresName = "";

        public MColInfoSysCfg ColInfo = new MColInfoSysCfg();
    }
    #endregion

    #region user config

    /// <summary>
    /// The chosen source and outlet are kept as strings here, apart from the enum Source and Outlet
    /// in COLUMN_CONFIG_STRUCT; no conversion between them happens in these types.
    /// </summary>
    public class MColumnUsrCfg
    {
       public string SourceName { get; set; } = "";
        public string OutletName { get; set; } = "";
    }
    #endregion

    #region status

    /// <summary>
    /// Only Status is created by default; SysCfg and UsrCfg stay null until assigned, so code
    /// reading them must assign or check them first.
    /// </summary>
    public class MColumnStatus
    {
        public MColumnSysCfg SysCfg { get; set; }
        public MColumnUsrCfg UsrCfg { get; set; }
        public COLUMN_STATUS_STRUCT Status { get; set; } = new COLUMN_STATUS_STRUCT();
    }
    #endregion
}
