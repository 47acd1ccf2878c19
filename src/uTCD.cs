/*
 * Holds configuration and runtime state as plain data objects. uTCDData and uGCTCDGas map their
 * members to XML attributes, P5000SysCfg extends DBoardSysCfg with command, error, method and data
 * lists, P5000UsrCfg carries user settings with defaults, and P5000Status keeps live values such
 * as valve states and timings. uTCDData records edits to State and dValue in a private flag that
 * one read of isChanged reports and clears. Each list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using PelteTor.DataDef;
using PelteTor.Common;

namespace PelteTor.Modules
{
    public class uTCDData
    {
        /// <summary>
        /// Set only by the State and dValue setters, and only when the new value differs, so
        /// changes to the public fields never raise it.
        /// </summary>
        private bool _isChanged;
        [XmlAttribute("State")]
        public ushort State { get { return _state; } set { if (_state != value) { _isChanged = true; _state = value; } } }
        ushort _state;
        [XmlAttribute("dValue")]
        public double dValue { get { return _dValue; } set { if (_dValue != value) { _isChanged = true; _dValue = value; } } }
        double _dValue;
        public bool isChanged
        {
            // Reading resets the flag, so after one edit the first read returns true and a second
            // read returns false; only one caller sees each change.
            get
            {
                bool tmp = _isChanged;
                _isChanged = false;
                return tmp;
            }
        }
        /// <summary>
        /// These defaults stay in place when the matching attribute is missing from the XML being
        /// read.
        /// </summary>
        [XmlAttribute("MinData")]
        public double MinData = 0;
        [XmlAttribute("MaxData")]
        public double MaxData = 10;
        [XmlAttribute("MinValue")]
        public double MinValue = 0;
        [XmlAttribute("MaxValue")]
        public double MaxValue = 10;
        [XmlAttribute("Type")]
        public P5000.DataType Type;

        [XmlAttribute("Name")]
        public string Name;
    }
    public class uGCTCDGas
    {
        [XmlAttribute("Module")]
        public string Module;
        [XmlAttribute("Name")]
        public string Name;
        [XmlAttribute("Value")]
        public double Value;
    }

    public class P5000SysCfg : DBoardSysCfg
    {
        public string SignalName;
        public MtdItem PolarityCmd, ZeroCmd, BackFlushCmd, LoopFlushCmd;
        public List<string> ValveNames = new List<string>();

        public MtdValue BeginMtd = new MtdValue();
        public P5000.DriveGas GasType = P5000.DriveGas.He;
        public List<uTCDData> DataList = new List<uTCDData>();
        public List<ClientCmd> CmdList = new List<ClientCmd>();
        public List<ClientCmd> InitCmds = new List<ClientCmd>();
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        public List<MtdItem> MtdList = new List<MtdItem>();
        public List<uGCTCDGas> TCDGases = new List<uGCTCDGas>();
    }

    public class P5000UsrCfg
    {
        public bool OpenLog;
        public double PresUnitOffset;
        public bool EnableValveTable = true;
        public bool AutoZero = true;
        public bool TcdAutoON = true;

        public List<P5000.ThresholdCfg> ThresholdList = new List<P5000.ThresholdCfg>();
        public double PresUnitCoef = 6890;
        public SignalCfg Signal = new SignalCfg();
        public uGC.mdcfg_t ModuleCfg { get; set; } = new uGC.mdcfg_t();
    }

    public class P5000Status
    {
        public bool ReadingConfig { get; set; } = true;
        public List<double> SetData = new List<double>();
        public bool NeedOn;

        public uGC.valveTab_t ValveTab { get; set; }
        /// <summary>
        /// 气源
        /// </summary>
        public List<IModule> GasSources = new List<IModule>();
        public Dictionary<string, string> Infos = new Dictionary<string, string>();
        /// <summary>
        /// NaN compares false with every number, so range checks on this value fail until a real
        /// time is assigned.
        /// </summary>
        public double BackFlushTime = double.NaN;
        public int LoopFlushTime = 500;
        public uGC.gcmeth_t GCMeth { get; set; } = new uGC.gcmeth_t();
        public List<bool> ValveStates = new List<bool>();
    }
}
