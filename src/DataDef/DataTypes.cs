/*
 * Shared data classes used by modules: data points, method values, error configuration and live
 * errors, client commands, version info, signal and config item descriptions, time-value series
 * and serial port settings. They expose public fields and parameterless constructors, which suits
 * XmlSerializer and the JSON helpers in mConfig. List fields are initialized in place, so a new
 * object, or one deserialized without that element, has an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 模块数据
    /// </summary>
    public class DataStruct
    {
        public string Name;
        public string Unit;
        public string Type;
        public double Value;
        public double Set;
        public double Min;
        public double Max;
        public DataState State;
    }

    /// <summary>
    /// 方法值: 名称 + 参数
    /// </summary>
    public class MtdValue
    {
        public class ParamValue
        {
            public string Name;
            public object Value;
        }

        public string Name;
        public double Time;
        public List<ParamValue> Params = new List<ParamValue>();
    }

    public class MtdValues
    {
    }

    /// <summary>
    /// 方法项 (方法编辑的描述)
    /// </summary>
    public class MtdItem
    {
    }

    /// <summary>
    /// 错误配置
    /// </summary>
    public class ErrorCfg
    {
        public uint ModuleId;
        public uint ErrorId;
        public string Desc;                                 // 格式化字符串
        public string Guid;                                 // 多语言键
        public ErrorType Type;
        public int Time;                                    // 存在时间(ms), 0 = 不超时
        public List<object> Params = new List<object>();
    }

    /// <summary>
    /// 当前错误
    /// </summary>
    public class ErrorStatus
    {
        public ErrorCfg Cfg;
        public DateTime Moment;
        /// <summary>
        /// NowTime is in milliseconds, the same unit as Cfg.Time, so the two can be compared
        /// directly.
        /// </summary>
        public int NowTime;                                 // ms
    }

    /// <summary>
    /// 显示中的错误
    /// </summary>
    public class ErrorShowStatus
    {
        public ErrorType Type;
        public string Desc;
    }

    public interface IErrorHandler
    {
    }

    /// <summary>
    /// 客户端命令: cmd 为格式化字符串, paramList 为其参数, waitTime(ms) 为 0 时不等应答
    /// </summary>
    public class ClientCmd
    {
        public string name;
        public string cmd;
        /// <summary>
        /// Each element is written as an &lt;int&gt;, &lt;double&gt; or &lt;string&gt; item, so the
        /// element name keeps the value's type across XML round trips. An element of any other type
        /// makes XmlSerializer fail.
        /// </summary>
        [XmlArrayItem("int", typeof(int)), XmlArrayItem("double", typeof(double)), XmlArrayItem("string", typeof(string))]
        public List<object> paramList = new List<object>();
        public int waitTime;
    }

    public class VersionInfo
    {
        public string Name;
        public string MainVersion;
        public string Date;
        public List<VerDependency> Dependencies = new List<VerDependency>();
    }

    public class VerDependency
    {
        public string Name;
        public string MinVersion;
    }

    /// <summary>
    /// 信号配置
    /// </summary>
    public class SignalCfg
    {
        /// <summary>
        /// New signals default to enabled and drawn in "#FF0000".
        /// </summary>
        public bool Enable = true;
        public string SignalColor = "#FF0000";
        public SignalType Type;
        public string Unit;
        public string XUnit;
    }

    public class RespMsg
    {
        public bool Result;
        public string Info;
    }

    /// <summary>
    /// 配置项
    /// </summary>
    public class ConfigItem
    {
        public string Name;
        public string Title;
        public string Value;
        public string Unit;
        public ConfigComponentType Type;
        public string Default;

        /// <summary>
        /// This parameterless constructor is required by XmlSerializer and Activator.CreateInstance
        /// because the class also declares a constructor with arguments.
        /// </summary>
        public ConfigItem()
        {
        }

        public ConfigItem(string name, string title, string value, string unit, ConfigComponentType type, string def)
        {
            Name = name;
            Title = title;
            Value = value;
            Unit = unit;
            Type = type;
            Default = def;
        }
    }

    public class ConfigPage
    {
        public string Name;
    }

    public interface IConfigable
    {
        /// <summary>
        /// SetConfigItem reports acceptance through RespMsg.Result, with Info giving the
        /// explanation text.
        /// </summary>
        List<ConfigItem> GetConfigItems();
        RespMsg SetConfigItem(ConfigItem item);
    }

    public class DateValue
    {
        public double Time;
        public double Value;

        /// <summary>
        /// Kept for serialization alongside the two-argument constructor.
        /// </summary>
        public DateValue()
        {
        }

        public DateValue(double time, double value)
        {
            Time = time;
            Value = value;
        }
    }

    public class DateValues
    {
        public long CheckCode;
        public string Time;
        public string Unit;
        public List<DateValue> List = new List<DateValue>();
    }

    public class CompoundCfg
    {
        public string Name;
        public string Unit;
        /// <summary>
        /// Defaults to 1, so an entry without a configured factor leaves values unscaled.
        /// </summary>
        public double UnitFactor = 1;
    }

    public class UnitCfg
    {
        public string Name;
        public double defFactor = 1;
    }

    /// <summary>
    /// 串口配置
    /// </summary>
    public class ModbusComCfg
    {
        /// <summary>
        /// By default no port name is set and the baud rate is 9600.
        /// </summary>
        public string Port = "";
        public int Baudrate = 9600;
    }
}

namespace EngrFileOpClass
{
}
