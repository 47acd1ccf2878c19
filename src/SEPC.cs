/*
 * Controls a gas pressure and flow unit over a text command link. The setters turn a module and
 * channel request into a formatted command for SendData. PeriodSend sends rounds of status
 * queries, and the do* handlers registered in Init write the replies into a 15-slot channel table,
 * where each channel lives at slot module*3+channel. GetData turns a slot into a DataStruct, and
 * DataChanged_Check publishes the slots whose tracked values changed. RefreshIgn follows each
 * bound flame detector's ignition step and takes over its gas channels, parking user setpoints
 * until release. The remaining methods fit flow-sensor and restrictor calibration curves.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

using PelteTor.Logger;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    //电子气路模块
    public class SEPC : ClientInterface, IModule, IRestartable
    {
        #region   properties,delegates
        /// <summary>
        /// Raised by DataChanged_Check with one DataStruct per configured channel whose change flag
        /// was set; it is not raised when that list is empty.
        /// </summary>
        public virtual event ModuleDef.DataChangedFunc DataChanged;
        /// <summary>
        /// Raised when InitClient finishes and at the start of each ConnectTried call, if a handler
        /// is attached.
        /// </summary>
        public virtual event ModuleDef.ModuleStateFunc StateChanged;
        /// <summary>
        /// Loaded from the system XML file in Init. Its Modules, FIDCfg, CmdList, InitCmds and
        /// PeriodCmds lists drive most methods here, so Init must run before any of them.
        /// </summary>
        private SEPCSysCfg _sysCfg; //系统配置
        public SEPCSysCfg SysCfg//系统配置
        {
            get { return _sysCfg; }
            set { _sysCfg = value; }
        }
        /// <summary>
        /// User limits read in Init. UsrList is indexed by the same position as _sysCfg.Modules, so
        /// both lists must stay in step for GetData and SetDataRange.
        /// </summary>
        private SEPCUsrCfg _usrCfg; //用户配置
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public String SN { get; set; }
        /// <summary>
        /// Placeholder kept until HandShake reads a version reply; InitClient splits this text on
        /// dots to choose which serial query to send.
        /// </summary>
        protected string _version = "-------------";
        #endregion
        public static double h = 1;
        public static double g = 0;
        /// <summary>
        /// Indexed by SN_HEADER, so position 2 is the header SetSN maps to SSLID and GetSN returns
        /// for a type word of 0x0102.
        /// </summary>
        public static string[] SNHeader = new string[] { "EPC20", "EPC35", "EPC40", "EPC41", "EPC45" };
        public static string SwitchBSNHeader = "G660060580";
        public static string VBigSNHeader = "G660060543";
        public static string VSmallSNHeader = "G660060544";
        public static string SPresSSLHeader = "G660080007";
        public static string SFlowSSLHeader = "G660080005";
        public static string SPresFIDHeader = "G660080015";
        public static string PCBSSLHeader = "G660060040";
        public static string PCBFIDHeader = "G660060035";
        public static string PCBARMHeader = "G660060020";
        /// <summary>
        /// Type words SetSN writes to EEPROM address 2, read back by GetSN byte by byte: 258 is
        /// 0x0102 (EPC40), 256 is 0x0100 (EPC41), 529 is 0x0211 (high byte 2, EPC35) and 768 is
        /// 0x0300 (high byte 3, EPC45).
        /// </summary>
        public static int AUXID = 768; public static int FIDID = 529; public static int SSLID =258; public static int PPID = 256;
        private static string[] GAS_NAME = new string[] { "N2", "H2", "He", "ArMe", "O2", "Air", "Ar" };
        /// <summary>
        /// Created on the first GetInstance call and returned on later calls; objects built with
        /// the public constructor are separate from it.
        /// </summary>
        private static SEPC mSelf = null;
        public static SEPC GetInstance()
        { if (mSelf == null) { mSelf = new SEPC(); } return mSelf; }

        /// <summary>
        /// Positions in SNHeader; GetSN falls back to EPC60020 when the stored type word matches
        /// none of the other cases.
        /// </summary>
        public enum SN_HEADER { EPC60020 = 0, EPC60035, EPC60040, EPC60041, EPC60045 }
        /// <summary>
        /// Slot order of _chanData, three slots per MODULE_ID in module order. For example,
        /// BACK_DET channel 1 is 3*3+1 = 10, which is DB_Air. CHAN_NUM (15) sizes the table.
        /// </summary>
        public enum CHAN_ID {IF_PRES =0,IF_FLOW,IF_VOLUME,IB_PRES,IB_FLOW,IB_VOLUME,DF_H2,DF_Air,DF_N2,DB_H2,DB_Air,DB_N2,AUX_PRES1,AUX_PRES2,AUX_PRES3,CHAN_NUM}
        /// <summary>
        /// The numeric values are used in arithmetic: module*3 gives the first slot, module-2 gives
        /// the igniter index for detectors, and module+1 gives the J inlet number in commands.
        /// </summary>
        public enum MODULE_ID { FRONT_INLET, BACK_INLET, FRONT_DET, BACK_DET, AUX }
        /// <summary>
        /// Channel order within a detector's three slots; RefreshIgn and the FID commands use 0 for
        /// H2, 1 for air and 2 for N2.
        /// </summary>
        public enum FID_CHAN { H2 = 0, Air = 1, N2 = 2 }
        public enum INLET_TYPE { NONE = 0, PPIP = 1, COC = 2, SSL = 3 }
        /// <summary>
        /// InitClient stores each module's presence value as ModuleType, and SetFlow compares a
        /// detector's value with TCD (2) to choose the command format.
        /// </summary>
        public enum DETECTOR_TYPE { NONE = 0, FID = 1, TCD = 2 }

        public enum COL_MODE_TYPE
        {
            ConstantPres = 0, ConstantFlow, RampPres, RampFlow
        }
        public enum COL_INLET_TYPE
        {
            INLET1 = 0, INLET2, NONE = 5
        }
        public enum COL_DETECTOR_TYPE
        {
            DETECTOR1 = 0, DETECTOR2, NONE = 4
        }
        public enum COL_OUTLET_TYPE
        {
            Atmosphere = 0, Vacuum, Corrected
        }

        public enum CHAN_STATE
        {
            READY =0,NOTREADY,SHUTDOWN
        }

        public enum CHAN_DATA_TYPE
        {
            Default = 0, Pressure,Flow
        }

        /// <summary>
        /// Per-detector ignition settings from the system XML. Position i in FIDCfg pairs with
        /// igniter i and module 2+i, so the first entry drives FRONT_DET.
        /// </summary>
        public class FIDIgnCfg
        {
            [XmlAttribute("IsValid")]
            public bool IsValid;
            [XmlAttribute("FIDName")]
            public string FIDName;
            [XmlAttribute("IgnCmd")]
            public string IgnCmd;
            [XmlAttribute("IgnStepName")]
            public string IgnStepName;
            [XmlAttribute("IgnStatusName")]
            public string IgnStatusName;
            [XmlAttribute("AirFlow")]
            public double AirFlow = 150;
            [XmlAttribute("MinH2Flow")]
            public double MinH2Flow = 20;
            [XmlAttribute("MaxH2Flow")]
            public double MaxH2Flow = 60;
        }
        /// <summary>
        /// Runtime ignition state for one detector. GasFree[j] true means channel j follows the
        /// user. False means ignition holds it, and non-forced SetFlow or SetOnOff calls for it
        /// only update UsrGas[j] or OnGas[j], which are replayed on release.
        /// </summary>
        public class FIDIgnData
        {
            public IModule FID;
            /// <summary>
            /// Step seen on the previous poll; RefreshIgn compares the new step with it to detect
            /// start, restart, end and step changes.
            /// </summary>
            public int IgnStep;
            /// <summary>
            /// Flame status from the previous poll; a FAIL or TRY that follows ON is logged as
            /// flame loss.
            /// </summary>
            public FIDFlameStatus Flame;
            public double[] UsrGas = new double[3];
            public bool[] OnGas = new bool[3];
            /// <summary>
            /// All channels start free, so nothing is held until RefreshIgn sees an ignition step
            /// or a missing flame.
            /// </summary>
            public bool[] GasFree = new bool[] { true, true, true };
            
        }
        public class PresData
        {
            public double temp;
            public bool isOn;
            public double pres_act;
            public double pres_set;
            public UInt32 pres_volt;
        }
        public class DetData
        {
            public GAS_TYPE[] gas_type = new GAS_TYPE[] { GAS_TYPE.H2, GAS_TYPE.AIR, default(GAS_TYPE) };
            public bool[] isOn = new bool[3];
            public bool[] SetOn = new bool[3];
            public UInt32[] now_volt = new UInt32[3];
            public double[] now_pres = new double[3];
            public double[] set_flow = new double[3];
            public double[] now_flow = new double[3];
            public UInt32[] test_volt = new UInt32[3];
            public double[] test_pres = new double[3];
            public double[] test_temp = new double[3];
        }

        public class InletData
        {
            public UInt32 f_volt;
            public bool isOn;
            public double f_flow;
            public double f_set;
            public UInt32 p_volt;
            public double p_pres;
            public double p_flow;
            public double t_volt;
            public double volume;
            public double volume_set;
        };
        /// <summary>
        /// Live state of one gas channel. The Act, IsReady and IsShutdown properties set the change
        /// flag only when their value really changes; the Set fields, Volt and Fault never touch
        /// it.
        /// </summary>
        public class ChanData
        {
            public string Name { get; set; }
            private bool _isChanged = false;
            /// <summary>
            /// Reading returns the flag and clears it, so each change reaches one reader only.
            /// DataChanged_Check is that reader, and reading the flag anywhere else would swallow a
            /// notification.
            /// </summary>
            public bool isChanged
            {
                get
                {
                    bool _chg = _isChanged;
                    _isChanged = false;
                    return _chg;
                }
                set { _isChanged = value; }
            }
            /// <summary>
            /// Set by SetData and SetVolume; the next doCMST uses it to clear IsShutdown once and
            /// then resets it.
            /// </summary>
            public bool ClearError = false;
            /// <summary>
            /// Pressure makes GetData report PresAct in PSI for this slot even when it is not an
            /// aux or inlet pressure channel.
            /// </summary>
            public CHAN_DATA_TYPE DataType = CHAN_DATA_TYPE.Default;
            private ushort _duty = 0;
            /// <summary>
            /// Duty cycle from config. doCMDC resends all duty settings when any nonzero DutySet
            /// differs from the reported duty; zero means the slot is not checked.
            /// </summary>
            public ushort DutySet = 0;
            public ushort DutyAct
            {
                get
                {
                    return _duty;
                }
                set
                {
                    if (_duty != value)
                    {
                        _isChanged = true;
                        _duty = value;
                    }
                }
            }
            public UInt32 Volt = 0;
            /// <summary>
            /// Any nonzero value makes GetState report BREAKDOWN and GetData report XERROR; SetData
            /// and SetVolume reset it to 0.
            /// </summary>
            public UInt32 Fault = 0;

            private double _presAct = 0;
            public double PresAct
            {
                get
                {
                    return _presAct;
                }
                set
                {

                    if (_presAct != value)
                    {
                        _isChanged = true;
                        _presAct = value;
                    }
                }
            }
            public double PresSet = 0;
            private double _flowAct = 0;
            public double FlowAct
            {
                get
                {
                    return _flowAct;
                }
                set
                {
                    if (_flowAct != value)
                    {
                        _isChanged = true;
                        _flowAct = value;
                    }
                }
            }
            public double FlowSet = 0;
            private bool _onAct = false;
            public bool OnAct
            {
                get
                {
                    return _onAct;
                }
                set
                {
                    if (_onAct != value)
                    {
                        _isChanged = true;
                        _onAct = value;
                    }
                }
            }
            public bool OnSet = false;
            public GAS_TYPE GasType;
            private bool _isReady = false;
            public bool IsReady
            {
                get
                {
                    return _isReady;
                }
                set
                {
                    if (_isReady != value)
                    {
                        _isChanged = true;
                        _isReady = value;
                    }
                }
            }
            private bool _isShutdown = false;
            public bool IsShutdown
            {
                get
                {
                    return _isShutdown;
                }
                set
                {
                    if (_isShutdown != value)
                    {
                        _isChanged = true;
                        _isShutdown = value;
                    }
                }
            }
        }

        /// <summary>
        /// One entry per MODULE_ID: InitClient fills presence and type, and doDTMT fills
        /// temperature.
        /// </summary>
        public class ModuleData
        {
            public bool isExist = false;
            public UInt32 tempVolt = 0;
            public double tempC = 0;
            public int ModuleType = 0;
        }


        //用户配置
        public class ModuleCfg
        {
            /// <summary>
            /// Maps a configured name to a module and channel; Init copies dutycycle and datatype
            /// into the matching _chanData slot.
            /// </summary>
            [XmlAttribute("id")]
            public int id;
            [XmlAttribute("name")]
            public string name;
            [XmlAttribute("module")]
            public MODULE_ID module;
            [XmlAttribute("channel")]
            public int channel;
            [XmlAttribute("dutycycle")]
            public UInt16 dutycycle;
            [XmlAttribute("datatype")]
            public CHAN_DATA_TYPE datatype;
        }
        /// <summary>
        /// Per-name limits from the user XML. GetData reports OUTLIMIT when the value leaves [min,
        /// max], and SetDataRange rewrites them.
        /// </summary>
        public class UsrCfgItem
        {
            [XmlAttribute("module")]
            public MODULE_ID module;
            [XmlAttribute("channel")]
            public int channel;
            [XmlAttribute("max")]
            public double max;
            [XmlAttribute("min")]
            public double min;
            [XmlAttribute("autoWarning")]
            public bool autoWarning;
        }

        /// <summary>
        /// Gas constants indexed by the integer GAS_TYPE value: seven entries, with zeros at
        /// positions 3 and 4. CalcDetFritData reads all three tables and ConvertDetFlowToPres reads
        /// _N.
        /// </summary>
        private static double[] _M = new double[] { 28.02, 2.016, 4.003, 0, 0, 28.83, 39.944 };
        private static double[] _U = new double[] { 3.244, 1.818, 4.077, 0, 0, 2.709, 2.639 };
        private static double[] _N = new double[] { 0.702, 0.682, 0.68, 0, 0, 0.74, 0.78 };
        /// <summary>
        /// Per-gas value appended as the last field of the command that CalcDetFritData builds.
        /// </summary>
        private static double[] _maxflow = new double[] { 100, 100, 100, 100, 100, 800, 100 };
        /// <summary>
        /// Multiplying a raw pressure (in 0.1 Pa) by this value gives psi, so 100000 raw (10 kPa)
        /// reads as about 1.4504 psi.
        /// </summary>
        public static double PRES_PSI_SCALE = 1.45037891149062694982032802465e-5;
        /// <summary>
        /// Raw flow counts are thousandths of the shown flow: a raw 40000 reads as 40.0 sccm, and
        /// the setters divide by this value to send 40.0 as 40000.
        /// </summary>
        public static double FLOW_SCALE = 1.0/1000.0;
        private string _usrCfgFile = "";
        private string _sysCfgFile = "";
        /// <summary>
        /// One entry per FIDCfg item, created in Init and bound to a detector module in SetModules.
        /// </summary>
        private List<FIDIgnData> _fidIgniter = new List<FIDIgnData>();
        
        private List<ConfigItem> _configItems = new List<ConfigItem>();

        private PelteTor.Common.RestartFuncs _restarter;

        /// <summary>
        /// One slot per CHAN_ID value, addressed as module*3 + channel throughout.
        /// </summary>
        private ChanData[] _chanData = new ChanData[(int)CHAN_ID.CHAN_NUM] {new ChanData(),new ChanData(),
            new ChanData(),new ChanData(), new ChanData(), new ChanData(), new ChanData(),new ChanData(),new ChanData(),new ChanData(),
            new ChanData(), new ChanData(),new ChanData(),new ChanData(), new ChanData() };
        private ModuleData[] _moduleData = new ModuleData[5]{ new ModuleData() ,
            new ModuleData(),new ModuleData(),new ModuleData(),new ModuleData() };
        /// <summary>
        /// Maps a name to its position in _sysCfg.Modules; when a name repeats, the last position
        /// wins.
        /// </summary>
        private Dictionary<string, int> _cfgIndexs = new Dictionary<string, int>();
        private Dictionary<string, int> _fidIndexs = new Dictionary<string, int>();
        /// <summary>
        /// Maps a name to its position in _sysCfg.CmdList, so SetMtdValue can send configured
        /// commands by name.
        /// </summary>
        private Dictionary<string, int> _cmdIndexs = new Dictionary<string, int>();

        private Thread[] m_ThreadFIDIgn = new Thread[2];
        /// <summary>
        /// Per-detector fields for threadFIDIgn; _FIDIgnAirUserFlow holds the air setpoint saved
        /// before its ramp.
        /// </summary>
        private int[] _FIDIgnFlowStep = new int[] { -1, -1 };
        private double[] _FIDIgnAirUserFlow = new double[2] { 0, 0 };

        /// <summary>
        /// Rebuilt by InitClient with one ModuleBase per MODULE_ID and returned by GetChildren.
        /// </summary>
        private List<IModule> _children = new List<IModule>();
        private List<IModule> _modules;
        /// <summary>
        /// True until the first ConnectBeginTrying, so the initial-connect error is raised only
        /// once.
        /// </summary>
        private bool _firstConnect = true;
        /// <summary>
        /// Counts consecutive failed connection attempts. ConnectTried resets it on success and
        /// holds it at 12 after the 11th failure; GetData reports XERROR once it exceeds 7.
        /// </summary>
        private int _connectFailedTimes;

        //析构
        public SEPC() { }
        ~SEPC() { }


        /// <summary>
        /// Must run before any other member. It loads both XML configs, opens the client at the
        /// configured IP on port 9100, builds the name indexes and copies per-channel config into
        /// _chanData. Returns true; if either XML read yields null, the first field access throws.
        /// </summary>
        public virtual bool Init(string sysFile, string usrFile)
        {
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;
            _sysCfg = mConfig.XmlRead(sysFile, typeof(SEPCSysCfg),false) as SEPCSysCfg;
            _usrCfg = mConfig.XmlRead(usrFile, typeof(SEPCUsrCfg),false) as SEPCUsrCfg;

            base.Init(_sysCfg.IP, 9100);
           
            for (int i = 0; i < _sysCfg.Modules.Count; i++)
            {
                _cfgIndexs[_sysCfg.Modules[i].name] = i;
                // Slot for this entry; for example, module FRONT_DET with channel 2 goes to 2*3+2
                // = 8 (DF_N2).
                _chanData[(int)_sysCfg.Modules[i].module * 3 + _sysCfg.Modules[i].channel].Name = _sysCfg.Modules[i].name;

                _chanData[(int)_sysCfg.Modules[i].module * 3 + _sysCfg.Modules[i].channel].DutySet = _sysCfg.Modules[i].dutycycle;
                _chanData[(int)_sysCfg.Modules[i].module * 3 + _sysCfg.Modules[i].channel].DataType = _sysCfg.Modules[i].datatype;
            }
            // Igniters and their config items are created only when the config has an FID list.
            if (_sysCfg.FIDCfg != null)
            {
                for (int i = 0; i < _sysCfg.FIDCfg.Count; i++)
                {
                    _fidIgniter.Add(new FIDIgnData());
                }
                InitConfigItems();
            }
            for (int i = 0; i < _sysCfg.CmdList.Count; i++)
            {
                _cmdIndexs[_sysCfg.CmdList[i].name] = i;
            }

            // Handlers are keyed by CmdId followed by a reply name, and each parses one reply type
            // into _chanData or _moduleData.
            base.AddParseFunc(_sysCfg.CmdId + "DTMT", doDTMT);
            base.AddParseFunc(_sysCfg.CmdId + "DTPV", doDTPV);
            base.AddParseFunc(_sysCfg.CmdId + "DTPR", doDTPR);
            base.AddParseFunc(_sysCfg.CmdId + "DFST", doDFST);
            base.AddParseFunc(_sysCfg.CmdId + "DBST", doDBST);
            base.AddParseFunc(_sysCfg.CmdId + "J1VA", doJ1VA);
            base.AddParseFunc(_sysCfg.CmdId + "J2VA", doJ2VA);
            base.AddParseFunc(_sysCfg.CmdId + "CMDC", doCMDC);
            base.AddParseFunc(_sysCfg.CmdId + "CMST", doCMST);
            // Restarts use the SV{CmdId}RB command with the wait limit given here; ReStart and
            // GetReStartStatus both go through this object.
            _restarter = new RestartFuncs(new RestartParams() { Type=0, Cmd = "SV" + _sysCfg.CmdId+"RB", MaxWaitTime =100 });
            _restarter.SetClient(this);
            return true;
        }
        public void Run()
        {
           
        }

        public List<IModule> GetChildren()
        {
            return _children;
        }

        /// <summary>
        /// Binds igniter j to the module whose name equals FIDCfg[j].FIDName; unmatched igniters
        /// keep FID null and RefreshIgn skips them. Reads FIDCfg without a null check, so it
        /// expects a config with an FID list and must follow Init.
        /// </summary>
        public virtual void SetModules(List<IModule> modules)
        {
            _modules = modules;
            for (int i=0;i<_modules.Count;i++)
            {
                for(int j=0;j<_sysCfg.FIDCfg.Count;j++)
                {
                    if(_modules[i].GetName()== _sysCfg.FIDCfg[j].FIDName)
                    {
                        _fidIgniter[j].FID=_modules[i];
                    }
                }
            }
        }
        public bool SaveUsrCfg()
        {
            return mConfig.XmlWrite(_usrCfgFile, _usrCfg);
        }
        /// <summary>
        /// Returns the presence flag read in InitClient, which is false until the first connection.
        /// </summary>
        public bool IsExist(MODULE_ID id)
        {
            return _moduleData[(int)id].isExist;
        }
        /// <summary>
        /// Returns the device-reported on state (OnAct), not the last requested OnSet.
        /// </summary>
        public bool IsOn(MODULE_ID module, int channel = 0)
        {
            return _chanData[(int)module * 3 + channel].OnAct;
        }
        public void SetRunState(RUNState state) { }
        /// <summary>
        /// Tries three routes in order. First, a two-parameter volume setting for an inlet's
        /// channel 2, where Params[0] is the flow and Params[1] is the volume and names the
        /// channel. Second, a named command from CmdList. Third, a named channel from Modules, with
        /// Params[0] as on/off and Params[1] as the value. Returns false when disconnected, when
        /// nothing matches, or on a logged exception.
        /// </summary>
        public virtual bool SetMtdValue(MtdValue data)
        {
            try
            {
                if (!IsConnected()) { return false; }

                if (data.Params.Count == 2)
                {
                    if (data.Params[0].Value.GetType() == typeof(double))
                    {
                        for (int i = 0; i < _sysCfg.Modules.Count; i++)
                        {
                            if (_sysCfg.Modules[i].name == data.Params[1].Name)
                            {
                                if (_sysCfg.Modules[i].channel == 2)
                                {
                                    if (_sysCfg.Modules[i].module == MODULE_ID.FRONT_INLET || _sysCfg.Modules[i].module == MODULE_ID.BACK_INLET)
                                    {
                                        SetVolume(_sysCfg.Modules[i].module, Convert.ToDouble(data.Params[0].Value), Convert.ToDouble(data.Params[1].Value));
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                int index = 0;
                if (_cmdIndexs.TryGetValue(data.Name, out index))
                {
                    // Each parameter is converted to the type of the matching template value in
                    // the config, then substituted into the command's format string; for example,
                    // an int template turns "5" into 5 before formatting.
                    object[] param = new object[_sysCfg.CmdList[index].paramList.Count];
                    for (int i = 0; i < param.Length; i++)
                    {
                        if (_sysCfg.CmdList[index].paramList[i].GetType() == typeof(int))
                        {
                            param[i] = Convert.ToInt32(data.Params[i].Value);
                        }
                        else if (_sysCfg.CmdList[index].paramList[i].GetType() == typeof(string))
                        {
                            param[i] = data.Params[i].Value.ToString();
                        }
                    }
                    string strCmd = string.Format(_sysCfg.CmdList[index].cmd, param);
                    SendData(strCmd, _sysCfg.CmdList[index].waitTime);
                    return true;
                }
                if (_cfgIndexs.TryGetValue(data.Name, out index))
                {
                    if (data.Params.Count < 1)
                    {
                        return false;
                    }
                    return SetData(_sysCfg.Modules[index].module, _sysCfg.Modules[index].channel,
                    Convert.ToBoolean(data.Params[0].Value), Convert.ToDouble(data.Params[1].Value));
                }
               
            }
            catch(Exception ex)  {Log.Error(ex.Message + ex.InnerException + ex.StackTrace);  }
            
            return false;
        }
        /// <summary>
        /// Sends the on/off state, clears the channel's fault and shutdown flags, and sets
        /// ClearError so the next status reply cannot reinstate a shutdown at once. AUX channels
        /// take the value as a pressure; all others take it as a flow.
        /// </summary>
        public bool SetData(MODULE_ID module, int channel, bool onoff, double value)
        {
            SetOnOff(module, channel, onoff);
            _chanData[(int)module * 3 + channel].Fault = 0;
            _chanData[(int)module * 3 + channel].IsShutdown = false;
            _chanData[(int)module * 3 + channel].ClearError = true;
            if (module == MODULE_ID.AUX)
            {
                SetPres(module, channel, value);
                return true;
            }
            SetFlow(module, channel, value);
            return true;
        }
        public void SetFlow(MODULE_ID module, int channel, double flow,bool forceSet=false)
        {
            string strCmd="";

            // While ignition holds this detector gas (GasFree false), a non-forced call only
            // stores the user's flow in UsrGas, and RefreshIgn sends it when it releases the
            // channel. forceSet bypasses this hold.
            if(!forceSet &&(module== MODULE_ID.FRONT_DET||module==MODULE_ID.BACK_DET))
            {
                // The igniter index is module-2, so FRONT_DET is 0 and BACK_DET is 1; the count
                // check skips detectors that have no igniter.
                if (_fidIgniter.Count > (int)module - 2)
                {
                    if (_fidIgniter[(int)module - 2].GasFree[channel] == false)
                    {
                        _fidIgniter[(int)module - 2].UsrGas[channel] = flow;
                        return;
                    }
                }
            }
            _chanData[(int)module * 3 + channel].FlowSet = flow;
            // Detector commands carry all three setpoints, so the other channels' stored FlowSet
            // values are resent along with the new one.
            if (module == MODULE_ID.FRONT_DET || module == MODULE_ID.BACK_DET)
            {
                // TCD format: a front or back letter, then 0 and the channel 2 and channel 1
                // setpoints in raw counts. FID format: detector number 1 or 2, then H2, air and
                // N2; for example, H2 at 40 sccm is sent as 40000.
                if (_moduleData[(int)module].ModuleType == (int)DETECTOR_TYPE.TCD)
                {
                    //TCC1:TCD Big Module
                    strCmd = string.Format("D{0}{1}NT {2},{3},{4}", ((int)module - 2) > 0 ? "B" : "F", _sysCfg.CmdId, 0, Convert.ToInt32(_chanData[(int)module * 3 + 2].FlowSet/FLOW_SCALE), Convert.ToInt32(_chanData[(int)module * 3 + 1].FlowSet /FLOW_SCALE));
                }
                else
                {
                    //FID
                    strCmd = string.Format("F{0}{1}FS {2},{3},{4}", (int)module - 2 + 1, _sysCfg.CmdId,
                        Convert.ToInt32(_chanData[(int)module * 3].FlowSet / FLOW_SCALE), Convert.ToInt32(_chanData[(int)module * 3 + 1].FlowSet / FLOW_SCALE), Convert.ToInt32(_chanData[(int)module * 3 + 2].FlowSet / FLOW_SCALE));
                }
            }
            else if (module == MODULE_ID.FRONT_INLET || module == MODULE_ID.BACK_INLET)
            {
                //PPIP,Split
                strCmd = string.Format("J{0}{1}AS 0,0,0,{2}", (int)module - 0 + 1, _sysCfg.CmdId,
                    flow / FLOW_SCALE);
            }
            SendData(strCmd);
        }
        /// <summary>
        /// Splits the serial into a five-character header, a two-character code and a number. For
        /// example, "EPC40AB123" gives type SSLID (258), code ('A'&lt;&lt;8)+'B' = 16706 and number
        /// 123, written to EEPROM addresses 2, 4 and 5. An unmatched header rewrites the type word
        /// read from address 2. A serial shorter than eight characters or with a non-numeric tail
        /// returns false.
        /// </summary>
        public bool SetSN(MODULE_ID module, string strSN)
        {
            try
            {
                string strheader = strSN.Substring(0, 5);
                string strmodcode = strSN.Substring(5, 2);
                string strSN1 = strSN.Substring(7);
                int moduletype = GetEEPROM(module, 2);
                if (strheader == SNHeader[(int)SN_HEADER.EPC60040]) { moduletype = SEPC.SSLID; }
                else if (strheader == SNHeader[(int)SN_HEADER.EPC60041]) { moduletype = SEPC.PPID; }
                else if (strheader == SNHeader[(int)SN_HEADER.EPC60035]) { moduletype = SEPC.FIDID; }
                else if (strheader == SNHeader[(int)SN_HEADER.EPC60045]) { moduletype = SEPC.AUXID; }
                char[] ch = strmodcode.ToCharArray();
                int modcode = (ch[0] << 8) + ch[1];
                int number = Convert.ToInt32(strSN1);
                Logger.Log.Info(string.Format("SEPC EEPROM Set Type={0},SN1={1},SN2={2}", moduletype, modcode, number));
                // The non-short-circuit & makes all three writes happen even when an earlier one
                // fails; the result is true only if all three succeed.
                return SetEEPROM(module, 2, moduletype) & SetEEPROM(module, 4, modcode) & SetEEPROM(module, 5, number);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Only FRONT_INLET gets the given value, as the first of two fields; any other module
        /// sends 0,0.
        /// </summary>
        public void SetPWM(MODULE_ID module, int pwm)
        {
            string strCmd;

            if (module == MODULE_ID.FRONT_INLET)
            {
                strCmd = string.Format("DT{0}PD {1},0", _sysCfg.CmdId , pwm);
            }
            else
            {
                strCmd = string.Format("DT{0}PD 0,0", _sysCfg.CmdId );
            }
            SendData(strCmd);
        }
        /// <summary>
        /// Only AUX sends a command; other modules only record PresSet. Dividing by PRES_PSI_SCALE
        /// turns psi back into raw units, so 2 psi is sent as about 137895, and the aux channel is
        /// numbered channel+1.
        /// </summary>
        public void SetPres(MODULE_ID module, int channel, double pres)
        {
            string strCmd = "";
            _chanData[(int)module * 3 + channel].PresSet = pres;

            if (module == MODULE_ID.AUX)
            {
                //AUX
                strCmd = string.Format("G{0}{1}PS {2}", channel + 1, _sysCfg.CmdId, pres / PRES_PSI_SCALE);
            }
            else
            {
                return;
            }
            SendData(strCmd);
        }

        /// <summary>
        /// Records the gas type and sends it as its integer value to an inlet (J1 or J2 by module)
        /// or a detector (F1 or F2); AUX only records it.
        /// </summary>
        public void SetGasType(MODULE_ID module, int channel, GAS_TYPE gastype)
        {
            string strCmd = "";
            _chanData[(int)module * 3 + channel].GasType = gastype;

            if (module == MODULE_ID.FRONT_INLET || module == MODULE_ID.BACK_INLET)
            {
                //PPIP,SSL
                strCmd = string.Format("J{0}{1}GS {2}", (int)module - 0 + 1, _sysCfg.CmdId, (int)gastype);
            }
            else if (module == MODULE_ID.FRONT_DET || module == MODULE_ID.BACK_DET)
            {
                //FID
                strCmd = string.Format("F{0}{1}TY {2}", (int)module - 2 + 1, _sysCfg.CmdId, (int)gastype);
            }
            else
            {
                return;
            }
            SendData(strCmd);

        }

        /// <summary>
        /// Same ignition hold as SetFlow: unless forceSet is true, a held detector channel only
        /// records the requested state in OnGas. Inlet commands carry one state and ignore the
        /// channel. FID commands carry the OnSet values of all three detector channels. Aux
        /// commands address channel+1.
        /// </summary>
        public void SetOnOff(MODULE_ID module, int channel, bool state, bool forceSet = false)
        {
            string strCmd = "";

            if (!forceSet && (module == MODULE_ID.FRONT_DET || module == MODULE_ID.BACK_DET))
            {
                if (_fidIgniter.Count > (int)module - 2)
                {
                    if (_fidIgniter[(int)module - 2].GasFree[channel] == false)
                    {
                        _fidIgniter[(int)module - 2].OnGas[channel] = state;
                        return;
                    }
                }
            }
            _chanData[(int)module * 3 + channel].OnSet = state;
            if (module == MODULE_ID.FRONT_INLET || module == MODULE_ID.BACK_INLET)
            {
                //PPIP,Split
                strCmd = string.Format("J{0}{1}ON {2}", (int)module - 0 + 1, _sysCfg.CmdId, Convert.ToInt32(state));
            }
            else if (module == MODULE_ID.FRONT_DET || module == MODULE_ID.BACK_DET)
            {
                //FID  
                strCmd = string.Format("F{0}{1}ON {2},{3},{4}", (int)module - 2 + 1, _sysCfg.CmdId,
                    Convert.ToInt32(_chanData[(int)module * 3].OnSet), Convert.ToInt32(_chanData[(int)module * 3 + 1].OnSet), Convert.ToInt32(_chanData[(int)module * 3 + 2].OnSet));
            }
            else if (module == MODULE_ID.AUX)
            {
                strCmd = string.Format("G{0}{1}ON {2}", (channel + 1), _sysCfg.CmdId, Convert.ToInt32(state));
            }

            SendData(strCmd);
        }

        /// <summary>
        /// Stores the flow in the inlet's channel 1 and the volume in channel 2, clears both
        /// channels' fault and shutdown flags, then sends both in raw counts, e.g. 2.5 becomes
        /// 2500. The command is sent for any module, numbered module+1.
        /// </summary>
        public void SetVolume(MODULE_ID module, double flow, double volume)
        {
            if(module ==MODULE_ID.FRONT_INLET || module == MODULE_ID.BACK_INLET)
            {
                _chanData[(int)module * 3+1].FlowSet = flow;
                _chanData[(int)module * 3 + 2].FlowSet = volume;
                _chanData[(int)module * 3 + 1].Fault = 0;
                _chanData[(int)module * 3 + 2].Fault = 0;
                _chanData[(int)module * 3 + 1].IsShutdown = false;
                _chanData[(int)module * 3 + 2].IsShutdown = false;
                _chanData[(int)module * 3 + 1].ClearError = true;
                _chanData[(int)module * 3 + 2].ClearError = true;
            }
            string strCmd =string.Format("J{0}{1}VS {2},{3}", (int)module - 0 + 1, _sysCfg.CmdId, Convert.ToInt32(flow / FLOW_SCALE), Convert.ToInt32(volume / FLOW_SCALE));
            SendData(strCmd);
        }

        public void SetFIDIgnFlow(MODULE_ID module, FIDFlameStatus status, int stime)
        {
        }

        /// <summary>
        /// Writes one word and waits up to 2000 for the reply. Success needs the reply's second
        /// space-separated token to carry addr in its second comma field and 0 in its third. An
        /// empty reply gives false, and a malformed reply throws to the caller.
        /// </summary>
        public bool SetEEPROM(MODULE_ID module, int addr, int data)
        {
            string strCmd = string.Format("DT{0}WE {1},{2},{3}",_sysCfg.CmdId, (int)module, addr, data);
            string ret =SendData(strCmd,2000);

            if (ret == "") { return false; }
            
            string[] strArray = ret.Split(' ')[1].Split(',');
            if (Convert.ToInt32(strArray[1]) == addr && Convert.ToInt32(strArray[2]) == 0)//StatusCode ==0
            { return true; }
           
            return false;
        }

        

        public String GetVersion()
        {
            return _version;
        }
        public virtual string GetName()
        {
            return _sysCfg.Name;
        }
        public virtual List<ErrorCfg> GetErrorCfgs()
        {
            return null;
        }

        public virtual List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        /// <summary>
        /// While connected, a nonzero Fault or a shutdown in any of the 15 slots makes the whole
        /// unit report BREAKDOWN.
        /// </summary>
        public virtual ModuleState GetState()
        {
            if (bIsConnect)
            {
                for (int j = 0; j < (int)CHAN_ID.CHAN_NUM; j++)
                {
                    if (_chanData[j].Fault > 0|| _chanData[j].IsShutdown)
                    {
                        return ModuleState.BREAKDOWN;
                    }
                }
                return ModuleState.RUNNING;
            }
            else
            {
                return ModuleState.UNCONNECTED;
            }
        }

        /// <summary>
        /// Builds a snapshot for a configured name, or returns null for an unknown name or any
        /// exception. Aux channels, inlet channel 0 and slots typed Pressure report PresAct and
        /// PresSet in PSI; the others report flow in sccm. Values are rounded to two decimals.
        /// </summary>
        public virtual DataStruct GetData(string name)
        {
            try
            {
                int index = 0;
                if(!_cfgIndexs.TryGetValue(name,out index))
                {
                    return null;
                }
                DataStruct data = new DataStruct();
                data.Name = name;
                data.Unit = "PSI";
                MODULE_ID module = _sysCfg.Modules[index].module;
                int channel = _sysCfg.Modules[index].channel;

                int chanIndex = (int)module * 3 + channel;

                if(module==MODULE_ID.AUX
                    || ((module ==MODULE_ID.FRONT_INLET)&&(channel ==0))
                    || ((module == MODULE_ID.BACK_INLET) && (channel == 0))
                    || _chanData[chanIndex].DataType == CHAN_DATA_TYPE.Pressure)
                {
                    data.Value = Math.Round(_chanData[chanIndex].PresAct, 2);
                    data.Set = Math.Round(_chanData[chanIndex].PresSet, 2);
                }
                else
                {
                    data.Unit = "sccm";
                    data.Value = Math.Round(_chanData[chanIndex].FlowAct, 2);
                    data.Set = Math.Round(_chanData[chanIndex].FlowSet, 2);
                }

                data.Max = _usrCfg.UsrList[index].max;
                data.Min = _usrCfg.UsrList[index].min;
                // State precedence: an absent module gives XERROR; then a fault, a shutdown or
                // more than 7 failed connects give XERROR; then off gives CLOSED; then the range
                // check applies. For example, 12.5 with limits 10..15 is GOOD if ready and
                // STAY_CHANGE if not, while 16 is OUTLIMIT.
                if (!IsExist(module))
                {
                    data.State = DataState.XERROR;
                }
                else if (_chanData[chanIndex].Fault > 0||_chanData[chanIndex].IsShutdown || _connectFailedTimes > 7)
                {
                    data.State = DataState.XERROR;
                }
                else if (!_chanData[chanIndex].OnAct)
                {
                    data.State = DataState.CLOSED;
                }
                else
                {
                    if (data.Value<=data.Max &&data.Value>=data.Min)
                    {
                        if (_chanData[chanIndex].IsReady)
                        { data.State = DataState.GOOD; }
                        else
                        {
                            data.State = DataState.STAY_CHANGE;
                        }
                    }
                    else
                    {
                        data.State = DataState.OUTLIMIT;
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                Log.Error("Get SEPC Data Error:" + name);
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return null;
            }
        }
        
        /// <summary>
        /// Updates the limits for a known name and saves the whole user config; returns false for
        /// an unknown name or a failed save.
        /// </summary>
        public bool SetDataRange(string name, double Min, double Max)
        {
            int index = 0;
            if (!_cfgIndexs.TryGetValue(name, out index))
            {
                return false;
            }
            _usrCfg.UsrList[index].max = Max;
            _usrCfg.UsrList[index].min = Min;
            return SaveUsrCfg();
        }


        /// <summary>
        /// Reads the inlet volume slot that doJ1VA and doJ2VA fill; any other module yields 0.
        /// </summary>
        public double GetVolume(MODULE_ID module)
        {
            if(module ==MODULE_ID.FRONT_INLET||module == MODULE_ID.BACK_INLET)
            {
                return _chanData[(int)module * 3 + 2].FlowAct;
            }
            
            return 0;
        }

        public  ChanData GetChanData(int index)
        {
            return _chanData[index];
        }
        /// <summary>
        /// Returns the second space-separated token of the serial reply, or an empty string if the
        /// query or the split fails.
        /// </summary>
        public string GetArmSN()
        {
            try
            {
                return SendData(string.Format("SV{0}SN ?",_sysCfg.CmdId), 2000).Split(' ')[1];
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Rebuilds the serial that SetSN wrote. The number from address 5 must be 1..999, the code
        /// from address 4 must be nonzero, and the bytes of the type word from address 2 pick the
        /// header. For example, type 0x0102, code 16706 and number 7 give "EPC40AB007". A failed
        /// read returns 0xffff, whose number 65535 fails the range check and yields an empty
        /// string.
        /// </summary>
        public string GetSN(MODULE_ID module)
        {
            try
            {
                int number = GetEEPROM(module, 5);
                if (number <= 0 || number > 999) return "";

                int bigsn = GetEEPROM(module, 4);
                if (bigsn == 0) return "";

                SN_HEADER type = SN_HEADER.EPC60020;
                int mtype = GetEEPROM(module, 2);
                if (mtype == 0) return "";
                if ((mtype >> 8) == 0x01 && (mtype & 0xff) == 0x02) { type = SN_HEADER.EPC60040; }
                else if ((mtype >> 8) == 0x01 && (mtype & 0xff) == 0x00) { type = SN_HEADER.EPC60041; }
                else if ((mtype >> 8) == 0x02) { type = SN_HEADER.EPC60035; }
                else if ((mtype >> 8) == 0x03) { type = SN_HEADER.EPC60045; }

                string ch2 = "" + (char)(bigsn >> 8) + (char)(bigsn & 0xff);
                number %= 1000;
                return SNHeader[(int)type] + ch2 + number.ToString("000");
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Reads one word: takes the reply text before its first comma and parses the token after
        /// its first space as an unsigned 16-bit number. An empty reply gives 0; a parse failure or
        /// a value above 65535 gives 0xffff.
        /// </summary>
        public int GetEEPROM(MODULE_ID module, int addr)
        {
            try
            {
                string strCmd = string.Format("DT{0}RE {1},{2}",_sysCfg.CmdId, (int)module, addr);
                string ret = SendData(strCmd, 2000);
                if (ret == "") { return 0; }
                return Convert.ToUInt16(ret.Split(',')[0].Split(' ')[1]);
            }
            catch
            { return 0xffff; }
        }

        public UInt32 GetTempVolt(MODULE_ID id)
        {
            return _moduleData[(int)id].tempVolt;
        }
        public double GetTemp(MODULE_ID id)
        {
            return _moduleData[(int)id].tempC;
        }
        /// <summary>
        /// Runs the link handshake in a fixed order. It switches to debug mode (the reply must
        /// contain OK), then sets a DES64 key from two fixed letters plus six bytes parsed from the
        /// serial's first 12 hex characters. It decrypts the CN reply and requires it to start with
        /// C and N, then makes that block the new key. It encrypts two bytes parsed from the HS
        /// reply and sends the 16 result bytes as characters. Only the OK and CN checks return
        /// false.
        /// </summary>
        protected override bool HandShake()
        {
            string ret = SendData(string.Format("SV{0}DB todebugmode", _sysCfg.CmdId), 1500);
            if (!ret.Contains("OK")) { return false; }
            DES64 des = new DES64();
            ret = SendData(string.Format("SV{0}SN ?", _sysCfg.CmdId), 2000);
            string strSN = ret.Split(' ')[1];

            byte[] secKey = new byte[8];
            secKey[0] = Convert.ToByte( 'S');secKey[1] = Convert.ToByte('N');
            secKey[2] = Convert.ToByte(strSN.Substring(0, 2), 16);
            secKey[3] = Convert.ToByte(strSN.Substring(2, 2), 16);
            secKey[4] = Convert.ToByte(strSN.Substring(4, 2), 16);
            secKey[5] = Convert.ToByte(strSN.Substring(6, 2), 16);
            secKey[6] = Convert.ToByte(strSN.Substring(8, 2), 16);
            secKey[7] = Convert.ToByte(strSN.Substring(10, 2), 16);
            des.SetKey(secKey);

            ret = SendData(string.Format("SV{0}CN ?", _sysCfg.CmdId), 2000);
            byte[] cn1 = new byte[8];
            byte[] cn = Encoding.UTF8.GetBytes(ret.Split(' ')[1]);//NN
            if (cn.Length < 8) { return false; }
            des.Decrypt(ref cn1, cn);//CN=des(cn)
            if (cn1[0] != 'C' || cn1[1] != 'N') { return false; }
            for (int i = 0; i < 8; i++) { secKey[i] = cn1[i];  cn[i] = 0; }
            des.SetKey(secKey);//key=CN

            ret = SendData(string.Format("SV{0}HS ?", _sysCfg.CmdId), 2000);
            string strOldHS = ret.Split(' ')[1];
            cn[0] = Convert.ToByte(strOldHS.Substring(0, 2), 16);
            cn[1] = Convert.ToByte(strOldHS.Substring(2, 2), 16);
            byte[] enHS = new byte[16];
            des.Encrypt(ref enHS, cn);//enHS=des(oldHS)
            string strNewHS = "";
            for (int i = 0; i < 16; i++) { strNewHS += Convert.ToChar(enHS[i]); }
            ret = SendData(string.Format("SV{0}HS ", _sysCfg.CmdId) + strNewHS, 2000);
            // A failed version query leaves the placeholder in place instead of failing the
            // handshake.
            try
            {
                ret = SendData(string.Format("SV{0}VR ?", _sysCfg.CmdId), 5000);
                string[] retinfo = ret.Split(' ');
                _version = "SEPC_V" + retinfo[1];
            }
            catch { _version = "-------------"; }
            return true;
        }
        /// <summary>
        /// Runs after a connection. It reads which modules exist, sends the configured init
        /// commands in order, reads the unit serial and rebuilds the child list, then raises
        /// StateChanged.
        /// </summary>
        protected override void InitClient()
        {
            //存在模块确认
            string ret =SendData(string.Format("CM{0}MU ?", _sysCfg.CmdId), 5000);
            // The reply's second space-separated token holds one comma field per MODULE_ID, and
            // any nonzero value means present. For example, "1,0,2,0,1" marks FRONT_INLET,
            // FRONT_DET and AUX present, with FRONT_DET stored as type 2 (TCD).
            string[] splits = ret.Split(' ')[1].Split(',');

            for(int i = 0; i < 5; i++)
            {
                _moduleData[i].isExist = Convert.ToBoolean(Convert.ToInt32(splits[i]));
                _moduleData[i].ModuleType = Convert.ToInt32(splits[i]);
            }

            for (int i=0;i<_sysCfg.InitCmds.Count;i++)
            {
                object[] param = new object[_sysCfg.InitCmds[i].paramList.Count];
                for (int j = 0; j < param.Length; j++)
                {
                    param[j] = _sysCfg.InitCmds[i].paramList[j];
                }
                string strCmd = string.Format(_sysCfg.InitCmds[i].cmd, param);
                SendData(strCmd, _sysCfg.InitCmds[i].waitTime);
            }
                

            // Volume slots have no duty field, so doCMDC never sets their OnAct; marking them on
            // here keeps GetData from reporting them CLOSED.
            _chanData[(int)CHAN_ID.IF_VOLUME].OnAct = true;//PPIP
            _chanData[(int)CHAN_ID.IB_VOLUME].OnAct = true;//COC
            string sn = "--------";
            try
            {
                // The third dotted field of the version text is compared as a number to choose
                // between the BN and SN serial queries. A version without three fields, or any
                // failure, keeps the placeholder serial.
                string[] versions = _version.Split('.');
                if (versions.Length == 3)
                {
                    int date = AConvert.ToInt32(versions[2]);
                    if (date>=180825)
                    {
                        ret =SendData(string.Format("SV{0}BN ?", _sysCfg.CmdId), 5000);//BN USBN
                    }
                    else
                    {
                        ret = SendData(string.Format("SV{0}SN ?", _sysCfg.CmdId), 5000);//BN USBN
                    }
                    sn = ret.Split(' ')[1];
                }
            }
            catch { }
            SN = sn;
            _children.Clear();
            // One child per MODULE_ID (five in all); the serial is filled in only for present
            // modules.
            foreach (MODULE_ID module in Enum.GetValues(typeof(MODULE_ID)))
            {
                ModuleBase mod = new ModuleBase();
                mod.Name = module.ToString();
                if(IsExist(module))
                {
                    mod.SN = GetSN(module);
                }
                _children.Add(mod);
            }
            if(StateChanged!=null)
            {
                StateChanged(this);
            }
        }
        /// <summary>
        /// Raises the initial-connect error on the first attempt only; ConnectTried clears it after
        /// that attempt.
        /// </summary>
        protected override void ConnectBeginTrying()//开始尝试连接时
        {
            if (_firstConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (UInt32)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, true);
                _firstConnect = false;
            }
        }
        /// <summary>
        /// Called after each connection attempt. It clears the initial-connect error and sets the
        /// disconnect error from the link state. On success it resets the failure count and
        /// republishes every configured channel.
        /// </summary>
        protected override void ConnectTried()//每尝试一次连接
        {
            if (StateChanged != null)
            {
                StateChanged(this);
            }
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (UInt32)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, false);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (UInt32)ErrorHandler.BASIC_MODULE_ERRORDEF.DISCONNECT, !bIsConnect);
            if (bIsConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (UInt32)ErrorHandler.BASIC_MODULE_ERRORDEF.TIMEOUT_2S, true);
                _connectFailedTimes = 0;
                Log.Info(_sysCfg.Name + "连接成功...");
                RefreshDataState();
            }
            else
            {
                _connectFailedTimes++;
                // Failure count trace: attempt 3 opens a second connection on port 9300 and, if
                // that succeeds, holds it 1 s, closes it and blocks 15 s. Attempts 4 to 10 do
                // nothing. Attempt 11 republishes all channel states once, only with a DataChanged
                // subscriber. After that the count stays at 12, so neither step repeats.
                if (_connectFailedTimes == 3)
                {
                    Client cl = new Client();
                    if (cl.connect(_sysCfg.IP, 9300))
                    {
                        Log.Error(_sysCfg.Name + "复位成功,等待重新连接...");
                        Thread.Sleep(1000);
                        cl.disconnect();
                        Thread.Sleep(15000);
                    }
                }
                else if (_connectFailedTimes > 10)
                {
                    if (_connectFailedTimes == 11)
                    {
                        if (DataChanged != null)
                        {
                            Log.Error(_sysCfg.Name + "复位失败...");
                            RefreshDataState();
                        }
                    }
                    _connectFailedTimes = 12;
                }
            }
        }
        /// <summary>
        /// One polling round: five fixed queries, then inlet volume and detector status queries for
        /// present modules only, each with a timeout of 5000 and a 200 ms pause. An empty reply
        /// ends the round with false before RefreshIgn and the period commands run.
        /// </summary>
        protected override bool PeriodSend()
        {
            // The query order is fixed, and every reply must be non-empty for the round to go on.
            string[] strCmds = new string[5] { "DT{0}PR", "CM{0}SA", "CM{0}DC ?", "CM{0}ST ?","DT{0}MT" };

            foreach (string strCmd in strCmds)
            {
                string ret = SendData(string.Format(strCmd, _sysCfg.CmdId),5000);
                if (string.IsNullOrEmpty(ret)) { return false; }
                Thread.Sleep(200);
            }
            if (_moduleData[(int)MODULE_ID.FRONT_INLET].isExist)
            {
                string ret = SendData(string.Format("J1{0}VA ?", _sysCfg.CmdId),5000);
                if (string.IsNullOrEmpty(ret)) { return false; }
                Thread.Sleep(200);
            }
             if(_moduleData[(int)MODULE_ID.BACK_INLET].isExist)
            {
                string ret = SendData(string.Format("J2{0}VA ?", _sysCfg.CmdId), 5000);
                if (string.IsNullOrEmpty(ret)) { return false; }
                Thread.Sleep(200);
            }
            if (_moduleData[(int)MODULE_ID.FRONT_DET].isExist)
            {
                string ret = SendData(string.Format("DF{0}ST", _sysCfg.CmdId), 5000);
                if (string.IsNullOrEmpty(ret)) { return false; }
                Thread.Sleep(200);
            }
            if (_moduleData[(int)MODULE_ID.BACK_DET].isExist)
            {
                string ret = SendData(string.Format("DB{0}ST", _sysCfg.CmdId), 5000);
                if (string.IsNullOrEmpty(ret)) { return false; }
                Thread.Sleep(200);
            }
            RefreshIgn();
            RunCmds(_sysCfg.PeriodCmds);


            return true;
        }

       
        


        /// <summary>
        /// Called once per PeriodSend round. For each igniter bound to a connected detector, it
        /// reads the ignition step and flame status and compares them with the last round's values
        /// in FIDIgnData. It then takes over or releases the detector's three gas channels through
        /// forced SetOnOff and SetFlow calls, saving the user's on states and flows and later
        /// restoring them.
        /// </summary>
        private void RefreshIgn()
        {
            try
            {
                for (int i = 0; i < _fidIgniter.Count; i++)
                {
                    if (_fidIgniter[i].FID != null)
                    {
                        // Unconnected detectors are skipped and keep their last step, so after a
                        // reconnect the new step is compared with the one seen before.
                        if (_fidIgniter[i].FID.GetState() != ModuleState.UNCONNECTED)
                        {
                            
                            // Any exception while reading or acting ends this round in the catch
                            // below, and later igniters wait for the next poll.
                            int ignstep = Convert.ToInt32(_fidIgniter[i].FID.GetData(_sysCfg.FIDCfg[i].IgnStepName).Value);
                            FIDFlameStatus ignstatus = (FIDFlameStatus)Convert.ToInt32(_fidIgniter[i].FID.GetData(_sysCfg.FIDCfg[i].IgnStatusName).Value);
                            // Flame loss is logged with the detector's three actual flows when the
                            // status falls to FAIL or TRY from ON.
                            if ((ignstatus == FIDFlameStatus.FAIL)
                                ||(ignstatus == FIDFlameStatus.TRY))
                            {
                                if(_fidIgniter[i].Flame == FIDFlameStatus.ON)
                                {
                                    Log.Error(string.Format("{0}熄火,H2={1},Air={2},N2={3}",
                                        _fidIgniter[i].FID.GetName(), _chanData[6+i*3].FlowAct, _chanData[7+i*3].FlowAct, _chanData[8+i*3].FlowAct));
                                }
                                
                            }
                            // With no flame (FAIL or OFF), H2 is taken over and switched off
                            // once. The user's H2 on-state and flow are saved first, so a later
                            // release restores them.
                            if ((ignstatus == FIDFlameStatus.FAIL)
                             || (ignstatus == FIDFlameStatus.OFF))
                            {
                                if (_fidIgniter[i].GasFree[0] == true)
                                {//强制检测器氢电PID 关闭点火前PID
                                        
                                    _fidIgniter[i].OnGas[0] = _chanData[3*(2+i) + 0].OnSet;
                                    _fidIgniter[i].UsrGas[0] = _chanData[3 * (2 + i) + 0].FlowSet;
                                    SetOnOff((MODULE_ID)(2 + i), 0, false,true);
                                    _fidIgniter[i].GasFree[0] = false;
                                }
                            }

                            // On start (0 to a positive step) or restart (the step went down but
                            // stays positive), the free channels' user values are saved and all
                            // three channels are held. N2 is forced off, air is turned on at
                            // AirFlow, and H2 is turned on at zero flow.
                            if ((_fidIgniter[i].IgnStep == 0 && ignstep > 0) || (_fidIgniter[i].IgnStep > ignstep) && ignstep >0)
                            {//点火开始//点火结束
                                for (int j=0;j<3;j++)
                                {
                                    if (_fidIgniter[i].GasFree[j] == true) //强制检测器气路自由状态
                                    {
                                        _fidIgniter[i].UsrGas[j] = _chanData[3 * (2 + i) + j].FlowSet;
                                        _fidIgniter[i].OnGas[j] = _chanData[3 * (2 + i) + j].OnSet;
                                    }
                                }
                                
                                 _fidIgniter[i].GasFree[1] = false;
                                _fidIgniter[i].GasFree[0] = false;
                                _fidIgniter[i].GasFree[2] = false;
                                SetOnOff((MODULE_ID)(2 + i), 2, false, true);//强制检测器氮电PID off
                                SetOnOff((MODULE_ID)(2 + i), 1, true,true);//强制检测器空气电PID on
                                SetOnOff((MODULE_ID)(2 + i), 0, true,true);//强制检测器氢电PID on
                                SetFlow((MODULE_ID)(2 + i), 0, 0, true);//强制检测器氢电PID 0
                                SetFlow((MODULE_ID)(2 + i), 1, _sysCfg.FIDCfg[i].AirFlow, true);//强制检测器空气电PID AirFlow
                            }
                            else if (ignstep == 0 && _fidIgniter[i].IgnStep != 0)
                            {
                                if (Convert.ToInt32(_fidIgniter[i].FID.GetData(_sysCfg.FIDCfg[i].IgnStatusName).Value) == (int)FIDFlameStatus.FAIL)
                                {
                                    Log.Info("Igniter fail,SEPC turn off gas automatically");
                                    _fidIgniter[i].GasFree[1] = true;
                                    _fidIgniter[i].GasFree[0] = false;
                                    _fidIgniter[i].GasFree[2] = true;

                                    SetOnOff((MODULE_ID)(2 + i), 0, false,true);//强制检测器氢电PID off
                                    SetOnOff((MODULE_ID)(2 + i), 1, _fidIgniter[i].OnGas[1],false);//恢复检测器空气电PID On
                                    SetOnOff((MODULE_ID)(2 + i), 2, _fidIgniter[i].OnGas[2],false);//恢复检测器氮电PID On
                                    SetFlow((MODULE_ID)(2 + i), 1, _fidIgniter[i].UsrGas[1],false);//恢复检测器空气电PID AirFlow
                                    SetFlow((MODULE_ID)(2 + i), 2, _fidIgniter[i].UsrGas[2],false);//恢复检测器氮电PID AirFlow

                                }
                                else
                                {
                                    _fidIgniter[i].GasFree[1] = true;
                                    _fidIgniter[i].GasFree[0] = true;
                                    _fidIgniter[i].GasFree[2] = true;
                                    SetOnOff((MODULE_ID)(2 + i), 1, _fidIgniter[i].OnGas[1], false);//恢复检测器空气电PID On
                                    SetOnOff((MODULE_ID)(2 + i), 0, _fidIgniter[i].OnGas[0], false);//恢复检测器氢电PID On
                                    SetOnOff((MODULE_ID)(2 + i), 2, _fidIgniter[i].OnGas[2], false);//恢复检测器氮电PID On
                                    SetFlow((MODULE_ID)(2 + i), 1, _fidIgniter[i].UsrGas[1], false);//恢复检测器空气电PID AirFlow
                                    SetFlow((MODULE_ID)(2 + i), 0, _fidIgniter[i].UsrGas[0], false);//恢复检测器氢电PID AirFlow
                                    SetFlow((MODULE_ID)(2 + i), 2, _fidIgniter[i].UsrGas[2], false);//恢复检测器氮电PID AirFlow
                                }
                            }

                            // H2 ramp on each new step from 1 to 10: flow = (Max-Min)*step/10 +
                            // Min. For example, Min 20, Max 60 and step 5 give 40 sccm, and step
                            // 10 gives Max.
                            if ((ignstep > 0)&&(ignstep <= 10) && (_fidIgniter[i].IgnStep != ignstep))
                            {//设置氢气流量设置过程中,此时pid已经关闭
                                _fidIgniter[i].GasFree[0] = false;
                                double dFlow = (_sysCfg.FIDCfg[i].MaxH2Flow - _sysCfg.FIDCfg[i].MinH2Flow) * Convert.ToDouble(ignstep) / 10.0 + _sysCfg.FIDCfg[i].MinH2Flow;
                                SetFlow((MODULE_ID)(2 + i), 0, dFlow,true);
                            }
                            // Step 100 or above forces H2 flow to 0 on every poll, not only when
                            // the step changes.
                            if (ignstep >= 100)
                            {
                                
                                    _fidIgniter[i].GasFree[0] = false;
                                SetFlow((MODULE_ID)(2 + i), 0, 0,true);
                            }

                            // Release on a new step: above 28 frees air, above 26 frees H2 and N2,
                            // and each release restores the user's on state and flow once. Steps
                            // 27 and 28 therefore release H2 and N2 but still hold air.
                            if (ignstep > 28 && ignstep < 100 && _fidIgniter[i].IgnStep != ignstep)
                            {
                                if (_fidIgniter[i].GasFree[1] == false)//强制检测器空气电PID De-select
                                {
                                    _fidIgniter[i].GasFree[1] = true;
                                    SetOnOff((MODULE_ID)(2 + i), 1, _fidIgniter[i].OnGas[1], false);//恢复检测器空气电PID On
                                    SetFlow((MODULE_ID)(2 + i), 1, _fidIgniter[i].UsrGas[1], false);//恢复检测器空气电PID AirFlow
                                }
                            }
                            if (ignstep > 26 && ignstep < 100 && _fidIgniter[i].IgnStep != ignstep)
                            {
                                if (_fidIgniter[i].GasFree[0] == false)//强制检测器氢电PID De-select
                                {
                                    _fidIgniter[i].GasFree[0] = true;
                                    SetOnOff((MODULE_ID)(2 + i), 0, _fidIgniter[i].OnGas[0], false);//恢复检测器氢电PID On
                                    SetFlow((MODULE_ID)(2 + i), 0, _fidIgniter[i].UsrGas[0], false);//恢复检测器氢电PID AirFlow
                                }
                            }
                            if (ignstep > 26 && ignstep < 100 && _fidIgniter[i].IgnStep != ignstep)
                            {
                                if (_fidIgniter[i].GasFree[2] == false)//强制检测器氮电PID De-select
                                {
                                    _fidIgniter[i].GasFree[2] = true;
                                    SetOnOff((MODULE_ID)(2 + i), 2, _fidIgniter[i].OnGas[2], false);//恢复检测器氮电PID On
                                    SetFlow((MODULE_ID)(2 + i), 2, _fidIgniter[i].UsrGas[2], false);//恢复检测器氮极电PID AirFlow
                                }
                            }
                            // Stored last so that every comparison above used the previous poll's
                            // step and status.
                            _fidIgniter[i].IgnStep = ignstep;
                            _fidIgniter[i].Flame = ignstatus;
                        }

                    }
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }


        /// <summary>
        /// Timed ignition sequence of about 20 s for detector index 0 (front) or 1 (back). At i=2,
        /// H2 goes on and air and N2 go off. At i=4, air goes on at 40. From i=5 to 18, air ramps
        /// as (240*(i-4))/14+40 with integer division, so i=5 gives 57 and i=18 gives 280. At i=19
        /// the saved air setpoint returns and N2 goes on. The on/off calls are not forced, so an
        /// ignition hold still parks them.
        /// </summary>
        private void threadFIDIgn(object obj)
        {
            int index = (int)obj;
            MODULE_ID module = MODULE_ID.FRONT_DET;
            try
            {
                if (index == 0)
                {
                    module = MODULE_ID.FRONT_DET;
                }
                else
                {
                    module = MODULE_ID.BACK_DET;
                }

                _FIDIgnAirUserFlow[index] = _chanData[(int)module * 3 + 1].FlowSet;
                for (int i = 0; i <= 19; i++)
                {
                    if (i == 2)  {  SetOnOff(module, 0, true); SetOnOff(module, 1, false); SetOnOff(module, 2, false); }
                    else if (i == 4) {   SetOnOff(module, 1, true); SEPC.GetInstance().SetFlow(module, 1, 40.00,true); }
                    else if ((i < 19) && (i > 4)) {  SEPC.GetInstance().SetFlow(module, 1, (240 * (i - 4)) / 14 + 40,true); }
                    else if (i == 19) { SEPC.GetInstance().SetFlow(module, 1, _FIDIgnAirUserFlow[index],true); SetOnOff(module, 2, true); }
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Closed form for the amplitude a of v = a(1 - e^(-b·f)) from v1 at flow f and v3 at flow
        /// 3f. With r = v3/v1, the result equals 2·v1/(3 - sqrt(4r-3)). A negative radicand gives
        /// NaN, and v3 = 3·v1 divides by zero.
        /// </summary>
        private double CalcFSAlpha(double v1, double v3)
        {
            double tp1 = -Math.Pow(4 * v3 * Math.Pow(v1, 3) - 3 * Math.Pow(v1, 4), 0.5);
            double tp2 = 3 * Math.Pow(v1, 2);
            double tp3 = 2 * (v3 - 3 * v1);
            return (tp1-tp2)/tp3;

        }
        /// <summary>
        /// Solves v1 = alpha(1 - e^(-beta·flow)) for beta; for example, alpha 2 and v1 1 at flow 50
        /// give ln 2/50 ≈ 0.01386.
        /// </summary>
        private double CalcFSBeta(double flow, double alpha, double v1)
        {
            return Math.Log(alpha / (alpha - v1)) / flow;
        }
        /// <summary>
        /// Amplitude from readings at flows f and 2f: with x = e^(-b·f), v2/v1 = 1 + x, which gives
        /// a = v1²/(2·v1 - v2). For example, a = 2 and x = 0.5 give v1 1 and v2 1.5, which returns
        /// 2.
        /// </summary>
        private double NewCalcFSAlpha(double v1, double v2)
        {
            return (v1 * v1) / (2 * v1 - v2);
        }
        /// <summary>
        /// Laplace expansion along the first row of a row-major square matrix, recursing on each
        /// minor; ranks above 4 return 0. For [a b; c d] the terms are a·d and -b·c. The minor
        /// buffer is reused for each column, which works because each recursive call finishes
        /// before the next column overwrites it.
        /// </summary>
        private double Determinant(double[] matrix, int rank)
        {
            int i, j, k;
            double result=0;
            double[] smatrix = new double[16];

            if (rank > 4) { return 0; }  // 根据所需精度情况调整阶数上限 只处理4阶以内
            if (rank == 1) { return matrix[0]; } // 一阶行列式结果就是矩阵的内容 

            result = 0;   // 初始化结果 非常重要
            for (i = 0; i < rank; i++)
            {	// 余子式矩阵构造循环
                for (j = 1; j < rank; j++)
                {
                    for (k = 0; k < rank; k++)
                    {  // 过滤目前处理列
                        if (k != i)
                        {
                            smatrix[(j - 1) * (rank - 1) + ((k < i) ? k : k - 1)] = matrix[j * rank + k];
                        }
                    }
                }
                result += (i % 2 == 0 ? 1 : -1) * matrix[i] * Determinant(smatrix, rank - 1);
            }
            return result;
        }
        /// <summary>
        /// Solves a linearised 3x3 system by Cramer's rule, replacing column 1 to get the alpha
        /// change per degree. The unknowns are the zero-flow drift and the changes in alpha and
        /// beta. Their coefficients at flow1 and flow2 are 1 - e^(-beta·f) and alpha·f·e^(-beta·f),
        /// the partial derivatives of alpha(1 - e^(-beta·f)). The first row pins the drift to
        /// (dv[0]-dv[4])/t1, and the right side holds each flow's absolute reading change over t1.
        /// </summary>
        private double CalcFsdAlpha(double alpha, double beta, double[] temp, double[] dv, double flow1, double flow2, int offset)
        {
            double[] matrix1 = new double[9];
            double result2 = 0;
            double t1 = temp[0] - temp[1];
            matrix1[0] = (dv[0] - dv[4]) / t1;  matrix1[1] = 0; matrix1[2] = 0;
            matrix1[3] = (dv[0] - dv[4]) / t1; matrix1[4] = 1 - Math.Exp(-beta * flow1); matrix1[5] = alpha * flow1 * Math.Exp(-beta * flow1);
            matrix1[6] = (dv[0] - dv[4]) / t1; matrix1[7] = 1 - Math.Exp(-beta * flow2); matrix1[8] = alpha * flow2 * Math.Exp(-beta * flow2);
            result2 = Determinant(matrix1, 3);
            matrix1[1] = (dv[0] - dv[4]) / t1;
            matrix1[4] = (dv[0] + dv[1 + offset] - (dv[4] + dv[5 + offset])) / t1;
            matrix1[7] = (dv[0] + dv[2 + offset] - (dv[4] + dv[6 + offset])) / t1;
            return Determinant(matrix1, 3) / result2;
        }
        /// <summary>
        /// Same system as CalcFsdAlpha, with the right-hand side placed in column 2, giving the
        /// beta change per degree.
        /// </summary>
        private double CalcFsdBeta(double alpha, double beta, double[] temp, double[] dv, double flow1, double flow2, int offset)
        {
            double[] matrix1 = new double[9];
            double result2 = 0;
            double t1 = temp[0] - temp[1];
            matrix1[0] = (dv[0] - dv[4]) / t1; matrix1[1] = 0; matrix1[2] = 0;
            matrix1[3] = (dv[0] - dv[4]) / t1; matrix1[4] = 1 - Math.Exp(-beta * flow1); matrix1[5] = alpha * flow1 * Math.Exp(-beta * flow1);
            matrix1[6] = (dv[0] - dv[4]) / t1; matrix1[7] = 1 - Math.Exp(-beta * flow2); matrix1[8] = alpha * flow2 * Math.Exp(-beta * flow2);
            result2 = Determinant(matrix1, 3);
            matrix1[2] = (dv[0] - dv[4]) / t1;
            matrix1[5] = (dv[0] + dv[1 + offset] - (dv[4] + dv[5 + offset])) / t1;
            matrix1[8] = (dv[0] + dv[2 + offset] - (dv[4] + dv[6 + offset])) / t1;
            return Determinant(matrix1, 3) / result2;
        }
        /// <summary>
        /// Fits a cubic c0 + c1·x + c2·x² + c3·x³ through readings v[0..3] taken at flows 0, f, 3f
        /// and 9f using Cramer's rule; result[i] is the coefficient of x^i. The matrix is rebuilt
        /// on each pass so that only column i is replaced.
        /// </summary>
        private double[] CalcFsNewParam(int[] v, double flow)
        {
            double[] matrix11 = new double[16];
            double result1=0;
            double[] result = new double[4];

            for (int i = 0; i < 4; i++)
            {
                matrix11[0] = 1; matrix11[1] = 0; matrix11[2] = 0; matrix11[3] = 0;
                matrix11[4] = 1; matrix11[5] = flow; matrix11[6] = flow * flow; matrix11[7] = flow * flow * flow;
                matrix11[8] = 1; matrix11[9] = 3 * flow; matrix11[10] = 9 * flow * flow; matrix11[11] = 27 * flow * flow * flow;
                matrix11[12] = 1; matrix11[13] = 9 * flow; matrix11[14] = 81 * flow * flow; matrix11[15] = 729 * flow * flow * flow;
                result1 = Determinant(matrix11, 4);
                matrix11[i] = v[0]; matrix11[4 + i] = v[1]; matrix11[8 + i] = v[2]; matrix11[12 + i] = v[3];
                result[i] = Determinant(matrix11, 4) / result1;
            }
            return result;
        }
        /// <summary>
        /// Three-segment fit from built-in readings in groups of five per temperature. The first
        /// reading of each group is the baseline, and the rest are scaled by 0x3333 relative to it,
        /// treated as flows 60, 120, 240 and 480 (v4 doubling). Each segment's alpha comes from
        /// NewCalcFSAlpha on a doubling pair and its beta from CalcFSBeta. Returns a labelled
        /// parameter line followed by a 50-point table.
        /// </summary>
        public string NewCalFlowSensor()
        {
            double v4 = 60;
            double[] v5 = new double[] { 27, 40 };
            int[] v6 = new int[] { 13019, 14619, 16071, 18437, 21696, 13019, 14619, 16071, 18437, 21696 };
            double a = 0;
            double b = 0;
            double c = 0;
            double e = 0;
            double f = 0;
            double g = 0;
            double h = 0;
            double i = 0;
            double j = 0;
            double k = 0;
            double l = 0;
            double m = 0;
            double p = 0;
            double q = 0;
            double[] t = new double[10];
            t[0] = (v6[0] / (float)0x3333);
            t[1] = ((v6[1] / (float)0x3333) - t[0]);
            t[2] = ((v6[2] / (float)0x3333) - t[0]);
            t[3] = ((v6[3] / (float)0x3333) - t[0]);
            t[4] = ((v6[4] / (float)0x3333) - t[0]);
            t[5] = (v6[5] / (float)0x3333);
            t[6] = ((v6[6] / (float)0x3333) - t[5]);
            t[7] = ((v6[7] / (float)0x3333) - t[5]);
            t[8] = ((v6[8] / (float)0x3333) - t[5]);
            t[9] = ((v6[9] / (float)0x3333) - t[5]);
            g = t[0];
            a = NewCalcFSAlpha(t[1], t[2]);
            f = CalcFSBeta(v4, a, t[1]);
            b = NewCalcFSAlpha(t[2], t[3]);
            e = CalcFSBeta(2 * v4, b, t[2]);
            c = NewCalcFSAlpha(t[3], t[4]);
            h = CalcFSBeta(4 * v4, c, t[3]);
            // Table point pd sits at flow pd·10. With v4 = 60, points up to 18 use the low
            // segment, points up to 36 the mid segment, and the rest the high segment; each value
            // is then scaled back by 0x3333.
            double[] pf = new double[50];
            for (int pd = 0; pd < 50; pd++)
            {
                double l1, l2;
                if (pd <= (int)((3 * v4) / 10))
                {
                    l1 = a;
                    l2 = f;
                }
                else if (pd <= (int)((6 * v4 / 10)))
                {
                    l1 = b;
                    l2 = e;
                }
                else
                {
                    l1 = c;
                    l2 = h;
                }
                pf[pd] = g + l1 * (1 - Math.Exp(-l2 * pd * 10));
                pf[pd] *= 0x3333;
            }
            g = t[0];
            q = v5[0];
            // Baseline drift per degree between the two temperatures, here divided by 27 - 40 =
            // -13; ref_temp is the first temperature, and switch_flow (p) stays 0.
            i = (t[0] - t[5]) / (v5[0] - v5[1]);
            if (v6[5] != 0 && v6[6] != 0)
            {
                j = CalcFsdAlpha(a, f, v5, t, v4, 3 * v4, 0);
                k = CalcFsdBeta(a, f, v5, t, v4, 3 * v4, 0);
                l = CalcFsdAlpha(c, h, v5, t, v4 * 3, v4 * 9, 1);
                m = CalcFsdBeta(c, h, v5, t, v4 * 3, v4 * 9, 1);
            }
            else { j = 0; k = 0; }
            return
                string.Format("alpha_low:{0} beta_low:{1} alpha_high:{2} beta_high:{3} offset:{4} switch_flow:{5} da_dt:{6} db_dt:{7} da_dt_high:{8} db_dt_high:{9} dvo_dt:{10} ref_temp:{11} alpha_mid:{12} beta_mid:{13}\n", a, f, c, h, g, p, j, k, l, m, i, q, b, e)
                + string.Join(",", pf);
        }
        /// <summary>
        /// Two-segment fit from built-in readings in groups of four per temperature. The low
        /// segment comes from readings at 48.5 and 145.5, since CalcFSAlpha works on an f, 3f pair,
        /// and the high segment from 145.5 and 436.5. Output: the parameter line, a 50-point table,
        /// then three low-curve points at flows 16.7, 22.5 and 45.
        /// </summary>
        public string CalFlowSensor()
        {

            double v1 = 0;
            double v2 = 0;
            double v3 = 48.5;
            double v4 = 1000;
            double[] v5 = new double[] { 25, 40 };
            int[] v6 = new int[] { 12960, 14257, 16577, 21261, 12960, 14257, 16577, 21261 };
            double a = 0;
            double b = 0;
            double c = 0;
            double d = 0;
            double e = 0;
            double f = 0;
            double g = 0;
            double h = 0;
            double i = 0;
            double j = 0;
            double k = 0;
            double l = 0;
            double[] t = new double[8];
            t[0] = (v6[0] / (float)0x3333);
            t[1] = ((v6[1] / (float)0x3333) - t[0]);
            t[2] = ((v6[2] / (float)0x3333) - t[0]);
            t[3] = ((v6[3] / (float)0x3333) - t[0]);
            t[4] = (v6[4] / (float)0x3333);
            t[5] = ((v6[5] / (float)0x3333) - t[4]);
            t[6] = ((v6[6] / (float)0x3333) - t[4]);
            t[7] = ((v6[7] / (float)0x3333) - t[4]);
            a = CalcFSAlpha(t[1], t[2]);
            c = CalcFSBeta(v3, a, t[1]);
            // A zero fourth reading disables the high segment and sets switch_flow to 65535;
            // otherwise the switch is at 3·48.5 = 145.5.
            if (v6[3] != 0)
            {
                b = CalcFSAlpha(t[2], t[3]);
                d = CalcFSBeta(3 * v3, b, t[2]);
                g = 3 * v3;
            }
            else
            {
                b = 0; d = 0; g = 65535;
            }
            e = t[0];
            j = v5[0];
            k = (t[0] - t[4]) / (v5[0] - v5[1]);
            if (v6[5] != 0 && v6[6] != 0)
            {
                h = CalcFsdAlpha(a, c, v5, t, v3, v3 * 3, 0);
                i = CalcFsdBeta(a, c, v5, t, v3, v3 * 3, 0);
                f = CalcFsdAlpha(b, d, v5, t, v3 * 3, v3 * 9, 1);
                l = CalcFsdBeta(b, d, v5, t, v3 * 3, v3 * 9, 1);
            }
            else { h = 0; i = 0; }

            double[] p1 = new double[50];
            double p2 = (e + b * (1 - Math.Exp(-d * (v3 * 3)))) * 0x3333;
            double p3 = (e + b * (1 - Math.Exp(-d * (v3 * 6)))) * 0x3333;
            double p4 = (e + b * (1 - Math.Exp(-d * (v3 * 9)))) * 0x3333;
            double p6 = p3 - (p3 - p2) * v1;
            double p7 = (p6 - p3) / (p3 - p4);
            // Point s sits at flow s·10. With v3 = 48.5, points up to 14 use the low segment, 15
            // to 29 get the v1 correction, 30 to 42 the p7 correction, and 44 to 49 the v2
            // correction; point 43 stays as computed. With v1 = v2 = 0, p6 equals p3, so p7 is 0
            // and no correction adds anything.
            for (int s = 0; s < 50; s++)
            {
                double l1, l2;
                if (s <= (int)((v3 * 3) / 10))
                {
                    l1 = a;
                    l2 = c;
                }
                else
                {
                    l1 = b;
                    l2 = d;
                }
                p1[s] = e + l1 * (1 - Math.Exp(-l2 * (s * 10)));
                p1[s] *= 0x3333;
                if (s > (int)((v3 * 3) / 10) && s <= (int)((v3 * 6 / 10)))
                {
                    p1[s] = p1[s] + (p1[s] - p2) * v1;
                }
                else if (s > (int)((v3 * 6 / 10)) && s < (int)((v3 * 9 / 10)))
                {
                    p1[s] = p1[s] + (p1[s] - p4) * p7;
                }
                else if (s > (int)((v3 * 9 / 10)) && s <= (int)(v4 / 10))
                {
                    p1[s] = p1[s] + (p1[s] - p4) * v2;
                }
            }
            // Low-curve values at flows 16.7, 22.5 and 45 in raw units, appended after the table.
            double p8 = (e + a * (1 - Math.Exp(-c * 16.7))) * 0x3333;
            double p9 = (e + a * (1 - Math.Exp(-c * 22.5))) * 0x3333;
            double pa = (e + a * (1 - Math.Exp(-c * 45))) * 0x3333;
            double[] pb = new double[50];
            for (int s = 0; s < 50; s++)
            {
                if (p1[s] > p2 && p1[s] <= p6)
                {
                    pb[s] = (p1[s] + p2 * v1) / (1 + v1);
                }
                else if (p1[s] > p6 && p1[s] <= p4)
                {
                    pb[s] = (p1[s] + p4 * p7) / (1 + p7);
                }
                else if (p1[s] > p4)
                {
                    pb[s] = (p1[s] + p4 * v2) / (1 + v2);
                }
            }
            String strret
            = string.Format("alpha_low:{0} beta_low:{1} alpha_high:{2} beta_high:{3} offset:{4} switch_flow:{5} da_dt:{6} db_dt:{7} da_dt_high:{8} db_dt_high:{9} dvo_dt:{10} ref_temp:{11}\n",
             a, c, b, d, e, g, h, i, f, l, k, j);
            strret += string.Join(",", p1) + ",";
            strret += p8.ToString() + ",";
            strret += p9.ToString() + ",";
            strret += pa.ToString();
            return strret;
        }
        /// <summary>
        /// Evaluates the temperature-compensated low-segment curve for fixed sample coefficients at
        /// temp 13 and flow 110. The compensation table is interpolated at the curve value. With
        /// dadT and dbdT zero every entry is 0, so the result is (tmx + offset +
        /// dVodT·temp)·0x3333, roughly 32060.
        /// </summary>
        public double CaliTest()
        {
            var x = CalFlowSensor();
            double alpha_low = 0;
            double beta_low = 0;
            double offset = 0;
            double dVodT = 0;
            double dadT = 0;
            double dbdT = 0;
            double temp = 0;
            double flow = 0;

            alpha_low = 2.206054967778242; beta_low = 0.009800939611323905; offset = 0.9942778; dadT = 0;
            dbdT = 0; dVodT = -0.00028757; temp = 13; flow = 110;

            var x1 = offset + dVodT * temp + (alpha_low + dadT * temp) * (1 - Math.Exp(-(beta_low + dbdT * temp) * flow));
            // Entry i is the compensation at the normalised curve value (i·2048/0x3333)/alpha_low;
            // the 33 entries cover curve values up to about 5.0.
            double[] ltable = new double[33];
            for (int i = 0; i < 33; i++)
            {
                double _x = ((i << 11) / (double)0x3333 / alpha_low);
                ltable[i] = _x * dadT - alpha_low / beta_low * Math.Log(1 - _x) * (1 - _x) * dbdT;
            }
            double tmx = alpha_low * (1 - Math.Exp(-beta_low * flow));
            // Table position of the curve value: tmx ≈ 1.4555 gives about 9.31, so entries 9 and
            // 10 are blended by the fraction 0.31. A position of 32 or more would read past the
            // table.
            double inx = (tmx * (0x3333) / 2048);
            double ret = ltable[(int)inx];
            ret = (ltable[(int)inx + 1] - ret) * (inx % 1) + ret;
            ret *= temp;
            return (tmx + ret + offset + dVodT * temp) * 0x3333;
        }

        /// <summary>
        /// Returns the pressure rise P - Po that drives the given flow through a restrictor. It
        /// solves flow = alpha(P² - Po²)/T^(1+N) + beta(P - Po)/sqrt(T) for the positive root P,
        /// with N taken from _N for the gas. Zero flow gives 0, and the result is clamped to
        /// 0..1000.
        /// </summary>
        public double ConvertDetFlowToPres(int gastype, double alpha, double beta, double temp, double Po, double flow)
        {
            double a, b, c, d, e, f, g, h, i;
            double _n = Math.Pow(temp, 0.5);
            i = Math.Pow(temp, 1 + _N[gastype]);
            a = alpha; b = beta; f = Po * Po; d = a / i; e = b / _n; g = flow + a * f / i + b * Po / _n;
            h = (-e + Math.Pow(e * e + 4 * d * g, 0.5)) / (2 * (d)) - Po;

            if (h > 1000) { return 1000; }
            else if (h < 0) { return 0; }
            return h;
        }

        /// <summary>
        /// Fits alpha and beta from two measurements a and b, each a temperature, inlet and outlet
        /// pressure and flow, and returns either an error text or a configuration command. The
        /// model solved is U·T^(N+1)·Q = alpha(P1² - P2²) + beta·U·T^(N+0.5)(P1 - P2)/sqrt(M),
        /// using the gas's U, M and N.
        /// </summary>
        public string CalcDetFritData(int position, GAS_TYPE gastype, double Ta, double P1a, double P2a, double Qa, double Tb, double P1b, double P2b, double Qb,double offset=0,double offsetK=0)
        {
            int type = (int)gastype;
            double U, M, N;
            double alpha = 0;
            double beta = 0;

            U = _U[type]; M = _M[type]; N = _N[type];

            // Flow correction before fitting; for example, Qa 100 with offset 10 and offsetK 0.02
            // becomes 100 + 90·0.02 = 101.8.
            Qa = Qa + (Qa - offset) * offsetK;
            Qb = Qb + (Qb - offset) * offsetK;

            alpha = U * (Math.Pow(Ta, N + 1) * Math.Pow(Tb, N + 0.5) * (P1b - P2b) * Qa - Math.Pow(Tb, N + 1) * Math.Pow(Ta, N + 0.5) * (P1a - P2a) * Qb);
            alpha /= ((P1a - P2a) * (P1b - P2b) * (Math.Pow(Tb, N + 0.5) * (P1a + P2a) - Math.Pow(Ta, N + 0.5) * (P1b + P2b)));
            beta = Math.Pow(M, 0.5) * (U * Math.Pow(Ta, N + 1) * Qa - alpha * (P1a * P1a - P2a * P2a));
            beta /= (U * Math.Pow(Ta, N + 0.5) * (P1a - P2a));
            // A negative beta falls back to a pure quadratic fit through measurement b alone.
            if (beta < 0)
            {
                alpha = U * Math.Pow(Tb, N + 1) * Qb / (P1b * P1b - P2b * P2b);
                beta = 0;
            }
            if (alpha <= 0.0) { return string.Format("{0} Error: alpha<=0", gastype); }
            // Both coefficients are scaled by 273.15/298.15, then divided by U and sqrt(M) to give
            // the form ConvertDetFlowToPres evaluates. The command prints them to three decimals,
            // followed by the gas's _maxflow value.
            alpha = alpha * 273.15 / 298.15;
            beta = beta * 273.15 / 298.15;
            //结果为FID
            alpha /= U;
            beta /= Math.Sqrt(M);
            return string.Format("TP{0}YQ 2,{1},{2},{3:0.000},{4:0.000},{5:0.000}", _sysCfg.CmdId, position, (int)gastype, alpha, beta, _maxflow[(int)gastype]);
        }

        /// <summary>
        /// 接收DTMT消息
        /// </summary>
        private bool doDTMT(string strCmd, string strParam)
        {
            // The reply carries five temperature voltages, then five temperatures converted from
            // kelvin to °C, so 298.15 becomes 25. A reply with fewer than ten fields throws out of
            // this handler.
            string[] args = strParam.Split(',');
            for (int i = 0; i < 5; i++)
            {
                _moduleData[i].tempVolt = Convert.ToUInt32(args[i]);
                _moduleData[i].tempC = Convert.ToDouble(args[i + 5]) - 273.15;
            }
            return true;
        }

        /// <summary>
        /// 接收DTPV消息
        /// </summary>
        private bool doDTPV(string strCmd, string strParam)
        {
            // Needs 13 fields: 0-1 go to front inlet slots 0-1, 2-3 to back inlet slots 3-4, and
            // 4-12 to slots 6-14; the volume slots get none.
            string[] args = strParam.Split(',');
            if (args.Length < 13) { return false; }
            _chanData[0 + 0].Volt = Convert.ToUInt32(args[0]);
            _chanData[0 + 1].Volt = Convert.ToUInt32(args[1]);

            _chanData[0 + 3].Volt = Convert.ToUInt32(args[2]);
            _chanData[0 + 4].Volt = Convert.ToUInt32(args[3]);

            for (int i = 0 + 6; i < 0 + 6 + 9; i++)
            {
                _chanData[i].Volt = Convert.ToUInt32(args[4 + i - 6]);
            }

            return true;
        }

        private bool doDTPR(string strCmd, string strParam)
        {
            // Uses fields 13-25 of a reply with at least 26. Front inlet pressure and flow are 13
            // and 14, back inlet 15 and 16, and detector and aux readings go to slots 6-14 as
            // PresAct. All are scaled, e.g. 200000 becomes about 2.9008 psi. Then changes are
            // published.
            string[] args = strParam.Split(',');
            if(_usrCfg.OpenLog)
            {
                Log.Info(_sysCfg.Name + "  " + strParam);
            }
            if (args.Length < 26) { return false; }
            _chanData[0 + 0].PresAct = Convert.ToUInt32(args[13]) * PRES_PSI_SCALE;
            _chanData[0 + 1].FlowAct = Convert.ToUInt32(args[14]) * FLOW_SCALE;

            _chanData[0 + 3].PresAct = Convert.ToUInt32(args[15]) * PRES_PSI_SCALE;
            _chanData[0 + 4].FlowAct = Convert.ToUInt32(args[16]) * FLOW_SCALE;

            for (int i = 0 + 6; i < 0 + 6 + 9; i++)
            {
                _chanData[i].PresAct = Convert.ToDouble(args[17 + i - 6]) * PRES_PSI_SCALE;
            }
            DataChanged_Check();
            return true;
        }

        private bool doDFST(string strCmd, string strParam)
        {
            // Field 3 is a bit mask: 0x1 is H2, 0x4 air and 0x10 N2, so 5 means H2 and air on with
            // N2 off. Flows come from fields 5, 7 and 9 into slots 6-8.
            string[] args = strParam.Split(',');
            if (args.Length < 12) { return false; }
            _chanData[0 + 6].OnAct = (Convert.ToUInt32(args[3]) & 0x0001) == 0x0001;
            _chanData[0 + 7].OnAct = (Convert.ToUInt32(args[3]) & 0x0004) == 0x0004;
            _chanData[0 + 8].OnAct = (Convert.ToUInt32(args[3]) & 0x0010) == 0x0010;
            for (int i = 0 + 6; i <= 0 + 8; i++)
            {
                _chanData[i].FlowAct = Convert.ToDouble(args[(i - 6) * 2 + 5]) * FLOW_SCALE;
            }
            DataChanged_Check();
            return true;
        }

        private bool doDBST(string strCmd, string strParam)
        {
            // Same layout as doDFST, written to the back detector slots 9-11.
            string[] args = strParam.Split(',');
            if (args.Length < 12) { return false; }
            _chanData[0 + 9].OnAct = (Convert.ToUInt32(args[3]) & 0x0001) == 0x0001;
            _chanData[0 + 10].OnAct = (Convert.ToUInt32(args[3]) & 0x0004) == 0x0004;
            _chanData[0 + 11].OnAct = (Convert.ToUInt32(args[3]) & 0x0010) == 0x0010;
            for (int i = 0 + 9; i <= 0 + 11; i++)
            {
                _chanData[i].FlowAct = Convert.ToDouble(args[(i - 9) * 2 + 5]) * FLOW_SCALE;
            }
            DataChanged_Check();
            return true;
        }

        private bool doJ1VA(string strCmd, string strParam)
        {
            // Field 1 is the front inlet volume in raw counts, stored as FlowAct of IF_VOLUME,
            // where GetVolume and doCMST read it.
            string[] args = strParam.Split(',');
            if (args.Length < 2) { return false; }
            _chanData[(int)CHAN_ID.IF_VOLUME].FlowAct = Convert.ToDouble(args[1]) * FLOW_SCALE;
            DataChanged_Check();
            return true;
        }

        private bool doJ2VA(string strCmd, string strParam)
        {
            // Same as doJ1VA, for the back inlet volume slot.
            string[] args = strParam.Split(',');
            if (args.Length < 2) { return false; }
            _chanData[(int)CHAN_ID.IB_VOLUME].FlowAct = Convert.ToDouble(args[1]) * FLOW_SCALE;
            DataChanged_Check();
            return true;
        }

        /// <summary>
        /// 接收返回查询DC
        /// </summary>
        private bool doCMDC(string strCmd, string strParam)
        {
            // Stores the reported duty cycles: fields 0-3 into inlet slots 0, 1, 3 and 4, and
            // fields 4-12 into slots 6-14. OnAct becomes duty above zero, except for the volume
            // slots. If any slot with a nonzero DutySet reports a different duty, all 13 DutySet
            // values are resent in one command.
            string[] args = strParam.Split(',');
            if (args.Length < 13) { return false; }
            bool NeedSetDC = false;
            for (int i = 0; i <=1; i++)//PPIP,Split
            {
                _chanData[i * 3 + 0].DutyAct = Convert.ToUInt16(args[i * 2 + 0]);
                _chanData[i * 3 + 1].DutyAct = Convert.ToUInt16(args[i * 2 + 1]);
            }
            for (int i = 0 + 6; i < 0 + 6 + 9; i++)
            {
                _chanData[i].DutyAct = Convert.ToUInt16(args[4 + i - 6]);
            }
            for (int i = 0; i < 0 + 6 + 9; i++)
            {
                if (i == (int)CHAN_ID.IF_VOLUME) { }
                else if (i == (int)CHAN_ID.IB_VOLUME) { }
                else { _chanData[i].OnAct = _chanData[i].DutyAct > 0; }

                if(_chanData[i].DutySet>0&&_chanData[i].DutyAct!=_chanData[i].DutySet)
                {
                    NeedSetDC = true;
                }
            }
            
            if(NeedSetDC)
            {
                string strNewCmd = string.Format(  "DT{0}PD {1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13}",
                _sysCfg.CmdId,
                _chanData[0].DutySet,
                         _chanData[1].DutySet,
                         _chanData[3].DutySet,
                         _chanData[4].DutySet,
                         _chanData[6].DutySet,
                         _chanData[7].DutySet,
                         _chanData[8].DutySet,
                         _chanData[9].DutySet,
                         _chanData[10].DutySet,
                         _chanData[11].DutySet,
                         _chanData[12].DutySet,
                         _chanData[13].DutySet,
                         _chanData[14].DutySet);

                
                Log.Info("SEPC DC Changed:" + strNewCmd);
                SendData(strNewCmd);


            }
            DataChanged_Check();
            return true;
        }

        /// <summary>
        /// 接收返回查询通道状态CMST
        /// </summary>
        private bool doCMST(string strCmd, string strParam)
        {
            // Status 0 means ready and 2 means shutdown, read from fields 0-3 for the inlet slots
            // and 4-12 for slots 6-14.
            string[] args = strParam.Split(',');
            if (args.Length < 13) { return false; }
            for (int i = 0; i <= 1; i++)//PPIP,SPLIT
            {
                _chanData[i * 3 + 0].IsReady = Convert.ToUInt16(args[i * 2 + 0]) == 0;
                _chanData[i * 3 + 1].IsReady = Convert.ToUInt16(args[i * 2 + 1]) == 0;
                    // Volume slots have no status field. They are ready when reported and set
                    // volume differ by less than 0.2, so 5.0 against 5.15 is ready, and their
                    // shutdown follows the inlet's flow slot.
                    _chanData[i * 3 + 2].IsReady = Math.Abs(_chanData[i * 3 + 2].FlowAct -_chanData[i * 3 + 2].FlowSet)<0.200;//VOLUME

                _chanData[i * 3 + 0].IsShutdown = Convert.ToUInt16(args[i * 2 + 0]) == 2;
                _chanData[i * 3 + 1].IsShutdown = Convert.ToUInt16(args[i * 2 + 1]) == 2;
                _chanData[i * 3 + 2].IsShutdown = (_chanData[i * 3 + 1].IsShutdown);
            }
            for (int i = 0 + 6; i < 0 + 6 + 9; i++)
            {
                _chanData[i].IsReady = Convert.ToUInt16(args[4 + i - 6]) == 0;
                _chanData[i].IsShutdown = Convert.ToUInt16(args[4 + i - 6]) == 2;
            }
            // A pending ClearError overrides this poll's shutdown once; if the device still
            // reports 2 on the next poll, the shutdown returns.
            for (int i = 0; i < 0 + 6 + 9; i++)
            {
                if(_chanData[i].ClearError)
                {
                    _chanData[i].IsShutdown = false;
                    _chanData[i].ClearError = false;
                }
            }
            DataChanged_Check();
            return true;
        }

        /// <summary>
        /// Flags every configured slot so that DataChanged_Check republishes all of them;
        /// ConnectTried uses this after a reconnect and after a long failure.
        /// </summary>
        private void RefreshDataState()
        {
            foreach (KeyValuePair<string, int> d in _cfgIndexs)
            {
                int chanIndex = (int)_sysCfg.Modules[d.Value].module * 3 + _sysCfg.Modules[d.Value].channel;
                _chanData[chanIndex].isChanged = true;
            }
            DataChanged_Check();
        }
        /// <summary>
        /// Reading isChanged clears it, so each change is published once, and with no subscriber
        /// the flags are still consumed. When two config names share a slot, only the first one
        /// iterated sees the flag.
        /// </summary>
        private void DataChanged_Check()
        {
            List<DataStruct> DataStructList = new List<DataStruct>();
            foreach (KeyValuePair<string, int> d in _cfgIndexs)
            {
                int chanIndex = (int)_sysCfg.Modules[d.Value].module * 3 + _sysCfg.Modules[d.Value].channel;
                if (_chanData[chanIndex].isChanged)
                {
                    DataStructList.Add(GetData(d.Key));
                }
            }
            if (DataStructList.Count>0 && (DataChanged != null))
            {
                DataChanged(DataStructList);
            }
        }

        /// <summary>
        /// Delegates to the restarter built in Init.
        /// </summary>
        public bool ReStart()
        {
            return _restarter.Restart();
        }
        public RestartInfo GetReStartStatus()
        {
            return _restarter.GetInfo();
        }


        /// <summary>
        /// Offers three numeric settings per FID: ignition air, minimum H2 and maximum H2. Each is
        /// named from FIDName with two fixed substrings removed. The last argument is the default
        /// shown, which matches FIDIgnCfg's defaults.
        /// </summary>
        private void InitConfigItems()
        {
            _configItems.Clear();
            foreach(var fid in _sysCfg.FIDCfg)
            {
                string name = fid.FIDName.Replace("信号", "").Replace("采集", "");
                _configItems.Add(new ConfigItem(name + "点火空气值",name + "点火空气值", fid.AirFlow.ToString("0.00"), "sccm", ConfigComponentType.NUMERICINPUT,"150"));
                _configItems.Add(new ConfigItem(name + "点火氢气最小值", name + "点火氢气最小值", fid.MinH2Flow.ToString("0.00"), "sccm", ConfigComponentType.NUMERICINPUT, "20"));
                _configItems.Add(new ConfigItem(name + "点火氢气最大值", name + "点火氢气最大值", fid.MaxH2Flow.ToString("0.00"), "sccm", ConfigComponentType.NUMERICINPUT, "60"));
            }
        }
        public List<ConfigItem> GetConfigItems()
        {
            return _configItems;
        }
        /// <summary>
        /// An unknown item name returns success without any change. Otherwise the matching FIDCfg
        /// field is found by rebuilding each name the way InitConfigItems does, and the whole
        /// system config is written back. A write failure or an exception sets Info.
        /// </summary>
        public RespMsg SetConfigItem(ConfigItem item)
        {
            RespMsg rm = new RespMsg();
            try
            {
                if (_configItems.Find(a => a.Name == item.Name) == null)
                {
                    rm.Result = true;
                    return rm;
                }
                foreach (var fid in _sysCfg.FIDCfg)
                {
                    string name = fid.FIDName.Replace("信号", "").Replace("采集", "");
                    if (item.Name == name + "点火空气值")
                        fid.AirFlow = AConvert.ToDouble(item.Value);
                    else if (item.Name == name + "点火氢气最小值")
                        fid.MinH2Flow = AConvert.ToDouble(item.Value);
                    else if (item.Name == name + "点火氢气最大值")
                        fid.MaxH2Flow = AConvert.ToDouble(item.Value);
                }
                rm.Result = mConfig.XmlWrite(_sysCfgFile, _sysCfg);
                if (!rm.Result)
                {
                    rm.Info = item.Name + "配置失败";
                }
            }
            catch (Exception er)
            {
                Log.Error(er);
                rm.Info = er.Message;
            }
            return rm;
        }
    }
}
