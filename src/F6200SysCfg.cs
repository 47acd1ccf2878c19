using System.Collections.Generic;
using System.Xml.Serialization;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// F6200数据定义
    /// </summary>
    public class F6200Data
    {
        /// <summary>
        /// 内部使用，判断是否被更新过
        /// </summary>
        private bool _isChanged = false;

        /// <summary>
        /// 数据值
        /// </summary>
        private double _dValue;

        /// <summary>
        /// 数据类型
        /// </summary>
        [XmlAttribute("Type")]
        public F6200.DataType Type;

        /// <summary>
        /// 用于查找数据的名称
        /// </summary>
        [XmlAttribute("Name")]
        public string Name;

        /// <summary>
        /// 数据赋值时被自动识别
        /// </summary>
        [XmlAttribute("dValue")]
        public double dValue
        {
            get
            {
                return _dValue;
            }
            set
            {
                // Setting the same value does not mark the data as changed, so the flag records
                // real changes only.
                if (_dValue != value)
                {
                    _isChanged = true;
                    _dValue = value;
                }
            }
        }

        /// <summary>
        /// 获取当前值是否是最新的
        /// </summary>
        public bool isChanged
        {
            // Reading clears the flag, so only the first reader after a change sees true. Two
            // consumers would each miss changes the other one took.
            get { var flag = _isChanged; _isChanged = false; return flag; }
        }
    }

    /// <summary>
    /// F6200额外点火器温度
    /// </summary>
    public class F6200IgnTemp
    {
        /// <summary>
        /// 模块名称
        /// </summary>
        [XmlAttribute("Module")]
        public string Module;

        /// <summary>
        /// 点火器名称
        /// </summary>
        [XmlAttribute("Name")]
        public string Name;

        /// <summary>
        /// 当前值
        /// </summary>
        [XmlAttribute("Value")]
        public double Value;

        /// <summary>
        /// 最低值
        /// </summary>
        [XmlAttribute("MinValue")]
        public double MinValue = 150;
    }

    /// <summary>
    /// F6200系统配置
    /// </summary>
    public class F6200SysCfg : DBoardSysCfg
    {
        /// <summary>
        /// 信号名称
        /// </summary>
        public string SignalName;

        /// <summary>
        /// 自动点火名称
        /// </summary>
        public string AutoFlameName = "AutoFlameName";

        /// <summary>
        /// 点火器主温度
        /// </summary>
        public F6200IgnTemp IgnTemp;

        /// <summary>
        /// 额外点火器温度
        /// </summary>
        public List<F6200IgnTemp> ExtIgnTempList = new List<F6200IgnTemp>();

        /// <summary>
        /// 额外F6200数据点
        /// </summary>
        public List<F6200Data> DataList = new List<F6200Data>();

        /// <summary>
        /// 绑定的FID名称
        /// </summary>
        public string BindFIDName = "";

        /// <summary>
        /// 点火器质量流量计名称
        /// </summary>
        public MtdItem MtdIgnitor;

        /// <summary>
        /// 通用命令
        /// </summary>
        public List<ClientCmd> CmdList = new List<ClientCmd>();

        /// <summary>
        /// 上电之后的初始化命令
        /// </summary>
        public List<ClientCmd> InitCmds = new List<ClientCmd>();

        /// <summary>
        /// 质量流量计
        /// </summary>
        public List<MtdItem> MtdList = new List<MtdItem>();
    }
}
