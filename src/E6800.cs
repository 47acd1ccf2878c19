/*
 * Defines the XML-serializable configuration types for an E6800 module. E6800Data holds a named
 * value that records whether it changed. E6800OnPres names the module, key and threshold value for
 * a power-on-present check. The system and user configs group data, commands, methods and
 * defaults.
 */
using System;
using System.Collections.Generic;
using PelteTor.Logger;
using PelteTor.DataDef;
using System.Xml.Serialization;
using PelteTor.Common;

namespace PelteTor.Modules
{
    public class E6800Data
    {
        private bool _isChanged = false;
        private double _dValue = 0;

        [XmlAttribute("Type")]
        public E6800.DataType Type;
        [XmlAttribute("Name")]
        public String Name;
        [XmlAttribute("dValue")]
        public double dValue
        {
            get { return _dValue; }
            set
            {
                // Assigning the same value leaves the flag unchanged. Setting 5 and then 5 again
                // flags only one change.
                if (_dValue != value)
                {
                    _isChanged = true;
                    _dValue = value;
                }
            }
        }
        /// <summary>
        /// Reading clears the flag, so a second read returns false until dValue is set to a
        /// different value.
        /// </summary>
        public bool isChanged
        {
            get
            {
                bool ret = _isChanged;
                _isChanged = false;
                return ret;
            }
        }
    }

    public class E6800OnPres
    {
        [XmlAttribute("Module")]    //监控的模块名称
        public String Module;
        [XmlAttribute("Name")]  //监控PowerOnPresent状态的key值
        public String Name;
        [XmlAttribute("Value")] //PowerOnPresent的判定值
        public double Value;
    }

    public class E6800SysCfg : DBoardSysCfg
    {
        public String SignalName;
        public E6800OnPres OnPres;
        public List<E6800Data> DataList = new List<E6800Data>();
        public ClientCmd TurnOnCmd = new ClientCmd();
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<MtdItem> MtdList = new List<MtdItem>();
    }
    /// <summary>
    /// Defaults apply whenever the user file leaves a field out.
    /// </summary>
    public class E6800UsrCfg
    {
        public bool CoefEnable = false;
        public int IgnTryTimes = 4;
        public double CoefThreshold = 1;
        public double CoefValue = 1000;
        public SignalCfg SignalCfg = new SignalCfg() { Unit = "Hz" };
    }
}
