/*
 * Declares the inlet configuration and runtime status types. Configuration classes are mostly name
 * strings: fields marked XmlAttribute serialize as attributes, and other public fields serialize
 * as child elements. SSLStatus, MInletStatus and EPCChanStatus share one change-tracking pattern.
 * Each tracked setter compares the new value with its private field and raises a private
 * _isChanged flag only on a real change. The matching getter returns that flag and resets it, so a
 * poller sees each batch of changes once. Plain auto-properties and public fields are never
 * tracked.
 */
using System.Xml.Serialization;
using PelteTor.DataDef;

namespace PelteTor.Modules.M6000;

/// <summary>
/// Only Name is marked XmlAttribute; the other string fields are written as child elements. Every
/// field defaults to an empty string rather than null.
/// </summary>
public class InletSysCfg
{
    [XmlAttribute("Name")]
    public string Name = "";
    public string OnOffName = "";
    public string PurgeFlowName = "";
    public string SplitFlowName = "";
    public string GasTypeName = "";
    public string TempName = "";
    public string InjectName = "";
    public SSLSysCfg SSLCfg = new();
}

/// <summary>
/// Defaults are fixed Chinese labels, and XmlSerializer overwrites them when matching data is
/// present.
/// </summary>
public class InletReminder
{
    public string Syringe { get; set; } = "进样针";
    public string Septum { get; set; } = "隔垫";
    public string Liner { get; set; } = "衬管";
}

/// <summary>
/// SplitModeName and SplitRatioName default to empty, while the remaining names start with Chinese
/// labels.
/// </summary>
public class SSLSysCfg
{
    [XmlAttribute("Name")]
    public string Name = "";
    public string SplitModeName = "";
    public string SplitRatioName = "";
    public string SplitFlowName = "分流流量";
    public string PurgeTimeName = "吹扫时间";
    public string PulsePresName = "脉冲压力";
    public string PulseTimeName = "脉冲时间";
}

/// <summary>
/// Only Name is an attribute. The first-stage fields (OnName, FlowName, TimeName) and second-stage
/// fields (SecOn, SecFlow, SecTime) serialize as elements.
/// </summary>
public class GasSaveCfg
{
    [XmlAttribute("Name")]
    public string Name = "载气节省";
    public string OnName = "开关状态";
    public string FlowName = "流量";
    public string TimeName = "时间";
    public string SecOn = "二阶开关";
    public string SecFlow = "二阶流量";
    public string SecTime = "二阶时间";
}

/// <summary>
/// Every field here is an XML attribute, unlike GasSaveCfg, whose names are mostly elements.
/// </summary>
public class GasCoolerCfg
{
    [XmlAttribute("Name")]
    public string Name = "冷却";
    [XmlAttribute("OnName")]
    public string OnName = "开关状态";
    [XmlAttribute("TempName")]
    public string TempName = "冷却温度";
}

public class SolventVentCfg
{
    [XmlAttribute("Name")]
    public string Name = "放空";
    [XmlAttribute("FlowName")]
    public string FlowName = "流量";
    [XmlAttribute("PresName")]
    public string PresName = "压力";
    [XmlAttribute("TimeName")]
    public string TimeName = "时间";
}

/// <summary>
/// Plain data with no change tracking: SetOn and IsOn are separate flags, so requested and reported
/// states can differ.
/// </summary>
public class GasSaveStatus
{
    public bool SetOn { get; set; }
    public bool IsOn { get; set; }
    public double Flow { get; set; }
    public double WaitTime { get; set; }
}

public class GasCoolerStatus
{
    public bool SetON { get; set; }
    /// <summary>
    /// Starts at 25.0 rather than zero.
    /// </summary>
    public double Temperature { get; set; } = 25.0;
}

public class SolventVentStatus
{
    public double Flow { get; set; }
    public double Pressure { get; set; }
    public double Time { get; set; }
}

/// <summary>
/// Change-tracked split-injection state. This flag is independent of MInletStatus's own flag, so a
/// change here does not show up in MInletStatus.IsChanged.
/// </summary>
public class SSLStatus
{
    /// <summary>
    /// Reading this resets the flag. For example, setting SplitRatio from 0 to 10 makes the first
    /// read return true and the next read return false. Two separate pollers would therefore each
    /// miss some of the changes.
    /// </summary>
    public bool IsChanged
    {
        get
        {
            bool ret = _isChanged;
            _isChanged = false;
            return ret;
        }
    }
    public double SplitRatio
    {
        get { return _splitRatio; }
        set
        {
            // Uses exact double equality, so writing the same value again leaves the flag as it
            // is. Any tiny difference, such as 10.0 versus 10.000001, counts as a change.
            if (_splitRatio != value)
            {
                _isChanged = true;
                _splitRatio = value;
            }
        }
    }
    public double SplitFlow
    {
        get { return _splitFlow; }
        set
        {
            if (_splitFlow != value)
            {
                _isChanged = true;
                _splitFlow = value;
            }
        }
    }

    /// <summary>
    /// Starts as true, so the first assignment that reports a change is setting it to false.
    /// </summary>
    public bool HasColumn
    {
        get
        {
            return _hasColumn;
        }
        set
        {
            if (_hasColumn != value)
            {
                _isChanged = true;
                _hasColumn = value;
            }
        }
    }
    /// <summary>
    /// Starts as false, so the initial default values are never reported as a change.
    /// </summary>
    bool _isChanged = false;
    bool _hasColumn = true;
    double _splitRatio = 0;
    double _splitFlow = 0;

}

/// <summary>
/// Extends the InletSysCfg names with an EPC name, a temperature-mode label and nested
/// sub-configurations. Each nested object is created eagerly, so it is non-null unless
/// deserialization replaces it.
/// </summary>
public class MInletSysCfg
{
    [XmlAttribute("InletName")]
    public string InletName = "";
    [XmlAttribute("EPCName")]
    public string EPCName = "";
    public string OnOffName = "";
    public string PurgeFlowName = "";
    public string SplitFlowName = "";
    public string GasTypeName = "";
    public string TempName = "";
    public string InjectName = "";
    public string TempMode = "温度模式";
    public SSLSysCfg SSLCfg = new();
    public GasSaveCfg GasSaver = new();
    public GasCoolerCfg GasCooler = new();
    public SolventVentCfg SolventVent = new();
    public InletReminder Reminder = new();
}

public class MInletUsrCfg
{
    /// <summary>
    /// Defaults to 3.0.
    /// </summary>
    public double RelatedTempOffset { get; set; } = 3.0;
}

/// <summary>
/// Runtime state of one inlet. IsOn, GasType, TotalFlow, PurgeFlow, ColPres and InjectMode are
/// change-tracked through one shared flag. Everything declared after them is untracked.
/// </summary>
public class MInletStatus
{
    public MtdValue MtdTemp { get; set; }
    public G6800 EPC { get; set; }
    public MInletSysCfg SysCfg { get; set; }
    public MInletUsrCfg UsrCfg { get; set; }
    /// <summary>
    /// Read-and-reset, like SSLStatus.IsChanged: a single true covers every tracked change made
    /// since the previous read.
    /// </summary>
    public bool IsChanged  // 同时求值，因此用两个变量
    {
        get
        {
            bool ret = _isChanged;
            _isChanged = false;
            return ret;
        }
    }
    public bool IsOn
    {
        get { return _isOn; }
        set
        {
            if (_isOn != value)
            {
                _isChanged = true;
                _isOn = value;
            }
        }
    }
    public GAS_TYPE GasType
    {
        get { return _gasType; }
        set
        {
            if (_gasType != value)
            {
                _isChanged = true;
                _gasType = value;
            }
        }
    }
    /// <summary>
    /// Exact comparison applies here as well. Assigning 12.5 twice in a row raises the flag only
    /// once.
    /// </summary>
    public double TotalFlow
    {
        get { return _totalFlow; }
        set
        {
            if (_totalFlow != value)
            {
                _isChanged = true;
                _totalFlow = value;
            }
        }
    }
    public double PurgeFlow
    {
        get { return _purgeFlow; }
        set
        {
            if (_purgeFlow != value)
            {
                _isChanged = true;
                _purgeFlow = value;
            }
        }
    }

    public double ColPres
    {
        get { return _colPres; }
        set
        {
            if (_colPres != value)
            {
                _isChanged = true;
                _colPres = value;
            }
        }
    }
    public INJECT_MODE InjectMode
    {
        get { return _injectMode; }
        set
        {
            if (_injectMode != value)
            {
                _isChanged = true;
                _injectMode = value;
            }
        }
    }
    //========================= above from Web EPC ==============
    public bool SetOn { get; set; } = false;
    /// <summary>
    /// These auto-properties, and SetOn above them, bypass _isChanged. Changing any of them,
    /// including TotalFlowSet, never makes IsChanged return true.
    /// </summary>
    public double TotalFlowSet { get; set; } = 0.0;
    public bool VI_Flow_Mode { get; set; } = false;
    public bool Forced_No_Purge { get; set; } = false;
    public bool PurgeON { get; set; } = false;
    public bool Solvent_Vent { get; set; } = false;
    public double SplitFlow { get; set; } = 0.0;
    public double PurgeTime { get; set; } = 0.0;
    public bool PulseON { get; set; } = false;
    public double PulsePres { get; set; } = 0.0;
    public double PulseTime { get; set; } = 0.0;
    public bool IsInjected { get; set; } = false;
    /// <summary>
    /// GasSaver and GasSaver2 are separate instances, so updating one does not affect the other.
    /// </summary>
    public GasSaveStatus GasSaver { get; set; } = new GasSaveStatus();
    public GasSaveStatus GasSaver2 { get; set; } = new GasSaveStatus();
    public GasCoolerStatus GasCooler { get; set; } = new GasCoolerStatus();
    public SolventVentStatus SolventVent { get; set; } = new SolventVentStatus();
    /// <summary>
    /// Defaults to RELATED.
    /// </summary>
    public INLET_TEMP_TYPE TempMode { get; set; } = INLET_TEMP_TYPE.RELATED;   // 匹配柱箱程序
    public INJECT_PCB_TYPE PCB_Inlet_Control_Mode = INJECT_PCB_TYPE.MFC6800;   // 匹配 G6800
    /// <summary>
    /// Holds its own change flag, which must be polled separately from this object's IsChanged.
    /// </summary>
    public SSLStatus SSLStat = new();                  // 需要与GC内类一致

    /// <summary>
    /// The backing fields start from values that are never reported as a change: off, NO_GAS, zero
    /// flows and pressure, and NORMAL inject mode.
    /// </summary>
    bool _isChanged = false;
    bool _isOn = false;
    GAS_TYPE _gasType = GAS_TYPE.NO_GAS;
    double _totalFlow = 0.0;
    double _purgeFlow = 0.0;
    double _colPres = 0.0;
    INJECT_MODE _injectMode = INJECT_MODE.NORMAL;
}

/// <summary>
/// TempOn defaults one degree above TempOff, 12.0 against 11.0.
/// </summary>
public class EPCCoolerUsrCfg
{
    public string FanName { get; set; } = "Ctl24_7";
    public double TempOn { get; set; } = 12.0;
    public double TempOff { get; set; } = 11.0;
}

public class EPCChanSysCfg
{
    [XmlAttribute("Id")]
    public int Id;
    [XmlAttribute("Ignored")]
    public bool Ignored;
    [XmlAttribute("Name")]
    public string Name;
}

/// <summary>
/// The XML attribute names are lowercase for the first five fields. MaxUpTime and MaxDownTime are
/// in seconds, and MaxDownTime defaults to -1.0, unlike MaxUpTime's 1800.0.
/// </summary>
public class EPCChanUsrCfg
{
    [XmlAttribute("id")]
    public int id;
    [XmlAttribute("max")]
    public double max;
    [XmlAttribute("min")]
    public double min;
    [XmlAttribute("autoWarning")]
    public bool autoWarning;
    [XmlAttribute("DisplayAbsPress")]
    public bool DisplayAbsPress;
    [XmlAttribute("MaxUpValue")]
    public double MaxUpValue = 1000.0;
    [XmlAttribute("MaxUpTime")]
    public double MaxUpTime = 1800.0;       // 秒
    [XmlAttribute("MaxDownTime")]
    public double MaxDownTime = -1.0;       // 秒
}

/// <summary>
/// Zero-point state for a channel. Every field is an attribute, and they default to false and 0.0.
/// </summary>
public class EPCChanZero
{
    [XmlAttribute("Finished")]
    public bool Finished = false;
    [XmlAttribute("ReCalib")]
    public bool ReCalib = false;
    [XmlAttribute("DefVolt")]
    public double DefVolt = 0.0;
    [XmlAttribute("CurVolt")]
    public double CurVolt = 0.0;
    [XmlAttribute("Offset")]
    public double Offset = 0.0;
}

/// <summary>
/// Status of one EPC channel. Unlike the other classes, its change flag also has a public setter:
/// writing false discards pending changes, and writing true forces a report.
/// </summary>
public class EPCChanStatus
{
    public bool isChanged
    {
        get
        {
            bool ret = _isChanged;
            _isChanged = false;
            return ret;
        }
        set
        {
            _isChanged = value;
        }
    }

    /// <summary>
    /// DutySet, OnSet, GasType, DataType and ClearError are plain fields, so writing them never
    /// raises isChanged.
    /// </summary>
    public int DutySet;
    public bool OnSet;
    public string Name { get; set; }
    public EPCChanZero Zero { get; set; } = new EPCChanZero();
    public GAS_TYPE GasType;
    public EPC_DATA_TYPE DataType;
    public bool ClearError;

    public int DutyAct
    {
        get { return _duty; }
        set
        {
            if (_duty != value)         // 两者不相等时才赋值
            {
                _isChanged = true;
                _duty = value;          // 该变量是与联机有关变量
            }
        }
    }

    public double Volt
    {
        get { return _volt; }
        set
        {
            if (_volt != value)         // 两者不相等时才赋值
            {
                _isChanged = true;
                _volt = value;          // 该变量是与联机有关变量
            }
        }
    }

    /// <summary>
    /// Tracks a raw uint fault word. A change in any bit raises the flag.
    /// </summary>
    public uint Fault                    // 同时求值，因此用两个变量
    {
        get { return _fault; }
        set
        {
            if (_fault != value)
            {
                _isChanged = true;
                _fault = value;
            }
        }
    }

    /// <summary>
    /// DataType selects the backing store for both reading and writing. For example, with DataType
    /// PRESSURE, setting Actual to 5 writes _presAct and raises the flag. If DataType is later
    /// changed to another value, Actual returns _flowAct, which is still 0.0. Changing DataType
    /// moves no values between the two stores.
    /// </summary>
    public double Actual
    {
        get
        {
            if (DataType == EPC_DATA_TYPE.PRESSURE)
            {
                return _presAct;
            }
            return _flowAct;
        }
        set
        {
            if (DataType == EPC_DATA_TYPE.PRESSURE)
            {
                if (_presAct != value)
                {
                    _presAct = value;
                    isChanged = true;
                }
            }
            else if (_flowAct != value)         // 两者不相等时才赋值
            {
                _flowAct = value;
                isChanged = true;
            }
        }
    }

    public double Setting       // 只会取值，只会更新不会联动更新，所以不用设置控制器级别的 isChanged
    {               
        get
        {
            if (DataType == EPC_DATA_TYPE.PRESSURE)
            {
                return _presSet;
            }
            return _flowSet;
        }
        // Always writes the field that matches DataType, even when the value is unchanged.
        set
        {
            if (DataType == EPC_DATA_TYPE.PRESSURE)
            {
                _presSet = value;
            }
            else 
            {
                _flowSet = value;
            }
        }
    }

    /// <summary>
    /// Defaults depend on DataType: 1050.0 in pressure mode and 2000.0 otherwise.
    /// </summary>
    public double Max           // 只会取值，只会更新不会联动更新，所以不用设置控制器级别的 isChanged
    {
        get
        {
            if (DataType == EPC_DATA_TYPE.PRESSURE)
            {
                return _presMax;
            }
            return _flowMax;
        }
        set
        {
            if (DataType == EPC_DATA_TYPE.PRESSURE)
            {
                _presMax = value;
            }
            else 
            {
                _flowMax = value;       
            }
        }
    }

    public bool OnAct
    {
        get { return _onAct; }
        set
        {
            if (_onAct != value)
            {
                _isChanged = true;
                _onAct = value;
            }
        }
    }

    public bool IsReady
    {
        get { return _isReady; }
        set
        {
            if (_isReady != value)
            {
                _isChanged = true;
                _isReady = value;
            }
        }
    }

    public bool IsShutdown
    {
        get { return _isShutdown; }
        set
        {
            if (_isShutdown != value)
            {
                _isChanged = true;
                _isShutdown = value;
            }
        }
    }

    public bool IsTimeOut
    {
        get { return _isTimeout; }
        set
        {
            if (_isTimeout != value)
            {
                _isChanged = true;
                _isTimeout = value;
            }
        }
    }

    public bool ForceControl { get; set; }
    public int NotReadyCount { get; set; }
    public int ActorIndex { get; set; }   // Controller Channel ==> default start from 1, but channel Id is 1 (0 type index)
    public int SensorIndex { get; set; }  // Module Channel ==> must start from 1
    /// <summary>
    /// True only while ActorIndex is below 15. For example, 14 gives true and 15 gives false, and
    /// the default of 0 gives true.
    /// </summary>
    public bool Controllable { get { return ActorIndex < 15; } } //8(H PB) + 7(4+3 fans) = 15
    double _presMax = 1050.0;
    double _flowMax = 2000.0;
    bool _isChanged = false;
    int _duty = 0;
    double _volt = 0.0;
    uint _fault = 0;
    double _presAct = 0.0;
    double _presSet = 0.0;
    double _flowAct = 0.0;
    double _flowSet = 0.0;
    bool _onAct = false;
    bool _isReady = false;
    bool _isShutdown = false;
    bool _isTimeout = false;
}

/// <summary>
/// Plain per-module data with no change tracking.
/// </summary>
public class ModuleData
{
    public bool isExist;
    public uint tempVolt;
    public double tempC;
    public int ModuleType;
}
