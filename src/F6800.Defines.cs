/*
 * Data shapes for an F6800 module, laid out for XmlSerializer: public fields become child elements
 * and fields marked XmlAttribute become attributes. F6800Data also records whether its value
 * changed since it was last checked.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

using PelteTor.DataDef;


namespace PelteTor.Modules
{
    public class F6800SysCfg : DBoardSysCfg 
    { 
        public string SignalName;
        public F6800IgnTemp IgnTemp;
        public MtdItem MtdIgnitor;
        public string AutoFlameName = "AutoFlameName";
        public string BindFIDName = "";
        public List<F6800IgnTemp> ExtIgnTempList = new List<F6800IgnTemp>();

        public List<F6800Data> DataList = new List<F6800Data>();
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();

        public List<MtdItem> MtdList = new List<MtdItem>();
    }

    public class F6800UsrCfg
    {
        public int IgnTryTimes = 4;
        public bool IgnAfterReady = true;
        public SignalCfg SignalCfg = new SignalCfg() { Unit = "pA" };
    }

    public class F6800Data
    {
        /// <summary>
        /// Starts false; deserializing through the dValue setter sets it when the loaded value is
        /// nonzero, for example 5 but not 0.
        /// </summary>
        private bool _isChanged = false;
        [XmlAttribute("Type")]
        public F6800.DataType Type;
        [XmlAttribute("Name")]
        public string Name;
        private double _dValue = 0;
        [XmlAttribute("dValue")]
        public double dValue
        {
            get { return _dValue; }
            set
            {
                // Assigning the current value leaves the flag as it is; doubles are compared
                // exactly, so any difference counts as a change.
                if (_dValue != value)
                {
                    _isChanged = true;
                    _dValue = value;
                }
            }
        }
        /// <summary>
        /// Reading clears the flag, so only the first read after a change returns true.
        /// </summary>
        public bool isChanged
        {
            get
            {
                var ret = _isChanged;
                _isChanged = false;
                return ret;
            }
        }
    }
    public class F6800IgnTemp
    {
        [XmlAttribute("Module")]
        public string Module;
        [XmlAttribute("Name")]
        public string Name;
        [XmlAttribute("Value")]
        public double Value;
        /// <summary>
        /// Stays 150 when the attribute is absent from the XML.
        /// </summary>
        [XmlAttribute("MinValue")]
        public double MinValue = 150;
    }


}
