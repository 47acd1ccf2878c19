/*
 * Defines the XML-serializable settings for a thermal zone and its fan, plus runtime status
 * objects for the fan and each zone. XmlAttribute maps each public config field to an XML
 * attribute. XmlSerializer only overwrites attributes that are present, so field initializers act
 * as defaults. In ThermStatus, the setters raise a shared change flag only when a value differs,
 * and reading isChanged returns that flag and clears it, so a poller sees each batch of changes
 * once.
 */
using System;
using System.Xml.Serialization;
using PelteTor.DataDef;
using P60040;

namespace PelteTor.Modules
{
    public class ThermSysCfg
    {
        [XmlAttribute("id")]
        public int id;

        [XmlAttribute("ignored")]
        public bool ignored;

        [XmlAttribute("name")]
        public string name;
    }

    /// <summary>
    /// Per-zone user limits keyed by id. When an element omits MaxUpValue, MaxUpTime or
    /// MaxDownTime, the initial values 401, 1800 and -1 remain.
    /// </summary>
    public class ThermUsrCfg
    {
        [XmlAttribute("id")]
        public int id;

        [XmlAttribute("max")]
        public double max;

        [XmlAttribute("min")]
        public double min;

        [XmlAttribute("autoWarning")]
        public bool autoWarning = false;

        [XmlAttribute("MaxUpValue")]
        public double MaxUpValue = 401;

        [XmlAttribute("MaxUpTime")]
        public double MaxUpTime = 1800;

        [XmlAttribute("MaxDownTime")]
        public double MaxDownTime = -1;
    }

    /// <summary>
    /// Fan speeds are stored as integers, with defaults rising from SpeedHeat 20 through
    /// SpeedCoolCrazy 70. SpeedRate defaults to 100.
    /// </summary>
    public class ThermFanCfg
    {
        [XmlAttribute("SpeedHeat")]
        public int SpeedHeat = 20;

        [XmlAttribute("SpeedCoolLow")]
        public int SpeedCoolLow = 25;

        [XmlAttribute("SpeedCoolMiddle")]
        public int SpeedCoolMiddle = 40;

        [XmlAttribute("SpeedCoolHigh")]
        public int SpeedCoolHigh = 55;

        [XmlAttribute("SpeedCoolCrazy")]
        public int SpeedCoolCrazy = 70;

        [XmlAttribute("SpeedRate")]
        public int SpeedRate = 100;
    }

    public class ThermFanStatus
    {
        public FAN_STATUS_CODE Status;
        public FAN_ERROR_CODE Error;
        public COOLDOWN_SPEED CooldownSpeed = COOLDOWN_SPEED.LOW;
        public int ActSpeed = 0;
    }

    public class ThermStatus
    {
        #region Member Vars
        bool _isChanged = false;
        DataState _state = DataState.NORMAL;
        /// <summary>
        /// The fault code starts at 0x0003 rather than 0, so assigning 0x0003 before any other
        /// value leaves the change flag unset.
        /// </summary>
        uint _fault = 0x0003;
        bool _isOn = false;
        bool _isReady = false;
        double _actual = 0;
        double _set = 0;
        bool _isShutDown = false;

        bool _IsTimeout = false;
        #endregion

        /// <summary>
        /// Plain field outside change tracking, so writing it never sets isChanged.
        /// </summary>
        public bool ClearError = false;
        /// <summary>
        /// Read-and-clear: returns whether any tracked setter changed a value since the last read,
        /// then resets the flag, so two reads in a row give true, then false.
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
        public DataState state 
        {
            set 
            {
                if(_state != value)
                {
                    _isChanged = true;
                    _state = value;
                }
            }
            get 
            {
                return _state; 
            }
        }
        public UInt32 fault
        {
            set
            {
                if (_fault != value)
                {
                    _isChanged = true;
                    _fault = value;
                }
            }
            get
            {
                return _fault;
            }
        }
        public bool isOn
        {
            set 
            {
                if(_isOn != value)
                {
                    _isChanged = true;
                    _isOn = value;
                }
            }
            get
            {
                return _isOn;
            }
        }
        public bool isShutDown
        {
            get
            {
                return _isShutDown;
            }
            set
            {
                if (_isShutDown != value)
                {
                    _isChanged = true;
                    _isShutDown = value;
                }
            }
        }
        public bool isReady
        {
            set
            {
                if (_isReady != value)
                {
                    _isChanged = true;
                    _isReady = value;
                }
            }
            get
            {
                return _isReady;
            }
        }
        /// <summary>
        /// Uses double inequality, so assigning NaN marks a change every time, because NaN never
        /// equals itself.
        /// </summary>
        public double actual
        {
            set
            {
                if (_actual != value)
                {
                    _isChanged = true;
                    _actual = value;
                }
            }
            get
            {
                return _actual;
            }
        }

        public double set
        {
            set
            {
                if (_set != value)
                {
                    _isChanged = true;
                    _set = value;
                }
            }
            get
            {
                return _set;
            }
        }

        /// <summary>
        /// Unlike the other properties, this setter never sets the change flag. Setting true also
        /// resets TimeoutPeriod to 50, while setting false leaves TimeoutPeriod unchanged.
        /// </summary>
        public bool IsTimeout
        {
            get 
            { 
                return _IsTimeout; 
            }
            set
            {
                _IsTimeout = value;
                if(value)
                {
                    TimeoutPeriod = 50;
                }
            }
        }

        /// <summary>
        /// Public fields written directly, so updating them never marks the status changed.
        /// </summary>
        public double SensorR;
        public double HeaterR;
        public double CoolerR;
        public long ReadyTimeTick=-1;
        public double NotReadyCount = 0;
        public long ReadyTotalTick = 0;
        public int TimeoutPeriod = 0;
    }
}
