/*
 * Configuration types for a P6800 board module: user settings for vacuum monitoring, per-item data
 * read from the project file as XML attributes with change tracking, error limits read from the
 * configuration file, and board-level system configuration that gathers data items, client
 * commands, startup commands and error settings into lists.
 */
using System.Collections.Generic;
using PelteTor.Common.CommonDef;
using PelteTor.DataDef;
using PelteTor.Delegates;
using static PelteTor.Common.ModuleTask.TaskScheduler;
using Message = PelteTor.Common.MessageCenter.AlarmMessage;

namespace PelteTor.Modules;

/// <summary>
/// user configuration
/// </summary>
public class P6800UsrCfg {
    /// <summary> true表示监控vacuum变化。false表示接收驱动器的数据上报 </summary>
    public bool EnableMonitor = true;
    /// <summary> vacuum控制器的 device </summary>
    public string EPCName = "";
    /// <summary> vacuum测量值的通道名称 </summary>
    public string EPCChanName = "";
    /// <summary> vacuum测量值监控的最小值. 小于此值时向驱动器发EPCCmdName。</summary>
    public double EPCMinValue = 15e3;
    /// <summary> vacuum控制器的名称</summary>
    public string CtrlName = "";
    /// <summary> vacuum控制器的控制IO名称 </summary>
    public string CtrlIOName = "";
    /// <summary> Signal通道参数 </summary>
    public SignalCfg SignalCfg = new() { Unit = "pA" };
}

/// <summary>
/// xx.proj 配置文件中的数据
/// </summary>
public class P6800Data {
    [System.Xml.Serialization.XmlAttribute(AttributeName = "Type")]
    public P6800.DataType Type; //测量值的类型

    [System.Xml.Serialization.XmlAttribute(AttributeName = "Name")]
    public string Name; //在Xml文件中的名称

    private bool _isChanged;
    private double _dValue;
    [System.Xml.Serialization.XmlAttribute(AttributeName = "dValue")]
    public double dValue {
        get => _dValue;
        // The change flag is raised only when the new value differs, so an XmlSerializer load that
        // assigns a nonzero value through this setter also marks the item as changed.
        set {
            // This is an exact comparison, and NaN never equals itself, so assigning NaN
            // repeatedly raises the flag every time.
            if (_dValue != value) {
                _isChanged = true;
                _dValue = value;
            }
        }
    }

    /// <summary>
    /// Reading clears the flag, so only the first read after a change returns true; for example,
    /// setting 0 to 5 gives true then false, and setting 5 again keeps it false.
    /// </summary>
    public bool isChanged {
        get {
            var ret = _isChanged;
            _isChanged = false;
            return ret;
        }
    }
}

/// <summary>
/// 配置文件中的错误控制。 随时间变化的限制
/// </summary>
public class P6800IgnTemp {
    [System.Xml.Serialization.XmlAttribute(AttributeName = "Module")]
    public string Module;
    [System.Xml.Serialization.XmlAttribute(AttributeName = "Name")]
    public string Name;

    [System.Xml.Serialization.XmlAttribute(AttributeName = "Value")]
    public double Value;
    [System.Xml.Serialization.XmlAttribute(AttributeName = "MinValue")]
    public double MinValue = 100;
}

/// <summary>
/// xx.sys 中的插件上的 cfg配置文件
/// </summary>
public class P6800SysCfg : DBoardSysCfg {
    /// <summary>
    /// 第一路 DAC名信号的名称。每个插件有两个DAC,同样的信号定义，一个用于STM，一个用于FineDac。
    /// </summary>
    public string SignalName;

    public List<P6800Data> DataList = new();
    public List<ClientCmd> CmdList = new();
    public List<ClientCmd> InitCmds = new(); //驱动器启动后的初始命令，含IO的CtrlBit。
    public List<ErrorCfg> ErrorList = new List<ErrorCfg>();

    public MtdItem MtdParam;
}
