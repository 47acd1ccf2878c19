/*
 * Defines the XML attribute-mapped system and user settings for a valve, and the valve's runtime
 * status. ValveStatus uses the same change-flag pattern as the thermal status: the isOn, fault and
 * PulseDone setters raise the flag only when the value really changes, and reading isChanged
 * returns the flag and clears it.
 */
using System.Xml.Serialization;

namespace PelteTor.Modules
{
    public class ValveSysCfg
    {
        [XmlAttribute("index")]
        public int index;

        [XmlAttribute("id")]
        public int id;

        [XmlAttribute("ignored")]
        public bool ignored;

        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("duty")] 
        public int duty;

        [XmlAttribute("IsReverse")]
        public bool IsReverse;

        [XmlAttribute("IsPulse")]
        public bool IsPulse;

        [XmlAttribute("PulsePeriod")]
        public int PulsePeriod;

        [XmlAttribute("PulseValue")]
        public bool PulseValue;
    }

    public class ValveUsrCfg
    {
        [XmlAttribute("id")]
        public int id;
    }

    public class ValveStatus
    {
        bool _isChanged = false;
        /// <summary>
        /// setOn is outside change tracking: its setter stores a new value without raising the
        /// flag, so a new command value alone never makes isChanged true.
        /// </summary>
        bool _isOn = false; bool _setOn = false;
        uint _fault = 0;

        bool _pulseDone = false; public int PulseCount = 0;

        /// <summary>
        /// These config references stay null until a caller assigns them.
        /// </summary>
        public ValveSysCfg SysCfg = null;
        public ValveUsrCfg UsrCfg = null;

        public bool PulseDone { set { if (_pulseDone != value) { _isChanged = true; _pulseDone = value; } } get { return _pulseDone; } }

        public bool isChanged { get { 
            bool ret = _isChanged;
            _isChanged = false;
            return ret;
        } }
        public bool isOn
        {
            set { if (_isOn != value) { _isChanged = true; _isOn = value; } }
            get { return _isOn; }
        }

        public bool setOn
        {
            set { if (_setOn != value) { _setOn = value; } }
            get { return _setOn; }
        }
        public uint fault
        {
            set { if (_fault != value) { _isChanged = true; _fault = value; } }
            get { return _fault; }
        }
    }
}
